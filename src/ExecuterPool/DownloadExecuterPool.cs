/*
 * Process-wide pool with ten units. Speed-limit mode reduces it to two and cancelling restores
 * ten, and lowering it takes no units back from current holders.
 */
namespace MewDownloader.ExecuterPool
{
    internal static class DownloadExecuterPool
    {
        private static ExecuterPool pool = new ExecuterPool(10);

        public static void Get()
        {
            pool.Get();
        }

        public static void Release()
        {
            pool.Release();
        }

        public static void SetSpeedLimitMode()
        {
            pool.ResetCapacity(2);
        }

        public static void CancelSpeedLimitMode()
        {
            pool.ResetCapacity(10);
        }
    }
}
