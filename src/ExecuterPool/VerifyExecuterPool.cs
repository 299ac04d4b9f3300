/*
 * Process-wide pool for hash verification, starting at four units. ResetCapacity raises it to
 * twice the reported CPU core count, for example 16 on 8 cores, and keeps the previous value if
 * the count cannot be read. Speed-limit mode drops it to one, and cancelling restores whatever
 * normalCapacity last became.
 */
using System;

namespace MewDownloader.ExecuterPool
{
    internal class VerifyExecuterPool
    {
        // 计算 Hash 属于计算密集型任务，适当提高 capacity，用来充分提高 CPU 使用率。低速下载模式下，还需要用这个。
        private static int normalCapacity = 4;
        private static ExecuterPool pool = new ExecuterPool(normalCapacity);     

        // 动态设置pool容量：正常容量 = 2 * 逻辑 CPU 核心数
        public static void ResetCapacity()
        {
            try
            {
                int cpuCoreCount = SystemInformationUtil.GetCPUCoreCount();
                normalCapacity = 2 * cpuCoreCount;
                pool.ResetCapacity(normalCapacity);
                Console.WriteLine("[ExecuterPool.VerifyExecuterPool.Info] CPUCoreCount is [{0}], VerifyExecuterPool normal capacity is [{1}]", cpuCoreCount, normalCapacity);
            }
            catch (Exception e)
            {
                Console.WriteLine("[ExecuterPool.VerifyExecuterPool.Error] GetCPUCoreCount error, [{0}]", e.ToString());
            }
		}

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
            pool.ResetCapacity(1);
        }

        public static void CancelSpeedLimitMode()
        {
            pool.ResetCapacity(normalCapacity);
        }
    }
}
