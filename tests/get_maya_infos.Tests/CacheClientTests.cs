/*
 * Checks CacheClient against a Python cache server started on a free loopback port. A Set followed
 * by a Get must return the stored asset list together with the type "maya_infos". A Get with
 * nothing listening must return null rather than throw.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace get_maya_infos.Tests
{
    /// <summary>Job 11: CacheClient against the cache server stand-in.</summary>
    public class CacheClientTests
    {
        /// <summary>
        /// Binding to port 0 lets the system choose a free port. The listener is stopped at once so
        /// the server, or the client in the second test, can use that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        [Fact]
        public void SetThenGetGivesTheAssetsBack()
        {
            int port = FreePort();
            var start = new ProcessStartInfo("python3", string.Format("\"{0}\" {1}", Path.Combine(Helpers.RepoRoot, "stubs", "cache_server.py"), port));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            // Standard output is redirected so the test can block on the server's first line
            // before it connects.
            using (var server = Process.Start(start))
            {
                try
                {
                    // The stand-in prints its first line once it listens.
                    server.StandardOutput.ReadLine();
                    using (var client = new CacheClient("127.0.0.1", port))
                    {
                        var assets = JArray.Parse("[\"//srv/share/a.png\", \"//srv/share/b.ma\"]");
                        client.Set("//srv/share/shot.ma", assets);

                        var answer = client.Get("//srv/share/shot.ma");

                        Assert.True(JToken.DeepEquals(assets, answer["assets"]));
                        Assert.Equal("maya_infos", (string)answer["type"]);
                    }
                }
                finally
                {
                    // The server keeps running until it is killed. Doing this in finally stops it
                    // even when an assertion fails.
                    server.Kill();
                }
            }
        }

        [Fact]
        public void GetWithoutServerGivesNull()
        {
            // Nothing listens on a freshly chosen port, so Get meets a refused connection and must
            // answer null.
            using (var client = new CacheClient("127.0.0.1", FreePort()))
            {
                Assert.Null(client.Get("//srv/share/shot.ma"));
            }
        }
    }
}
