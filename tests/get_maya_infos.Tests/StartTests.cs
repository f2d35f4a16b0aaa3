/*
 * Runs the program on bad input. Without --mayafile, it prints the usage error, exits with 1 and
 * writes no report. With /bin/true as the Maya executable, it also exits with 1 but still writes a
 * report holding error 80000001.
 */
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    public class StartTests
    {
        [Fact]
        public void MissingOptionPrintsUsageAndWritesNoReport()
        {
            var report = Path.Combine(Helpers.NewTempFolder(), "info.cfg");
            string output;
            int exit = Helpers.RunProgram(string.Format("--exepath /bin/true --proj /tmp --jsonfile \"{0}\"", report), out output);

            Assert.Equal(1, exit);
            Assert.Contains("Required option 'mayafile' is missing", output);
            Assert.False(File.Exists(report));
        }

        [Fact]
        public void MayaEndingAtStartGivesError80000001()
        {
            var folder = Helpers.NewTempFolder();
            var report = Path.Combine(folder, "info.cfg");
            string output;
            // Unlike the missing-option case, here the report file must exist despite the exit
            // code 1.
            int exit = Helpers.RunProgram(string.Format("--mayafile \"{0}/a.ma\" --exepath /bin/true --proj \"{0}\" --jsonfile \"{1}\"", folder, report), out output);

            Assert.Equal(1, exit);
            var json = JObject.Parse(File.ReadAllText(report));
            Assert.NotNull(json["help_info"]["error"]["80000001"]);
        }
    }
}
