/*
 * Writes the files of builds 1 and 2 under BuildsRoot, with one depot per subfolder, and serves
 * them from DownloadApiServer on a free loopback port. It also points Config at that host, which
 * every test class reaches through Host. Helpers give tests fresh temp folders, sorted Base64 file
 * listings for comparing trees, and a polling wait that fails through xunit. Parallel runs are
 * disabled for the assembly because the server, Config and the downloader singletons are shared.
 */
using DownloadApi;
using MewCommon;
using MewCommon.Entity;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MewDownloader.Tests
{
    /// <summary>
    /// One download API stand-in for the whole run, serving build 1 and build 2 (build 1 with one
    /// block of big.bin changed, a.txt renamed to bin\renamed.txt, keep.bin dropped, new.txt added).
    /// </summary>
    static class TestApi
    {
        public static readonly string Host;
        /// <summary>
        /// Static field initializers run before the static constructor body, so BuildsRoot exists
        /// before Write uses it.
        /// </summary>
        public static readonly string BuildsRoot = NewFolder();

        static TestApi()
        {
            // Seed 1 produces the same big.bin bytes on every run.
            var random = new Random(1);
            // 2621440 bytes is two full 1048576-byte blocks plus a 524288-byte tail.
            var big = new byte[2621440];
            random.NextBytes(big);
            Write("1/main/a.txt", "hello");
            // Write creates the parent folders and an empty file, which WriteAllBytes then
            // overwrites.
            File.WriteAllBytes(Write("1/main/big.bin", ""), big);
            Write("1/main/bin/sub/c.dll", "dll");
            Write("1/main/keep.bin", "keep");
            Write("1/extra/x.txt", "x");
            // Byte 1500000 falls in the second block, so build 2's big.bin differs from build 1's
            // only there.
            big[1500000] ^= 0xFF;
            File.WriteAllBytes(Write("2/main/big.bin", ""), big);
            Write("2/main/bin/renamed.txt", "hello");
            Write("2/main/bin/sub/c.dll", "dll");
            Write("2/main/new.txt", "new file");
            Write("2/extra/x.txt", "x");

            // Binding port 0 lets the system pick a free port, and stopping the probe releases it
            // for the server.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            new DownloadApiServer(port, BuildsRoot, EntityEnum.SourceTypeEnum.SPECIFIED).Start();
            Host = "http://127.0.0.1:" + port;
            Config.SetMewApiHost(Host);
        }

        public static string NewFolder()
        {
            // Each call gives a new folder under the system temp path; nothing here deletes it.
            string folder = Path.Combine(Path.GetTempPath(), "mewtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static string Write(string relativePath, string content)
        {
            string path = Path.Combine(BuildsRoot, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Relative path -> content of every file of the build's depots, or of a folder.
        /// </summary>
        public static string[] Tree(string folder, bool isBuild = false)
        {
            // For a build, each subfolder of BuildsRoot/folder is a depot and their listings are
            // merged; otherwise the folder itself is listed.
            var depots = isBuild ? Directory.GetDirectories(Path.Combine(BuildsRoot, folder)) : new[] { folder };
            // Each entry is the path after the depot prefix, such as "/bin/new.txt", then ":" and
            // the Base64 of the bytes. Sorting makes listings comparable whatever depot or
            // enumeration order they come from.
            return depots.SelectMany(depot => Directory.GetFiles(depot, "*", SearchOption.AllDirectories)
                .Select(f => f.Substring(depot.Length) + ":" + Convert.ToBase64String(File.ReadAllBytes(f)))).OrderBy(s => s).ToArray();
        }

        /// <summary>
        /// The condition is checked before any sleep, so an already-true condition returns at once.
        /// Otherwise it polls every 100 ms until the deadline.
        /// </summary>
        public static void WaitUntil(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < deadline, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
