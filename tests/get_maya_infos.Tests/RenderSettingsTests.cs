/*
 * Opens a Session and calls get_layers and list_cameras before saving the report. It checks the
 * warnings and errors they record under help_info, and how a frame list is rewritten into
 * frame_range.
 */
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 2: render layers, cameras and their warnings and errors.</summary>
    public class RenderSettingsTests
    {
        [Fact]
        public void BadPrefixAndNothingRenderableAreReported()
        {
            var project = new Project();
            // The prefix carries a <Shot> token and a '*', and both the default layer and the
            // persp camera are made non-renderable. One warning and three errors are expected.
            project.Scene(
                "select -ne :defaultRenderGlobals;",
                "    setAttr \".imageFilePrefix\" -type \"string\" \"<Scene>/<Shot>*/beauty\";",
                "select -ne :defaultRenderLayer;",
                "    setAttr \".renderable\" no;",
                "select -ne :perspShape;",
                "    setAttr \".renderable\" no;");

            using (var session = new Session(project))
            {
                session.Infos.get_layers();
                session.Infos.list_cameras();
                // Report saves the JSON file, so it has to come after the get_layers and
                // list_cameras calls whose findings it must contain.
                var help = session.Report()["help_info"];

                Assert.Contains("<Shot>", (string)help["warning"]["90000004"][0]);
                Assert.NotNull(help["error"]["90000005"]);
                Assert.NotNull(help["error"]["90000003"]);
                Assert.NotNull(help["error"]["90000002"]);
            }
        }

        [Fact]
        public void VrayFrameListIsRewritten()
        {
            var project = new Project();
            project.Scene(
                "select -ne :defaultRenderGlobals;",
                "    setAttr \".currentRenderer\" -type \"string\" \"vray\";",
                "createNode VRaySettingsNode -n \"vraySettings\";",
                "    setAttr \".animType\" 2;",
                "    setAttr \".animFrames\" -type \"string\" \"1,5;10\";");

            using (var session = new Session(project))
            {
                session.Infos.get_layers();

                // With animType 2, the list "1,5;10" must come back as "1x5,10": the comma between
                // the first two numbers becomes 'x' and the semicolon becomes a comma.
                Assert.Equal("1x5,10", (string)session.Report()["layers"]["defaultRenderLayer"]["frame_range"]);
            }
        }
    }
}
