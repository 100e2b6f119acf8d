/*
 * Selects a power-control index by sending a short text command through the base Command transport
 * and reading the device's text reply. Execute sets LastCommand, runs the private overload and
 * stores its Response on every call. The overload serializes REQUEST, sends it with or without a
 * target address, and parses the reply. A failed transport call, an "ERROR" reply or an exception
 * returns false, and the last two also set CommandErrorCode.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// Sends "uf_powerctrlindex set &lt;index&gt;" to select a power-control index. Replies are
    /// text, and "ERROR" marks a failure.
    /// </summary>
    class SetPowerCtrlIndex : Command
    {
        /// <summary>
        /// These are the same IDs that SetPowerCtrl, SetNot2To28 and SystemCmd use; the command
        /// text in the body is what tells them apart.
        /// </summary>
        public override ushort VendorCommandID_Req
        {
            get { return 0xdff1; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xdff2; }
        }
        /// <summary>
        /// Holds the reply of the latest Execute call, or an empty RESPONSE if that call failed.
        /// </summary>
        public RESPONSE Response { get; set; }

        public SetPowerCtrlIndex(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        public bool Execute(string PlcMacAddress, string IndexNum)
        {
            LastCommand = "uf_powerctrlindex set";
            RESPONSE Response = new RESPONSE();
            bool ret = Execute(PlcMacAddress, IndexNum, out Response);
            this.Response = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string IndexNum, out RESPONSE Response)
        {
            bool ret = false;
            // Initialized up front so the out parameter is set even when the transport returns
            // false and nothing is parsed.
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                Request.IndexNum = IndexNum;

                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
                // Null or empty means no target address, so the base overload without an address
                // is used.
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
                    // The reply must equal "ERROR" exactly after trimming; partial matches count
                    // as success.
                    if ("ERROR" == Response.Result)
                    {
                        ret = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // A true ret means the exchange itself succeeded and the exception came from
                // parsing, so it is reported as ResponseError; otherwise the request side failed
                // and it is reported as RequestError.
                this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
                Response = new RESPONSE();
            }

            return ret;
        }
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
        /// Seek back to the start after writing; without it Deserialize would read from the end of
        /// the stream and get an empty result.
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
        private class REQUEST
        {
			public string CmdName { get; set; }
			public string IndexNum { get; set; }

            public REQUEST()
            {
                CmdName = "uf_powerctrlindex set";
                IndexNum = "";
            }
            /// <summary>
            /// The space-separated command is written as raw characters with no length prefix; an
            /// empty IndexNum leaves a trailing space.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Example: IndexNum "2" produces the text "uf_powerctrlindex set 2".
                string Message = CmdName + " " + IndexNum;
                writer.Write(Message.ToCharArray());
            }
        }
        public class RESPONSE
        {
            public string Result { get; set; }

            public RESPONSE()
            {
                Result = "";
            }
            /// <summary>
            /// Reads every byte of the reply as characters, then trims NUL padding.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                int Length = (int)ms.Length;
                // The character count requested equals the byte length of the reply, which reads
                // the whole body when every character is a single byte.
                Result = new String(reader.ReadChars(Length));
                Result = Result.TrimEnd('\0');
            }
        }
    }
}
