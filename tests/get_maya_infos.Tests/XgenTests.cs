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
            project.Write("scenes/shot__hair.xgen", "# XGen Collection File\n\nPalette\n\tname\t\t\thair\n"
                + "\txgDataPath\t\t${PROJECT}xgen/collections/hair\n\txgProjectPath\t\t" + project.Root + "/\n\tendAttrs\n");
            project.Scene("createNode xgmPalette -n \"hair\";");

            var json = project.Report();

            Assert.Contains(description, json["images"].Select(x => ((string)x).Replace('\\', '/')));
            Assert.Contains(json["xgDataPath"], x => ((string)x).Replace('\\', '/').TrimEnd('/') == project.Root + "/xgen/collections/hair");
        }
    }
}
