/*
 * Groups block tasks of one file so VerifyBlockPipeline can read them all with one disk read.
 */
using MewCommon.Entity;
using System.Collections.Generic;

namespace MewDownloader.BuildTask
{
    class ReadTask
    {
        public string FilePath { get; set; }

        public List<BlockTask> BlockTaskList { get; set; }

        public ReadTask(string filePath, List<BlockTask> blockTaskList)
        {
            FilePath = filePath;
            BlockTaskList = blockTaskList;
        }
    }
}
