/*
 * Fetches one block's bytes on a worker task and reports the result through a success or error
 * callback. A download slot is taken from the executer pool on the calling thread before the task
 * starts and is given back when the task ends.
 */
using MewCommon.Entity;
using MewCommon.Restful;
using MewDownloader.ExecuterPool;
using System;
using System.Reactive.Linq;
using System.Threading.Tasks;

namespace MewDownloader.BuildTask {
  internal class Download {
    public static void WaitForGetDownloadExecuterPoolAndDownloadBlockAsync(
      BlockTask blockTask,
      BlockVerifyDataHandler onBlockDownloadSuccessfully,
      BlockTaskErrorHandler onBlockDownloadError) {
      DownloadExecuterPool.Get();
      Task.Run(() => {
        // The retry count picks the mirror in rotation: with two URLs, retry 0 uses index 0, retry
        // 1 index 1 and retry 3 index 1.
        string blockUrl = blockTask.Urls[blockTask.RetryCount % blockTask.Urls.Length];
        byte[] bs = null;
        try {
          bs = Service.GetBytes(blockUrl).Wait();
          // An exception thrown by the success callback is also caught below and reported as a
          // download error.
          onBlockDownloadSuccessfully(new BlockVerifyData(blockTask, bs));
        }
        catch (Exception e) {
          Console.WriteLine("[MultiDownloader.Task.Download.Info] Block {0} Url {1} is disable, error, {2}",
            blockTask.EntityId, blockUrl, e.ToString());
          onBlockDownloadError(new BlockTaskError(blockTask, "Download error"));
        }
        // Reached after either callback, so the slot is freed whether the block came through or
        // not.
        DownloadExecuterPool.Release();
      });
    }
  }
}
