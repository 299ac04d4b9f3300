/*
 * A blocking counting semaphore. Get takes units when capacity minus current usage allows and
 * otherwise waits, while Release only queues the returned units. Queued releases are applied by
 * whichever thread holds getLock, in Get or CurrentUsage, so currentUsage changes only under that
 * lock.
 */
using System;
using System.Collections.Concurrent;

namespace MewDownloader.ExecuterPool
{
    internal class ExecuterPool
    {
        private int capacity;
        private int currentUsage;

        private object getLock = new object();

        public ExecuterPool(int defaultCapacity = 1)
        {
            capacity = defaultCapacity;
        }

        /// <summary>
        /// Leaves current usage as it is. Example: with capacity 10 and 8 units held, resetting to
        /// 2 leaves -6 free, so a Get(1) waits until releases bring usage down to 1.
        /// </summary>
        public void ResetCapacity(int value)
        {
            capacity = value;
        }

        private BlockingCollection<int> releaseQueue = new BlockingCollection<int>();

        public int CurrentUsage()
        {
            // Applies queued releases before reporting usage, so the returned value reflects them.
            // Holds getLock as Get does, so it waits while a Get waits for units.
            lock (getLock)
            {
                while (releaseQueue.Count != 0)
                {
                    ReallyRelease(releaseQueue.Take());
                }
                return currentUsage;
            }
        }

        public void Release(int number = 1)
        {
            // Must not take getLock, because a Get waiting for units holds that lock while blocked
            // on this queue.
            releaseQueue.Add(number);
        }

        // 保证按照 Get 的先后顺序排队获取（当然 Console 输出的时候可能会变成后获取的先完成、造成“插队”，尽管实际上不是插队），会阻塞直到得到。
        private void TryGet(int number)
        {
            while (true)
            {
                while (releaseQueue.Count != 0)
                {
                    ReallyRelease(releaseQueue.Take());
                }

                // 当 number 很大的时候，不断地 Get 释放队列，而不要把任务执行队列阻塞。
                if (IsEnough(number))
                {
                    ReallyGet(number);
                    break;
                }
                else
                {
                    // Blocks until the next release arrives, applies it, then checks again.
                    ReallyRelease(releaseQueue.Take());
                }
            }
        }

        public void Get(int number = 1)
        {
            // A request above capacity could never be met, so it fails at once. This check reads
            // capacity outside the lock.
            if (number > capacity)
            {
                throw new Exception("Get number is large than capacity");
            }

            lock (getLock)
            {
                TryGet(number);
            }
        }

        private bool IsEnough(int number)
        {
            return number <= (capacity - currentUsage);
        }

        private void ReallyGet(int number)
        {
            currentUsage += number;
        }

        private void ReallyRelease(int number)
        {
            currentUsage -= number;
        }
    }
}
