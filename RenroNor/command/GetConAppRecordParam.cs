/*
 * Reads a paged list of six-byte MAC addresses on a BackgroundWorker thread. Execute starts the
 * worker and returns at once; BgwCommand_DoWork sends one request per page carrying StartEntry,
 * then advances StartEntry by the reply's EntryNum until it reaches the reply's TotalEntryNum.
 * Each reply is kept as its own RESPONSE in ResponseList, so callers collect addresses by walking
 * every page's PlcMacAddr list. A page fails when its result byte is non-zero or its echoed
 * StartEntry differs from the one sent, and the run then stops, keeping the pages read so far.
 */
using System;
using System.IO;
using RenroNor.common;
using System.ComponentModel;
using System.Collections.Generic;

namespace RenroNor.command
{
    class GetConAppRecordParam : Command
    {
        public class RESPONSE
        {
            public Byte     CommandType     { get; set; }
            public Byte     CommandParam    { get; set; }
            public Byte     Result          { get; set; }
            public Byte     NodeType        { get; set; }
            public Byte     ParamId1        { get; set; }
            public Byte     Reserved        { get; set; }
            public Int16    TotalEntryNum   { get; set; }
            public Int16    StartEntry      { get; set; }
            public Int16    EntryNum        { get; set; }
            public List<PLC_MAC_ADDR> PlcMacAddr { get; set; }

            public RESPONSE()
            {
                this.CommandType        = 0;
                this.CommandParam       = 0;
                this.Result             = 0;
                this.NodeType           = 0;
                this.ParamId1           = 0;
                this.TotalEntryNum      = 0;
                this.StartEntry         = 0;
                this.EntryNum           = 0;
                this.PlcMacAddr         = new List<PLC_MAC_ADDR>();
            }

            /// <summary>
            /// Reads a 12-byte header, made of six single bytes and then three little-endian Int16
            /// counts, followed by EntryNum six-byte addresses. With EntryNum 3 the body is 12 + 3
            /// × 6 = 30 bytes; with EntryNum 0 or negative no addresses are read. Each PLC_MAC_ADDR
            /// wraps the same stream in a new reader and continues from the current position, so
            /// the entries are read in order after the header.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader     = new BinaryReader(ms);
                this.CommandType        = Reader.ReadByte();
                this.CommandParam       = Reader.ReadByte();
                this.Result             = Reader.ReadByte();
                this.NodeType           = Reader.ReadByte();
                this.ParamId1           = Reader.ReadByte();
                this.Reserved           = Reader.ReadByte();
                this.TotalEntryNum      = Reader.ReadInt16();
                this.StartEntry         = Reader.ReadInt16();
                this.EntryNum           = Reader.ReadInt16();
                this.PlcMacAddr         = new List<PLC_MAC_ADDR>();
                for (int i = 0; i < this.EntryNum; i++)
                {
                    PLC_MAC_ADDR Data = new PLC_MAC_ADDR();
                    Data.Deserialize(ms);
                    this.PlcMacAddr.Add(Data);
                }
            }
            public class PLC_MAC_ADDR
            {
                public string PlcMacAddr		{ get; set; }

                public PLC_MAC_ADDR()
                {
                    this.PlcMacAddr     = "";
                }

                public void Deserialize(MemoryStream ms)
                {
                    BinaryReader Reader = new BinaryReader(ms);
                    byte[] PlcMacAddr   = Reader.ReadBytes(6); //Mac Address
                    this.PlcMacAddr     = common.Convert.MacAddrToString(PlcMacAddr);
                }
            }
        }
        private class REQUEST
        {
            public byte     CommandType     { get; set; }
            public byte     CommandParam    { get; set; }
            public UInt16   Length          { get; set; }
            public byte     ParamId         { get; set; }
            public byte     Reserved        { get; set; }
            public UInt16   StartEntry      { get; set; }

            public REQUEST()
            {
                this.CommandType                = 0x10;
                this.CommandParam               = 0x01;
                this.Length                     = 0x08;
                this.ParamId                    = 0x03;
                this.Reserved                   = 0x00;
                this.StartEntry                 = 0x00;
            }

            /// <summary>
            /// Writes eight bytes in order: CommandType 0x10, CommandParam 0x01, Length 0x0008 as
            /// two little-endian bytes, ParamId 0x03, Reserved, then StartEntry as two
            /// little-endian bytes. The serialized size equals the Length value, and only
            /// StartEntry changes between pages.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(this.CommandType);
                Writer.Write(this.CommandParam);
                Writer.Write(this.Length);
                Writer.Write(this.ParamId);
                Writer.Write(this.Reserved);
                Writer.Write(this.StartEntry);
            }
        }

        /// <summary>
        /// Shares its request and reply IDs with GetConAppParam; the two differ in the body, where
        /// this request's CommandParam is 0x01 instead of 0x00.
        /// </summary>
        public override UInt16 VendorCommandID_Req { get { return 0xCF51; } }
        public override UInt16 VendorCommandID_Res { get { return 0xCF52; } }
        private BackgroundWorker mBgwCommand;
        /// <summary>
        /// Replaced as a whole at the end of each background run, including a cancelled or failed
        /// one, which leaves the pages read before the stop; it is not cleared when a new run
        /// starts.
        /// </summary>
        public List<RESPONSE> ResponseList { get; set; }

        public GetConAppRecordParam(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            ResponseList = new List<RESPONSE>();
        }

        /// <summary>
        /// Returns at once. Poll IsBusy, then read ResponseList. Calling this again while a run is
        /// busy replaces mBgwCommand, which IsBusy then follows.
        /// </summary>
        public void Execute(string PlcMacAddress)
        {
            this.mBgwCommand = new BackgroundWorker();
            this.mBgwCommand.WorkerSupportsCancellation = true;
            this.mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_DoWork);
            this.mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_RunWorkerCompleted);
            this.mBgwCommand.RunWorkerAsync(PlcMacAddress);
        }

        /// <summary>
        /// False when no worker has been started, or when the last one has completed and been
        /// cleared; otherwise this is the worker's own IsBusy.
        /// </summary>
        public bool IsBusy()
        {
            bool Result = false;
            if (this.mBgwCommand != null)
            {
                Result = this.mBgwCommand.IsBusy;
            }
            return Result;
        }
        /// <summary>
        /// Only asks the worker to stop. DoWork checks for cancellation before each page, so a page
        /// already in flight is sent, received and added before the loop ends.
        /// </summary>
        public void Cancel()
        {
            if (null != this.mBgwCommand)
            {
                if (this.mBgwCommand.IsBusy == true)
                {
                    this.mBgwCommand.CancelAsync();
                }
            }
        }

        private void BgwCommand_DoWork(object sender, DoWorkEventArgs e)
        {
            string PlcMacAddress    = (string)e.Argument;

            bool Result         = false;
            this.LastCommand    = "GET_CONAPP_RECORDPARAM";

            // Each run fills its own list and publishes it when done, so two runs do not fill
            // one list at once.
            List<RESPONSE> ResponseList = new List<RESPONSE>();

            // Paging example: with TotalEntryNum 25 and replies of 10, 10 and 5 entries,
            // StartEntry goes 0, 10, 20, 25, and the loop stops because 25 is not greater than 25.
            // A first reply with TotalEntryNum 0 ends the loop after one page.
            int StartEntry      = 0;
            RESPONSE Response   = new RESPONSE();
            do
            {
                if (((BackgroundWorker)sender).CancellationPending      )
                {
                    e.Cancel = true;
                    break;
                }

                Result = Execute(PlcMacAddress, StartEntry, out Response);

                // On a failed page the loop ends before the while test, so the default Response
                // from the failed call never drives StartEntry, and e.Result becomes false.
                if (Result == false               )
                {
                    break;
                }

                ResponseList.Add(Response);

                StartEntry += Response.EntryNum;
            }
            while (Response.TotalEntryNum > StartEntry);

            this.ResponseList = ResponseList;
            e.Result = Result;
        }
        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Cancellation is reported through CommandErrorCode. The worker is then disposed and,
            // unless a later Execute has replaced it, cleared, so IsBusy reports false.
            if(e.Cancelled == true)
            {
                this.CommandErrorCode = CommandError.Cancel;
            }
            ((BackgroundWorker)sender).Dispose();
            if (this.mBgwCommand == sender)
            {
                this.mBgwCommand = null;
            }
        }

        private bool Execute(string PlcMacAddress,int StartEntry, out RESPONSE Response)
        {
            bool Result = false;
            Response    = new RESPONSE();

            try
            {
                //ヘッダーの作成
                REQUEST Request = new REQUEST();
                // The int is narrowed to UInt16 for the request, while the reply echoes it as an
                // Int16 that is compared against the int, so a StartEntry above 32767 can never
                // match and the page fails.
                Request.StartEntry       = (UInt16)StartEntry;
                byte[] SendCommandBody = RequestToBinary(Request);

                //送受(共通定義書)
                byte[] ReciveCommandBody = null;
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    Result = base.Execute(SendCommandBody,                      out ReciveCommandBody);
                }
                else
                {
                    Result = base.Execute(PlcMacAddress, SendCommandBody,       out ReciveCommandBody);
                }
                if (Result == true)
                {
                    //返信解析
                    Response = BinaryToResponse(ReciveCommandBody);

                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }

                    // The echoed StartEntry must equal the one sent, so a reply for another page
                    // is rejected even when its result byte is zero; the parsed Response is still
                    // passed out, but DoWork does not add it.
                    if(Response.StartEntry != StartEntry)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // A false Result means the exception came before or during sending, giving
                // RequestError; a true one means parsing the delivered reply threw, for instance
                // on a body shorter than the 12-byte header, giving ResponseError.
                this.CommandErrorCode = Result ? CommandError.ResponseError : CommandError.RequestError;
                Result      = false;
                Response    = new RESPONSE();
            }

            return Result;
        }

        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] Result = null;

            //バイナリ化
            using (MemoryStream ms = new MemoryStream())
            {
                Request.Serialize(ms);
                Result = ms.ToArray();
            }

            return Result;
        }

        private RESPONSE BinaryToResponse(byte[] ReciveCommandBody)
        {
            RESPONSE Result = new RESPONSE();

            using (MemoryStream ms = new MemoryStream())
            {
                //TCP返信データを、逆シリアル化し
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }
    }
}
