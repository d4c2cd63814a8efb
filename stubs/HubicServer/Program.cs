// Stands in for the storage service when run by hand: starts the local server (Server.cs) on
// 127.0.0.1 with one user and an optional folder of static files (e.g. the update feed).
using System;
using System.Threading;

namespace HubicServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 8080;
            string user = "user@example.com", password = "password", folder = null;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    case "--static": folder = args[i + 1]; break;
                    default:
                        Console.Error.WriteLine("usage: HubicServer.exe [--port N] [--user EMAIL] [--password PWD] [--static DIR]");
                        return 2;
                }
            }
            using (var server = new Server(port, user, password, folder).Start())
            {
                Console.WriteLine("Listening on {0} (user {1}{2}); account API base address {0}, Ctrl+C to stop.",
                    server.BaseAddress, user, folder == null ? "" : ", static files from " + folder);
                var stop = new ManualResetEvent(false);
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.WaitOne();
            }
            return 0;
        }
    }
}
