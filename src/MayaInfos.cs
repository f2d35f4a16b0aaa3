/*
 * Drives an interactive Maya session over redirected standard input and output to collect scene
 * dependencies such as textures, references, modules and Arnold .ass contents. create_process
 * launches the executable with -prompt and the project path, merges Globals.MayaEnvs into its
 * environment, and drains the startup output. Each command goes to stdin as one MEL line, and
 * xreadlines reads output until the next "mel:" prompt. execute_mels_result keeps the text after
 * "Result:" and passes it through expand_env, which resolves $NAME, ${NAME} and [NAME] tokens and
 * caches values fetched with getenv. Python helpers are sent as source strings inside MEL
 * python("...") calls, so python_import_arnold and python_expose_functions must run before
 * python_load_ass or python_parse_ass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Newtonsoft.Json;
using NLog;


namespace get_maya_infos
{
    partial class MayaInfos
    {
        /// <summary>
        /// Maya process started by create_process; every command method writes to its stdin and
        /// reads its stdout, so none of them may run before create_process.
        /// </summary>
        private Process p;

        /// <summary>
        /// 贴图文件列表，包括所有文件, 用来收集实际贴图路径， 例如: 
        /// file{20}.computedFileTextureNamePattern 可能为 '\$WORKSPACE/<Texture>/<Scene>/<Layer>/<RenderLayer>/<Version>/<Scene>.<RenderLayer>.<Aov>.<Udim>.exr'
        /// {3}.fileTextureName   是 '$PROJECT/mask.tga'， displayName 为 pCube8
        /// ['$PROJECT/mask.tga']
        /// </summary>
        private List<string> textures_; 

        /// <summary>
        /// 正常贴图文件列表 -  只含Clean, 用来收集实际贴图路径， 例如: 
        /// file{20}.computedFileTextureNamePattern 可能为 '\$WORKSPACE/<Texture>/<Scene>/<Layer>/<RenderLayer>/<Version>/<Scene>.<RenderLayer>.<Aov>.<Udim>.exr'
        /// {3}.fileTextureName   是 '$PROJECT/mask.tga'， displayName 为 pCube8
        /// ['$PROJECT/mask.tga']
        /// </summary>
        private List<string> clean_textures_; 

        /// <summary>
        /// 异常贴图文件列表, 只含异常，用来收集异常贴图路径  
        /// (和 textures 不同的是:
        ///           no-clean texture 还有 attr有设置, 但是来自异常文件, 那么 由于file node的dgdirty会调用, 会返回来自异常文件的path; 此类返回来自异常文件的path
        ///           no-clean texture 还有 attr没有设置，但是来自异常文件, 那么 此类不返回异常文件的path, 由 (attr会设置为默认,所以为空, 这里我们不处理)
        ///           clean texture 有设置， 那么两边均返回正常的 path
        /// )
        /// </summary>
        private List<string> dirty_textures_; 


        /// <summary>
        /// 贴图文件可能存在的序列帧列表，用于扩展文件。
        /// </summary>
        private List<string> seq_textures_; 

        /// <summary>
        /// 被用作 filename 值的贴图文件列表。
        /// </summary>
        private List<string> used_as_filenames_; 

        /// <summary>
        /// xgen data path 收集
        /// </summary>
        List<string> xgen_datapath_;

        /// <summary>
        /// ass来自贴图 搜集
        /// </summary>
        List<string> ass_files_;

        /// <summary>
        /// ass来自序列帧
        /// </summary>
        List<string> ass_sequences_;

        /// <summary>
        /// ass资产类型识别
        /// </summary>
        List<string> assets_maya_type_;



        /// <summary>
        /// 引用文件列表，包括源文件本身，如果没有引用，列表中只会有源文件一项。
        /// </summary>
        private List<string> reference_;


        /// <summary>
        /// search paths 收集
        /// </summary>
        private List<string> search_paths_;


        /// <summary>
        /// 输出文件列表，包括图象和电影文件（没有序列）。
        /// </summary>
        private List<string> renders_;

        /// <summary>
        /// 贴图字典，Key是贴图的类型（例如：file, aiImage ...)，Value为Key指定的贴图类型所包含的贴图列表。
        /// </summary>
        private Dictionary<String, List<string>> textures_by_type_;

        /// <summary>
        /// 序列帧字典，如果Key为序列文件名表达式，则Value为该序列的所有文件名列表。
        /// </summary>
        private Dictionary<String, List<string>> sequence_elements_dict_;

        /// <summary>
        /// 扩充文件名字典，如果Key为源文件名，则Value为该源文件名所有扩展文件名列表（也就是与该文件同名的*.%03d.ext等）。
        /// </summary>
        private Dictionary<String, List<string>> digits_extend_dict_;

        /// <summary>
        /// 参考文件贴图字典，Key为参考（reference）文件名，Value为该参考文件所包含的贴图列表。
        /// </summary>
        private Dictionary<String, List<string>> reference_texture_dict_;

        /// <summary>
        /// 图层 参数名 参数值
        /// </summary>
        private Dictionary<String, Dictionary<string, int>> layer_int_attrs; 

        /// <summary>
        /// 图层 参数名 参数值
        /// </summary>
        private Dictionary<String, Dictionary<string, string>> layer_string_attrs; 

        /// <summary>
        /// 摄像机 参数名 参数值
        /// </summary>
        private Dictionary<String, Dictionary<string, int>> camera_int_attrs; 

        /// <summary>
        /// 对象名 参数名 参数值
        /// </summary>
        private Dictionary<String, Dictionary<string, string>> ncache_infos; 

        /// <summary>
        /// 对象绝对路径 缓存文件的列表
        /// </summary>
        private Dictionary<String, List<string>> ncache_files; 

        /// <summary>
        /// Per-object lists of FumeFX cache files, in the same shape as ncache_files.
        /// </summary>
        private Dictionary<String, List<string>> fumefx_files;

        private Dictionary<String, List<string>> kk_files;

        private Dictionary<String, List<string>> rs_files;

        private List<Dictionary<string, string>> texture_cs;

        private List<string> xgen_abcs;

        /// <summary>
        /// 插件文件列表，记录当前文件所使用的插件列表。
        /// </summary>
        private List<Dictionary<string, string>> plugins_;

        private List<Dictionary<string, string>> unknown_plugins_;

        /// <summary>
        /// Module列表，记录当前文件所使用的模块列表。
        /// </summary>
        private List<Dictionary<string, string>> modules_;

        private List<IDictionary<string, string>> parsed_assets_;

        private List<Dictionary<string, string>> pathhints_;

        /// <summary>
        /// Messages keyed by an error code string; create_process stores code 80000001 here when
        /// Maya exits during startup, and Dictionary.Add throws if the same code is added twice.
        /// </summary>
        private Dictionary<string, List<string>> error_infos;

        private Dictionary<string, List<string>> warning_infos;

        /// <summary>
        /// Case-insensitive regex built from g_test_str: it matches a trailing extension of one to
        /// three word characters that contains a letter, optionally followed by one more dotted
        /// suffix, so both "x.exr" and "x.ass.gz" match.
        /// </summary>
        private Regex g_test_pat;

        /// <summary>
        /// Frame range defaults set only by the parameterless constructor (1001 to 1045); an
        /// instance built with MayaInfos(int) starts with both at 0.
        /// </summary>
        private int start_frame;

        private int end_frame;

        /// <summary>
        /// 丢失文件列表（Missing List）。
        /// </summary>
        private List<string> missing_;

        private List<string> sharp_texture_;

        /// <summary>
        /// Last command text written to Maya, set by both execute_mels overloads and
        /// execute_mels_result before writing.
        /// </summary>
        private string current_mel;

        /// <summary>
        /// Depth value passed to MayaInfos(int) and logged as "depth"; it stays 0 when the
        /// parameterless constructor is used.
        /// </summary>
        private int is_referrence;

        /// <summary>
        /// Allocates every collection field so that each list and dictionary starts empty rather
        /// than null.
        /// </summary>
        public MayaInfos()
        {
            textures_ = new List<string>();
            clean_textures_ = new List<string>();
            dirty_textures_ = new List<string>();
            seq_textures_ = new List<string>();
            reference_ = new List<string>();
            used_as_filenames_ = new List<string>();
            xgen_datapath_ = new List<string>();
            ass_files_ = new List<string>();
            ass_sequences_ = new List<string>();
            assets_maya_type_ = new List<string>();
            search_paths_ = new List<string>();
            renders_ = new List<string>();
            textures_by_type_ = new Dictionary<String, List<string>>();
            sequence_elements_dict_ = new Dictionary<String, List<string>>();
            digits_extend_dict_ = new Dictionary<String, List<string>>();
            reference_texture_dict_ = new Dictionary<String, List<string>>();
            parsed_assets_ = new List<IDictionary<string, string>>();
            pathhints_ = new List<Dictionary<string, string>>();
            missing_ = new List<string>();
            sharp_texture_ = new List<string>();

            plugins_ = new List<Dictionary<string, string>>();
            texture_cs = new List<Dictionary<string, string>>();
            xgen_abcs = new List<string>();
            unknown_plugins_ = new List<Dictionary<string, string>>();
            modules_ = new List<Dictionary<string, string>>();

            layer_int_attrs = new Dictionary<String, Dictionary<string, int>>();
            layer_string_attrs = new Dictionary<String, Dictionary<string, string>>();
            ncache_infos = new Dictionary<String, Dictionary<string, string>>();
            ncache_files = new Dictionary<String, List<string>>();
            fumefx_files = new Dictionary<String, List<string>>();
            kk_files = new Dictionary<string, List<string>>();
            rs_files = new Dictionary<string, List<string>>();
            error_infos = new Dictionary<string, List<string>>();
            warning_infos = new Dictionary<string, List<string>>();
            camera_int_attrs = new Dictionary<String, Dictionary<string, int>>();
            // g_test_str is a field initializer, so it has already been assigned when the
            // constructor body runs and builds this regex.
            g_test_pat = new Regex(g_test_str, RegexOptions.IgnoreCase);

            start_frame = 1001;
            end_frame = 1045;
            logger.Info("MayaInfos depth {0}", is_referrence);

        }

        /// <summary>
        /// Allocates only a subset of the collections: clean_textures_, dirty_textures_,
        /// xgen_datapath_, assets_maya_type_, digits_extend_dict_, parsed_assets_, pathhints_,
        /// sharp_texture_, texture_cs and xgen_abcs stay null, so code using an instance built this
        /// way must not touch them unassigned.
        /// </summary>
        public  MayaInfos(int r)
        {
            textures_ = new List<string>();
            seq_textures_ = new List<string>();
            reference_ = new List<string>();
            used_as_filenames_ = new List<string>();
            textures_by_type_ = new Dictionary<String, List<string>>();
            sequence_elements_dict_ = new Dictionary<String, List<string>>();
            reference_texture_dict_ = new Dictionary<String, List<string>>();
            missing_ = new List<string>();

            plugins_ = new List<Dictionary<string, string>>();
            unknown_plugins_ = new List<Dictionary<string, string>>();
            modules_ = new List<Dictionary<string, string>>();
            ass_files_ = new List<string>();

            ass_sequences_ = new List<string>();
            search_paths_ = new List<string>();
            renders_ = new List<string>();


            layer_int_attrs = new Dictionary<String, Dictionary<string, int>>();
            layer_string_attrs = new Dictionary<String, Dictionary<string, string>>();
            ncache_infos = new Dictionary<String, Dictionary<string, string>>();
            ncache_files = new Dictionary<String, List<string>>();
            fumefx_files = new Dictionary<String, List<string>>();
            kk_files = new Dictionary<string, List<string>>();
            rs_files = new Dictionary<string, List<string>>();
            camera_int_attrs = new Dictionary<String, Dictionary<string, int>>();
            error_infos = new Dictionary<string, List<string>>();
            warning_infos = new Dictionary<string, List<string>>();
            g_test_pat = new Regex(g_test_str, RegexOptions.IgnoreCase);

            is_referrence = r;
            logger.Info("MayaInfos depth {0}", is_referrence);

        }

        /// <summary>
        /// Returns Python source for loadAss, which loads every node of an .ass file into Arnold's
        /// default universe.
        /// </summary>
        private static string createPythonFuncLoadAss()
        {
            var lines = new List<string>();
            lines.Add(@"def loadAss(ass_file):");
            lines.Add(@"    AiASSLoad(ass_file, AI_NODE_ALL)");
            // The separator is a verbatim "\n", which is a backslash followed by n rather than a
            // newline, so the joined text stays on one MEL line; MEL turns each \n back into a
            // newline when it unquotes the string that python("...") receives.
            return string.Join(@"\n", lines);
        }

        /// <summary>
        /// Returns Python source for parseAss, which loads an .ass file into a private Arnold
        /// universe, collects each node's "filename" string, adds the "data" string for xgen
        /// entries, and destroys the iterator and universe before returning the list.
        /// </summary>
        private static string createPythonFuncParseAss()
        {
            var lines = new List<string>();
            lines.Add(@"def parseAss(ass_file):");
            lines.Add(@"    items=[]");
            lines.Add(@"    universe = AiUniverse()");
            lines.Add(@"    AiASSLoad(universe, ass_file, AI_NODE_ALL)");
            lines.Add(@"    iter = AiUniverseGetNodeIterator(universe, AI_NODE_ALL)");
            lines.Add(@"    while not AiNodeIteratorFinished(iter):");
            lines.Add(@"        node = AiNodeIteratorGetNext(iter)");
            lines.Add(@"        node_name = AiNodeGetName( node )");
            lines.Add(@"        entry = AiNodeGetNodeEntry(node)");
            lines.Add(@"        entry_name = AiNodeEntryGetName(entry)");
            lines.Add(@"        try:");
            // The verbatim \"" becomes \" in the output, which MEL unescapes to a plain double
            // quote inside the Python code.
            lines.Add(@"            name = AiNodeGetStr( node, \""filename\"" )");
            // MaterialX references that are relative and end in .mtlx, or any filename on a
            // MaterialX node entry, get a [ARNOLD_MATERIALX_SEARCH_PATH]/ prefix, and expand_env
            // later resolves that square-bracket token through getenv.
            lines.Add(@"            if ('materialx' in node_name.lower() and name.startswith(r'.') and name.endswith('.mtlx')) or 'materialx' in entry_name.lower():");
            lines.Add(@"                name = '[ARNOLD_MATERIALX_SEARCH_PATH]/{}'.format(name)");
            lines.Add(@"            items.append(name)");
            lines.Add(@"            if 'xgen' in entry_name.lower():");
            lines.Add(@"                data = AiNodeGetStr( node, \""data\"" )");
            lines.Add(@"                items.append(data)");
            // Nodes without a "filename" parameter raise inside the try and are skipped, so only
            // nodes with that string parameter add items.
            lines.Add(@"        except: pass");
            lines.Add(@"    AiNodeIteratorDestroy(iter)");
            lines.Add(@"    AiUniverseDestroy(universe)");
            lines.Add(@"    return items");
            return string.Join(@"\n", lines);
        }

        /// <summary>
        /// Returns Python source for get_scene_related_xgens, which lists the .abc and .xgen side
        /// files that sit next to the open scene for each xgmPalette node and exist on disk, or an
        /// empty list for an unsaved scene.
        /// </summary>
        private static string createPythonFuncGetSceneRelatedXgens()
        {
            var lines = new List<string>();
            lines.Add(@"def get_scene_related_xgens():");
            lines.Add(@"    import maya.cmds as cmds");
            lines.Add(@"    import os");
            lines.Add(@"    import os.path");
            lines.Add(@"    import xgenm.xmaya.xgmExternalAPI as xgmExternalAPI");
            lines.Add(@"");
            lines.Add(@"    strCurrentScene = cmds.file(q=True, sn=True)");
            lines.Add(@"");
            lines.Add(@"    if strCurrentScene:");
            lines.Add(@"        strScenePath = os.path.dirname(strCurrentScene)");
            lines.Add(@"        strSceneFile = os.path.basename(strCurrentScene)");
            lines.Add(@"        strSceneName = os.path.splitext(strSceneFile)[0]");
            lines.Add(@"    else:");
            lines.Add(@"        return []");
            lines.Add(@"");
            lines.Add(@"    palette = cmds.ls(exactType='xgmPalette')");
            lines.Add(@"");
            lines.Add(@"    xgens = []");
            lines.Add(@"    for p in range(len(palette)):");
            // Example: scene /a/shot.mb with palette "ns:col" gives /a/shot__ns__col.xgen; the
            // .abc name on the next line uses xgmExternalAPI.encodeNameSpace for the palette part
            // instead of replacing colons.
            lines.Add(@"        xgen_filename = strScenePath + '/' + strSceneName + '__' + str(palette[p]).replace(':', '__') + '.xgen'");
            lines.Add(@"        abc_filename = strScenePath + '/' + strSceneName + '__' + xgmExternalAPI.encodeNameSpace(str(palette[p])) + '.abc'");
            lines.Add(@"");
            lines.Add(@"        if os.path.exists(abc_filename):");
            lines.Add(@"            xgens.append(abc_filename)");
            lines.Add(@"        if os.path.exists(xgen_filename):");
            lines.Add(@"            xgens.append(xgen_filename)");
            lines.Add(@"");
            lines.Add(@"    return xgens");
            return string.Join(@"\n", lines);
        }

        /// <summary>
        /// Returns a Python snippet that runs immediately rather than defining a function: it lists
        /// references recursively and prints "Result: " followed by their paths joined with spaces,
        /// the prefix that execute_mels_result looks for.
        /// </summary>
        private string createPythonFuncListReferences()
        {
            var lines = new List<string>();
            lines.Add(@"from pymel.core.system import listReferences");
            lines.Add(@"reference_list = listReferences(recursive=True)");
            lines.Add(@"ref_paths = []");
            lines.Add(@"for reference_item in reference_list:");
            lines.Add(@"    ref_paths.append(reference_item.path)");
            lines.Add(@"print(\""Result: \"" + \"" \"".join(ref_paths))");
            return string.Join(@"\n", lines);
        }

        /// <summary>
        /// Starts Maya in prompt mode for the given project and logfile, and returns false if the
        /// process exits before its first prompt; proj is also the first entry of search_paths_.
        /// </summary>
        public bool create_process(string exepath, string projpath, string logfile_name)
        {
            logger.Info("create_process {0} {1}", exepath, projpath);
            // Normalizes the project path. Example: "D:\Missing" gains a slash, becomes
            // "D:/Missing/", GetExactPathName turns it into "d:\Missing\" because the path does
            // not exist, and TrimEnd gives "d:\Missing"; an existing folder also gets its on-disk
            // letter case.
            string tmp = projpath;
            if (!tmp.EndsWith("\\") && !tmp.EndsWith("/"))
            {
                tmp = tmp + "/";
            }
            tmp = tmp.Replace("\\", "/");
            tmp = GetExactPathName(tmp);
            proj = tmp.TrimEnd('\\', '/');
            search_paths_.Add(proj);
            logfile = GetExactPathName(logfile_name);

            exe = exepath;
            p = new Process();
            p.StartInfo.FileName = exepath;
            string args = string.Format("-prompt -proj \"{0}\"",
                    proj
                );
            System.Console.WriteLine(string.Format("{0} {1}", exe, args));
            p.StartInfo.Arguments = args;
            // Shell execution must be off so that stdin, stdout and stderr can be redirected; all
            // later communication goes through these streams.
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            p.StartInfo.RedirectStandardError = true;
            // Each Globals.MayaEnvs entry overrides an inherited variable of the same name or is
            // added if absent, before Start copies the environment into the child.
            foreach (var key in Globals.MayaEnvs.Keys)
            {
                var value = Globals.MayaEnvs[key];
                if (p.StartInfo.EnvironmentVariables.ContainsKey(key))
                {
                    p.StartInfo.EnvironmentVariables[key] = value;
                }
                else
                {
                    p.StartInfo.EnvironmentVariables.Add(key, value);
                }
            }
            p.Start();
            // Drains the startup output up to the first prompt so that the first command's reply
            // is not mixed with startup text.
            foreach (var i in xreadlines())
            {
                System.Console.WriteLine(i);
            }

            // If the process has already exited, error 80000001 is recorded and false returned
            // before anything is written to its closed stdin; a repeat call would hit the
            // duplicate key and only log it.
            if (p.HasExited)
            {
                var dirty_lines = new List<string>();
                dirty_lines.Add("进程未正常启动，一般为 Maya.env 问题， 可联系技术支持协助解决。");
                try
                {
                    error_infos.Add("80000001", dirty_lines);
                }
                catch (Exception e)
                {
                    logger.Info("add error info 80000001 exceptions {}", e.ToString());
                }
                return false;
            }
            // get_version runs only after the process is known to be alive, because it sends
            // commands to Maya.
            get_version();
            return true;
        }


        /// <summary>
        /// Imports the arnold Python module into Maya's interpreter, turns on all console logging
        /// flags, and calls AiBegin; loadAss and parseAss rely on these names being imported.
        /// </summary>
        public bool python_import_arnold()
        {
            string cmd = string.Format("python(\"from arnold import *\")");
            execute_mels_result(cmd);

            cmd = string.Format("python(\"AiMsgSetConsoleFlags(AI_LOG_ALL)\")");
            execute_mels_result(cmd);
            cmd = string.Format("python(\"AiBegin()\")");
            execute_mels_result(cmd);
            return true;
        }

        /// <summary>
        /// Defines parseAss, loadAss and get_scene_related_xgens in Maya's Python session so that
        /// later python(...) calls can invoke them by name.
        /// </summary>
        public bool python_expose_functions()
        {
            string cmd = string.Format("python(\"{0}\")", createPythonFuncParseAss());
            execute_mels_result(cmd);
            cmd = string.Format("python(\"{0}\")", createPythonFuncLoadAss());
            execute_mels_result(cmd);
            cmd = string.Format("python(\"{0}\")", createPythonFuncGetSceneRelatedXgens());
            execute_mels_result(cmd);

            return true;
        }

        /// <summary>
        /// Runs the reference listing snippet and returns the space-joined paths after expand_env;
        /// paths that contain spaces cannot be told apart in that result.
        /// </summary>
        public string python_get_reference()
        {
            string cmd = string.Format("python(\"{0}\")", createPythonFuncListReferences());
            return execute_mels_result(cmd);
        }

        /// <summary>
        /// Escapes a value for use inside a double-quoted MEL string literal, doubling backslashes
        /// first so that the backslashes added for quotes and line breaks are not doubled again.
        /// </summary>
        private static string EscapeMelString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        /// <summary>
        /// Escapes a value for use inside a single-quoted Python string literal, doubling
        /// backslashes before escaping quotes and line breaks.
        /// </summary>
        private static string EscapePythonString(string value)
        {
            return value.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        public bool python_load_ass(string ass_file)
        {
            // The Python escape is applied first and the MEL escape wraps it, because MEL unquotes
            // once before Python parses the literal. Example: C:\a'b becomes C:\\a\'b for Python
            // and C:\\\\a\\'b in the MEL line.
            string cmd = string.Format("python(\"loadAss('{0}')\")", EscapeMelString(EscapePythonString(ass_file)));
            execute_mels_result(cmd);
            return true;
        }

        /// <summary>
        /// Calls AiBegin again rather than any unload function, and returns true whatever Maya
        /// prints.
        /// </summary>
        public bool python_unload_ass()
        {
            string cmd = string.Format("python(\"AiBegin()\")");
            execute_mels_result(cmd);
            return true;
        }

        /// <summary>
        /// Returns the paths parseAss reports for an .ass file plus, recursively, those of every
        /// existing .ass or .ass.gz file it references; a file already recorded in Globals returns
        /// an empty list, which also stops reference cycles.
        /// </summary>
        public List<String> python_parse_ass(string ass_file)
        {
            var results = new List<String>();
            if (Globals.CheckReferenceMayaContainsKey(ass_file))
            {
                logger.Info("python_parse_ass |{0}|,  already got, skipped...", ass_file);
                return results;
            }
            else
            {
                // The file is recorded before parsing, so a nested reference back to it hits the
                // check above instead of recursing forever.
                Globals.AddReferenceMayaContainsKey(ass_file);
                // Backslashes become forward slashes so the path reaches Python without backslash
                // escapes, e.g. C:\x\a.ass becomes C:/x/a.ass.
                string ass_file_mod = Regex.Replace(ass_file, @"\\", "/");
                string cmd = string.Format("python(\"parseAss('{0}')\")", EscapeMelString(EscapePythonString(ass_file_mod)));
                string iresults = execute_mels_result(cmd);
                try
                {
                    results = get_all_from_string(iresults, ass_file);

                    IEnumerable<string> empty = new List<string>();
                    // Only distinct results whose names end in ".ass" or ".ass.gz"
                    // (case-sensitive) and that exist on disk are parsed again; the Concat chain
                    // is lazy and is evaluated by AddRange on the next line.
                    var rresults = results.Where(x => x.EndsWith(".ass") || x.EndsWith(".ass.gz")).Distinct().Where(x => fileExists(x)).Aggregate(empty, (a, b) => a.Concat(python_parse_ass(b)));
                    results.AddRange(rresults);
                }
                catch (IOException e)
                {
                    // An IOException thrown while collecting nested results ends the method with
                    // only the results gathered so far.
                    logger.Info("python_parse_ass: {}", e.ToString());
                    return results;
                }
                return results;
            }
        }

        /// <summary>
        /// Reads Maya's output one character at a time until the "mel:" prompt, the process exits,
        /// or more than 1000 filler characters arrive in a row, and returns the lines seen with
        /// '*', '.', NUL and whitespace trimmed from both ends.
        /// </summary>
        public System.Collections.Generic.List<string> xreadlines()
        {
            // 转化成string list
            List<string> retval = new List<string>();

            // A single character buffer is needed because the prompt has no line ending, so
            // ReadLine would block on it.
            char[] ch = new char[1];

            // 记录单一字符
            string cache = "";
            // Count of consecutive characters made only of trim characters, reset whenever a real
            // line is read.
            int cache_len = 0;

            while (true)
            {
                // Checked before each read so that a Maya process that has quit ends the loop
                // instead of waiting on output.
                if (p.HasExited)
                {
                    break;
                }
                p.StandardOutput.Read(ch, 0, 1);
                string str = new String(ch);
                // 字符拼接
                cache = String.Format("{0}{1}", cache, str);
                // While the buffer is still a prefix of "mel:" or " mel:", reading continues one
                // character at a time without deciding whether it is a line.
                if (cache.Equals(" "))
                {
                    continue;
                }
                else if (cache.Equals("  "))
                {
                    continue;
                }
                else if (cache.Equals("m"))
                {
                    continue;
                }
                else if (cache.Equals(" m"))
                {
                    continue;
                }
                else if (cache.Equals("me"))
                {
                    continue;
                }
                else if (cache.Equals(" me"))
                {
                    continue;
                }
                else if (cache.Equals("mel"))
                {
                    continue;
                }
                else if (cache.Equals(" mel"))
                {
                    continue;
                }
                else if (cache.Equals("mel:") || cache.Equals(" mel:"))
                {
                    // The prompt means Maya is waiting for input, so the current command's output
                    // is complete; the prompt text is not added to the result.
                    break;
                }
                else if (cache.Trim(new char[] { '*', '.', '\0', '\r', '\n', '\t', ' ' }) == "")
                {
                    // 首先是头空格要去掉
                    cache = cache.Trim(new char[] { '*', '.', '\0', '\r', '\n', '\t', ' ' });
                    // 多次提示无用的头部, 说明已经结束了
                    cache_len += 1;
                    // Filler is trimmed away so the next character starts a fresh buffer; a single
                    // space is kept as the " mel:" prefix when it arrives first and trimmed only
                    // with later filler, and more than 1000 filler characters in a row end the
                    // read even without a prompt.
                    if (cache_len <= 1000)
                    {
                        continue;
                    }
                    else
                    {
                        break;
                    }
                }
                else
                {
                    // Any other prefix is the start of an ordinary line, so the rest is read with
                    // ReadLine. Example: "mx" leaves the prompt path and the rest of that line is
                    // appended to it.
                    string moar = p.StandardOutput.ReadLine();
                    string line = cache + moar;
                    Console.WriteLine(line);
                    retval.Add(line.Trim(new char[] { '*', '.', '\0', '\r', '\n', '\t', ' ' }));
                    // 重置本地的
                    cache = "";
                    cache_len = 0;
                }
            }
            // Prints what is left in the buffer, usually the prompt text, without adding it to the
            // returned lines.
            Console.WriteLine(cache);
            return retval;
        }

        /// <summary>
        /// Imports maya.cmds as cmds into Maya's Python session; the output is read but ignored.
        /// </summary>
        public bool load_python()
        {
            string cmd = string.Format("python(\"import maya.cmds as cmds\")");
            execute_mels(cmd);
            return true;
        }

        /// <summary>
        /// Joins the parts with single spaces into one MEL line, sends it, and returns every output
        /// line up to the next prompt, without extracting a result or taking the lock.
        /// </summary>
        public List<string> execute_mels(List<string> cmd)
        {
            // Example: ["file", "-o", "\"a.mb\""] becomes file -o "a.mb".
            string cmds = string.Join(" ", cmd.ToArray());
            logger.Info("execute_mels {0} ", cmds);
            current_mel = cmds;
            p.StandardInput.WriteLine(cmds);
            return xreadlines();
        }

        public List<string> execute_mels(string input)
        {
            current_mel = input;
            logger.Info("execute_mels {0} ", input);
            p.StandardInput.WriteLine(input);
            return xreadlines();
        }

        private Dictionary<string, string> Common = new Dictionary<String, String>();
        /// <summary>
        /// Cache of values fetched from Maya with getenv during expand_env; LocalEnvs is checked
        /// before it.
        /// </summary>
        private Dictionary<string, string> Envs_ = new Dictionary<String, String>();

        private Dictionary<string, string> LocalEnvs = new Dictionary<String, String>();

        private string proj = "";
        private string logfile = "";
        private string exe = "";
        private string scenefile = "";
        private string version = "";
        /// <summary>
        /// A final extension of one to three word characters containing a letter, with an optional
        /// second dotted suffix; used to build g_test_pat.
        /// </summary>
        private string g_test_str = @"\.\w?[a-zA-Z]\w?(\.\w+)?$";

        /// <summary>
        /// Replaces ${NAME}, $NAME followed by a slash, and [NAME] tokens in a path with
        /// environment values, in that order, and returns the input unchanged when it contains no $
        /// and no bracketed text.
        /// </summary>
        public String expand_env(String filepath)
        {
            logger.Info("expand_env raw {}", filepath);
            string g_test_but = @"(\$|\[.*?\])";
            string g_env_pat_dollar_brace = @"\$\{(?<data>.*?)\}";
            // The no-brace form needs a following / or \, so a trailing "$NAME" with nothing after
            // it is not expanded by this pass.
            string g_env_pat_dollar_nobrace = @"\$(?<data>\w+)[/\\]";
            string g_env_pat_square = @"\[(?<data>.*?)\]";

            Regex g_test_but_pat = new Regex(g_test_but);
            Regex g_env_match_pat_dollar_brace = new Regex(g_env_pat_dollar_brace);
            Regex g_env_match_pat_dollar_nobrace = new Regex(g_env_pat_dollar_nobrace);
            Regex g_env_match_pat_square = new Regex(g_env_pat_square);

            if (!g_test_but_pat.IsMatch(filepath))
            {
                return filepath;
            }
            // All three passes take their matches from the original filepath, not from retval, so
            // a value inserted by one pass is not scanned by a later pass.
            var matches_dollar_brace = g_env_match_pat_dollar_brace.Matches(filepath);
            var retval = filepath;
            foreach (Match match in matches_dollar_brace)
            {
                string data = match.Groups["data"].Value;
                // ${frame} and $frame in any letter case are left in place as frame tokens rather
                // than looked up.
                if (data.ToLower() == "frame")
                {
                    continue;
                }
                string env_val_;
                // Lookup order is LocalEnvs, then the Envs_ cache, then a getenv round trip to
                // Maya. The reply goes through execute_mels_result, which calls expand_env on it,
                // so tokens inside a value are also expanded.
                if (LocalEnvs.ContainsKey(data))
                {
                    env_val_ = LocalEnvs[data];
                }
                else if (Envs_.ContainsKey(data))
                {
                    env_val_ = Envs_[data];
                }
                else
                {
                    string cmd = string.Format("getenv \"{0}\"", EscapeMelString(data));
                    env_val_ = execute_mels_result(cmd);
                    try
                    {
                        // Add throws if the key already exists; the catch logs it and the value
                        // just fetched is still used for the replacement below.
                        Envs_.Add(data, env_val_);
                    }
                    catch (Exception e)
                    {
                        logger.Info("expand_env add env exceptions {}", e.ToString());
                    }
                }
                var replace_name = string.Format("${{{0}}}", data);

                logger.Info("dollar brace env name: {0}, value:{1}", data, env_val_);
                // An empty value leaves the token in the path unchanged. Example:
                // "$PROJECT/mask.tga" with PROJECT set to D:/p becomes "D:/p/mask.tga".
                if (env_val_ != "")
                {
                    retval = Regex.Replace(retval, Regex.Escape(replace_name), env_val_);
                }
            }
            logger.Info("expand_env new {}", retval);
            var matches_dollar_nobrace = g_env_match_pat_dollar_nobrace.Matches(filepath);
            foreach (Match match in matches_dollar_nobrace)
            {
                string data = match.Groups["data"].Value;
                if (data.ToLower() == "frame")
                {
                    continue;
                }
                string env_val_;
                if (LocalEnvs.ContainsKey(data))
                {
                    env_val_ = LocalEnvs[data];
                }
                else if (Envs_.ContainsKey(data))
                {
                    env_val_ = Envs_[data];
                }
                else
                {
                    string cmd = string.Format("getenv \"{0}\"", EscapeMelString(data));
                    env_val_ = execute_mels_result(cmd);
                    try
                    {
                        Envs_.Add(data, env_val_);
                    }
                    catch (Exception e)
                    {
                        logger.Info("expand_env add env exceptions {}", e.ToString());
                    }
                }
                // Builds "$NAME" without the slash, so the separator that the pattern needed stays
                // in the result.
                var replace_name = string.Format("${0}", data);

                logger.Info("dollar nobrace env name: {0}, value:{1}", data, env_val_);
                if (env_val_ != "")
                {
                    retval = Regex.Replace(retval, Regex.Escape(replace_name), env_val_);
                }
            }
            logger.Info("expand_env new {}", retval);
            // Brackets have no frame exclusion, so any [NAME] text, including the
            // [ARNOLD_MATERIALX_SEARCH_PATH] prefix added by parseAss, is looked up.
            var matches_square = g_env_match_pat_square.Matches(filepath);
            foreach (Match match in matches_square)
            {
                string data = match.Groups["data"].Value;
                string env_val_;
                if (LocalEnvs.ContainsKey(data))
                {
                    env_val_ = LocalEnvs[data];
                }
                else if (Envs_.ContainsKey(data))
                {
                    env_val_ = Envs_[data];
                }
                else
                {
                    string cmd = string.Format("getenv \"{0}\"", EscapeMelString(data));
                    env_val_ = execute_mels_result(cmd);
                    try
                    {
                        Envs_.Add(data, env_val_);
                    }
                    catch (Exception e)
                    {
                        logger.Info("expand_env add env exceptions {}", e.ToString());
                    }
                }
                var replace_name = string.Format("[{0}]", data);

                logger.Info("square env name: {0}, value:{1}", data, env_val_);
                if (env_val_ != "")
                {
                    retval = Regex.Replace(retval, Regex.Escape(replace_name), env_val_);
                }
            }
            logger.Info("expand_env new {}", retval);
            return retval;
        }

        private string currentLayer_ = "";
        /// <summary>
        /// Held by execute_mels_result so that writing a command and reading its reply happen as
        /// one step per caller.
        /// </summary>
        private readonly Object executeMelLock = new Object();
        /// <summary>
        /// 从内存里面获取到结果
        /// 前提是输入的mel需要用"Result: %s" 打印出来返回结果
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        private string execute_mels_result(string input)
        {
            // Sends one MEL command, scans its output for the first line starting with "Result:"
            // or "结果:", and returns the text after that label with environment tokens expanded, or
            // "" if no such line appears.
            logger.Info("execute_mels_result {0} ", input);
            string retval = "";
            lock (executeMelLock)
            {
                current_mel = input;
                p.StandardInput.WriteLine(input);
                System.Console.WriteLine(input);
                foreach (var i in xreadlines())
                {
                    logger.Info("execute_mels_result info: {0}", i);
                    System.Console.WriteLine(i);
                    // "Result:" plus one space is 8 characters, so "Result: foo" yields "foo", and
                    // "Result: " alone yields "".
                    if (i.StartsWith("Result:") && i.Length >= 8)
                    {
                        try
                        {
                            logger.Info("execute_mels_result return: {0}", i.Substring(8));
                            // Breaking here stops scanning the lines already read; the next prompt
                            // has already been consumed by xreadlines.
                            retval = i.Substring(8);
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Info("execute_mels_result exceptions {}", e.ToString());
                            break;
                        }
                    }
                    else if (i.StartsWith("结果:") && i.Length >= "结果:".Length)
                    {
                        // Skips the three-character label and one more character. A line that is
                        // exactly "结果:" makes Substring throw, and the catch leaves the result
                        // empty.
                        try
                        {
                            logger.Info("execute_mels_result return: {0}", i.Substring("结果:".Length + 1));
                            retval = i.Substring("结果:".Length + 1);
                            break;
                        }
                        catch (Exception e)
                        {
                            logger.Info("execute_mels_result exceptions {}", e.ToString());
                            break;
                        }
                    }
                    else
                    {
                        continue;
                    }
                }
            }

            // Expansion is skipped for an empty result, so a command without a result line never
            // triggers getenv lookups.
            if (retval.Length > 0)
            {
                retval = expand_env(retval);
            }
            return retval;
        }

        private string render_path_ = "";

        /// <summary>
        /// Opens the scene in Maya with the file command (ignore version, force open, script nodes
        /// not executed), and adds loading of all reference levels when LRDAll is set to anything
        /// other than "0"; the output is drained but not checked.
        /// </summary>
        public bool load_maya_file(string scene)
        {
            logger.Info("load_maya_file {0} ", scene);
            // The stored path uses forward slashes, which MEL accepts inside the quoted argument
            // without escaping.
            scenefile = scene.Replace("\\", "/");
            System.Collections.Generic.List<string> cmds = new List<string>();
            cmds.Add("file");
            cmds.Add("-ignoreVersion");
            cmds.Add("-f");
            cmds.Add("-o");
            cmds.Add("-esn");
            cmds.Add("false");
            if (Globals.AppProps.ContainsKey("LRDAll") && Globals.AppProps["LRDAll"] != "0")
            {
                cmds.Add("-lrd");
                cmds.Add("all");
            }
            cmds.Add("\"" + scenefile + "\"");
            execute_mels(cmds);

            return true;
        }

        /// <summary>
        /// Asks Maya to load every available plugin and waits for the next prompt; the return value
        /// is always true.
        /// </summary>
        public bool load_all_plugins()
        {
            logger.Info("load_all_plugins");
            string input = "";
            input = "loadPlugin -allPlugins";
            execute_mels_result(input);
            return true;
        }

        public bool get_optionvars()
        {
            string input = "";
            input = "optionVar -list";
            var lines_ = execute_mels_result(input).Split(' ');
            return true;
        }

        /// <summary>
        /// Fills modules_ with one name, path and version entry per module that moduleInfo lists,
        /// using two extra Maya round trips per module. An empty listing still splits into one
        /// empty name and adds one entry.
        /// </summary>
        public bool get_modules()
        {
            logger.Info("get_modules");
            string input = "";
            input = "moduleInfo -listModules;";
            foreach (string module in execute_mels_result(input).Split(' '))
            {
                var o = new Dictionary<string, string>();
                o.Add("name", module);
                input = string.Format("moduleInfo -path -moduleName \"{0}\";", EscapeMelString(module));
                string path = execute_mels_result(input);
                o.Add("path", path);
                input = string.Format("moduleInfo -version -moduleName \"{0}\";", EscapeMelString(module));
                string version = execute_mels_result(input);
                o.Add("version", version);
                modules_.Add(o);
            }
            return true;
        }

        /// <summary>
        /// Returns the text before the last / or \, trimmed, with the separators left as they were.
        /// Example: "a\b/c.txt" gives "a\b"; without a separator, the whole trimmed input is
        /// returned.
        /// </summary>
        private static string GetDirectoryName(string fullpath)
        {
            int pos = fullpath.Replace('\\', '/').LastIndexOf('/');
            if (pos >= 0)
                return fullpath.Substring(0, pos).Trim();

            return fullpath.Trim();
        }

        /// <summary>
        /// Returns the text after the last / or \, trimmed; when there is no separator, pos is -1,
        /// so the whole string is returned.
        /// </summary>
        private static string GetFileName(string fullpath)
        {
            int pos = fullpath.Replace('\\', '/').LastIndexOf('/');
            return fullpath.Substring(pos + 1).Trim();
        }

        /// <summary>
        /// Converts a path to backslash form and, if the file or folder exists, rebuilds it with
        /// the letter case stored on disk by walking up through its parents. The root comes back
        /// lowercased, and a missing path is returned only converted.
        /// </summary>
        public static string doGetExactPathName(string pathName)
        {
            // For paths starting with //, adding // and collapsing each // pair keeps a two-slash
            // UNC prefix while merging doubled slashes elsewhere. Example: "//srv//share/x"
            // becomes "//srv/share/x" and then "\\srv\share\x".
            if (pathName.StartsWith(@"//"))
            {
                pathName = @"//" + pathName;
                pathName = pathName.Replace(@"//", @"/");
            }

            if (pathName.Length >= 2)
                pathName = pathName.Replace(@"/", @"\");

            if (!(System.IO.File.Exists(pathName) || System.IO.Directory.Exists(pathName)))
                return pathName;

            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(pathName);
            if (di.Parent != null)
            {
                // Each level asks its parent for entries that match the name, and the first match
                // supplies the on-disk case; the recursion ends at the root.
                return System.IO.Path.Combine(
                    GetExactPathName(di.Parent.FullName),
                    di.Parent.GetFileSystemInfos(di.Name)[0].Name);
            }
            else
            {
                return di.FullName.ToLower(); //Driver Letter
            }
        }

        /// <summary>
        /// Same as doGetExactPathName, but a leading uppercase drive letter followed by a colon is
        /// lowercased, e.g. "D:\Proj" becomes "d:\Proj", whether or not the path exists.
        /// </summary>
        public static string GetExactPathName(string pathName)
        {
            var path = doGetExactPathName(pathName);
            if (!string.IsNullOrEmpty(path) && path.Length >= 2 && char.IsUpper(path[0]))
            {
                if (path[1].Equals(':'))
                {
                    return char.ToLowerInvariant(path[0]).ToString() + path.Substring(1);
                }
            }
            return path;
        }
        /// <summary>
        /// Returns the first registered encoding whose code page equals the current culture's ANSI
        /// code page, skipping US-ASCII, and falls back to UTF-8 when none matches or enumeration
        /// throws.
        /// </summary>
        public static Encoding GetSystemEncoding()
        {
            int cpno = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
            try
            {
                foreach (var info in Encoding.GetEncodings())
                {
                    var enc = info.GetEncoding();
                    if (enc.CodePage == cpno && enc.CodePage != 20127) //us-ascii
                        return enc;
                }
            }
            catch (Exception) { }
            return System.Text.Encoding.UTF8;
        }

        /// <summary>
        /// Reads the whole file into memory and returns its MD5 as 32 lowercase hex characters; a
        /// missing or unreadable file throws to the caller.
        /// </summary>
        public string CalculateMD5Hash(string filename)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                var bytes = System.IO.File.ReadAllBytes(filename);
                var hash = md5.ComputeHash(bytes);
                var sb = new System.Text.StringBuilder();
                for (int i = 0; i < hash.Length; i++)
                {
                    sb.Append(hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Treats drive paths (any second character ':', so "C:rel" counts), \\ UNC paths and //
        /// paths as absolute; "/usr/x" and "a\b" return false.
        /// </summary>
        public bool IsAbsolute(string filename)
        {
            if (filename.Length > 1 && filename[1] == ':')
            {
                return true;
            }
            if (filename.StartsWith(@"\\"))
            {
                return true;
            }
            if (filename.StartsWith("//"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only for an existing file (FileInfo.Exists is false for directories), and
        /// turns every exception, including a rejected path format, into a logged false.
        /// </summary>
        public static Boolean fileExists(string filename)
        {
            try
            {
                FileInfo fileInfo = new FileInfo(filename);
                return fileInfo.Exists;
            }
            catch (ArgumentException e)
            {
                logger.Info("fileExists check ArgumentException: {} {}", filename, e.ToString());
                return false;
            }
            catch (Exception e)
            {
                logger.Info("fileExists other exception: {} {}", filename, e.ToString());
                return false;
            }
        }
    }
}
