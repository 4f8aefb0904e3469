// Stand-in for the cloud service the VELNORA core talks to: starts Server on a loopback URL and a data folder,
// or adds an account to a data folder.
using System;
using System.Threading;

namespace SapiServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "--add-account")
            {
                new Server("http://127.0.0.1:8750/", args[1]).AddAccount(args[2], args[3]);
                Console.WriteLine("Account {0} added to {1}", args[2], args[1]);
                return 0;
            }

            if (args.Length != 2)
            {
                Console.WriteLine("Usage: SapiServer.exe <prefixUrl> <dataFolder>");
                Console.WriteLine("       SapiServer.exe --add-account <dataFolder> <user> <password>");
                return 1;
            }

            var server = new Server(args[0], args[1]);
            server.Start();
            Console.WriteLine("Serving {0} from {1}; Ctrl+C stops.", args[0], server.DataFolder);

            var stop = new ManualResetEvent(false);
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.WaitOne();
            server.Stop();
            return 0;
        }
    }
}
