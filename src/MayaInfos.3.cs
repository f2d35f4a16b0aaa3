/*
 * Collects the file paths a Maya scene depends on by scanning text for path-like strings.
 * get_reference gathers references from a Python query and from the MEL command file -q -r.
 * get_assets_from_ass, get_all_from_xgen and get_assets_from_reference_hard_recursive open files
 * and hand them to get_all_from_stream, where one task reads overlapping chunks and another
 * matches them against a large regex. Candidates are expanded with expand_env and resolved against
 * the asset's folder or proj, then gathered into the shared lists textures_, reference_ and
 * clean_textures_. Each scanned file is recorded in Globals before its text is read, so the
 * recursive walks skip a file that has already been read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using GlobExpressions;
using Newtonsoft.Json;
using NLog;
using FileInfo = System.IO.FileInfo;
using System.IO.Compression;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace get_maya_infos
{
    partial class MayaInfos
    {

            public bool get_reference()
            {
                logger.Info("get_reference");
                string reference_mel = python_get_reference();
                logger.Info("python_get_reference {0}", reference_mel);
                // A candidate starts at a drive letter and colon, at ${ or at //, runs lazily to
                // the first listed extension, may carry a {digits} suffix, and must be followed by
                // whitespace or the end of the text. Without Multiline, $ matches only at the end
                // of the whole string. For example C:/a/b.ma{1} followed by a space yields
                // C:/a/b.ma.
                Regex pattern = new Regex(@"(?<data>(\w:|\$\{|//).*?\.(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|psd|tga|dds|hdr|hdri|rla|mc|mcx|xml|rpf|gif|tx|tex|fur|rs|bin|vdb|rstexbin|fbx|obj|ma|red|mb|abc|sh|ptx|xuv|xgc|xpd|xgen|xgd|ass(.gz)?))(?:{\d+})?(\s?$|\s+)", RegexOptions.IgnoreCase);
                MatchCollection matches = pattern.Matches(reference_mel);
                logger.Info("python_get_reference found {0}", matches.Count);
                // index numbers matches across both queries for the log only, so it is not reset
                // before the MEL loop.
                int index = 0;
                foreach (Match match in  matches)
                {
                    string result = expand_env(match.Groups["data"].Value);
                    logger.Info("python_get_reference found no:{0} {1}",index, result);
                    // Each path goes into both reference_ and textures_ unless that list already
                    // holds it, using a linear Contains.
                    if (!reference_.Contains(result))
                    {
                        reference_.Add(result);
                    }
                    if (!textures_.Contains(result))
                    {
                        textures_.Add(result);
                    }
                    logger.Info("get_reference {0}",result);
                    index++;
                }

                // Lists the loaded reference files in MEL; the output is matched with the same
                // pattern and merged the same way as the Python result.
                string cmd = "file -q -r;";

                reference_mel = execute_mels_result(cmd);
                matches = pattern.Matches(reference_mel);
                logger.Info("mel get reference found {0}", matches.Count);
                foreach (Match match in matches)
                {
                    string result = expand_env(match.Groups["data"].Value);
                    logger.Info("python_get_reference found no:{0} {1}", index, result);
                    if (!reference_.Contains(result))
                    {
                        reference_.Add(result);
                    }
                    if (!textures_.Contains(result))
                    {
                        textures_.Add(result);
                    }
                    logger.Info("get_reference {0}", result);
                    index++;
                }
                IEnumerable<string> myseq = new List<string>();
                // Runs over the whole of reference_, including entries from earlier calls, and
                // keeps only paths that exist. For each one it appends what
                // get_digit_extend_assets returns. The seed is empty, so if no reference exists
                // nothing is added to clean_textures_.
                IEnumerable<string> my = reference_.Where(x => fileExists(x)).Aggregate(myseq, (a, x) => a.Concat(get_digit_extend_assets(x)));
                clean_textures_.AddRange(my);

                // "reference" is an alias of reference_, not a copy, so a second call only points
                // it at the list again.
                if (!textures_by_type_.ContainsKey("reference"))
                {
                    textures_by_type_.Add("reference", reference_);
                }
                else
                {
                    textures_by_type_["reference"] = reference_;
                }


                return true;
            }

            /// <summary>
            /// Returns the live textures_ list itself, so callers see later additions and any
            /// change they make alters the shared list.
            /// </summary>
            public  List<string> all_textures() {
                return textures_;
            }

            /// <summary>
            /// Scans one .ass, .ass.gz or other text asset and, depth first, every
            /// scene-description file it names, returning the distinct union of the paths found. A
            /// file already recorded in Globals returns an empty list before it is opened.
            /// </summary>
            public  List<string> get_assets_from_ass(string f)
            {
                if (Globals.CheckReferenceMayaContainsKey(f))
                {
                    logger.Info("get_assets_from_ass |{0}|,  already got, skipped...",f);
                    return new List<string>();
                }
                logger.Info("get_assets_from_ass |{0}|",f);
                StreamReader sr;
                var txtEncoding = GetSystemEncoding();
                //兼容 ass.gz 文件
                if (f.ToLower().EndsWith(".ass.gz")) {
                    // The extension test is case-insensitive here. A gzip file is decompressed on
                    // the fly so the scanner sees plain text, but the size checks in
                    // get_all_from_stream still use the compressed length on disk.
                    var fileinfo = new FileInfo(f);
                    sr = new StreamReader(new GZipStream(fileinfo.OpenRead(), CompressionMode.Decompress), txtEncoding);
                }
                else {
                    sr = new StreamReader(f, txtEncoding);
                }
                bool is_daxunhuan = false;
                // get_all_from_stream records f in Globals and closes the reader, so the recursion
                // below cannot reopen f. The flag it reports is not used here.
                List<string> all_found = get_all_from_stream(sr, f, ref is_daxunhuan);
                // The recursive calls run while Aggregate walks the list. The Globals check in
                // Where is evaluated per item during that walk, so a file already scanned by an
                // earlier sibling's recursion is skipped. The nested results are chained with
                // Concat.
                IEnumerable<string> myseq = new List<string>();
                //先得到可能次级文件
                IEnumerable<string> myassfiles = all_found.Where(x => x.ToLower().EndsWith(".ass") || x.ToLower().EndsWith(".ass.gz") || x.ToLower().EndsWith(".rs") || x.ToLower().EndsWith(".mtlx") || x.ToLower().EndsWith(".vrscene")).Where(x=>!Globals.CheckReferenceMayaContainsKey(x)).Aggregate(myseq, (a, x) => a.Concat(get_assets_from_ass(x)));
                
                //获取所有贴图
                IEnumerable<string> mytexfiles = all_found.Select(x=> {
                    logger.Info("get_assets_from_ass tex files |{0}| ", f);
                    return x;
                }).Select(x => x.Replace("/", "\\")).Where(x => fileExists(x)).Aggregate(myseq, (a, b) => a.Concat(get_digit_extend_assets(b)));
                // mytexfiles switches each found path to backslashes and, if the file exists,
                // replaces it by the list get_digit_extend_assets gives. Its log line prints the
                // parent file f once per entry.
                all_found.AddRange(myassfiles);
                all_found.AddRange(mytexfiles);

                // Distinct compares strings exactly, so one file spelled with different case or
                // slashes counts as two entries.
                return all_found.AsEnumerable().Distinct().ToList();

            }





            /// <summary>
            /// Finds path candidates in an in-memory string with the same pattern family as
            /// get_all_from_stream and resolves them against the folder of assetfile or proj.
            /// Absolute hits are also appended to textures_.
            /// </summary>
            public  List<string> get_all_from_string(string input, string assetfile) {
                List<string> myseq = new List<string>();
                string assetfolder = GetDirectoryName(assetfile);

                // ext1 serves most asset types and ext_rgx serves .mb, .ass, .ass.gz and .rs. fur,
                // ma and mb count as extensions only when not followed by a slash, backslash, [ or
                // dot, so in x.ma/y.png the match runs on to .png.
                string ext1 = @"(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|usda|psd|tga|dds|hdr|hdri|rla|mc|mcx|xml|rpf|gif|tx|tex|fur(?![/\\\[.])|rs|bin|vdb|ocio|rstexbin|fbx|obj|ma(?![/\\\[.])|mb(?![/\\\[.])|vrmap|vrmesh|vrlmap|vrscene|abc|sh|xgen|xgd|mtlx|ass(.gz)?)";
                string ext_rgx = @"(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|usda|psd|tga|dds|hdr|hdri|rla|xml|rpf|gif|tx|tex|fur(?![/\\\[.])|rs|bin|vdb|ocio|rstexbin|fbx|obj|ma(?![/\\\[.])|mb(?![/\\\[.])|vrmap|vrmesh|vrlmap|vrscene|abc|sh|xgen|xgd|xuv|xpd|ptx|json|exe|osl|render|dna|hes|h5|mtlx|ass(.gz)?)";
 
                // These are the optional prefix alternatives: a drive root, a //host/share/ or
                // \\host\share\ root, a run of .\ or ..\ steps, a bracketed token followed by
                // slashes, or $VAR or ${VAR} followed by slashes. With no prefix the match is a
                // bare relative path.
                string drive_rgx = @"[a-zA-Z]:[\\/][\\/]?";
                string unc_rgx = @"//(?![ \t])[a-zA-Z\d]{1}[a-zA-Z\d \.\-_&\%\p{L}]{0,64}/[a-zA-Z\d\.\-_\%]{1,64}/";
                string unc_rgx2 = @"\\\\(?![ \t])[a-zA-Z\d]{1}[a-zA-Z\d \.\-_\%\p{L}]{0,64}\\[a-zA-Z\d\.\-_\%]{1,64}\\";
                string dotdotslash_rgx = @"(?![\\\/])(\.\.?\\)+";
                string madddd_rgx = @"(?![\\\/])\[.*?\][\\\/]+";
                string my_rgx = @"\$\{?[a-zA-Z]{1,64}[a-zA-Z\-_\p{L}]{0,64}\}?[\\\/]+";

                string rgx = @"(?<data>("; 
                rgx += drive_rgx;
                rgx += "|";
                rgx += unc_rgx;
                rgx += "|";
                rgx += unc_rgx2;
                rgx += "|";
                rgx += dotdotslash_rgx;
                rgx += "|";
                rgx += madddd_rgx;
                rgx += "|";
                rgx += my_rgx;
                rgx += @")?"; // data

                // These extension tests on assetfile are case-sensitive, so an upper-case .MB file
                // gets ext1.
                if (assetfile.EndsWith(".mb") || assetfile.EndsWith(".ass") || assetfile.EndsWith(".ass.gz") || assetfile.EndsWith(".rs"))
                {
                    // The body may not begin with a space, dash, slash, backslash or colon and
                    // runs lazily to the first allowed extension. The whole match may not be
                    // followed by a letter or digit, so wood.txt yields no match at .tx.
                    rgx += @"(?!([- /\\:]+))[a-zA-Z\d \.\-_/\\<>\{\}%\$#\(\)&@\p{L}]+?\." + ext_rgx + ")(?![\\w\\d])";
                }
                else
                {
                    rgx += @"(?!([- /\\:]+))[a-zA-Z\d \.\-_/\\<>\{\}%\$#\(\)&@\p{L}]+?\." + ext1 + ")(?![\\w\\d])";
                }

                // A candidate is rejected if it holds *, ?, a backtick, ;, ^ or a newline, or the
                // literal escaped text \\r\\n.
                string invalid = @"([\*\?`;^\n])|(\\\\r\\\\n)";
                Regex env_rgx = new Regex(rgx, RegexOptions.IgnoreCase);
                MatchCollection matches = env_rgx.Matches(input);

                Regex invalid_rgx = new Regex(invalid, RegexOptions.IgnoreCase);
                Regex path_char_rgx = new Regex(@"[\\/\*<>,:;\?\[\]\{\}$]", RegexOptions.IgnoreCase);
                foreach (Match match in matches)
                {
                    var result = match.Groups["data"].Value;
                    if (result.Length > 1024) continue;
                    if (invalid_rgx.IsMatch(result)) continue;
                    Console.WriteLine("get_all_from_string valid: {0} ", result);
                    logger.Info("get_all_from_string valid <{0}>", result);
                    result = expand_env(result);

                    // Only the backslash relative forms count as folder-relative. They are joined
                    // to the asset's folder without an existence check, unlike the
                    // project-relative branch below.
                    if (result.StartsWith("..\\") || result.StartsWith(".\\"))
                    {
                        string fullp = assetfolder + @"\" + result;
                        logger.Info("get_all_from_string relative <{0}>", fullp);
                        myseq.Add(fullp);

                    }
                    else if (result[1] != ':' && result[0] != '/' && result[0] != '\\')
                    {
                        // Reached when the text has no drive colon and does not start with a
                        // slash, so it is treated as relative to proj. A hit at offset 0 of the
                        // input is dropped.
                        logger.Info("get_all_from_string here? <{0}>", result);
                        if (match.Index == 0)
                        {
                            continue;
                        }
                        // For these asset types a candidate is dropped if it holds any character
                        // of path_char_rgx, a set that includes both slashes, or if it holds no
                        // slash at all.
                        if (assetfile.EndsWith(".mb") || assetfile.EndsWith(".ass") || assetfile.EndsWith(".ass.gz") || assetfile.EndsWith(".rs"))
                        {
                            if (path_char_rgx.IsMatch(result))
                            {
                                continue;
                            }
                            if (result.Count(f => f == '/' || f == '\\') <= 0)
                            {
                                continue;
                            }
                        }

                        // The path is joined to proj and kept only if fileExists finds it, with
                        // GetExactPathName supplying the stored form.
                        string fullp = proj + @"\" + result;
                        logger.Info("get_all_from_string relative <{0}>", fullp);

                        if (fileExists(fullp))
                        {
                            myseq.Add(GetExactPathName(fullp));
                        }


                    }
                    else
                    {
                        // Drive-rooted or slash-rooted paths are kept without an existence check,
                        // and the raw expanded text also goes to textures_.
                        logger.Info("get_all_from_string texfile <{0}>", result);

                        myseq.Add(GetExactPathName(result));

                        textures_.Add(result);

                    }
                }

                return myseq;

            }

            /// <summary>
            /// Reads a text asset through sr and returns the existing files it names, plus numbered
            /// siblings from get_digit_extend_assets. Every candidate, found on disk or not, is
            /// also added to textures_. is_daxunhuan comes back true if it was already true or if
            /// any chunk matched test_daxunhuan. Once scanning starts the reader is closed here;
            /// the early return for an already-recorded file does not close it.
            /// </summary>
            public List<string> get_all_from_stream(StreamReader sr, string assetfile, ref bool is_daxunhuan) {
                if (Globals.CheckReferenceMayaContainsKey(assetfile))
                {
                    logger.Info("get_all_from_stream |{0}|,  already got, skipped...",assetfile);
                
                    return new List<string>();
                }

                logger.Info("get_all_from_stream |{0}|",assetfile);
                // The file is recorded before reading, so a reference back to it, or a later call
                // for the same path, returns empty at once. A file skipped for size below also
                // stays recorded.
                Globals.AddReferenceMayaContainsKey(assetfile);
                List<string> myseq = new List<string>();
                // Both limits come from Globals.AppProps and default to 0, which turns the
                // matching check off.
                long ignoreFileSizeLimit = 0;
                if (Globals.AppProps.ContainsKey("IgnoreFileSize")) {
                    ignoreFileSizeLimit = Convert.ToInt64(Globals.AppProps["IgnoreFileSize"]);
                }

                long read_max_filesize = 0;
                if (Globals.AppProps.ContainsKey("ReadMaxFileSize")) {
                    read_max_filesize = Convert.ToInt64(Globals.AppProps["ReadMaxFileSize"]);
                }
                // This is the length on disk, so for .ass.gz it is the compressed size.
                long filesize = new FileInfo(assetfile).Length;
                // With IgnoreFileSize set, .ass and .ass.gz files over a fixed 100 MiB
                // (104,857,600 bytes) are skipped whatever the configured value. .ma and .mb files
                // are compared with the configured value itself. A skipped file has its reader
                // closed and gets an empty list.
                if (ignoreFileSizeLimit > 0) {
                    if (assetfile.ToLower().EndsWith(".ass") || assetfile.ToLower().EndsWith(".ass.gz")) {
                        if (filesize > 100*1048576) {
                            logger.Info("get_all_from_stream <{0}>, file size {1}, too big, ignore it.", assetfile, filesize);
                            sr.Close();
                            return myseq;
                        }
                    }
                }
                if (ignoreFileSizeLimit > 0) {
                    if (assetfile.ToLower().EndsWith(".ma") || assetfile.ToLower().EndsWith(".mb")) {
                        if (filesize > ignoreFileSizeLimit) {
                            logger.Info("get_all_from_stream <{0}>, file size {1}, too big, ignore it.", assetfile, filesize);
                            sr.Close();
                            return myseq;
                        }
                    }
                }

                // ext1 serves most asset types and ext_rgx serves .mb, .ass, .ass.gz and .rs. ext2
                // requires a leading dot and acts as a cheap per-chunk prefilter before the full
                // pattern runs.
                string ext1 = @"(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|usda|psd|tga|dds|hdr|hdri|rla|mc|mcx|xml|rpf|gif|tx|tex|fur(?![/\\\[.])|rs|bin|vdb|ocio|rstexbin|fbx|obj|ma(?![/\\\[.])|mb(?![/\\\[.])|vrmap|vrmesh|vrlmap|vrscene|abc|sh|xgen|xgd|xuv|xgc|xpd|ptx|json|exe|osl|render|dna|hes|h5|mtlx|ass(.gz)?)";

                string ext_rgx = @"(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|usda|psd|tga|dds|hdr|hdri|rla|xml|rpf|gif|tx|tex|fur(?![/\\\[.])|rs|bin|vdb|ocio|rstexbin|fbx|obj|ma(?![/\\\[.])|mb(?![/\\\[.])|vrmap|vrmesh|vrlmap|vrscene|abc|sh|xgen|xgd|xuv|xpd|ptx|json|exe|osl|render|dna|hes|h5|mtlx|ass(.gz)?)";

                string ext2 = @"\.(?:jpg|jpeg|iff|png|tif(f)?|exr|usd|usda|psd|tga|dds|hdr|hdri|rla|mc|mcx|xml|rpf|gif|tx|tex|fur|rs|bin|vdb|ocio|rstexbin|fbx|obj|ma|red|mb|vrmap|vrmesh|vrlmap|vrmesh|vrscene|abc|sh|xgen|xgd|xuv|xgc|xpd|ptx|json|osl|render|dna|hes|h5|mtlx|ass(.gz)?)";

                // These are the same alternatives as in get_all_from_string, except that % is not
                // accepted in host names or in the path body.
                string drive_rgx = @"[a-zA-Z]:[\\/][\\/]?";
                string unc_rgx = @"//(?![ \t])[a-zA-Z\d]{1}[a-zA-Z\d \.\-_&\p{L}]{0,64}/[a-zA-Z\d\.\-_\%]{1,64}/";
                string tmp3_rgx = @"\\\\(?![ \t])[a-zA-Z\d]{1}[a-zA-Z\d \.\-_\p{L}]{0,64}\\[a-zA-Z\d\.\-_\%]{1,64}\\";
                string tmp5_rgx = @"(?![\\\/])(\.\.?\\)+";
                string tmp6_rgx = @"(?![\\\/])\[.*?\][\\\/]+";
                string tmp7_rgx = @"\$\{?[a-zA-Z]{1,64}[a-zA-Z\-_\p{L}]{0,64}\}?[\\\/]+";

                string rgx = "(?<data>(";
                rgx += drive_rgx;
                rgx += "|";
                rgx += unc_rgx;
                rgx += "|";
                rgx += tmp3_rgx;
                rgx += "|";
                rgx += tmp5_rgx;
                rgx += "|";
                rgx += tmp6_rgx;
                rgx += "|";
                rgx += tmp7_rgx;
                rgx += @")?"; // data


                if (assetfile.EndsWith(".mb") || assetfile.EndsWith(".ass") || assetfile.EndsWith(".ass.gz") || assetfile.EndsWith(".rs"))
                {
                    rgx += @"(?!([- /\\:]+))[a-zA-Z\d \.\-_/\\<>\{\}$#\(\)&@\p{L}]+?\." + ext_rgx + ")(?![\\w\\d])";
                }
                else
                {
                    rgx += @"(?!([- /\\:]+))[a-zA-Z\d \.\-_/\\<>\{\}$#\(\)&@\p{L}]+?\." + ext1 + ")(?![\\w\\d])";
                }
                string invalid = @"([\*\?`;^\n])|(\\\\r\\\\n)";

                Regex env_rgx = new Regex(rgx, RegexOptions.IgnoreCase);

                // test is the ext2 prefilter. valid holds the rejection pattern, so a match
                // against it drops the candidate.
                Regex test = new Regex(ext2, RegexOptions.IgnoreCase);
                Regex valid = new Regex(invalid, RegexOptions.IgnoreCase);

                //正则中  /\\  正斜线或反斜线；[<>]包含在布尔语中；[*?`;] 特殊字符；
                string invalid_rgx2 = @"[\\/\*<>,:;\?\[\]\{\}$]";
                Regex invalid_rgx = new Regex(invalid_rgx2, RegexOptions.IgnoreCase);

                // The search for either marker ignores case, and the first alternative includes
                // its trailing space.
                string test_daxunhuan_rgx = @"daxunhuan |PuTianTongQing";
                Regex test_daxunhuan = new Regex(test_daxunhuan_rgx, RegexOptions.IgnoreCase);

                char[] prefix = null;
                string s_prefix = "";
                // bag carries chunks from the reader task t1 to the matching task t2, and sr_end
                // tells t2 that no more chunks will come. A stack pops newest first, so chunk
                // order is lost; results are merged and made distinct at the end.
                ConcurrentStack<string> bag = new ConcurrentStack<string>();
                // The workers set this local copy, which is copied back to the ref parameter after
                // both tasks finish, because a lambda cannot capture a ref parameter.
                bool local_is_daxunhuan = is_daxunhuan;
                bool sr_end = false;
                string assetfolder = GetDirectoryName(assetfile);
                bool at_begin = false;

                Task t1 = Task.Factory.StartNew(() =>
                {
                    while (sr.Peek() >= 0)
                    {
                        // A ReadMaxFileSize of 0 means no limit, and a stream that can't tell its
                        // position, such as a .ass.gz one, is read whole. The check uses the base
                        // stream position, which runs ahead of the chars returned because
                        // StreamReader buffers.
                        if (read_max_filesize != 0 && sr.BaseStream.CanSeek && sr.BaseStream.Position > read_max_filesize)
                        {
                            logger.Info("get_all_from_stream |{0}|, file read bytes reach max size {1}.",assetfile, read_max_filesize);
                            break;
                        }
                        // When more than 10,000 chunks are waiting, the reader spins, re-checking
                        // Peek and the size cap, until t2 drains the stack.
                        if (bag.Count > 10000)
                        {
                            continue;
                        }
                        // Chunks are 64 * 256 = 16,384 chars. The first pass reads two chunks and
                        // scans them as one 32,768-char string. Each later pass prepends the last
                        // 256 chars of the previous chunk, taken with Substring(16,128), giving
                        // 16,640 chars. A path that starts in those 256 chars and crosses the
                        // boundary is therefore matched whole.
                        var prcoser_count= 256;
                        if (prefix == null) {
                            prefix = new char[64 * prcoser_count];
                            sr.Read(prefix, 0, prefix.Length);
                            s_prefix = new string(prefix);
                            at_begin = true;
                        }
                        else {
                            at_begin = false;
                        }
                        char[] buffer = new char[64*prcoser_count];
                        // At the end of the stream Read may fill only part of the buffer. The
                        // unfilled slots stay '\0' and become part of the string, but '\0' is
                        // outside every path character class, so no match runs across them.
                        sr.Read(buffer, 0, buffer.Length);
                        string now = new string(buffer);
                        string total;
                        if (at_begin) {
                            total = s_prefix + now;

                        }
                        else {
                            // Text in the overlap is scanned twice, so a path there can be found
                            // twice; the Distinct after both tasks removes the repeat.
                            total = s_prefix.Substring((64 - 1) * prcoser_count) + now;
                        }


                        s_prefix = now;


                        bag.Push(total);
                    }
                    logger.Info("get_all_from_stream |{0}|, file read completed.",assetfile);
                    sr_end = true;
                });
                    Task t2 = Task.Factory.StartNew(() =>
                    {
                        for (;;)
                        {
                        
                            // Up to 1,000 chunks are popped at a time, and unused slots stay null
                            // and are filtered out below. An empty pop loops again until sr_end is
                            // set.
                            string[] inputitems= new string[1000];
                            if (bag.TryPopRange(inputitems, 0, inputitems.Length) == 0)
                            {
                                if (sr_end) break;
                                continue;
                                
                            }

                            List<string> input_list = new List<string>(inputitems);

                            // Chunks are matched in parallel, and local_is_daxunhuan only ever
                            // changes from false to true here.
                            ParallelQuery<List<string>> rgx_n = input_list.AsParallel<string>().Where(x => x != null).Select(input => {
                            
                            
                                var a = new List<string>();
                                if (!local_is_daxunhuan) {
                                    if (test_daxunhuan.IsMatch(input)) {
                                        local_is_daxunhuan = true;
                                    }
                                }

                                // Chunks without any dotted known extension skip the costly full
                                // pattern.
                                if (!test.IsMatch(input))
                                {
                                    return a;
                                }
                                MatchCollection matches = env_rgx.Matches(input);
                                foreach (Match match in matches)
                                {
                                    var result = match.Groups["data"].Value;
                                    if (result.Length > 1024) continue;
                                    // This setAttr test is case-sensitive; a case-insensitive one
                                    // follows in the project-relative branch.
                                    if (result.StartsWith("setAttr")) continue;
                                    if (valid.IsMatch(result)) continue;
                                    logger.Info("get_all_from_stream valid <{0}>", result);
                                    result = expand_env(result);
                                    // Unlike get_all_from_string, folder-relative paths go through
                                    // GetExactPathName here, and project-relative ones are kept
                                    // without an existence check. The File.Exists filter after
                                    // both tasks removes missing files from the returned list, but
                                    // textures_ still receives them.
                                    if (result.StartsWith("..\\") || result.StartsWith(".\\"))
                                    {
                                        string fullp = assetfolder + @"\" + result;
                                        logger.Info("get_all_from_stream relative <{0}>", fullp);
                                        a.Add(GetExactPathName(fullp));
                                    }
                                    else if (result[1] != ':' && result[0] != '/' && result[0] != '\\')
                                    {
                                        if (match.Index == 0) //如果在行首
                                        {
                                            continue;
                                        }
                                        // This list includes .ma, which the matching check in
                                        // get_all_from_string leaves out.
                                        if (assetfile.EndsWith(".mb") || assetfile.EndsWith(".ma") || assetfile.EndsWith(".ass") || assetfile.EndsWith(".ass.gz") || assetfile.EndsWith(".rs"))
                                        {
                                            if (invalid_rgx.IsMatch(result))
                                            {
                                                continue;  //此段为正则判定，允许几个特殊字符，此为全部排除
                                            }
                                            if (result.Count(f => f == '/' || f == '\\') <= 0)
                                            {
                                                continue; //没有无正反斜线，不是目录
                                            }
                                        }


                                        if (!result.ToLower().StartsWith("setattr"))
                                        {
                                            string fullp = proj + @"\" + result;
                                            logger.Info("get_all_from_stream relative <{0}>", fullp);
                                            a.Add(GetExactPathName(fullp));
                                        }
                                    }
                                    else
                                    {
                                        logger.Info("get_all_from_stream absolute <{0}>", result);

                                        a.Add(GetExactPathName(result));
                                        // textures_ is a plain list written here from parallel
                                        // workers, so each add takes its lock.
                                        lock (textures_) textures_.Add(result);

                                    }
                                }

                                return a;
                            });
                            // Aggregate runs the parallel query and chains the per-chunk lists.
                            // mytexfiles2 is enumerated twice below, but only over those finished
                            // lists.
                            IEnumerable<string> my2 = new List<string>();
                            IEnumerable<string> mytexfiles2 = rgx_n.Aggregate(my2, (a, b) => a.Concat(b));
                            myseq.AddRange(mytexfiles2);

                            // Each path ending in a common image extension gets a second entry
                            // with that ending replaced by tx, whether or not that file exists, so
                            // C:\tex\wood.tiff also yields C:\tex\wood.tx. The pattern has no dot,
                            // so only the trailing extension letters change.
                            foreach (string x in mytexfiles2)
                            {
                                Regex rgx_eiv = new Regex(@"(?i)(bmp|jpg|jpeg|tif(f)?|exr|psd|tga|png|hdr)$");
                                if (rgx_eiv.IsMatch(x))
                                {
                                    Regex rgx_tx = new Regex(@"(?i)(bmp|jpg|jpeg|tif(f)?|exr|psd|tga|png|hdr)$");
                                    string fake_tx = rgx_tx.Replace(x, "tx");
                                    myseq.Add(fake_tx);
                                }
                            }


                        }


                    });

                // t2 can leave its loop only after t1 has set sr_end as its last step, so waiting
                // on t2 first still means both are done.
                if (t2 != null) t2.Wait();
                t1.Wait();



                    is_daxunhuan = local_is_daxunhuan;
                    sr.Close();
                    // textures_ receives every candidate, including missing files and the invented
                    // .tx names. Absolute ones were already added by the workers, so textures_ can
                    // hold repeats.
                    textures_.AddRange(myseq);
                    // The returned list keeps distinct paths that exist, with forward slashes
                    // turned into backslashes.
                    List<string> myseq_clean_kk = myseq.AsEnumerable().Distinct().Select(x => {
                        logger.Info("get_all_from_stream return <{0}>", x);
                        return x.Replace("/", "\\");
                    }).Where(x => File.Exists(x)).ToList();

                    // A file name holding a four-digit run that starts with 0 or 1, such as
                    // wood.1001.tx, is passed to get_digit_extend_assets and the results are
                    // appended without a further Distinct. A name that GetFileName throws on
                    // counts as no match.
                    string digit_partten = @"[01]\d{3}";
                    Regex digit_pat = new Regex(digit_partten);
                    IEnumerable<string> withdigits = myseq_clean_kk.AsEnumerable().Where(x => {
                        try {
                            string fn = GetFileName(x);
                            return digit_pat.IsMatch(fn);
                        }
                        catch (Exception) {
                            return false;
                        }
                    });
                    IEnumerable<string> myseq2 = new List<string>();
                    IEnumerable<string> myseq2f = withdigits.AsEnumerable().Aggregate(myseq2, (a, x) => a.Concat(get_digit_extend_assets(x)));
                    myseq_clean_kk.AddRange(myseq2f);

                return myseq_clean_kk;
            }

            /// <summary>
            /// Opens the file with FileShare.ReadWrite so it can be read while another process
            /// holds it open for writing, then scans it with get_all_from_stream. Only
            /// UnauthorizedAccessException is caught, giving an empty list; other open errors
            /// propagate.
            /// </summary>
            public  List<string> get_all_from_xgen(string xgen) {
                logger.Info("get_all_from_xgen |{0}|",xgen);

                StreamReader sr;
                var txtEncoding = GetSystemEncoding();
                try {
                    sr = new StreamReader( new FileStream(xgen, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), txtEncoding);
                }
                catch (System.UnauthorizedAccessException) {
                    Console.WriteLine("get_all_from_xgen open file failed: {0} ", xgen);
                    logger.Info("get_all_from_xgen open file failed: {0} ", xgen);

                    return new List<string>();
                }
                bool is_daxunhuan= false;
            
                List<string> my_files = get_all_from_stream(sr , xgen, ref is_daxunhuan);
                // The file is recorded in Globals.DaxunhuanMaya when any chunk matched the marker
                // pattern, and ContainsKey keeps it from being added twice.
                if (is_daxunhuan && (!Globals.DaxunhuanMaya.ContainsKey(xgen))) {
                    Globals.DaxunhuanMaya.Add(xgen, 1);
                }
                return my_files; 
            }

            /// <summary>
            /// Scans each listed file not yet recorded through get_all_from_xgen and adds every
            /// .abc and .xgen file in that file's folder. It then recurses into the .ma, .mb, .json
            /// and xml files found that exist and were not yet scanned. The result is all of this
            /// plus scenefile, with possible repeats across levels.
            /// </summary>
            public  List<string> get_assets_from_reference_hard_recursive(List<string> reference_files)
            {
                logger.Info("get_assets_from_reference_hard_recursive");
                List<string> my = new List<string>();

                IEnumerable<string> myseq = new List<string>();

            //一次性多次xgen文件处理 


            IEnumerable<string> m2 = reference_files.AsParallel().Where(x=>!Globals.CheckReferenceMayaContainsKey(x)).Aggregate(myseq, (a, xgen) => {
               
                // Each file gets its own fresh list, so Aggregate only chains the lists. A glob
                // failure is logged and keeps the paths already found for that file.
                List<string> my_files = get_all_from_xgen(xgen);
                DirectoryInfo xgendir = new DirectoryInfo(GetDirectoryName(xgen));
                try {
                    List<FileInfo> my_abc =xgendir.GlobFiles("*.abc").ToList();
                    my_files.AddRange(my_abc.Select(x=>x.FullName));
                    List<FileInfo> my_xgen = xgendir.GlobFiles("*.xgen").ToList();
                    my_files.AddRange(my_xgen.Select(x=>x.FullName));

                }
                catch (System.Exception e) {
                    logger.Info("get_assets_from_reference_hard_recursive  failed: {} {}", xgen, e.ToString());
                }
                logger.Info("get_assets_from_reference_hard_recursive |{0}|",xgen);
                return a.Concat(my_files);
            }).Distinct();

            my.AddRange(m2);

                // Every call, nested ones included, adds scenefile to its own list before
                // returning it.
                if (!my.Contains(scenefile))
                {
                    my.Add(scenefile);
                }

                // The next level takes paths ending in .ma, .mb or .json, or simply ending in xml
                // with no dot required, that exist and have not been scanned, made distinct after
                // GetExactPathName. Recursion stops when this list is empty.
                List<string> mm = m2.Where(x=>x.EndsWith(".ma") || x.EndsWith(".json") || x.EndsWith(".mb") || x.EndsWith("xml")).Where(x => fileExists(x)).Select(x => GetExactPathName(x)).Where(x=> !Globals.CheckReferenceMayaContainsKey(x)).Distinct().ToList();

                if (mm.Count > 0) {
                    var opt = get_assets_from_reference_hard_recursive(mm);
                    my.AddRange(opt);
                }

            logger.Info("get_assets_from_reference_hard_recursive done");
                return my;
            }

        }
} 
