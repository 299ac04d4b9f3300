// Stand-in for the maker's MewCommon entities that the launcher and MewDownloader exchange over the
// pipe, which can't be had.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace MewCommon.GengarEntity
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DownloadStatusEnum { Downloading, DownloadPausing, Cancelling, Fail, Success }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DownloadStageEnum
    {
        Preprocess, PreprocessFinished, DownloadAndVerify, DownloadFinished, DownloadPostprocess, Finished, ClearTempFile
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum DownloadTaskFailTypeEnum { NotEnoughStorageSpace, AppRunning, UnableToWriteToDisk, Unknown }

    /// <summary>
    /// A field left null is not part of the message: a stage push carries no status.
    /// </summary>
    [JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
    public class DownloadTask
    {
        public string EntityId { get; set; }
        public string TargetDir { get; set; }
        public string[] DepotIds { get; set; }
        public DownloadStatusEnum? Status { get; set; }
        public DownloadStageEnum? Stage { get; set; }
        public DownloadTaskFailTypeEnum? FailType { get; set; }
        public double? NetworkRate { get; set; }
        public long? DownloadedSize { get; set; }
        public long? TotalSize { get; set; }

        public DownloadTask()
        {
        }

        public DownloadTask(string entityId, DownloadStageEnum stage)
        {
            EntityId = entityId;
            Stage = stage;
        }

        public DownloadTask(string entityId, DownloadTaskFailTypeEnum failType)
        {
            EntityId = entityId;
            FailType = failType;
        }

        public static DownloadTask Zero()
        {
            return new DownloadTask();
        }
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AppStatusEnum { DOWNLOADING, EXIT }

    public class App
    {
        public string EntityId { get; set; }
        public AppStatusEnum? Status { get; set; }
        public string LocalAppDir { get; set; }
    }

    public class Identity
    {
        public string AppId { get; set; }

        public Identity(string appId)
        {
            AppId = appId;
        }
    }

    public class SingleEntity<T>
    {
        public T Entity { get; set; }

        public SingleEntity()
        {
        }

        public SingleEntity(T entity)
        {
            Entity = entity;
        }
    }
}
