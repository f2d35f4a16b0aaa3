using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// MayaInfos and Globals keep process-wide state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace get_maya_infos.Tests
{
    static class Helpers
    {
        public static string RepoRoot
        {
            get
            {
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!Directory.Exists(Path.Combine(dir.FullName, "stubs")))
                {
                    dir = dir.Parent;
                }
                return dir.FullName;
            }
        }

        public static string MayaStandIn
        {
            get { return Path.Combine(RepoRoot, "stubs", "maya", "mayabatch"); }
        }

        public static string NewTempFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "gmi_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// Runs the built program under Mono as a user does, from a working folder outside any
        /// project, and returns its exit code and standard output.
        /// </summary>
        public static int RunProgram(string arguments, out string output)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "get_maya_infos.exe");
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, arguments));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = NewTempFolder();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var p = Process.Start(start))
            {
                var error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }
    }
}
