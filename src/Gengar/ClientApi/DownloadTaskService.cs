/*
 * Handles Gengar requests on /download-task through the shared MultiDownloader: GetOne reads a
 * task, Create starts one, Update pauses or starts one, and Delete removes one. The task id comes
 * from the API path, except in Create, where it comes from the body. Each success returns the
 * task's current state as a JSON SingleEntity with Error.Zero. A body without an entity gets 400,
 * and an unknown id gets 404.
 */
using MewCommon.GengarEntity;
using MoltenCoreDotnet.Gengar;
using Newtonsoft.Json;

namespace MewDownloader.Gengar.ClientApi
{
    public static class DownloadTaskService
    {
        public const string EntityUrl = "/download-task";

        public static Message GetOne(Connection connection, Message request)
        {
            var taskId = Util.GetEntityIdFromApi(request.Api);
            var task = MultiDownloader.Instance.GetBuildTaskByBuildId(taskId);
            if (task == null)
            {
                return new Message(new Error(404, "entity id not found"), "");
            }
            var result = task.ToGengarDownloadTask();
            return new Message(Error.Zero(), JsonConvert.SerializeObject(new SingleEntity<DownloadTask>(result)));
        }

        public static Message Create(Connection connection, Message request)
        {
            var singleEntity = JsonConvert.DeserializeObject<SingleEntity<DownloadTask>>(request.Body);
            // Rejects a body with no entity, or with an empty-string EntityId or TargetDir.
            if (singleEntity == null || singleEntity.Entity == null || "" == singleEntity.Entity.EntityId || "" == singleEntity.Entity.TargetDir)
            {
                return new Message(new Error(400, "invaild entity"), "");
            }
            var task = singleEntity.Entity;

            MultiDownloader.Instance.StartOneBuild(task.EntityId, task.TargetDir, task.DepotIds);

            // Reads the task back after starting it so the reply shows the state MultiDownloader
            // now holds.
            task = MultiDownloader.Instance.GetBuildTaskByBuildId(task.EntityId).ToGengarDownloadTask();
            return new Message(Error.Zero(), JsonConvert.SerializeObject(new SingleEntity<DownloadTask>(task)));
        }

        public static Message Update(Connection connection, Message request)
        {
            var singleEntity = JsonConvert.DeserializeObject<SingleEntity<DownloadTask>>(request.Body);
            if (singleEntity == null || singleEntity.Entity == null)
            {
                return new Message(new Error(400, "invaild entity"), "");
            }
            var task = singleEntity.Entity;
            // The id in the URL overrides any id in the body.
            task.EntityId = Util.GetEntityIdFromApi(request.Api);

            // Any other status changes nothing and only returns the current state. A start from
            // here passes the body's TargetDir and null depot ids.
            if (task.Status == DownloadStatusEnum.DownloadPausing)
            {
                MultiDownloader.Instance.PauseOneBuild(task.EntityId);
            }
            else if (task.Status == DownloadStatusEnum.Downloading)
            {
                MultiDownloader.Instance.StartOneBuild(task.EntityId, task.TargetDir, null);
            }
            
            // Like GetOne and Delete, an id that no task has gets 404.
            var buildTask = MultiDownloader.Instance.GetBuildTaskByBuildId(task.EntityId);
            if (buildTask == null)
            {
                return new Message(new Error(404, "entity id not found"), "");
            }
            task = buildTask.ToGengarDownloadTask();
            return new Message(Error.Zero(), JsonConvert.SerializeObject(new SingleEntity<DownloadTask>(task)));
        }

        public static Message Delete(Connection connection, Message request)
        {
            var taskId = Util.GetEntityIdFromApi(request.Api);
            // Looked up before removal so the removed task's state can still be returned.
            var buildTask = MultiDownloader.Instance.GetBuildTaskByBuildId(taskId);
            if (buildTask == null)
            {
                return new Message(new Error(404, "entity id not found"), "");
            }
            MultiDownloader.Instance.RemoveOneBuild(taskId);
            var downloadTask = buildTask.ToGengarDownloadTask();
            return new Message(Error.Zero(), JsonConvert.SerializeObject(new SingleEntity<DownloadTask>(downloadTask)));
        }
    }
}
