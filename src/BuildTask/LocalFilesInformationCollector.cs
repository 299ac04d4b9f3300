/*
 * Scans every file under the app folder, skipping exclusions, and builds a FileData for each one
 * with MD5 and SHA-1 signatures per block. If the signature cache has an entry for the file's full
 * path with the same size, those blocks are reused; otherwise the file is read and hashed in
 * 1048576-byte blocks. totalSize is the sum of the included files' sizes.
 */
using MewCommon;
using MewCommon.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace MewDownloader.BuildTask
{
    public class LocalFilesInformationCollector
    {
        public static void ObtainLocalFileDataArray(string localAppRoot, string[] fileExclusions,
            out List<FileData> localFileDataList, out long totalSize, bool isUseCache = true)
        {
            Console.WriteLine("[FileUtil.ObtainlocFileDatas] Please wait for several minutes, analyzing the local file now.");
            DirectoryInfo root = new DirectoryInfo(localAppRoot);
            FileInfo[] fileInfos = root.GetFiles("*", SearchOption.AllDirectories);

            localFileDataList = new List<FileData>();
            totalSize = 0;

            var cacheFileMap = new Dictionary<string, FileSignature>();
            if (isUseCache)
            {
                var loadCacheResult = CacheFilesStorage.LoadFileSignatureCacheFile(localAppRoot);
                if (null != loadCacheResult)
                {
                    cacheFileMap = loadCacheResult;
                }
            }
            for (int i = 0; i < fileInfos.Length; i++)
            {
                // Exists is checked again because a file can disappear between listing and
                // processing.
                if (fileInfos[i].Exists && !Util.IsInFileExclusions(fileInfos[i].FullName, fileExclusions, localAppRoot))
                {
                    FileData locFileData;
                    FileSignature fileSignature;
                    // Size is the only check against the cache, so a file whose contents changed
                    // but kept its size reuses its cached blocks.
                    if (cacheFileMap.TryGetValue(fileInfos[i].FullName, out fileSignature) &&
                        fileInfos[i].Length == fileSignature.Size)
                    {
                        locFileData = FileSignature.ToFileData(fileSignature);
                    }
                    else
                    {
                        locFileData = new FileData();
                        locFileData.BlockDataArray = ObtainLocalBlockData(fileInfos[i]);
                    }
                    locFileData.Size = fileInfos[i].Length;
                    locFileData.Base = fileInfos[i].Name;
                    locFileData.AppDirAbsolutePath = fileInfos[i].FullName;
                    // Example: with root C:\app, a file in C:\app\sub gets Dir "\sub\", and a file
                    // directly in C:\app gets "".
                    if (fileInfos[i].DirectoryName.Length <= localAppRoot.Length)
                    {
                        locFileData.Dir = "";
                    }
                    else
                    {
                        locFileData.Dir = fileInfos[i].DirectoryName.Substring(localAppRoot.Length).Replace(Path.DirectorySeparatorChar, '\\') + "\\";
                    }
                    totalSize += locFileData.Size;
                    localFileDataList.Add(locFileData);
                }
            }
            Console.WriteLine("[FileUtil.ObtainlocFileDatas] Finish scan local files, the number of files to handle is {0}.", localFileDataList.Count);
        }

        static BlockData[] ObtainLocalBlockData(FileInfo fileInfo)
        {
            int blockCount = Util.CalcBlockCountByFileSize(fileInfo.Length);

            BlockData[] blockDataArray = new BlockData[blockCount];

            using var fs = new FileStream(fileInfo.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1048576);

            // Every block except the last one is read as a full 1048576 bytes.
            int readCount = 1048576;
            var readBuffer = new byte[readCount];
            for (int blockId = 0; blockId < blockCount; blockId++)
            {
                BlockData blockData = new BlockData();
                if (blockCount - 1 == blockId)
                {
                    // Example: a 2621440-byte file split into three blocks gets a last block of
                    // 2621440 - 2097152 = 524288 bytes, and the smaller buffer keeps the hash from
                    // covering stale bytes.
                    readCount = (int)(fileInfo.Length - 1048576L * blockId);
                    readBuffer = new byte[readCount];
                }
                fs.Read(readBuffer, 0, readCount);

                var md5Hash = MD5.Create();
                var md5Result = md5Hash.ComputeHash(readBuffer);
                // BitConverter gives uppercase hex pairs joined by dashes, such as "0A-1B", and
                // removing the dashes leaves "0A1B".
                blockData.Md5 = BitConverter.ToString(md5Result).Replace("-", "");

                var sha1Hash = SHA1.Create();
                var sha1Result = sha1Hash.ComputeHash(readBuffer);
                blockData.Sha1 = BitConverter.ToString(sha1Result).Replace("-", "");

                blockData.Size = readCount;
                blockDataArray[blockId] = blockData;
            }
            fs.Close();
            return blockDataArray;
        }
    }
}
