/*
 * Checks how textures are collected. This covers a file used with two colour spaces, companion
 * files picked up beside a texture or an archive, and UDIM and frame patterns expanded to the
 * files on disk while the pattern itself stays in Sequence. It also covers the rules
 * get_all_from_string applies to paths found in scene text.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Jobs 4 and 9: textures, their companions, and patterns that expand to files.</summary>
    public class TextureTests
    {
        /// <summary>
        /// Turns backslashes into forward slashes so report paths compare with the paths the tests
        /// build.
        /// </summary>
        static List<string> Normalized(Newtonsoft.Json.Linq.JToken list)
        {
            return list.Select(x => ((string)x).Replace('\\', '/')).ToList();
        }

        [Fact]
        public void ColourSpaceConflictAndCompanionFiles()
        {
            var project = new Project();
            project.Touch("sourceimages/wood.png");
            var tx = project.Touch("sourceimages/wood.tx");
            project.Touch("arch/tree.ass");
            var asstoc = project.Touch("arch/tree.asstoc");
            // Both file nodes name wood.png, one as sRGB and one as Raw, so a warning naming the
            // second node, woodBump, is expected. wood.tx beside the png and tree.asstoc beside
            // the archive must reach images, though no node names them.
            project.Scene(
                "createNode file -n \"woodColor\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/wood.png\";",
                "    setAttr \".colorSpace\" -type \"string\" \"sRGB\";",
                "createNode file -n \"woodBump\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/wood.png\";",
                "    setAttr \".colorSpace\" -type \"string\" \"Raw\";",
                "createNode aiStandIn -n \"treeShape\";",
                "    setAttr \".dso\" -type \"string\" \"arch/tree.ass\";");

            var json = project.Report();

            Assert.Contains("woodBump", (string)json["help_info"]["warning"]["90000008"][0]);
            var images = Normalized(json["images"]);
            Assert.Contains(tx, images);
            Assert.Contains(asstoc, images);
        }

        [Fact]
        public void UdimAndFramePatternsExpandAndStayInSequence()
        {
            var project = new Project();
            var tiles = new[] { project.Touch("sourceimages/tiles/tile.1001.exr"), project.Touch("sourceimages/tiles/tile.1002.exr") };
            var frames = new[] { project.Touch("sourceimages/fx/fx.0001.exr"), project.Touch("sourceimages/fx/fx.0002.exr"),
                project.Touch("sourceimages/fx/fire.0001.png"), project.Touch("sourceimages/fx/fire.0002.png") };
            // Three pattern forms are used. <UDIM> must match tiles 1001 and 1002, and #### must
            // match frames 0001 and 0002. ${FRAME} must be taken as a frame token rather than as
            // an unset environment variable.
            project.Scene(
                "createNode file -n \"tile\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/tiles/tile.<UDIM>.exr\";",
                "createNode file -n \"fx\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/fx/fx.####.exr\";",
                "createNode file -n \"fire\";",
                "    setAttr \".fileTextureName\" -type \"string\" \"sourceimages/fx/fire.${FRAME}.png\";");

            var json = project.Report();

            var images = Normalized(json["images"]);
            foreach (var file in tiles.Concat(frames))
            {
                Assert.Contains(file, images);
            }
            var sequence = Normalized(json["Sequence"]);
            Assert.Contains(sequence, x => x.EndsWith("sourceimages/tiles/tile.<UDIM>.exr"));
            Assert.Contains(sequence, x => x.EndsWith("sourceimages/fx/fx.####.exr"));
            Assert.Contains(sequence, x => x.EndsWith("sourceimages/fx/fire.${FRAME}.png"));
            // Expanding ${FRAME} as an empty variable would give fire..png, and that path must
            // appear in neither images nor Missing.
            Assert.DoesNotContain(images.Concat(Normalized(json["Missing"])), x => x.EndsWith("fire..png"));
        }

        [Fact]
        public void PathsInTextFollowTheirRules()
        {
            var project = new Project();
            project.Touch("tex/c.png");
            project.Scene();

            using (var session = new Session(project))
            {
                var infos = session.Infos;

                // A path starting with .\ or ..\ is joined to the folder of the given scene file
                // and keeps its dot segment. With C:\proj\scenes\x.ma, the path .\tex\a.png gives
                // C:\proj\scenes\.\tex\a.png.
                Assert.Equal(new[] { @"C:\proj\scenes\.\tex\a.png" }, infos.get_all_from_string(@"ftn "".\tex\a.png""", @"C:\proj\scenes\x.ma"));
                Assert.Equal(new[] { @"C:\proj\scenes\..\tex\b.png" }, infos.get_all_from_string(@"ftn ""..\tex\b.png""", @"C:\proj\scenes\x.ma"));
                // A bare path with no quoted token before it yields nothing. The same path quoted
                // after ftn gives exactly one entry.
                Assert.Empty(infos.get_all_from_string("tex/c.png", @"C:\proj\scenes\x.ma"));
                Assert.Single(infos.get_all_from_string("ftn \"tex/c.png\"", @"C:\proj\scenes\x.ma"));
                // An absolute path comes back as c:\maps\d.png, with its drive letter in lower
                // case.
                Assert.Equal(new[] { @"c:\maps\d.png" }, infos.get_all_from_string(@"ftn ""C:\maps\d.png""", @"C:\proj\scenes\x.ma"));
            }
        }
    }
}
