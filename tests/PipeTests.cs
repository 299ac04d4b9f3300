/*
 * Drives the helper over a real named pipe. The test process plays the launcher and owns the
 * server end, while Gengar.Instance in the same process connects as the helper. The static
 * constructor opens the pipe, lets Gengar connect and wraps the server end in a Connection whose
 * router records every push from the helper. The typed Request helper wraps entities in
 * SingleEntity JSON, asserts error code 0 and unwraps the DownloadTask; the raw overload lets
 * tests inspect error codes. The received queue is shared by every test and never cleared, so
 * checks look for matching entries or compare against a count taken earlier.
 */
using MewCommon.GengarEntity;
using MoltenCoreDotnet.Gengar;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace MewDownloader.Tests
{
    /// <summary>
    /// The launcher's side of a real pipe, with Gengar.Instance as the helper's side in this process.
    /// </summary>
    public class PipeTests
    {
        /// <summary>
        /// The single launcher-side connection that all tests in this class send through.
        /// </summary>
        static readonly Connection launcher;
        static readonly ConcurrentQueue<Message> received = new ConcurrentQueue<Message>();

        static PipeTests()
        {
            // Reading TestApi.Host runs TestApi's static constructor first, so the download server
            // and Config host are ready before Gengar starts.
            TestApi.WaitUntil(() => null != TestApi.Host);
            // The "N" format GUID makes each pipe name unique.
            string pipeName = "mewtest_" + Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // The accept is started before Init, so the helper side finds a listening server when
            // it connects.
            var accepted = pipe.WaitForConnectionAsync();
            Gengar.Gengar.Instance.Init(pipeName);
            Assert.True(accepted.Wait(10000), "no connection");
            launcher = Listen(pipe);
        }

        static Connection Listen(Stream pipe)
        {
            var router = new Router();
            // Records each routed push and replies with Error.Zero, echoing the request's own
            // body.
            RequestHandler record = (connection, request) =>
            {
                received.Enqueue(request);
                return new Message(Error.Zero(), request.Body);
            };
            router.Register("/identity", MethodEnum.POST, record);
            // The route pattern takes a regular expression, so any numeric task id matches.
            router.Register("/download-task/[0-9]+", MethodEnum.PUT, record);
            var launcherSide = new Connection(pipe, router);
            launcherSide.Start();
            return launcherSide;
        }

        static Message Request(Connection connection, MethodEnum method, string api, string body = "")
        {
            // Send reports its reply through a callback; the TaskCompletionSource turns that into
            // a blocking wait with a 10 second limit.
            var reply = new TaskCompletionSource<Message>();
            connection.Send(method, api, body, reply.SetResult);
            Assert.True(reply.Task.Wait(10000), "no reply");
            return reply.Task.Result;
        }

        static DownloadTask Request(MethodEnum method, string api, object entity = null)
        {
            // GET and DELETE also send a SingleEntity body, with a null entity.
            var reply = Request(launcher, method, api, JsonConvert.SerializeObject(new SingleEntity<object>(entity)));
            Assert.Equal(0, reply.Error.Code);
            return JsonConvert.DeserializeObject<SingleEntity<DownloadTask>>(reply.Body).Entity;
        }

        static void WaitForSuccess(string buildId)
        {
            // Only Success ends the wait, so a task that fails keeps being polled until the 30
            // second timeout.
            TestApi.WaitUntil(() => DownloadStatusEnum.Success == Request(MethodEnum.GET, "/download-task/" + buildId).Status);
        }

        [Fact]
        public void CreateGetAndDeleteWithIdentityAndProgressPushedToTheLauncher()
        {
            string folder = TestApi.NewFolder();
            var created = Request(MethodEnum.POST, "/download-task", new DownloadTask { EntityId = "1", TargetDir = folder + "\\" });
            // Creating the task already reports Downloading.
            Assert.Equal(DownloadStatusEnum.Downloading, created.Status);
            WaitForSuccess("1");

            var task = Request(MethodEnum.GET, "/download-task/1");
            // A finished task reports its last stage as ClearTempFile.
            Assert.Equal(DownloadStageEnum.ClearTempFile, task.Stage);
            // big.bin alone is 2621440 bytes, and in a fresh folder every file is downloaded:
            // 2621440 + 5 + 3 + 4 + 1 = 2621453 bytes across a.txt, c.dll, keep.bin and x.txt.
            Assert.True(task.TotalSize > 2621440);
            Assert.Equal(task.TotalSize, task.DownloadedSize);
            Assert.Equal(TestApi.Tree("1", true), TestApi.Tree(folder));
            // The helper must have pushed its identity with AppId "1" and at least one progress
            // update in the DownloadAndVerify stage.
            Assert.Contains(received, m => "/identity" == m.Api && m.Body.Contains("\"AppId\":\"1\""));
            Assert.Contains(received, m => "/download-task/1" == m.Api && m.Body.Contains("\"Stage\":\"DownloadAndVerify\""));

            Assert.Equal("1", Request(MethodEnum.DELETE, "/download-task/1").EntityId);
            // After DELETE the id is unknown, so the raw request gets a 404.
            Assert.Equal(404, Request(launcher, MethodEnum.GET, "/download-task/1").Error.Code);
        }

        [Fact]
        public void PausedDownloadStaysPausedAndResumesToTheEnd()
        {
            string folder = TestApi.NewFolder();
            Request(MethodEnum.POST, "/download-task", new DownloadTask { EntityId = "2", TargetDir = folder + "\\" });
            // A repeated start of a running build does nothing.
            var running = MultiDownloader.Instance.GetBuildTaskByBuildId("2");
            Request(MethodEnum.POST, "/download-task", new DownloadTask { EntityId = "2", TargetDir = folder + "\\" });
            Assert.Same(running, MultiDownloader.Instance.GetBuildTaskByBuildId("2"));
            Assert.Equal(DownloadStatusEnum.DownloadPausing,
                Request(MethodEnum.PUT, "/download-task/2", new DownloadTask { Status = DownloadStatusEnum.DownloadPausing }).Status);
            // After two seconds of pause the task must still be pausing, and no file may have
            // reached the app folder.
            System.Threading.Thread.Sleep(2000);
            Assert.Equal(DownloadStatusEnum.DownloadPausing, Request(MethodEnum.GET, "/download-task/2").Status);
            Assert.Empty(Directory.GetFiles(folder));

            // Setting Downloading through PUT resumes the paused task.
            Request(MethodEnum.PUT, "/download-task/2", new DownloadTask { Status = DownloadStatusEnum.Downloading });
            WaitForSuccess("2");
            Assert.Equal(TestApi.Tree("2", true), TestApi.Tree(folder));
        }

        [Fact]
        public void RunningAppHoldsTheInstallBackUntilItExits()
        {
            string root = TestApi.NewFolder() + "\\";
            // Registers app 7 with the app folder as this download's root, in DOWNLOADING status;
            // the reply echoes the EntityId.
            var app = Request(launcher, MethodEnum.PUT, "/app/7",
                JsonConvert.SerializeObject(new SingleEntity<App>(new App { Status = AppStatusEnum.DOWNLOADING, LocalAppDir = root })));
            Assert.Contains("\"EntityId\":\"7\"", app.Body);
            Request(MethodEnum.POST, "/download-task", new DownloadTask { EntityId = "1", TargetDir = root });
            // Any push whose body mentions AppRunning counts, whatever its API.
            TestApi.WaitUntil(() => received.Any(m => m.Body.Contains("AppRunning")));
            Assert.Equal(DownloadStatusEnum.DownloadPausing, Request(MethodEnum.GET, "/download-task/1").Status);
            Assert.Empty(Directory.GetFileSystemEntries(root));

            // Marking the app as EXIT releases the hold, and the following PUT resumes the
            // download.
            Request(launcher, MethodEnum.PUT, "/app/7", JsonConvert.SerializeObject(new SingleEntity<App>(new App { Status = AppStatusEnum.EXIT })));
            Request(MethodEnum.PUT, "/download-task/1", new DownloadTask { Status = DownloadStatusEnum.Downloading });
            WaitForSuccess("1");
        }

        [Fact]
        public void BadRequestsGetErrorRepliesAndTheConnectionStaysUp()
        {
            // An empty body is rejected with 400.
            Assert.Equal(400, Request(launcher, MethodEnum.PUT, "/download-task/1", "").Error.Code);
            // Empty EntityId and TargetDir are rejected with 400.
            Assert.Equal(400, Request(launcher, MethodEnum.POST, "/download-task", "{\"Entity\":{\"EntityId\":\"\",\"TargetDir\":\"\"}}").Error.Code);
            // DELETE without an id matches no route and gets 404.
            Assert.Equal(404, Request(launcher, MethodEnum.DELETE, "/download-task").Error.Code);
            var unknownId = Request(launcher, MethodEnum.GET, "/download-task/999").Error;
            Assert.Equal("404 entity id not found", unknownId.Code + " " + unknownId.Text);
            Assert.Equal(404, Request(launcher, MethodEnum.DELETE, "/download-task/999").Error.Code);
            Assert.Equal(404, Request(launcher, MethodEnum.PUT, "/download-task/999", "{\"Entity\":{\"Status\":\"DownloadPausing\"}}").Error.Code);
            // An EXIT for an app the helper has never seen is still accepted with code 0.
            Assert.Equal(0, Request(launcher, MethodEnum.PUT, "/app/8", "{\"Entity\":{\"Status\":\"EXIT\"}}").Error.Code);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void ExitOrADroppedPipeEndsTheHelperWithCodeZero(bool isExitRequest)
        {
            // Starts a separate helper process on its own pipe, so it can exit without affecting
            // the shared launcher connection.
            string pipeName = "mewtest_" + Guid.NewGuid().ToString("N");
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            // Counts earlier identity pushes first, because received is shared across tests.
            int identities = received.Count(m => "/identity" == m.Api);
            var accepted = pipe.WaitForConnectionAsync();
            // Arguments are host, pipe name and environment key "dev".
            var helper = StartupTests.StartHelper(TestApi.Host, pipeName, "dev");
            Assert.True(accepted.Wait(20000), "no connection");
            var connection = Listen(pipe);
            // The helper sends its identity once it listens for the pipe's end.
            TestApi.WaitUntil(() => received.Count(m => "/identity" == m.Api) > identities);
            if (isExitRequest)
            {
                connection.Send(MethodEnum.POST, "/exit", "");
            }
            else
            {
                // Disposing the server end breaks the pipe, which is the only exit signal in this
                // branch.
                pipe.Dispose();
            }
            // WaitForExit returns false if the helper is still running after 20 seconds.
            Assert.True(helper.WaitForExit(20000));
            Assert.Equal(0, helper.ExitCode);
        }
    }
}
