/*
 * Collects the files a Maya scene depends on by sending MEL queries through execute_mels_result,
 * splitting the space-separated answers into node names, reading each node's path attributes and
 * expanding them into concrete files. Paths are normalised with GetExactPathName, and folders are
 * expanded by recursive globbing. Results build up in state shared by the whole class: textures_
 * gets most paths, clean_textures_ gets folder-scan results from the Miarmy, Bifrost and RenderMan
 * collectors, used_as_filenames_ gets used-as-filename attributes, and fumefx_files and kk_files
 * get per-node file lists. Several collectors return false when their first node query comes back
 * empty, and true otherwise. get_assets_from_rs works differently: it runs an external
 * command-line tool and parses the lines it prints.
 */
using CommandLine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using System.Diagnostics;
using System.Text.RegularExpressions;
using NLog;
using GlobExpressions;
using System.Collections;
using Newtonsoft.Json;

namespace get_maya_infos
{
    partial class MayaInfos
    {
        public bool get_realflow_mesh()
        {
            logger.Info("get_realflow");
            string cmdstr = @"ls -type rfScene";
            string ans = execute_mels_result(cmdstr);
            if (ans.Equals(""))
                return false;
            string[] anss = ans.Split(' ');
            foreach (string s in anss)
            {
                cmdstr = string.Format("getAttr {0}.rfio", s);
                ans = execute_mels_result(cmdstr);
                logger.Info("get_realflow  {}  {}", s, ans);
                if (!ans.Equals(""))
                {
                    string filepath = GetExactPathName(ans);

                    // rfio is expected to name a folder, so a value that names a file or a missing
                    // path is skipped without any log entry.
                    if (System.IO.Directory.Exists(filepath))
                    {
                        // Globbing can throw, for example when a subfolder is unreadable; the
                        // exception is logged and the remaining nodes are still processed.
                        try
                        {
                            var files2 = new DirectoryInfo(filepath)
                                .GlobFiles("**/*")
                                .ToList();
                            var ch_files = files2;
                            ch_files.AddRange(files2);
                            var ch = ch_files.ConvertAll(a => a.FullName);
                            textures_.AddRange(ch);
                        }
                        catch (Exception ex) {
                            logger.Info("get_realflow: filepath {}, exception {}", filepath, ex.ToString());
                        }

                    }
                }
            }
            logger.Info("get_realflow done");
            return true;
        }

        public bool get_realflow_mesh2()
        {
            // Does the same job as get_realflow_mesh for RealflowMesh nodes, except that the Path
            // attribute names a file rather than a folder.
            logger.Info("get_realflow");
            string cmdstr = @"ls -type RealflowMesh";
            string ans = execute_mels_result(cmdstr);
            if (ans.Equals(""))
                return false;
            string[] anss = ans.Split(' ');
            foreach (string s in anss)
            {
                cmdstr = string.Format("getAttr {0}.Path", s);
                ans = execute_mels_result(cmdstr);
                logger.Info("get_realflow  {}  {}", s, ans);
                if (!ans.Equals(""))
                {
                    string filepath = GetExactPathName(ans);

                    // The value must be an existing file; the whole directory that contains it is
                    // then globbed, which picks up sibling frames of a mesh sequence.
                    if (fileExists(filepath))
                    {
                        try
                        {
                            var files2 = new DirectoryInfo(GetDirectoryName(filepath))
                                .GlobFiles("**/*")
                                .ToList();
                            var ch_files = files2;
                            ch_files.AddRange(files2);
                            var ch = ch_files.ConvertAll(a => a.FullName);
                            textures_.AddRange(ch);
                        }
                        catch (Exception ex)
                        {
                            logger.Info("get_realflow: filepath {}, exception {}", filepath, ex.ToString());
                        }

                    }
                }
            }
            logger.Info("get_realflow done");
            return true;
        }

        public List<string> try_find_sequences(string fullpath)
        {
            // Returns a one-element list holding fullpath unchanged, so callers that add its
            // result get back only the path they passed in.
            logger.Info("try_find_sequences {0}:", fullpath);
            var ans = new List<string>() { fullpath };
            return ans;
        }

        //used_as_filename
        public bool get_used_as_filename()
        {
            // Asks ls for every node, asks listAttr -uf for each node's attributes flagged as
            // used-as-filename, and reads each attribute's value with getAttr.
            logger.Info("get_used_as_filename");
            string cmdstr = @"ls;";
            string ans = execute_mels_result(cmdstr);

            string[] anss = ans.Split(' ');
            foreach (string s in anss)
            {
                cmdstr = string.Format(@"listAttr -uf {0}", s);
                ans = execute_mels_result(cmdstr);

                if (!ans.Equals(""))
                {

                    // A node with no such attributes gives an empty answer and is skipped before
                    // this split.
                    string[] attrs = ans.Split(' ');
                    foreach (string tx in attrs)
                    {
                        cmdstr = string.Format(@"getAttr {0}.{1};", s, tx);
                        ans = execute_mels_result(cmdstr);
                        if (!ans.Equals(""))
                        {
                            string tx0 = GetExactPathName(ans);

                            // used_as_filenames_ takes every non-empty value, while textures_
                            // takes a value only if it is not already in the list.
                            used_as_filenames_.Add(tx0);
                            if (!textures_.Contains(tx0))
                            {
                                textures_.Add(tx0);
                            }
                            var ch = try_find_sequences(tx0).ConvertAll(a => GetExactPathName(a));

                            used_as_filenames_.AddRange(ch);
                            textures_.AddRange(ch);
                        }

                    }
                }
            }
            return true;
        }


        /// <summary>
        /// Gets the workspace mel.
        /// </summary>
        /// <returns></returns>
        public bool get_workspace_mel()
        {
            // Trailing slashes and backslashes are trimmed from proj before "/workspace.mel" is
            // appended. For example, "D:/proj/" becomes "D:/proj/workspace.mel". The file is added
            // only if it exists and is not already listed.
            logger.Info("get_workspace_mel");
            string candid = GetExactPathName(string.Format(@"{0}/workspace.mel", proj.TrimEnd(new char[] { '\\', '/' })));
            if (fileExists(candid) && !textures_.Contains(candid))
            {
                textures_.Add(candid);
            }
            return true;
        }

        public bool get_yetiCaches()
        {
            // Works in three passes over the pgYetiMaya nodes: the cacheFileName folders, the isp
            // image search paths, and the file_name parameter of every texture node in each Yeti
            // graph.
            logger.Info("get_yetiCaches");
            string cmdstr = @"ls -type pgYetiMaya";
            string ans = execute_mels_result(cmdstr);
            if (ans.Equals(""))
                return false;
            string[] yetis = ans.Split(' ');
            foreach (string yeti in yetis)
            {
                cmdstr = string.Format(@"getAttr {0}.cacheFileName", yeti);
                ans = execute_mels_result(cmdstr);
                if (!ans.Equals(""))
                {
                    var filepath = ans;
                    // A value whose second character is ':' (a drive letter) or whose first is '\'
                    // is used as it is. Anything else is resolved against proj, so
                    // "cache/fur.0001.fur" becomes Path.Combine(proj, "cache/fur.0001.fur").
                    if (ans[1] == ':' || ans[0] == '\\' )
                    {
                        filepath = ans;
                    }
                    else {
                        filepath = System.IO.Path.Combine(proj, ans);
                    }
                    GetFileName(filepath);
                    var folder = GetDirectoryName(filepath);

                    System.Console.WriteLine("get_yetiCaches {0} cache folder {1}", yeti, folder);
                    logger.Info("get_yetiCaches {0} cache folder {1}", yeti, folder);
                    // Globals.GlobFolder records folders that have already been scanned, so a
                    // cache folder shared by several Yeti nodes is globbed only once. The folder
                    // is recorded before the existence check, which means a missing folder is also
                    // never retried.
                    if (!Globals.GlobFolder.ContainsKey(folder))
                    {
                        Globals.GlobFolder.Add(folder, 1);
                        if (System.IO.Directory.Exists(folder))
                        {
                            try {
                                List<string> files2 = new DirectoryInfo(folder)
                                   .GlobFiles("**/*")
                                   .ToList()
                                   .ConvertAll(a => GetExactPathName(a.FullName));
                                textures_.AddRange(files2);
                            } catch (Exception ex) {
                                logger.Info("get_yetiCaches: filepath {}, exception {}", folder, ex.ToString());
                            }
                        }
                    }
                }
            }

            foreach (string yeti in yetis)
            {
                // isp is read as a folder, taken as it is with no proj resolution, and scanned
                // recursively like the cache folder.
                cmdstr = string.Format(@"getAttr {0}.isp", yeti);
                ans = execute_mels_result(cmdstr);
                if (!ans.Equals(""))
                {
                    var folder = ans;
                    System.Console.WriteLine("get_yetiCaches {0} image search path {1}", yeti, folder);
                    if (System.IO.Directory.Exists(folder))
                    {
                        try {
                            List<string> files2 = new DirectoryInfo(folder)
                                   .GlobFiles("**/*")
                                   .ToList()
                                   .ConvertAll(a => GetExactPathName(a.FullName));
                            textures_.AddRange(files2);
                        } catch (Exception ex) {
                            logger.Info("get_yetiCaches: filepath {}, exception {}", folder, ex.ToString());
                        }
                    }
                }
            }

            foreach (string yeti in yetis)
            {
                // Lists the graph nodes of type texture inside this Yeti node. Each graph node's
                // file_name parameter is then read with pgYetiGraph -getParamValue.
                cmdstr = string.Format("pgYetiGraph -listNodes -type \"texture\" {0};", yeti);
                ans = execute_mels_result(cmdstr);
                string[] tex_nodes = ans.Split(' ');
                foreach (string tex_node in tex_nodes)
                {
                    cmdstr = string.Format("pgYetiGraph -node \"{0}\" -param \"file_name\" -getParamValue {1};", tex_node, yeti);
                    ans = execute_mels_result(cmdstr);
                    if (!ans.Equals(""))
                    {
                        if (IsAbsolute(ans))
                        {
                            textures_.Add(ans);
                        }
                        else
                        {
                            // A relative texture path yields two candidates, one under proj and
                            // one under the scene file's folder, because the code does not check
                            // which one exists.
                            var result2 = string.Format("{0}/{1}", proj, ans);
                            textures_.Add(result2);
                            var scene_dir = GetDirectoryName(this.scenefile);
                            result2 = string.Format("{0}/{1}", scene_dir, ans);
                            textures_.Add(result2);
                        }
                        // The raw value is also added in normalised form, unless textures_ already
                        // holds it.
                        var tx0 = GetExactPathName(ans);
                        if (!textures_.Contains(tx0))
                        {
                            textures_.Add(tx0);
                        }
                        var ch = try_find_sequences(tx0).ConvertAll(a => GetExactPathName(a));

                        textures_.AddRange(ch);
                    }
                }
            }
            return true;
        }

        public bool get_miarmy_caches()
        {
            logger.Info("get_miarmy_caches");
            // Gathers McdGlobal nodes, plus unknown-type nodes that carry a cacheFolder attribute
            // (such nodes keep their attributes when their plugin is not loaded), and then reads
            // two folder/name attribute pairs from each.
            List<string> McdGlobals = new List<string>();

            var cmdstr = @"ls -type McdGlobal";
            var ans = execute_mels_result(cmdstr);
            if (!ans.Equals(""))
            {
                var anss = ans.Split(' ');
                McdGlobals.AddRange(anss);
            }

            cmdstr = @"ls -type unknown";
            ans = execute_mels_result(cmdstr);
            foreach (var node_caches in ans.Split(' '))
            { 
            cmdstr = String.Format("attributeExists cacheFolder {0}", node_caches);
                ans = execute_mels_result(cmdstr);
                // attributeExists answers "1" when the attribute is present, so only unknown nodes
                // that have cacheFolder are treated as globals.
                if (ans == "1")
                {
                    McdGlobals.Add(node_caches);
                }
            }
                

            // Returns false only when neither query found a usable node.
            if (McdGlobals.Count == 0)
                return false;
            List<string> folders2 = new List<string>();
            foreach (string node in McdGlobals)
            {

                cmdstr = String.Format("getAttr {0}.outARFd", node);
                string outARFd = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.outARNm", node);
                string outARNm = execute_mels_result(cmdstr);
                // outARPath and cachePath are only written to the log; only the folder parts are
                // scanned.
                string outARPath = outARFd + "/" + outARNm;
                // Values of two characters or fewer, including empty answers, are not taken as
                // folders.
                if (outARFd.Length > 2)
                    folders2.Add(outARFd);

                cmdstr = String.Format("getAttr {0}.cacheFolder", node);
                string cacheFolder = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.cacheName", node);
                string cacheName = execute_mels_result(cmdstr);
                string cachePath = cacheFolder + "/" + cacheName;
                if (cacheFolder.Length > 2)
                    folders2.Add(cacheFolder);

                logger.Info("get_miarmy_caches {} {}  {}", node, outARPath, cachePath);
            }

            IEnumerable<string> ch0 = new List<string>();
            // The pipeline logs each candidate, keeps existing folders, normalises them and drops
            // duplicates after normalising, so "D:\c" and "d:/c" can collapse to one entry if
            // GetExactPathName maps them alike. Aggregate then runs eagerly and concatenates the
            // full file lists of all folders.
            var ch = folders2.AsParallel().Select(x => { logger.Info("miarmy cache folders {}", x); return x; }).Where(x=>x.Length>2).Where(x => System.IO.Directory.Exists(x)).Select(x => GetExactPathName(x))
                                .Distinct().Aggregate(ch0, (a, folder) => {
                                    logger.Info("get_miarmy_caches in {}", folder);
                                    var files2 = new DirectoryInfo(folder)
                                       .GlobFiles("**/*")
                                       .ToList();
                                    return a.Concat(files2.Select(x => x.FullName).ToList());
                                }).ToList();

            // The same file list goes into both textures_ and clean_textures_.
            textures_.AddRange(ch);
            clean_textures_.AddRange(ch);

            return true;
        }

        public bool get_bifrost_caches()
        {
            // Reads four cache kinds from each bifrostContainer node: liquid, solid, guide and
            // foam. Each kind has a path attribute and a file-name attribute.
            logger.Info("get_bifrost_caches");
            List<string> bifrost_nodes = new List<string>();

            var cmdstr = @"ls -type bifrostContainer";
            var ans = execute_mels_result(cmdstr);
            if (!ans.Equals(""))
            {
                var anss = ans.Split(' ');
                bifrost_nodes.AddRange(anss);
            }

            List<string> folders2 = new List<string>();
            foreach (string node in bifrost_nodes)
            {
                cmdstr = String.Format("getAttr {0}.liquidCachePath", node);
                string liquidCachePath = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.liquidCacheFileName", node);
                string liquidCacheFileName = execute_mels_result(cmdstr);
                // Both attributes must be non-empty. Their join, for example "D:/cache" + "/" +
                // "water", must be an existing directory before it is scanned.
                if (liquidCachePath != "" && liquidCacheFileName != "")
                {
                    var cachePath = liquidCachePath + "/" + liquidCacheFileName;
                    if (System.IO.Directory.Exists(cachePath))
                    {
                        folders2.Add(cachePath);
                    }
                }

                cmdstr = String.Format("getAttr {0}.solidCachePath", node);
                string solidCachePath = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.solidCacheFileName", node);
                string solidCacheFileName = execute_mels_result(cmdstr);
                if (solidCachePath != "" && solidCacheFileName != "")
                {
                    var cachePath = solidCachePath + "/" + solidCacheFileName;
                    if (System.IO.Directory.Exists(cachePath))
                    {
                        folders2.Add(cachePath);
                    }
                }

                cmdstr = String.Format("getAttr {0}.guideCachePath", node);
                string guideCachePath = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.guideCacheFileName", node);
                string guideCacheFileName = execute_mels_result(cmdstr);
                if (guideCachePath != "" && guideCacheFileName != "")
                {
                    var cachePath = guideCachePath + "/" + guideCacheFileName;
                    if (System.IO.Directory.Exists(cachePath))
                    {
                        folders2.Add(cachePath);
                    }
                }

                cmdstr = String.Format("getAttr {0}.foamCachePath", node);
                string foamCachePath = execute_mels_result(cmdstr);
                cmdstr = String.Format("getAttr {0}.foamCacheFileName", node);
                string foamCacheFileName = execute_mels_result(cmdstr);

                if (foamCachePath != "" && foamCacheFileName != "")
                {
                    var cachePath = foamCachePath + "/" + foamCacheFileName;
                    if (System.IO.Directory.Exists(cachePath))
                    {
                        folders2.Add(cachePath);
                    }
                }
            }

            IEnumerable<string> ch0 = new List<string>();
            // Aggregate globs every folder when it runs, so each folder is read once. The returned
            // Concat chain over those finished lists is then enumerated by both AddRange calls
            // below.
            var ch = folders2.Select(x => GetExactPathName(x))
                                .Distinct().AsParallel().Aggregate(ch0,(a, folder) => {
                                    logger.Info("get_bifrost_caches in {}", folder);
                                    var files2 = new DirectoryInfo(folder)
                                       .GlobFiles("**/*")
                                       .ToList();
                                    return a.Concat(files2.Select(x => x.FullName).ToList());
                                });
            textures_.AddRange(ch);
            clean_textures_.AddRange(ch);

            return true;
        }


        public bool get_fumefx_data()
        {
            // For each ffxDyna node, reads four output-path attributes and collects every file in
            // the path's folder whose name starts with the path's base name. The files are stored
            // per node and attribute in fumefx_files.
            logger.Info("get_fumefx_data");

            string cmdstr1 = @"ls -type ffxDyna";
            string ans1 = execute_mels_result(cmdstr1);
            if (ans1.Equals(""))
                return false;

            string[] ffxs = ans1.Split(' ');
            string[] kws = new string[] { "opath", "ppopath", "wopath", "iopa" };

            foreach (string ffx in ffxs)
            {
                foreach (string kw in kws)
                {
                    // A fresh list is made for each node/attribute pair and starts with the raw
                    // attribute value, so the entry keeps that value even when its folder does not
                    // exist.
                    List<string> files = new List<string>();
                    string cmdstr = string.Format(@"getAttr {0}.{1}", ffx, kw);
                    var ans = execute_mels_result(cmdstr);
                    if (ans.Equals(""))
                        continue;

                    files.Add(ans);
                    var filen = GetFileName(ans);
                    var folder = GetDirectoryName(ans);
                    var cands = System.IO.Path.GetFileNameWithoutExtension(ans);
                    var ext = System.IO.Path.GetExtension(ans);

                    if (System.IO.Directory.Exists(folder))
                    {
                        foreach (string f in System.IO.Directory.GetFiles(folder))
                        {
                            // Matches by prefix on the base name without extension. For example,
                            // "D:/sim/smoke.fxd" gives "smoke", which matches "smoke0001.fxd" and
                            // also "smoke_wavelet.fxd". The comparison is case-sensitive.
                            if (GetFileName(f).StartsWith(cands))
                            {
                                var cand1 = System.IO.Path.Combine(folder, f);

                                logger.Info("get_fumefx_data {}", cand1);
                                var candid = GetExactPathName(cand1);
                                if (!textures_.Contains(candid))
                                {
                                    textures_.Add(candid);
                                }
                                if (!files.Contains(candid))
                                {
                                    files.Add(candid);
                                }
                            }
                        }
                    }

                    // The key is "node.attribute", for example "ffxDyna1.opath".
                    var key = string.Format("{0}.{1}", ffx, kw);
                    fumefx_files.Add(key, files);


                }
            }



            return true;
        }

        public bool get_kk_data()
        {
            // Reads the inputFiles array of each PRTLoader node and stores the non-empty file
            // values in textures_ and, per node, in kk_files.
            logger.Info("get_kk_data");

            string cmdstr1 = @"ls -type PRTLoader";
            string ans1 = execute_mels_result(cmdstr1);
            if (ans1.Equals(""))
                return false;

            string[] ffxs = ans1.Split(' ');
            foreach (string ffx in ffxs)
            {
                List<string> files = new List<string>();

                string cmdstr = string.Format(@"getAttr -s {0}.inputFiles", ffx);
                //ans contains the number of elements in the array file
                var ans = execute_mels_result(cmdstr);
                if (ans.Equals(""))
                    continue;
                // getAttr -s answers with the element count. An answer that is not numeric makes
                // Convert.ToInt32 throw, and that exception is not caught here.
                var nans = Convert.ToInt32(ans);
                // Elements are read by index from 0 to count-1. An index whose file value is empty
                // is skipped, but the loop keeps going.
                for (int i = 0; i < nans; ++i)
                {
                    cmdstr = string.Format("getAttr {0}.inputFiles[{1}].file", ffx, i);
                    ans = execute_mels_result(cmdstr);
                    if (ans.Equals(""))
                        continue;

                    var ch = try_find_sequences(ans).ConvertAll(a => GetExactPathName(a));

                    textures_.AddRange(ch);
                    files.AddRange(ch);
                }

                // An entry is added even when the node's list is empty, as long as the count query
                // answered.
                kk_files.Add(ffx, files);
            }


            return true;
        }


        //rendermanarchive
        public bool get_rendermanarchives()
        {
            // Reads the filename attribute of each RenderManArchive node, resolves relative values
            // against proj, and adds the normalised, de-duplicated paths to textures_.
            logger.Info("get_rendermanarchives");

            List<string> archives = new List<string>();
            string cmdstr = @"ls -type RenderManArchive;";
            string ans = execute_mels_result(cmdstr);
            string[] anss = ans.Split(' ');
            foreach (string tex_node in anss)
            {
                // An empty ls answer splits into one empty name, which is skipped here, so no
                // nodes simply gives no archives.
                if (tex_node.Length == 0)
                    continue;

                cmdstr = string.Format(@"getAttr {0}.filename;", tex_node);
                string ansa = execute_mels_result(cmdstr);
                // Values shorter than two characters are skipped, which also keeps the index
                // checks inside IsAbsolute within range.
                if (ansa.Length < 2)
                    continue;
                // A drive letter or a UNC path such as \\server\share is absolute; anything
                // else gets proj prepended.
                if (IsAbsolute(ansa))
                {
                    archives.Add(ansa);
                }
                else
                {
                    string result2 = string.Format("{0}/{1}", proj, ansa);
                    archives.Add(result2);
                }
            }
            // Backslashes become '/' and then "//" collapses to '/'. For example, "C:\\a\\b.rib"
            // becomes "C:/a/b.rib". The leading "//" of a UNC path stays.
            var ch = archives.Select(x => Regex.Replace(x.Replace("\\", "/"), "(?<!^)//", "/"))
                            .Distinct();
            textures_.AddRange(ch);
            return true;
        }

        public bool get_renderman_assets()
        {
            // Reads RenderMan project variables through "rman getvar", substitutes the STAGE value
            // into them, and scans each resulting folder under proj. The results go only to
            // clean_textures_.
            logger.Info("get_renderman_assets");

            var stage = this.execute_mels_result("rman getvar STAGE");
            // An empty STAGE answer ends the method with false before any variable is read.
            if (stage.Equals(""))
                return false;
            logger.Info("get_renderman_assets stage {}", stage);

            var patString = @"\$STAGE";
            string[] rfm_vars = new string[]
            {"rfmData",
            "rfmRIBArchives",
            "rfmRIBs",
            "rfmShaders",
            "rfmTextures"
            };
            // Replaces "$STAGE" in any letter case. For example, stage "s1" turns
            // "renderman/$STAGE/data" into "renderman/s1/data", which then becomes proj +
            // "/renderman/s1/data".
            Regex rgx = new Regex(patString, RegexOptions.IgnoreCase);
            IEnumerable<string> ch0 = new List<string>();
            var ch = rfm_vars.AsEnumerable().Select(
                   rfm_var => {
                       var cmdstr = string.Format("rman getvar {0}", rfm_var);
                       string ans = execute_mels_result(cmdstr);
                       string result = rgx.Replace(ans, stage);
                       // Every variable is joined to proj, so a variable value that is already
                       // absolute does not name an existing folder and is dropped by the Exists
                       // filter.
                       var result2 = string.Format("{0}/{1}", proj, result);
                       logger.Info("get_renderman_assets var {}: raw value: {},  result: {}, full result: {}", rfm_var, ans, result,result2);
                       return result2;
                   })
                   .Where(x => System.IO.Directory.Exists(x))
                   .Select(x => GetExactPathName(x))
                   .Aggregate(ch0, (a, folder) => {
                       var files2 = new DirectoryInfo(folder)
                           .GlobFiles("**/*")
                           .ToList();
                       return a.Concat(files2.Select(x => x.FullName).ToList());
                   });

            clean_textures_.AddRange(ch);
            logger.Info("get_renderman_assets output: {}", ch);
            return true;
        }

        //xgFileName
        public bool get_xgens()
        {
            // Reads the xfn file attribute of each xgmPalette node and adds the paths to textures_
            // without normalising or de-duplicating them.
            logger.Info("get_xgens");

            List<string> xgens = new List<string>();
            string cmdstr = @"ls -type xgmPalette;";
            string ans = execute_mels_result(cmdstr);
            string[] anss = ans.Split(' ');
            foreach (string tex_node in anss)
            {
                if (tex_node.Length == 0)
                    continue;

                cmdstr = string.Format(@"getAttr {0}.xfn;", tex_node);
                string ansa = execute_mels_result(cmdstr);
                if (ansa.Length < 2)
                    continue;
                // Only a drive-letter path (second character ':') is kept as it is. Any other
                // value gives two candidates, one under proj and one under the scene file's
                // folder.
                if (ansa[1] == ':')
                {
                    xgens.Add(ansa);
                }
                else
                {
                    var result2 = string.Format("{0}/{1}", proj, ansa);
                    xgens.Add(result2);
                    var scene_dir = GetDirectoryName(this.scenefile);
                    result2 = string.Format("{0}/{1}", scene_dir, ansa);
                    xgens.Add(result2);
                }

            }

            textures_.AddRange(xgens);
            return true;
        }



        //PhoenixFDSimulator

        public bool get_phoenixfd_caches()
        {
            // For each PhoenixFDSimulator node, reads five cache-path attributes, turns each file
            // name into a glob by replacing every run of digits with "*", and collects the
            // matching files from the same folder.
            logger.Info("get_phoenixfd_caches");

            List<string> caches = new List<string>();
            string phoenix_cmdstr = @"ls -type PhoenixFDSimulator;";
            string ans = execute_mels_result(phoenix_cmdstr);
            string[] phoenixs = ans.Split(' ');
            string pathexpr = @"\d+";
            foreach (string phoenix in phoenixs)
            {
                if (phoenix.Length == 0)
                    continue;

                string[] pats = new string[] { "rsir", "rsor", "opthr", "ipthr", "gvpr" };
                foreach (string pat in pats)
                {
                    phoenix_cmdstr = string.Format(@"getAttr {0}.{1};", phoenix, pat);
                    string phoenix_ans = execute_mels_result(phoenix_cmdstr);
                    // Empty attributes and attributes whose folder does not exist are logged and
                    // skipped, so one missing path does not stop the rest.
                    if (phoenix_ans.Length == 0)
                    {
                        logger.Info("get_phoenixfd_caches {} {} no value", phoenix, pat);
                        continue;
                    }
                    var path = GetExactPathName(phoenix_ans);
                    var dir = GetDirectoryName(path);
                    var file = GetFileName(path);
                    if (!System.IO.Directory.Exists(dir))
                    {
                        logger.Info("get_phoenixfd_caches {} {} {} not exists", phoenix, pat, path);
                        continue;
                    }
                    // Every digit run is replaced, not just the frame number. For example,
                    // "smoke_0012.aur" becomes "smoke_*.aur", and "v2_cache_0012.aur" becomes
                    // "v*_cache_*.aur".
                    var ex = Regex.Replace(file, pathexpr, "*");
                    // The match ignores case, so "SMOKE_0001.AUR" also matches "smoke_*.aur".
                    var options = GlobOptions.CaseInsensitive;
                    var fs = Glob.Files(new DirectoryInfo(dir), ex, options)
                        .ToList();
                    caches.AddRange(fs.Select(x => x.FullName));

                }
            }

            // Backslashes become '/' and each "//" becomes '/', so "C:\sim\a.aur" is stored as
            // "C:/sim/a.aur". Duplicates are removed after this step.
            var ch = caches.Select(x => x.Replace("\\", "/")
                            .Replace("//", "/"))
                            .Distinct();
            textures_.AddRange(ch);

            return true;
        }



        /// <summary>
        /// Gets the renderlayer vals.
        /// </summary>
        /// <returns></returns>
        public bool get_renderlayer_vals()
        {
            // Walks the adjustment array (adjs) of each render layer and keeps values that look
            // like file paths, with each path added once and then passed through
            // try_find_sequences.
            logger.Info("get_renderlayer_vals");

            string cmdstr = @"ls -type renderLayer";
            string ans = execute_mels_result(cmdstr);
            if (ans.Equals(""))
                return false;
            string[] anss = ans.Split(' ');
            foreach (string tex_node in anss)
            {
                cmdstr = string.Format(@"getAttr -s {0}.adjs", tex_node);
                ans = execute_mels_result(cmdstr);
                if (ans.Equals(""))
                    continue;
                // A non-numeric size answer makes Convert.ToInt32 throw. At most 1000 entries are
                // read per layer, so a layer with 5000 adjustments only has indices 0 to 999
                // checked.
                int sz = Convert.ToInt32(ans);
                if (sz>1000)
                {
                    sz = 1000;
                }
                for (int i = 0; i < sz; ++i)
                {
                    cmdstr = string.Format(@"getAttr {0}.adjs[{1}].val", tex_node, i);
                    ans = execute_mels_result(cmdstr);
                    // Empty values and the common boolean answers "0" and "1" are rejected before
                    // the g_test_pat match.
                    if (!ans.Equals("") && !ans.Equals("1") && !ans.Equals("0") && g_test_pat.IsMatch(ans))
                    {
                        var ch = GetExactPathName(ans);

                        if (!textures_.Contains(ch))
                        {
                            textures_.Add(ch);
                        }
                        var ch0 = try_find_sequences(ch).ConvertAll(a => GetExactPathName(a));

                        textures_.AddRange(ch0);

                    }
                }
            }
            return true;
        }


        //assets
        public List<string> get_assets_from_rs(string rs)
        {
            // Runs the Redshift command-line tool with -printdependencies on the proxy file rs and
            // returns whatever get_all_from_string extracts from each line the tool prints. If no
            // executable is found, it returns an empty list.
            List<string> myseq = new List<string>();
            Process p = new Process();

            //using env
            string proexefile = @"C:\ProgramData\Redshift\bin\redshiftCmdLine.exe";
            string corepath = @"c:\programdata\RedShift";
            string cmdstr = "getenv REDSHIFT_COREDATAPATH";
            string ans = execute_mels_result(cmdstr);
            // REDSHIFT_COREDATAPATH, read through MEL getenv, replaces the default core path only
            // when it names an existing directory. The executable is then looked for in its bin
            // folder.
            if (!ans.Equals("") && System.IO.Directory.Exists(ans)) {
                corepath = ans;
                proexefile = string.Format(@"{0}\bin\redshiftCmdLine.exe", corepath);
                logger.Info("get_assets_from_rs using REDSHIFT_COREDATAPATH: {0}", corepath );
            }

            // If the executable is not in the chosen core path, the fixed default location is
            // tried. Note that corepath keeps the variable's value and is still passed to the
            // child process below.
            if (!fileExists(proexefile))
            {
                proexefile = @"C:\ProgramData\Redshift\bin\redshiftCmdLine.exe";
                logger.Info("get_assets_from_rs fallback to default path: {0}", proexefile );
            }

            if (!fileExists(proexefile))
            {
                logger.Info("get_assets_from_rs not exists: {0}", proexefile );
                return myseq;
            }

            p.StartInfo.FileName = proexefile;
            // rs is wrapped in double quotes so a path with spaces stays a single argument.
            var readargs = string.Format("-printdependencies \"{0}\"", rs);
            var cmdstr1 = string.Format("{0} {1}", proexefile, readargs);
            logger.Info("get_assets_from_rs cmdline: {} ", cmdstr1);
            System.Console.WriteLine(cmdstr1);

            p.StartInfo.Arguments = readargs;

            // These variables are set only in the child process's environment, not in this
            // process.
            p.StartInfo.EnvironmentVariables["MAYA_UI_LANGUAGE"] = "en_US";
            p.StartInfo.EnvironmentVariables["REDSHIFT_COREDATAPATH"] = corepath;

            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            // Output arrives line by line through this handler while the process runs. Empty lines
            // are ignored, and each remaining line is parsed against rs.
            p.OutputDataReceived +=
                new DataReceivedEventHandler(
                    (object sender, DataReceivedEventArgs e) => {
                        if (!String.IsNullOrEmpty(e.Data))
                        {
                            var output = e.Data;
                            logger.Info("get_assets_from_rs get: |{}| ", output);
                            myseq.AddRange(get_all_from_string(output,rs));

                        }
                        return;
                    }
                );

            p.Start();
            p.BeginOutputReadLine();
            // The parameterless WaitForExit also waits for the redirected output to be fully
            // handled, so myseq is complete when it is returned.
            p.WaitForExit();
            p.Close();


            return myseq;
        }


    }
}
