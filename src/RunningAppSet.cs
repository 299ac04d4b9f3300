/*
 * Tracks the apps reported as running, indexed both by entity id and by full local folder path.
 * While any app is tracked, the download and verify executer pools are in speed-limit mode.
 */
using MewCommon.GengarEntity;
using MewDownloader.ExecuterPool;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace MewDownloader
{
    class RunningAppSet
    {
        static ConcurrentDictionary<string, App> idToAppMap = new  ConcurrentDictionary<string, App>();
        static ConcurrentDictionary<string, App> localAppDirToAppMap = new  ConcurrentDictionary<string,App>();
        // Add and remove run one at a time, so a removal that empties the map can't lift the limit
        // that an addition has just set.
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void AddRunningApp(App app)
        {
            idToAppMap[app.EntityId] = app;
            var dir = new DirectoryInfo(app.LocalAppDir);
            // The key is DirectoryInfo.FullName, which keeps a trailing backslash when one is
            // given, so "D:\App\" and "D:\App" are different keys.
            localAppDirToAppMap[dir.FullName] = app;

            DownloadExecuterPool.SetSpeedLimitMode();
            VerifyExecuterPool.SetSpeedLimitMode();
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void RemoveRunningApp(string appId)
        {
            App app;
            if (idToAppMap.TryRemove(appId, out app))
            {
                localAppDirToAppMap.TryRemove(new DirectoryInfo(app.LocalAppDir).FullName, out app);
            }
            // This check runs even for an unknown id, so removing any id while the map is empty
            // also cancels the limit.
            if (idToAppMap.Count == 0)
            {
                DownloadExecuterPool.CancelSpeedLimitMode();
                VerifyExecuterPool.CancelSpeedLimitMode();
            }
        }

        /// <summary>
        /// This is an exact, case-sensitive key match, so callers must pass the same FullName form
        /// that was stored.
        /// </summary>
        public static bool IsAppRunning(string localAppDir)
        {
            return localAppDirToAppMap.ContainsKey(localAppDir);
        }
    }
}
