/*
 * Finishes a download. Do installs the prepared files into the app directory, changes the
 * downloading signature cache to the formal one, then returns FastCheck's result. FastCheck
 * compares each path in the loaded signature cache with the files on disk by existence and size
 * only, without hashing, and extra files on disk do not make it fail.
 */
using MewCommon.Entity;
using System;
using System.Collections.Generic;
using System.IO;

namespace MewDownloader.BuildTask
{
    internal class DownloadPostprocessEntry
    {
        /// <summary>
        /// Exceptions from Install propagate out of Do, so a failed install stops before the cache
        /// is changed.
        /// </summary>
        public static bool Do(string localAppRoot)
        {
            //安装
            Install.Do(localAppRoot);
            //把下载中的文件签名文件从DownloadingCache目录转移到FileSignatureCache目录
            CacheFilesStorage.ChangeDownloadingFileSignatureCacheFileToFormal(localAppRoot);
            //快速检查本地应用目录的文件是否已经全部正确生成
            return FastCheck(localAppRoot);
        }

        public static bool FastCheck(string localAppRoot)
        {
            DirectoryInfo localAppDirInfo = new DirectoryInfo(localAppRoot);
            // Holds every file under the root, recursively, keyed by full path. The lookups below
            // are exact, case-sensitive matches on that string.
            FileInfo[] localAppFileInfoArray = localAppDirInfo.GetFiles("*", SearchOption.AllDirectories);
            Dictionary<string, long> localAppAbsolutePathToSizeMap = new Dictionary<string, long>();
            foreach (FileInfo fileInfo in localAppFileInfoArray)
            {
                localAppAbsolutePathToSizeMap[fileInfo.FullName] = fileInfo.Length;
            }

            //取出目标文件签名列表
            Dictionary<string, FileSignature> targetAbsolutePathToSignatureMap = CacheFilesStorage.LoadFileSignatureCacheFile(localAppRoot);
            if (null == targetAbsolutePathToSignatureMap)
            {
                Console.WriteLine("[AfterDownload.FastCheck.Error] The FileSignatureCache of [{0}] is null", localAppRoot);
                return false;
            }

            foreach (KeyValuePair<string, FileSignature> pair in targetAbsolutePathToSignatureMap)
            {
                // Cache keys join Dir in its Windows form, which FullName has in this system's.
                string path = pair.Key.Replace('\\', Path.DirectorySeparatorChar);
                // Fails on the first cache entry whose file is missing or whose length differs. An
                // empty cache passes.
                if (!localAppAbsolutePathToSizeMap.ContainsKey(path) || localAppAbsolutePathToSizeMap[path] != pair.Value.Size)
                {

                    Console.WriteLine("[AfterDownload.FastCheck.Error] {0} not pass the fast check", localAppRoot);
                    return false;
                }
            }

            Console.WriteLine("[AfterDownload.FastCheck.Info] {0} pass the fast check", localAppRoot);
            return true;
        }
    }
}
