// Plain stand-in for the game launcher, which can't be had. It creates the pipe, starts
// MewDownloader under Mono with the API host, pipe name and environment key, answers and prints
// the helper's requests (POST /identity, PUT /download-task/{id}), and sends each line typed on its
// input, "METHOD /path [JSON body]", printing the reply. It ends when the helper ends, with its
// exit code; closing its input closes the pipe.
// Usage: Launcher.exe <MewDownloader.exe> <api host> <environment key> [pipe name]
using MoltenCoreDotnet.Gengar;
using System;
using System.Diagnostics;
using System.IO.Pipes;

namespace Launcher
{
    static class Launcher
    {
        static void Main(string[] args)
        {
            string pipeName = args.Length > 3 ? args[3] : "launcher_pipe_" + Process.GetCurrentProcess().Id;
            var pipe = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

            var startInfo = new ProcessStartInfo("mono", $"\"{args[0]}\" \"{args[1]}\" \"{pipeName}\" \"{args[2]}\"")
            {
                UseShellExecute = false,
                // The helper reads its input to stay alive; it must not take the commands typed here.
                RedirectStandardInput = true
            };
            startInfo.EnvironmentVariables["MONO_IOMAP"] = "all";
            startInfo.EnvironmentVariables["MONO_THREADS_PER_CPU"] = "100";
            var helper = Process.Start(startInfo);
            helper.EnableRaisingEvents = true;
            helper.Exited += (sender, e) =>
            {
                Console.WriteLine("MewDownloader exited with code {0}", helper.ExitCode);
                Environment.Exit(helper.ExitCode);
            };

            pipe.WaitForConnection();
            var router = new Router();
            router.Register("/identity", MethodEnum.POST, Echo);
            router.Register("/download-task/[0-9]+", MethodEnum.PUT, Echo);
            var connection = new Connection(pipe, router);
            connection.Start();

            string line;
            while (null != (line = Console.ReadLine()))
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 3);
                MethodEnum method;
                if (parts.Length < 2 || !Enum.TryParse(parts[0].ToUpperInvariant(), out method))
                {
                    Console.WriteLine("usage: METHOD /path [JSON body]");
                    continue;
                }
                connection.Send(method, parts[1], parts.Length > 2 ? parts[2] : "", reply =>
                    Console.WriteLine("<- {0} {1} {2} {3} {4}", reply.Method, reply.Api, reply.Error.Code, reply.Error.Text, reply.Body));
            }
            pipe.Dispose();
            helper.WaitForExit();
            System.Threading.Thread.Sleep(1000);
        }

        static Message Echo(Connection connection, Message request)
        {
            Console.WriteLine("-> {0} {1} {2}", request.Method, request.Api, request.Body);
            return new Message(Error.Zero(), request.Body);
        }
    }
}
