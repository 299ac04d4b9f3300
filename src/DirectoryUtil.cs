/*
 * Builds the staging folder path beside an app folder and moves a directory tree onto a target. It
 * either moves the whole folder with Directory.Move or merges file by file. The merge runs when
 * the target already holds files: each source file replaces any target file of the same name, and
 * then the source tree is deleted. Each single move is handed to
 * Util.TrySeveralTimesPeriodicallyUtilSuccess with the count and period below.
 */
using MewCommon;
using System;
using System.IO;
using System.Linq;
using Util = MewCommon.Util;

namespace MewDownloader
{
    class DirectoryUtil
    {
        /// <summary>
        /// The attempt count and the gap in milliseconds are passed to
        /// Util.TrySeveralTimesPeriodicallyUtilSuccess for every move.
        /// </summary>
        private const int retryCount = 6;

        //5 second
        private const int retryMillisecondsPeriod = 5000;

        #region  GetDownloadingDirectory
        /// <summary>
        /// Example: "D:\Games\App\" becomes "D:\Games\App_downloading\", a sibling of the app
        /// folder that ends in a backslash.
        /// </summary>
        public static string GetDownloadingDirectory(string localAppRoot)
        {
            localAppRoot = new DirectoryInfo(localAppRoot).FullName;
            return $"{localAppRoot.TrimEnd(new[] { '\\', ' ', Path.DirectorySeparatorChar })}_downloading\\";
        }
        #endregion

        #region MoveDirectory
        /// <summary>
        /// Errors are logged and rethrown, so callers see every failure. That includes a failure
        /// midway through a merge, when some files have already moved.
        /// </summary>
        public static void MoveDirectory(string source, string target)
        {
            try
            {
                var sourcePath = source.TrimEnd(new[] { '\\', ' ' });
                var targetPath = target.TrimEnd(new[] { '\\', ' ' });
                //如果目标路径不存在,则直接调用Directory.Move方法
                if (!Directory.Exists(target))
                {
                    TryMoveDirectorySeveralTimesPeriodicallyUtilSuccess(source, target);
                    return;
                }

                //如果目标路径存在,但是目录为空,则直接调用Directory.Move方法
                var numberOfFilesExistInTargetPath = Directory.GetFiles(targetPath, "*", SearchOption.AllDirectories).Length;
                if (numberOfFilesExistInTargetPath == 0)
                {
                    // Directory.Move refuses an existing target, so a target that holds only empty
                    // folders is removed whole before the move.
                    Directory.Delete(target, true);
                    TryMoveDirectorySeveralTimesPeriodicallyUtilSuccess(source, target);
                    return;
                }

                //如果目标存在,但是目录不为空
                //(1)先创建目标目录
                //(2)将源文件移动到对应的目标文件
                var fileList = Directory.EnumerateFiles(sourcePath, "*", SearchOption.AllDirectories);
                // Grouping by folder means each target folder is created once. A folder with no
                // files yields no group, so empty source folders are not recreated in the target.
                var fileListGroupbyDirectory = fileList.GroupBy(s => Path.GetDirectoryName(s));
                foreach(var subFilesGroupbyDirectory in fileListGroupbyDirectory)
                {
                    var subDirectorySourcePath = subFilesGroupbyDirectory.Key;
                    // Maps a source folder onto the target by text replacement. For example, with
                    // source "D:\App_downloading" and target "D:\App", the folder
                    // "D:\App_downloading\bin" becomes "D:\App\bin".
                    var subDirectoryTargetPath = subDirectorySourcePath.Replace(sourcePath, targetPath);
                    Directory.CreateDirectory(subDirectoryTargetPath);
                    foreach(var sourceFile in subFilesGroupbyDirectory)
                    {
                        var targetFile = Path.Combine(subDirectoryTargetPath, Path.GetFileName(sourceFile));
                        // File.Move won't overwrite, so any old file is deleted before the move.
                        if(File.Exists(targetFile))
                        {
                            File.Delete(targetFile);
                        }
                        TryMoveFileSeveralTimesPeriodicallyUtilSuccess(sourceFile, targetFile);
                    }
                }
                //删除原文件
                Directory.Delete(source, true);               
            }
            catch (Exception e)
            {
                Console.WriteLine("[DirectoryUtil.MoveDirectory.Error]  Move directory from [{0}] to [{1}] error, [{2}]",
                    source, target, e.ToString());
                throw e;
            }
        }

        private static void TryMoveDirectorySeveralTimesPeriodicallyUtilSuccess(string source, string target)
        {
            Util.TrySeveralTimesPeriodicallyUtilSuccess(retryCount, retryMillisecondsPeriod,
                                                        () =>
                                                        {
                                                            Directory.Move(source, target);
                                                        });
        }

        private static void TryMoveFileSeveralTimesPeriodicallyUtilSuccess(string source, string target)
        {
            Util.TrySeveralTimesPeriodicallyUtilSuccess(retryCount, retryMillisecondsPeriod,
                                                        () =>
                                                        {
                                                            File.Move(source, target);
                                                        });
        }
        #endregion
    }
}
