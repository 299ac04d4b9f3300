/*
 * Hands out increasing ids across threads through Interlocked.Increment; the first call returns 1.
 */
using System.Threading;

namespace MewDownloader
{
    class InstanceIdBuilder
    {
        static int currentInstanceId = 0;

        public static int NewInstanceId
        {
            get
            {
                return Interlocked.Increment(ref currentInstanceId);
            }
        }
    }
}
