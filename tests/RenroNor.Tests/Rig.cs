using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PlcDevice;

namespace RenroNor.Tests
{
    /// <summary>
    /// One test's bench: the stand-in for the PLC modems (stubs/PlcDevice, serving its
    /// network.txt) on a free loopback port, and a free source port for the program's commands,
    /// which bind SrcPort anew on every call. Each test gets its own ports, so test classes may
    /// run in parallel.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        /// <summary>The address every command goes to, as DstIP.</summary>
        public const string Ip = "127.0.0.1";

        // The modems of stubs/PlcDevice/network.txt: a master, two terminals one hop from it and
        // one terminal two hops away behind T1.
        public const string Master = "02000000B000";
        public const string T1 = "02000000B001";
        public const string T2 = "02000000B002";
        public const string T3 = "02000000B003";

        private static readonly HashSet<int> sHanded = new HashSet<int>();

        public Rig()
        {
            Modems = StandIn.Start(Ip, FreePort());
            SrcPort = FreePort();
        }

        /// <summary>The stand-in.</summary>
        public StandIn Modems { get; }

        /// <summary>DstPort of the settings: where the stand-in answers.</summary>
        public int DstPort
        {
            get { return Modems.Port; }
        }

        /// <summary>SrcPort of the settings.</summary>
        public int SrcPort { get; }

        /// <summary>
        /// Points local requests at one modem: what the jobs do with Arp.PlcArpSetting(mac),
        /// which only works on Windows.
        /// </summary>
        public void Point(string Mac)
        {
            Modems.PointedAt = Mac;
        }

        /// <summary>
        /// A UDP port free now and never handed to another test of this run.
        /// </summary>
        public static int FreePort()
        {
            lock (sHanded)
            {
                while (true)
                {
                    using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
                    {
                        int port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
                        if (sHanded.Add(port))
                        {
                            return port;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Polls a background command as the jobs do (while IsBusy, sleep), for at most 30 s.
        /// </summary>
        public static void WaitWhile(Func<bool> IsBusy)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (IsBusy())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(30))
                {
                    throw new TimeoutException("the command stayed busy");
                }
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Modems.Dispose();
        }
    }
}
