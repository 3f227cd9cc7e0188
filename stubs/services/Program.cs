// Stand-in for the editor's online services: starts ServiceStandIn from the command line (see README).
using System;
using System.Threading;

namespace StandIn.Services
{
    public static class Program
    {
        /// <summary>
        /// dotnet run --project stubs/services -- [--port 5199] [--code ABC123] [--data DIR] [--email ADDRESS] [--not-set-up]
        /// Runs until Ctrl+C or SIGTERM.
        /// </summary>
        public static int Main(string[] args)
        {
            int port = 5199;
            string code = "ABC123";
            string data = "service-data";
            string email = "writer@example.com";
            bool notSetUp = false;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--port": port = int.Parse(value); i++; break;
                    case "--code": code = value; i++; break;
                    case "--data": data = value; i++; break;
                    case "--email": email = value; i++; break;
                    case "--not-set-up": notSetUp = true; break;
                    default:
                        Console.Error.WriteLine("usage: [--port N] [--code CODE] [--data DIR] [--email ADDRESS] [--not-set-up]");
                        return 2;
                }
            }

            using (var server = new ServiceStandIn(port, code, data) { Email = email, NotSetUpForPublishing = notSetUp })
            {
                server.Start();
                Console.WriteLine($"[services] listening on {server.BaseUrl} (sign-in code {code}, data in {server.DataDir})");
                Console.WriteLine($"[services] start the editor with PT_SERVICE_HOST={server.BaseUrl}");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
                AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
                stop.Wait();
            }
            return 0;
        }
    }
}
