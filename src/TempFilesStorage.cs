/*
 * Stores resume state for an update in a temp folder beside the app folder. The state is a list of
 * files to copy, a list to delete and a list to rename, plus block-task logs stored under file
 * names the caller chooses. Every path comes from GetTempFileDir, and each load or save parses or
 * writes its file through Util. AreAllTempFilesExist reports whether all three lists are present,
 * and DeleteTempFileDir removes the whole folder together with every log in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using MewCommon;
using MewCommon.Entity;

namespace MewDownloader
{
    public class TempFilesStorage
    {
        /// <summary>
        /// The postfix ends in a backslash, so file names can be appended directly to the folder
        /// path.
        /// </summary>
        const string tempFileDirPostfix = "_temp\\";
        const string filesToCopy = "files_to_copy";
        const string filesToDelete = "files_to_delete";
        const string filesToRename = "files_to_rename";
        #region  GetTempFileDir、GetFilesToCopyPath、GetFilesToDeletePath、GetFilesToRenamePath
        static string GetTempFileDir(string localAppRoot)
        {
            localAppRoot = new DirectoryInfo(localAppRoot).FullName;
            // Example: "D:\Games\App\" gives "D:\Games\App_temp\", so the copy list is at
            // "D:\Games\App_temp\files_to_copy".
            return $"{localAppRoot.TrimEnd(new[] { '\\', ' ', Path.DirectorySeparatorChar })}{tempFileDirPostfix}";
        }
        static string GetFilesToCopyPath(string localAppRoot)
        {
            return $"{GetTempFileDir(localAppRoot)}{filesToCopy}";
        }
        static string GetFilesToDeletePath(string localAppRoot)
        {
            return $"{GetTempFileDir(localAppRoot)}{filesToDelete}";
        }
        static string GetFilesToRenamePath(string localAppRoot)
        {
            return $"{GetTempFileDir(localAppRoot)}{filesToRename}";
        }

        #endregion
        #region Load resume files

        public static Dictionary<string, string[]> LoadFilesToCopy(string localAppRoot)
        {
            var filePath = GetFilesToCopyPath(localAppRoot);
            return Util.ReadAndParseFile<Dictionary<string, string[]>>(filePath);
        }

        public static List<string> LoadFilesToDelete(string localAppRoot)
        {
            var filePath = GetFilesToDeletePath(localAppRoot);
            return Util.ReadAndParseFile<List<string>>(filePath);
        }
        public static Dictionary<string, string> LoadFilesToRename(string localAppRoot)
        {
            var filePath = GetFilesToRenamePath(localAppRoot);
            return Util.ReadAndParseFile<Dictionary<string, string>>(filePath);
        }

        /// <summary>
        /// The file name comes from the caller, so several block-task logs can share the temp
        /// folder. Each log maps a string key to a set of long values.
        /// </summary>
        public static Dictionary<string, HashSet<long>> LoadFinishedBlockTaskLogger(string localAppRoot, string tempFileName)
        {
            var filePath = $"{GetTempFileDir(localAppRoot)}{tempFileName}";
            return Util.ReadAndParseFile<Dictionary<string, HashSet<long>>>(filePath);
        }
        #endregion

        #region Save resume files

        public static void SaveFilesToCopy(string localAppRoot, Dictionary<string, string[]> value)
        {
            var filePath = GetFilesToCopyPath(localAppRoot);
            Util.WriteDataToFile(filePath, value);
        }

        public static void SaveFilesToDelete(string localAppRoot, List<string> value)
        {
            var filePath = GetFilesToDeletePath(localAppRoot);
            Util.WriteDataToFile(filePath, value);
        }

        public static void SaveFilesToRename(string localAppRoot, Dictionary<string, string> value)
        {
            var filePath = GetFilesToRenamePath(localAppRoot);
            Util.WriteDataToFile(filePath, value);
        }

        public static void SaveFinishedBlockTaskLogger(string localAppRoot, string tempFileName, Dictionary<string, HashSet<long>> value)
        {
            var filePath = $"{GetTempFileDir(localAppRoot)}{tempFileName}";
            Util.WriteDataToFile(filePath, value);
        }
        #endregion

        #region AreAllTempFilesExist
        public static bool AreAllTempFilesExist(string localAppRoot)
        {
            // All three lists must exist. Block-task logs are not checked, so a true result says
            // nothing about them.
            return File.Exists(GetFilesToCopyPath(localAppRoot)) &&
                   File.Exists(GetFilesToDeletePath(localAppRoot)) &&
                   File.Exists(GetFilesToRenamePath(localAppRoot));
        }
        #endregion

        #region DeleteDownloadTempFile
        public static void DeleteTempFileDir(string localAppRoot)
        {
            try
            {
                var tempFileDir = GetTempFileDir(localAppRoot);
                // The recursive delete removes the lists and the block logs together. A missing
                // folder or a locked file is only logged, not thrown.
                Directory.Delete(tempFileDir, true);
                Console.WriteLine("[TempFilesStorage.Info] Delete temp file dir, {0}", tempFileDir);
            }
            catch (Exception e)
            {
                Console.WriteLine("[TempFilesStorage.Error] Delete download temp file error, {0}", e.ToString());
            }   
        }
        #endregion

    }
}
