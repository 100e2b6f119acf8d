// Stand-in for the HD-PLC power-line modems, which are not here: starts it from the command line.
using System;
using System.Threading;

namespace PlcDevice
{
    /// <summary>
    /// PlcDevice &lt;loopback ip&gt; &lt;port&gt; [network file]: answers RenroNor on that address
    /// until "q" or the end of the process. A MAC typed at the console re-points local requests
    /// to that modem, as the program's ARP entry would.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Entry point.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 2 || !int.TryParse(args[1], out int port))
            {
                Console.Error.WriteLine("usage: PlcDevice <loopback ip> <port> [network file]");
                return 2;
            }
            StandIn modems;
            try
            {
                modems = StandIn.Start(args[0], port, args.Length > 2 ? args[2] : null);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException || e is System.IO.IOException)
            {
                Console.Error.WriteLine(e.Message);
                return 2;
            }
            using (modems)
            {
                Console.WriteLine("PlcDevice (stand-in for the PLC modems) on {0}:{1}; local requests answered as {2}.", args[0], modems.Port, modems.PointedAt);
                Console.WriteLine("Type a MAC to answer as that modem, q to stop.");
                string line;
                while ((line = Console.ReadLine()) != null && line.Trim() != "q")
                {
                    if (modems.Network.Find(line.Trim()) == null)
                    {
                        Console.WriteLine("not in the network: {0}", line.Trim());
                        continue;
                    }
                    modems.PointedAt = line.Trim();
                    Console.WriteLine("answering as {0}", modems.PointedAt);
                }
                if (line == null)
                {
                    // No console input (run in the background): serve until the process ends.
                    Thread.Sleep(Timeout.Infinite);
                }
            }
            return 0;
        }
    }
}
