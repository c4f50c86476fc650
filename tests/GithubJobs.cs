/*
 * Tests GITHUB and GITHUB_RAW against a Python stub that serves repositories laid out as
 * root/gh/owner/repo. The constructor reserves a loopback port, fills that tree, starts the stub
 * and waits until it accepts connections. Setting api makes every run pass the stub's address as
 * VBE_GITHUB_API. Dispose stops the stub before Runner deletes root.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace vbe.Tests
{
    /// <summary>GITHUB and GITHUB_RAW against stubs/github_api.py on a free local port.</summary>
    public class GithubJobs : Runner
    {
        readonly Process server;
        /// <summary>Every byte value, so any text decoding on the way changes it.</summary>
        static readonly byte[] Logo = Enumerable.Range(0, 256).Select(b => (byte)b).ToArray();

        public GithubJobs()
        {
            // Port 0 lets the system pick a free port; the listener is stopped again so the stub
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Repo("me/one/top.txt", "top");
            Repo("me/one/src/sub/deep.txt", "deep");
            Repo("me/two/two.txt", "two");
            // This must follow Repo("me/two/two.txt"), which creates the me/two folder; the bytes
            // are written raw rather than through Repo's text writer.
            File.WriteAllBytes(Path.Combine(root, "gh", "me", "two", "logo.png"), Logo);
            server = Process.Start(new ProcessStartInfo("python3", $"\"{Stubs}/github_api.py\" {port} \"{root}/gh\"") { UseShellExecute = false });
            api = $"http://127.0.0.1:{port}";
            // Tries 101 times, 100 ms apart; on the last try the filter is false, so the
            // SocketException escapes and the test class fails.
            for(int i = 0; ; i++)
            {
                try { new TcpClient("127.0.0.1", port).Close(); break; }
                catch(SocketException) when(i < 100) { Thread.Sleep(100); }
            }
        }

        void Repo(string path, string text)
        {
            string file = Path.Combine(root, "gh", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }

        public override void Dispose()
        {
            // The stub is killed and awaited before root, the tree it serves, is deleted.
            server.Kill();
            server.WaitForExit();
            base.Dispose();
        }

        [Fact]
        public void GithubCopiesEveryFileOfEachRepositoryOnceAlsoWhenRunAgain()
        {
            // The second pass runs over the files left by the first, so it checks that a repeat
            // run still succeeds and lists top.txt once.
            for(int run = 0; run < 2; run++)
            {
                string output = RunConfig("GITHUB me/one", "GITHUB me/two");
                // Counts output lines equal to the backslash form of Work\top.txt; deep.txt, from
                // src/sub, is expected flat in Work.
                Assert.Equal(1, output.Split('\n').Count(l => l.Trim() == $@"{Work}\top.txt"));
                Assert.Equal("top", Read("top.txt"));
                Assert.Equal("deep", Read("deep.txt"));
                Assert.Equal("two", Read("two.txt"));
                Assert.Equal(Logo, File.ReadAllBytes(Path.Combine(Work, "logo.png")));
            }
        }

        [Fact]
        public void GithubRawReplacesAnOlderFileAndKeepsBinaryBytes()
        {
            // A stale two.txt must be overwritten, and logo.png's bytes must survive unchanged.
            File.WriteAllText(Path.Combine(Work, "two.txt"), "old");
            RunConfig($"GITHUB_RAW {api}/raw/me/two/main/two.txt", $"GITHUB_RAW {api}/raw/me/two/main/logo.png");
            Assert.Equal("two", Read("two.txt"));
            Assert.Equal(Logo, File.ReadAllBytes(Path.Combine(Work, "logo.png")));
        }
    }
}
