// Stand-in for the maker's MewCommon library, which can't be had: settings, block arithmetic, JSON
// files, retries and file exclusions, with only the members that MewDownloader calls.
using MewCommon.Entity;
using MewCommon.Restful;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace MewCommon
{
    public static class Config
    {
        static string mewApiHost;
        static EntityEnum.SourceTypeEnum priorSource;

        public static void SetMewApiHost(string value) { mewApiHost = value; }
        public static string GetMewApiHost() { return mewApiHost; }
        public static void SetPriorSource(EntityEnum.SourceTypeEnum value) { priorSource = value; }
        public static EntityEnum.SourceTypeEnum GetPriorSource() { return priorSource; }
    }

    public static class ClientConfigService
    {
        public static IObservable<EnvConfig> LoadEnvConfig(string envKey)
        {
            return Service.GetJson<EnvConfig>(Service.ApiUrl("/env-config/" + Uri.EscapeDataString(envKey)));
        }
    }

    public static class Util
    {
        public const int BlockSize = 1048576;

        public static int CalcBlockCountByFileSize(long fileSize)
        {
            return (int)((fileSize + BlockSize - 1) / BlockSize);
        }

        public static int CalcBlockOrderNumberByFileOffset(long fileOffset)
        {
            return (int)(fileOffset / BlockSize);
        }

        /// <summary>
        /// Null (the default of T) where the file is missing.
        /// </summary>
        public static T ReadAndParseFile<T>(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return default(T);
            }
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(filePath));
        }

        public static void WriteDataToFile(string filePath, object data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, JsonConvert.SerializeObject(data));
        }

        /// <summary>
        /// Runs the action up to count times, periodMilliseconds apart, and throws the last error.
        /// </summary>
        public static void TrySeveralTimesPeriodicallyUtilSuccess(int count, int periodMilliseconds, Action action)
        {
            for (int i = 1; ; i++)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception)
                {
                    if (i >= count)
                    {
                        throw;
                    }
                }
                Thread.Sleep(periodMilliseconds);
            }
        }

        /// <summary>
        /// Matches the path relative to the app root, in the Windows form "bin\x.dll", against each
        /// exclusion, ignoring case: '*' and '?' are wildcards, and one ending in '\' covers a folder.
        /// </summary>
        public static bool IsInFileExclusions(string fullPath, string[] fileExclusions, string localAppRoot)
        {
            if (null == fileExclusions || 0 == fileExclusions.Length)
            {
                return false;
            }
            string root = new DirectoryInfo(localAppRoot).FullName;
            string relativePath = fullPath.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '\\').TrimStart('\\');
            return fileExclusions.Any(exclusion =>
            {
                string pattern = Regex.Escape(exclusion.Replace('/', '\\')).Replace(@"\*", ".*").Replace(@"\?", ".");
                return Regex.IsMatch(relativePath, "^" + pattern + (exclusion.EndsWith("\\") ? "" : "$"), RegexOptions.IgnoreCase);
            });
        }
    }
}
