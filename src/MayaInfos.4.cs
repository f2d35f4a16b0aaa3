/*
 * Collects the files a Maya scene depends on and appends them to shared lists on the class instead
 * of returning them. get_assets_from_reference_hard takes the .ma/.mb entries already in
 * textures_, adds the scene file and passes them to a recursive helper. The two XGen methods read
 * each .xgen file to gather texture strings, data path folders and bake folders. They then glob
 * the disk for .abc files beside each .xgen file, every file under the data paths, .xpd files
 * under the bake folders and every file under the roots of ${FRAME}.ass.gz archives. Both XGen
 * methods write PROJECT and DESC into the shared LocalEnvs while they expand paths, and they clear
 * it after each file.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;
using System.Text.RegularExpressions;

using GlobExpressions;

namespace get_maya_infos
{
    partial class MayaInfos
    {
        /// <summary>
        /// Returns ret, which is never filled, so the method always returns an empty list; the
        /// scene files found are appended to textures_ instead.
        /// </summary>
        public List<string> get_assets_from_reference_hard()
        {
            logger.Info("get_assets_from_reference_hard");

            List<string> ret = new List<string>();

            // Matches any ${...} token, so a path such as ${PROJECT}/scenes/a.ma, whose variable
            // was never expanded, is dropped before File.Exists is asked about it.
            var dollar_rgx = new Regex(@"\$\{(?<data>.*?)\}");

            // Distinct runs after GetExactPathName, so two entries that map to the same exact path
            // are kept only once.
            List<string> files = textures_.AsEnumerable().Where(x => x.EndsWith(@".ma") || x.EndsWith(@".mb")).Where(x => !dollar_rgx.IsMatch(x)).Where(x => File.Exists(x)).Select(x => GetExactPathName(x)).Distinct().ToList();
            // The comparison uses the exact path name, so the open scene is added only when none
            // of the referenced files already maps to it; the recursion then always starts from
            // the scene itself.
            if(!files.Contains(GetExactPathName(scenefile)))
            {
                files.Add(scenefile);
            }

            List<string> resulting_scene_files = get_assets_from_reference_hard_recursive(files);
            // The helper's results go into textures_, the same list that get_assets_from_xgens
            // later filters for .xgen entries.
            textures_.AddRange(resulting_scene_files);

            logger.Info("get_assets_from_reference_hard done");

            return ret;
        }

        /// <summary>
        /// Reads its .xgen files from clean_textures_ rather than textures_ and parses them section
        /// by section; like the other methods here it returns an empty list and reports through the
        /// shared fields.
        /// </summary>
        public List<string> get_assets_from_xgens2()
        {

            logger.Info("get_assets_from_xgens");
            List<string> ret= new List<string>();
            
            List<string> xgen_texfiles = new List<string>();
            List<string> bake_dirs = new List<string>();
            // Serves as the seed of every Aggregate below; Concat only builds new sequences and
            // never changes the seed, so one empty list can be shared.
            IEnumerable<string> MASTER_SEED = new List<string>();

            // A header begins at column 0 with a word character, while an attribute line begins
            // with whitespace, so one line can never match both section_rgx and attr_rgx.
            Regex section_rgx = new Regex(@"^\w+");
            Regex attr_rgx = new Regex(@"^\s+");
            Regex sharp_rgx = new Regex(@"^#");
            Regex space_split_rgx = new Regex(@"\s+");
            // For the line "    xgDataPath ${PROJECT}xgen" this yields attr "xgDataPath" and value
            // "${PROJECT}xgen"; an attribute with no value gives an empty value group.
            Regex extract_attr_rgx = new Regex(@"^\s+(?<attr>\w+)(\s+(?<value>.*))?$");

            List<string> xgen_files = clean_textures_.AsEnumerable().Where(x => x.EndsWith("xgen")).Where(x => File.Exists(x)).Select(x => GetExactPathName(x)).Distinct().ToList();

            // Globs *.abc only in the folder that holds each .xgen file, without going into
            // subfolders; a failure on one file is logged, and the sequence built so far is passed
            // on unchanged.
            IEnumerable<string> ma_xgen_folders=xgen_files.AsEnumerable().Aggregate(MASTER_SEED, (a, x) =>
            {
                logger.Info("get_assets_from_xgen |{0}|", x);
                try { 
                    var xgen_ext_abc = new DirectoryInfo(GetDirectoryName(x)).GlobFiles(@"*.abc").ToList();
                    return a.Concat(xgen_ext_abc.Select(f=>f.FullName).ToList());
                    }
                    catch (Exception e)
                    {
                    logger.Info("get_assets_from_xgens |{0}|, exception {}", x, e.ToString());
                    return a;
                }
            }).Distinct();

            // Aggregate runs at once, so the file reads, bake_dirs and xgen_texfiles are all
            // filled here, before the later queries use them; the folders it returns are then
            // given a trailing "/" so that "a/b" and "a/b/" fall together in Distinct.
            List<string> xgen_datapath = xgen_files.AsEnumerable()
                .Select(x=>{
                    logger.Info("get_assets_from_xgens xgen_datapath |{}|", x);
                    return x; 
                })
                .Select(x => GetExactPathName(x))
                .Distinct()
                .Where(x => File.Exists(x))
                .Aggregate(MASTER_SEED, (a, x) =>
                {
                    Console.WriteLine("xgen file {0}", x);
                    logger.Info("get_assets_from_xgens xgen file|{}|", x);


                    StreamReader sr = new StreamReader(x);
                    string rline;

                    // Each dictionary holds the attributes of the current Palette, Description or
                    // other block, and it is cleared when a new header of its kind starts, so
                    // endAttrs only sees values from its own block.
                    Dictionary<string, string> sdef = new Dictionary<string, string>();
                    Dictionary<string, string> pdef = new Dictionary<string, string>();
                    Dictionary<string, string> ddef = new Dictionary<string, string>();
                    
                    string section = "";

                    List<string> datapathstring= new List<string>();

                    while (sr.Peek() >= 0)
                    {
                        // Only the end of the line is trimmed, because attr_rgx and
                        // extract_attr_rgx depend on the leading whitespace to recognise attribute
                        // lines.
                        rline = sr.ReadLine().TrimEnd(' ', '*', '.', '\0', '\r', '\n', '\t');
                    
                        if(!sharp_rgx.IsMatch(rline))
                        {
                            if(section_rgx.IsMatch(rline))
                            {
                                string[] aa = space_split_rgx.Split(rline);
                                if (aa.Length == 0) continue;
                                section = aa[0];
                                // break leaves the read loop, so nothing after a Patches header is
                                // parsed or passed to get_all_from_string.
                                if (section == "Patches") break;
                                if (section == "Palette")
                                {
                                    pdef.Clear();
                                }
                                else if (section == "Description")
                                {
                                    ddef.Clear();
                                }
                                else
                                {
                                    sdef.Clear();
                                }
                            }

                            if (attr_rgx.IsMatch(rline))
                            {
                                MatchCollection mc = extract_attr_rgx.Matches(rline);
                                // A line indented but not starting with a word, such as "   -x",
                                // matches attr_rgx but not extract_attr_rgx and is skipped without
                                // reaching get_all_from_string.
                                if (mc.Count == 0) continue;
                                string attr = mc[0].Groups["attr"].Value;
                                string value = mc[0].Groups["value"].Value;
                                if (section == "Palette")
                                {
                                    pdef[attr] = value;
                                }
                                else if (section == "Description")
                                {
                                    ddef[attr] = value;
                                }
                                else
                                {
                                    sdef[attr] = value;
                                }

                                // endAttrs closes a block, so the values gathered for that block
                                // are acted on at this point.
                                if (attr == "endAttrs")
                                {
                                    if ( section == "Palette" )
                                    {
                                        // Every palette block must define xgProjectPath,
                                        // xgDataPath and name before endAttrs, because the
                                        // dictionary indexer throws KeyNotFoundException when a
                                        // key is missing.
                                        string xgen_proj = pdef["xgProjectPath"];
                                        string data = pdef["xgDataPath"];
                                        string desc = pdef["name"];

                                        string expanded_proj = expand_env(xgen_proj);
                                        // LocalEnvs is cleared before PROJECT is set, so values
                                        // left from an earlier block are not there during this
                                        // expansion.
                                        LocalEnvs.Clear();
                                        LocalEnvs["PROJECT"] = expanded_proj;
                                        string expanded_data = expand_env(data);
                                        // Splitting "a;;b;" keeps "a" and "b" because empty pieces
                                        // are removed.
                                        datapathstring.AddRange(expanded_data.Split(';').Where(lx => lx != ""));
                                    
                                        Console.WriteLine("Palette {1} Data path {0}, scan xgen project {2} ", expanded_data, desc, expanded_proj);
                                        logger.Info("Palette {1} Data path {0}, scan xgen project {2} ", expanded_data, desc, expanded_proj);
                                    
                                        // When the XGen project differs from the Maya project
                                        // proj, the same data path is expanded a second time
                                        // against proj plus "/". Both candidate folders are
                                        // listed, and the Directory.Exists filter later drops the
                                        // one that is not on disk.
                                        if(GetExactPathName(proj)!=GetExactPathName(expanded_proj) && expanded_data!=expanded_proj) {
                                        
                                            LocalEnvs.Clear();
                                            LocalEnvs["PROJECT"] = proj+@"/";
                                            expanded_data = expand_env(data);
                                            datapathstring.AddRange(expanded_data.Split(';').Where(lx => lx != ""));

                                            Console.WriteLine("Palette {1} Data path {0}, scan maya project {2}", expanded_data, desc, proj);
                                            logger.Info("Palette {1} Data path {0}, scan maya project {2} ", expanded_data, desc, expanded_proj);
                                        }




                                    }
                                    // Description blocks set DESC as well as PROJECT before
                                    // expanding the data path.
                                    if (section == "Description")
                                    {
                                        string xgen_proj = ddef["xgProjectPath"];
                                        string data = ddef["xgDataPath"];
                                        string desc = ddef["name"];

                                        string expanded_proj = expand_env(xgen_proj);
                                        LocalEnvs.Clear();
                                        LocalEnvs["PROJECT"] = expanded_proj;
                                        LocalEnvs["DESC"] = desc;
                                        string expanded_data = expand_env(data);

                                        Console.WriteLine("Description {1} Data path {0}, scan xgen project {2}", expanded_data, desc, expanded_proj);
                                        logger.Info("Description {1} Data path {0}, scan xgen project {2}", expanded_data, desc, expanded_proj);

                                        // A data path that expands to proj or to the XGen project
                                        // itself is not listed, which keeps a whole project root
                                        // out of the recursive glob below.
                                        if (expanded_data != proj && expanded_data != expanded_proj)
                                        {
                                            datapathstring.AddRange(expanded_data.Split(';').Where(lx => lx != ""));
                                        }
                                        if(GetExactPathName(proj)!=GetExactPathName(expanded_proj) && expanded_data!=expanded_proj) {
                                        
                                            // LocalEnvs is not cleared here, so DESC stays set for
                                            // this second expansion.
                                            LocalEnvs["PROJECT"] = proj+@"/";
                                            expanded_data = expand_env(data);
                                            datapathstring.AddRange(expanded_data.Split(';').Where(lx => lx != ""));

                                            Console.WriteLine("Description {1} Data path {0}, scan maya project {2}", expanded_data, desc, proj);
                                            logger.Info("Description {1} Data path {0}, scan maya project {2}", expanded_data, desc, expanded_proj);

                                        }
                                    
                                    }

                                    // This is reached on every endAttrs in any section, but only
                                    // blocks other than Palette and Description fill sdef; the
                                    // continue also keeps the endAttrs line away from
                                    // get_all_from_string.
                                    if (!sdef.ContainsKey("bakeDir")) continue;
                                    string bake = sdef["bakeDir"];
                                    logger.Info("get_assets_from_xgen |{0}| bakeDir {1}", x, bake);

                                    // The ${DESC} check is made on the raw value, before
                                    // expand_env is called.
                                    if (bake.StartsWith(@"${DESC}")) continue;

                                    bake_dirs.Add(expand_env(bake));
                                    continue;
                                }
                            }

                            // Every line that is not a comment and was not skipped by continue or
                            // break reaches this point, including header and attribute lines.
                            List<string> io_list = get_all_from_string(rline, x);
                            xgen_texfiles.AddRange(io_list);
                        }
                    }

                    sr.Close();
                    // This runs after the reader is closed and adds whatever get_all_from_string
                    // did not already pull from the lines.
                    List<string> all_from_xgen = get_all_from_xgen(x);
                    xgen_texfiles.AddRange(all_from_xgen);

                    // This stops PROJECT and DESC from the last block of this file from staying in
                    // LocalEnvs for the next file.
                    LocalEnvs.Clear();

                    return a.Concat(datapathstring);
                })
                .Select(x => GetExactPathName(x))
                .Select(x => !x.EndsWith("/") ? x + "/" : x)
                .Distinct()
                .ToList();





            // Globs every file, recursively, under each data path folder that exists.
            IEnumerable<string> ma_xgen_folders3 = xgen_datapath
             .Where(x => Directory.Exists(x))
             .Select(x=>GetExactPathName(x))
             .Aggregate(MASTER_SEED, (a, folder) => 
             {
                logger.Info("get_assets_from_xgen |{0}|", folder);
                try
                {
                    List<FileInfo> abc_files = new DirectoryInfo(folder).GlobFiles("**/*").ToList();
                    return a.Concat(abc_files.Select(f => f.FullName).ToList());
                }
                catch (Exception e)
                {
                    logger.Info("get_assets_from_xgen |{}|, exception {}", folder, e.ToString());
                    return a;
                }
             }
             ).Distinct();

            // Only .xpd files are collected from the bake folders, and the search goes through all
            // their subfolders.
            IEnumerable<string> ma_xgen_folders4 = bake_dirs
             .Where(x => Directory.Exists(x))
             .Aggregate(MASTER_SEED, (a, folder) => 
             {
                 logger.Info("get_assets_from_xgen baked |{0}|", folder);
                 try
                 {
                     List<FileInfo> abc_files = new DirectoryInfo(folder).GlobFiles(@"**/*.xpd").ToList();
                     return a.Concat(abc_files.Select(f => f.FullName).ToList());
                 }
                 catch (Exception e)
                 {
                     logger.Info("get_assets_from_xgen baked |{0}|, exception {}", folder, e.ToString());
                     return a;
                 }
             }
             ).Distinct();


            // The dots are not escaped, so any single character may stand where the two dots are
            // written.
            Regex frame_rgx = new Regex(@"\$\{FRAME\}.ass.gz");

            // The matching texture strings still hold ${FRAME}, so it is the folder holding the
            // archives that must exist.
            var additional_folder = xgen_texfiles
                .Where(x=>frame_rgx.IsMatch(x))
                // The name still holds ${FRAME}, so it is the archives' folder that must exist.
                .Where(x => Directory.Exists(Path.GetDirectoryName(x)))
                .Select(x =>GetExactPathName(x))
                .Aggregate(MASTER_SEED, (a, x) =>
                {
                    string folder_name = Path.GetDirectoryName(x);
                    logger.Info("get_assets_from_xgen_archives |{0}|", x);

                    // The root is three levels above the archive folder; for /p/a/b/c/d it is
                    // /p/a. With fewer than three parents it is null and nothing is added.
                    DirectoryInfo archive_root = new DirectoryInfo(folder_name).Parent?.Parent?.Parent;
                    if (archive_root != null)
                    {
                        var op = archive_root.GlobFiles(@"**/*").ToList();
                        return a.Concat(op.Select(f => f.FullName).ToList());
                    }
                    return a;
                }
                ).ToList();


            // The earlier sequences are lazy Distinct queries, so their duplicates are removed
            // only as they are copied in here.
            clean_textures_.AddRange(ma_xgen_folders);
            clean_textures_.AddRange(ma_xgen_folders3);
            clean_textures_.AddRange(ma_xgen_folders4);
            clean_textures_.AddRange(additional_folder);

            clean_textures_.AddRange(xgen_texfiles);

            // textures_ receives only the strings taken from the .xgen files, not the globbed
            // folder contents.
            textures_.AddRange(xgen_texfiles);

            // These are the normalised data path folders, each ending in "/".
            xgen_datapath_.AddRange(xgen_datapath);

            textures_by_type_.Add("xgmPalette", xgen_files);

            logger.Info("get_assets_from_xgens done");


            return ret;
        }

        /// <summary>
        /// Reads its .xgen files from textures_ and looks for the attributes it needs with patterns
        /// that match anywhere in a line, with no parsing of blocks.
        /// </summary>
        public List<string> get_assets_from_xgens()
        {
            logger.Info("get_assets_from_xgens");
            List<string> ret = new List<string>();

            List<string> xgen_texfiles = new List<string>();
            List<string> bake_dirs = new List<string>();
            IEnumerable<string> MASTER_SEED = new List<string>();

            // The test only asks that the name ends with "xgen", so a name like "foo.myxgen"
            // passes too.
            List<string> xgen_files = textures_.AsEnumerable().Where(x => x.EndsWith("xgen")).Where(x => File.Exists(x)).Select(x => GetExactPathName(x)).Distinct().ToList();

            // Does the same .abc search beside each .xgen file as in get_assets_from_xgens2.
            IEnumerable<string> ma_xgen_folders = xgen_files.AsEnumerable().Aggregate(MASTER_SEED, (a, x) =>
            {
                logger.Info("get_assets_from_xgen |{0}|", x);
                try
                {
                    var xgen_ext_abc = new DirectoryInfo(GetDirectoryName(x)).GlobFiles(@"*.abc").ToList();
                    return a.Concat(xgen_ext_abc.Select(f => f.FullName).ToList());
                }
                catch (Exception e)
                {
                    logger.Info("get_assets_from_xgens |{0}|, exception {}", x, e.ToString());
                    return a;
                }
            }).Distinct();

            List<string> xgen_datapath = xgen_files.AsEnumerable()
                .Select(x => GetExactPathName(x))
                .Distinct()
                .Where(x => File.Exists(x))
                .Aggregate(MASTER_SEED, (a, x) =>
                {
                    StreamReader sr = new StreamReader(x);
                    string rd;

                    string data_path = "";
                    string proj_path = "";

                    // These patterns have no anchor and ignore case, so a line that mentions
                    // xgDataPath anywhere, for example inside a longer value, also matches.
                    Regex data_rgx = new Regex("xgDataPath\\s+(?<data>.*)", RegexOptions.IgnoreCase);
                    Regex proj_rgx = new Regex("xgProjectPath\\s+(?<proj>.*)", RegexOptions.IgnoreCase);
                    Regex bake_rgx = new Regex("bakeDir\\s+(?<bake>.*)", RegexOptions.IgnoreCase);

                    bool ll_Palette = false;
                    bool ll_Description = false;

                    string resolved_data = "";

                    while (sr.Peek() >= 0)
                    {
                        // Both ends are trimmed, so an indented "Palette" header still equals the
                        // literal.
                        rd = sr.ReadLine().Trim(' ', '*', '.', '\0', '\r', '\n', '\t');
                        if (rd.Equals("Palette"))
                        {
                            logger.Info("get_assets_from_xgen |{0}|  Palette found", x);
                            ll_Palette = true;
                            data_path = "";
                            proj_path = "";
                        }

                        // A Description clears the Palette flag and both paths, so a data path is
                        // only resolved from values that come after the header.
                        if (rd.Equals("Description"))
                        {
                            logger.Info("get_assets_from_xgen |{0}|  Description found", x);
                            ll_Description = true;
                            ll_Palette = false;
                            data_path = "";
                            proj_path = "";
                        }

                        MatchCollection mc = data_rgx.Matches(rd);
                        if (mc.Count > 0)
                        {
                            data_path = mc[0].Groups["data"].Value;
                            logger.Info("get_assets_from_xgen |{0}| datapath {1}", x, data_path);
                        }

                        mc = proj_rgx.Matches(rd);
                        if (mc.Count > 0)
                        {
                            proj_path = expand_env(mc[0].Groups["proj"].Value);
                            logger.Info("get_assets_from_xgen |{0}| projectpath {1}", x, proj_path);
                            LocalEnvs["PROJECT"] = proj_path;
                        }

                        mc = bake_rgx.Matches(rd);
                        if (mc.Count > 0)
                        {
                            // Here the bake path is expanded before the ${DESC} test, so the test
                            // only drops values that still begin with ${DESC} after expansion.
                            string bake = expand_env(mc[0].Groups["bake"].Value);
                            if (!bake.StartsWith(@"${DESC}"))
                            {
                                bake_dirs.Add(bake);
                            }
                            logger.Info("get_assets_from_xgen |{0}| bakeDir {1}", x, bake);
                        }

                        // resolved_data is rewritten on each line once both paths are known, so
                        // only the last pair in the file counts. For example "${PROJECT}xgen" with
                        // project "/show/p/" gives "/show/p/xgen".
                        if ((ll_Palette || ll_Description) && !data_path.Equals("") && !proj_path.Equals(""))
                        {
                            resolved_data = Regex.Replace(data_path, @"\$\{PROJECT\}", proj_path);
                        }

                        List<string> translated = get_all_from_string(rd, x);
                        xgen_texfiles.AddRange(translated);
                    }
                    sr.Close();

                    List<string> all_from_xgen = get_all_from_xgen(x);
                    xgen_texfiles.AddRange(all_from_xgen);
                    // .abc entries found by get_all_from_xgen are also stored in xgen_abcs.
                    xgen_abcs.AddRange(all_from_xgen.Where(x1 => x1.EndsWith(@".abc")));

                    // Empty pieces are kept after the split, unlike in get_assets_from_xgens2;
                    // they are then dropped by the Directory.Exists filter.
                    string[] data_dirs = expand_env(resolved_data).Split(';');
                    LocalEnvs.Clear();

                    // Unlike get_assets_from_xgens2, the folders are not normalised and get no
                    // trailing "/", so Distinct compares the raw strings.
                    return a.Concat(data_dirs);
                })
                .Distinct()
                .ToList();

            // Globs every file under each existing data path folder; a failure on one folder is
            // logged and skipped.
            IEnumerable<string> ma_xgen_folders3 = xgen_datapath
             .Where(x => Directory.Exists(x))
             .Aggregate(MASTER_SEED, (a, folder) =>
             {
                 logger.Info("get_assets_from_xgen |{0}|", folder);
                 try
                 {
                     List<FileInfo> abc_files = new DirectoryInfo(folder).GlobFiles("**/*").ToList();
                     return a.Concat(abc_files.Select(f => f.FullName).ToList());
                 }
                 catch (Exception e)
                 {
                     logger.Info("get_assets_from_xgen |{0}|, exception {}", folder, e.ToString());
                     return a;
                 }
             }
             ).Distinct();

            // Collects .xpd files, recursively, from bake folders that exist; bake_dirs was filled
            // while the Aggregate above ran.
            IEnumerable<string> ma_xgen_folders4 = bake_dirs
             .Where(x => Directory.Exists(x))
             .Aggregate(MASTER_SEED, (a, folder) =>
             {
                 logger.Info("get_assets_from_xgen baked |{0}|", folder);
                 try
                 {
                     List<FileInfo> abc_files = new DirectoryInfo(folder).GlobFiles(@"**/*.xpd").ToList();
                     return a.Concat(abc_files.Select(f => f.FullName).ToList());
                 }
                 catch (Exception e)
                 {
                     logger.Info("get_assets_from_xgen baked |{0}|, exception {}", folder, e.ToString());
                     return a;
                 }
             }
             ).Distinct();

            Regex frame_rgx = new Regex(@"\$\{FRAME\}.ass.gz");

            var additional_folder = xgen_texfiles
                .Where(x => frame_rgx.IsMatch(x))
                // The name still holds ${FRAME}, so it is the archives' folder that must exist.
                .Where(x => Directory.Exists(Path.GetDirectoryName(x)))
                .Select(x => GetExactPathName(x))
                .Aggregate(MASTER_SEED, (a, x) =>
                {
                    string folder_name = Path.GetDirectoryName(x);
                    logger.Info("get_assets_from_xgen_archives |{0}|", x);

                    // The archive root is three levels above the folder of each ${FRAME}.ass.gz
                    // string, and its whole tree is globbed.
                    DirectoryInfo archive_root = new DirectoryInfo(folder_name).Parent?.Parent?.Parent;
                    if (archive_root != null)
                    {
                        var op = archive_root.GlobFiles(@"**/*").ToList();
                        return a.Concat(op.Select(f => f.FullName).ToList());
                    }
                    return a;
                }
                ).ToList();

            // The outputs are the same as in get_assets_from_xgens2: clean_textures_ gets all
            // globbed files and strings, textures_ only the strings, and xgen_datapath_ the folder
            // list.
            clean_textures_.AddRange(ma_xgen_folders);
            clean_textures_.AddRange(ma_xgen_folders3);
            clean_textures_.AddRange(ma_xgen_folders4);
            clean_textures_.AddRange(additional_folder);

            clean_textures_.AddRange(xgen_texfiles);

            textures_.AddRange(xgen_texfiles);

            xgen_datapath_.AddRange(xgen_datapath);

            textures_by_type_.Add("xgmPalette", xgen_files);

            logger.Info("get_assets_from_xgens done");

            return ret;
        }
    }
}
