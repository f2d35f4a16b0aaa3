/*
 * Collects the file paths a Maya scene depends on and accumulates them in shared lists: textures_,
 * clean_textures_, dirty_textures_, ass_files_, ass_sequences_, search_paths_ and rs_files. Each
 * query sends a MEL command string to execute_mels_result and splits its text reply on spaces.
 * Redshift, V-Ray and USD collectors add raw paths. The cleaning passes separate literal paths
 * from pattern paths (frame hashes, <tags>, ${VARS}). The expansion passes turn pattern paths into
 * concrete files by globbing folders on disk. get_ai_tspath fills search_paths_, which the USD,
 * clean and sharp passes read to turn relative paths into absolute candidates, so only roots added
 * before those calls are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Collections;
using NLog.Targets;
using System.Diagnostics;
using System.Xml;
using System.IO;
using System.Collections.Concurrent;
using GlobExpressions;
using System.Runtime;

namespace get_maya_infos
{
    partial class MayaInfos
    {
        /// <summary>
        /// Returns the files a USD file references, and recursively the files referenced by any
        /// referenced .usd/.usda/.usdc file. It returns an empty list when the file was already
        /// visited or when usdcat.exe is missing.
        /// </summary>
        public List<string> get_assets_from_usd(string usd)
        {
            List<string> myseq = new List<string>();
            // The file is marked as visited before any recursion at 104, so a cycle of layers that
            // refer back to this file ends here instead of looping.
            if (Globals.CheckReferenceMayaContainsKey(usd))
                return new List<string>();
            logger.Info("get_assets_from_usd from {} ", usd);
            Globals.AddReferenceMayaContainsKey(usd);
            // Captures a token between quote or @ delimiters that ends in a dot plus word
            // characters. For example, "@./geo/body.usd@" gives data "./geo/body.usd". The lazy
            // .*? keeps each match to the shortest span, so two paths on one line give two
            // matches.
            string reg_pat = "(\"|\\@)(?<data>.*?\\.\\w+)(\"|\\@)";
            Regex rgx = new Regex(reg_pat);
            Process p = new Process();
            // usdcat.exe is looked up next to the running executable, and the backslash join
            // assumes a Windows layout.
            string usdcat = AppDomain.CurrentDomain.BaseDirectory + "\\usdcat.exe";
            if (!fileExists(usdcat))
                return myseq;
            // The USD file's own folder becomes the last root tried for relative references.
            string folder = GetDirectoryName(usd);
            logger.Info("get_assets_from_usd from folder {0}", folder);
            p.StartInfo.FileName = usdcat;
            string param = string.Format("\"{0}\"", usd);
            Console.WriteLine(string.Format("{0} {1}", usdcat, param));
            p.StartInfo.Arguments = param;
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = true;
            p.StartInfo.RedirectStandardOutput = true;
            // The handler runs for each output line while usdcat runs and appends to myseq. The
            // parameterless WaitForExit at 101 also waits for asynchronous output to reach end of
            // stream, so myseq is complete before it is filtered at 104.
            p.OutputDataReceived += new DataReceivedEventHandler(
                (sender, e) =>
                {
                    if (!String.IsNullOrEmpty(e.Data))
                    {
                        string content = e.Data;
                        // A line longer than 65536 characters is dropped whole, so any path on it
                        // is not collected.
                        if (content.Length > 65536)
                            return;
                        foreach (Match match in rgx.Matches(content))
                        {
                            string match_data = match.Groups["data"].Value;
                            logger.Info("get_assets_from_usd get raw {0}", match_data);
                            List<string> files = new List<string>();
                            // A relative match gives one candidate per search root, with no
                            // existence check. With search_paths_ ["D:\tex"], folder "D:\shot" and
                            // match "a.png", the candidates are "D:\tex\a.png" and
                            // "D:\shot\a.png", each passed through GetExactPathName.
                            if (!IsAbsolute(match_data))
                            {
                                // The list is copied so that appending the USD folder does not
                                // change search_paths_.
                                List<string> pathes = new List<string>(search_paths_.ToArray());
                                logger.Info("get_assets_from_usd from relative {0}/{1}", pathes.Count, search_paths_.Count);
                                pathes.Add(folder);
                                foreach (string tspath in pathes)
                                {
                                    string sequence_pattern = string.Format(@"{0}\{1}", tspath, match_data);
                                    logger.Info("get_assets_from_usd from relative {0}", sequence_pattern);
                                    string myfile = GetExactPathName(sequence_pattern);
                                    files.Add(myfile);
                                }
                            }
                            else
                            {
                                files.Add(match_data);
                            }
                            foreach (string s in files)
                            {
                                try
                                {
                                    // A candidate that is a directory expands to every file
                                    // beneath it. Any other candidate is added as is, even if
                                    // nothing exists at that path.
                                    if (Directory.Exists(s))
                                    {
                                        logger.Info("get_assets_from_usd get Directory {0}", s);
                                        var files2 = new DirectoryInfo(s).GlobFiles("**/*").ToList();
                                        // The parallel Select has no AsOrdered, so the file order
                                        // within a directory may differ between runs.
                                        myseq.AddRange(files2.AsParallel().Select(x => x.FullName).ToList());
                                    }
                                    else
                                    {
                                        logger.Info("get_assets_from_usd get File {0}", s);
                                        myseq.Add(s);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    logger.Info("get_assets_from_usd exceptions {}", ex.ToString());
                                }
                            }
                        }
                    }
                }

            );

            p.Start();
            p.BeginOutputReadLine();
            p.WaitForExit();
            p.Close();
            IEnumerable<string> results_ = new List<string>();
            // The suffix check is case-sensitive and has no dot, so any existing name ending in
            // usd, usda or usdc is recursed into. Each call returns an empty list for a file
            // already visited.
            results_ = myseq.AsParallel().Where(x => x.EndsWith("usd") || x.EndsWith("usda") || x.EndsWith("usdc"))
                   .Where(x => fileExists(x))
                   .Aggregate(results_, (a, x) => a.Concat(get_assets_from_usd(x)));
            // Nested results are appended after the direct matches, and duplicates are kept.
            myseq.AddRange(results_);
            return myseq;
        }

        /// <summary>
        /// For each RedshiftProxyMesh node, collects its fn file when that file is literal. When
        /// computedFileNamePattern contains '#', it also collects every file matching that pattern.
        /// The list is stored in rs_files under the node name and is also added to textures_.
        /// Returns false only when the scene has no such nodes.
        /// </summary>
        public bool get_redshift_proxy_meshes()
        {
            logger.Info("get_redshift_proxy_meshes");
            string mel = "ls -type RedshiftProxyMesh";
            string mel_result = execute_mels_result(mel);
            if (mel_result.Equals(""))
                return false;
            foreach (string rs in mel_result.Split(' '))
            {
                List<string> dirty_rs_files = new List<string>();
                List<string> clean_rs_files = new List<string>();

                mel = string.Format("getAttr {0}.fn", rs);
                mel_result = execute_mels_result(mel);
                // A node whose fn is empty is skipped entirely, even if it has a computed pattern.
                if (!mel_result.Equals(""))
                {
                    // An fn containing '#' is a frame pattern, so it is not added itself. It is
                    // resolved through the computed pattern below.
                    if (!mel_result.Contains("#"))
                        dirty_rs_files.Add(mel_result);

                    mel = string.Format("getAttr {0}.computedFileNamePattern", rs);
                    mel_result = execute_mels_result(mel);
                    if (mel_result.Contains("#"))
                    {
                        string name_with_ext = GetFileName(mel_result);
                        string path_only = GetDirectoryName(mel_result);
                        // Hashes and '&' become wildcards and runs of stars collapse. For example,
                        // "mesh.####.rs" becomes "mesh.****.rs" and then "mesh.*.rs".
                        string myglob = name_with_ext.Replace("#", "*");
                        myglob = myglob.Replace("&", "*");
                        while (myglob.Contains("**"))
                            myglob = myglob.Replace("**", "*");
                        logger.Info("rs computedFileNamePattern {0}, {1}, {2}", path_only, name_with_ext, myglob);
                        // Matches only files directly in the pattern's folder, ignoring case.
                        var files2 = Glob.Files(new DirectoryInfo(path_only), myglob, GlobOptions.CaseInsensitive);
                        foreach (var file in files2)
                        {
                            dirty_rs_files.Add(file.FullName);
                        }
                    }
                    var clean = dirty_rs_files.ConvertAll(a => GetExactPathName(a));
                    textures_.AddRange(clean);
                    clean_rs_files.AddRange(clean);
                    rs_files.Add(rs, clean_rs_files);
                }
            }
            return true;
        }
        /// <summary>
        /// Finds the Redshift cache folder and adds every file under it straight to
        /// clean_textures_, skipping the cleaning passes. The REDSHIFT_CACHEPATH value from Maya
        /// wins when it is an existing directory. Otherwise the CacheFolder preference in
        /// preferences.xml is used. Always returns true.
        /// </summary>
        public bool get_redshift_caches()
        {
            logger.Info("get_redshift_caches");
            // This default folder is used unless REDSHIFT_COREDATAPATH, as seen by Maya, names an
            // existing directory.
            string redShift_path = @"c:\programdata\RedShift";
            string mel = "getenv REDSHIFT_COREDATAPATH";
            string mel_result = execute_mels_result(mel);
            if (!mel_result.Equals(""))
            {
                if (Directory.Exists(mel_result))
                    redShift_path = mel_result;
            }
            string xml_file = redShift_path + @"\preferences.xml";
            mel = "getenv REDSHIFT_CACHEPATH";
            mel_result = execute_mels_result(mel);
            string cache_path = "";
            if (!mel_result.Equals(""))
            {
                if (Directory.Exists(mel_result))
                    cache_path = mel_result;
            }
            if (cache_path.Equals("") && fileExists(xml_file))
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities that the
                // preferences file refers to.
                doc.XmlResolver = null;
                doc.Load(xml_file);
                // Selects the value attribute of the preference element whose name is CacheFolder.
                // It is used only when it is non-empty and names an existing directory.
                XmlNode node = doc.DocumentElement.SelectSingleNode("/redshift_preferences/preference[@name='CacheFolder']/@value");
                if (node != null)
                {
                    logger.Info(node.InnerXml);
                    if (node.InnerXml.Length > 0 && Directory.Exists(node.InnerXml))
                    {
                        cache_path = node.InnerXml;
                    }
                }
            }
            if (cache_path.Length > 0)
            {
                // The resolved folder is also recorded in Common under the REDSHIFT_CACHEPATH key.
                cache_path = GetExactPathName(cache_path);
                Common.Add("REDSHIFT_CACHEPATH", cache_path);
                var files = new DirectoryInfo(cache_path).GlobFiles("**/*").ToList();
                clean_textures_.AddRange(files.AsParallel().Select(x => x.FullName).ToList());
            }
            return true;
        }

        /// <summary>
        /// For each VRaySettingsNode, reads every attribute that listAttr -uf lists and adds each
        /// non-empty value to textures_. It also adds the members of any sequence that
        /// try_find_sequences finds for that value. Returns false only when no such node exists.
        /// </summary>
        public bool get_vray_settings_node()
        {
            logger.Info("get_vray_settings_node");
            string mel = "ls -type VRaySettingsNode";
            string mel_result = execute_mels_result(mel);
            if (mel_result.Equals(""))
                return false;
            foreach (string vray_node in mel_result.Split(' '))
            {
                mel = string.Format("listAttr -uf {0}", vray_node);
                mel_result = execute_mels_result(mel);
                if (!mel_result.Equals(""))
                {
                    foreach (string attr in mel_result.Split(' '))
                    {
                        mel = string.Format("getAttr {0}.{1}", vray_node, attr);
                        mel_result = execute_mels_result(mel);
                        if (!mel_result.Equals(""))
                        {
                            string v_result = GetExactPathName(mel_result);
                            // The value itself is added only once, but the sequence members at 224
                            // are appended without that check, so they can repeat.
                            if (!textures_.Contains(v_result))
                                textures_.Add(v_result);
                            List<string> seqs = try_find_sequences(v_result);
                            List<string> v_result_clean = seqs.ConvertAll(a => GetExactPathName(a));
                            textures_.AddRange(v_result_clean);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Adds the non-empty ipth and ipthr values of every VRayVolumeGrid node to textures_ as
        /// raw strings, with no GetExactPathName. Returns false only when no grid exists.
        /// </summary>
        public bool get_vray_volumes()
        {
            logger.Info("get_vray_volumes");
            string mel = "ls -type VRayVolumeGrid";
            string mel_result = execute_mels_result(mel);
            if (mel_result.Equals(""))
                return false;
            string[] attrs = { "ipth", "ipthr" };
            foreach (string vray_node in mel_result.Split(' '))
            {
                foreach (string attr in attrs)
                {
                    mel = string.Format("getAttr {0}.{1}", vray_node, attr);
                    mel_result = execute_mels_result(mel);
                    if (!mel_result.Equals(""))
                    {
                        textures_.Add(mel_result);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Splits textures_ into clean absolute paths, which are appended to clean_textures_, and
        /// pattern paths, which are appended to dirty_textures_. Clean .ass/.ass.gz files are then
        /// appended to ass_files_. Relative entries are joined to every search root. The StartNew
        /// task is waited on at once, so the batches run before the method continues.
        /// </summary>
        public bool get_clean_textures2()
        {
            logger.Info("get_clean_textures");
            logger.Info("get_clean_textures raw textures count {}", textures_.Count);
            logger.Info("get_clean_textures search path count {}", search_paths_.Count);
            // Treats "tex.####.exr", "tex.<UDIM>.exr" and "${ROOT}/a.tx" as pattern paths.
            string reg_pat = @"\#+|<.*?>|\$\{.*?\}";
            Regex urgx = new Regex(reg_pat);

            ConcurrentStack<string> bag = new ConcurrentStack<string>();
            // ToList forces the query so that every texture is pushed. The stack order does not
            // follow textures_.
            textures_.AsParallel().Select((string input) => { bag.Push(input); return input; }).ToList();
            Task.Factory.StartNew(() =>
            {
                while (true)
                {
                    // TryPopRange fills up to 100 slots and leaves the rest null, hence the null
                    // filter below. For 230 textures the batches hold 100, 100 and 30 entries, and
                    // then a count of 0 ends the loop.
                    string[] temp = new string[100];
                    int count = bag.TryPopRange(temp);
                    logger.Info("consumer get {0}, left {1}", count, bag.Count);
                    if (count == 0)
                        break;
                    var mytextures = new List<string>(temp);
                    IEnumerable<string> cleans_abs = new List<string>();
                    // Only the file name is tested against the pattern, so "${ROOT}\a.png" passes
                    // here yet is also recorded as dirty at 335, which tests the whole path. A
                    // name that throws in GetFileName is dropped.
                    var clean_and_dirty_absolute_texture = mytextures.AsParallel().Select(x => { logger.Info("consumer get {0}", x); return x; }).Where(x => x != null).Where(x =>
                    {
                        try
                        {
                            string base_name = GetFileName(x);
                            return !urgx.IsMatch(base_name);
                        }
                        catch(Exception ex)
                        {
                            logger.Info("get_clean_textures2 exceptions {}",ex.ToString());
                            return false;
                        }
                    }).Where(x => x.Length > 2).Where(x =>
                    {
                        if (x[1].Equals(':'))
                            return true;
                        if (x[0].Equals('\\'))
                            if (x[1].Equals('\\'))
                                return true;
                        if (x[0].Equals('/'))
                            if (x[1].Equals('/'))
                                return true;
                        if (x.EndsWith(".tx"))
                            if (x.Count(f => f == '/' || f == '\\') <= 0)
                                return false;
                        return true;
                    }).Select(x => search_paths_.Select(y =>
                    {
                        if (x[1].Equals(':'))
                            return x;
                        if (x[0].Equals('\\'))
                            if (x[1].Equals('\\'))
                                return x;
                        if (x[0].Equals('/'))
                            if (x[1].Equals('/'))
                                return x;
                        return y + "\\" + x;
                    }).Distinct()).Aggregate(cleans_abs, (a, b) => a.Concat(b)).Distinct().Where(x =>
                    {
                        // Only invalid path characters reject an entry. The file-name set is
                        // computed for the log line alone.
                        var invalids = System.IO.Path.GetInvalidPathChars();
                        var invalids2 = System.IO.Path.GetInvalidFileNameChars();
                        int index = 0;
                        int length = x.Length;
                        logger.Info("get_clean_textures: <<{}>>/<<{}>>/<<{}>>", x.IndexOfAny(invalids, index, length), x.IndexOfAny(invalids2, index, length), x);
                        return x.IndexOfAny(System.IO.Path.GetInvalidPathChars(), index, length) == -1;
                    }).Where(x => System.IO.Path.IsPathRooted(x)).Select(x =>
                    {
                        // Paths containing '/' go through GetExactPathName. Drive paths get a
                        // lowercase drive letter, so "D:\t\a.png" becomes "d:\t\a.png". Distinct
                        // works only within one batch.
                        if (x.Contains("/"))
                        {
                            return GetExactPathName(x);
                        }
                        if (x[1] == ':')
                            return char.ToLowerInvariant(x[0]) + x.Substring(1);
                        return x;
                    }).Distinct();

                    // The lazy query runs here, so all filtering for the batch happens during
                    // AddRange.
                    clean_textures_.AddRange(clean_and_dirty_absolute_texture);
                }
            }).Wait();
            IEnumerable<string> dirtness = textures_
                .AsParallel()
                .Where(x => urgx.IsMatch(x))
                .Distinct();
            dirty_textures_.AddRange(dirtness);

            logger.Info("get_clean_textures clean texture count: {}", clean_textures_.Count);
            logger.Info("get_clean_textures dirty texture count: {}", dirty_textures_.Count);
            // The suffix test is case-sensitive.
            ass_files_.AddRange(clean_textures_.AsEnumerable().Where(x => x.EndsWith(".ass") || x.EndsWith(".ass.gz")));
            return true;
        }

        /// <summary>
        /// A simpler cleaning pass. Its pattern lacks ${...}, and paths are not joined to search
        /// roots.
        /// </summary>
        public bool get_clean_textures()
        {
            logger.Info("get_clean_textures");
            logger.Info("get_clean_textures raw textures count {}", textures_.Count);
            logger.Info("get_clean_textures search path count {}", search_paths_.Count);
            string reg_pat = @"\#+|<.*?>";
            Regex urgx = new Regex(reg_pat);

            IEnumerable<string> cleans_abs = new List<string>();
            // Each entry is repeated once per search root and not combined with it, so Distinct
            // leaves each entry once. Entries are kept unchanged, and nothing is kept when
            // search_paths_ is empty.
            IEnumerable<string> cleans_extended = textures_.Where(x => !urgx.IsMatch(x)).Where(x => x.Length > 2).Select(x => search_paths_.Select(y => x)).Aggregate(cleans_abs, (a, b) =>
            {
                List<string> merged = a.ToList();
                merged.AddRange(b.ToList());
                return merged;
            }).Distinct();
            clean_textures_.AddRange(cleans_extended.ToList());

            IEnumerable<string> dirtness = textures_
                .AsParallel()
                .Where(x => urgx.IsMatch(x))
                .Distinct();
            dirty_textures_.AddRange(dirtness);
            logger.Info("get_clean_textures dirty clean count: {}", clean_textures_.Count);
            logger.Info("get_clean_textures dirty texture count: {}", dirty_textures_.Count);
            ass_files_.AddRange(clean_textures_.AsEnumerable().Where(x => x.EndsWith(".ass") || x.EndsWith(".ass.gz")));
            return true;
        }

        /// <summary>
        /// Finds files beside target whose names differ only in digit runs of three or more, or in
        /// u/v numbers. For example, "tex_1001.exr" becomes the glob "tex_*.exr" and "c_u1_v2.tif"
        /// becomes "c_*_*.tif". A target seen before returns a new empty list, not its cached one.
        /// </summary>
        public List<string> get_digit_extend_assets(string target)
        {
            List<string> myseq = new List<string>();
            logger.Info("get_digit_extend_assets from {}", target);
            if (digits_extend_dict_.ContainsKey(target))
                return myseq;
            string d_patt = @"\d\d\d+|u\d+|v\d+";
            try
            {
                string base_name = GetFileName(target);
                string folder = GetExactPathName(GetDirectoryName(target));
                string fuzzy_pattern = Regex.Replace(base_name, d_patt, "*");
                logger.Info("get_digit_extend_assets pattern {} {} {}", folder, base_name, fuzzy_pattern);
                var files2 = Glob.Files(new DirectoryInfo(folder), fuzzy_pattern, GlobOptions.CaseInsensitive).ToList();
                myseq.AddRange(files2.Select(x => x.FullName));
            }
            catch (Exception ex)
            {
                logger.Info("get_digit_extend_assets exceptions {}", ex.ToString());
            }
            digits_extend_dict_.Add(target, myseq);
            logger.Info("get_digit_extend_assets  from {}, found {} ", target, myseq.Count);
            return myseq;
        }
        /// <summary>
        /// For each textures_ entry holding a pattern (&lt;tag&gt;, hashes, _MAPID_, ${...}, %04d,
        /// in any case) and not handled by an earlier call, every file directly in its folder is
        /// added to clean_textures_. Folder files ending in .ass or .ass.gz also go to ass_files_
        /// and ass_sequences_. Always returns true.
        /// </summary>
        public bool get_sharp_extend_assets()
        {
            logger.Info("get_sharp_extend_assets {}", textures_.Count);
            string sharp_pattern = @"<.*?>|\#+|_MAPID_|\$\{.*?\}|%\d+d";
            Regex sharp_rgx = new Regex(sharp_pattern, RegexOptions.IgnoreCase);
            Regex sharp_mari_rgx = new Regex(@"\$\{(?<data>.*?)\}", RegexOptions.IgnoreCase);
            string frame_pat = @"\$\{(?<data>FRAME)\}";
            Regex frame_rgx = new Regex(frame_pat);

            IEnumerable<string> mytextures = new List<string>();
            // Entries are recorded in sharp_texture_ as they pass, so later calls skip them.
            var clean_assets = textures_.AsParallel().Select(x => { logger.Info("get_sharp_extend_assets {}:", x); return x; }).Where(x => sharp_rgx.IsMatch(x)).Where(x => !sharp_texture_.Contains(x)).Select(x =>
            {
                logger.Info("get_sharp_extend_assets contains sharp {}:", x);
                sharp_texture_.Add(x);
                return x;
            }).Select(x => search_paths_.Select(y =>
            {
                if (x[1].Equals(':'))
                    return x;
                if (x[0].Equals('\\'))
                    if (x[1].Equals('\\'))
                        return x;
                if (x[0].Equals('/'))
                    if (x[1].Equals('/'))
                        return x;
                return y + "\\" + x;
            })).Aggregate(mytextures, (a, b) => a.Concat(b)).Distinct().ToList().AsParallel().Select(x => GetExactPathName(GetDirectoryName(x))).Distinct().AsParallel().Select(x =>
            {
                logger.Info("get_sharp_extend_assets {}:", x);
                List<string> ls = new List<string>();
                if (!Directory.Exists(x))
                    return ls;
                logger.Info("get_sharp_extend_assets |{}|", x);
                try
                {
                    // "*" takes every file in the folder, not only those matching the pattern, and
                    // does not descend into subfolders.
                    var seqs = Glob.Files(new DirectoryInfo(x), "*", GlobOptions.CaseInsensitive).ToList();
                    logger.Info("get_sharp_extend_assets {}: {}", x, seqs.Count);
                    List<string> seqs2 = seqs.AsParallel().Select(a => a.FullName).Where(b => !b.Equals("")).ToList();
                    // ToList forces the side effects. The list itself is discarded.
                    seqs2.AsParallel().Where(lx => lx.EndsWith(".ass") || lx.EndsWith(".ass.gz")).Select(lx =>
                    {
                        ass_files_.Add(lx);
                        ass_sequences_.Add(lx);
                        return lx;
                    }).ToList();
                    return seqs2;
                }
                catch (Exception ex)
                {
                    logger.Info("get_sharp_extend_assets exceptions {}", ex.ToString());
                    return ls;
                }
            }).Aggregate(mytextures, (a, x) => a.Concat(x)).Distinct().ToList();
            logger.Info("get_sharp_extend_assets extend {} textures", clean_assets.Count());

            clean_textures_.AddRange(clean_assets);
            logger.Info("get_sharp_extend_assets clean textures {}", clean_textures_.Count);

            return true;
        }

        /// <summary>
        /// Expands environment references in textures_ through Maya's getenv. Expanded strings go
        /// back into textures_ so that later passes see them. Those that no longer hold a pattern
        /// and exist on disk also go into clean_textures_. For example, "${L}/w.${FRAME}.exr" with
        /// L=D:/lib becomes "D:/lib/w.${FRAME}.exr", which stays out of clean_textures_.
        /// </summary>
        public bool get_dollar_extend_assets()
        {
            logger.Info("get_dollar_extend_assets");
            string dollar_pattern = @"\$\{(?<data>.*?)\}";
            Regex dollar_rgx = new Regex(dollar_pattern);
            string frame_pat = @"\$\{(?<data>FRAME)\}";
            Regex frame_rgx = new Regex(frame_pat);
            // Only 2 to 5 hashes count here, so a name with a single '#' can still reach
            // clean_textures_.
            string sharp_pattern = @"<.*?>|\#{2,5}|_MAPID_|\$\{FRAME\}|%\d+d";
            Regex sharp_rgx = new Regex(sharp_pattern);

            List<string> mytextures = textures_.Where(x => dollar_rgx.IsMatch(x)).Select(filepath =>
             {
                 logger.Info("get_dollar_extend_assets raw {}", filepath);
                 MatchCollection _match = dollar_rgx.Matches(filepath);
                 string output = filepath;
                 foreach (Match match_ in _match)
                 {
                     if (frame_rgx.IsMatch(match_.Value))
                         continue;
                     string data = match_.Groups["data"].Value;
                     string mel2 = string.Format("getenv {0}", data);
                     string mel_result2 = execute_mels_result(mel2);
                     logger.Info("env name: {0}, value:{1}", data, mel_result2);
                     // Each ${VAR} but ${FRAME} is replaced by the value Maya's getenv returns, an
                     // empty string when unset.
                     output = output.Replace(match_.Value, mel_result2);
                 }
                 logger.Info("get_dollar_extend_assets new {}", output);

                 return output;
             }).Distinct().ToList();
            textures_.AddRange(mytextures);
            // This query is lazy, so fileExists runs when AddRange enumerates it.
            IEnumerable<string> replaced_textures = mytextures.AsEnumerable().Where(x => !sharp_rgx.IsMatch(x)).Where(x => fileExists(x));
            clean_textures_.AddRange(replaced_textures);
            return true;
        }
        /// <summary>
        /// Stores in render_path_ the first non-empty render_path attribute found on a locator's
        /// parent, in the order ls lists the locators. Leaves render_path_ unchanged when none is
        /// found. Always returns true.
        /// </summary>
        public bool get_render_path()
        {
            logger.Info("get_render_path");
            string mel = "ls -type locator";
            string mel_result = execute_mels_result(mel);
            List<string> render_path_results = mel_result.Split(' ').Select(x =>
            {
                mel = string.Format("listRelatives -p {0}", x);
                mel_result = execute_mels_result(mel);
                return mel_result;
            }).Where((x) => !x.Equals("")).Select(x =>
            {
                mel = string.Format("getAttr {0}.render_path", x);
                mel_result = execute_mels_result(mel);
                return mel_result;
            }).Where((x) => !x.Equals("")).Distinct().ToList();
            if (render_path_results.Count() > 0)
                render_path_ = render_path_results[0];
            return true;
        }

        /// <summary>
        /// Appends the entries of every aiOptions node's tspath to search_paths_. Only the end of
        /// the whole string is trimmed, so "D:/t;E:/l/" gives ["D:/t","E:/l"], while "D:/t/;E:/l"
        /// keeps "D:/t/". A value such as "a;;b" adds an empty entry.
        /// </summary>
        public bool get_ai_tspath()
        {
            logger.Info("get_ai_tspath");
            string ai_options_ = "ls -type aiOptions;";
            string mel_result = execute_mels_result(ai_options_);
            string[] options_ = mel_result.Split(' ');
            if (options_.Length == 0)
            {
                return false;
            }
            foreach (string op in options_)
            {
                string tspath = string.Format("getAttr {0}.tspath;", op);
                mel_result = execute_mels_result(tspath);
                if (!mel_result.Equals(""))
                {
                    string[] pathes = mel_result.TrimEnd(new char[] { '\\', '/' }).Split(';');
                    search_paths_.AddRange(pathes);
                }
            }
            return true;
        }
    }
}
