/*
 * Handles an app update that arrives over the Gengar connection. It reads the App from the request
 * body, takes its id from the request's Api, and adds it to or drops it from RunningAppSet
 * according to its status. It then echoes the app back.
 */
using MewCommon.GengarEntity;
using MoltenCoreDotnet.Gengar;
using Newtonsoft.Json;
using static MoltenCoreDotnet.Gengar.Util;

namespace MewDownloader.Gengar.ClientApi
{
    public static class AppService
    {
        public const string EntityUrl = "/app";    
        public static Message Update(Connection connection, Message request)
        {
            //组装实体
            var singleEntity = JsonConvert.DeserializeObject<SingleEntity<App>>(request.Body);
            if(null == singleEntity || null == singleEntity.Entity)
            {
                // A body that parses to null, or that has no entity, gets a 400 reply with an
                // empty body.
                return new Message(new Error(400, "invaild entity"), "");
            }

            var app = singleEntity.Entity;
            app.EntityId = GetEntityIdFromApi(request.Api);


            //修改runningappset状态

            switch(app.Status)
            {
                case AppStatusEnum.DOWNLOADING:
                    RunningAppSet.AddRunningApp(app);
                    break;
                case AppStatusEnum.EXIT:
                    RunningAppSet.RemoveRunningApp(app.EntityId);
                    break;
            }
            return new Message(Error.Zero(), JsonConvert.SerializeObject(new SingleEntity<App>(app)));
        }        
    }
}
