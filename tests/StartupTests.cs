/*
 * Checks startup by running the helper as a separate mono process and reading its log file from
 * the test binaries' folder. It also checks prior-source selection and pool capacities in-process,
 * through reflection on private members. PipeTests reuses StartHelper. RunUntilLogged always kills
 * the helper, so each run starts with the previous log still present, and the first test relies on
 * that log being kept as a backup.
 */
using MewCommon;
using MewCommon.Entity;
using MewCommon.GengarEntity;
using MewDownloader.ExecuterPool;
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using Xunit;

namespace MewDownloader.Tests
{
    public class StartupTests
    {
        static readonly string exeFolder = AppDomain.CurrentDomain.BaseDirectory;

        public static Process StartHelper(params string[] args)
        {
            // Each argument is quoted, so empty strings survive. For example, Host, "", "dev"
            // becomes "host" "" "dev".
            var startInfo = new ProcessStartInfo("mono", "\"" + Path.Combine(exeFolder, "MewDownloader.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            // MONO_IOMAP=all makes mono map the Windows-style paths the helper uses onto the Unix
            // filesystem.
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            return Process.Start(startInfo);
        }

        static string ReadLog(string name)
        {
            string path = Path.Combine(exeFolder, name);
            // Returning "" before the helper has created its log keeps the polling going.
            if (!File.Exists(path))
            {
                return "";
            }
            // Sharing ReadWrite and Delete lets the log be read while the helper still holds it
            // open.
            using (var reader = new StreamReader(File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Waits until every expected line is logged and returns the whole log. The finally block
        /// kills the helper even after a timeout, so no process outlives the test.
        /// </summary>
        static string RunUntilLogged(string[] lines, params string[] args)
        {
            var helper = StartHelper(args);
            try
            {
                // The log is read once per poll, and Contains is bound to that text for every
                // line.
                TestApi.WaitUntil(() => Array.TrueForAll(lines, ReadLog("mew-downloader.log.txt").Contains));
                return ReadLog("mew-downloader.log.txt");
            }
            finally
            {
                helper.Kill();
                helper.WaitForExit();
            }
        }

        [Fact]
        public void StartUpLogsSettingsSystemAndPriorSourceAndKeepsThePreviousLog()
        {
            string folder = TestApi.NewFolder();
            int cores = SystemInformationUtil.GetCPUCoreCount();
            // Arguments are host, empty pipe name, environment "dev", build "1" and the target
            // folder.
            string log = RunUntilLogged(new[] { "finish build task", "[NetworkRate.Info] Build 1 network rate" }, TestApi.Host, "", "dev", "1", folder);
            foreach (var line in new[] { "AssemblyVersion", "New ServicePointManager.DefaultConnectionLimit is 10.", "SetMewApiHost: " + TestApi.Host,
                "CPUCoreCount is [" + cores + "], VerifyExecuterPool normal capacity is [" + 2 * cores + "]",
                "GetCPUCoreCount " + cores + ", AvailablePhysicalMemory ", "Disk model: ", "SetPriorSource: SPECIFIED", "[NetworkRate.Info] Build 1 network rate" })
            {
                Assert.Contains(line, log);
            }
            Assert.Equal(TestApi.Tree("1", true), TestApi.Tree(folder));

            // Without arguments the helper logs the three missing inputs. The earlier run's log,
            // with its SetPriorSource line, must now be in the backup file.
            log = RunUntilLogged(new[] { "There is no input environment key." });
            Assert.Contains("There is no input mew api host.", log);
            Assert.Contains("There is no input pipe name.", log);
            Assert.Contains("SetPriorSource: SPECIFIED", ReadLog("mew-downloader.log.backup.txt"));
        }

        [Fact]
        public void PriorSourceFromTheEnvironmentConfigPutsItsAddressFirst()
        {
            // Starting from GENERAL shows that SortUrls follows the current prior source, putting
            // the general address first.
            Config.SetPriorSource(EntityEnum.SourceTypeEnum.GENERAL);
            Assert.Equal(new[] { "general", "specified" }, UrlUtil.SortUrls("specified", "general"));

            // InitPriorSource is private, so it is called through reflection with the same host,
            // pipe and "dev" arguments; the "dev" environment must select SPECIFIED.
            typeof(MainEntry).GetMethod("InitPriorSource", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { new[] { TestApi.Host, "", "dev" } });

            Assert.Equal(EntityEnum.SourceTypeEnum.SPECIFIED, Config.GetPriorSource());
            Assert.Equal(new[] { "specified", "general" }, UrlUtil.SortUrls("specified", "general"));
        }

        /// <summary>
        /// Reads the private static "pool" field of the owner and then the pool's private
        /// "capacity" field, so renaming either field breaks these tests.
        /// </summary>
        static int Capacity(Type poolOwner)
        {
            var pool = poolOwner.GetField("pool", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return (int)typeof(ExecuterPool.ExecuterPool).GetField("capacity", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pool);
        }

        [Fact]
        public void VerifyPoolIsTwiceTheCoresAndShrinksWhileAnAppRuns()
        {
            // The reset clears any capacity left over from earlier tests before the baseline of
            // twice the core count is checked.
            VerifyExecuterPool.ResetCapacity();
            int normal = 2 * SystemInformationUtil.GetCPUCoreCount();
            Assert.Equal(normal, Capacity(typeof(VerifyExecuterPool)));

            // While an app is running, the verify pool drops to 1 and the download pool to 2;
            // removing the app restores 2 × cores and 10.
            RunningAppSet.AddRunningApp(new App { EntityId = "9", LocalAppDir = TestApi.NewFolder() });
            Assert.Equal(1, Capacity(typeof(VerifyExecuterPool)));
            Assert.Equal(2, Capacity(typeof(DownloadExecuterPool)));

            RunningAppSet.RemoveRunningApp("9");
            Assert.Equal(normal, Capacity(typeof(VerifyExecuterPool)));
            Assert.Equal(10, Capacity(typeof(DownloadExecuterPool)));
        }
    }
}
