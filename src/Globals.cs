/*
 * Holds process-wide lookup tables that the static constructor fills once, before first use. The
 * constructor walks every application setting. The MayaEnvs list is parsed into key/value pairs.
 * Each other setting is copied into AppProps as text, and a process environment variable of the
 * same name takes precedence over the stored default. A key helper folds frame-numbered file paths
 * so they share one entry in ReferenceMaya, which the check and add methods query and fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using NLog;

namespace get_maya_infos
{
    public static class Globals
    {
        public static Dictionary<string, int> ReferenceMaya;
        public static Dictionary<string, int> DaxunhuanMaya;
        public static Dictionary<string, string> AppProps;
        public static Dictionary<string, string> MayaEnvs;
        public static Dictionary<string, int> GlobFolder;

        private static NLog.Logger _logger;

        static Globals()
        {
            _logger = LogManager.GetCurrentClassLogger(); 
            ReferenceMaya = new Dictionary<string, int>();
            DaxunhuanMaya = new Dictionary<string, int>();
            AppProps = new Dictionary<string, string>();
            MayaEnvs = new Dictionary<string, string>();
            GlobFolder = new Dictionary<string, int>();
            // AppProps
            foreach ( var s in get_maya_infos.Properties.Settings.Default.Properties )
            {
                // The setting named MayaEnvs holds several entries, so it is split into the
                // MayaEnvs table instead of being stored in AppProps.
                if (  ((System.Configuration.SettingsProperty)s).Name == "MayaEnvs" )
                {
                    foreach(var x in get_maya_infos.Properties.Settings.Default.MayaEnvs )
                    {
                        // Splits at the first "=" only, so the value keeps any later "="; an entry
                        // with no "=" throws here.
                        var xvalues = x.Split(new string[] { "=" }, 2, StringSplitOptions.None);
                        var key = xvalues[0];
                        // On a duplicate key the first entry wins; later ones are skipped but
                        // still echoed to the console.
                        if( ! MayaEnvs.ContainsKey( key ) )
                        {
                            MayaEnvs[key] = xvalues[1];
                        }
                        Console.WriteLine(x);
                    }
                } else
                {
                    string env;
                    // env receives the variable's value inside the condition; null means the
                    // variable is not set, so the default from settings is used.
                    if (( env = System.Environment.GetEnvironmentVariable(((System.Configuration.SettingsProperty) s).Name)) != null)
                    {
                        _logger.Info("Settings Properties {0}: from Process Environment {2}, default from Settings Properties {1}", 
                                ((System.Configuration.SettingsProperty) s).Name, 
                                get_maya_infos.Properties.Settings.Default[((System.Configuration.SettingsProperty) s).Name].ToString(),
                                env);
                        AppProps[((System.Configuration.SettingsProperty) s).Name] =
                                env;
                    } else
                    {
                        _logger.Info("Settings Properties {0}={1}", ((System.Configuration.SettingsProperty) s).Name,
                                get_maya_infos.Properties.Settings.Default[((System.Configuration.SettingsProperty) s).Name].ToString());
                        AppProps[((System.Configuration.SettingsProperty) s).Name] =
                                get_maya_infos.Properties.Settings.Default[((System.Configuration.SettingsProperty) s).Name].ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Builds the lookup key by lower-casing only the file name, keeping the directory as
        /// given, and masking frame digits: C:\Tex\Wall.0012.PNG becomes C:\Tex\wall.####.png.
        /// </summary>
        private static string CreateRealKey(string x)
        {
            var filename = Path.GetFileName(x);
            filename = filename.ToLower();
            var directory = Path.GetDirectoryName(x);
            // Only a run of four or more digits with a dot on each side is masked, so wall.12.png
            // or wall0012.png keep their digits.
            Regex regx = new Regex(@"\.\d{4,}\.", RegexOptions.IgnoreCase);
            var replacement = regx.Replace(filename, ".####.");
            var real_key = Path.Combine(directory, replacement);
            return real_key;
        }

        public static bool CheckReferenceMayaContainsKey(string x)
        {
            var real_key = CreateRealKey(x);
            Console.WriteLine(String.Format("CheckReferenceMayaContainsKey {0}" ,real_key ));
            // The dictionary uses its default case-sensitive comparer, so directories that differ
            // only in case give different keys.
            if ( ReferenceMaya.ContainsKey(real_key) )
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true whether or not the key was new. A repeated key makes Add throw, and the
        /// exception is logged at Info level, so the stored value stays 1.
        /// </summary>
        public static bool AddReferenceMayaContainsKey(string x )
        {
            var real_key = CreateRealKey(x);
            Console.WriteLine(string.Format("CheckAddReferenceMayaContainsKey {0}", real_key));
            try
            {
                ReferenceMaya.Add(real_key, 1);
            }
            catch (Exception e)
            {
                _logger.Info("AddReferenceMayaContainsKey {} exceptions  {}", real_key, e.ToString());
            }

            return true;
        }
    }
}
