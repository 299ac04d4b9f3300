/*
 * Builds read tasks for blocks of files that are kept or renamed, so the inherited verify pipeline
 * can read them from the app directory and check them. Blocks already in the finished-task log are
 * counted as finished and left out. The remaining blocks of a file are grouped into runs of
 * consecutive blocks, each holding at most maxOnceReadBlockCount blocks.
 */
using MewCommon.Entity;
using System;
using System.Collections.Generic;

namespace MewDownloader.BuildTask {
  class OnlyVerifyBlockPipeline : VerifyBlockPipeline {

    public void InitContext(
      string localAppRoot,
      List<FileData> inFileToKeepList,
      List<FileToRenameData> inFileToRenameList,
      DiskIO inDiskIO) {
      InitContext(localAppRoot, "only_verify_block_pipeline", inDiskIO, false);
      this.fileToKeepList = inFileToKeepList;
      this.fileToRenameList = inFileToRenameList;
    }

    public override void Preprocess() {
      PreprocessFileToKeepList();
      PreprocessFileToRenameList();
      if (readTaskQueue.Count == 0) {
        Console.WriteLine("[BuildTask.OnlyVerifyBlockPipeline.Info] No old blocks to verify");
        NoBlocksToHandle();
        return;
      }
    }

    void PreprocessFileToKeepList() {
      if (fileToKeepList == null) {
        return;
      }
      foreach (var file in fileToKeepList) {
        PreprocessOneFile(file);
      }
      // Cleared so a second Preprocess does not queue the same files again.
      fileToKeepList.Clear();
    }

    void PreprocessFileToRenameList() {
      if (fileToRenameList == null) {
        return;
      }
      foreach (var fileToRename in fileToRenameList) {
        // A rename entry is treated as a plain FileData here, so its blocks are read from its
        // AppDirAbsolutePath.
        PreprocessOneFile(fileToRename);
      }
      fileToRenameList.Clear();
    }

    void PreprocessOneFile(FileData fileData) {
      List<BlockTask> blockTaskList = new List<BlockTask>();
      for (int i = 0; i < fileData.BlockDataArray.Length; ++i) {
        BlockTask blockTask = BlockData.ToBlockTask(fileData.BlockDataArray[i], i, fileData.AppDirAbsolutePath, fileData.Size);
        totalSize += blockTask.Size;
        if (finishedBlockTaskLogger.IsBlockTaskIncluded(blockTask)) {
          finishedSize += blockTask.Size;
          // A finished block breaks the run, so each read task covers consecutive blocks. With a
          // limit of 4 and block 2 finished among blocks 0 to 5, the tasks are [0, 1] and [3, 4,
          // 5].
          if (blockTaskList.Count != 0) {
            readTaskQueue.Enqueue(new ReadTask(fileData.AppDirAbsolutePath, blockTaskList));
            blockTaskList = new List<BlockTask>();
          }
          continue;
        }
        blockTaskList.Add(blockTask);
        if (maxOnceReadBlockCount <= blockTaskList.Count) {
          readTaskQueue.Enqueue(new ReadTask(fileData.AppDirAbsolutePath, blockTaskList));
          blockTaskList = new List<BlockTask>();
        }
      }
      // Flushes the last partial run at the end of the file.
      if (blockTaskList.Count != 0) {
        readTaskQueue.Enqueue(new ReadTask(fileData.AppDirAbsolutePath, blockTaskList));
      }
    }

    List<FileData> fileToKeepList;
    List<FileToRenameData> fileToRenameList;
  }
}
