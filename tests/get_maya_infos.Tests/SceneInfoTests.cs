/*
 * Checks the scene-level parts of the report. These are plugins the scene requires, resolved
 * through MAYA_PLUG_IN_PATH with their path and MD5, and plugins whose file cannot be found. Also
 * covered are modules from MAYA_MODULE_PATH, the Common settings, and the environment variables
 * the scene uses, listed under Environs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 3: plugins, unknown plugins, Common and Environs.</summary>
    public class SceneInfoTests
    {
        [Fact]
        public void FoundPluginHasItsFileAndMd5AndMissingOneIsUnknown()
        {
            var project = new Project();
            var plugin = project.Write("plug-ins/myPlugin.py", "# a Maya plugin\n");
            // myPlugin exists in plug-ins, while ghostPlugin has no file. The scene creates a
            // ghostNode, so ghostPlugin is expected among unknown_plugins with with_nodes "1".
            project.Scene("requires \"myPlugin\" \"1.2\";", "requires -nodeType \"ghostNode\" \"ghostPlugin\" \"3.0\";",
                "createNode ghostNode -n \"ghost1\";");

            var json = project.Report("MAYA_PLUG_IN_PATH=" + Path.GetDirectoryName(plugin));

            var found = json["plugins"].Single();
            Assert.Equal("myPlugin", (string)found["name"]);
            Assert.Equal("1.2", (string)found["version"]);
            Assert.Equal(plugin, (string)found["path"]);
            // BitConverter gives dash-separated uppercase hex pairs. Dropping the dashes and
            // lowering the case gives the 32-character form the report must match.
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var hash = BitConverter.ToString(md5.ComputeHash(File.ReadAllBytes(plugin))).Replace("-", "").ToLower();
                Assert.Equal(hash, (string)found["md5"]);
            }
            var unknown = json["unknown_plugins"].Single();
            Assert.Equal("ghostPlugin", (string)unknown["name"]);
            Assert.Equal("3.0", (string)unknown["version"]);
            Assert.Equal("1", (string)unknown["with_nodes"]);
        }

        [Fact]
        public void ModulesCommonAndEnvironsHoldMayaAndSceneValues()
        {
            var project = new Project();
            project.Touch("maps/wood.png");
            // A module line of the form "+ name version path" must give the name, version and path
            // of the single module listed.
            project.Write("modules/fur.mod", "+ furTools 2.1 /opt/furTools\n");
            project.Scene(
                "currentUnit -l meter -a degree -t ntsc;",
                "select -ne :defaultColorMgtGlobals;",
                "    setAttr \".cmEnabled\" no;",
                "    setAttr \".configFilePath\" -type \"string\" \"//studio/ocio/config.ocio\";",
                "createNode file -n \"wood\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"${MAPS}/wood.png\";");

            // MAPS reaches the program only through the environment, and the file node names it as
            // ${MAPS}. So it must show up under Environs with its value.
            var json = project.Report("MAPS=/" + project.Root + "/maps", "MAYA_MODULE_PATH=" + project.Root + "/modules");

            var module = json["modules"].Single();
            Assert.Equal("furTools", (string)module["name"]);
            Assert.Equal("2.1", (string)module["version"]);
            Assert.Equal("/opt/furTools", (string)module["path"]);
            // The units follow the currentUnit line and configFilePath is kept as written.
            // cmConfigFileEnabled is expected as "0" although only cmEnabled is set.
            // hasRenderSetup, includeAllLights and frameRate "24" are expected with no scene line
            // setting them.
            Assert.Equal("0", (string)json["Common"]["cmEnabled"]);
            Assert.Equal("0", (string)json["Common"]["cmConfigFileEnabled"]);
            Assert.Equal("//studio/ocio/config.ocio", (string)json["Common"]["configFilePath"]);
            Assert.Equal("1", (string)json["Common"]["hasRenderSetup"]);
            Assert.Equal("1", (string)json["Common"]["renderSetup_includeAllLights"]);
            Assert.Equal("24", (string)json["Common"]["frameRate"]);
            Assert.Equal("meter", (string)json["Common"]["currentUnitLinear"]);
            Assert.Equal("ntsc", (string)json["Common"]["currentUnitTime"]);
            Assert.False(string.IsNullOrEmpty((string)json["Common"]["Version"]));
            Assert.Equal("/" + project.Root + "/maps", (string)json["Environs"]["MAPS"]);
        }
    }
}
