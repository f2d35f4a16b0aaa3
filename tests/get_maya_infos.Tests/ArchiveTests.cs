/*
 * Builds a throwaway project whose scene points at archive and description files (.ass, .usda,
 * .rs, .ocio, .mtlx). It then checks that the textures those files name, or the files kept beside
 * them, reach the report's "images" list. Most cases run the whole program through Project.Report.
 * The proxy case instead opens a Session so it can call the two archive readers directly. Each
 * project lives in its own temp folder, but the proxy test changes the process-wide
 * Globals.MayaEnvs and must undo that change in its finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 8: archives read through Arnold in Maya, usdcat, redshiftCmdLine and text scans.</summary>
    public class ArchiveTests
    {
        /// <summary>
        /// Report paths may hold backslashes. Turning them into forward slashes lets the assertions
        /// compare them with the paths Project.Touch and Project.Write return.
        /// </summary>
        static List<string> Images(Project project)
        {
            return project.Report()["images"].Select(x => ((string)x).Replace('\\', '/')).ToList();
        }

        [Fact]
        public void StandInAssGivesItsTexture()
        {
            var project = new Project();
            var texture = project.Touch("tex/leaf.png");
            // The archive names the texture with an extra leading slash in front of an already
            // absolute path, e.g. "//tmp/gmi_…/tex/leaf.png". The assertion expects the plain
            // absolute path back, so the doubled slash must not survive into the report.
            var ass = project.Write("arch/tree.ass", "options\n{\n name options\n}\n\nimage\n{\n name leafTex\n filename \"/"
                + texture + "\"\n}\n\npolymesh\n{\n name leaves\n}\n");
            // The aiStandIn node's .dso attribute carries the archive path, also with the doubled
            // leading slash.
            project.Scene(
                "createNode aiStandIn -n \"treeShape\";",
                "    setAttr \".dso\" -type \"string\" \"/" + ass + "\";");

            Assert.Contains(texture, Images(project));
        }

        [Fact]
        public void UsdLayerGivesItsRelativeAsset()
        {
            var project = new Project();
            var bark = project.Touch("arch/tex/bark.png");
            // The asset is written relative to the layer file as @./tex/bark.png@, so it must
            // resolve against arch/, not against the scene folder or the project root.
            project.Write("arch/set.usda", "#usda 1.0\ndef Shader \"bark\"\n{\n    asset inputs:file = @./tex/bark.png@\n}\n");
            // This .dso is relative, so the layer itself can only be found through the project
            // root passed as --proj.
            project.Scene(
                "createNode aiStandIn -n \"setShape\";",
                "    setAttr \".dso\" -type \"string\" \"arch/set.usda\";");

            // The report may keep the "./" segment, e.g. ".../arch/./tex/bark.png". Removing "/./"
            // and taking the full path makes it equal to bark.
            Assert.Contains(Images(project), x => Path.GetFullPath(x.Replace("/./", "/")) == bark);
        }

        [Fact]
        public void RedshiftProxyGivesItsTextureThroughBothReaders()
        {
            var project = new Project();
            var texture = project.Touch("tex/rock.png");
            // The proxy is plain text holding one absolute path, so both the proxy reader and the
            // .ass text reader have something to find in it.
            var proxy = project.Write("proxy/rock.rs", "Redshift proxy\n/" + texture + "\n");
            project.Scene(
                "createNode RedshiftProxyMesh -n \"rockProxy\";",
                "    setAttr \".fn\" -type \"string\" \"" + proxy + "\";");
            // MayaEnvs is shared by the whole process. This entry points the proxy reader at the
            // repository's stubs/redshift folder, and it is removed in finally so later tests
            // never see it.
            Globals.MayaEnvs["REDSHIFT_COREDATAPATH"] = Path.Combine(Helpers.RepoRoot, "stubs", "redshift");
            try
            {
                // The Session starts Maya on the project and opens the scene. Disposing it quits
                // Maya before the environment entry is removed.
                using (var session = new Session(project))
                {
                    // Both readers are given the same proxy file, and each one must return the
                    // texture.
                    Assert.Contains(texture, session.Infos.get_assets_from_rs(proxy).Select(x => x.Replace('\\', '/')));
                    Assert.Contains(texture, session.Infos.get_assets_from_ass(proxy).Select(x => x.Replace('\\', '/')));
                }
            }
            finally
            {
                Globals.MayaEnvs.Remove("REDSHIFT_COREDATAPATH");
            }
        }

        [Fact]
        public void OcioConfigsTakeTheFilesBesideThem()
        {
            var project = new Project();
            var configs = new List<string>();
            var luts = new List<string>();
            // Two separate folders each get a config.ocio and a luts/a.spi1d. The first config is
            // reached as a file node's texture, the second as the colour management config path.
            foreach (var name in new[] { "fileNode", "colourManagement" })
            {
                var folder = Path.Combine(Helpers.NewTempFolder(), name);
                Directory.CreateDirectory(Path.Combine(folder, "luts"));
                configs.Add(Path.Combine(folder, "config.ocio"));
                File.WriteAllText(configs.Last(), "ocio_profile_version: 2\n");
                luts.Add(Path.Combine(folder, "luts", "a.spi1d"));
                File.WriteAllText(luts.Last(), "Version 1\n");
            }
            project.Scene(
                "createNode file -n \"view\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"/" + configs[0] + "\";",
                "select -ne :defaultColorMgtGlobals;",
                "    setAttr \".configFileEnabled\" yes;",
                "    setAttr \".configFilePath\" -type \"string\" \"" + configs[1] + "\";");

            var images = Images(project);

            // Only the lut is checked for the config used as a texture. For the colour management
            // config, both the config and its lut must appear.
            Assert.Contains(luts[0], images);
            Assert.Contains(configs[1], images);
            Assert.Contains(luts[1], images);
        }

        [Fact]
        public async Task MaterialxGivesTheFilesItNames()
        {
            var project = new Project();
            var albedo = project.Touch("tex/wood_albedo.png");
            var bark = project.Touch("tex/bark.png");
            // A gzipped archive can't tell its stream position; reading it must not stall the scan.
            var archive = Path.Combine(project.Root, "arch", "bark.ass.gz");
            Directory.CreateDirectory(Path.GetDirectoryName(archive));
            // Disposing the writer flushes and closes the gzip stream, so the archive is complete
            // on disk before the scan starts.
            using (var gz = new StreamWriter(new GZipStream(File.Create(archive), CompressionMode.Compress)))
            {
                gz.Write("image\n{\n name barkTex\n filename \"/" + bark + "\"\n}\n");
            }
            // The .mtlx names the albedo image and the gzipped archive as filename inputs. The
            // bark texture can only be found by following the archive input into its contents.
            var mtlx = project.Write("mat/wood.mtlx", "<?xml version=\"1.0\"?>\n<materialx version=\"1.38\">\n"
                + "  <image name=\"albedo\" type=\"color3\">\n    <input name=\"file\" type=\"filename\" value=\"/" + albedo + "\" />\n"
                + "  </image>\n  <input name=\"proxy\" type=\"filename\" value=\"/" + archive + "\" />\n</materialx>\n");
            project.Scene(
                "createNode aiMaterialx -n \"woodMtlx\";",
                "    setAttr \".filename\" -type \"string\" \"/" + mtlx + "\";");

            // The scan runs on a worker task and is raced against a two-minute delay. A reader
            // that stalls on the gzip stream then fails the assertion instead of blocking the test
            // run.
            var run = Task.Run(() => Images(project));
            Assert.True(await Task.WhenAny(run, Task.Delay(TimeSpan.FromMinutes(2))) == run, "the scan of the .ass.gz archive hangs");
            // Awaiting the finished task again returns the same list without running the program a
            // second time.
            Assert.Contains(albedo, await run);
            Assert.Contains(bark, await run);
        }
    }
}
