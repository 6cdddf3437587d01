// Stand-in for the ShelfCMS backend: starts the server on the port (and data folder) given on the command line.
using System;
using System.Threading;

namespace ShelfCmsServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 0;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("usage: ShelfCmsServer <port> [data folder]");
                Environment.Exit(2);
            }
            using (var server = Server.Start(port, args.Length > 1 ? args[1] : null))
            {
                Console.WriteLine("ShelfCmsServer listening on " + server.BaseUrl + ", data in " + server.DataFolder);
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                stop.Wait();
            }
        }
    }
}
