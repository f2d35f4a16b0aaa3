/*
 * Checks that a scene with an XGen palette reports the files under the palette's data path, a file
 * from its archives' root and the resolved data path.
 */
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 7: XGen description files next to the scene.</summary>
    public class XgenTests
    {
        [Fact]
        public void PaletteDataPathGivesItsFiles()
        {
            var project = new Project();
            var description = project.Touch("xgen/collections/hair/description/grooming.xgc");
            // Per-frame archives three folders below their root bring the whole root along.
            project.Touch("archives/tree/cache/v1/tree.0001.ass.gz");
            var archiveLook = project.Touch("archives/tree/look.json");
            // The collection file uses ${PROJECT}, ${ARCHIVES} and ${FRAME} tokens, so the
            // assertions hold only once those are expanded.
            project.Write("scenes/shot__hair.xgen", "# XGen Collection File\n\nPalette\n\tname\t\t\thair\n"
                + "\txgDataPath\t\t${PROJECT}xgen/collections/hair\n\txgProjectPath\t\t" + project.Root + "/\n\tendAttrs\n"
                + "\nDescription\n\tarchiveFiles\t\t${ARCHIVES}/tree/cache/v1/tree.${FRAME}.ass.gz\n");
            project.Scene("createNode xgmPalette -n \"hair\";");

            // ${ARCHIVES} must resolve to the ARCHIVES value given here.
            var json = project.Report("ARCHIVES=" + project.Root + "/archives");

            // Backslashes become slashes so Windows-style paths still match.
            Assert.Contains(description, json["images"].Select(x => ((string)x).Replace('\\', '/')));
            Assert.Contains(archiveLook, json["images"].Select(x => ((string)x).Replace('\\', '/')));
            // The trailing slash is trimmed so the match doesn't depend on one.
            Assert.Contains(json["xgDataPath"], x => ((string)x).Replace('\\', '/').TrimEnd('/') == project.Root + "/xgen/collections/hair");
        }
    }
}
