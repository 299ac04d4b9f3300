/*
 * Handles a create request on /exit by ending the whole process with exit code 0. Environment.Exit
 * does not return, so no reply is produced.
 */
using MoltenCoreDotnet.Gengar;
using System;

namespace MewDownloader.Gengar.ClientApi
{
    public static class ExitService
    {
        public const string EntityUrl = "/exit";

        public static Message Create(Connection connection, Message request)
        {
            Console.WriteLine("===================================ExitMultiDownloader");
            Environment.Exit(0);
            return null;
        }
    }
}
