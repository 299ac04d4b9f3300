/*
 * Checks a downloaded block on a worker task after taking a slot from the verify executer pool,
 * then calls the pass or error callback and gives back the slot. A block passes only when its
 * length, its MD5 and its SHA-1 all match the block task. An exception during the check counts as
 * a failure.
 */
using MewCommon.Entity;
using MewDownloader.ExecuterPool;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MewDownloader.BuildTask {
  internal class Verify {

    public static void WaitForGetVerifyExecuterPoolAndVerifyBlockAsync(
      BlockVerifyData blockVerifyData,
      BlockVerifyDataHandler onBlockVerifyPass,
      BlockTaskErrorHandler onBlockVerifyError) {
      VerifyExecuterPool.Get();
      Task.Run(() => {
        bool isPass = false;
        try {
          isPass = VerifyBlock(blockVerifyData);
        }
        catch (Exception e) {
          Console.WriteLine("[MultiDownloader.Task.Verify.Error] Block {0} VerifyBlock error, {1}",
            blockVerifyData.BlockTask.EntityId, e.ToString());
        }
        if (isPass) {
          onBlockVerifyPass(blockVerifyData);
        }
        else {
          Console.WriteLine("[MultiDownloader.Task.Verify.Info] Block {0} not pass the verification.", blockVerifyData.BlockTask.EntityId);
          // The error goes back to the caller's handler; for downloads this queues the block again
          // with the next URL.
          onBlockVerifyError(new BlockTaskError(blockVerifyData.BlockTask, "Download error"));
        }
        VerifyExecuterPool.Release();
      });
    }

    static bool VerifyBlock(BlockVerifyData blockVerifyData) {
      // The cheap length check runs first, so hashes are computed only for blocks of the right
      // size.
      if (blockVerifyData.BlockContent.Length != blockVerifyData.BlockTask.Size) {
        return false;
      }

      // BitConverter gives uppercase hex pairs joined by dashes; removing the dashes gives a
      // 32-character string that is compared case-sensitively with the stored value.
      if (BitConverter.ToString(MD5.Create().ComputeHash(blockVerifyData.BlockContent)).Replace("-", "")
          != blockVerifyData.BlockTask.Md5) {
        return false;
      }

      if (BitConverter.ToString(SHA1.Create().ComputeHash(blockVerifyData.BlockContent)).Replace("-", "")
          != blockVerifyData.BlockTask.Sha1) {
        return false;
      }

      return true;
    }
  }
}
