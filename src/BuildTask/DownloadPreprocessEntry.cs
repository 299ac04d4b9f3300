/*
 * Prepares a download for one build. It makes sure the app and downloading directories exist,
 * gathers the target file list and the current local file list, diffs them, and checks that the
 * disk can hold what must be downloaded. The rename, copy and delete lists are saved to temporary
 * storage for the install step, and the create, update, keep and rename lists are returned to the
 * caller.
 */
using MewCommon.Entity;
using System.Collections.Generic;
using System.IO;

namespace MewDownloader.BuildTask
{
    //进行下载前预处理的入口
    internal class DownloadPreprocessEntry
    {
        public static DownloadPreprocessResult Do(string buildId, string localAppRoot, string[] depotIds)
        {
            //确保本地应用目录存在
            Directory.CreateDirectory(localAppRoot);

            //确保本地应用目录下的子目录存在
            Directory.CreateDirectory(DirectoryUtil.GetDownloadingDirectory(localAppRoot));

            //收集目标文件信息
            TargetFilesInformationCollector filesInformationCollector = new TargetFilesInformationCollector(buildId, localAppRoot, depotIds);
            filesInformationCollector.Do();
            // The collector stores failures instead of throwing them, so they are rethrown here to
            // stop preprocessing.
            if (null != filesInformationCollector.GetException())
            {
                throw filesInformationCollector.GetException();
            }
            Dictionary<string, FileData> relativePathToTargetFileDataMap = filesInformationCollector.GetRelativePathToTargetFileDataMap();

            //收集当前已有本地应用作为参照的文件信息
            long localTotalSize;
            List<FileData> localFileDataList;
            // Called after the collector's Do because the exclusions come from the depots it
            // loaded.
            LocalFilesInformationCollector.ObtainLocalFileDataArray(localAppRoot, filesInformationCollector.GetFileExclusions(), out localFileDataList, out localTotalSize, true);

            //区分目标文件信息和本地文件信息
            Differentiator differentiator = new Differentiator(localAppRoot, localFileDataList, relativePathToTargetFileDataMap);
            // Do empties relativePathToTargetFileDataMap, which is the collector's own dictionary.
            differentiator.Do();

            //检查剩余空间是否充足，因为差异化后需要下载的文件和隶属的目录结构已知，所以这时候再分析硬盘够不够用
            if (!DiskUtil.DiskStorageCheck(localAppRoot, differentiator.GetDownloadingDirectorySize()))
            {
                // Returned before any temporary file is saved, with the file lists left null.
                return new DownloadPreprocessResult()
                {
                    IsStorageEnough = false
                };
            }

            Dictionary<string, string> filesToRename = new Dictionary<string, string>();
            foreach( FileToRenameData fileToRenameData in differentiator.GetFilesToRenameList()){
                // Maps the local file's absolute path to its absolute target path in AppRoot.
                filesToRename[localAppRoot + fileToRenameData.Dir + fileToRenameData.Base] = fileToRenameData.TargetPath;
            }

            //将下载前期分析得出的一些文件列表暂存在文件中，为了节省内存；
            TempFilesStorage.SaveFilesToRename(localAppRoot, filesToRename);
            TempFilesStorage.SaveFilesToCopy(localAppRoot, differentiator.GetFilesToCopyMap());
            TempFilesStorage.SaveFilesToDelete(localAppRoot, differentiator.GetFilesToDeleteList());

            return new DownloadPreprocessResult()
            {
                IsStorageEnough = true,
                FileToCreateList = differentiator.GetFilesToCreateList(),
                FileToUpdateList = differentiator.GetFilesToUpdateList(),
                FileToKeepList = differentiator.GetFilesToKeepList(),
                FileToRenameList = differentiator.GetFilesToRenameList()
            };
        }
    }
}
