/*
 * Writes a referenced .ma that holds a file node and a marker comment line, and references it
 * through ${REF_ROOT}. The report must list the reference, the texture found by scanning the
 * reference's text, and the reference again under the marker key.
 */
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 6: listed references and the hard scan of their .ma text.</summary>
    public class ReferenceTests
    {
        [Fact]
        public void ReferencedSceneGivesItsTexturesAndTheMarker()
        {
            var project = new Project();
            var texture = project.Touch("tex/bark.png");
            var reference = project.Write("ref.ma", "//Maya ASCII 2024 scene\n// PuTianTongQing\ncreateNode file -n \"bark\";\n"
                + "    setAttr \".fileTextureName\" -type \"string\" \"/" + texture + "\";\n");
            // REF_ROOT is given as "/" plus Root, so the reference resolves only after the
            // variable is expanded. The EndsWith checks below allow for the extra leading slash.
            project.Scene("file -r -ns \"ref\" -rfn \"refRN\" \"${REF_ROOT}/ref.ma\";");

            var json = project.Report("REF_ROOT=/" + project.Root);

            var images = json["images"].Select(x => ((string)x).Replace('\\', '/')).ToList();
            Assert.Contains(images, x => x.EndsWith(project.Root + "/ref.ma"));
            Assert.Contains(texture, images);
            Assert.Contains(json["PuTianTongQing"], x => ((string)x).Replace('\\', '/').EndsWith(project.Root + "/ref.ma"));
        }
    }
}
