/*
 * Sets up a single shared client that takes incoming requests through a router and hands them to
 * the download, app and exit services. Init registers the routes, builds the Client from the pipe
 * name and that router, ties its disconnect to process exit, and then creates an identity with the
 * fixed app id. Any exception in Init is only printed, so GengarClient can still be null
 * afterwards.
 */
using MewCommon.GengarEntity;
using MewDownloader.Gengar.ClientApi;
using MewDownloader.Gengar.RequestToServer;
using MoltenCoreDotnet.Gengar;
using static MoltenCoreDotnet.Gengar.Util;
using System;

namespace MewDownloader.Gengar
{
    public class Gengar
    {
        public Gengar()
        {
        }

        private static Gengar instance = null;

        // Gengar 客户端链接
        private Client gengarClient = null;

        private const string appId = "1";

        public static Gengar Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Gengar();
                }
                return instance;
            }
        }

        public Client GengarClient { get => gengarClient; }

        private Router router = new Router();

        public void Init(string pipeName)
        {
            try
            {
                // Routes are added to the router before it is passed to the Client, so the client
                // starts with its full route table.
                RegisterClientApi();

                gengarClient = new Client(pipeName, router);

                gengarClient.Disconnected += OnDisconnected;

                Console.WriteLine("GengarClient init, pipeName is {0}", pipeName);

                IdentityService.Create(new Identity(appId), identity =>
                {
                    Console.WriteLine("GengarClient identified by GengarServer, app id is {0}", identity.AppId);
                });
            }
            catch (Exception e)
            {
                Console.WriteLine("[MultiDownloader.Gengar.Error] Init error {0}", e.ToString());
            }
        }

        // 连接断开时触发
        private void OnDisconnected()
        {
            Console.WriteLine("===================================ExitMultiDownloader");
            // Losing the connection ends the whole process with exit code 0, and no running
            // downloads are stopped here first.
            Environment.Exit(0);
        }

        // 注册客户端API
        private void RegisterClientApi()
        {
            // The id segment is written as [0-9]+, so one entry covers ids such as
            // /download-task/42. The same pattern is registered for GET, PUT and DELETE, and only
            // the method tells them apart.
            router.Register("/download-task/[0-9]+", MethodEnum.GET, DownloadTaskService.GetOne);
            router.Register("/download-task", MethodEnum.POST, DownloadTaskService.Create);
            router.Register("/download-task/[0-9]+", MethodEnum.PUT, DownloadTaskService.Update);
            router.Register("/download-task/[0-9]+", MethodEnum.DELETE, DownloadTaskService.Delete);
            router.Register("/app/[0-9]+", MethodEnum.PUT, AppService.Update);
            router.Register("/exit", MethodEnum.POST, ExitService.Create);
        }
    }
}
