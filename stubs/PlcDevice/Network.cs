// Stand-in for the HD-PLC power-line modems, which are not here: the network it serves, read from
// network.txt beside it, and what each modem's Set commands have stored.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace PlcDevice
{
    /// <summary>
    /// One modem: its facts from the network file and the values its Set commands have stored.
    /// </summary>
    public sealed class Modem
    {
        /// <summary>
        /// The password of a modem that has none: the password window's register mode sends it as
        /// the current password (passwordwindow.xaml.cs, BgwCommand_SetPassword args).
        /// </summary>
        public const string NoPassword = "0000000000";

        // The noise monitor's registers (NoiseMonitoring.xaml.cs): the FFT buffer's address, the
        // FFT switch (2 = on) and the AGC reading; the buffer holds 65536 words.
        private const uint FftAddress = 0x50010794;
        public const uint FftControl = 0x50010790;
        private const uint AgcRegister = 0x5001078C;
        private const uint FftBuffer = 0x20000000;
        private const int FftBins = 65536;

        private readonly Dictionary<string, string> mKeys;

        /// <summary>
        /// Reads one modem line: the MAC, then key=value settings.
        /// </summary>
        public Modem(string[] Tokens)
        {
            Mac = Tokens[0].ToUpperInvariant();
            if (Mac.Length != 12 || !Mac.All(Uri.IsHexDigit))
            {
                throw new FormatException("not a MAC: " + Tokens[0]);
            }
            mKeys = Tokens.Skip(1).Select(t => t.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
            ParentMac = Text("parent", null)?.ToUpperInvariant();
            Cost = Number("cost");
            Rx = Number("rx");
            Tx = Number("tx");
            Cinr = Number("cinr");
            Agc = Number("agc");
            Level = Number("lvl");
            Pam = Text("pam", "00");
            Version = Text("ver", "");
            FileName = Text("name", "");
            Eth = Text("eth", "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(m => m.ToUpperInvariant()).ToList();
            Reset();
        }

        /// <summary>MAC, 12 upper-case hex digits.</summary>
        public string Mac { get; }
        /// <summary>MAC of the modem this one hangs from; null for the master.</summary>
        public string ParentMac { get; }
        /// <summary>The modem this one hangs from; null for the master.</summary>
        public Modem Parent { get; internal set; }
        /// <summary>Route cost from the master.</summary>
        public int Cost { get; }
        /// <summary>PHY rates (link costs) of the link to the parent, received and sent.</summary>
        public int Rx { get; }
        /// <summary>PHY rate sent on the link to the parent.</summary>
        public int Tx { get; }
        /// <summary>CINR (dB) seen on the link to the parent.</summary>
        public int Cinr { get; }
        /// <summary>Raw AGC reading.</summary>
        public int Agc { get; }
        /// <summary>Command level.</summary>
        public int Level { get; }
        /// <summary>32PAM enable bits, hex text.</summary>
        public string Pam { get; }
        /// <summary>Main firmware version.</summary>
        public string Version { get; }
        /// <summary>The terminal name the modem starts with.</summary>
        public string FileName { get; }
        /// <summary>Modems an Ethernet-link search finds.</summary>
        public List<string> Eth { get; }

        /// <summary>Stored terminal name (SetFlashParam).</summary>
        public string Name;
        /// <summary>Stored white-list switch: 0x02 on, 0x01 off (SetConAppParam).</summary>
        public byte LimitFunc;
        /// <summary>Stored white-list records (SetConAppRecordParam).</summary>
        public List<string> WhiteList = new List<string>();
        /// <summary>Stored password ("ux_lv0pwd set" / "clear").</summary>
        public string Password;
        /// <summary>Lock state: Lock sets it, a successful Unlock clears it.</summary>
        public bool Locked;
        /// <summary>Stored power-control index, one digit.</summary>
        public string PowerIndex;
        /// <summary>Stored power-control values, keyed "index area".</summary>
        public Dictionary<string, string> Power = new Dictionary<string, string>();
        /// <summary>Stored notch map, 128 hex digits.</summary>
        public string Notch;
        /// <summary>Memory written by WriteMem and the noise registers; unwritten bytes read as 0.</summary>
        public Dictionary<uint, byte> Memory = new Dictionary<uint, byte>();
        /// <summary>Whether an Ethernet-link search has run since the last restart.</summary>
        public bool Searched;
        /// <summary>The modem whose channel estimation toward this one ran last; null when none.</summary>
        public Modem EstimatedFrom;
        /// <summary>The firmware image received (SetFwUpCmd / SetFwUpExCmd), kept over restarts.</summary>
        public List<byte> Firmware = new List<byte>();
        /// <summary>SecNum of the last firmware chunk received.</summary>
        public int LastChunk = -1;

        /// <summary>
        /// Hops from the master: 0 for the master.
        /// </summary>
        public int Hop
        {
            get { return Parent == null ? 0 : Parent.Hop + 1; }
        }

        /// <summary>
        /// The modems between the master and this one, master side first.
        /// </summary>
        public List<Modem> Relays()
        {
            List<Modem> relays = new List<Modem>();
            for (Modem m = Parent; m != null && m.Parent != null; m = m.Parent)
            {
                relays.Insert(0, m);
            }
            return relays;
        }

        /// <summary>
        /// A restart (ResetSys): the modem locks again and forgets searches, estimations and RAM.
        /// </summary>
        public void Restart()
        {
            Locked = true;
            Searched = false;
            EstimatedFrom = null;
            Memory.Clear();
            Store(FftAddress, FftBuffer);
        }

        /// <summary>
        /// FFT on: the AGC register takes the modem's agc, and the buffer its noise spectrum: a
        /// floor falling from -30 - cinr dB to 20 dB below that across the band, and 20 dB more on
        /// 128 bins around bin 1024 * (1 + rx % 63).
        /// </summary>
        public void MeasureNoise()
        {
            Store(AgcRegister, (uint)Agc);
            int interferer = 1024 * (1 + Rx % 63);
            for (int bin = 0; bin < FftBins; bin++)
            {
                double dB = -30 - Cinr - 20.0 * bin / FftBins + (Math.Abs(bin - interferer) < 64 ? 20 : 0);
                Store(FftBuffer + 4 * (uint)bin, (uint)(Math.Pow(10, dB / 10) * int.MaxValue));
            }
        }

        private void Store(uint Address, uint Value)
        {
            for (int i = 0; i < 4; i++)
            {
                Memory[Address + (uint)i] = (byte)(Value >> (8 * i));
            }
        }

        /// <summary>
        /// Back to the values of the network file (InitialDefaultWithReset), then a restart.
        /// </summary>
        public void Reset()
        {
            Name = FileName;
            LimitFunc = 0x01;
            WhiteList.Clear();
            Password = NoPassword;
            PowerIndex = "0";
            Power.Clear();
            Notch = new string('0', 128);
            Restart();
        }

        private string Text(string Key, string Default)
        {
            return mKeys.TryGetValue(Key, out string value) ? value : Default;
        }

        private int Number(string Key)
        {
            return int.Parse(Text(Key, "0"), CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// The served network: one master, its terminals and the threshold table.
    /// </summary>
    public sealed class Network
    {
        /// <summary>Every modem, in file order.</summary>
        public List<Modem> Modems { get; } = new List<Modem>();
        /// <summary>The modem without a parent.</summary>
        public Modem Master { get; private set; }
        /// <summary>Threshold table: 12 rows of 6 values in quarter dB.</summary>
        public byte[] Thresh { get; private set; }

        /// <summary>
        /// Reads the network file; '#' starts a comment.
        /// </summary>
        public static Network Read(string Path)
        {
            Network network = new Network();
            List<byte> thresh = new List<byte>();
            foreach (string raw in File.ReadAllLines(Path))
            {
                string[] tokens = raw.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0)
                {
                    continue;
                }
                if (tokens[0] == "thresh")
                {
                    thresh.AddRange(tokens.Skip(1).Select(byte.Parse));
                }
                else
                {
                    network.Modems.Add(new Modem(tokens));
                }
            }
            foreach (Modem m in network.Modems.Where(x => x.ParentMac != null))
            {
                m.Parent = network.Find(m.ParentMac) ?? throw new FormatException("unknown parent " + m.ParentMac);
            }
            network.Master = network.Modems.Single(m => m.Parent == null);
            network.Thresh = thresh.Count == 72 ? thresh.ToArray() : throw new FormatException("thresh needs 12 rows of 6");
            return network;
        }

        /// <summary>
        /// The modem with this MAC (any case, colons allowed), or null.
        /// </summary>
        public Modem Find(string Mac)
        {
            string key = (Mac ?? "").Replace(":", "").ToUpperInvariant();
            return Modems.FirstOrDefault(m => m.Mac == key);
        }
    }
}
