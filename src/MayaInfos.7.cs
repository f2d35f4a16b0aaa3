/*
 * Serializes the scene analysis held in this class's collections into one JSON report, and also
 * writes a plain-text texture list, finds companion files stored next to collected images and
 * caches, and shuts down the Maya child process. save_jsonfile and collect_additional_files only
 * read these collections and never change them, so whatever fills them must run first. quit_maya
 * sends a quit command on p's standard input and then closes p, so p can take no more commands
 * after it. The test_ methods set inputs by hand and call single analysis steps directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using NLog;

namespace get_maya_infos
{
    partial class MayaInfos
    {
        /// <summary>
        /// One NLog logger for the class, named after it; the save_jsonfile progress messages go
        /// through it.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Builds the whole report as one JObject with its sections in a fixed order, serializes it
        /// and overwrites jsonfile. It returns true whenever it finishes; any failure surfaces as
        /// an exception and never as false. JObject.Add throws ArgumentException on a duplicate
        /// property name, so a section can fail if its sources give the same key twice.
        /// </summary>
        public bool save_jsonfile(string jsonfile)
        {
            logger.Info("save_jsonfile {0}:", jsonfile);
            // Top-level container; keys appear in the output in the order they are added below.
            var json_info = new JObject();
            var common_object = new JObject();
            // Common and Envs_ are copied flat, each key becoming one property of its section
            // object.
            foreach (var key in Common.Keys)
            {
                JProperty youe = new JProperty(key, Common[key]);
                common_object.Add(youe);
            }

            JProperty common = new JProperty("Common", common_object);
            json_info.Add(common);
            
            logger.Info("save_jsonfile Common");
            JObject env_object = new JObject();
            foreach (var key in Envs_.Keys)
            {
                JProperty ppp = new JProperty(key, Envs_[key]);
                env_object.Add(ppp);
            }

            JProperty environs = new JProperty("Environs", env_object);
            json_info.Add(environs);
            logger.Info("save_jsonfile Environments");
            // Cameras become a nested object of the form camera name, then attribute name, then
            // int value.
            var camera_object = new JObject();
            foreach (var camera_name in camera_int_attrs.Keys)
            {
                var attrs_object = new JObject();
                foreach (var attr in camera_int_attrs[camera_name].Keys)
                {
                    JProperty int_attr = new JProperty(attr, camera_int_attrs[camera_name][attr]);
                    attrs_object.Add(int_attr);
                }
                JProperty camera_attr = new JProperty(camera_name, attrs_object);
                camera_object.Add(camera_attr);
            }
            JProperty cameras = new JProperty("cameras", camera_object);
            json_info.Add(cameras);
            logger.Info("save_jsonfile cameras");
            // Each layer merges its int and string attributes into a single object, int attributes
            // first.
            var layer_object = new JObject();
            foreach (var layer_name in layer_int_attrs.Keys)
            {
                var attrs_object = new JObject();
                foreach (var attr in layer_int_attrs[layer_name].Keys)
                {
                    JProperty int_attr = new JProperty(attr, layer_int_attrs[layer_name][attr]);
                    attrs_object.Add(int_attr);
                }
                // Indexing layer_string_attrs with every key of layer_int_attrs requires each
                // layer to exist in both maps, or a KeyNotFoundException stops the save. An
                // attribute name present in both maps makes Add throw.
                foreach (var attr in layer_string_attrs[layer_name].Keys)
                {
                    JProperty string_attr = new JProperty(attr, layer_string_attrs[layer_name][attr]);
                    attrs_object.Add(string_attr);
                }
                {
                    JProperty layer_attr = new JProperty(layer_name, attrs_object);
                    layer_object.Add(layer_attr);
                }
            }
            JProperty layers = new JProperty("layers", layer_object);
            json_info.Add(layers);
            logger.Info("save_jsonfile layers");

            // Modules, plugins and unknown plugins are lists of dictionaries, so each becomes a
            // JSON array of objects that keeps list order.
            var modules_object = new JArray();
            for (int i = 0; i < modules_.Count; i++)
            {
                var a_module = new JObject();
                foreach (var key in modules_[i].Keys)
                {
                    JProperty youe = new JProperty(key, modules_[i][key]);
                    a_module.Add(youe);
                }
                modules_object.Add(a_module);
            }
            JProperty moduleasss = new JProperty("modules", modules_object);
            json_info.Add(moduleasss);
            logger.Info("save_jsonfile modules");
            // render_path_ is written under the name download_path.
            JProperty download_path = new JProperty("download_path", render_path_);
            json_info.Add(download_path);
            var plugin_object = new JArray();
            for (int i = 0; i < plugins_.Count; i++)
            {
                var a_plugin = new JObject();
                foreach (var key in plugins_[i].Keys)
                {
                    JProperty youe = new JProperty(key, plugins_[i][key]);
                    a_plugin.Add(youe);
                }
                plugin_object.Add(a_plugin);
            }
            JProperty pluginse = new JProperty("plugins", plugin_object);
            json_info.Add(pluginse);
            logger.Info("save_jsonfile plugins");

            var unkown_plugin_object = new JArray();
            for (int i = 0; i < unknown_plugins_.Count; i++)
            {
                var a_plugin = new JObject();
                foreach (var key in unknown_plugins_[i].Keys)
                {
                    JProperty youe = new JProperty(key, unknown_plugins_[i][key]);
                    a_plugin.Add(youe);
                }
                unkown_plugin_object.Add(a_plugin);
            }
            JProperty unkowns = new JProperty("unknown_plugins", unkown_plugin_object);
            json_info.Add(unkowns);
            logger.Info("save_jsonfile unkown plugins");

            //add image list
            var imagesss = JArray.FromObject(clean_textures_.Distinct().ToList());
            // Only images, Assets_maya_type, Sequence and xgDataPath are deduplicated with
            // Distinct; Assets, Missing, pathhints and used_as_filenames are written with any
            // repeats they hold.
            JProperty image_list = new JProperty("images", imagesss);

            json_info.Add(image_list);
            logger.Info("save_jsonfile images");

            // JArray.FromObject serializes parsed_assets_ with Json.NET's default serializer, so
            // its element shape comes from that type.
            var assets = JArray.FromObject(parsed_assets_);
            JProperty assetse = new JProperty("Assets", assets);
            json_info.Add(assetse);
            logger.Info("save_jsonfile Assets");

            JProperty ass_type = new JProperty("Assets_maya_type", JArray.FromObject(assets_maya_type_.Distinct().ToList()));
            json_info.Add(ass_type);

            JProperty missing = new JProperty("Missing", JArray.FromObject(missing_));
            json_info.Add(missing);
            logger.Info("save_jsonfile Missing");

            JProperty pathhints = new JProperty("pathhints", JArray.FromObject(pathhints_));
            json_info.Add(pathhints);
            logger.Info("save_jsonfile Assets");

            //sequence images
            JProperty seq_list = new JProperty("Sequence", JArray.FromObject(dirty_textures_.Distinct().ToList()));
            json_info.Add(seq_list);
            logger.Info("save_jsonfile Sequence images");

            //xgen_datapath
            JProperty xgen = new JProperty("xgDataPath", JArray.FromObject(xgen_datapath_.Distinct().ToList()));
            json_info.Add(xgen);
            logger.Info("save_jsonfile xgen data path");

            JProperty conditional_file = new JProperty("used_as_filenames", JArray.FromObject(used_as_filenames_));
            json_info.Add(conditional_file);
            logger.Info("save_jsonfile used_as_filenames");

            // Each nCache entry holds its info properties plus a files array. The array is empty
            // when ncache_files has no entry for the key, and ncache_files keys missing from
            // ncache_infos are not written at all.
            var ncaches = new JObject();
            foreach (String key in ncache_infos.Keys)
            {
                var ncache = new JObject();
                foreach (var ckey in ncache_infos[key].Keys)
                {
                    JProperty fff = new JProperty(ckey, ncache_infos[key][ckey]);
                    ncache.Add(fff);
                }
                {
                    var files = new JArray();
                    // An info key already named files would collide with this property and make
                    // Add throw.
                    if(ncache_files.ContainsKey(key)) {
                        foreach(String ff in ncache_files[key]) {
                            // Cache file paths, like scenefile and project_root below, go through
                            // GetExactPathName before being stored, while texture lists are
                            // written as collected.
                            var ncf = new JValue(GetExactPathName(ff));
                            files.Add(ncf);
                        }
                    }
                    JProperty files_item = new JProperty("files", files);
                    ncache.Add(files_item);

                    JProperty nc = new JProperty(key, ncache);
                    ncaches.Add(nc);
                }
            }
            JProperty ncachesss = new JProperty("nCaches", ncaches);
            json_info.Add(ncachesss);
            logger.Info("save_jsonfile nCaches");

            // FumeFx, Krakotoa and Redshift use one shape: key, then an object holding only a
            // files array, one entry per path in the source list.
            var fumefx = new JObject();
            foreach (String key in fumefx_files.Keys)
            {
                var ncache = new JObject();
                var files = new JArray();
                foreach (String ff in fumefx_files[key])
                {
                    var ncf = new JValue(GetExactPathName(ff));
                    files.Add(ncf);
                }
                JProperty files_item = new JProperty("files", files);
                ncache.Add(files_item);

                JProperty nc = new JProperty(key, ncache);
                fumefx.Add(nc);
            }
            JProperty fumefxxx = new JProperty("FumeFx", fumefx);
            json_info.Add(fumefxxx);
            logger.Info("save_jsonfile FumeFx");

            var krakotoa = new JObject();
            foreach (String key in kk_files.Keys)
            {
                var ncache = new JObject();
                var files = new JArray();
                foreach (String ff in kk_files[key])
                {
                    var ncf = new JValue(GetExactPathName(ff));
                    files.Add(ncf);
                }
                JProperty files_item = new JProperty("files", files);
                ncache.Add(files_item);

                JProperty nc = new JProperty(key, ncache);
                krakotoa.Add(nc);
            }
            JProperty kaka = new JProperty("Krakotoa", krakotoa);
            json_info.Add(kaka);
            logger.Info("save_jsonfile Krakotoa");

            var redshift = new JObject();
            foreach (String key in rs_files.Keys)
            {
                var ncache = new JObject();
                var files = new JArray();
                foreach (String ff in rs_files[key])
                {
                    var ncf = new JValue(GetExactPathName(ff));
                    files.Add(ncf);
                }
                JProperty files_item = new JProperty("files", files);
                ncache.Add(files_item);

                JProperty nc = new JProperty(key, ncache);
                redshift.Add(nc);
            }
            JProperty redshifttt = new JProperty("Redshift", redshift);
            json_info.Add(redshifttt);
            logger.Info("save_jsonfile Redshift");

            // scenefile and proj are single values, each stored as a string property.
            JProperty sceneee = new JProperty("scenefile", GetExactPathName(scenefile));
            json_info.Add(sceneee);

            JProperty project_root = new JProperty("project_root", GetExactPathName(proj));
            json_info.Add(project_root);

            // code to process help_info
            var helpinfo = new JObject();

            // help_info groups messages into error and warning objects, each mapping a key to an
            // array of its message strings.
            var error_item = new JObject();
            foreach (string key in error_infos.Keys)
            {
                var infos = new JArray();
                foreach (string info in error_infos[key])
                {
                    JValue anerro = new JValue(info);
                    infos.Add(anerro);
                }
                JProperty anerrors = new JProperty(key, infos);
                error_item.Add(anerrors);
            }
            JProperty error_item1 = new JProperty("error", error_item);

            var warning_item = new JObject();
            foreach (string key in warning_infos.Keys)
            {
                var infos = new JArray();
                foreach (string info in warning_infos[key])
                {
                    JValue anerro = new JValue(info);
                    infos.Add(anerro);
                }
                JProperty anerrors = new JProperty(key, infos);
                warning_item.Add(anerrors);
            }
            JProperty warning_item1 = new JProperty("warning", warning_item);

            // Error is added before warning, so that is their order inside help_info.
            helpinfo.Add(error_item1);
            helpinfo.Add(warning_item1);
            JProperty helpinfoitem = new JProperty("help_info", helpinfo);
            json_info.Add(helpinfoitem);

            var djjk = new JArray();
            // Only the keys of Globals.DaxunhuanMaya are written, as a string array; its values
            // are dropped.
            foreach (string key in Globals.DaxunhuanMaya.Keys)
            {
                JValue anerro = new JValue(key);
                djjk.Add(anerro);
            }
            JProperty jiankang_infos = new JProperty("PuTianTongQing", djjk);
            json_info.Add(jiankang_infos);

            // Records the version of the assembly that contains MayaInfos, so a report can be
            // matched to the analyzer build that made it.
            JProperty analysis_version = new JProperty("analysis_version", typeof(MayaInfos).Assembly.GetName().Version.ToString());
            json_info.Add(analysis_version);

            logger.Info("save_jsonfile 1");

            // JToken.ToString() without arguments produces indented JSON.
            var json_info_text = json_info.ToString();

            logger.Info("save_jsonfile 2");
            // WriteAllText creates or overwrites the file in one step; an error writing the file
            // throws instead of returning false.
            File.WriteAllText(jsonfile, json_info_text);
            logger.Info("save_jsonfile 3");


            return true;
        }

        /// <summary>
        /// Despite the parameter name, the output is plain text with one clean_textures_ entry per
        /// line, in list order and without deduplication.
        /// </summary>
        public bool save_images_only(string jsonfile) 
        {
            File.WriteAllLines(jsonfile, clean_textures_);
            return true;
        }

    	/// <summary>
    	/// Asks Maya to exit through MEL on stdin, gives it five seconds, and kills it if it is
    	/// still running. It returns true on both paths.
    	/// </summary>
    	public bool quit_maya()
        {
            string cmd = @"quit -abort -force -exitCode 0;";
            logger.Info("execute_mels {0} ", cmd);
            // p must still be running with redirected standard input, or this write fails before
            // any timeout applies.
            p.StandardInput.WriteLine(cmd);
            // WaitForExit(5000) returns true only if the process ended within 5000 ms. Only then
            // are the remaining output lines read from xreadlines and echoed to the console.
            if(p.WaitForExit(5000))
            {
                foreach (string line in xreadlines())
                {
                    Console.WriteLine(line);
                }
            }
            else
            {
                // On timeout the process is killed. An exception from Kill, for example when the
                // process exits on its own in the meantime, is caught and reported, so the method
                // still reaches Close.
                Console.WriteLine("quit cmd failed, kill it.\r\n");
                try
                {
                    p.Kill();
                }
                catch (Exception)
                {
                    Console.WriteLine("exception occurred when kill.\r\n");
                }
            }
            // Close releases the Process resources whichever branch ran.
            p.Close();
           
            return true;
        }

        /// <summary>
        /// Load test for get_clean_textures2. It adds 100000 paths that differ only in the number
        /// formatted into the name, for ii from 0 to 99999, plus one search path.
        /// </summary>
        public bool test_xxx()
        { 
            for(int ii=0;ii<100000; ++ii)
            {
                string text = string.Format(@"\\192.168.2.223\zc_1\Effects\EP01\sc04\EP01_sc04_shot003_La\work\QiMa\proxy\QQB_QM_H7\QQB_QM_H.{0}.rs", ii);
                textures_.Add(text);
            }
            search_paths_.Add(@"d:\temp");
            get_clean_textures2();
            return true;
        }

        /// <summary>
        /// Registers one local variable and expands a string that refers to it in brackets,
        /// exercising expand_env by itself.
        /// </summary>
        public bool test_localenvs()
        {
            LocalEnvs.Add("M_ROOT", "d:/temp");
            expand_env("filename [M_ROOT]/01_main_pack/Color.<udim>.tx");
            return true;
        }

        /// <summary>
        /// Runs get_assets_from_usd on one fixed .usd path.
        /// </summary>
        public bool test_get_usd()
        {
            string usd = @"\\data6.storage.example\assets_201\data_store\assets\2500\2786\input\Y\LUXSERVER\LUX_Library\USD_Assets\Trees\shangshan_tree_b\shangshan_tree_b.usd";
            get_assets_from_usd(usd);
            return true;
        }

        /// <summary>
        /// Sets a local M_ROOT value before get_all_from_xgen reads the given .ma file, and prints
        /// begin and end around the call.
        /// </summary>
        public bool test_get_from_stream()
        {
            LocalEnvs.Add("M_ROOT", @"M:\For test\E_Assets\The_Mystery_Of_Haunster");

            System.Console.WriteLine("begin");
            string file = @"A:\input\issues\3709202_xgen_abc\cfg\3709202\HTPY&SS_SC03_v06_ch_2k.ma";
            get_all_from_xgen(file);
            System.Console.WriteLine("end");
            return true;
        }

        /// <summary>
        /// Runs parse_ass_in_process on one .ass file, with begin and end printed around it.
        /// </summary>
        public bool test_get_from_ass_by_python()
        {
            System.Console.WriteLine("begin");
            string file = @"A:\input\test\P9968_Fire.0000.ass";
            parse_ass_in_process(file);
            System.Console.WriteLine("end");
            return true;
        }

        /// <summary>
        /// Puts one .xgen path into textures_ so that get_assets_from_xgens2 has input to scan.
        /// </summary>
        public bool test_parse_xgen() 
        {
            textures_.Add(@"A:\input\issues\1459727_maya_crash\cfg\1473362\EP11_SC005_009A_render_ch_col_b__LuXin_01_r02_mod__LuXin_01_Collection.xgen");
            get_assets_from_xgens2();
            return true;
        }

        /// <summary>
        /// Builds candidate companion-file names from clean_textures_ by swapping the extension and
        /// keeps only those for which fileExists is true. Each group is deduplicated on its own,
        /// not across groups. PLINQ is used without AsOrdered, so order inside a group is not
        /// guaranteed.
        /// </summary>
        public List<string> collect_additional_files() {
            logger.Info("collect_additional_files");
            List<string> additional_files = new List<string>();
            // The tx and rstexbin lookup runs when UploadExistsTx is absent from Globals.AppProps
            // or equal to "1"; any other value, including "0" or "true", turns it off.
            var env = "1";
            if (Globals.AppProps.ContainsKey("UploadExistsTx"))
            {
                env = Globals.AppProps["UploadExistsTx"];
            }
            if (env == "1")
            {
                // add .tx files for images
                string ptn = @"(?i)(bmp|jpg|jpeg|tif(f)?|exr|psd|tga|png|hdr)$";
                // The pattern matches the image extension text at the end, case-insensitively,
                // without the dot, so the replacement keeps the dot. For example, C:/tex/wood.JPG
                // becomes C:/tex/wood.tx, and a.tiff becomes a.tx.
                Regex rgx = new Regex(ptn);
                var tx_files = clean_textures_.AsParallel().Where(x => rgx.IsMatch(x)).Select(x => Regex.Replace(x, ptn, "tx")).Where(x => fileExists(x)).Distinct().ToList();
                additional_files.AddRange(tx_files);
                // Redshift texture caches are checked only when renders_ contains the exact string
                // redshift. They use the same substitution, so wood.jpg becomes wood.rstexbin.
                if (renders_.Contains("redshift"))
                {
                    var texbin_files = clean_textures_.AsParallel().Where(x => rgx.IsMatch(x)).Select(x => Regex.Replace(x, ptn, "rstexbin")).Where(x => fileExists(x)).Distinct().ToList();
                    additional_files.AddRange(texbin_files);
                }
            }

            // add .toc for .ass
            var toc_files = clean_textures_.AsParallel().Where(x => x.EndsWith(".ass") || x.EndsWith(".ass.gz")).Select(x => Regex.Replace(x, @"(?i)(ass|ass.gz)$", "asstoc")).Where(x => fileExists(x)).Distinct().ToList();
            // The .asstoc lookup needs the source to end in lowercase .ass or .ass.gz, since
            // EndsWith is case-sensitive. For x.ass.gz, the regex first tries ass at the earliest
            // position, fails the end anchor, then matches ass.gz, so the result is x.asstoc, the
            // same as for x.ass.
            additional_files.AddRange(toc_files);

            // add .hes and .h5 files for .m files
            var mfiles = clean_textures_.AsParallel().Where(x => x.EndsWith(".m")).ToList();
            // The .m filter is case-sensitive, but the replacement includes the dot. For example,
            // cloud.m is checked as cloud.hes and, below, as cloud.h5.
            var hes_files = mfiles.AsParallel().Select(x => Regex.Replace(x, @"(?i)(\.m)$", ".hes")).Where(x => fileExists(x)).Distinct().ToList();
            additional_files.AddRange(hes_files);

            var h5_files = mfiles.AsParallel().Select(x => Regex.Replace(x, @"(?i)(\.m)$", ".h5")).Where(x => fileExists(x)).Distinct().ToList();
            additional_files.AddRange(h5_files);

            // The count covers every group added above; a companion name found through different
            // groups can appear more than once.
            logger.Info("collect_additional_files found {} files", additional_files.Count);
            return additional_files;
        }
    }
}
