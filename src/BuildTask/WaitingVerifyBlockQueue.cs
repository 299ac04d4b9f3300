/*
 * Holds downloaded blocks until they are verified, and tells the executer pool each block's size.
 * Add calls Get with the size before queuing the block, and Take calls Release with the same size
 * once the block is taken out. The pool's count therefore always follows the blocks that are still
 * queued.
 */
using MewCommon.Entity;
using MewDownloader.ExecuterPool;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace MewDownloader.BuildTask {
  class WaitingVerifyBlockQueue {

    WaitingVerifyBlockQueueExecuterPool waitingVerifyBlockQueueExecuterPool = new WaitingVerifyBlockQueueExecuterPool();
    BlockingCollection<BlockVerifyData> blockingQueue = new BlockingCollection<BlockVerifyData>();
  
    public void Add(BlockVerifyData blockVerifyData) {
      waitingVerifyBlockQueueExecuterPool.Get(blockVerifyData.BlockTask.Size);
      blockingQueue.Add(blockVerifyData);
    }

    public BlockVerifyData Take(CancellationToken cancellationToken) {
      BlockVerifyData blockVerifyData;
      try {
        blockVerifyData = blockingQueue.Take(cancellationToken);
      }
      catch (OperationCanceledException oe) {
        Console.WriteLine("[BuildTask.WaitingVerifyBlockQueue.Info] Take action has canceled, {0}", oe.Message);
        return null;
      }
      waitingVerifyBlockQueueExecuterPool.Release(blockVerifyData.BlockTask.Size);
      return blockVerifyData;
    }
  }
}
