/*
 * Keeps at most one BuildTask per build id in a dictionary and lets callers start, pause, cancel,
 * look up and log builds by id. Every access to the dictionary takes the same lock, including the
 * rate logging loop, so these calls run one at a time against it. A removed build is cancelled and
 * forgotten, so a later start creates a fresh task.
 */
using MewCommon;
using MewDownloader.BuildTask;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace MewDownloader
{
    internal class MultiDownloader
    {
        public MultiDownloader()
        {
        }

        private static MultiDownloader instance = null;
        public static MultiDownloader Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MultiDownloader();
                }
                return instance;
            }
        }

        private readonly object buildTaskSetLocker = new object();
        private Dictionary<string, BuildTask.BuildTask> buildTaskSet = new Dictionary<string, BuildTask.BuildTask>();

        // 开始一个游戏build的下载
        public void StartOneBuild(string buildId, string locAppRoot, string[] depotIds = null)
        {
            // 防止并发条件下出现多个同buildId的构建任务
            lock (buildTaskSetLocker)
            {
                // An existing task is reused only while it is Downloading, when it is left alone,
                // or DownloadPausing, when it is resumed. In any other status it is replaced by a
                // new task below.
                if (buildTaskSet.ContainsKey(buildId))
                {
                    BuildTask.BuildTask buildTask = buildTaskSet[buildId];

                    if (MewCommon.GengarEntity.DownloadStatusEnum.Downloading == buildTask.GetStatus())
                    {
                        return;
                    }

                    if (MewCommon.GengarEntity.DownloadStatusEnum.DownloadPausing == buildTask.GetStatus())
                    {
                        buildTaskSet[buildId].StartAsync();
                        return;
                    }
                }

                // The new task is started before it is stored, and storing by index overwrites any
                // older entry for the same id.
                BuildTask.BuildTask newTask = new BuildTask.BuildTask(buildId, locAppRoot, depotIds);
                newTask.StartAsync();
                buildTaskSet[buildId] = newTask;
            }

        }

        // 暂停一个buildId
        public void PauseOneBuild(string buildId)
        {
            lock (buildTaskSetLocker)
            {
                // Unknown ids are ignored rather than reported.
                if (!buildTaskSet.ContainsKey(buildId))
                {
                    return;
                }

                buildTaskSet[buildId].Pause();
            }
        }

        // 移除一个buildId
        public void RemoveOneBuild(string buildId)
        {
            lock (buildTaskSetLocker)
            {
                if (!buildTaskSet.ContainsKey(buildId))
                {
                    return;
                }

                // The task is cancelled and then dropped, so a later StartOneBuild for this id
                // builds a new task instead of resuming this one.
                buildTaskSet[buildId].Cancel();
                buildTaskSet.Remove(buildId);
            }
        }

        // 根据buildId获取buildTask
        public BuildTask.BuildTask GetBuildTaskByBuildId(string buildId)
        {
            lock (buildTaskSetLocker)
            {
                // An unknown buildId gives null.
                buildTaskSet.TryGetValue(buildId, out var buildTask);
                return buildTask;
            }
        }

        // 每隔1秒获取一次每个build的下载速度
        public void CheckNetworkRatePeriodically()
        {
            // This loop never returns, so it blocks whichever thread calls it. Each pass holds the
            // lock while logging, which holds back start, pause and remove calls until the pass
            // ends.
            while (true)
            {
                lock (buildTaskSetLocker)
                {
                    foreach (KeyValuePair<string, BuildTask.BuildTask> item in buildTaskSet)
                    {
                        // The rate is divided by 1048576 (2^20) before printing, so a value of
                        // 3145728 prints as 3.
                        Console.WriteLine("[NetworkRate.Info] Build {0} network rate {1}",
                            item.Key, item.Value.GetNetworkRate() / 1048576.0);
                    }
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
