/*
 * Keeps two file-signature caches per app as files beside the app folder: a formal cache, and a
 * downloading cache that is written while a download is under way. Every method builds its path
 * through GetCacheFilePath, then reads or writes the file through Util.
 * ChangeDownloadingFileSignatureCacheFileToFormal promotes the downloading cache by replacing the
 * formal one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MewCommon;
using MewCommon.Entity;

namespace MewDownloader
{
    class CacheFilesStorage
    {
        const string fileSignatureCacheFilePostfix = "_file_signature.cache";
        const string downloadingFileSignatureCacheFilePostfix = "_downloading_file_signature.cache";
        #region  GetCacheFilePath
        /// <summary>
        /// The postfix goes after the folder path, not inside it. For example, "C:\Games\App\" has
        /// FullName "C:\Games\App\", which is trimmed to "C:\Games\App" and becomes
        /// "C:\Games\App_file_signature.cache". A relative root is resolved against the current
        /// directory first.
        /// </summary>
        static string GetCacheFilePath(string localAppRoot, string postfix)
        {
            localAppRoot = new DirectoryInfo(localAppRoot).FullName;
            return $"{localAppRoot.TrimEnd(new[] { '\\', ' ', Path.DirectorySeparatorChar })}{postfix}";
        }
        #endregion
        #region IsExistsDownloadingFileSignatureCacheFile、LoadFileSignatureCacheFile、SaveFileSignatureCacheFile、SaveDownloadingFileSignatureCacheFile
        public static bool IsExistsDownloadingFileSignatureCacheFile(string localAppRoot)
        {
            var cacheFilePath = GetCacheFilePath(localAppRoot, downloadingFileSignatureCacheFilePostfix);
            return File.Exists(cacheFilePath);
        }
        public static Dictionary<string, FileSignature> LoadFileSignatureCacheFile(string localAppRoot)
        {
            var cacheFilePath = GetCacheFilePath(localAppRoot, fileSignatureCacheFilePostfix);
            return Util.ReadAndParseFile<Dictionary<string, FileSignature>>(cacheFilePath);
        }
        public static void SaveFileSignatureCacheFile(string localAppRoot, Dictionary<string, FileSignature> value)
        {
            var cacheFilePath = GetCacheFilePath(localAppRoot, fileSignatureCacheFilePostfix);
            Util.WriteDataToFile(cacheFilePath, value);
        }

        public static void SaveDownloadingFileSignatureCacheFile(string localAppRoot, Dictionary<string, FileSignature> value)
        {
            var cacheFilePath = GetCacheFilePath(localAppRoot, downloadingFileSignatureCacheFilePostfix);
            Util.WriteDataToFile(cacheFilePath, value);
        }
        #endregion

        #region UpdateToNewFileSignatures
        /// <summary>
        /// The formal file is deleted first because File.Move does not overwrite an existing
        /// target. If no downloading file exists, the formal one is still removed and no cache is
        /// left. Any IO error is only logged, so callers can't tell that the swap failed.
        /// </summary>
        public static void ChangeDownloadingFileSignatureCacheFileToFormal(string localAppRoot)
        {
            try
            {
                var formalFileSignatureCacheFilePath = GetCacheFilePath(localAppRoot, fileSignatureCacheFilePostfix);
                var downloadingFileSignatureCacheFilePath = GetCacheFilePath(localAppRoot, downloadingFileSignatureCacheFilePostfix);

                if (File.Exists(formalFileSignatureCacheFilePath))
                {
                    File.Delete(formalFileSignatureCacheFilePath);
                }
                if (File.Exists(downloadingFileSignatureCacheFilePath))
                {
                    File.Move(downloadingFileSignatureCacheFilePath, formalFileSignatureCacheFilePath);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("[CacheFilesStorage] Move downloading file signature cache file error, {0}", e.ToString());
            }
        }
        #endregion

    }
}
