/*
 * Finds the files a Maya scene depends on by sending MEL commands through execute_mels_result and
 * parsing their text replies, then turns those paths into report entries and folder hints. Each
 * get_ method lists nodes of one type, splits the reply on spaces, queries attributes per node,
 * and appends the paths it finds to the shared textures_ or clean_textures_ lists, and in some
 * cases to per-type tables. handleAllAssets then filters clean_textures_ into dictionaries
 * carrying a missing flag and a remote name, and createPathHints reduces the same list to top
 * folders mapped to server paths, adding error or warning entries for some locations. Program
 * parses the options, starts Maya, runs the steps in a fixed order inside a try whose finally
 * quits Maya, and writes the report as JSON or as a plain list.
 */
using CommandLine;
using GlobExpressions;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace get_maya_infos
{
    partial class MayaInfos
    {
        /// <summary>
        /// Passes the node type and attribute name to get_textures and returns true whatever that
        /// call finds.
        /// </summary>
        public bool get_gpu_caches()
        {
            logger.Info("get_gpu_caches");

            get_textures("gpuCache", "cacheFileName");
            return true;
        }
        public bool get_ass_caches()
        {
            logger.Info("get_ass_caches");

            get_textures("aiStandIn", "dso");
            get_textures("mesh", "dso");
            return true;
        }
        public bool get_particle_caches()
        {
            logger.Info("get_particle_caches");

            var mel = "ls -type dynGlobals";
            var mel_result = execute_mels_result(mel);
            // Splitting on single spaces gives one entry per node name; an empty reply gives a
            // single empty entry.
            var particles = mel_result.Split(' ');
            var particles_textures = new List<string>();
            foreach (var p in particles)
            {
                mel = String.Format("getAttr {0}.useParticleDiskCache", p);

                // Any reply other than the exact text "0" counts as the disk cache being on, so an
                // empty reply also takes this branch.
                if (execute_mels_result(mel) != "0")
                {
                    mel = String.Format("getAttr {0}.cacheDirectory", p);

                    String disk_cache_folder = execute_mels_result(mel);

                    // The files are looked up under the project's particle folder, in the
                    // folder that cacheDirectory names.
                    String cache_particle_path = String.Format(@"{0}\particle\{1}", proj, disk_cache_folder);
                    // A folder that does not exist is skipped without a log line, so the particle
                    // list can stay empty.
                    if (Directory.Exists(cache_particle_path))
                    {
                        foreach (var t in Directory.GetFiles(cache_particle_path))
                        {
                            // GetFiles returns paths that already begin with the folder, and when
                            // that folder is absolute Path.Combine gives t back unchanged.
                            String file_path = Path.Combine(cache_particle_path, t);
                            // Each file goes into both the shared textures_ list and the per-type
                            // list, with no duplicate check here.
                            textures_.Add(file_path);
                            particles_textures.Add(file_path);
                        }
                    }
                };
            }
            // Dictionary.Add throws if "parCaches" is already a key, so a second call on the same
            // MayaInfos fails at this line.
            textures_by_type_.Add("parCaches", particles_textures);
            return true;
        }
        public bool get_ncaches()
        {
            logger.Info("get_ncaches");
            var mel = "ls -type cacheFile";
            var mel_result = execute_mels_result(mel);
            var cache_files = mel_result.Split(' ');
            foreach (var node in cache_files)
            {
                List<String> cached_files = new List<string>();
                Dictionary<String, String> cache_info = new Dictionary<String, String>();

                mel = String.Format("getAttr {0}.cp", node);
                mel_result = execute_mels_result(mel);
                // The cp reply is used as the folder to scan and the cn reply as a file-name
                // prefix.
                string cache_path = mel_result;

                mel = String.Format("getAttr {0}.cn", node);
                mel_result = execute_mels_result(mel);
                string cache_name = mel_result;

                cache_info.Add("cachepath", cache_path);
                cache_info.Add("cachename", cache_name);

                // A node whose folder is missing still gets entries below, holding an empty file
                // list and its two reply strings.
                if (Directory.Exists(cache_path))
                {
                    foreach (var t in Directory.GetFiles(cache_path))
                    {
                        // Any .xml, .mc or .mcx file in the folder is taken; because t is the full
                        // path from GetFiles, the StartsWith test matches only when cache_name
                        // itself begins with that folder path. The extension tests are
                        // case-sensitive.
                        if (t.EndsWith(@".xml") || t.EndsWith(@".mc") || t.EndsWith(@".mcx") || t.StartsWith(cache_name))
                        {
                            var filepath = Path.Combine(cache_path, t);
                            // textures_ is shared with the other collectors, so a path is checked
                            // before it is added; cached_files holds only this node's files.
                            if (!textures_.Contains(filepath))
                            {
                                textures_.Add(filepath);
                            }
                            if (!cached_files.Contains(filepath))
                            {
                                cached_files.Add(filepath);
                            }
                        }
                    }
                }
                // Both tables are keyed by node name and Add throws on a repeated key. For node
                // cache1 with cp "D:\proj\cache" and cn "cloth", ncache_infos["cache1"] holds
                // cachepath "D:\proj\cache" and cachename "cloth".
                ncache_files.Add(node, cached_files);
                ncache_infos.Add(node, cache_info);
            }
            return true;
        }
        /// <summary>
        /// For each shaveGlobals node, reads tmpDir, and if that folder exists adds every file
        /// below it, at any depth, to clean_textures_. The listAttr reply is used only for a logged
        /// count.
        /// </summary>
        public bool get_shave_globals()
        {
            logger.Info("get_shave_globals");
            var mel = "ls -type shaveGlobals";
            var mel_result = execute_mels_result(mel);
            var shaveGlobals = mel_result.Split(' ');

            // Seed for the Aggregate below; each step concatenates one folder's file list onto it,
            // and AddRange enumerates the finished chain.
            IEnumerable<string> empty = new List<String>();

            clean_textures_.AddRange(
                shaveGlobals.AsEnumerable()
                .Where(x => !x.Equals(""))
                .Select(x =>
                {
                    logger.Info("get_shave_globals {}", x);
                    // mel and mel_result are captured variables reassigned inside the lambda; the
                    // queries run one after another while AddRange enumerates the sequence.
                    mel = String.Format("listAttr {0}", x);
                    mel_result = execute_mels_result(mel);
                    var attrs = mel_result.Split(' ');
                    logger.Info("get_shave_globals {}  attrs count {}", mel, attrs.Length);
                    mel = String.Format("getAttr {0}.tmpDir", x);
                    mel_result = execute_mels_result(mel);
                    return mel_result;
                })
                .Where(x => !x.Equals(""))
                .Where(x => Directory.Exists(x))
                .Select(x => GetExactPathName(x))
                .Aggregate(empty, (a, b) =>
                {
                    var dirInfo = new DirectoryInfo(b);
                    var items = dirInfo.GlobFiles("**/*").ToList();
                    // AsParallel without AsOrdered does not keep the order of the globbed files.
                    return a.Concat(items.AsParallel().Select(x => x.FullName).ToList());
                })
                );
            return true;
        }
        /// <summary>
        /// Reads the origin, gpuCache and proxy attributes of each assetLocator node and adds every
        /// non-empty reply to clean_textures_ without checking that it exists; handleAllAssets
        /// later flags the missing ones.
        /// </summary>
        public bool get_asset_handles()
        {
            logger.Info("get_asset_handles");
            var mel = "ls -type assetLocator";
            var mel_result = execute_mels_result(mel);
            var assets = mel_result.Split(' ');
            IEnumerable<string> empty = new List<String>();

            clean_textures_.AddRange(
                assets.AsEnumerable()
                .Where(x => !x.Equals(""))
                .Select(x =>
                {
                    logger.Info("get_asset_handles {}", x);
                    List<String> asset_paths = new List<String>();
                    mel = String.Format("getAttr {0}.origin", x);
                    mel_result = execute_mels_result(mel);
                    if (!mel_result.Equals(""))
                        asset_paths.Add(mel_result);

                    mel = String.Format("getAttr {0}.gpuCache", x);
                    mel_result = execute_mels_result(mel);
                    if (!mel_result.Equals(""))
                        asset_paths.Add(mel_result);

                    mel = String.Format("getAttr {0}.proxy", x);
                    mel_result = execute_mels_result(mel);
                    if (!mel_result.Equals(""))
                        asset_paths.Add(mel_result);

                    return asset_paths;
                })
                .Aggregate(empty, (a, b) =>
                {
                    return a.Concat(b);
                })
            );
            return true;
        }
        /// <summary>
        /// For each reference node, asks Maya for the referenced file. If that file exists, adds
        /// the .abc and .xgen files sitting in the same folder, without looking in subfolders, to
        /// textures_.
        /// </summary>
        private bool get_reference_nodes()
        {
            var mel = "ls -type reference";
            var mel_result = execute_mels_result(mel);

            var referenceNodes = mel_result.Split(' ');
            logger.Info("get_reference_nodes {}", referenceNodes.Length);

            IEnumerable<string> empty = new List<String>();
            // The Trim test drops empty and whitespace-only names, including the single empty
            // entry an empty reply produces.
            var xgens = referenceNodes.AsEnumerable().Where(x => x.Trim().Length > 0)
                .Select(x => {
                    mel = String.Format("referenceQuery -filename {0}", x);
                    mel_result = execute_mels_result(mel);
                    return mel_result;
                })
                .Where(x => !x.Equals("") && fileExists(x))
                .Aggregate(empty, (a, xgen) =>
                {
                    List<String> ret = new List<String>();
                    var dirInfo = new DirectoryInfo(GetDirectoryName(xgen));

                    // A glob failure is logged and that reference contributes nothing; the
                    // remaining references are still processed.
                    try
                    {
                        var deps = dirInfo.GlobFiles(@"*.abc").ToList();
                        ret.AddRange(deps.Select(x => x.FullName));

                        var deps2 = dirInfo.GlobFiles(@"*.xgen").ToList();
                        ret.AddRange(deps2.Select(x => x.FullName));

                    } catch(Exception e)
                    {
                        logger.Info("get_reference_nodes  failed: {} {}", xgen, e.ToString());
                    }

                    

                    logger.Info("get_reference_nodes |{0}|", xgen);

                    return a.Concat(ret);
                })
                .Distinct();

            textures_.AddRange(xgens);
            return true;
        }
        /// <summary>
        /// For each shaveHair node, reads every attribute whose type query answers "string" and
        /// keeps the values that look like absolute paths. It then adds the existing files, plus
        /// every file below the existing folders and below the folders holding .dyn or .stat files,
        /// to clean_textures_.
        /// </summary>
        public bool get_shave_hairs()
        {
            logger.Info("get_shave_hairs");
            var mel = "ls -type shaveHair";
            var mel_result = execute_mels_result(mel);

            var hairs = mel_result.Split(' ');
            logger.Info("get_shave_hairs hairs count: {}", hairs.Length);

            IEnumerable<string> empty = new List<String>();
            var xgens = hairs.AsEnumerable().Where(x => x.Trim().Length > 0)
                .Select(hair =>
                {
                    mel = String.Format("listAttr {0}", hair);
                    mel_result = execute_mels_result(mel);
                    var attributes = mel_result.Split(' ');

                    var gatherFiles1 = attributes.Where(attr =>
                    {
                        // This issues one type query per attribute, and a second query for each
                        // attribute that turns out to be a string.
                        mel = String.Format("getAttr -type {0}.{1}", hair, attr);
                        mel_result = execute_mels_result(mel);
                        return mel_result.Equals("string");
                    })
                    .Select(attr =>
                    {
                        mel = String.Format("getAttr {0}.{1}", hair, attr);
                        mel_result = execute_mels_result(mel);

                        logger.Info("whats'up {}", mel_result);
                        return mel_result;
                    })
                    .Where(x => !x.Equals(""))
                    .Where(x => x.Length > 2)
                    .Where(x => x[1].Equals(':') || x[0].Equals('\\') || x[0].Equals('/'))
                    .ToList();

                    var folders = gatherFiles1.Where(x => Directory.Exists(x)).Distinct();

                    // ToList fixes the file list here, so the folder query below reads a finished
                    // list.
                    var files = gatherFiles1.Where(x => File.Exists(x)).Distinct().Select(x => GetExactPathName(x)).ToList();

                    var folders2 = folders.Concat(
                        files.Where(x => x.ToLower().EndsWith(".dyn") || x.ToLower().EndsWith(".stat"))
                            .Select(x => Path.GetDirectoryName(x))
                            .Distinct()
                        );

                    // Aggregate runs before AddRange starts, so folders2, which reads files, is
                    // fully enumerated before files grows. The lazy Concat it returns is made only
                    // of finished lists.
                    files.AddRange(folders2.AsEnumerable().Aggregate(empty, (a, b) =>
                    {

                        var dirInfo = new DirectoryInfo(b);

                        var items = dirInfo.GlobFiles("**/*").ToList();
                        return a.Concat(items.Select(x => x.FullName).ToList());
                    }));

                    // folders is still a lazy query, so Count() runs the Directory.Exists checks
                    // again.
                    logger.Info("get_shave_hairs {} files {} folders {} ", hair, files.Count(), folders.Count());
                    return files;
                })
                .Aggregate(empty, (a, b) =>
                {
                    return a.Concat(b);
                })
                ;
            logger.Info("get_shave_hairs {}", xgens);

            clean_textures_.AddRange(xgens);
            return true;
        }
        /// <summary>
        /// Reads a more_message attribute from every transform and treats each distinct non-empty
        /// reply as a Python-style dict. From it the method derives an asset folder, and adds every
        /// file below each existing folder to clean_textures_.
        /// </summary>
        public bool get_transform_more_message()
        {
            logger.Info("get_transform_more_message");

            var mel = "ls -type transform";
            var mel_result = execute_mels_result(mel);
            var transforms = mel_result.Split(' ');

            var upat = @" u'";

            IEnumerable<string> empty = new List<String>();
            var assets = transforms.Select(transform =>
            {
                mel = String.Format("getAttr {0}.more_message", transform);
                mel_result = execute_mels_result(mel);
                logger.Info("get_transform_more_message transform {}, message |{}|", transform, mel_result);
                return mel_result;
            })
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct()
            .Select(x =>
            {
                var tag = x.Trim(' ', '\"');
                // Turns the dict text into JSON. For {'assetType': u'char', 'assetName': u'bob',
                // 'assetDir': u'D:/lib/char/bob/v1'}, " u'" becomes " '", every single quote
                // becomes a double quote, and each None becomes an empty string, including inside
                // values.
                var fix = Regex.Replace(tag, upat, " '").Replace("'", "\"").Replace("None", "\"\"");

                var things = JsonConvert.DeserializeObject(fix);
                var json = (Newtonsoft.Json.Linq.JObject)(things);
                // Invalid JSON, a non-object reply or a nested value throws here, and a missing
                // key throws on the lookups below. Run only has try/finally, so such a throw ends
                // the run after quit_maya without saving the report.
                var message = json.ToObject<Dictionary<String, String>>();

                Console.WriteLine(message["assetType"]);
                var tail = String.Format("{0}/{1}", message["assetType"], message["assetName"]);

                // With tail "char/bob" and assetDir "D:/lib/char/bob/v1", the split gives
                // "D:/lib/", and the result is "D:/lib/char/bob". When tail does not occur, xs[0]
                // is the whole assetDir and tail is appended to it.
                var xs = message["assetDir"].Split(new string[] { tail }, StringSplitOptions.None);

                logger.Info("get_transform_more_message asset dir {} ", xs[0] + tail);

                return xs[0] + tail;
            })
            .Where(x => Directory.Exists(x))
            .Select(x => GetExactPathName(x))
            .Distinct()
            .Aggregate(empty, (a, assetDir) =>
            {
                logger.Info("get_transform_more_message assetDir: {}", assetDir);

                // Each asset folder is globbed recursively; the parallel Select does not keep file
                // order.
                List<String> x = new DirectoryInfo(assetDir)
                    .GlobFiles("**/*").ToList().AsParallel().Select(file => file.FullName).ToList();
            
                logger.Info("get_transform_more_message assetDir: {} - assetsCount:  {}", assetDir, x.Count);

                return a.Concat(x);
            })
            .Distinct()
            .ToList();
            clean_textures_.AddRange(assets);

            logger.Info("get_transform_more_message {}/{}", assets.Count(), clean_textures_.Count);

            return true;
        }
        /// <summary>
        /// Builds one report entry for a path. FullPath is the path, missing and miss are both "1"
        /// when fileExists fails and "0" otherwise, RemoteName is the mapped name, and FileType is
        /// the given type.
        /// </summary>
        static IDictionary<String, String> handleAsset(String asset, String filetype)
        {
            logger.Info("handleAsset try [{}]", asset);
            var content = new Dictionary<String, String>();
            content["FullPath"] = asset;

            if (fileExists(asset))
            {
                content["missing"] = "0";
                content["miss"] = "0";
            }
            else
            {
                content["missing"] = "1";
                content["miss"] = "1";
            }

            try
            {
                string file = Path.GetPathRoot(asset).ToLower();
                var fileandext = Path.GetFileName(asset);

                if (file.StartsWith(@"\\"))
                {
                    DirectoryInfo info = new DirectoryInfo(file);
                    // The server is the text between the leading "\\" and the next backslash of
                    // the lowercased root, such as "srv" for a root "\\srv\share".
                    string server = info.FullName.Substring(2, info.FullName.IndexOf('\\', 2) - 2);
                    content["RemoteName"] = @"maya_unc\" + server + @"\" + info.Name + asset.Substring(file.Length);

                } else
                {
                    // For "D:\tex\a.png" this gives "maya_d\tex\a.png": the drive letter is
                    // lowercased and the first two characters, letter and colon, are replaced by
                    // the prefix.
                    content["RemoteName"] = @"maya_" + char.ToLowerInvariant(asset[0]) + asset.Substring(2);
                }


            }
            catch (Exception e)
            {
                logger.Info("handleAsset exceptions {}", e.ToString());
                // Any failure while mapping, for example a root without a second backslash, leaves
                // an empty RemoteName rather than stopping the run.
                content["RemoteName"] = @"";
            }


            content["FileType"] = filetype;
            // Type "1" entries carry only the bare file name as RemoteName, replacing the mapped
            // one.
            if (filetype.Equals("1"))
            {
                content["RemoteName"] = Path.GetFileName(asset);
            }

            return content;
        }

        /// <summary>
        /// Filters clean_textures_ and builds parsed_assets_ from the survivors. Paths also listed
        /// in assets_maya_type_ get a second, type "1" entry, and every entry flagged missing is
        /// copied to missing_.
        /// </summary>
        public bool handleAllAssets()
        {
            logger.Info("handleAllAssets start");

            // Matches names such as "tex.<UDIM>.tx", "img.####.exr" or "img.%04d.exr"; a file name
            // that matches is dropped in the filter below.
            var staticTick = @"<.*?>|\#+|%\d+d";
            var rgx = new Regex(staticTick);
            var clean_textures = clean_textures_.Distinct().AsParallel().Where(x =>
            {
                if (x.ToLower().EndsWith(@".lnk"))
                    return false;
                if (x.ToLower().EndsWith(@".xlsx"))
                    return false;
                if (x.ToLower().EndsWith(@".xls"))
                    return false;
                if (x.ToLower().EndsWith(@".spp"))
                    return false;
                // Drops strings made of two backslashes, one character and a colon, such as
                // "\\D:\a.png".
                if ((x.Length >= 4) && (x[0] == '\\') && (x[1] == '\\') && (x[3] == ':'))
                    return false;
                try
                {
                    // If GetFileName throws, the path is logged and dropped rather than stopping
                    // the query.
                    string filename = GetFileName(x);
                    return rgx.IsMatch(filename) == false;
                }
                catch (Exception e)
                {
                    logger.Info("get_clean_textures2 exceptions {}", e.ToString());
                    return false;
                }
            })
            .Where(x => !x.Equals(""))
            .Where(x => x.Length > 2)
            .Where(x =>
            {
                string ext = Path.GetExtension(x);
                return x != "";
            })
            .Distinct();

            // clean_textures is a lazy parallel query, so this count and the two uses below each
            // run the whole filter again, in no fixed order.
            logger.Info("handleAllAssets filter {}/{}", clean_textures.ToList().Count, textures_.Count);

            // Every surviving path except those ending in ".temp.tx" becomes a type "2" entry.
            parsed_assets_ = clean_textures
                .Where(x => !x.EndsWith(@".temp.tx"))
                .Select(x => handleAsset(x, "2")).ToList();

            // A path found case-insensitively in assets_maya_type_ appears twice in
            // parsed_assets_, once as type "2" and once as type "1". If it is missing, it is
            // therefore added to missing_ twice.
            var assets = clean_textures
                .Where(x => assets_maya_type_.Any(s => s.Equals(x, StringComparison.OrdinalIgnoreCase)))
                .Select((x) => handleAsset(x, "1")).ToList();

            parsed_assets_.AddRange(assets);
            missing_.AddRange(
                parsed_assets_.Where(x => x["missing"].Equals("1")).Select(x => x["FullPath"])
                );

            logger.Info("handleAllAssets finished {}/{}", missing_.Count, parsed_assets_.Count);

            return true;
        }

        /// <summary>
        /// Reduces each existing, non-pattern clean path to the highest folder above it that is not
        /// a drive root or one of the listed user folders. Each distinct folder is then mapped to a
        /// server path in pathhints_, and error or warning entries are added for some network
        /// servers and user folders.
        /// </summary>
        public bool createPathHints()
        {
            logger.Info("createPathHints start");

            var staticTick = @"<.*?>|\#+|%\d+d";
            var rgx = new Regex(staticTick);

            Regex ip_rgx = new Regex(@"^10\.[68]\.\d{1,3}\.\d{1,3}$");

            pathhints_ = clean_textures_.Distinct()
                .Where(x => fileExists(x))
                .Where(x =>
                {
                    try
                    {
                        string filename = GetFileName(x);
                        return !(rgx.IsMatch(filename) ||
                            filename.EndsWith(@"file.txt") ||
                            filename.EndsWith(@"info.cfg") ||
                            filename == @"");
                    }
                    catch (Exception e)
                    {
                        logger.Info("get_clean_textures2 exceptions {}", e.ToString());
                        return false;
                    }
                }
                )
                .Distinct()
                .Select((filepath) =>
                {
                    var drive = Path.GetPathRoot(filepath);
                    var parentManual = Path.GetDirectoryName(filepath);

                    // A file sitting directly in a drive root yields "" and is dropped after the
                    // walk.
                    if (parentManual == drive)
                    {
                        return "";
                    }

                    var parentAuto = Path.GetDirectoryName(filepath);

                    while (parentAuto != drive &&
                    parentAuto.ToLower() != @"c:\users" &&
                    parentAuto.ToLower() != @"c:\tools" &&
                    parentAuto.ToLower() != @"c:\users\administrator" &&
                    parentAuto.ToLower() != @"c:\users\administrator\desktop"
                    )
                    {
                        parentManual = parentAuto;
                        parentAuto = Path.GetDirectoryName(parentManual);
                    }

                    return parentManual;

                })
                .Distinct()
                .Where(x => !x.Equals(""))
                .Select((filepath) =>
                {
                    var file = Path.GetPathRoot(filepath).ToLower();
                    var fileandext = Path.GetFileName(filepath);
                    var result = new Dictionary<String, String>();
                    result["orig_path"] = filepath;

                    if (file.StartsWith(@"\\"))
                    {
                        DirectoryInfo info = new DirectoryInfo(file);
                        string server = info.FullName.Substring(2, info.FullName.IndexOf('\\', 2) - 2);

                        // A server that is an address of the form 10.6.x.x or 10.8.x.x, or a name
                        // with the suffix in the test, produces error 90000006 with a message
                        // naming the path.
                        if (ip_rgx.IsMatch(server) || server.ToLower().EndsWith("lorritec.example"))
                        {
                            var messages = new List<String>();

                            var message = string.Format("您的存储使用了 ip 地址 {0}, 可能对渲染造成影响， 建议将存储映射成盘符或使用服务器名/域名访问存储。", result["orig_path"]);
                            messages.Add(message);
                            try
                            {
                                // Dictionary.Add throws for a key already present, so only the
                                // first folder that triggers this code keeps its message; later
                                // ones are logged.
                                error_infos.Add("90000006", messages);
                            }
                            catch (Exception e)
                            {
                                logger.Info("add error info 90000006 exceptions {}", e.ToString());
                            }
                        }

                        // The UNC form keeps only the server, info.Name and the hint folder's last
                        // name.
                        result["server_path"] = string.Format("maya_unc\\{0}\\{1}\\{2}", server, info.Name, fileandext);

                    }
                    else
                    {
                        var drive = file.Substring(0, 1);
                        var rest = filepath.Substring(3);
                        // The root was lowercased, so "D:\proj" becomes "maya_d\proj";
                        // Substring(3) drops the drive letter, colon and backslash.
                        result["server_path"] = string.Format("maya_{0}\\{1}", drive, rest);
                    }
                    return result;
                }).ToList();


            foreach (var p in pathhints_)
            {
                logger.Info("createPathHints {}", p);

                // Hints below the administrator profile produce warning 90000005; as with the
                // error above, only the first Add succeeds.
                if (p["orig_path"].ToLower().StartsWith(@"c:\users\administrator"))
                {
                    var messages = new List<String>();

                    var message = string.Format("有资产文件存放在 {0}, 可能对渲染造成影响， 建议避免这种情况。", p["orig_path"]);
                    messages.Add(message);
                    try
                    {
                        warning_infos.Add("90000005", messages);
                    }
                    catch (Exception e)
                    {
                        logger.Info("add warning info 90000005 exceptions {}", e.ToString());
                    }
                }
            }

            logger.Info("createPathHints finished");

            return true;
        }
    }

    /// <summary>
    /// The command line of the program; the four paths are required.
    /// </summary>
    class Options
    {
        [Option("mayafile", Required = true, HelpText = "The Maya scene (.ma or .mb) to open.")]
        public string MayaFile { get; set; }

        [Option("exepath", Required = true, HelpText = "Maya's batch program, started with -prompt.")]
        public string ExePath { get; set; }

        [Option("proj", Required = true, HelpText = "The Maya project folder.")]
        public string Proj { get; set; }

        [Option("jsonfile", Required = true, HelpText = "The report file to write.")]
        public string JsonFile { get; set; }

        /// <summary>
        /// Values other than "json" choose the plain file list in save_report.
        /// </summary>
        [Option("format", Default = "json", HelpText = "json: the whole report; images: the plain file list.")]
        public string Format { get; set; }
    }

    static class Program
    {
        static int Main(string[] args)
        {
            // A missing required option prints the usage and gives exit code 1.
            return Parser.Default.ParseArguments<Options>(args).MapResult(options => Run(options), errors => 1);
        }

        /// <summary>
        /// Returns 1 and saves the report when Maya does not start. Otherwise it returns 0 after
        /// saving; an exception from any step leaves through the finally, which quits Maya, without
        /// saving.
        /// </summary>
        static int Run(Options options)
        {
            var infos = new MayaInfos();
            // Maya ended at start: the report still carries error 80000001.
            if (!infos.create_process(options.ExePath, options.Proj, options.JsonFile))
            {
                save_report(infos, options);
                return 1;
            }
            try
            {
                infos.load_maya_file(options.MayaFile);

                // get_layers fills the renderers that get_plugins reads, and get_plugins the
                // plugins that get_common_attribute reads.
                infos.get_modules();
                infos.get_layers();
                infos.get_plugins();
                infos.get_unknown_plugins();
                infos.list_cameras();
                infos.get_common_attribute();
                infos.get_render_path();
                infos.get_ai_tspath();

                infos.get_scene_related();
                infos.get_all_assets();
                infos.get_redshift_caches();
                infos.get_used_as_filename();
                infos.get_transform_more_message();
                infos.get_assets_from_reference_hard();
                infos.get_dollar_extend_assets();
                infos.get_sharp_extend_assets();
                infos.get_clean_textures2();
                infos.get_assets_from_xgens2();
                infos.getall_tex_from_ass();
                infos.getall_tex_from_usd();
                infos.getall_tex_from_mtlx();
                infos.getall_tex_from_rs();
                infos.get_config_ocio_files();
                infos.try_get_arnold_tx();
                infos.try_get_asstoc();
                infos.try_get_m();
                // The last two steps read clean_textures_ and must stay after every step that
                // fills it.
                infos.handleAllAssets();
                infos.createPathHints();

                save_report(infos, options);
            }
            finally
            {
                // Runs whether the steps finish or throw, so the Maya process is closed on both
                // paths.
                infos.quit_maya();
            }
            return 0;
        }

        static void save_report(MayaInfos infos, Options options)
        {
            // The comparison is exact and case-sensitive: "JSON" also writes the plain list.
            if (options.Format == "json")
            {
                infos.save_jsonfile(options.JsonFile);
            }
            else
            {
                infos.save_images_only(options.JsonFile);
            }
        }
    }
}
