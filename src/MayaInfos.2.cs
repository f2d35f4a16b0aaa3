/*
 * Queries a running Maya session through execute_mels_result using MEL strings, some of which wrap
 * Python, splits the space-separated replies and fills the shared collections of this partial
 * class: plugin and unknown-plugin records, camera and render-layer attribute maps, texture and
 * asset path lists, the Common key-value map, and codes mapped to message lists in warning_infos
 * and error_infos. Several methods read what others wrote, so call order matters: get_layers fills
 * renders_ for the redshift check in get_plugins, get_plugins fills plugins_ that
 * get_common_attribute scans for mtoa, and get_textures fills texture_cs for check_texture_cs.
 * get_layers also changes Maya's current render layer as it walks the layers. list_cameras and
 * get_layers return false when their first listing comes back empty; every other path shown
 * returns true.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using System.IO;
using CommandLine;
using GlobExpressions;
using NLog;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using System.Linq;

namespace get_maya_infos
{
    internal partial class MayaInfos
    {
        /// <summary>
        /// Builds one dictionary with name, version, path and md5 for each plugin the scene reports
        /// as used that also appears in the loaded list, and appends it to plugins_. Plugins that
        /// fail a check are skipped with continue rather than failing the method.
        /// </summary>
        public bool get_plugins() {
            logger.Info("get_plugins");
            string mel = "";
            mel = "pluginInfo -q -ls;";

            // Both query results are split on single spaces, so an empty result yields one empty
            // string, which the used-plugin loop skips.
            var loaded_plugins = execute_mels_result(mel).Split(' ');
            mel = "pluginInfo -q -pu";

            var used_plugins = execute_mels_result(mel).Split(' ');
            foreach (var plugin in used_plugins)
            {
                if (plugin == "")
                    continue;
                // A used name counts as loaded when any loaded entry starts with it, so a loaded
                // entry that only extends the used name also matches; the comparison is
                // case-sensitive.
                if (Array.Exists(loaded_plugins, element => element.StartsWith(plugin)))
                {
                    var info = new Dictionary<string, string>();
                    info.Add("name", plugin);

                    // redshift4maya is kept only if at least one node of its registered types,
                    // other than the four skipped below, exists in the scene and some layer's
                    // renderer is redshift.
                    if (plugin == "redshift4maya")
                    {
                        var redshift_object_nums = 0;

                        mel = string.Format("pluginInfo -q -dn {0}", plugin);
                        var redshift_nodetypes = execute_mels_result(mel).Split(' ');

                        if (redshift_nodetypes.Length == 0)
                            continue;

                        // Each node type registered by the plugin is listed with ls -type, and the
                        // node counts are summed across types.
                        foreach (var redshift_type in redshift_nodetypes)
                        {
                            mel = string.Format("ls -type {0}", redshift_type);
                            var redshift_nodes = execute_mels_result(mel).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                            // The filter runs after the ls query, so the excluded types are still
                            // queried but not counted. An empty ls result adds nothing.
                            if (redshift_type == "RedshiftOptions" || redshift_type == "RedshiftMaterial" || redshift_type == "RedshiftState" || redshift_type == "RedshiftPostEffects")
                                continue;
                            redshift_object_nums += redshift_nodes.Length;
                        }

                        if (redshift_object_nums == 0)
                            continue;

                        // renders_ is filled by get_layers, so get_layers has to run before this
                        // method, or redshift4maya is dropped here even when a layer renders with
                        // it.
                        if (!renders_.Contains("redshift"))
                        {
                            logger.Info("get_plugins no layer use redshift as render.");
                            continue;
                        }
                    }

                    // The generic version query runs for every kept plugin; for vrayformaya and
                    // shaveNode its result is then replaced by that plugin's own version command.
                    mel = string.Format("pluginInfo -q -v \"{0}\";", plugin);
                    var plugin_version = execute_mels_result(mel);

                    if (plugin == "vrayformaya")
                    {
                        mel = string.Format("vray version;");
                        plugin_version = execute_mels_result(mel);
                    }
                    if (plugin == "shaveNode")
                    {
                        mel = string.Format("shaveInfo -v;");
                        plugin_version = execute_mels_result(mel);
                    }
                    info.Add("version", plugin_version);


                    mel = string.Format("pluginInfo -q -p \"{0}\";", plugin);
                    var plugin_path = execute_mels_result(mel);
                    info.Add("path", plugin_path);
                    // md5 is an empty string when the reported path is not an existing file; the
                    // key is added either way, so every stored entry carries the same four keys.
                    var p_md5 = "";
                    if (fileExists(plugin_path))
                    {
                        p_md5 = this.CalculateMD5Hash(plugin_path);
                    }
                    info.Add("md5", p_md5);
                    plugins_.Add(info);
                }

            }
            return true;
        }

        /// <summary>
        /// Lists plugins the scene refers to but Maya does not have, and marks each with with_nodes
        /// depending on whether some unknown node in the scene names that plugin as its source.
        /// </summary>
        public bool get_unknown_plugins()
        {
            logger.Info("get_unknown_plugins");
            string mel = "";
            string res = "";
            mel = "ls -type unknown;";
            res = execute_mels_result(mel);
            var unknown_nodes = res.Split(' ');
            var plugin_registered_nodes_list = new List<string>();
            // Each unknown node's reported plugin is stored once, giving a distinct list for the
            // with_nodes lookup below; two nodes both reporting pluginA add pluginA only once.
            foreach (var unknown_node in unknown_nodes)
            {
                mel = string.Format("unknownNode -q -p {0};", unknown_node);
                res = execute_mels_result(mel);
                if (!plugin_registered_nodes_list.Contains(res))
                    plugin_registered_nodes_list.Add(res);
            }

            mel = "unknownPlugin -q -l;";
            res = execute_mels_result(mel);
            var unknown_plugins = res.Split(' ');
            foreach (var plugin in unknown_plugins)
            {
                if (plugin == "")
                    continue;
                var info = new Dictionary<string, string>();
                info.Add("name", plugin);

                mel = string.Format("unknownPlugin -q -v {0};", plugin);
                res = execute_mels_result(mel);
                info.Add("version", res);

                // Exact string match against the collected node plugins: "1" when at least one
                // unknown node came from this plugin, otherwise "0".
                if (plugin_registered_nodes_list.Contains(plugin))
                {
                    info.Add("with_nodes", "1");
                }
                else
                {
                    info.Add("with_nodes", "0");
                }
                unknown_plugins_.Add(info);
            }
            return true;
        }

        /// <summary>
        /// Records the renderable flag of each camera in camera_int_attrs and files an error under
        /// 90000002 when none of the cameras read in this call is renderable. Returns false only
        /// when listCameras yields nothing.
        /// </summary>
        public bool list_cameras()
        {
            logger.Info("list_cameras");
            string mel = "listCameras;";
            string res = execute_mels_result(mel);
            if (res == "")
                return false;
            var camera_nodes = res.Split(' ');
            int renderable_camera_nums = 0;
            foreach (var camera_node in camera_nodes)
            {
                // A camera already recorded is skipped so the Add below never meets a duplicate
                // key; skipped cameras are also not counted as renderable.
                if (camera_int_attrs.ContainsKey(camera_node))
                    continue;
                var camera_attrs_info = new Dictionary<string, int>();

                mel = string.Format("getAttr {0}.renderable;", camera_node);
                res = execute_mels_result(mel);
                // An empty getAttr result leaves the camera out entirely, neither counted nor
                // stored.
                if (res == "")
                    continue;

                // Any positive value counts as renderable.
                int is_renderable = Convert.ToInt32(res);
                if (is_renderable > 0)
                {
                    renderable_camera_nums += 1;
                }
                camera_attrs_info.Add("renderable", is_renderable);
                camera_int_attrs.Add(camera_node, camera_attrs_info);
            }

            if (renderable_camera_nums == 0)
            {
                var camera_error_infos = new List<string>();
                camera_error_infos.Add("镜头中没有可渲染相机。 ");
                // Dictionary.Add throws when the code is already present, so if 90000002 was filed
                // before, this message is dropped and the exception is only logged.
                try
                {
                    error_infos.Add("90000002", camera_error_infos);
                }
                catch (Exception e)
                {
                    logger.Info("add error info 90000002 exceptions {}", e.ToString());
                }
            }
            return true;
        }
        /// <summary>
        /// Walks every render layer connected to renderLayerManager, making each one Maya's current
        /// layer in turn so the defaultRenderGlobals and resolution reads reflect that layer, and
        /// stores per-layer values in layer_int_attrs and layer_string_attrs.
        /// </summary>
        public bool get_layers() {
            logger.Info("get_layers");
            string mel = "listConnections renderLayerManager.renderLayerId;";
            string res = execute_mels_result(mel);
            if (res == "")
                return false;
            int renderable_layer_nums = 0;
            var layer_nodes = res.Split(' ');

            mel = "editRenderLayerGlobals -q -currentRenderLayer;";
            // Read before the loop switches layers, so currentLayer_ holds the layer that was
            // current on entry; the loop itself leaves the last listed layer current.
            currentLayer_ = execute_mels_result(mel);

            foreach (var layer_node in layer_nodes)
            {
                var layer_attrs_info = new Dictionary<string, int>();
                var string_attrs_info = new Dictionary<string, string>();

                mel = string.Format("getAttr {0}.renderable;", layer_node);
                res = execute_mels_result(mel);

                Int32 is_renderable = Convert.ToInt32(res);
                if (is_renderable > 0)
                {
                    renderable_layer_nums += 1;
                }
                layer_attrs_info.Add("renderable", is_renderable);

                //check current renderer
                mel = string.Format("editRenderLayerGlobals -crl {0};", layer_node);
                // This switch must come before the getAttr reads below; without it every layer
                // would report the globals of whichever layer happened to be current.
                res = execute_mels_result(mel);

                mel = "getAttr defaultRenderGlobals.currentRenderer;";
                string current_renderer = execute_mels_result(mel);
                string_attrs_info.Add("render", current_renderer);
                // renders_ collects each distinct renderer across all layers.
                if (!renders_.Contains(current_renderer))
                    renders_.Add(current_renderer);

                if (current_renderer == "mayaSoftware")
                {
                    List<string> mayaSoftware_warning_infos = new List<string>();
                    string info = string.Format("您使用了 mayaSoftware 渲染器， 这是否是您想要的?");
                    mayaSoftware_warning_infos.Add(info);
                    // Only the first mayaSoftware layer's warning is kept: a second Add on
                    // 90000007 throws and is caught and logged.
                    try
                    {
                        warning_infos.Add("90000007", mayaSoftware_warning_infos);
                    }
                    catch (Exception e)
                    {

                        logger.Info("add warning info 90000007 exceptions {}", e.ToString());
                    }
                }

                //check maya frame rage, some render engine only use it.
                mel = "getAttr defaultRenderGlobals.animation;";
                res = execute_mels_result(mel);
                int animation = Convert.ToInt32(res);
                layer_attrs_info.Add("animation", animation);

                mel = "getAttr defaultRenderGlobals.startFrame;";
                res = execute_mels_result(mel);
                // Frame values are read as doubles and rounded with Math.Round's default
                // round-half-to-even rule, so 12.6 gives 13 and 12.5 gives 12.
                int start = (int)Math.Round(Convert.ToDouble(res));

                layer_attrs_info.Add("startFrame", start);

                mel = "getAttr defaultRenderGlobals.endFrame;";
                res = execute_mels_result(mel);
                int end = (int)Math.Round(Convert.ToDouble(res));
                layer_attrs_info.Add("endFrame", end);

                // start_frame and end_frame are overwritten by every layer with animation on, so
                // after the loop they hold the values of the last such layer in listing order.
                if (animation > 0)
                {
                    start_frame = start;
                    end_frame = end;
                }

                string frame_range = "";
                if (current_renderer == "vray")
                {
                    mel = "getAttr vraySettings.animType;";
                    res = execute_mels_result(mel);
                    // animType 2 switches to vray's own frame list. The two replacements turn
                    // commas into x and then semicolons into commas, so "1-10,2;20" becomes
                    // "1-10x2,20".
                    if ((int)Math.Round(Convert.ToDouble(res)) == 2)
                    {
                        mel = "getAttr vraySettings.animFrames;";
                        res = execute_mels_result(mel);
                        res = res.Replace(',', 'x');
                        res = res.Replace(';', ',');
                        frame_range = res;
                    }
                }
                // Without a vray list the range is built from the rounded globals, so start 1 and
                // end 100 give "1-100".
                if (frame_range == "")
                {
                    frame_range = string.Format("{0}-{1}", start, end);
                }

                string_attrs_info.Add("frame_range", frame_range);

                mel = "getAttr defaultRenderGlobals.byFrameStep;";
                res = execute_mels_result(mel);
                int byFrame = (int)Math.Round(Convert.ToDouble(res));
                layer_attrs_info.Add("byFrame", byFrame);

                //get resolution

                mel = "getAttr defaultResolution.width";
                res = execute_mels_result(mel);
                Int32 width = Convert.ToInt32(res);
                layer_attrs_info.Add("width", width);

                mel = "getAttr defaultResolution.height";
                res = execute_mels_result(mel);
                Int32 height = Convert.ToInt32(res);
                layer_attrs_info.Add("height", height);


                //file path templete

                mel = "getAttr defaultRenderGlobals.outFormatControl";
                res = execute_mels_result(mel);
                string_attrs_info.Add("outFormatControl", res);
                string outFormatControl = string_attrs_info["outFormatControl"];

                // outFormatControl decides where imageFormat comes from: "0" uses getImfImageType
                // with "maya" renamed to "iff", "1" stores null, and any other value reads
                // outFormatExt.
                if (outFormatControl == "0")
                {
                    mel = "getImfImageType;";
                    res = execute_mels_result(mel);
                    if (res == "maya")
                    {
                        res = "iff";
                    }
                }
                else if (outFormatControl == "1")
                {
                    res = null;
                }
                else
                {
                    mel = "getAttr defaultRenderGlobals.outFormatExt;";
                    res = execute_mels_result(mel);
                }

                string_attrs_info.Add("imageFormat", res);

                mel = "getAttr defaultRenderGlobals.imageFilePrefix;";
                res = execute_mels_result(mel);
                string_attrs_info.Add("imageFilePrefix", res);

                // The lazy pattern matches each <...> token separately; for the prefix
                // "<Scene>/<Shot>" it finds <Scene> and <Shot>, and if expand_env leaves them
                // unchanged, only <Shot> ends up in illegal_keyname, since lookups use the
                // lowercased token.
                var regex = new Regex("(?<data><.*?>)", RegexOptions.IgnoreCase);
                var data = regex.Matches(res);
                var correct_keyname = new List<string>
                {
                    "<scene>", "<renderlayer>", "<camera>", "<renderpassfilegroup>", "<renderpass>",
                    "<renderpasstype>", "<extension>", "<version>", "<layer>", "<date>"
                };


                var example_keyname = new List<string>();
                example_keyname.Add("<Scene>");
                example_keyname.Add("<RenderLayer>");
                example_keyname.Add("<Camera>");
                example_keyname.Add("<RenderPassFileGroup>");
                example_keyname.Add("<RenderPass>");
                example_keyname.Add("<RenderPassType>");
                example_keyname.Add("<Extension>");
                example_keyname.Add("<Version>");
                example_keyname.Add("<Layer>");
                example_keyname.Add("<Date>");
                var illegal_keyname = new List<string>();

                foreach (Match m in data)
                {
                    var keyname = expand_env(m.Groups["data"].Value);
                    logger.Info("IMP: keyname {} found", keyname);
                    if (!correct_keyname.Contains(keyname.ToLower()))
                    {
                        illegal_keyname.Add(keyname);
                        logger.Info("IMP: keyname {} not valid", keyname);
                    }
                }

                // All illegal tokens go into one message with the full prefix, joined by spaces;
                // as with the other codes, only the first Add of 90000004 succeeds.
                if (illegal_keyname.Count > 0)
                {
                    var image_file_warning_infos = new List<string>();
                    string warning_info = string.Format("输出文件名 {0} 包含非法关键字:{1}", res, String.Join(" ", illegal_keyname.ToArray()));
                    image_file_warning_infos.Add(warning_info);
                    try
                    {
                        warning_infos.Add("90000004", image_file_warning_infos);
                    }
                    catch (Exception e)
                    {

                        logger.Info("add warning info 90000004 exceptions {}", e.ToString());
                    }
                }

                // res still holds imageFilePrefix here. Regex.Escape keeps the characters literal
                // inside the class, so a single occurrence of any one of them files error
                // 90000005.
                var invalid_chars = "\"*?|!$";
                regex = new Regex(string.Format("[{0}]", Regex.Escape(invalid_chars)));
                if (regex.Match(res).Success)
                {
                    var image_file_error_infos = new List<string>();
                    string warning_info = string.Format("输出文件名 {0} 包含非法字符:{1}", res, invalid_chars);
                    image_file_error_infos.Add(warning_info);
                    try
                    {
                        error_infos.Add("90000005", image_file_error_infos);
                    }
                    catch (Exception e)
                    {

                        logger.Info("add error info 90000005 exceptions {}", e.ToString());
                    }
                }

                mel = "getAttr defaultRenderGlobals.renderVersion;";
                res = execute_mels_result(mel);
                string_attrs_info.Add("renderVersionLable", res);

                mel = "getAttr defaultRenderGlobals.periodInExt;";
                res = execute_mels_result(mel);
                string_attrs_info.Add("periodInExt", res);
                mel = "getAttr defaultRenderGlobals.putFrameBeforeExt;";
                res = execute_mels_result(mel);
                string_attrs_info.Add("putFrameBeforeExt", res);
                mel = "getAttr defaultRenderGlobals.extensionPadding;";
                res = execute_mels_result(mel);
                string_attrs_info.Add("extensionPadding", res);

                // Both maps are keyed by layer node and use Add, so each listed layer is expected
                // to appear only once per call.
                layer_int_attrs.Add(layer_node, layer_attrs_info);
                layer_string_attrs.Add(layer_node, string_attrs_info);
            }

            if (renderable_layer_nums == 0)
            {
                // This local list shadows the error_infos field, which is why the field is reached
                // through this below.
                var error_infos = new List<string>();
                error_infos.Add("镜头中没有可渲染层。 ");
                try
                {
                    this.error_infos.Add("90000003", error_infos);
                }
                catch (Exception e)
                {

                    logger.Info("add error info 90000003 exceptions {}", e.ToString());
                }
            }
            return true;
        }

        public bool get_animation()
        {
            logger.Info("get_animation");
            string mel = "getAttr defaultRenderGlobals.animation;";
            execute_mels_result(mel);
            return true;
        }

        /// <summary>
        /// version keeps the query's reply as a string; it is not parsed into a number.
        /// </summary>
        public bool get_version()
        {
            logger.Info("get_version");
            string mel = "getApplicationVersionAsFloat;";
            version = execute_mels_result(mel);
            return true;
        }

        /// <summary>
        /// Fills Common with scene and application values: frame rate, versions, file, OS, the
        /// render setup light option, current units and, when mtoa is in plugins_, Arnold settings
        /// and search path files. Common.Add throws on an existing key and most adds here are
        /// unguarded, so the method expects to run once.
        /// </summary>
        public bool get_common_attribute()
        {
            logger.Info("get_common_attribute");
            string mel = "getAttr defaultRenderGlobals.comFrrt;";
            string res = execute_mels_result(mel);
            Common.Add("frameRate", res);

            mel = "getApplicationVersionAsFloat;";
            res = execute_mels_result(mel);
            Common.Add("Version", res);

            mel = "about -f";
            res = execute_mels_result(mel);

            Common.Add("file", res);

            mel = "about -iv";
            res = execute_mels_result(mel);

            Common.Add("installedVersion", res);

            mel = "about -api";
            res = execute_mels_result(mel);

            Common.Add("apiVersion", res);

            

            mel = "about -os";
            res = execute_mels_result(mel);
            Common.Add("os", res);


            mel = "about -osv";
            res = execute_mels_result(mel);
            Common.Add("osv", res);


            mel = "mayaHasRenderSetup";
            res = execute_mels_result(mel);
            Common.Add("hasRenderSetup", res);
            // An empty result skips the render setup branch; a non-numeric one throws inside the
            // try and is only logged, leaving the includeAllLights keys absent.
            if (res != "")
            {
                try
                {
                    if (Convert.ToInt32(res) == 1)
                    {
                        mel = "optionVar -ex renderSetup_includeAllLights";
                        res = execute_mels_result(mel);
                        Common.Add("renderSetup_includeAllLights_exists", res);

                        // optionVar -ex returns 0 when the variable does not exist; then
                        // includeAllLights is recorded as "1" instead of being queried.
                        if (Convert.ToInt32(res) == 0)
                        {
                            Common.Add("renderSetup_includeAllLights", "1");
                        }
                        else
                        {
                            mel = "optionVar -q renderSetup_includeAllLights";
                            res = execute_mels_result(mel);
                            Common.Add("renderSetup_includeAllLights", res);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Info("get renderSetup_includeAllLights exceptions {}", e.ToString());
                }
            }

            var currentUnits = new List<string>();
            currentUnits.Add("angle");
            currentUnits.Add("linear");
            currentUnits.Add("time");
            foreach (var cur in currentUnits)
            {
                mel = string.Format("currentUnit -q -{0}", cur);
                res = execute_mels_result(mel);
                // The key capitalises the unit name, so "linear" gives currentUnitLinear.
                var key = string.Format("currentUnit{0}", char.ToUpper(cur[0]) + cur.Substring(1));
                Common.Add(key, res);
            }

            // plugins_ is filled by get_plugins, so this Arnold section only runs when get_plugins
            // has already kept mtoa.
            foreach (var plugin_info in plugins_)
            {
                if (plugin_info["name"] == "mtoa")
                {
                    mel = "getAttr \"defaultArnoldRenderOptions.denoiseBeauty\";";
                    res = execute_mels_result(mel);
                    Common.Add("mtoa_denoiseBeauty", res);
                    // Any value other than empty or "0" files warning 90000001.
                    if (res != "" && res != "0") {
                        var mtoa_warning_infos = new List<string>();
                        mtoa_warning_infos.Add("Arnold 渲染器启用了 optix 去噪， 任务渲染需要使用gpu。 ");
                        try
                        {
                            warning_infos.Add("90000001", mtoa_warning_infos);
                        }
                        catch (Exception e)
                        {
                            
                            logger.Info("add warning info 90000001 exceptions {}", e.ToString());
                        }

                    
                    }
                    
                    mel = "getAttr \"defaultArnoldRenderOptions.outputVarianceAOVs\";";
                    res = execute_mels_result(mel);
                    Common.Add("mtoa_outputVarianceAOVs", res);

                    mel = "getAttr \"defaultArnoldRenderOptions.autotx\";";
                    res = execute_mels_result(mel);
                    Common.Add("mtoa_autotx", res);

                    mel = "getAttr \"defaultArnoldRenderOptions.use_existing_tiled_textures\";";
                    res = execute_mels_result(mel);
                    Common.Add("mtoa_use_existing_tiled_textures", res);

                    mel = "getAttr \"defaultArnoldRenderOptions.plugin_searchpath\";";
                    res = execute_mels_result(mel);
                    // When the plugin search path is an existing directory, every file under it is
                    // added, plus every file under a PoseData folder next to it; for C:/a/plugins
                    // that folder is C:/a/PoseData. AsParallel without AsOrdered does not keep the
                    // glob order in clean_textures_.
                    if(res != "" && Directory.Exists(res))
                    {
                        var dir = new DirectoryInfo(res);
                        var fs = dir.GlobFiles("**/*");
                        this.clean_textures_.AddRange(from x in fs.AsParallel() select x.FullName);
                        var posedata_dir = dir.Parent.FullName + "/PoseData";
                        if (Directory.Exists(posedata_dir))
                        {
                            var poses = new DirectoryInfo(posedata_dir).GlobFiles("**/*");
                            this.clean_textures_.AddRange(from x in poses.AsParallel() select x.FullName);
                        }
                    }

                    mel = "getAttr \"defaultArnoldRenderOptions.procedural_searchpath\";";
                    res = execute_mels_result(mel);
                    if (res != "" && Directory.Exists(res))
                    {
                        var fs = new DirectoryInfo(res).GlobFiles("**/*");
                        this.clean_textures_.AddRange(from x in fs.AsParallel() select x.FullName);
                    }

                    mel = string.Format("listAttr defaultArnoldRenderOptions");
                    res = execute_mels_result(mel);
                    var mtoa_attrs = res.Split(' ');
                    // Every attribute of defaultArnoldRenderOptions is stored as mtoa_ plus its
                    // name. Names already added above, such as denoiseBeauty or autotx, hit an
                    // existing key; the per-attribute try catches that, so the earlier value
                    // stays.
                    foreach (var attr_name in mtoa_attrs)
                    {
                       
                        mel = string.Format("getAttr defaultArnoldRenderOptions.{0}", attr_name);
                        res = execute_mels_result(mel);
                        var key = string.Format("mtoa_{0}", attr_name);
                        try
                        {
                            Common.Add(key, res);
                        }
                        catch (Exception e)
                        {
                            logger.Info("get mtoa attrs exceptions {}", e.ToString());
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Collects the file paths held in attribute attr of every node of type type. Exact-case
        /// paths go to the shared textures_ field, sequence textures also go to seq_textures_, and
        /// raw paths plus expanded sequence files are stored per type in textures_by_type_. Color
        /// spaces go to texture_cs for check_texture_cs.
        /// </summary>
        public bool get_textures(string type, string attr)
        {
            logger.Info("get_textures {0} {1}", type, attr);
            var textures_ = new List<string>();

            string mel = string.Format("ls -type {0};", type);
            var res = execute_mels_result(mel);
            var nodes = res.Split(' ');
    

            foreach (var node in nodes)
            {
                // An empty ls result splits into one empty string, which this skips.
                if (node.Length == 0)
                {
                    continue;
                }
                mel = string.Format("getAttr {0}.{1};", node, attr);

                var tex_path = execute_mels_result(mel);
                mel = string.Format("getAttr {0}.useFrameExtension;", node);
                var useFrameExtension = execute_mels_result(mel);
                mel = string.Format("getAttr {0}.frameExtension;", node);
                var frameExtension = execute_mels_result(mel);
                mel = string.Format("getAttr {0}.uvt;", node);
                var uvtFrame = execute_mels_result(mel);

                // get color space

                mel = string.Format("getAttr {0}.colorSpace;", node);
                var colorSpace = execute_mels_result(mel);
                // Only nodes that return a non-empty colorSpace are recorded, so types without
                // that attribute add nothing to texture_cs.
                if (!colorSpace.Equals(""))
                {
                    var cs_info = new Dictionary<string,string>();
                    cs_info.Add("node", node);
                    cs_info.Add("path", tex_path);
                    cs_info.Add("cs", colorSpace);
                    texture_cs.Add(cs_info);
                }

                // The exact-case path is added to the field list, and the raw path goes to the
                // per-type local list once.
                var true_path = GetExactPathName(tex_path);
                if (!this.textures_.Contains(true_path))
                    this.textures_.Add(true_path);
                // A texture counts as a sequence when useFrameExtension is "1" or uvt is anything
                // other than empty or "0"; the files found by get_sequence_files then join the
                // per-type list.
                if (useFrameExtension.Equals("1") || (!uvtFrame.Equals("") && !uvtFrame.Equals("0")))
                {
                    this.seq_textures_.Add(true_path);
                    var seq_files = get_sequence_files(true_path);
                    if (seq_files.Count > 0)
                    {
                        textures_.AddRange(seq_files);
                    }
                }
                if (!textures_.Contains(tex_path))
                    textures_.Add(tex_path);
            }
            // The per-type list is deduplicated before it is stored. A type scanned more than
            // once, like VRayMesh for fn and fn2, gets the new list appended, so the stored list
            // can repeat paths across calls.
            if (!this.textures_by_type_.ContainsKey(type))
            {
                this.textures_by_type_.Add(type, textures_.AsEnumerable().Distinct().ToList());
            }
            else
            {
                this.textures_by_type_[type].AddRange(textures_.AsEnumerable().Distinct().ToList());
            }
            return true;
        }

        /// <summary>
        /// Gathers files that belong with the scene: XGen files reported by a Python helper run
        /// inside Maya, and .abc, .xgen and .xgd files in the scene folder whose names match a
        /// pattern derived from the scene name. It then adds the scene and log files themselves.
        /// </summary>
        public bool get_scene_related()
        {
            // Tokens, runs of digits, #, whitespace or the listed punctuation, and full-width
            // forms are each replaced by one *, turning the scene name into a glob prefix;
            // "shot_010_v02" becomes "shot_*_v*", so the .abc pattern is "shot_*_v**.abc".
            string pattern = @"<.*?>|_MAPID_|\$\{.*?\}|[&\d\#\s\$\^\{,:\[\(\|\)\+\?\\\]}]+|[\uff00-\uffef]+";

            var cur_f = new System.IO.FileInfo(this.scenefile);
            var dir = cur_f.DirectoryName;
            string raw_name = Path.GetFileNameWithoutExtension(scenefile);
            
            string replacement = Regex.Replace(raw_name, pattern, "*");

            logger.Info("get_scene_related  raw {}, replaced {}", raw_name, replacement);

            
            string mel = string.Format("python(\"{0}\")", createPythonFuncGetSceneRelatedXgens());
            execute_mels_result(mel);

            // The line above only defines the function; this call returns its list.
            string res = execute_mels_result("python(\"get_scene_related_xgens()\")");
            logger.Info("get_scene_related xgens {}", res);

            // get_all_from_string turns the helper's reply into a list using the scene path; its
            // .abc entries also go to xgen_abcs.
            List<string> xgens = get_all_from_string(res, this.scenefile);
            DirectoryInfo dirInfo = new DirectoryInfo(dir);
            // A failure while globbing or adding is logged and skips the rest of this block, but
            // the scene and log file steps below still run.
            try
            {
                string pattern_abc = string.Format("{0}*.abc", replacement);
                var alembics = (from file in dirInfo.GlobFiles(pattern_abc) select file.FullName).AsEnumerable();

                string pattern_xgen = string.Format("{0}*.xgen", replacement);
                var xgen_files = (from file in dirInfo.GlobFiles(pattern_xgen) select file.FullName).AsEnumerable();

                string pattern_xgd = string.Format("{0}*.xgd", replacement);
                var xgd_files = (from file in dirInfo.GlobFiles(pattern_xgd) select file.FullName).AsEnumerable();


                xgen_abcs.AddRange(xgens.AsEnumerable().Where(x => x.EndsWith(".abc")));


                assets_maya_type_.AddRange(xgens);
                assets_maya_type_.AddRange(xgen_files);
                assets_maya_type_.AddRange(alembics);
                assets_maya_type_.AddRange(xgd_files);

                clean_textures_.AddRange(xgens);
                clean_textures_.AddRange(xgen_files);
                clean_textures_.AddRange(alembics);
                clean_textures_.AddRange(xgd_files);

            }
            catch (Exception e)
            {
                logger.Info("get_scene_related exceptions {}", e.ToString());
            }

            
            // The exact-case scene path is added once each to reference_, textures_ and
            // clean_textures_, and the log file is checked and added in raw form;
            // assets_maya_type_ gets both paths with no duplicate check.
            var true_path = GetExactPathName(scenefile);
            if (!this.reference_.Contains(true_path))
                this.reference_.Add(true_path);
            if (!this.textures_.Contains(true_path))
                textures_.Add(true_path);
            if (!this.textures_.Contains(this.logfile))
                textures_.Add(this.logfile);

            if (!clean_textures_.Contains(true_path))
                clean_textures_.Add(true_path);

            if (!clean_textures_.Contains(this.logfile))
                clean_textures_.Add(this.logfile);

            assets_maya_type_.Add(true_path);
            assets_maya_type_.Add(GetExactPathName(this.logfile));

            return true;
        }

        /// <summary>
        /// Stores Maya's color management state in Common and, when the config file path names an
        /// existing file, adds that file and every file under its folder to clean_textures_.
        /// </summary>
        public bool get_color_config_file()
        {
            string mel = "colorManagementPrefs  -q -cmEnabled";

            string res = execute_mels_result(mel);
            // Each Add sits in an empty catch, so a second call keeps the first values without
            // throwing.
            try
            {
                Common.Add("cmEnabled", res);
            }
            catch { }


            mel = "colorManagementPrefs  -q -cmConfigFileEnabled";

            res = execute_mels_result(mel);
            try
            {
                Common.Add("cmConfigFileEnabled", res);
            }
            catch { }

            mel = "colorManagementPrefs  -q -configFilePath";

            res = execute_mels_result(mel);
            try
            {
                Common.Add("configFilePath", res);
            }
            catch { }


            // res holds configFilePath at this point; an empty or missing path adds nothing.
            if (!res.Equals("") && File.Exists(res))
            {
                clean_textures_.Add(GetExactPathName(res));
                // The glob covers the config's folder recursively, so the config file added in
                // exact case above is found again here.
                var fs = new DirectoryInfo(Path.GetDirectoryName(res)).GlobFiles("**/*");
                clean_textures_.AddRange(from x in fs.AsParallel() select x.FullName);
            }
            return true;
        }

        /// <summary>
        /// Finds texture paths that different nodes read with more than one color space and files
        /// one warning line per such path under 90000008.
        /// </summary>
        public bool check_texture_cs()
        {
            logger.Info("check_texture_cs");
            
            // 按照文件路径分组
            var textureMap = new Dictionary<string, HashSet<string>>();
            var pathNodeMap = new Dictionary<string, List<string>>();
            var conflicts = new List<Dictionary<string, object>>();
            
            // Grouping is by the raw path string with the default case-sensitive comparer, so one
            // file written with different casing forms separate groups. The HashSet keeps distinct
            // color spaces, while the node list keeps every node.
            foreach (var tex in texture_cs)
            {
                string node = tex["node"];
                string path = tex["path"];
                string cs = tex["cs"];
                
                if (!textureMap.ContainsKey(path))
                {
                    textureMap[path] = new HashSet<string>();
                    pathNodeMap[path] = new List<string>();
                }
                
                textureMap[path].Add(cs);
                pathNodeMap[path].Add(node);
                
                logger.Info("check_texture_cs {} {} {}", node, path, cs);
            }
            
            // 检查同一路径的纹理是否有不同的颜色空间
            bool has_conflicts = false;
            foreach (var entry in textureMap)
            {
                string path = entry.Key;
                var colorSpaces = entry.Value;
                
                // Nodes f1 and f2 both pointing at a.tx, one with sRGB and one with Raw, give a
                // set of two, so a.tx is reported with both spaces and both nodes.
                if (colorSpaces.Count > 1)
                {
                    has_conflicts = true;
                    logger.Info("发现色彩空间冲突 - 贴图路径: {}", path);
                    logger.Info("使用的色彩空间: {}", string.Join(", ", colorSpaces));
                    logger.Info("相关节点: {}", string.Join(", ", pathNodeMap[path]));
                    
                    var conflict = new Dictionary<string, object>
                    {
                        { "path", path },
                        { "colorSpaces", colorSpaces.ToList() },
                        { "nodes", pathNodeMap[path] }
                    };
                    conflicts.Add(conflict);
                    
                    // 添加到警告信息中
                    if (!warning_infos.ContainsKey("90000008"))
                    {
                        warning_infos["90000008"] = new List<string>();
                    }
                    
                    warning_infos["90000008"].Add(
                        string.Format("贴图 '{0}' 使用了多个色彩空间: {1}, 相关节点: {2}",
                            path,
                            string.Join(", ", colorSpaces),
                            string.Join(", ", pathNodeMap[path])
                        )
                    );
                }
            }
            
            if (!has_conflicts)
            {
                logger.Info("未发现色彩空间冲突");
            }
            
            return true;

        }

        /// <summary>
        /// Runs get_textures over a fixed set of node types, each paired with the attribute that
        /// holds its file path. check_texture_cs has to come last, because it reads texture_cs,
        /// which these calls fill.
        /// </summary>
        public bool get_common_textures() {
            logger.Info("get_common_textures");
            this.get_textures("file", "fileTextureName");
            this.get_textures("mentalrayTexture", "fileTextureName");
            this.get_textures("mentalrayIblShape", "texture");
            this.get_textures("psdFileTex", "fileTextureName");
            this.get_textures("imagePlane", "imn");
            this.get_textures("mentalrayLightProfile", "fileName");
            this.get_textures("VRayLightIESShape", "iesFile");
            this.get_textures("VRayPtex", "ptexFile");
            this.get_textures("makeIllustratorCurves", "illustratorFilename");
            this.get_textures("mip_binaryproxy", "object_filename");
            this.get_textures("movie", "fileTextureName");
            this.get_textures("AlembicNode", "fn");
            this.get_textures("PxrTexture", "filename");
            this.get_textures("PxrPtexture", "filename");
            this.get_textures("PxrNormalMap", "filename");
            this.get_textures("PxrDomeLight", "lightColorMap");
            this.get_textures("PxrBump", "filename");
            this.get_textures("PxrStdEnvMapLight", "rman__EnvMap");
            this.get_textures("rmanImageFile", "File");
            this.get_textures("rmanTexture3d", "File");
            this.get_textures("RedshiftEnvironment", "tex0");
            this.get_textures("RedshiftVolumeShape", "fileName");
            this.get_textures("RedshiftIESLight", "profile");
            this.get_textures("RedshiftNormalMap", "tex0");
            this.get_textures("RedshiftDomeLight", "tex0");
            this.get_textures("RedshiftSprite", "tex0");
            this.get_textures("RedshiftBokeh", "dofBokehImage");
            this.get_textures("MASH_Audio", "filename");
            this.get_textures("aiPhotometricLight", "aiFilename");
            this.get_textures("aiVolume", "filename");
            this.get_textures("aiImage", "filename");
            this.get_textures("aiMaterialx", "filename");
            this.get_textures("vraySettings", "imap_fileName");
            this.get_textures("xgmDescription", "ai_batch_render_patch");
            this.get_textures("VRayScannedMtl", "file");
            this.get_textures("VRayMeshMaterial", "fn");
            this.get_textures("VRayMesh", "fn");
            this.get_textures("VRayMesh", "fn2");
            this.get_textures("VRaySimbiont", "f");
            this.get_textures("VRayScannedMtl", "file");
            this.get_textures("VRayProxy", "fn");
            this.get_textures("VRayScene", "fPath");
            this.get_textures("VRaySettingsNode", "mSceneName");
            this.get_textures("absUniqueOverride", "atv");
            this.get_textures("applyAbsStringOverride", "ori");
            this.get_textures("BossSpectralWave", "absoluteCacheName");
            this.get_textures("embeddedNodeRL4", "dnaFilePath");
            this.get_textures("reference", "fn[0]");
            this.get_textures("filePathResolver", "fp");
            this.get_textures("diskCache", "cn");
            this.get_textures("hesMesh", "hsp");
            this.get_textures("opiumBakeP", "cp");
            this.check_texture_cs();
            logger.Info("texture_cs count {}", texture_cs.Count);
            return true;
        }
    }
}
