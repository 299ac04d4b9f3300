/*
 * Applies the plans saved during preprocessing to the app directory in this order: copy, delete,
 * move the downloading directory into the app root, then rename. The lists are read back from
 * temporary storage, so Do works from what DownloadPreprocessEntry saved, not from in-memory
 * state. Each step logs and rethrows the first failure, which stops the whole install and leaves
 * the later steps undone.
 */
using MewCommon.Restful;
using System;
using System.Collections.Generic;
using System.IO;

namespace MewDownloader.BuildTask
{
    internal class Install
    {
        public static void Do(string localAppRoot)
        {
            // 可以分多步来进行操作：
            //
            //     1. 拷贝
            //     2. 删除
            //     3. 移动
            //     4. 移动重命名

            //拷贝
            CopyFiles(localAppRoot);

            //删除
            DeleteFiles(localAppRoot);

            //移动
            DirectoryUtil.MoveDirectory(DirectoryUtil.GetDownloadingDirectory(localAppRoot), localAppRoot);

            //重命名
            RenameFiles(localAppRoot);
        }

        /// <summary>
        /// For each source, copies it to every listed target, creating missing parent directories
        /// and overwriting an existing file.
        /// </summary>
        private static void CopyFiles(string localAppRoot)
        {
            Dictionary<string, string[]> filesToCopyMap = TempFilesStorage.LoadFilesToCopy(localAppRoot);
            foreach (KeyValuePair<string, string[]> pair in filesToCopyMap)
            {
                FileInfo sourceFileInfo = new FileInfo(pair.Key);
                foreach (var targetPath in pair.Value)
                {
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)); //确保父文件夹存在
                        sourceFileInfo.CopyTo(targetPath, true);
                        Console.WriteLine("[AfterDownload.Install.Info] Copy {0} to {1} successfully.", sourceFileInfo.FullName, targetPath);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[AfterDownload.Install.Error] Copy {0} to {1} error, {2}", sourceFileInfo.FullName, targetPath, e.ToString());
                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Moves each reused local file from its old absolute path to its target path. A source
        /// that no longer exists is skipped without a message, and MoveTo fails if the target file
        /// already exists.
        /// </summary>
        private static void RenameFiles(string localAppRoot)
        {
            Dictionary<string, string> filesToRenameMap = TempFilesStorage.LoadFilesToRename(localAppRoot);
            foreach (var pair in filesToRenameMap)
            {
                string originPath = pair.Key;   //这个文件已经被全部正确完整安装到应用目录，但位置名称都不对
                string targetPath = pair.Value; //这是应用程序期望的，正确名称和位置

                if (File.Exists(originPath))
                {
                    try
                    {
                        FileInfo originFileInfo = new FileInfo(originPath);
                        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)); //确保父文件夹存在
                        originFileInfo.MoveTo(targetPath);
                        Console.WriteLine("[AfterDownload.Install.Info] Move {0} to {1} successfully.", originPath, targetPath);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[AfterDownload.Install.Error] Move {0} to {1} error, {2}", originPath, targetPath, e.ToString());

                        throw e;
                    }
                }
            }
        }

        /// <summary>
        /// Deletes each listed absolute path and skips paths that are already gone. Rename sources
        /// are not in this list, because rename pairing removes them before the delete list is
        /// built.
        /// </summary>
        private static void DeleteFiles(string localAppRoot)
        {
            List<string> filesToDeleteList = TempFilesStorage.LoadFilesToDelete(localAppRoot);
            foreach (string filePath in filesToDeleteList)
            {
                if (File.Exists(filePath))
                {
                    try
                    {
                        File.Delete(filePath);
                        Console.WriteLine("[AfterDownload.Install.Info] Delete file {0} successfully.", filePath);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("[AfterDownload.Install.Error] Delete file error, {0}", e.ToString());
                        throw e;
                    }
                }
            }
        }
    }
}
