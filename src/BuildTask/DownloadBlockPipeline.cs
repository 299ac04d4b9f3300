/*
 * Turns the files to create and the files to update into a queue of block downloads, and feeds
 * each downloaded block to the verify queue inherited from the base pipeline. Preprocess must run
 * after InitContext and before Start: it merges blocks with the same id into one task, skips
 * blocks the finished-task logger already holds and adds their sizes to the progress totals. Start
 * runs a loop on a worker task that hands blocks to Download. A failed block is queued again with
 * a higher retry count, and the loop is restarted if it had run dry. Sizes of recent downloads
 * feed GetNetworkRate.
 */
using MewCommon.Entity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MewDownloader.BuildTask {
  class DownloadBlockPipeline : BasePipeline {
    List<FileToCreateData> fileToCreateList;
    List<FileToUpdateData> fileToUpdateList;

    public void InitContext(
      string localAppRoot,
      List<FileToCreateData> inFileToCreateList,
      List<FileToUpdateData> inFileToUpdateList,
      DiskIO diskIO) {
      // The name and the flag go to the base pipeline; the maps and queues are replaced so a
      // reused pipeline starts empty.
      InitContext(localAppRoot, "new_download_block_pipeline", diskIO, true);
      this.fileToCreateList = inFileToCreateList;
      this.fileToUpdateList = inFileToUpdateList;
      waitingDownloadBlockMap = new Dictionary<string, BlockTask>();
      waitingDownloadBlockQueue = new ConcurrentQueue<BlockTask>();
      recentDownloadedSizeItemQueue = new ConcurrentQueue<SizeItem>();
    }

    public override void Start(System.Threading.CancellationToken newCancellationToken) {
      // A second Start while running is ignored, so only one download loop and one verify loop are
      // started here.
      if (isRunning) {
        return;
      }
      isRunning = true;
      this.cancellationToken = newCancellationToken;
      HandleDownloadQueue();
      HandleVerifyQueue();
    }

    void HandleDownloadQueue() {
      Task.Run(() => {
        // The loop ends once the queue is empty; new blocks that arrive later need a new call,
        // which OnBlockTaskError makes.
        while (isRunning
          && !IsWaitingDownloadBlockQueueEmpty()) {
          BlockTask blockTask;
          if (!waitingDownloadBlockQueue.TryDequeue(out blockTask)) {
            // Another reader took the last item between the emptiness check and the dequeue, so
            // this loop simply ends.
            return;
          }
          Download.WaitForGetDownloadExecuterPoolAndDownloadBlockAsync(blockTask,
            OnDownloadBlockSuccessfully,
            OnBlockTaskError);
        }
      });
    }

    /// <summary>
    /// Called from Download's worker task, so several of these can run at once; both targets are
    /// thread-safe collections.
    /// </summary>
    void OnDownloadBlockSuccessfully(BlockVerifyData blockVerifyData) {
      if (blockVerifyData == null) {
        return;
      }
      this.waitingVerifyBlockQueue.Add(blockVerifyData);
      // Each entry is stamped with the current time so GetNetworkRate can count only the last
      // three seconds.
      recentDownloadedSizeItemQueue
        .Enqueue(new SizeItem(blockVerifyData.BlockTask.EntityId, blockVerifyData.BlockTask.Size, DateTime.Now));
    }

    /// <summary>
    /// The emptiness check comes before the enqueue: only when the download loop has likely ended
    /// is a new one started, so an active loop is not doubled. The check and the enqueue hold the
    /// lock that the loop's own emptiness check takes, so the loop can't end between them.
    /// </summary>
    protected override void OnBlockTaskError(BlockTaskError error) {
      bool isQueueEmpty = false;
      BlockTask blockTask = error.BlockTask;
      // Raising the count makes the next attempt use the next URL in the block's list.
      blockTask.RetryCount++;
      lock (waitingDownloadBlockQueueLocker) {
        if (waitingDownloadBlockQueue.Count == 0) {
          isQueueEmpty = true;
        }
        waitingDownloadBlockQueue.Enqueue(blockTask);
      }
      if (isQueueEmpty) {
        HandleDownloadQueue();
      }
    }

    bool IsWaitingDownloadBlockQueueEmpty() {
      lock (waitingDownloadBlockQueueLocker) {
        return waitingDownloadBlockQueue.Count == 0;
      }
    }

    public override void Preprocess() {
      // Both lists fill the map first, so a block shared by a created and an updated file is
      // downloaded once.
      PreprocessFileToUpdateList();
      PreprocessFileToCreateList();
      WaitingDownloadBlockMapToQueue();
      if (waitingDownloadBlockQueue.Count == 0) {
        Console.WriteLine("[BuildTask.NewDownloadBlockPipeline.Info] No blocks to download");
        NoBlocksToHandle();
        return;
      }
    }

    /// <summary>
    /// Every block of a new file is queued. A zero-size file is created on disk here, because no
    /// block write may ever create it.
    /// </summary>
    void PreprocessFileToCreateList() {
      if (fileToCreateList == null) {
        return;
      }
      foreach (var fileToCreate in fileToCreateList) {
        string filePath = fileToCreate.DownloadingDirAbsolutePath;
        if (fileToCreate.Size == 0) {
          CreateEmptyFile(filePath);
        }
        for (int i = 0; i < fileToCreate.BlockDataArray.Length; ++i) {
          AddToWaitingDownloadBlockMap(MakeBlockTaskWithUrls(
            fileToCreate.BlockDataArray[i], i, filePath, fileToCreate.Size));
        }
      }
      // Cleared so a second Preprocess does not queue the same files again; the update list is
      // left as is.
      fileToCreateList.Clear();
    }

    void PreprocessFileToUpdateList() {
      if (fileToUpdateList == null) {
        return;
      }
      foreach (var fileToUpdate in fileToUpdateList) {
        string filePath = fileToUpdate.DownloadingDirAbsolutePath;
        if (fileToUpdate.Size == 0) {
          CreateEmptyFile(filePath);
        }
        for (int i = 0; i < fileToUpdate.UpdateFlagArray.Length; ++i) {
          // A true flag marks a block that is not downloaded here; only false entries are queued.
          if (fileToUpdate.UpdateFlagArray[i]) {
            continue;
          }
          AddToWaitingDownloadBlockMap(MakeBlockTaskWithUrls(
            fileToUpdate.BlockDataArray[i], i, filePath, fileToUpdate.Size));
        }
      }
    }

    /// <summary>
    /// Totals count every unique block, e.g. three blocks of 4 MB with one already logged as
    /// finished give totalSize 12 MB, finishedSize 4 MB and two queued tasks.
    /// </summary>
    void WaitingDownloadBlockMapToQueue() {
      foreach (var entry in waitingDownloadBlockMap) {
        totalSize += entry.Value.Size;
        if (finishedBlockTaskLogger.IsBlockTaskIncluded(entry.Value)) {
          finishedSize += entry.Value.Size;
          continue;
        }
        waitingDownloadBlockQueue.Enqueue(entry.Value);
      }
      waitingDownloadBlockMap.Clear();
    }

    void CreateEmptyFile(string filePath) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(filePath));
        File.Create(filePath).Dispose();
      }
      catch (Exception e) {
        Console.WriteLine("[BuildTask.NewDownloadBlockPipeline.Error] create empty file {0} error, {1}",
          filePath, e.ToString());
        // Rethrows after logging, so a failure here stops Preprocess.
        throw e;
      }
    }

    void AddToWaitingDownloadBlockMap(BlockTask blockTask) {
      // A duplicate id keeps the first task and only appends the new owner files, so one download
      // serves every file that holds the block.
      if (!waitingDownloadBlockMap.ContainsKey(blockTask.EntityId)) {
        waitingDownloadBlockMap[blockTask.EntityId] = blockTask;
        return;
      }
      waitingDownloadBlockMap[blockTask.EntityId].BelongToFiles.AddRange(blockTask.BelongToFiles);
    }

    BlockTask MakeBlockTaskWithUrls(BlockData blockData, int number, string filePath, long fileSize) {
      BlockTask blockTask = BlockData.ToBlockTask(blockData, number, filePath, fileSize);
      blockTask.Urls = GetBlockUrls(blockData);
      return blockTask;
    }

    static string[] GetBlockUrls(BlockData blockData) {
      string httpsUrl, httpUrl;
      ItemSourceData.ToUrls(blockData.ItemSourceDataArray, blockData.EntityId, out httpsUrl, out httpUrl);
      // An explicit URL on the block replaces the https URL built from the source data, while the
      // http one is kept.
      if (!String.IsNullOrEmpty(blockData.Url)) {
        httpsUrl = blockData.Url;
      }
      return UrlUtil.SortUrls(httpsUrl, httpUrl);
    }

    /// <summary>
    /// Bytes per second over a three-second window: 6,000,000 bytes downloaded in the last 3000 ms
    /// give 6,000,000 / 3000 * 1000 = 2,000,000.
    /// </summary>
    public double GetNetworkRate() {
      UpdateRecentDownloadedSizeItemQueue();
      long recentDownloadedSize = 0;
      SizeItem[] sizeItems = recentDownloadedSizeItemQueue.ToArray();
      foreach (var item in sizeItems) {
        recentDownloadedSize += item.Size;
      }
      return recentDownloadedSize / 3000.0 * 1000;
    }

    void UpdateRecentDownloadedSizeItemQueue() {
      // Entries are enqueued in time order, so pruning stops at the first entry younger than three
      // seconds.
      while (true) {
        SizeItem item;
        if (!recentDownloadedSizeItemQueue.TryPeek(out item)) {
          return;
        }
        if ((DateTime.Now - item.Time).TotalMilliseconds < 3000) {
          return;
        }
        recentDownloadedSizeItemQueue.TryDequeue(out item);
      }
    }

    /// <summary>
    /// Keyed by block EntityId; only used during Preprocess, before Start makes the queue shared
    /// across threads.
    /// </summary>
    Dictionary<string, BlockTask> waitingDownloadBlockMap = new Dictionary<string, BlockTask>();
    ConcurrentQueue<BlockTask> waitingDownloadBlockQueue = new ConcurrentQueue<BlockTask>();
    ConcurrentQueue<SizeItem> recentDownloadedSizeItemQueue = new ConcurrentQueue<SizeItem>();
    /// <summary>
    /// Guards emptiness checks together with the retry enqueue; plain dequeues do not take it.
    /// </summary>
    readonly object waitingDownloadBlockQueueLocker = new object();
  }
}
