/*
 * Sends a DownloadTask update to "/download-task" under the task's own EntityId. Nothing is sent
 * while the Gengar client is null.
 */
using MewCommon.GengarEntity;
using static MoltenCoreDotnet.Gengar.Util;

namespace MewDownloader.Gengar.RequsetToServer
{
    public static class DownloadTaskService
    {
        private const string entityUrl = "/download-task";

        public static void Update(DownloadTask entity, EntityHandler<DownloadTask> callback = null)
        {
            Gengar.Instance.GengarClient?.Connection.Update(entityUrl, entity.EntityId, entity, callback);
        }
    }
}
