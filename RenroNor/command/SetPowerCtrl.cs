/*
 * Builds a space-separated text command from an index, an area and a value, sends it through the
 * base Command transport and parses the reply as text. The public Execute records LastCommand,
 * runs the private overload and then publishes that overload's Response, which is a fresh empty
 * one after any failure. The private overload serializes a REQUEST, picks the base Execute with or
 * without a target address, and turns an "ERROR" reply or any exception into a false result with
 * CommandErrorCode set.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// Sends "uf_powerctrl set &lt;index&gt; &lt;area&gt; &lt;value&gt;". The values are passed as
    /// strings unchecked, so an empty one leaves a double space in the command text.
    /// </summary>
    class SetPowerCtrl : Command
    {
        /// <summary>
        /// SetNot2To28, SetPowerCtrlIndex and SystemCmd use the same request and response IDs, so
        /// what differs between them is the command text in the body.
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
        /// Replaced on every public Execute call, so it holds the last call's parsed reply, or an
        /// empty RESPONSE after a failed call.
        /// </summary>
        public RESPONSE Response { get; set; }

        public SetPowerCtrl(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        public bool Execute(string PlcMacAddress, string IndexNum, string AreaNum, string PowerCtrlVal)
        {
            LastCommand = "uf_powerctrl set";
            RESPONSE Response = new RESPONSE();
            // The private overload assigns its out parameter on every path, so the empty RESPONSE
            // created just above is always overwritten.
            bool ret = Execute(PlcMacAddress, IndexNum, AreaNum, PowerCtrlVal, out Response);
            this.Response = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string IndexNum, string AreaNum, string PowerCtrlVal, out RESPONSE Response)
        {
            bool ret = false;
            // Assigned before the try so the out parameter has a value on every return path,
            // including a transport failure that throws nothing.
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                Request.IndexNum = IndexNum;
                Request.AreaNum = AreaNum;
                Request.PowerCtrlVal = PowerCtrlVal;
                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
                // A null or empty address selects the base overload without an address; any other
                // string is handed to the base Execute as the target.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    ret = Execute(SendCommandBody, out ReciveCommandBody);
                }
                else
                {
                    ret = Execute(PlcMacAddress, SendCommandBody, out ReciveCommandBody);
                }

                // When the transport returns false, this method leaves Response empty, returns
                // false and sets no error code itself.
                if (ret)
                {
                    Response = BinaryToResponse(ReciveCommandBody);
                    // Only the exact text "ERROR" is treated as failure; other replies pass as
                    // success.
                    if ("ERROR" == Response.Result)
                    {
                        ret = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret can still be true here only if the exception came after a successful
                // exchange, that is while parsing the reply. That case becomes ResponseError, and
                // anything thrown earlier becomes RequestError.
                this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
                Response = new RESPONSE();
            }

            return ret;
        }
        /// <summary>
        /// The bytes are taken with ToArray while the stream is still open, so disposing it at the
        /// end of the using block does not lose them.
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
        /// The reply is copied into a new stream and rewound to position 0 so Deserialize reads
        /// from the first byte; without the Seek the reader would start at the end and find
        /// nothing.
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
			public string AreaNum { get; set; }
			public string PowerCtrlVal { get; set; }

            public REQUEST()
            {
                CmdName = "uf_powerctrl set";
                IndexNum = "";
                AreaNum = "";
                PowerCtrlVal = "";
            }
            /// <summary>
            /// The fields are joined with single spaces and written as raw characters without a
            /// terminator; the reply body length is fixed only by what the device returns.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Example: IndexNum "1", AreaNum "2" and PowerCtrlVal "3" produce "uf_powerctrl
                // set 1 2 3".
                string Message = CmdName + " " + IndexNum + " " + AreaNum + " " + PowerCtrlVal;
                // BinaryWriter's default encoding is UTF-8, so each ASCII character of the command
                // becomes one byte on the wire.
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
            /// Takes the full reply as text and drops trailing NUL padding before the "ERROR"
            /// comparison.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                // ReadChars asks for as many characters as the stream has bytes. With single-byte
                // characters that covers the whole reply, and ReadChars returns fewer characters
                // if the stream runs out first.
                int Length = (int)ms.Length;
                Result = new String(reader.ReadChars(Length));
                Result = Result.TrimEnd('\0');
            }
        }
    }
}
