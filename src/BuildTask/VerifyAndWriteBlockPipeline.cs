/*
 * Builds read tasks for blocks of updated files that are kept from the installed copy, which are
 * marked by a true flag. Each task reads from the file's app directory, while its block tasks
 * target the downloading directory, so the inherited pipeline can verify the old blocks and write
 * them into the new file. Blocks already logged as finished are counted in the totals and skipped.
 */
using MewCommon.Entity;
using System;
using System.Collections.Generic;

namespace MewDownloader.BuildTask {
  class VerifyAndWriteBlockPipeline : VerifyBlockPipeline {
    string localAppRoot;
    List<FileToUpdateData> fileToUpdateList;

    public void InitContext(
      string inLocalAppRoot,
      List<FileToUpdateData> inFileToUpdateList,
      DiskIO inDiskIO) {
      InitContext(inLocalAppRoot, "verify_and_write_block_pipeline", inDiskIO, true);
      this.localAppRoot = inLocalAppRoot;
      this.fileToUpdateList = inFileToUpdateList;
    }

    public override void Preprocess() {
      PreprocessFileToUpdateList();
      if (readTaskQueue.Count == 0) {
        Console.WriteLine("[BuildTask.VerifyAndWriteBlockPipeline.Info] No old blocks to verify and write");
        NoBlocksToHandle();
        return;
      }
    }

    void PreprocessFileToUpdateList() {
      if (fileToUpdateList == null) {
        return;
      }
      foreach (var fileToUpdate in fileToUpdateList) {
        // This list is not cleared after use, unlike the lists in the other pipelines.
        PreprocessOneFile(fileToUpdate);
      }
    }

    void PreprocessOneFile(FileToUpdateData fileToUpdate) {
      List<BlockTask> blockTaskList = new List<BlockTask>();
      for (int i = 0; i < fileToUpdate.UpdateFlagArray.Length; ++i) {
        // A block to download breaks the current run, because only consecutive kept blocks share
        // one read.
        if (!fileToUpdate.UpdateFlagArray[i]) {
          if (blockTaskList.Count != 0) {
            readTaskQueue.Enqueue(new ReadTask(fileToUpdate.AppDirAbsolutePath, blockTaskList));
            blockTaskList = new List<BlockTask>();
          }
          continue;
        }

        // The target path is the downloading copy, so verified old blocks land next to the newly
        // downloaded ones.
        BlockTask blockTask = BlockData.ToBlockTask(fileToUpdate.BlockDataArray[i], i, fileToUpdate.DownloadingDirAbsolutePath, fileToUpdate.Size);
        totalSize += blockTask.Size;
        if (finishedBlockTaskLogger.IsBlockTaskIncluded(blockTask)) {
          finishedSize += blockTask.Size;
          if (blockTaskList.Count != 0) {
            readTaskQueue.Enqueue(new ReadTask(fileToUpdate.AppDirAbsolutePath, blockTaskList));
            blockTaskList = new List<BlockTask>();
          }
          continue;
        }
        blockTaskList.Add(blockTask);
        // Caps a read at maxOnceReadBlockCount blocks: with a limit of 2, kept blocks 0 to 4 give
        // [0, 1], [2, 3] and [4].
        if (maxOnceReadBlockCount <= blockTaskList.Count) {
          readTaskQueue.Enqueue(new ReadTask(fileToUpdate.AppDirAbsolutePath, blockTaskList));
          blockTaskList = new List<BlockTask>();
        }
      }
      if (blockTaskList.Count != 0) {
        readTaskQueue.Enqueue(new ReadTask(fileToUpdate.AppDirAbsolutePath, blockTaskList));
      }
    }
  }
}
