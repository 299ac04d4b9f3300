/*
 * Starts the downloader process. It opens the log, raises the HTTP connection limit, reads
 * positional arguments, starts an optional command-line build download, connects the Gengar pipe
 * and loads the prior download source. The arguments are: 0 api host, 1 pipe name, 2 environment
 * key, 3 build id and 4 local app folder. A missing argument falls back to a default or skips its
 * step. After startup the main thread blocks on console input forever, which keeps the process
 * alive while work runs on other threads.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using MewCommon;
using MewCommon.Entity;
using MewDownloader.Gengar;
using MewDownloader.Gengar.ClientApi;
using MewDownloader.Gengar.RequestToServer;
using MewDownloader.Gengar.RequsetToServer;
using Newtonsoft.Json;

namespace MewDownloader
{
    class MainEntry
    {
        static void Main(string[] args)
        {
            try
            {
                // The log opens first, so the output of every later step is captured with
                // timestamps.
                OpenLogFile();
                PrintVersion();

                SetHttpConnectionLimit();
                InitApiHost(args);
                // A background thread doesn't keep the process alive on its own; the loop below
                // does that.
                new System.Threading.Thread(MultiDownloader.Instance.CheckNetworkRatePeriodically) { IsBackground = true }.Start();
                CmdDownload(args);

                InitPipe(args);
                VerifyExecuterPoolResetCapacity();
                PrintSystemInformation();
                InitPriorSource(args);
            }
            catch (Exception e)
            {
                // Any startup failure that escapes its step ends the process with exit code 0.
                Console.WriteLine("[MainEntry.Error] error, {0}", e.ToString());
                System.Environment.Exit(0);
            }

            // Keeps the main thread, and so the process, alive. Input lines are read and ignored.
            while (true)
            {
                System.Console.ReadLine();
            }
        }

        private static void OpenLogFile()
        {
            try
            {
                string logDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "//";
                string logName = "mew-downloader.log.txt";
                string backupLogName = "mew-downloader.log.backup.txt";
                string logPath = logDir + logName;
                string backupLogPath = logDir + backupLogName;
                // Moves the previous run's log to the backup name, replacing any older backup.
                // File.Delete on a missing backup does not throw.
                if(File.Exists(logPath))
                {
                    try
                    {
                        File.Delete(backupLogPath);
                        File.Move(logPath, backupLogPath);
                    }
                    catch(Exception e)
                    {
                        Console.WriteLine("[MainEntry.Error] Backup log file error [{0}]", e.ToString());
                    }
                }
                LogFile log = new LogFile();
                log.Open(logName);
            }
            catch(Exception e)
            {
                // A failure here is printed to whatever Console.Out was current, and startup goes
                // on.
                Console.WriteLine("[MainEntry.Error] OpenLogFile error [{0}]", e.ToString());
            }
        }

        private static void PrintVersion()
        {
            try
            {
                Console.WriteLine("[MainEntry.Info] AssemblyVersion, [{0}]", Assembly.GetExecutingAssembly().GetName().Version.ToString());
            }
            catch (Exception e)
            {
                Console.WriteLine("[MainEntry.Error] PrintVersion error [{0}]", e.ToString());
            }
        }        

        private static void PrintSystemInformation()
        {
            try
            {
                Console.WriteLine("[MainEntry.Info] GetCPUCoreCount {0}, AvailablePhysicalMemory {1}",
                    SystemInformationUtil.GetCPUCoreCount(), SystemInformationUtil.GetAvailablePhysicalMemory());
                DiskUtil.PrintDiskModel();
            }
            catch (Exception e)
            {
                Console.WriteLine("[MainEntry.Error] PrintSystemInformation error [{0}]", e.ToString());
            }
        }

        private static void SetHttpConnectionLimit()
        {
            try
            {
                Console.WriteLine("[MainEntry.Info] Origin ServicePointManager.DefaultConnectionLimit is {0}.",
                    System.Net.ServicePointManager.DefaultConnectionLimit);
                // Raises the limit to at least 10 but keeps a higher existing value: 2 becomes 10,
                // and 16 stays 16.
                System.Net.ServicePointManager.DefaultConnectionLimit = Math.Max(System.Net.ServicePointManager.DefaultConnectionLimit, 10);
                Console.WriteLine("[MainEntry.Info] New ServicePointManager.DefaultConnectionLimit is {0}.",
                    System.Net.ServicePointManager.DefaultConnectionLimit);
            }
            catch (Exception e)
            {
                Console.WriteLine("[MainEntry.Error] SetHttpConnectionLimit error [{0}]", e.ToString());
            }
        }
 
        private static void InitApiHost(string[] args)
        {
            if (1 > args.Length)
            {
                System.Console.WriteLine("[MainEntry.Error] There is no input mew api host.");
                // Falls back to a fixed default host when no argument is given.
                Config.SetMewApiHost("http://download-api.example");
            }
            else
            {
                Config.SetMewApiHost(args[0]);
                Console.WriteLine("[MainEntry.Info] SetMewApiHost: {0}", args[0]);
            } 
        }

        private static void InitPipe(string[] args)
        {
            string pipeName = "";
            if (2 > args.Length)
            {
                System.Console.WriteLine("[MainEntry.Error] There is no input pipe name.");
                pipeName = "oddish_client_pc_pipe";
            }
            else
            {
                pipeName = args[1];
                System.Console.WriteLine("[MainEntry.Info] input pipe name: {0}", pipeName);
            }

            // An empty second argument leaves pipeName empty and skips Gengar setup. The default
            // name is used only when the argument is absent.
            if ("" != pipeName)
            {
                Gengar.Gengar.Instance.Init(pipeName);
            }
        }
        
        private static void InitPriorSource(string[] args)
        {
            if (3 > args.Length)
            {
                System.Console.WriteLine("[MainEntry.Error] There is no input environment key.");
                return;
            }
            try
            {
                // Blocks until the environment config is loaded. On failure the error is logged
                // and Config keeps its previous prior source.
                var env = ClientConfigService.LoadEnvConfig(args[2]).Wait();
                Config.SetPriorSource(env.PriorSource);
                Console.WriteLine("[MainEntry.Info] SetPriorSource: {0}", env.PriorSource.ToString());
            }
            catch(Exception e)
            {
                Console.WriteLine("[MainEntry.Error] GetPriorSource error, {0}", e.ToString());
            }
        }
        
        private static void VerifyExecuterPoolResetCapacity()
        {
            MewDownloader.ExecuterPool.VerifyExecuterPool.ResetCapacity();
        }
        private static void CmdDownload(string[] args)
        {
            // Needs the five arguments, up to the local app folder at index 4.
            if (4 < args.Length)
            {

                var buildId = args[3];
                var localAppDir = args[4];
                // An empty build id ends the process at once.
                if (null == buildId || "" == buildId)
                {
                    Console.WriteLine("[MainEntry.Error] CmdDownload, build id is invalid!");
                    Environment.Exit(0);
                }

                //需判断dir最后是否有\，因为我们内部传输都是以最后是\来判断folder的
                if ('\\' != localAppDir[localAppDir.Length - 1])
                {
                    localAppDir += '\\';
                }

                // The build is started before InitPipe connects Gengar.
                MultiDownloader.Instance.StartOneBuild(buildId, localAppDir);
            }
        }
    }
}
