// Stand-in for the HD-PLC power-line modems, which are not here: answers, on a loopback UDP
// address, every command RenroNor sends, laid out as RenroNor's command classes parse it
// (RenroNor/command). Replies are built from the network file and the stored values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PlcDevice
{
    /// <summary>
    /// The modems of one network behind one UDP address.
    /// <para>
    /// A local frame names no modem: the real program re-points a static ARP entry so that DstIP
    /// reaches the modem it wants (Windows only). The stand-in answers a local frame as the modem
    /// in <see cref="PointedAt"/>, which starts at the master and is moved where the program would
    /// call Arp.PlcArpSetting (by a test, or by typing a MAC at the console). Pointed at a MAC
    /// that is not in the network, it stays silent, as no modem would answer. A remote frame is
    /// answered for the MAC it names, relayed through the modem pointed at.
    /// </para>
    /// </summary>
    public sealed class StandIn : IDisposable
    {
        /// <summary>
        /// Entries per page of GetRouteInfo and GetConAppRecordParam: small, so the program's
        /// paging runs even on this small network.
        /// </summary>
        public const int PageSize = 2;

        private const uint FormatMain = 0xAAAAAAAA;
        private const uint FormatSub = 0xAAFFAAFF;
        private const uint VendorID = 0x0B506017;
        private const ushort CommandReq = 0xF001;
        private const ushort CommandRes = 0xF002;
        private const ushort RemoteReq = 0x3001;
        private const ushort RemoteRes = 0x3002;
        private static readonly byte[] Error = Encoding.ASCII.GetBytes("ERROR\0\0\0");

        private readonly UdpClient mSocket;
        private readonly Thread mThread;
        private volatile string mPointedAt;
        private volatile bool mClosed;

        private StandIn(IPEndPoint EndPoint, Network Network)
        {
            this.Network = Network;
            mPointedAt = Network.Master.Mac;
            mSocket = new UdpClient(EndPoint);
            Port = ((IPEndPoint)mSocket.Client.LocalEndPoint).Port;
            mThread = new Thread(Serve) { IsBackground = true, Name = "PlcDevice" };
            mThread.Start();
        }

        /// <summary>The served network and its stored values.</summary>
        public Network Network { get; }

        /// <summary>The UDP port answered on (useful when started on port 0).</summary>
        public int Port { get; }

        /// <summary>
        /// MAC of the modem that answers local frames: where the program's ARP entry points.
        /// </summary>
        public string PointedAt
        {
            get { return mPointedAt; }
            set { mPointedAt = value; }
        }

        /// <summary>
        /// Starts answering on a loopback address; the network file defaults to network.txt beside
        /// the program.
        /// </summary>
        public static StandIn Start(string Ip, int Port, string NetworkFile = null)
        {
            IPAddress address = IPAddress.Parse(Ip);
            if (!IPAddress.IsLoopback(address))
            {
                throw new ArgumentException("the stand-in answers on a loopback address only: " + Ip);
            }
            string file = NetworkFile ?? Path.Combine(AppContext.BaseDirectory, "network.txt");
            return new StandIn(new IPEndPoint(address, Port), Network.Read(file));
        }

        /// <summary>
        /// Stops answering.
        /// </summary>
        public void Dispose()
        {
            mClosed = true;
            mSocket.Dispose();
            mThread.Join(1000);
        }

        private void Serve()
        {
            while (!mClosed)
            {
                try
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = mSocket.Receive(ref from);
                    byte[] reply = null;
                    lock (Network)
                    {
                        try
                        {
                            reply = Answer(request);
                        }
                        catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException)
                        {
                            // A request too short for its command gets no answer.
                        }
                    }
                    if (reply != null)
                    {
                        mSocket.Send(reply, reply.Length, from);
                    }
                }
                catch (SocketException)
                {
                    // A closed socket ends the loop; anything else drops that one datagram.
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// The reply datagram to one request, or null for no reply.
        /// </summary>
        private byte[] Answer(byte[] Request)
        {
            if (!Unframe(Request, out ushort vendor, out byte[] body))
            {
                return null;
            }
            if (vendor != RemoteReq)
            {
                Modem self = Network.Find(PointedAt);
                byte[] local = self == null ? null : Reply(self, vendor, body);
                return local == null ? null : Frame((ushort)(vendor + 1), local);
            }

            // REMOTE_REQUEST: u32 | MAC 6 | u16 waitTime | u32 | u32 comLength, then the inner frame
            // without its first 2 bytes. The reply wraps the inner reply the same way behind a
            // REMOTE_RESPONSE: Result | u8 | u16 | MAC 6 | u16 | u32 | u32 comLength.
            if (Network.Find(PointedAt) == null || body.Length < 20)
            {
                return null;
            }
            Modem target = Network.Find(Hex(body, 4, 6));
            byte[] inner = new byte[body.Length - 20 + 2];
            Array.Copy(body, 20, inner, 2, body.Length - 20);
            byte[] innerReply = null;
            if (target != null && Unframe(inner, out ushort innerVendor, out byte[] innerBody))
            {
                byte[] answer = Reply(target, innerVendor, innerBody);
                innerReply = answer == null ? null : Frame((ushort)(innerVendor + 1), answer);
            }
            int relayed = innerReply == null ? 0 : innerReply.Length - 2;
            byte[] response = new byte[20 + relayed];
            response[0] = (byte)(innerReply == null ? 1 : 0);
            Array.Copy(body, 4, response, 4, 6);
            BitConverter.GetBytes((uint)relayed).CopyTo(response, 16);
            if (innerReply != null)
            {
                Array.Copy(innerReply, 2, response, 20, relayed);
            }
            return Frame(RemoteRes, response);
        }

        /// <summary>
        /// The reply body of one modem to one command, or null when it does not answer it.
        /// </summary>
        private byte[] Reply(Modem Self, ushort Vendor, byte[] Body)
        {
            switch (Vendor)
            {
                case 0xA141: return Status(Self);
                case 0xA4A1: return Join(Ok(), BitConverter.GetBytes(32u), Field(Self.Name, 32));
                case 0xA491:
                    // The name field is 1024 bytes after the 12-byte parameter header.
                    if (Body.Length != 12 + 1024)
                    {
                        return Failed();
                    }
                    Self.Name = Encoding.UTF8.GetString(Body, 12, Math.Min(1024, Body.Length - 12)).TrimEnd('\0');
                    return Ok();
                case 0xB051:
                    Self.Searched = true;
                    return Ok();
                case 0xB061:
                    List<string> found = Self.Searched ? Self.Eth : new List<string>();
                    return Join(Ok(), Join(found.Take(64).Select(MacBytes).ToArray()), new byte[6 * (64 - Math.Min(64, found.Count))]);
                case 0xCF11: return Route(Self, Body);
                case 0xCF51: return ConApp(Self, Body);
                case 0xDFF1: return TextCommand(Self, Encoding.ASCII.GetString(Body));
                case 0x4001:
                    Self.Restart();
                    return Ok();
                case 0xB011:
                    // Mode 0 (all) goes back to the network file; the network-only modes just restart.
                    if (Body[0] == 0)
                    {
                        Self.Reset();
                    }
                    else
                    {
                        Self.Restart();
                    }
                    return Ok();
                case 0xB391:
                    int rate = LinkRate(Self, Network.Find(Hex(Body, 0, 6)));
                    return Join(rate < 0 ? Failed() : Ok(), BitConverter.GetBytes((uint)Math.Max(0, rate) * 1024));
                case 0xA1C1: return new byte[] { 0, (byte)Self.Agc, 0, 0 };
                case 0xA0E1:
                    Modem target = Network.Find(Hex(Body, 0, 6));
                    if (LinkRate(Self, target) < 0)
                    {
                        return Failed();
                    }
                    target.EstimatedFrom = Self;
                    return Ok();
                case 0xA631: return CinrMap(Self);
                case 0xB541: return Join(Ok(), Network.Thresh);
                case 0xC111:
                    byte[] data = new byte[1024];
                    uint address = BitConverter.ToUInt32(Body, 0);
                    for (int i = 0; i < Math.Min(1024, (int)BitConverter.ToUInt16(Body, 4)); i++)
                    {
                        Self.Memory.TryGetValue(address + (uint)i, out data[i]);
                    }
                    return Join(Body.Take(8).ToArray(), data);
                case 0xC101:
                    uint start = BitConverter.ToUInt32(Body, 0);
                    for (int i = 0; i < Math.Min(BitConverter.ToUInt16(Body, 4), Body.Length - 8); i++)
                    {
                        Self.Memory[start + (uint)i] = Body[8 + i];
                    }
                    if (start == Modem.FftControl && BitConverter.ToUInt32(Body, 8) == 2)
                    {
                        Self.MeasureNoise();
                    }
                    return Ok();
                case 0x6011: return FirmwareChunk(Self, Body, 8);
                case 0x6021: return FirmwareChunk(Self, Body, 16);
                default: return null;
            }
        }

        /// <summary>
        /// GetStatus: 124 bytes; every modem of the file has joined its network (AuthMode 1).
        /// </summary>
        private byte[] Status(Modem Self)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((byte)0);
            w.Write((byte)(Self.Parent == null ? 1 : 2));
            w.Write((ushort)0);
            w.Write((byte)1);
            w.Write((byte)1);
            w.Write((ushort)0);
            w.Write((byte)0);
            w.Write((byte)1);
            w.Write(MacBytes(Self.Mac));
            w.Write(Field(Self.Version, 32));
            w.Write(new byte[64]);
            w.Write((ushort)0);
            w.Write(MacBytes(Network.Master.Mac));
            w.Write(0u);
            return ms.ToArray();
        }

        /// <summary>
        /// GetRouteInfo: the master pages through its terminals; a terminal answers one entry, its
        /// route to the master. Relays are listed master side first by the master and own side
        /// first by a terminal.
        /// </summary>
        private byte[] Route(Modem Self, byte[] Body)
        {
            int start = BitConverter.ToUInt16(Body, 2);
            List<byte[]> entries = new List<byte[]>();
            if (Self.Parent == null)
            {
                foreach (Modem t in Network.Modems.Where(m => m.Parent != null))
                {
                    entries.Add(Entry(t.Mac, t, t.Relays()));
                }
            }
            else
            {
                List<Modem> relays = Self.Relays();
                relays.Reverse();
                entries.Add(Entry(Network.Master.Mac, Self, relays));
            }
            List<byte[]> page = entries.Skip(start).Take(PageSize).ToList();
            byte[] head = { Body[0], 0, (byte)(Self.Parent == null ? 1 : 2), 0 };
            return Join(head, U16(entries.Count), U16(start), U16(page.Count), U16(0), Join(page.ToArray()));
        }

        private static byte[] Entry(string NodeMac, Modem Link, List<Modem> Relays)
        {
            byte[] fixedPart = Join(MacBytes(NodeMac), U16(Link.Cost), new byte[] { (byte)Link.Hop, 0, (byte)Link.Rx, (byte)Link.Tx });
            return Join(fixedPart, Join(Relays.Select(r => Join(MacBytes(r.Mac), new byte[] { (byte)r.Rx, 0 })).ToArray()));
        }

        /// <summary>
        /// The CF51 family, told apart by the first two body bytes. While a modem with a password
        /// is locked, its white-list writes are refused (Result 1): the program unlocks before
        /// writing and locks after.
        /// </summary>
        private byte[] ConApp(Modem Self, byte[] Body)
        {
            byte node = (byte)(Self.Parent == null ? 1 : 2);
            bool guarded = Self.Locked && Self.Password != Modem.NoPassword;
            byte[] head = { Body[0], Body[1], 0, node };
            switch ((Body[0] << 8) | Body[1])
            {
                case 0x1000:
                    byte[] param = { 1, Self.LimitFunc };
                    return node == 1 ? Join(head, param) : Join(head, param, new byte[] { 2 }, new byte[6], new byte[3]);
                case 0x1001:
                    int first = BitConverter.ToUInt16(Body, 6);
                    List<string> page = Self.WhiteList.Skip(first).Take(PageSize).ToList();
                    return Join(head, new byte[] { 3, 0 }, U16(Self.WhiteList.Count), U16(first), U16(page.Count), Join(page.Select(MacBytes).ToArray()));
                case 0x1100:
                    if (guarded)
                    {
                        head[2] = 1;
                        return head;
                    }
                    Self.LimitFunc = Body[5];
                    return head;
                case 0x1101:
                    int count = (BitConverter.ToUInt16(Body, 2) - 8) / 6;
                    int from = BitConverter.ToUInt16(Body, 6);
                    if (guarded || count < 0 || Body.Length < 8 + 6 * count)
                    {
                        head[2] = 1;
                        return head;
                    }
                    List<string> records = Enumerable.Range(0, count).Select(i => Hex(Body, 8 + 6 * i, 6)).ToList();
                    Self.WhiteList = Self.WhiteList.Take(from).Concat(records).ToList();
                    return Join(head, U16(from), U16(Self.WhiteList.Count));
                case 0xFF01:
                    Self.Locked = true;
                    return head;
                case 0xFF02:
                    // A 32-byte password field and a 0 byte; an empty field (0xFF filled) asks whether
                    // a password is set.
                    bool probe = Body.Length > 4 && Body[4] == 0xFF;
                    string given = probe ? Modem.NoPassword : Encoding.ASCII.GetString(Body.Skip(4).TakeWhile(b => b != 0).ToArray());
                    bool accepted = Body.Length == 4 + 32 + 1 && given == Self.Password;
                    Self.Locked &= !accepted;
                    head[2] = (byte)(accepted ? 0 : 1);
                    return head;
                default: return null;
            }
        }

        /// <summary>
        /// The text commands (DFF1): the reply is text; failures answer "ERROR" padded to 8
        /// bytes, the shape GetPowerCtrl and GetNot2To28 read as a bare result.
        /// </summary>
        private byte[] TextCommand(Modem Self, string Text)
        {
            string[] a = Text.TrimEnd('\0').Split(' ');
            string command = a.Length >= 2 ? a[0] + " " + a[1] : Text;
            string reply = null;
            switch (command)
            {
                case "uf_powerctrlindex get":
                    reply = Self.PowerIndex;
                    break;
                case "uf_powerctrlindex set":
                    if (a.Length == 3 && IsIndex(a[2]))
                    {
                        Self.PowerIndex = a[2];
                        reply = "OK";
                    }
                    break;
                case "uf_powerctrl get":
                    if (a.Length == 4 && IsIndex(a[2]) && AreaLength(a[3]) > 0)
                    {
                        reply = Self.Power.TryGetValue(a[2] + " " + a[3], out string value) ? value : new string('0', AreaLength(a[3]));
                    }
                    break;
                case "uf_powerctrl set":
                    if (a.Length == 5 && IsIndex(a[2]) && AreaLength(a[3]) > 0 && a[4].Length == AreaLength(a[3]) && a[4].All(Uri.IsHexDigit))
                    {
                        Self.Power[a[2] + " " + a[3]] = a[4];
                        reply = "OK";
                    }
                    break;
                case "uf_not2to28 get":
                    reply = a.Length == 3 && a[2] == "0" ? Self.Notch + "OK" : null;
                    break;
                case "uf_not2to28 set":
                    if (a.Length == 4 && a[2].Length == 128 && a[2].All(Uri.IsHexDigit) && a[3] == "0")
                    {
                        Self.Notch = a[2];
                        reply = "OK";
                    }
                    break;
                case "ux_lv0pwd set":
                    if (a.Length == 4 && a[2] == Self.Password && a[3].Length > 0)
                    {
                        Self.Password = a[3];
                        reply = "OK!";
                    }
                    break;
                case "ux_lv0pwd clear":
                    if (a.Length == 3 && a[2] == Self.Password)
                    {
                        Self.Password = Modem.NoPassword;
                        reply = "OK!";
                    }
                    break;
                case "ux_cmdlvl get":
                    reply = Self.Level.ToString();
                    break;
                case "uf_pam get":
                    reply = Self.Pam;
                    break;
            }
            return reply == null ? Error : Encoding.ASCII.GetBytes(reply);
        }

        /// <summary>
        /// SetFwUpCmd (data after 8 bytes) and SetFwUpExCmd (after 16): SecNum i16 | NextFlg i16 |
        /// Length i32 | [BlockArea i32 | Crc u32] | data. Chunk 0 starts a new image; any other
        /// chunk must follow the last one received. The reply is Result | ErrNo | FirmStatus, each an
        /// i32; FirmStatus is 1 once a chunk with NextFlg 0 has come in.
        /// </summary>
        private static byte[] FirmwareChunk(Modem Self, byte[] Body, int DataOffset)
        {
            int sequence = BitConverter.ToInt16(Body, 0);
            if (sequence != 0 && sequence != Self.LastChunk + 1)
            {
                return Join(BitConverter.GetBytes(1), BitConverter.GetBytes(1), BitConverter.GetBytes(0));
            }
            if (sequence == 0)
            {
                Self.Firmware.Clear();
            }
            Self.Firmware.AddRange(Body.Skip(DataOffset).Take(BitConverter.ToInt32(Body, 4)));
            Self.LastChunk = sequence;
            return Join(BitConverter.GetBytes(0), BitConverter.GetBytes(0), BitConverter.GetBytes(BitConverter.ToInt16(Body, 2) == 0 ? 1 : 0));
        }

        /// <summary>
        /// GetCinrmap2to28: 432 carriers of the link whose channel estimation toward this modem
        /// ran last, raw = 65535 / 10^(dB / 10); Result 1 before any estimation.
        /// </summary>
        private static byte[] CinrMap(Modem Self)
        {
            if (Self.EstimatedFrom == null)
            {
                return Failed();
            }
            Modem child = Self.Parent == Self.EstimatedFrom ? Self : Self.EstimatedFrom;
            double raw = Math.Round(65535 / Math.Pow(10, child.Cinr / 10.0));
            byte[] carrier = U16((int)Math.Max(1, Math.Min(65535, raw)));
            return Join(Ok(), Join(Enumerable.Repeat(carrier, 432).ToArray()));
        }

        /// <summary>
        /// PHY rate of the link from one modem to a neighbour: the rate the child modem sends or
        /// receives on it; -1 when they are not neighbours.
        /// </summary>
        private static int LinkRate(Modem From, Modem To)
        {
            if (To != null && To.Parent == From)
            {
                return To.Rx;
            }
            if (To != null && From.Parent == To)
            {
                return From.Tx;
            }
            return -1;
        }

        private static bool IsIndex(string Value)
        {
            return Value.Length == 1 && char.IsDigit(Value[0]);
        }

        /// <summary>
        /// Hex digits of a power-control area: 40 carriers in areas 0-9, 32 in area 10; 0 for no
        /// such area.
        /// </summary>
        private static int AreaLength(string Area)
        {
            return int.TryParse(Area, out int n) && 0 <= n && n <= 10 ? (n < 10 ? 80 : 64) : 0;
        }

        /// <summary>
        /// Checks the data and command headers of a request (as Command.CheckReciveData does for
        /// replies) and gives its vendor command ID and body.
        /// </summary>
        private static bool Unframe(byte[] Data, out ushort Vendor, out byte[] Body)
        {
            Vendor = 0;
            Body = null;
            if (Data.Length < 30 || BitConverter.ToUInt32(Data, 2) != FormatMain || BitConverter.ToUInt32(Data, 6) != FormatSub
                || Data[10] != 3 || BitConverter.ToUInt16(Data, 12) != Data.Length - 14 || BitConverter.ToUInt16(Data, 14) != CommandReq
                || BitConverter.ToUInt32(Data, 18) != Data.Length - 22 || BitConverter.ToUInt32(Data, 22) != VendorID)
            {
                return false;
            }
            Vendor = BitConverter.ToUInt16(Data, 26);
            Body = Data.Skip(30).ToArray();
            return true;
        }

        /// <summary>
        /// A reply frame: data header, command header (0xF002) and body.
        /// </summary>
        private static byte[] Frame(ushort Vendor, byte[] Body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((ushort)0);
            w.Write(FormatMain);
            w.Write(FormatSub);
            w.Write((byte)3);
            w.Write((byte)0);
            w.Write((ushort)(16 + Body.Length));
            w.Write(CommandRes);
            w.Write((ushort)0);
            w.Write((uint)(8 + Body.Length));
            w.Write(VendorID);
            w.Write(Vendor);
            w.Write((ushort)0);
            w.Write(Body);
            return ms.ToArray();
        }

        private static byte[] Ok()
        {
            return new byte[4];
        }

        private static byte[] Failed()
        {
            return new byte[] { 1, 0, 0, 0 };
        }

        private static byte[] U16(int Value)
        {
            return BitConverter.GetBytes((ushort)Value);
        }

        private static byte[] Field(string Text, int Size)
        {
            byte[] field = new byte[Size];
            byte[] text = Encoding.ASCII.GetBytes(Text ?? "");
            Array.Copy(text, field, Math.Min(Size, text.Length));
            return field;
        }

        private static byte[] MacBytes(string Mac)
        {
            return Enumerable.Range(0, 6).Select(i => System.Convert.ToByte(Mac.Substring(2 * i, 2), 16)).ToArray();
        }

        private static string Hex(byte[] Data, int Offset, int Count)
        {
            return string.Concat(Data.Skip(Offset).Take(Count).Select(b => b.ToString("X2")));
        }

        private static byte[] Join(params byte[][] Parts)
        {
            return Parts.SelectMany(p => p).ToArray();
        }
    }
}
