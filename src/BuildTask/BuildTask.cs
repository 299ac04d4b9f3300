/*
 * Runs one build download. Preprocessing compares local files with the build and splits the work
 * into three pipelines that run in parallel on one shared DiskIO: one downloads blocks, one
 * verifies and rewrites blocks of files to update, and one only verifies kept or renamed files.
 * Each pipeline's finish event leads to OnOnePipelineFinish, and postprocessing runs once all
 * three have finished. If old blocks failed verification, their cached signatures are blanked and
 * the task starts again. Status and stage changes are reported to DownloadTaskService, and write
 * errors or a running app pause the task until Start is called again.
 */
using MewDownloader.BuildTask;
using MewCommon;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using MewDownloader.Gengar.RequsetToServer;
using System.Threading.Tasks;
using MewCommon.Entity;
using MewCommon.GengarEntity;

namespace MewDownloader.BuildTask
{
    class BuildTask
    {
        int instanceId;
        string buildId;
        string localAppRoot;
        /// <summary>
        /// Set only after preprocessing succeeds. While it is false, Start runs preprocessing
        /// again.
        /// </summary>
        bool isPreprocessFinished;
        string[] depotIds;

        MewCommon.GengarEntity.DownloadStageEnum stage;
        /// <summary>
        /// Starts as Downloading, and Start sets it back to Downloading. OnOnePipelineFinish acts
        /// only in this state.
        /// </summary>
        MewCommon.GengarEntity.DownloadStatusEnum status = MewCommon.GengarEntity.DownloadStatusEnum.Downloading;

        /// <summary>
        /// A single instance is shared by all three pipelines, so they share its cached write
        /// streams, and Clear closes streams for all of them.
        /// </summary>
        DiskIO diskIO = new DiskIO();

        readonly object pipelineFinishLocker = new object();

        /// <summary>
        /// StartPipeline replaces this source on every start, because a cancelled source stays
        /// cancelled.
        /// </summary>
        CancellationTokenSource pipelineCancellationTokenSource = new CancellationTokenSource();

        DownloadPreprocessResult downloadPreprocessResult;

        DownloadBlockPipeline downloadBlockPipeline = new DownloadBlockPipeline();
        VerifyAndWriteBlockPipeline verifyAndWriteBlockPipeline = new VerifyAndWriteBlockPipeline();
        OnlyVerifyBlockPipeline onlyVerifyBlockPipeline = new OnlyVerifyBlockPipeline();

        // store block tasks whoes old block data in disk do not pass verify,
        // it need update signature cache if the build task successfully finish
        // in case do not make signature cache contain error
        ConcurrentBag<BlockTask> oldBlockVerifyErrorSet = new ConcurrentBag<BlockTask>();

        public BuildTask(string inBuildId, string inLocalAppRoot, string[] inDepotIds)
        {
            instanceId = InstanceIdBuilder.NewInstanceId;
            buildId = inBuildId;
            depotIds = inDepotIds;
            // Stored as a full path, so the paths derived from it are absolute.
            localAppRoot = new DirectoryInfo(inLocalAppRoot).FullName;
        }

        public MewCommon.GengarEntity.DownloadStatusEnum GetStatus()
        {
            return status;
        }

        /// <summary>
        /// The stage is always recorded locally, but after Cancel it is no longer sent to the
        /// service.
        /// </summary>
        void SetStage(MewCommon.GengarEntity.DownloadStageEnum value)
        {
            stage = value;
            if (MewCommon.GengarEntity.DownloadStatusEnum.Cancelling == status)
            {
                return;
            }
            DownloadTaskService.Update(new DownloadTask(buildId, stage));
        }

        public void StartAsync()
        {
            Task.Run(() =>
            {
                Start();
            });
        }

        /// <summary>
        /// Order matters here. The storage check comes before any pipeline setup. Subscriptions
        /// must follow InitContext because it replaces the subjects, and they come before the
        /// pipelines' Preprocess so that any finish event raised there reaches these handlers. Any
        /// exception becomes an Unknown failure, which sets the status to Fail, so Start will not
        /// launch the pipelines.
        /// </summary>
        void Preprocess()
        {
            try
            {
                SetStage(MewCommon.GengarEntity.DownloadStageEnum.Preprocess);

                downloadPreprocessResult = DownloadPreprocessEntry.Do(buildId, localAppRoot, depotIds);
                if (!downloadPreprocessResult.IsStorageEnough)
                {
                    HandleBuildTaskFail(DownloadTaskFailTypeEnum.NotEnoughStorageSpace);
                    return;
                }

                InitPipelinesContext();

                SubscribePipelinesEvents();

                PreprocessPipelines();

                isPreprocessFinished = true;
                SetStage(DownloadStageEnum.PreprocessFinished);
                Console.WriteLine("[BuildTask.Preprocess.Info] Build task [{0}] [{1}] Preprocess finished", instanceId, buildId);
            }
            catch (Exception exception)
            {
                Console.WriteLine("[BuildTask.Preprocess.Error] Build task [{0}] [{1}] error, [{2}]",
                    instanceId, buildId, exception.ToString());
                HandleBuildTaskFail(DownloadTaskFailTypeEnum.Unknown);
            }
        }

        /// <summary>
        /// Each pipeline gets its own slice of the preprocess result, and every pipeline receives
        /// the shared diskIO.
        /// </summary>
        void InitPipelinesContext()
        {
            downloadBlockPipeline.InitContext(localAppRoot, downloadPreprocessResult.FileToCreateList,
                downloadPreprocessResult.FileToUpdateList, diskIO);
            verifyAndWriteBlockPipeline.InitContext(localAppRoot, downloadPreprocessResult.FileToUpdateList, diskIO);
            onlyVerifyBlockPipeline.InitContext(localAppRoot, downloadPreprocessResult.FileToKeepList,
                downloadPreprocessResult.FileToRenameList, diskIO);
        }

        void PreprocessPipelines()
        {
            downloadBlockPipeline.Preprocess();
            verifyAndWriteBlockPipeline.Preprocess();
            onlyVerifyBlockPipeline.Preprocess();
        }

        void SubscribePipelinesEvents()
        {
            // Only the download pipeline's finish also moves the stage to DownloadFinished.
            downloadBlockPipeline.ObserAllFinishSubject().Subscribe((isAllFinish) =>
           {
               SetStage(DownloadStageEnum.DownloadFinished);

               Console.WriteLine("[BuildTask.Info] Build task [{0}] [{1}] finish NewDownloadBlockPipeline", instanceId, buildId);

               OnOnePipelineFinish();
           });
            // A write error in any pipeline pauses the whole task instead of failing it.
            downloadBlockPipeline.ObserWriteBlockTaskErrorSubject().Subscribe((blockTaskError) =>
            {
                Console.WriteLine("[BuildTask.NewDownloadBlockPipeline.Error] build {0} write block [{1}] error",
                    buildId, blockTaskError.BlockTask.EntityId);
                HandleFileIOError();
            });

            verifyAndWriteBlockPipeline.ObserAllFinishSubject().Subscribe((isAllFinish) =>
            {
                Console.WriteLine("[BuildTask.Info] Build task [{0}] [{1}] finish VerifyAndWriteBlockPipeline", instanceId, buildId);
                OnOnePipelineFinish();
            });
            // Collected so that UpdateFileSignatureCache can blank these blocks before the task
            // restarts.
            verifyAndWriteBlockPipeline.ObserNotPassVerifyBlockTask().Subscribe((blockTask) =>
            {
                oldBlockVerifyErrorSet.Add(blockTask);
            });
            verifyAndWriteBlockPipeline.ObserWriteBlockTaskErrorSubject().Subscribe((blockTaskError) =>
            {
                Console.WriteLine("[BuildTask.VerifyAndWriteBlockPipeline.Error] build {0} write block [{1}] error",
                    buildId, blockTaskError.BlockTask.EntityId);
                HandleFileIOError();
            });

            onlyVerifyBlockPipeline.ObserAllFinishSubject().Subscribe((isAllFinish) =>
            {
                Console.WriteLine("[BuildTask.Info] Build task [{0}] [{1}] finish OnlyVerifyBlockPipeline", instanceId, buildId);
                OnOnePipelineFinish();
            });
            onlyVerifyBlockPipeline.ObserNotPassVerifyBlockTask().Subscribe((blockTask) =>
            {
                oldBlockVerifyErrorSet.Add(blockTask);
            });
        }

        /// <summary>
        /// Called from each pipeline's finish event, possibly on different threads; postprocess
        /// runs only once all three report finished, and once, since the lock lets one caller in
        /// at a time and postprocess moves the status on from Downloading.
        /// </summary>
        void OnOnePipelineFinish()
        {
            lock (pipelineFinishLocker)
            {
                if (DownloadStatusEnum.Downloading == status && IsAllPipelineFinished())
                {
                    DownloadPostprocess();
                }
            }
        }

        /// <summary>
        /// A pipeline's finish flag is reset only by its InitContext, so pipelines that finished
        /// before a pause still count as finished after Start resumes without preprocessing again.
        /// </summary>
        bool IsAllPipelineFinished()
        {
            if (!downloadBlockPipeline.GetIsAllFinish() ||
               !verifyAndWriteBlockPipeline.GetIsAllFinish() ||
               !onlyVerifyBlockPipeline.GetIsAllFinish())
            {
                return false;
            }
            Console.WriteLine("[BuildTask.Info] Build task [{0}] [{1}] all pipelines are finished", instanceId, buildId);
            return true;
        }

        /// <summary>
        /// If the app at this root is running, the task pauses and reports AppRunning without
        /// postprocessing, and a later Start tries postprocessing again.
        /// </summary>
        void DownloadPostprocess()
        {
            if (RunningAppSet.IsAppRunning(localAppRoot))
            {
                HandleAppRunning();
                return;
            }
            Console.WriteLine("[BuildTask.DownloadPostprocess.Info] Build task [{0}] [{1}] ready DownloadPostprocess", instanceId, buildId);

            SetStage(DownloadStageEnum.DownloadPostprocess);
            try
            {
                // can not reuse DiskIO otherwise files will be occupied
                diskIO.Clear();
                var downloadPostprocessEntryResult = DownloadPostprocessEntry.Do(localAppRoot);
                SetStage(DownloadStageEnum.Finished);

                // A restart is needed if postprocessing returns false or if any old block failed
                // verification. When this runs from a finish event, Start runs synchronously
                // inside pipelineFinishLocker.
                if (!downloadPostprocessEntryResult || 0 < oldBlockVerifyErrorSet.Count)
                {
                    Console.WriteLine("[BuildTask.DownloadPostprocess.Error] " +
                        "Build task [{0}] [{1}] has some blocks not pass verify, update file signature and restart build task",
                        instanceId, buildId);
                    UpdateFileSignatureCache();
                    Start();
                }
                else
                {
                    HandleBuildTaskSuccess();
                    Console.WriteLine("[BuildTask.DownloadPostprocess.Info] Build task [{0}] [{1}] finish build task", instanceId, buildId);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("[BuildTask.DownloadPostprocess.Error] Build task [{0}] [{1}] error, [{2}]",
                    instanceId, buildId, exception.ToString());
                HandleFileIOError();
            }
        }

        /// <summary>
        /// Blanks the cached signature of every failed block so that block no longer matches on the
        /// next comparison. The cache map holds each file under its installed path: a block bound
        /// for the downloading folder is looked up under the app folder, and a block of a renamed
        /// file under the name it was given.
        /// </summary>
        void UpdateFileSignatureCache()
        {
            var signatureMap = CacheFilesStorage.LoadFileSignatureCacheFile(localAppRoot);
            var filesToRename = TempFilesStorage.LoadFilesToRename(localAppRoot);
            string downloadingDirectory = DirectoryUtil.GetDownloadingDirectory(localAppRoot);
            foreach (var blockTask in oldBlockVerifyErrorSet)
            {
                foreach (var belongTo in blockTask.BelongToFiles)
                {
                    int blockOrderNumber = Util.CalcBlockOrderNumberByFileOffset(belongTo.FileOffset);
                    // Example: a block path of downloadingDirectory\bin\a.dll becomes
                    // localAppRoot\bin\a.dll, and then the renamed name if filesToRename has an
                    // entry for it.
                    string filePath = belongTo.FilePath.Replace(downloadingDirectory, localAppRoot);
                    filePath = filesToRename.ContainsKey(filePath) ? filesToRename[filePath] : filePath;
                    signatureMap[filePath].BlockSignatureArray[blockOrderNumber] = new BlockSignature();
                }
            }
            // The set is replaced with an empty one, so a restarted run collects only its own
            // failures.
            oldBlockVerifyErrorSet = new ConcurrentBag<BlockTask>();

            CacheFilesStorage.SaveFileSignatureCacheFile(localAppRoot, signatureMap);
        }

        /// <summary>
        /// Setting Fail before anything else makes Start's status check skip the pipelines.
        /// </summary>
        void HandleBuildTaskFail(MewCommon.GengarEntity.DownloadTaskFailTypeEnum failType)
        {
            status = MewCommon.GengarEntity.DownloadStatusEnum.Fail;
            DownloadTaskService.Update(new DownloadTask(buildId, failType));
            HandleBuildTaskFinished();
        }

        /// <summary>
        /// On success the temporary folder is deleted after the write streams are closed.
        /// </summary>
        void HandleBuildTaskSuccess()
        {
            status = MewCommon.GengarEntity.DownloadStatusEnum.Success;
            SetStage(MewCommon.GengarEntity.DownloadStageEnum.ClearTempFile);
            HandleBuildTaskFinished();
        }

        void HandleBuildTaskFinished()
        {
            Clear();
            TempFilesStorage.DeleteTempFileDir(localAppRoot);
        }

        /// <summary>
        /// The status becomes DownloadPausing rather than Fail, so Start can resume the task once
        /// the app has exited.
        /// </summary>
        void HandleAppRunning()
        {
            Pause();
            DownloadTaskService.Update(new DownloadTask(
                    buildId,
                    MewCommon.GengarEntity.DownloadTaskFailTypeEnum.AppRunning
                ));
        }

        void HandleFileIOError()
        {
            Pause();
            DownloadTaskService.Update(new DownloadTask(
                    buildId,
                    MewCommon.GengarEntity.DownloadTaskFailTypeEnum.UnableToWriteToDisk
                ));
        }

        /// <summary>
        /// Preprocessing runs again when it never finished or when temp or cache files are missing.
        /// Preprocess can change the status, for example to Fail, and the check below stops there.
        /// </summary>
        public void Start()
        {
            status = DownloadStatusEnum.Downloading;
            if (!isPreprocessFinished || !TempFilesStorage.AreAllTempFilesExist(localAppRoot) ||
                !CacheFilesStorage.IsExistsDownloadingFileSignatureCacheFile(localAppRoot))
            {
                Preprocess();
            }

            if (DownloadStatusEnum.Downloading != status)
            {
                Console.WriteLine("[BuildTask.Start.Info] Build task [{0}] [{1}] status has been set {2}, it should not start the pipelines",
                    instanceId, buildId, status.ToString());
                return;
            }

            // ensure that the pipeline has data to process
            if (IsAllPipelineFinished())
            {
                DownloadPostprocess();
            }
            else
            {
                StartPipeline();
            }
        }

        public void Pause()
        {
            status = MewCommon.GengarEntity.DownloadStatusEnum.DownloadPausing;
            PausePipeline();
        }

        /// <summary>
        /// Setting Cancelling first keeps SetStage from reporting any later stage change.
        /// </summary>
        public void Cancel()
        {
            status = MewCommon.GengarEntity.DownloadStatusEnum.Cancelling;
            PausePipeline();
            Clear();
        }

        /// <summary>
        /// A pipeline that is still running ignores Start, so only stopped pipelines pick up the
        /// new token.
        /// </summary>
        void StartPipeline()
        {
            pipelineCancellationTokenSource = new CancellationTokenSource();
            downloadBlockPipeline.Start(pipelineCancellationTokenSource.Token);
            verifyAndWriteBlockPipeline.Start(pipelineCancellationTokenSource.Token);
            onlyVerifyBlockPipeline.Start(pipelineCancellationTokenSource.Token);
            SetStage(DownloadStageEnum.DownloadAndVerify);
        }

        /// <summary>
        /// The flags are cleared first, then the token is cancelled to release loops waiting on an
        /// empty queue.
        /// </summary>
        void PausePipeline()
        {
            downloadBlockPipeline.Pause();
            verifyAndWriteBlockPipeline.Pause();
            onlyVerifyBlockPipeline.Pause();
            pipelineCancellationTokenSource.Cancel();
        }

        void Clear()
        {
            if (null != diskIO)
            {
                diskIO.Clear();
            }
        }

        public double GetNetworkRate()
        {
            return downloadBlockPipeline.GetNetworkRate();
        }

        /// <summary>
        /// Downloaded and total sizes come only from the download pipeline, not from the verify
        /// pipelines.
        /// </summary>
        public DownloadTask ToGengarDownloadTask()
        {
            var task = DownloadTask.Zero();
            task.EntityId = buildId;
            task.TargetDir = localAppRoot;
            task.DepotIds = depotIds;
            task.Status = status;
            task.Stage = stage;
            task.NetworkRate = GetNetworkRate();
            task.DownloadedSize = downloadBlockPipeline.GetFinishedSize();
            task.TotalSize = downloadBlockPipeline.GetTotalSize();
            return task;
        }
    }
}
