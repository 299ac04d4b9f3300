/*
 * Shared base for the block pipelines. Blocks go into a verify queue, a background loop hands each
 * one to the verifier, and each block that passes is optionally written to the files it belongs to
 * before its size counts toward completion. Derived classes fill the queue and start the loop from
 * Start, after InitContext has set the context. Completion is raised once through
 * allFinishSubject, either when the finished size first reaches totalSize or directly through
 * NoBlocksToHandle.
 */
using MewCommon;
using MewCommon.Entity;
using MewDownloader.Gengar.RequsetToServer;
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace MewDownloader.BuildTask
{
    abstract class BasePipeline
    {
        /// <summary>
        /// InitContext replaces this instance, and the two subjects below, before any run.
        /// </summary>
        protected WaitingVerifyBlockQueue waitingVerifyBlockQueue = new WaitingVerifyBlockQueue();
        protected Subject<bool> allFinishSubject = new Subject<bool>();
        Subject<BlockTaskError> writeBlockTaskErrorSubject = new Subject<BlockTaskError>();

        protected DiskIO diskIO;
        /// <summary>
        /// When false, blocks that pass verification are only counted and logged, and nothing is
        /// written to disk.
        /// </summary>
        bool isNeedWriteBlock;

        /// <summary>
        /// The loops check this only between items, so clearing it stops them after the current
        /// item.
        /// </summary>
        protected bool isRunning;
        protected bool isAllFinish;
        protected long totalSize;
        /// <summary>
        /// Updated with Interlocked.Add from verify callbacks; a getter can read a value that lags
        /// behind.
        /// </summary>
        protected long finishedSize;
        /// <summary>
        /// Set by the derived Start and passed to Take, so cancelling it is what releases a loop
        /// waiting on an empty queue.
        /// </summary>
        protected CancellationToken cancellationToken;

        protected FinishedBlockTaskLogger finishedBlockTaskLogger;

        public abstract void Start(CancellationToken newCancellationToken);

        public abstract void Preprocess();

        protected abstract void OnBlockTaskError(BlockTaskError error);

        /// <summary>
        /// Replaces the queue, the finish subject and the write-error subject, so observers must
        /// subscribe after this call; subscriptions made earlier stay on the discarded subjects.
        /// </summary>
        public void InitContext(string localAppRoot, string pipelineName,
            DiskIO inDiskIO, bool inIsNeedWriteBlock)
        {
            diskIO = inDiskIO;
            isNeedWriteBlock = inIsNeedWriteBlock;

            isRunning = false;
            isAllFinish = false;
            totalSize = 0;
            finishedSize = 0;

            waitingVerifyBlockQueue = new WaitingVerifyBlockQueue();
            allFinishSubject = new Subject<bool>();
            writeBlockTaskErrorSubject = new Subject<BlockTaskError>();

            finishedBlockTaskLogger = new FinishedBlockTaskLogger(localAppRoot, pipelineName);
        }

        /// <summary>
        /// Only clears the flag. A verify loop blocked in Take stays there until an item arrives or
        /// the token is cancelled, which BuildTask does right after calling Pause.
        /// </summary>
        public void Pause()
        {
            isRunning = false;
        }

        public IObservable<bool> ObserAllFinishSubject()
        {
            return allFinishSubject.AsObservable();
        }

        public IObservable<BlockTaskError> ObserWriteBlockTaskErrorSubject()
        {
            return writeBlockTaskErrorSubject.AsObservable();
        }

        public bool GetIsAllFinish()
        {
            return isAllFinish;
        }

        protected void HandleVerifyQueue()
        {
            // Runs on a pool thread. A null from Take ends the loop, so a new Start is needed
            // before the queue is drained again.
            Task.Run(() =>
            {
                while (isRunning)
                {
                    var blockData = waitingVerifyBlockQueue.Take(cancellationToken);
                    if (null == blockData)
                    {
                        return;
                    }
                    // Verification runs asynchronously, so the loop can take the next block before
                    // the callbacks for earlier blocks have run.
                    Verify.WaitForGetVerifyExecuterPoolAndVerifyBlockAsync(blockData, OnBlockVerifyPass, OnBlockTaskError);
                }
            });
        }

        /// <summary>
        /// A block can belong to several files at different offsets, so it is written to each one.
        /// On the first write error the error is reported and the method returns without counting
        /// the block, so finishedSize stays below totalSize.
        /// </summary>
        void OnBlockVerifyPass(BlockVerifyData blockVerifyData)
        {
            if (null == blockVerifyData)
            {
                return;
            }
            if (isNeedWriteBlock)
            {
                foreach (var belongTo in blockVerifyData.BlockTask.BelongToFiles)
                {
                    var ioException = diskIO.Write(belongTo.FilePath, belongTo.FileSize, belongTo.FileOffset, 
                        blockVerifyData.BlockContent);
                    if (null != ioException)
                    {
                        writeBlockTaskErrorSubject.OnNext(new BlockTaskError(blockVerifyData.BlockTask, ioException.Message));
                        return;
                    }
                }
            }
            // Interlocked because verify callbacks can run concurrently; only the callback whose
            // add reaches totalSize raises the finish event.
            var newFinishedSize = Interlocked.Add(ref finishedSize, blockVerifyData.BlockTask.Size);
            finishedBlockTaskLogger.Add(blockVerifyData.BlockTask);
            // Example: totalSize 10, finishedSize 6, and a block of 4 gives 10 >= 10 and 6 < 10,
            // so the event fires; any later add starts at 10 or more and fails the second test.
            if (newFinishedSize >= totalSize && newFinishedSize - blockVerifyData.BlockTask.Size < totalSize)
            {
                isAllFinish = true;
                allFinishSubject.OnNext(true);
            }
        }

        /// <summary>
        /// Lets observers receive the finish event when there are no blocks to process.
        /// </summary>
        protected void NoBlocksToHandle()
        {
            isAllFinish = true;
            allFinishSubject.OnNext(true);
        }

        public long GetTotalSize()
        {
            return totalSize;
        }

        public long GetFinishedSize()
        {
            return finishedSize;
        }
    }
}
