using System;
using System.Diagnostics;
using System.IO;
using Newtonsoft.Json.Linq;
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
        public static int RunProgram(string arguments, out string output, params string[] environment)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "get_maya_infos.exe");
            var start = new ProcessStartInfo("mono", string.Format("\"{0}\" {1}", exe, arguments));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.WorkingDirectory = NewTempFolder();
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            foreach (var pair in environment)
            {
                start.EnvironmentVariables[pair.Split('=')[0]] = pair.Substring(pair.IndexOf('=') + 1);
            }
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

namespace get_maya_infos.Tests
{
    /// <summary>A Maya project in a temp folder, with the scene a test writes into it.</summary>
    class Project
    {
        public readonly string Root = Helpers.NewTempFolder();

        public string Write(string relative, string text)
        {
            var path = Path.Combine(Root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public string Touch(string relative)
        {
            return Write(relative, "data of " + relative);
        }

        /// <summary>
        /// Runs the whole program on scenes/shot.ma and returns its JSON report; the environment
        /// entries ("KEY=VALUE") reach Maya through the program.
        /// </summary>
        public JObject Report(params string[] environment)
        {
            var report = Path.Combine(Helpers.NewTempFolder(), "info.cfg");
            string output;
            int exit = Helpers.RunProgram(string.Format("--mayafile \"{0}/scenes/shot.ma\" --exepath \"{1}\" --proj \"{0}\" --jsonfile \"{2}\"",
                Root, Helpers.MayaStandIn, report), out output, environment);
            Assert.True(exit == 0, output);
            return JObject.Parse(File.ReadAllText(report));
        }

        /// <summary>Writes scenes/shot.ma (Maya ASCII) from the given lines.</summary>
        public string Scene(params string[] lines)
        {
            return Write("scenes/shot.ma", "//Maya ASCII 2024 scene\nrequires maya \"2024\";\n" + string.Join("\n", lines) + "\n");
        }
    }

    /// <summary>
    /// The program's own MayaInfos, started on the Maya stand-in with the project and its scene
    /// opened, as Main starts it; Dispose quits Maya.
    /// </summary>
    class Session : IDisposable
    {
        public readonly MayaInfos Infos = new MayaInfos();
        public readonly string ReportFile = Path.Combine(Helpers.NewTempFolder(), "info.cfg");

        public Session(Project project)
        {
            Assert.True(Infos.create_process(Helpers.MayaStandIn, project.Root, ReportFile));
            Infos.load_maya_file(Path.Combine(project.Root, "scenes", "shot.ma"));
        }

        public JObject Report()
        {
            Infos.save_jsonfile(ReportFile);
            return JObject.Parse(File.ReadAllText(ReportFile));
        }

        public void Dispose()
        {
            Infos.quit_maya();
        }
    }
}
