/*
 * Process-wide pool with one unit, so only one caller holds it between Get and Release at a time.
 */
namespace MewDownloader.ExecuterPool
{
    internal class DiskExecuterPool
    {
        private const int capacity = 1;

        private static ExecuterPool pool = new ExecuterPool(capacity);

        public static void Get()
        {
            pool.Get();
        }

        public static void Release()
        {
            pool.Release();
        }
    }
}
