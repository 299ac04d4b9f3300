/*
 * Caps the combined blockSize of blocks held at once at 16*1024*1024. Each instance has its own
 * pool, and a larger single block makes Get throw.
 */
namespace MewDownloader.ExecuterPool
{
    internal class WaitingVerifyBlockQueueExecuterPool
    {
        private ExecuterPool pool = new ExecuterPool(16*1024*1024);

        public void Get(int blockSize)
        {
            pool.Get(blockSize);
        }

        public void Release(int blockSize)
        {
            pool.Release(blockSize);
        }
    }
}
