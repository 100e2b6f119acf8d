/*
 * Writes a list of PLC MAC addresses to a device in fragments on a background worker, so the
 * caller polls instead of blocking. Execute packs the target address and the list into the worker
 * argument. DoWork slices the list, builds each binary request, sends it through the base class's
 * Execute overloads and decodes the reply. RunWorkerCompleted records a cancel and releases the
 * worker. The last reply is copied into Response when the loop ends, so callers must wait until
 * IsBusy is false before reading it.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using RenroNor.common;

namespace RenroNor.command
{
    class SetConAppRecordParam : Command
    {
        /// <summary>
        /// The worker of the latest Execute call; null before the first call and again after its
        /// completion handler runs, which is what IsBusy and Cancel test.
        /// </summary>
        BackgroundWorker mBgwCommand;
        /// <summary>
        /// Sizes used to build requests: 238 addresses per fragment, an 8-byte header (byte, byte,
        /// ushort, byte, byte, ushort in REQUEST.Serialize) and 6 bytes per address.
        /// </summary>
        private enum DefineNum
        {
            MAX_SEND_NUM = 238,
            CMD_REQ_LEN = 8,
            MAC_ADDR_LEN = 6
        }

        /// <summary>
        /// Request and reply IDs of this command; the reply ID is the request ID plus one.
        /// </summary>
        public override ushort VendorCommandID_Req
        {
            get { return 0xCF51; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xCF52; }
        }
		/// <summary>
		/// Set from the worker thread at the end of DoWork, so it only holds the final reply after
		/// the worker has finished.
		/// </summary>
		public RESPONSE Response { get; set; }

		public SetConAppRecordParam(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        /// <summary>
        /// Starts the send in the background and returns at once; poll IsBusy and read Response
        /// once it is false. Calling this again while busy replaces mBgwCommand with a new worker,
        /// which IsBusy then follows.
        /// </summary>
        public void Execute(string PlcMacAddress, List<string> PlcMacAddrList)
        {
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_DoWork);
            mBgwCommand.RunWorkerCompleted +=
                new RunWorkerCompletedEventHandler(BgwCommand_RunWorkerCompleted);
            // Both values travel as one object array, unpacked by index in DoWork.
            mBgwCommand.RunWorkerAsync(new object[] { PlcMacAddress, PlcMacAddrList });
        }
        public bool IsBusy()
        {
            bool IsBusy = false;
            if (mBgwCommand != null)
            {
                IsBusy = mBgwCommand.IsBusy;
            }
            return IsBusy;
        }
        /// <summary>
        /// Only requests a stop; DoWork checks it before each fragment, so a fragment already being
        /// sent still runs to its reply.
        /// </summary>
        public void Cancel()
        {
            if (mBgwCommand != null)
            {
                if (mBgwCommand.IsBusy)
                {
                    mBgwCommand.CancelAsync();
                }
            }
        }
        /// <summary>
        /// Sends the addresses in fragments of at most 238, each starting at the reply's
        /// TotalEntryNum of the one before, until the last fragment or a failure.
        /// </summary>
        private void BgwCommand_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            int Length = 0;
            int SendNum = 0;
            int AllEntryNum = 0;
            int FlagmentFlg = 1;

            object[] Args = (object[])e.Argument;
            string PlcMacAddress = (string)Args[0];
            List<string> PlcMacAddrList = (List<string>)Args[1];
            bool ret = false;

            LastCommand = "SET_CONAPP_RECORDPARAM";
            AllEntryNum = PlcMacAddrList.Count();

            int StartEntry = 0;
            FlagmentFlg = 1;
            // Local reply that hides the property; if cancellation is seen before the first send,
            // this empty value is what gets published.
            RESPONSE Response = new RESPONSE();
            do
            {
                // On a pending cancel, e.Cancel ends the loop and ret keeps the result of the last
                // send, or false if nothing was sent yet.
                if (((BackgroundWorker)sender).CancellationPending)
                {
                    e.Cancel = true;
                }
                else
                {
                    // The last fragment, shorter than 238, drops the fragment flag to 0. A full
                    // batch of 238 keeps the flag at 1 and the next fragment starts where the
                    // device's TotalEntryNum says; a list that ends on a full batch closes with a
                    // header-only request with flag 0, as does an empty list.
                    if (AllEntryNum - StartEntry < (int)DefineNum.MAX_SEND_NUM)
                    {
                        FlagmentFlg = 0;
                        SendNum = AllEntryNum - StartEntry;
                    }
                    else
                    {
                        SendNum = (int)DefineNum.MAX_SEND_NUM;
                    }

                    List<string> TempPlcMacAddrList = new List<string>();
                    // Copies the addresses at indexes StartEntry through StartEntry + SendNum - 1
                    // into this fragment.
                    for (int i = StartEntry; i < (StartEntry + SendNum); i++)
                    {
                        TempPlcMacAddrList.Add(PlcMacAddrList[i]);
                    }

                    // Example: 238 addresses give 238 * 6 + 8 = 1436, and 24 give 152; the 2-byte
                    // pad that Serialize adds after an odd count is not counted.
                    Length = (SendNum * (int)DefineNum.MAC_ADDR_LEN) + (int)DefineNum.CMD_REQ_LEN;

                    ret = Execute(PlcMacAddress, Length, FlagmentFlg, StartEntry, TempPlcMacAddrList, out Response);
                    if (ret)
                    {
                        // The next fragment starts at the count the device reports, not at
                        // StartEntry + SendNum. Example with 500 addresses and replies of 238,
                        // then 476: fragments cover 0-237 and 238-475 with flag 1, then 24
                        // addresses from 476 with flag 0.
                        StartEntry = Response.TotalEntryNum;
                    }
                }
            }
            while (ret && FlagmentFlg == 1 && !e.Cancel);
            this.Response = Response;
            // e.Result is not read by BgwCommand_RunWorkerCompleted.
            e.Result = ret;
        }
        /// <summary>
        /// Disposes the finished worker and, unless a later Execute has replaced it, clears the
        /// field so IsBusy reports false and a later Execute builds a fresh worker.
        /// </summary>
        private void BgwCommand_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // e.Cancelled reflects the e.Cancel set in DoWork; it is only used to record the
            // cancel as the error code.
            if (e.Cancelled == true)
            {
                CommandErrorCode = CommandError.Cancel;
            }
            ((BackgroundWorker)sender).Dispose();
            if (mBgwCommand == sender)
            {
                mBgwCommand = null;
            }
        }

        /// <summary>
        /// Sends one fragment. An empty target address uses the base overload without an address,
        /// and a non-zero device Result is turned into ResponseError. Any exception, including a
        /// short reply, yields false and an empty Response; after a valid exchange it is a
        /// ResponseError too.
        /// </summary>
        private bool Execute(string PlcMacAddress, int Length, int FlagmentFlg, int StartEntry, List<string> PlcMacAddr, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();
            try
            {
                REQUEST Request = new REQUEST();
                Request.Length = (ushort)Length;
                Request.FlagmentFlg = (byte)FlagmentFlg;
                Request.StartEntry = (ushort)StartEntry;
                Request.PlcMacAddrList = PlcMacAddr;

                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    ret = Execute(SendCommandBody, out ReciveCommandBody);
                }
                else
                {
                    ret = Execute(PlcMacAddress, SendCommandBody, out ReciveCommandBody);
                }

                if (ret)
                {
                    Response = BinaryToResponse(ReciveCommandBody);
                    if (Response.Result != 0)
                    {
                        ret = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
                Response = new RESPONSE();
            }

            return ret;
        }
        /// <summary>
        /// ToArray returns just the bytes written, not the stream's spare capacity.
        /// </summary>
        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] Msg = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Request.Serialize(ms);
                Msg = ms.ToArray();
            }
            return Msg;
        }
        /// <summary>
        /// Copies the body into a new stream and rewinds it, so Deserialize reads from the first
        /// byte.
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
        /// Request body: the 8-byte header in declared order, little-endian as BinaryWriter writes
        /// it, then the address bytes.
        /// </summary>
        private class REQUEST
        {
			public Byte CommandType { get; set; }
			public Byte CommandParam { get; set; }
			public ushort Length { get; set; }
			public Byte ParamId { get; set; }
			public Byte FlagmentFlg { get; set; }
			public ushort StartEntry { get; set; }
			public List<string> PlcMacAddrList { get; set; }
			public ushort Reserved { get; set; }

            public REQUEST()
            {
                // Fixed header values; only Length, FlagmentFlg, StartEntry and the list are set
                // per fragment.
                CommandType = 0x11;
                CommandParam = 1;
                Length = 0;
                ParamId = 3;
                FlagmentFlg = 1;
                StartEntry = 0;
                PlcMacAddrList = new List<string>();
                Reserved = 0;
            }
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(this.CommandType);
                writer.Write(this.CommandParam);
                writer.Write(this.Length);
                writer.Write(this.ParamId);
                writer.Write(this.FlagmentFlg);
                writer.Write(this.StartEntry);

                // Each address goes through common.Convert.MacAddrToBytes and is written as raw
                // bytes with no length prefix.
                foreach (string MacAddr in PlcMacAddrList)
                {
                    writer.Write(common.Convert.MacAddrToBytes(MacAddr));
                }

                // After an odd count, the two-byte Reserved is appended; with 6 bytes per address
                // this rounds the body up to a multiple of 4, e.g. 8 + 6 = 14 becomes 16.
                if (PlcMacAddrList.Count % 2 != 0)
                {
                    writer.Write(this.Reserved);
                }
            }
        }
        /// <summary>
        /// Reply layout: four single bytes, then two little-endian shorts that are present only
        /// when Result is 0.
        /// </summary>
        public class RESPONSE
        {
            public Byte CommandType { get; set; }
            public Byte CommandParam { get; set; }
            public Byte Result { get; set; }
            public Byte NodeType { get; set; }
            public short StartEntry { get; set; }
            public short TotalEntryNum { get; set; }

            public RESPONSE()
            {
                CommandType = 0;
                CommandParam = 0;
                Result = 0;
                NodeType = 0;
                StartEntry = 0;
                TotalEntryNum = 0;
            }
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                CommandType = reader.ReadByte();
                CommandParam = reader.ReadByte();
                Result = reader.ReadByte();
                NodeType = reader.ReadByte();
                // A failed reply carries no entry fields, so StartEntry and TotalEntryNum stay 0.
                if (Result == 0)
                {
                    StartEntry = reader.ReadInt16();
                    TotalEntryNum = reader.ReadInt16();
                }
            }
        }
    }
}
