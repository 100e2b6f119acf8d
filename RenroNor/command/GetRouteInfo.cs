/*
 * Retrieves a PLC's route table page by page on a BackgroundWorker. Each page uses a four-byte
 * binary request and a binary reply made of a header followed by route entries and their
 * intermediate hop nodes. Execute starts the worker and returns at once; BgwCommand_DoWork clears
 * ResponseList, then requests pages from entry 0 until the table is exhausted, a page fails, a
 * reply has NodeType 2 or cancellation is requested. The private Execute checks each page and
 * RESPONSE.Deserialize decodes it, passing the same stream down to ENTRY and HOP_NODE in wire
 * order. RunWorkerCompleted records cancellation and releases the worker, so callers poll IsBusy
 * before reading ResponseList and CommandErrorCode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;

using RenroNor.common;

namespace RenroNor.command
{
    class GetRouteInfo : Command
    {
        /// <summary>
        /// Created anew by each Execute and set back to null when the run completes, which is why
        /// IsBusy and Cancel test for null.
        /// </summary>
        private BackgroundWorker mBgwCommand = null;

        public override ushort VendorCommandID_Req { get { return 0xCF11; } }
        public override ushort VendorCommandID_Res { get { return 0xCF12; } }

        /// <summary>
        /// Holds one RESPONSE per page received, in request order. It is cleared at the start of
        /// each run and keeps the pages that arrived before a failure or cancellation.
        /// </summary>
        public List<RESPONSE> ResponseList { get; }

        public GetRouteInfo(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            ResponseList = new List<RESPONSE>();
        }

        /// <summary>
        /// ダミーのPLCが部屋主側のとき用
        /// </summary>
        public GetRouteInfo()
            : base("", 0, 0)
        {
            ResponseList = new List<RESPONSE>();
            // Builds one page whose TotalEntryNum and EntryNum both equal 9, the number of entries
            // added below, so paging logic sees a complete table. Each entry's hopNode list holds
            // hop - 1 nodes, the same count Deserialize reads.
            RESPONSE response = new RESPONSE();
            response.CommandType = 0;
            response.Result = 0;
            response.NodeType = 1;
            response.Reserved1 = 0;
            response.TotalEntryNum = 9;
            response.StartEntry = 0;
            response.EntryNum = 9;
            response.Reserved2 = 0;
            RESPONSE.ENTRY entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000002";
            entry.RouteCost = 20;
            entry.hop = 1;
            entry.Reserved = 0;
            entry.LinkCostReceive = 21;
            entry.LinkCostSend = 22;
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000003";
            entry.RouteCost = 30;
            entry.hop = 1;
            entry.Reserved = 0;
            entry.LinkCostReceive = 31;
            entry.LinkCostSend = 32;
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000004";
            entry.RouteCost = 40;
            entry.hop = 1;
            entry.Reserved = 0;
            entry.LinkCostReceive = 41;
            entry.LinkCostSend = 42;
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000005";
            entry.RouteCost = 50;
            entry.hop = 2;
            entry.Reserved = 0;
            entry.LinkCostReceive = 51;
            entry.LinkCostSend = 52;
            RESPONSE.ENTRY.HOP_NODE hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000002";
            hopNode.LinkCostReceive = 53;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000006";
            entry.RouteCost = 60;
            entry.hop = 2;
            entry.Reserved = 0;
            entry.LinkCostReceive = 61;
            entry.LinkCostSend = 62;
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000002";
            hopNode.LinkCostReceive = 63;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000007";
            entry.RouteCost = 70;
            entry.hop = 2;
            entry.Reserved = 0;
            entry.LinkCostReceive = 71;
            entry.LinkCostSend = 72;
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000002";
            hopNode.LinkCostReceive = 73;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000008";
            entry.RouteCost = 80;
            entry.hop = 3;
            entry.Reserved = 0;
            entry.LinkCostReceive = 81;
            entry.LinkCostSend = 82;
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000002";
            hopNode.LinkCostReceive = 83;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000005";
            hopNode.LinkCostReceive = 84;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            response.Entry.Add(entry);
            entry = new RESPONSE.ENTRY();
            entry.NodeID = "00C08F000009";
            entry.RouteCost = 90;
            entry.hop = 3;
            entry.Reserved = 0;
            entry.LinkCostReceive = 91;
            entry.LinkCostSend = 92;
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000002";
            hopNode.LinkCostReceive = 93;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            hopNode = new RESPONSE.ENTRY.HOP_NODE();
            hopNode.hopNodeID = "00C08F000005";
            hopNode.LinkCostReceive = 94;
            hopNode.Reserved = 0;
            entry.hopNode.Add(hopNode);
            response.Entry.Add(entry);

            ResponseList.Add(response);
        }

        /// <summary>
        /// Returns immediately with no result. The run's outcome is visible only through
        /// ResponseList and CommandErrorCode once IsBusy turns false.
        /// </summary>
        public void Execute(string PlcMacAddress)
        {
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_RunWorkerCompleted);
            mBgwCommand.RunWorkerAsync(PlcMacAddress);
        }

        /// <summary>
        /// False both before the first run and after a run completes, since the worker field is
        /// null then.
        /// </summary>
        public bool IsBusy()
        {
            bool ret = false;
            if (mBgwCommand != null)
            {
                ret = mBgwCommand.IsBusy;
            }
            return ret;
        }
        /// <summary>
        /// Only raises the cancellation flag. DoWork checks it before each page request, so a
        /// request already in flight finishes first.
        /// </summary>
        public void Cancel()
        {
            if (mBgwCommand != null && mBgwCommand.IsBusy)
            {
                mBgwCommand.CancelAsync();
            }
        }

        private void BgwCommand_DoWork(object sender, DoWorkEventArgs e)
        {
            string PlcMacAddress = (string)e.Argument;
            bool ret = false;

            // Because the list is cleared here, on the worker thread, ResponseList is only
            // meaningful after the run has completed.
            ResponseList.Clear();
            int startEntry = 0;
            byte commandType = (byte)cmdType.GET_ROUTE_INFO;
            LastCommand = cmdType.GET_ROUTE_INFO.ToString();
            RESPONSE response;
            while(true)
            {
                // Checked before each request, so a cancelled run stops between pages and
                // RunWorkerCompleted sees e.Cancelled.
                if (mBgwCommand.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                response = new RESPONSE();
                ret = Execute(PlcMacAddress, commandType, startEntry, out response);
                // A failed page is not added, and paging stops with the pages already collected.
                if (ret == false)
                {
                    break;
                }
                ResponseList.Add(response);
                // A page with NodeType 2 ends paging at once, whatever TotalEntryNum says.
                if (response.NodeType == 2)
                {
                    break;
                }
                // Example: TotalEntryNum 25 with pages of 10, 10 and 5 entries gives startEntry
                // 10, 20, then 25, where the check below stops. Every page after the first is sent
                // as GET_NEXT_ROUTE_INFO.
                startEntry += response.EntryNum;
                commandType = (byte)cmdType.GET_NEXT_ROUTE_INFO;
                LastCommand = cmdType.GET_NEXT_ROUTE_INFO.ToString();
                if (response.TotalEntryNum <= startEntry)
                {
                    break;
                }
            }
            
            // Holds the outcome of the last page request made, or false if cancellation came
            // before any request.
            e.Result = ret;
        }

        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancellation is the only completion case that changes CommandErrorCode here; page
            // failures set it inside Execute.
            if (e.Cancelled)
            {
                CommandErrorCode = CommandError.Cancel;
            }

            // Disposing and clearing the field makes IsBusy return false and lets the next Execute
            // create a fresh worker.
            mBgwCommand.Dispose();
            mBgwCommand = null;
        }

        private bool Execute(string PlcMacAddress, byte CommandType, int StartEntry, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                Request.CommandType = CommandType;
                // The cast keeps the low 16 bits, matching the two-byte field on the wire.
                Request.StartEntry = (ushort)StartEntry;
                byte[] SendBinary = RequestToBinary(Request);
                byte[] ReciveBinary;
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    ret = Execute(SendBinary, out ReciveBinary);
                }
                else
                {
                    ret = Execute(PlcMacAddress, SendBinary, out ReciveBinary);
                }
                if (ret == true)
                {
                    Response = BinaryToResponse(ReciveBinary);
                    // Both checks run and each sets ResponseError: one for a nonzero Result, the
                    // other for a page whose StartEntry does not echo the one requested, so a
                    // reply for the wrong page is rejected.
                    if (Response.Result != 0)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                    if (Response.StartEntry != StartEntry)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // Unlike the text commands, any exception here is reported as ResponseError,
                // whether it came from building, sending or decoding.
                ret = false;
                CommandErrorCode = CommandError.ResponseError;
                Response = new RESPONSE();
            }

            return ret;
        }

        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] Binary = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Request.Serialize(ms);
                Binary = ms.ToArray();
            }
            return Binary;
        }
        /// <summary>
        /// The copy is rewound so Deserialize starts at the header.
        /// </summary>
        private RESPONSE BinaryToResponse(byte[] ReciveCommandBody)
        {
            RESPONSE Response = new RESPONSE();

            using (MemoryStream ms = new MemoryStream())
            {
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                ms.Seek(0, SeekOrigin.Begin);
                Response.Deserialize(ms);
            }

            return Response;
        }

        /// <summary>
        /// Selects a first-page request versus a follow-on request. The enum names also serve as
        /// the LastCommand text, such as "GET_ROUTE_INFO".
        /// </summary>
        private enum cmdType : byte
        {
            GET_ROUTE_INFO = 0,
            GET_NEXT_ROUTE_INFO = 1,
        }

        sealed class REQUEST
        {
            public byte CommandType { get; set; }
            public byte Reserved { get; set; }
            public ushort StartEntry { get; set; }

            public REQUEST()
            {
                CommandType = 0;
                Reserved = 0;
                StartEntry = 0;
            }

            /// <summary>
            /// Writes four bytes, with StartEntry in little-endian order as BinaryWriter always
            /// writes it: CommandType 1 and StartEntry 10 give 01 00 0A 00.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(CommandType);
                writer.Write(Reserved);
                writer.Write(StartEntry);
            }
        }

        public class RESPONSE
        {
            public byte CommandType { get; set; }
            public byte Result { get; set; }
            public byte NodeType { get; set; }
            public byte Reserved1 { get; set; }
            /// <summary>
            /// TotalEntryNum, StartEntry and EntryNum drive paging in BgwCommand_DoWork: StartEntry
            /// must echo the request, and EntryNum advances the next start.
            /// </summary>
            public ushort TotalEntryNum { get; set; }
            public ushort StartEntry { get; set; }
            public ushort EntryNum { get; set; }
            public ushort Reserved2 { get; set; }
            /// <summary>
            /// Deserialize fills this with exactly EntryNum entries.
            /// </summary>
            public List<ENTRY> Entry { get; set; }

            public RESPONSE()
            {
                CommandType = 0;
                Result = 0;
                NodeType = 0;
                Reserved1 = 0;
                TotalEntryNum = 0;
                StartEntry = 0;
                EntryNum = 0;
                Reserved2 = 0;
                Entry = new List<ENTRY>();
            }

            /// <summary>
            /// Reads a 12-byte header, then EntryNum entries, each of which reads its own hop nodes
            /// from the same stream. A body too short for these counts ends in an exception from
            /// the reader, which Execute reports as ResponseError.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                // Each level wraps the stream in its own BinaryReader, but the read position lives
                // on the stream. Nested Deserialize calls therefore continue where the parent
                // stopped and must run in wire order.
                BinaryReader reader = new BinaryReader(ms);
                CommandType = reader.ReadByte();
                Result = reader.ReadByte();
                NodeType = reader.ReadByte();
                Reserved1 = reader.ReadByte();
                TotalEntryNum = reader.ReadUInt16();
                StartEntry = reader.ReadUInt16();
                EntryNum = reader.ReadUInt16();
                Reserved2 = reader.ReadUInt16();
                Entry = new List<ENTRY>();
                for (int i = 0; i < EntryNum; i++)
                {
                    ENTRY entry = new ENTRY();
                    entry.Deserialize(ms);
                    Entry.Add(entry);
                }
            }

            public class ENTRY
            {
                public string NodeID { get; set; }
                public ushort RouteCost { get; set; }
                public byte hop { get; set; }
                public byte Reserved { get; set; }
                public byte LinkCostReceive { get; set; }
                public byte LinkCostSend { get; set; }
                public List<HOP_NODE> hopNode { get; set; }

                public ENTRY()
                {
                    NodeID = "";
                    RouteCost = 0;
                    hop = 0;
                    Reserved = 0;
                    LinkCostReceive = 0;
                    LinkCostSend = 0;
                    hopNode = new List<HOP_NODE>();
                }
                /// <summary>
                /// An entry is 12 fixed bytes followed by hop - 1 hop nodes of 8 bytes each, so an
                /// entry with hop 3 takes 12 + 16 = 28 bytes.
                /// </summary>
                public void Deserialize(MemoryStream ms)
                {
                    BinaryReader reader = new BinaryReader(ms);
                    byte[] macAddress = reader.ReadBytes(6);
                    NodeID = RenroNor.common.Convert.MacAddrToString(macAddress);
                    RouteCost = reader.ReadUInt16();
                    hop = reader.ReadByte();
                    Reserved = reader.ReadByte();
                    LinkCostReceive = reader.ReadByte();
                    LinkCostSend = reader.ReadByte();
                    hopNode = new List<HOP_NODE>();
                    // hop - 1 is computed as an int, so hop 0 gives -1 and hop 1 gives 0, and
                    // neither reads any hop nodes.
                    for (int i = 0; i < (hop - 1); i++)
                    {
                        HOP_NODE node = new HOP_NODE();
                        node.Deserialize(ms);
                        hopNode.Add(node);
                    }
                }

                public class HOP_NODE
                {
                    public string hopNodeID { get; set; }
                    public byte LinkCostReceive { get; set; }
                    public byte Reserved { get; set; }

                    public HOP_NODE()
                    {
                        hopNodeID = "";
                        LinkCostReceive = 0;
                        Reserved = 0;
                    }
                    /// <summary>
                    /// Reads 8 bytes: a 6-byte node address, its receive link cost and a reserved
                    /// byte.
                    /// </summary>
                    public void Deserialize(MemoryStream ms)
                    {
                        BinaryReader reader = new BinaryReader(ms);
                        byte[] macAddress = reader.ReadBytes(6);
                        hopNodeID = RenroNor.common.Convert.MacAddrToString(macAddress);
                        LinkCostReceive = reader.ReadByte();
                        Reserved = reader.ReadByte();
                    }
                }
            }
        }
    }
}
