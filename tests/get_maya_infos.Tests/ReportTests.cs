/*
 * Runs the built program end to end on one project that holds a found texture, a missing texture
 * and a three-frame sequence. One test reads the JSON report; the other reads the plain list
 * written under --format images.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>The whole program, run under Mono as a user runs it, on the Maya stand-in.</summary>
    public class ReportTests
    {
        /// <summary>
        /// wood.png exists and rust.png does not. The smoke node names frame 0001 with
        /// useFrameExtension on, so frames 0001 to 0003 are all expected in the images list.
        /// </summary>
        static Project ShotProject(out string scene)
        {
            var project = new Project();
            project.Touch("sourceimages/wood.png");
            // The fixed "000" prefix makes i = 1, 2, 3 give smoke.0001.png, smoke.0002.png and
            // smoke.0003.png.
            for (int i = 1; i <= 3; i++)
            {
                project.Touch(string.Format("seq/smoke.000{0}.png", i));
            }
            scene = project.Scene(
                "createNode file -n \"wood\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/wood.png\";",
                "createNode file -n \"rust\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/rust.png\";",
                "createNode file -n \"smoke\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"/" + project.Root + "/seq/smoke.0001.png\";",
                "    setAttr \".useFrameExtension\" yes;");
            return project;
        }

        [Fact]
        public void JsonReportHoldsSettingsFilesAndMissing()
        {
            string scene;
            var project = ShotProject(out scene);

            var json = project.Report();
            // The scene sets no render globals, so the default layer must report mayaSoftware,
            // frames "1-10" and 640 by 480.
            var layer = json["layers"]["defaultRenderLayer"];
            Assert.Equal("mayaSoftware", (string)layer["render"]);
            Assert.Equal("1-10", (string)layer["frame_range"]);
            Assert.Equal(640, (int)layer["width"]);
            Assert.Equal(480, (int)layer["height"]);
            Assert.NotNull(json["help_info"]["warning"]["90000007"]);
            Assert.Equal(1, (int)json["cameras"]["persp"]["renderable"]);

            var images = json["images"].Select(x => (string)x).ToList();
            Assert.Contains(project.Root + "/sourceimages/wood.png", images);
            for (int i = 1; i <= 3; i++)
            {
                Assert.Contains(string.Format("{0}/seq/smoke.000{1}.png", project.Root, i), images);
            }
            // A texture that does not exist on disk goes to Missing. Its path is normalized to
            // forward slashes before comparing.
            Assert.Contains(json["Missing"], x => ((string)x).Replace('\\', '/') == project.Root + "/sourceimages/rust.png");
            // The scene file itself must appear in Assets with FileType "1".
            Assert.Contains(json["Assets"], x => (string)x["FullPath"] == scene && (string)x["FileType"] == "1");
            Assert.Equal(scene, (string)json["scenefile"]);
            Assert.Equal(project.Root, (string)json["project_root"]);
        }

        [Fact]
        public void ImagesFormatWritesOnePathALine()
        {
            string scene, output;
            var project = ShotProject(out scene);
            var list = Path.Combine(Helpers.NewTempFolder(), "file.txt");

            // With --format images, the file at --jsonfile must be a plain list with one path per
            // line, the scene among them, and no line starting a JSON object.
            Assert.Equal(0, Helpers.RunProgram(string.Format("--mayafile \"{0}\" --exepath \"{1}\" --proj \"{2}\" --jsonfile \"{3}\" --format images",
                scene, Helpers.MayaStandIn, project.Root, list), out output));

            var lines = File.ReadAllLines(list);
            Assert.Contains(project.Root + "/sourceimages/wood.png", lines);
            Assert.Contains(scene, lines);
            Assert.DoesNotContain(lines, x => x.StartsWith("{"));
        }
    }
}
