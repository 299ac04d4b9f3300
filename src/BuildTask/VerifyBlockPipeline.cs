/*
 * Base for pipelines that check blocks already on disk. Each queued ReadTask is read in one pass,
 * cut back into its blocks, and added to the verify queue that BasePipeline drains. Start launches
 * the read loop and the verify loop once per run. A block that fails verification is reported
 * through its own subject and still counted as finished, so the pipeline completes either way.
 */
using MewCommon;
using MewCommon.Entity;
using System;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace MewDownloader.BuildTask
{
    abstract class VerifyBlockPipeline : BasePipeline
    {
        protected const int maxOnceReadBlockCount = 8;

        protected ConcurrentQueue<ReadTask> readTaskQueue = new ConcurrentQueue<ReadTask>();

        Subject<BlockTask> notPassVerifyBlockTaskSubject = new Subject<BlockTask>();

        /// <summary>
        /// This has the same signature as the base method, so it hides the base method rather than
        /// overriding it. Call it through this type so the read queue and the failure subject are
        /// reset as well.
        /// </summary>
        public void InitContext(string localAppRoot, string pipelineName,
            DiskIO diskIO, bool isNeedWriteBlock)
        {
            base.InitContext(localAppRoot, pipelineName, diskIO, isNeedWriteBlock);
            readTaskQueue = new ConcurrentQueue<ReadTask>();
            notPassVerifyBlockTaskSubject = new Subject<BlockTask>();
        }

        public override void Start(System.Threading.CancellationToken newCancellationToken)
        {
            // Stops a second Start from launching another pair of loops while this run is active.
            if (isRunning)
            {
                return;
            }
            isRunning = true;
            cancellationToken = newCancellationToken;

            HandleReadTaskQueue();
            HandleVerifyQueue();
        }

        public IObservable<BlockTask> ObserNotPassVerifyBlockTask()
        {
            return notPassVerifyBlockTaskSubject.AsObservable();
        }

        void HandleReadTaskQueue()
        {
            Task.Run(() =>
            {
                // The loop ends once the queue is empty and does not wait for more, so ReadTasks
                // queued later are read only after the next Start.
                while (isRunning && 0 != readTaskQueue.Count)
                {
                    ReadTask readTask;
                    readTaskQueue.TryDequeue(out readTask);

                    if (null == readTask || 0 == readTask.BlockTaskList.Count)
                    {
                        Console.WriteLine("[NeedVerifyBlockPipeline.HandleReadTaskQueue.Error] blockTaskList is invalid");
                        continue;
                    }

                    int readLength = 0;
                    foreach (var blockTask in readTask.BlockTaskList)
                    {
                        readLength += blockTask.Size;
                    }

                    if (0 == readTask.BlockTaskList[0].BelongToFiles.Count)
                    {
                        Console.WriteLine("[NeedVerifyBlockPipeline.HandleReadTaskQueue.Error] BelongToFiles is invalid");
                        continue;
                    }
                    // The read starts at the first block's offset in its first file and covers the
                    // summed sizes, so the blocks of a ReadTask must be consecutive in that file.
                    var readBuffer = diskIO.Read(readTask.FilePath, readTask.BlockTaskList[0].BelongToFiles[0].FileOffset, readLength);
                    if(readBuffer.Length != readLength)
                    {
                        Console.WriteLine("[NeedVerifyBlockPipeline.HandleReadTaskQueue.Error] DiskIO read  buffer length does not equal expectation");
                        continue;
                    }
                    // Example: block sizes of 1048576 and 524288 give copies at offsets 0 and
                    // 1048576 of the shared buffer.
                    int offset = 0;
                    foreach (var blockTask in readTask.BlockTaskList)
                    {
                        var blockBuffer = new byte[blockTask.Size];
                        Array.Copy(readBuffer, offset, blockBuffer, 0, blockTask.Size);
                        waitingVerifyBlockQueue.Add(new BlockVerifyData(blockTask, blockBuffer));
                        offset += blockTask.Size;
                    }
                }
            });
        }

        /// <summary>
        /// Counting a failed block as finished still lets finishedSize reach totalSize. The finish
        /// event uses the same test as a block that passes, so it fires only once.
        /// </summary>
        protected override void OnBlockTaskError(BlockTaskError error)
        {
            notPassVerifyBlockTaskSubject.OnNext(error.BlockTask);
            var newFinishedSize = System.Threading.Interlocked.Add(ref finishedSize, error.BlockTask.Size);
            if (newFinishedSize >= totalSize && newFinishedSize - error.BlockTask.Size < totalSize)
            {
                isAllFinish = true;
                allFinishSubject.OnNext(true);
            }
        }
    }
}
