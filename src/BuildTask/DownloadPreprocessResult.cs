/*
 * Carries the outcome of download preprocessing. When DownloadPreprocessEntry reports too little
 * storage it sets only IsStorageEnough, so the lists are null.
 */
using MewCommon.Entity;
using System.Collections.Generic;

namespace MewDownloader.BuildTask
{
    internal class DownloadPreprocessResult
    {
        public bool IsStorageEnough { get; set; }

        public List<FileToCreateData> FileToCreateList { get; set; }

        public List<FileToUpdateData> FileToUpdateList { get; set; }

        public List<FileData> FileToKeepList { get; set; }

        public List<FileToRenameData> FileToRenameList { get; set; }
    }
}
