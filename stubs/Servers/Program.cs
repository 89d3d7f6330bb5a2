// Stand-in for the two servers' processes: starts StandInServers and waits for stdin to close or "quit".
using System;

namespace Servers
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var zatcaPort = args.Length > 0 ? int.Parse(args[0]) : 5071;
            var backOfficePort = args.Length > 1 ? int.Parse(args[1]) : 5072;
            using (var servers = new StandInServers())
            {
                servers.Start(zatcaPort, backOfficePort);
                Console.WriteLine($"ZATCA reporting: http://127.0.0.1:{zatcaPort}/e-invoicing/core, back office: http://127.0.0.1:{backOfficePort}");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
                {
                }
            }

            return 0;
        }
    }
}
