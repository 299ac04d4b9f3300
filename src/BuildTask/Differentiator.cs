/*
 * Compares the files now in the local app directory with the target build's file list, and sorts
 * them into files to keep, update by blocks, rename from an existing local file, download as new,
 * or delete. Do runs the steps in a fixed order. Classify matches files by relative path, and the
 * leftovers on both sides are grouped by content signature so FigureOutFilesToRename can pair
 * them. Only what rename pairing did not use is then deleted or created. The steps share the
 * intermediate maps and empty them as they go, so the getters return meaningful lists only after
 * Do.
 */
using MewCommon.Entity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace MewDownloader.BuildTask
{
    internal class Differentiator
    {
        private string localAppRoot;
        private string downloadingDirectory;
        private List<FileData> localFileDataList;
        /// <summary>
        /// Keyed by Dir + Base. This is the caller's dictionary, not a copy, and Classify removes
        /// entries from it and then clears it.
        /// </summary>
        private Dictionary<string, FileData> relativePathToTargetFileDataMap;

        /// <summary>
        /// Maps a local file to the target file with the same path but a different signature.
        /// DiffBlocksOfFilesToUpdate reads it and then clears it.
        /// </summary>
        private Dictionary<FileData, FileData> filesToUpdateMap = new Dictionary<FileData, FileData>();
        /// <summary>
        /// Local files whose relative path is not in the target build, grouped by signature. Rename
        /// pairing removes entries from these lists, and whatever is left is deleted.
        /// </summary>
        private Dictionary<string, List<FileData>> signatureToOldLocalFileDataListMap = new Dictionary<string, List<FileData>>();
        /// <summary>
        /// Target files with no local file at the same path, grouped by signature. Rename pairing
        /// removes entries from these lists, and whatever is left is downloaded as new.
        /// </summary>
        private Dictionary<string, List<FileData>> signatureToNewTargetFileDataListMap = new Dictionary<string, List<FileData>>();

        // 最终产生的文件列表
        private List<FileToCreateData> filesToCreateList = new List<FileToCreateData>();  // 需要在 DownloadArea 创建的文件
        private List<FileToUpdateData> filesToUpdateList = new List<FileToUpdateData>();  // 需要对比块，然后尝试重命名或创建的文件
        private List<FileData> filesToKeepList = new List<FileData>();                    // 啥也不做，能在 AppArea 找到正确的文件

        private List<FileToRenameData> filesToRenameList = new List<FileToRenameData>();  // 说明在 AppArea 有此文件，但是因为目标是要移动或者重命名到 DownloadArea 的
        private List<string> filesToDeleteList = new List<string>();                      // 在 AppArea 找到的本地应用目录中的多余文件

        //部分本地多余的文件会被选择性重用，重用方法是从文件源拷贝，所以这里保存每一个要拷贝的路径
        private Dictionary<string, string[]> filesToCopyMap = new Dictionary<string, string[]>();

        //保存下载区域、应用区域的目录；传入当前本地应用的路径及信息，传入目标构建的全部信息
        public Differentiator(string inLocalAppRoot, List<FileData> inLocalFileDataList, Dictionary<string, FileData> inRelativePathToTargetFileDataMap)
        {
            localAppRoot = inLocalAppRoot;
            downloadingDirectory = DirectoryUtil.GetDownloadingDirectory(localAppRoot);
            localFileDataList = inLocalFileDataList;
            relativePathToTargetFileDataMap = inRelativePathToTargetFileDataMap;
        }

        //开始区分目标文件列表中的各项区别
        public void Do()
        {
            // Order matters. Classify fills the maps the later steps read. FigureOutFilesToRename
            // must run before the delete and create steps because it removes each paired entry
            // from both signature maps, so a reused local file is neither deleted nor downloaded
            // again.
            Classify();

            DiffBlocksOfFilesToUpdate(); // CPU 密集&填满信道
            FigureOutFilesToRename();
            FigureOutFilesToDelete();
            FigureOutFilesToCreate();
        }

        public long GetDownloadingDirectorySize()
        {
            return downloadingDirectorySize;
        }

        public List<FileToCreateData> GetFilesToCreateList()
        {
            return filesToCreateList;
        }

        public List<FileToUpdateData> GetFilesToUpdateList()
        {
            return filesToUpdateList;
        }

        public List<FileData> GetFilesToKeepList()
        {
            return filesToKeepList;
        }

        public List<FileToRenameData> GetFilesToRenameList()
        {
            return filesToRenameList;
        }

        public List<string> GetFilesToDeleteList()
        {
            return filesToDeleteList;
        }

        public Dictionary<string, string[]> GetFilesToCopyMap()
        {
            return filesToCopyMap;
        }

        /// <summary>
        /// Sum of the sizes added by DiffBlocksOfFilesToUpdate and FigureOutFilesToCreate, so it is
        /// zero until Do runs.
        /// </summary>
        private long downloadingDirectorySize;

        //分类
        private void Classify()
        {
            // Example: a local a.dll with the same signature as the target a.dll is kept, and a
            // changed b.dll goes to the update map. A local old.txt that the target lacks goes to
            // the old signature map. A target new.txt that no local file matched stays in the
            // target map for the second loop.
            foreach (FileData oldFileData in localFileDataList)
            {
                // Built the same way as the target map's keys, so both sides must use the same Dir
                // form for a path to match.
                string relativePath = oldFileData.Dir + oldFileData.Base;

                if (!relativePathToTargetFileDataMap.ContainsKey(relativePath))
                { //目标构建中没找到
                    AddMemberToSignatureToFileDataListMap(oldFileData, signatureToOldLocalFileDataListMap); //先暂时放着，以后看看能不能重命名重用
                }
                else //目标构建中有这个路径的文件
                {
                    FileData targetFileData = relativePathToTargetFileDataMap[relativePath];

                    if (FileData.IsSignatureSame(oldFileData, targetFileData))
                    { //文件签名一样，这个文件不用动了
                        filesToKeepList.Add(targetFileData);
                    }
                    else
                    { //目标构建中路径虽然一样，但文件签名不一样，需要按分块文件的排列进行下载
                        filesToUpdateMap[oldFileData] = targetFileData;
                    }

                    relativePathToTargetFileDataMap.Remove(relativePath); //处理过未来的目标中这一项就不存在了，本次构建不会主动下载这个位置的文件
                }
            }

            //将目标构建中未处理过的类目添加到 signatureToNewTargetFileDataListMap
            foreach (KeyValuePair<string, FileData> entry in relativePathToTargetFileDataMap)
            {
                AddMemberToSignatureToFileDataListMap(entry.Value, signatureToNewTargetFileDataListMap);
            }

            //剩下的文件过程都统一使用签名来描述
            localFileDataList.Clear();
            // This is the dictionary the caller passed in, so after Do the caller's target map is
            // empty too.
            relativePathToTargetFileDataMap.Clear();
        }

        /// <summary>
        /// Appends to the list for the file's signature, creating the list on first use. The list
        /// keeps insertion order, which decides which files FigureOutFilesToRename pairs first.
        /// </summary>
        private void AddMemberToSignatureToFileDataListMap(FileData fileData, Dictionary<string, List<FileData>> signatureToFileDataListMap)
        {
            string signature = FileData.ToFileSignatureString(fileData); // 签名由大小和 MD5 决定，即是根据文件本身内容的“指纹”，不受名称和位置的影响
            if (!signatureToFileDataListMap.ContainsKey(signature))
            {
                signatureToFileDataListMap[signature] = new List<FileData>();
            }
            signatureToFileDataListMap[signature].Add(fileData);
        }

        /// <summary>
        /// Builds one FileToUpdateData per changed file, with a flag per target block telling
        /// whether the local block at the same index already matches. A file marked UserConfig is
        /// skipped entirely and lands in no output list, so its local copy is neither replaced nor
        /// deleted.
        /// </summary>
        private void DiffBlocksOfFilesToUpdate()
        {
            foreach (var entry in filesToUpdateMap)
            {
                FileData oldFileData = entry.Key;
                FileData targetFileData = entry.Value;

                if (null != targetFileData.Attributes && targetFileData.Attributes.IsUserConfig) // 用户设置的文件当发生变更时游戏根据逻辑修改；不用热更新管
                {
                    Console.WriteLine("[BeforeDownload.Differentiator.Info] File {0} {1}{2} is UserConfig. Keep it unchanged.", targetFileData.EntityId, targetFileData.Dir, targetFileData.Base);
                    continue;
                }

                //记录每一块的不同情况
                bool[] blockDiffResultArray = new bool[targetFileData.BlockDataArray.Length];
                // Blocks are compared by position only. Example: the old file has 3 blocks and the
                // target has 5, blocks 0 and 2 match and block 1 differs, giving [true, false,
                // true, false, false]. Indices past the old file's length are always false.
                for (int i = 0; i < targetFileData.BlockDataArray.Length; i++)
                {
                    if (i < oldFileData.BlockDataArray.Length && BlockData.IsSignatureSame(oldFileData.BlockDataArray[i], targetFileData.BlockDataArray[i]))
                    { //块本身的签名没有改变
                        blockDiffResultArray[i] = true;
                    }
                    else
                    { //有至少1个字节的差异
                        blockDiffResultArray[i] = false;
                    }
                }

                string targetPathInAppRoot = localAppRoot + targetFileData.Dir + targetFileData.Base; // DF 处理文件时，转变位置依然是相对于 AppRoot 的，因为 AfterDownload.Install 最后会把它们挪动相对于 appRoot 挪动
                // Stored on the shared FileData, so later stages see the final location in
                // AppRoot.
                targetFileData.AppDirAbsolutePath = targetPathInAppRoot;
                // The downloading directory mirrors the relative layout, so moving it into
                // localAppRoot during install puts each file at its target path.
                string targetPathInDownloadingDir = downloadingDirectory + targetFileData.Dir + targetFileData.Base;
                FileToUpdateData fileToUpdateData = new FileToUpdateData(targetFileData, targetPathInDownloadingDir, blockDiffResultArray);
                filesToUpdateList.Add(fileToUpdateData);

                //累加下载区域需要的硬盘空间
                downloadingDirectorySize += fileToUpdateData.Size;
            }

            // Every entry is now either in filesToUpdateList or skipped as UserConfig.
            filesToUpdateMap.Clear();
            Console.WriteLine("[BeforeDownload.Differentiator.Info] There are {0} files need to update.", filesToUpdateList.Count);
        }

        /// <summary>
        /// Pairs leftover local files with leftover target files that have identical content
        /// signatures, in list order. Example: 2 local files and 3 target files share a signature,
        /// giving 2 renames, an empty local list, and 1 target file left for
        /// FigureOutFilesToCreate.
        /// </summary>
        private void FigureOutFilesToRename()
        {
            foreach (var entry in signatureToOldLocalFileDataListMap)
            {
                string signature = entry.Key;
                List<FileData> oldFileDataList = entry.Value;

                if (signatureToNewTargetFileDataListMap.ContainsKey(signature)) //确实有能够直接重名化的文件
                {
                    List<FileData> targetFileDataList = signatureToNewTargetFileDataListMap[signature];
                    while (0 < oldFileDataList.Count && 0 < targetFileDataList.Count)
                    {
                        //放入很多个到重命名列表
                        string targetPathInAppRoot = localAppRoot + targetFileDataList[0].Dir + targetFileDataList[0].Base; //重命名到相对于 AppRoot 的位置，因为后续 FileToRename 和 FileToUpdate 会应用相通的处理
                        // The entry carries the local file's data, and DownloadPreprocessEntry
                        // builds the source path from its Dir and Base.
                        filesToRenameList.Add(new FileToRenameData(oldFileDataList[0], targetPathInAppRoot));

                        oldFileDataList.RemoveAt(0);
                        targetFileDataList.RemoveAt(0);
                    }
                }
            }
        }

        /// <summary>
        /// Lists each local file left after rename pairing by its absolute path under localAppRoot.
        /// Kept, updated and renamed files are not in these lists.
        /// </summary>
        private void FigureOutFilesToDelete()
        {
            foreach (var entry in signatureToOldLocalFileDataListMap)
            {
                foreach (var fileData in entry.Value)
                {
                    filesToDeleteList.Add(localAppRoot + fileData.Dir + fileData.Base);
                }
            }
            signatureToOldLocalFileDataListMap.Clear();
            Console.WriteLine("[BeforeDownload.Differentiator.Info] There are {0} files need to delete.", filesToDeleteList.Count);
        }

        /// <summary>
        /// Each target file left after rename pairing is downloaded whole into the downloading
        /// directory and counted in full toward downloadingDirectorySize.
        /// </summary>
        private void FigureOutFilesToCreate()
        {
            foreach (var entry in signatureToNewTargetFileDataListMap)
            {
                foreach (var fileData in entry.Value)
                {
                    // Final location in AppRoot, set on the shared FileData as for updated files.
                    fileData.AppDirAbsolutePath = localAppRoot + fileData.Dir + fileData.Base;
                    string downloadingPath = downloadingDirectory + fileData.Dir + fileData.Base;
                    FileToCreateData fileToCreateData = new FileToCreateData(fileData, downloadingPath);
                    filesToCreateList.Add(fileToCreateData);

                    //累加下载区域需要的硬盘空间
                    downloadingDirectorySize += fileData.Size;
                }
            }

            signatureToNewTargetFileDataListMap.Clear();
            Console.WriteLine("[BeforeDownload.Differentiator.Info] There are {0} files need to create and download.", filesToCreateList.Count);
        }
    }
}
