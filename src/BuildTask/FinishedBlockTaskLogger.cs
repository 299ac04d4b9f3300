/*
 * Keeps a record of the block offsets a pipeline has finished in each file, so a restart can skip
 * them. The record is loaded from a temp file when the object is built, and entries for files no
 * longer on disk are emptied rather than removed. Add is locked and saves the whole record at most
 * about once per saveToFilePeriod milliseconds.
 */
using MewCommon.Entity;
using System;
using System.Collections.Generic;
using System.IO;

namespace MewDownloader.BuildTask
{
    class FinishedBlockTaskLogger
    {
        string localAppRoot;
        string pipelineName;
        DateTime lastSaveToFileTime = DateTime.Now;
        /// <summary>
        /// The save period in milliseconds, 1000, shared by all instances.
        /// </summary>
        static double saveToFilePeriod = 1000;
        Dictionary<string, HashSet<long>> record = new Dictionary<string, HashSet<long>>();
        readonly System.Object locker = new Object();

        public FinishedBlockTaskLogger(string inLocalAppRoot, string inPipelineName)
        {
            localAppRoot = inLocalAppRoot;
            pipelineName = inPipelineName;
            LoadRecordFromFile();
            RemoveInexistentFileRecord();
        }

        public void Add(BlockTask blockTask)
        {
            lock (locker)
            {
                foreach (var belongTo in blockTask.BelongToFiles)
                {
                    if (!record.ContainsKey(belongTo.FilePath))
                    {
                        record[belongTo.FilePath] = new HashSet<long>();
                    }
                    record[belongTo.FilePath].Add(belongTo.FileOffset);
                }

                // Example: if the last save was 600 ms ago, nothing is saved; at 1200 ms the whole
                // record is written and the timer resets.
                if ((DateTime.Now - lastSaveToFileTime).TotalMilliseconds > saveToFilePeriod)
                {
                    SaveRecordToFile();
                }
            }
        }

        /// <summary>
        /// Returns true only if every file and offset of the block is recorded. A block with no
        /// BelongToFiles returns true.
        /// </summary>
        public bool IsBlockTaskIncluded(BlockTask blockTask)
        {
            foreach (var belongTo in blockTask.BelongToFiles)
            {
                var filePath = belongTo.FilePath;
                var offset = belongTo.FileOffset;
                if (!record.ContainsKey(filePath))
                {
                    return false;
                }
                if (!record[filePath].Contains(offset))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<string, HashSet<long>> GetRecord()
        {
            return record;
        }

        void LoadRecordFromFile()
        {
            var newRecord = TempFilesStorage.LoadFinishedBlockTaskLogger(localAppRoot, pipelineName);
            if (null != newRecord)
            {
                record = newRecord;
            }
        }

        /// <summary>
        /// The keys are collected first, because the dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        void RemoveInexistentFileRecord()
        {
            var inexistentRecordFileSet = new List<string>();
            foreach (var item in record)
            {
                if (!File.Exists(item.Key))
                {
                    inexistentRecordFileSet.Add(item.Key);
                }
            }
            foreach (var inexistentRecordFile in inexistentRecordFileSet)
            {
                record[inexistentRecordFile] = new HashSet<long>();
            }
        }

        void SaveRecordToFile()
        {
            TempFilesStorage.SaveFinishedBlockTaskLogger(localAppRoot, pipelineName, record);
            lastSaveToFileTime = DateTime.Now;
        }
    }
}
