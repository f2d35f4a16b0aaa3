/*
 * Covers caches and asset folders that the program collects besides ordinary textures: particle
 * disk caches, a texture folder named through environment variables, cloth cache files, nCache
 * files, and an asset folder given in a node's string attribute. Most tests also write a decoy
 * file that must stay out of the result. The particle test calls get_particle_caches and then
 * all_textures on a Session, in that order, while the other tests run the whole program.
 */
using System.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 5: caches and asset folders that get_all_assets and its neighbours collect.</summary>
    public class CacheTests
    {
        [Fact]
        public void ParticleDiskCacheIsReadFromTheCacheDirectory()
        {
            var project = new Project();
            var cached = project.Touch("particle/myCache/p.0001.pdc");
            project.Touch("particle/offCache/q.0001.pdc");
            // Only dynGlobals1 has useParticleDiskCache on. Its cacheDirectory "myCache" resolves
            // under the project's particle folder. offCache holds a file too, but it must be
            // skipped.
            project.Scene(
                "createNode dynGlobals -n \"dynGlobals1\";",
                "    setAttr \".useParticleDiskCache\" yes;",
                "    setAttr \".cacheDirectory\" -type \"string\" \"myCache\";",
                "createNode dynGlobals -n \"dynGlobals2\";",
                "    setAttr \".useParticleDiskCache\" no;",
                "    setAttr \".cacheDirectory\" -type \"string\" \"offCache\";");

            using (var session = new Session(project))
            {
                session.Infos.get_particle_caches();
                var textures = session.Infos.all_textures().Select(x => x.Replace('\\', '/')).ToList();

                Assert.Contains(cached, textures);
                Assert.DoesNotContain(textures, x => x.Contains("offCache"));
            }
        }

        [Fact]
        public void RenderManTextureFolderFollowsTheStage()
        {
            var project = new Project();
            var texture = project.Touch("renderman/shot1/textures/wood.tex");
            project.Scene();

            // STAGE=shot1 is passed in and rfmTextures refers to it. So renderman/$STAGE/textures
            // must expand to renderman/shot1/textures under the project before that folder's files
            // are listed.
            var images = project.Report("STAGE=shot1", "rfmTextures=renderman/$STAGE/textures")["images"];

            Assert.Contains(texture, images.Select(x => (string)x));
        }

        [Fact]
        public void QualothClothGivesItsCacheFiles()
        {
            var project = new Project();
            var cache = project.Touch("cache/qualoth/shirt.0001.qlc");
            project.Touch("cache/qualoth/pants.0001.qlc");
            // The cache folder and the cache name select files together. "shirt" picks
            // shirt.0001.qlc, while pants.0001.qlc in the same folder must stay out.
            project.Scene(
                "createNode qlClothShape -n \"shirtShape\";",
                "    setAttr \".cacheFolder\" -type \"string\" \"" + project.Root + "/cache/qualoth\";",
                "    setAttr \".cacheName\" -type \"string\" \"shirt\";");

            var images = project.Report()["images"].Select(x => (string)x).ToList();

            Assert.Contains(cache, images);
            Assert.DoesNotContain(images, x => x.Contains("pants"));
        }

        [Fact]
        public void NCacheNodeListsItsXmlAndMcFiles()
        {
            var project = new Project();
            var xml = project.Touch("cache/nCache/clothShape.xml");
            var mc = project.Touch("cache/nCache/clothShape.mc");
            project.Scene(
                "createNode cacheFile -n \"clothCache1\";",
                "    setAttr \".cp\" -type \"string\" \"" + project.Root + "/cache/nCache\";",
                "    setAttr \".cn\" -type \"string\" \"clothShape\";");

            // nCaches is keyed by the cacheFile node name. Its .cp folder plus .cn name must give
            // both clothShape.xml and clothShape.mc.
            var files = project.Report()["nCaches"]["clothCache1"]["files"].Select(x => (string)x).ToList();

            Assert.Contains(xml, files);
            Assert.Contains(mc, files);
        }

        [Fact]
        public void MoreMessageAssetFolderGivesItsFiles()
        {
            var project = new Project();
            var model = project.Touch("assets/chr/hero/model/hero.abc");
            // assetDir points at .../hero/rig, which holds no files, yet hero.abc under
            // .../hero/model is expected. The scan must therefore reach beyond the rig folder
            // itself.
            project.Scene(
                "createNode transform -n \"hero\";",
                "    setAttr \".more_message\" -type \"string\" \"{'assetType': u'chr', 'assetName': u'hero', 'assetDir': u'"
                    + project.Root + "/assets/chr/hero/rig', 'note': None}\";");

            Assert.Contains(model, project.Report()["images"].Select(x => (string)x));
        }
    }
}
