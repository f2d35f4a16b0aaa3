/*
 * Gathers the file paths a Maya scene depends on. It parses scene-side formats (Arnold .ass, USD,
 * MaterialX and .vrscene, Redshift files, Qualoth caches) and guesses sibling files such as .tx,
 * .rstexbin, .asstoc, .hes/.h5 and sequence frames. Results build up in two shared lists:
 * clean_textures_ holds concrete paths, while textures_ holds raw paths, including ones that still
 * carry tokens like <UDIM>, ####, _MAPID_, ${FRAME} or %04d. Each step reads from these lists, so
 * it only sees what earlier steps added. For example, the tx, asstoc and .m expansions find
 * siblings only of paths already in clean_textures_.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Linq.Expressions;
using System.IO;
using System.Security.Principal;
using System.Security;
using System.Security.Permissions;
using NLog;
using Newtonsoft.Json;
using GlobExpressions;
namespace get_maya_infos
{
    internal partial class MayaInfos
    {
        public List<string> parse_ass_in_process(string ass_file)
        { 
            List<string>textures = new List<string>();
            // A second instance is started with this instance's exe, proj and logfile values, so
            // the .ass file is parsed in a separate Maya process, which is quit before the list is
            // returned.
            MayaInfos MayaA = new MayaInfos();

            MayaA.create_process(exe, proj, logfile);
            MayaA.python_import_arnold();
            MayaA.python_expose_functions();

            textures = MayaA.python_parse_ass(ass_file);
            MayaA.quit_maya();
            return textures;
        }
        public bool getall_tex_from_ass()
        {
            // Matches unresolved tokens: anything in angle brackets such as <UDIM>, runs of #,
            // _MAPID_, ${FRAME} and printf-style %04d. Paths matching this are treated as
            // patterns, not as real files.
            string pat = "<.*?>|\\#+|_MAPID_|\\$\\{FRAME\\}|%\\d+d";
            Regex rgx = new Regex(pat);

            python_import_arnold();
            python_expose_functions();
            logger.Info("getall_tex_from_ass {} ", ass_files_.Count);
            IEnumerable<string> ss = new List<string>();
            // Only .ass files that exist are parsed; the path lists from each are concatenated and
            // de-duplicated.
            var textures = ass_files_.AsParallel().Where(x=> { return fileExists(x);}).ToList().AsParallel().WithDegreeOfParallelism(10).Aggregate(ss, (a,b)=> 
            { return a.Concat(python_parse_ass(b)); }).Distinct().ToList();
            logger.Info("getall_tex_from_ass tex files count {}", textures.ToList().Count);
            // Only token-free paths join clean_textures_, while textures_ below receives every
            // parsed path, with or without tokens.
            List<string> clean_tex = textures.AsParallel().Where(x => !rgx.IsMatch(x)).Distinct().ToList();
            clean_textures_.AddRange(clean_tex);

            logger.Info("getall_tex_from_ass clean textures count {}", clean_textures_.Count);
            textures_.AddRange(textures);
            logger.Info("getall_tex_from_ass finished count {}", textures_.Count);

            return true;

        }
        public bool get_config_ocio_files()
        {
            IEnumerable<string> ss = new List<string>();

            // Starts from config.ocio files already collected. Every file found recursively under
            // the config's folder is added, so the files the config refers to travel with it.
            List<string> clean_tex = clean_textures_.AsParallel().Where(x => x.EndsWith("config.ocio")).Where(x=>File.Exists(x)).ToList().Select(x=>GetExactPathName(x)).Aggregate(ss, (a, b) => 
            { var di = new DirectoryInfo(GetDirectoryName(b));  var files = di.GlobFiles("**/*").ToList();    return a.Concat(files.AsParallel().Select(x=>x.FullName).ToList()); }).Distinct().ToList();

            // The folder contents are added to both lists, so they count as resolved files and
            // also as raw entries.
            textures_.AddRange(clean_tex);
            clean_textures_.AddRange(clean_tex);
            return true;
        }
        public bool getall_tex_from_usd()
        {
            string pat = "<.*?>|\\#+|_MAPID_|\\$\\{FRAME\\}|%\\d+d";
            Regex rgx = new Regex(pat);

            // USD layers are looked for only among clean_textures_, and only paths ending in .usd
            // or .usda are taken.
            List<string> usds = clean_textures_.AsParallel().Where(x => x.EndsWith(".usd") || x.EndsWith(".usda")).Where(x => fileExists(x)).ToList();
            logger.Info("getall_tex_from_usd {}", usds.Count);
            IEnumerable<string> ds = new List<string>();
            var textures = usds.AsParallel().WithDegreeOfParallelism(10).Aggregate(ds, (a, b) => { return a.Concat(get_assets_from_usd(b)); }).Distinct().ToList();


            // Token-free asset paths are normalised by GetExactPathName before joining
            // clean_textures_. Paths with tokens go to textures_ instead, unlike
            // getall_tex_from_ass, which puts every path into textures_.
            List<string> asts = textures.AsParallel().Where(x=>!rgx.IsMatch(x)).Distinct().ToList().Select(x => GetExactPathName(x)).ToList();
            clean_textures_.AddRange(asts);
            logger.Info("getall_tex_from_usd clean textures count {}", clean_textures_.Count);
            List<string> clean_tex = textures.AsParallel().Where(x => rgx.IsMatch(x)).Distinct().ToList() ;
            textures_.AddRange(clean_tex);

            return true;

        }

        public bool getall_tex_from_mtlx()
        {
            string pat = "<.*?>|\\#+|_MAPID_|\\$\\{FRAME\\}|%\\d+d";
            Regex rgx = new Regex(pat);

            // Unlike the USD step, this one reads textures_, and .vrscene files go through the
            // same get_assets_from_ass parser as .mtlx.
            List<string> mtlx = textures_.AsParallel().Where(x => x.EndsWith(".mtlx") || x.EndsWith(".vrscene")).Where(x => fileExists(x)).ToList();
            logger.Info("getall_tex_from_mtlx {}", mtlx.Count);
            IEnumerable<string> ds = new List<string>();
            var textures = mtlx.AsParallel().WithDegreeOfParallelism(10).Aggregate(ds, (a, b) => { return a.Concat(get_assets_from_ass(b)); }).Distinct().ToList();


            List<string> asts = textures.AsParallel().Where(x => !rgx.IsMatch(x)).Distinct().ToList().Select(x => GetExactPathName(x)).ToList();
            clean_textures_.AddRange(asts);
    

            logger.Info("getall_tex_from_mtlx clean textures count {}", clean_textures_.Count);
            List<string> clean_tex = textures.AsParallel().Where(x => rgx.IsMatch(x)).Distinct().ToList();
            textures_.AddRange(clean_tex);

            return true;
        }
        public bool getall_tex_from_rs()
        {
            string pat = "<.*?>|\\#+|_MAPID_|\\$\\{FRAME\\}|%\\d+d";
            Regex rgx = new Regex(pat);

            var rs_files_list = new List<string>();

            foreach (var file in rs_files.Keys)
            {
                // Only the first path listed under each key is used, and only if it exists; keys
                // with empty lists are skipped.
                if (rs_files[file].Count > 0  &&  fileExists(rs_files[file][0]))
                {
                    rs_files_list.Add(rs_files[file][0]);
                }
            }
            logger.Info("getall_tex_from_rs {}", rs_files_list.Count);
            rs_files_list = rs_files_list.Distinct().ToList();
            logger.Info("getall_tex_from_rs Distinct {}", rs_files_list.Count);
            IEnumerable<string> ds = new List<string>();

            // Each file is parsed twice, once with the .ass-style parser and once with
            // get_assets_from_rs. Token-free results from both become clean paths, but only the
            // .ass-style results with tokens are added to textures_.
            var textures = rs_files_list.AsParallel().Aggregate(ds, (a, tex) => { return a.Concat(get_assets_from_ass(tex)); }).ToList();
            var tss = rs_files_list.AsParallel().Aggregate(ds, (a, tex) => { return a.Concat(get_assets_from_rs(tex)); }).ToList();


            List<string> asts = textures.AsParallel().Where(x => !rgx.IsMatch(x)).Distinct().ToList().Select(x => GetExactPathName(x)).ToList();

            List<string> ast2s = tss.AsParallel().Where(x => !rgx.IsMatch(x)).Distinct().ToList().Select(x => GetExactPathName(x)).ToList();

            clean_textures_.AddRange(asts);
            clean_textures_.AddRange(ast2s);
            
            logger.Info("getall_tex_from_rs clean textures count {}", clean_textures_.Count);
            List<string> clean_tex = textures.AsParallel().Where(x => rgx.IsMatch(x)).Distinct().ToList();
            textures_.AddRange(clean_tex);

            return true;
        }

        public bool try_get_arnold_tx()
        {
            logger.Info("try_get_arnold_tx {}", clean_textures_.Count);
            // Matches the trailing image extension, ignoring case. The dot is not part of the
            // match, so "wood.tiff" becomes "wood.tx"; only converted names that exist on disk are
            // kept.
            string pat = "(?i)(bmp|jpg|jpeg|tif(f)?|exr|psd|tga|png|hdr)$";
            string rep = "tx";
            // Parts of a file stem to turn into wildcards: tokens, ${...} variables, runs of
            // digits, whitespace and punctuation, and full-width forms in U+FF00–FFEF.
            string replace_pat = "<.*?>|_MAPID_|\\$\\{.*?\\}|[&\\d\\#\\s\\$\\^\\{,:\\[\\(\\|\\)\\+\\?\\\\\\]}]+|[\\uff00-\\uffef]+";
          
            Regex rgx = new Regex(pat);
            IEnumerable<string> ss = new List<string>();
            List<string> texs = clean_textures_.AsParallel().Where(x => rgx.IsMatch(x)).Distinct().ToList();
            List<string> arnold_tx = texs.AsParallel().Select(x => Regex.Replace(x, pat, rep)).Where(x => fileExists(x)).Distinct().ToList();
            logger.Info("try_get_arnold_tx arnold tx files {}/{}", arnold_tx.Count, textures_.Count);

            long matchColorSpaceToTx = 0;

            // The MatchColorSpaceTX setting turns on a broader glob search; a missing key or a
            // value of 0 leaves it off.
            if (Globals.AppProps.ContainsKey("MatchColorSpaceTX"))
            {
                matchColorSpaceToTx = Convert.ToInt64(Globals.AppProps["MatchColorSpaceTX"]);
            }

            if (matchColorSpaceToTx != 0)
            {
                List<string> arnold_cs_tx = texs.AsParallel().Aggregate(ss, (a, b) => {
                    var rcs = new FileInfo(b);
                    var rstrep = Regex.Replace(Path.GetFileNameWithoutExtension(b), replace_pat, "*");
                    var glob = string.Format("**/{0}*{1}", rstrep, rep);
                    logger.Info("try_get_arnold_tx cs tx {} {}", b, glob);
                    var tx = rcs.Directory.GlobFiles(glob).ToList();
                    return a.Concat(tx.AsParallel().Select(x => x.FullName).ToList());
                }).Distinct().ToList();
                clean_textures_.AddRange(arnold_cs_tx);

                logger.Info("try_get_arnold_tx arnold cs tx files {}/{}", arnold_cs_tx.Count, textures_.Count);

            }

            // .rstexbin siblings are looked for only when "redshift" is among renders_, using the
            // same extension swap as for .tx.
            if(renders_.Contains("redshift") )
            {
                List<string> rs_tx = texs.AsParallel().Select(x => Regex.Replace(x, pat, "rstexbin")).Where(x => fileExists(x)).Distinct().ToList();
                logger.Info("try_get_arnold_tx redshift rstexbin files {}/{}", rs_tx.Count, textures_.Count);
                clean_textures_.AddRange(rs_tx);
            }
            
            clean_textures_.AddRange(arnold_tx);
         

            return true;

        }
        public bool try_get_asstoc()
        {
            // For "a.ass.gz", the regex first tries "ass", fails at $, then matches "ass.gz",
            // giving "a.asstoc". The EndsWith filter is case-sensitive, although the regex is not.
            string pat = "(?i)(ass|ass.gz)$";
            string rep = "asstoc";
            List<string> asstoc = clean_textures_.AsParallel().Where(x => x.EndsWith(".ass") || x.EndsWith(".ass.gz")).Select(x => Regex.Replace(x, pat, rep)).Where(x => fileExists(x)).Distinct().ToList();
            clean_textures_.AddRange(asstoc);
            return true;
        }
        public bool try_get_m()
        {
            // For each .m path, looks for same-named .hes and .h5 files beside it, e.g. "cloth.m"
            // gives "cloth.hes" and "cloth.h5".
            string pat = "(?i)(\\.m)$";
            List<string> m_in_clean = clean_textures_.AsParallel().Where(x => x.EndsWith(".m")).ToList();
            List<string> hes = m_in_clean.AsParallel().Select(x => Regex.Replace(x, pat, ".hes")).Where(x => fileExists(x)).Distinct().ToList();
            List<string> h5s = m_in_clean.AsParallel().Select(x => Regex.Replace(x, pat, ".h5")).Where(x => fileExists(x)).Distinct().ToList();
            clean_textures_.AddRange(hes);
            clean_textures_.AddRange(h5s);
            return true;
        }
        public bool get_qualoth_caches()
        {
            List<string> stratumResourceNodes = new List<string>();
            string[] types = { "qlClothShape" };
            foreach (var node in types)
            {
                string mel = string.Format("ls -type {0}", node);
                // The MEL ls result is a space-separated list of node names, split here into
                // single names.
                string[] list_of_nodes = execute_mels_result(mel).Split(' ');
                stratumResourceNodes.AddRange(list_of_nodes);
            }
            IEnumerable<string> ds = new List<string>();
            clean_textures_.AddRange(stratumResourceNodes.AsParallel().Aggregate(ds, (a, b) => {
                var res = new List<string>();
                // A node whose queries or glob throw is written to the console and adds no files;
                // the other nodes still run.
                try
                {
                    var melp = string.Format("qlCommand -n  {0} -c \"getResolvedCacheFolder\";", b);
                    string path = execute_mels_result(melp);
                    melp = string.Format("qlCommand -n  {0} -c \"getResolvedCacheName\";", b);
                    string name = execute_mels_result(melp);
                    var fpath = GetExactPathName(path);
                    DirectoryInfo di = new DirectoryInfo(fpath);
                    // Finds files named after the cache name with any extension, at any depth
                    // under the resolved cache folder.
                    var globb = string.Format("**/{0}.*", name);
                    
                    var tex_found = di.GlobFiles(globb).ToList();
                    res.AddRange(tex_found.AsParallel().Select(x => x.FullName).ToList());
                    Console.WriteLine(string.Format("{0} {1} {2} {3} {4}\r\n", b, fpath, name, globb,res.Count));
                }
                catch(Exception bb)
                {
                    Console.WriteLine(string.Format("what happpend? {0}\r\n", bb.ToString()));
                }
                return a.Concat(res);
            }).ToList());
           
            return true;
        }

        /// <summary>
        /// Runs every collector in this fixed order and ignores their return values; it always
        /// returns true.
        /// </summary>
        public bool get_all_assets()
        {
            get_color_config_file();
            get_common_textures();
            get_gpu_caches();
            get_ass_caches();
            get_particle_caches();
            get_ncaches();
            get_yetiCaches();
            get_miarmy_caches();
            get_bifrost_caches();
            get_reference();
            get_realflow_mesh();
            get_realflow_mesh2();
            get_workspace_mel();
            get_fumefx_data();
            get_kk_data();
            get_redshift_proxy_meshes();
            get_renderlayer_vals();
            get_vray_settings_node();
            get_vray_volumes();
            get_rendermanarchives();
            get_shave_globals();
            get_shave_hairs();
            get_renderman_assets();
            get_xgens();
            get_phoenixfd_caches();
            get_asset_handles();
            get_reference_nodes();
            get_qualoth_caches();
            return true;
        }

        public List<string> get_sequence_files(string texfile)
        {
            logger.Info("get_sequence_files");

            List<string> res = new List<string>();
            // Once a path is in sequence_elements_dict_, later calls return an empty list rather
            // than the stored frames, so callers get the frames only on the first call.
            if (sequence_elements_dict_.ContainsKey(texfile))
            {
                return res; // already done this file;
            }
            string path_ = GetDirectoryName(texfile);
            string filename_ = GetFileName(texfile);
            
            if ( !Directory.Exists(path_))
            {
                return res;
            }
            // Tokens and frame numbers become *, then any digits or whitespace left over become *
            // as well. Examples: "tex.1001.exr" gives "tex.*.exr", and "img.%04d.png" gives
            // "img.*.png".
            string pat_ = "<.*?>|\\#+|_MAPID_|\\$\\{FRAME\\}|%?\\d+d?";
            string reped = Regex.Replace(filename_, pat_, "*");
             reped = Regex.Replace(reped, "\\d+|\\s+", "*");
            string glob = reped;
            logger.Info("get_sequence_files {} {} {}", path_, filename_,glob);
            try
            {
                // The glob runs only in the file's own folder, because the pattern has no **, and
                // it ignores case. Any file matching the wildcarded name counts, not just frames
                // of the same sequence.
                var texseqPattern = Glob.Files(new DirectoryInfo(path_), glob, GlobOptions.CaseInsensitive).ToList();
                //do not assume anything anymore, all files by glob.

                if (filename_.ToLower().EndsWith(".ass") || filename_.ToLower().EndsWith(".ass.gz"))
                {
                    // Frames of an .ass sequence are added to ass_files_, which
                    // getall_tex_from_ass parses, so sequences found before that step get parsed
                    // too.
                    ass_files_.AddRange(texseqPattern.Select(a=>a.FullName));
                    ass_sequences_.AddRange(texseqPattern.Select(a => a.FullName));
                }

                List<string> texseq = texseqPattern.AsParallel().Select(x => x.FullName).ToList();
                logger.Info("get_sequence_files {} {} {} {}",path_,filename_,glob,texseq.Count);
                clean_textures_.AddRange(texseq);
                // The dictionary is written only on success; after an exception nothing is
                // recorded, so a later call for the same path tries again.
                sequence_elements_dict_.Add(texfile, texseq);
                res.AddRange(texseq);
            }
            catch(Exception ee)
            {
                logger.Info("get_sequence_files exceptions {}",ee.ToString());
            }
            return res;
        }

        public bool list_nodes()
        {
            // The result of execute_mels is not used here, and the method always returns true.
            execute_mels("ls;");
            return true;
        }
    }
}
