// Stand-in for the point-of-sale host: the console entry point; it only wires standard input to Host.Execute.
using System;

namespace FrontHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host;
            try
            {
                host = new Host(args.Length > 0 ? args[0] : null, Console.Out);
            }
            catch (Exception e)
            {
                Console.WriteLine("cannot load plug-in: " + e.Message);
                return 1;
            }

            using (host)
            {
                string line;
                while (!host.Finished && (line = Console.ReadLine()) != null)
                    host.Execute(line);
            }

            return 0;
        }
    }
}
