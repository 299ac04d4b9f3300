/*
 * Loads the target build's description from the build service and turns it into the file list the
 * differentiator needs. Do fetches the build record, tries its data URLs in order until one
 * returns data, keeps only the requested depots, and checks that every file path stays inside the
 * app root. It then builds the relative path map, the total size, the merged file exclusions and a
 * downloading signature cache keyed by absolute path. Do stores failures instead of throwing them,
 * so callers must check GetException before using the results.
 */
using MewCommon.Entity;
using MewCommon.Restful;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;

namespace MewDownloader.BuildTask
{
    internal class TargetFilesInformationCollector
    {
        /// <summary>
        /// Starts as an empty Build holding only the id. FetchBuildData replaces it with the
        /// service's record.
        /// </summary>
        private Build build = new Build();
        private BuildData buildData;
        private string localAppRoot;

        private string[] depotIds;
        /// <summary>
        /// Starts empty so Union in AppendFileExclusions always has a left side and
        /// GetFileExclusions never returns null.
        /// </summary>
        private string[] fileExclusions = new string[0];

        private Dictionary<string, FileData> relativePathToTargetFileDataMap = new Dictionary<string, FileData>();
        private long targetTotalSize;

        private Exception exception;

        public TargetFilesInformationCollector(string buildId, string inLocalAppRoot, string[] inDepotIds)
        {
            build.EntityId = buildId;
            localAppRoot = inLocalAppRoot;
            depotIds = inDepotIds;
        }

        public string[] GetFileExclusions()
        {
            return fileExclusions;
        }

        public long GetTargetTotalSize()
        {
            return targetTotalSize;
        }

        public Dictionary<string, FileData> GetRelativePathToTargetFileDataMap()
        {
            return relativePathToTargetFileDataMap;
        }

        public Exception GetException()
        {
            return exception;
        }

        // 获取当前任务需要的文件信息
        public void Do()
        {
            try
            {
                FetchBuildData();

                DepotData[] filteredDepotDataArray = GetFilteredDepotDataArray();
                // All paths are checked before any map is filled, so one path outside the root
                // leaves the maps and the cache untouched.
                foreach (DepotData depotData in filteredDepotDataArray)
                {
                    foreach (FileData fileData in depotData.FileDataArray)
                    {
                        if (!IsInsideAppRoot(localAppRoot + fileData.Dir + fileData.Base))
                        {
                            throw new InvalidDataException(string.Format("File path {0}{1} is outside of {2}", fileData.Dir, fileData.Base, localAppRoot));
                        }
                    }
                }

                relativePathToTargetFileDataMap = new Dictionary<string, FileData>();
                Dictionary<string, FileSignature> absolutePathToFileSignatureMap = new Dictionary<string, FileSignature>();
                foreach (DepotData depotData in filteredDepotDataArray)
                {
                    AppendFileExclusions(depotData.FileExclusions);
                    foreach (FileData fileData in depotData.FileDataArray)
                    {
                        fileData.AppDirAbsolutePath = localAppRoot + fileData.Dir + fileData.Base;
                        // When several depots contain the same relative path, the depot processed
                        // last wins in both maps and in the total size.
                        if (relativePathToTargetFileDataMap.TryGetValue(fileData.Dir + fileData.Base, out FileData replaced))
                        {
                            // Example: depot A lists foo at 10 bytes and depot B lists foo at 15.
                            // The total goes to 10, then 10 - 10 + 15 = 15, so each path counts
                            // once.
                            targetTotalSize -= replaced.Size;
                        }
                        relativePathToTargetFileDataMap[fileData.Dir + fileData.Base] = fileData;
                        targetTotalSize += fileData.Size;
                        absolutePathToFileSignatureMap[fileData.AppDirAbsolutePath] = FileData.ToFileSignature(fileData);
                    }
                }

                // Saved only after the whole list is built. DownloadPostprocessEntry later changes
                // this cache to the formal one and checks the files against it.
                CacheFilesStorage.SaveDownloadingFileSignatureCacheFile(localAppRoot, absolutePathToFileSignatureMap);
            }
            catch (Exception e)
            {
                Console.WriteLine("[BeforeDownload.TargetFilesInformationCollector.Error] Do error, {0}", e.ToString());
                // Any failure, including one from the service calls, ends up here and is reported
                // through GetException.
                exception = e;
            }
        }

        /// <summary>
        /// The build record fetch has no catch of its own, so its failure leaves through Do's
        /// catch. Data URLs are tried in the order GetBuildDataUrls returns, and one that throws or
        /// yields null is logged before the next is tried. If none yields data, buildData stays
        /// null and the depot filtering that follows throws, which Do records.
        /// </summary>
        private void FetchBuildData()
        {
            build = BuildService.GetOne(build.EntityId).Wait();

            string[] buildDataUrls = GetBuildDataUrls(build);
            foreach (string url in buildDataUrls)
            {
                try
                {
                    buildData = BuildService.GetBuildData(url).Wait();
                    if (null != buildData)
                    {
                        Console.WriteLine("[BeforeDownload.TargetFilesInformationCollector.Info] Build {0} Url {1} is able", build.EntityId, url);
                        break;   //找到可用链接就停止
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("[BeforeDownload.TargetFilesInformationCollector.Error] Build {0} Url {1} is disable, {2}", build.EntityId, url, e.ToString());
                }
            }
        }

        /// <summary>
        /// Lists the build's item sources and turns them into data URLs split into IP and host name
        /// groups, merged in the order UrlUtil.SortUrls returns.
        /// </summary>
        private static string[] GetBuildDataUrls(Build build)
        {
            //获取全部接口
            QueryCollection<ItemSource> itemSourceCollection = ItemSourceService.SearchByItemId(new SearchByItemIdQuery() { ItemId = build.EntityId }).Wait();
            ItemSource[] itemSourceArray = itemSourceCollection.Entities;
            ItemSourceData[] itemSourceDataArray = ItemSource.ToItemSourceDataArray(itemSourceArray);

            //按 IP 或域名拆分为两部分，因为 IP 的接口可以直接访问
            string ipUrls, hostUrls;
            ItemSourceData.ToUrls(itemSourceDataArray, build.EntityId, out ipUrls, out hostUrls);

            return UrlUtil.SortUrls(ipUrls, hostUrls);
        }

        // 按照 DepotIds 过滤
        private DepotData[] GetFilteredDepotDataArray()
        {
            // Null depotIds selects every depot, but an empty array selects none. The result keeps
            // the build's depot order and ignores requested ids the build does not have.
            HashSet<string> depotIdSet = new HashSet<string>();
            if (null != depotIds)
            { // 只要使用指定的，过滤其他的 DepotData
                foreach (string depotId in depotIds)
                {
                    depotIdSet.Add(depotId);
                }
            }
            else // 不指定默认全选
            {
                foreach (DepotData depotData in buildData.DepotDataArray)
                {
                    depotIdSet.Add(depotData.EntityId);
                }
            }

            List<DepotData> filteredDepotDataList = new List<DepotData>();
            foreach (DepotData depotData in buildData.DepotDataArray)
            {
                if (depotIdSet.Contains(depotData.EntityId))
                {
                    filteredDepotDataList.Add(depotData);
                }
            }

            return filteredDepotDataList.ToArray();
        }

        private bool IsInsideAppRoot(string path)
        {
            // Normalizes the root and ends it with exactly one separator, so a root of /app does
            // not accept /appdata/x. Example: /app/../etc/x resolves to /etc/x and fails the
            // prefix test. The comparison ignores case.
            string root = Path.GetFullPath(localAppRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private void AppendFileExclusions(string[] newFileExclusions)
        {
            if (null != newFileExclusions)
            {
                // Union also drops duplicates within and across depots. Null lists are skipped.
                fileExclusions = fileExclusions.Union(newFileExclusions).ToArray();
            }
        }
    }
}
