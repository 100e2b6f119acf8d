/*
 * Sends a caller-supplied command string as ASCII through the base Command transport and keeps up
 * to 1024 bytes of the reply without interpreting them. Execute records LastCommand and publishes
 * the Response from the private overload. Unlike the other text commands here, no reply content
 * counts as a failure: only a failed transport call or an exception returns false, and an
 * exception also sets CommandErrorCode.
 */
using System.IO;
using System.Text;

namespace RenroNor.command
{
    /// <summary>
    /// Passes an arbitrary command string to the adapter and returns the raw reply bytes.
    /// </summary>
    class SystemCmd : Command
    {
        public override ushort VendorCommandID_Req
        {
            get { return 0xdff1; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xdff2; }
        }
        /// <summary>
        /// Holds the raw reply bytes of the latest call; after a failed call it is a fresh RESPONSE
        /// whose CmdString is 1024 zero bytes.
        /// </summary>
        public RESPONSE Response { get; set; }

        public SystemCmd(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        public bool Execute(string PlcMacAddress, string system_cmd)
        {
            // This placeholder is always replaced by the private overload's out value before it is
            // published.
            RESPONSE Response = new RESPONSE();

            LastCommand = "SYSTEMCMD";
            bool ret = Execute(PlcMacAddress, system_cmd, out Response);
            this.Response = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string system_cmd, out RESPONSE Response)
        {
            bool ret = false;
            // Set before the try so a false return from the transport still yields a defined,
            // empty Response.
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                Request.CmdString = system_cmd;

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
                // There is no check of the reply here, so any reply that parses counts as success
                // and the caller must interpret CmdString.
                if (ret)
                {
                    Response = BinaryToResponse(ReciveCommandBody);
                }
            }
            catch
            {
                // ret is still true only if the exchange succeeded and parsing threw, which
                // becomes ResponseError; an earlier exception becomes RequestError.
                CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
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
        /// The reply is rewound to position 0 after being copied in, so ReadBytes starts at the
        /// first byte.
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
			public string CmdString { get; set; }
            public REQUEST()
            {
                CmdString = "";
            }
            /// <summary>
            /// Encoded as ASCII, so any non-ASCII character is sent as '?'.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Example: "uf_powerctrlindex set 2" is sent as 23 bytes, one per character, with
                // no length prefix or terminator.
                writer.Write(System.Text.Encoding.ASCII.GetBytes(CmdString));
            }
        }

        public class RESPONSE
        {
            public byte[] CmdString { get; set; }
            public RESPONSE()
            {
                // Until a reply is parsed, CmdString is a 1024-byte array of zeros, not an empty
                // array.
                CmdString = new byte[1024];
            }
            /// <summary>
            /// Reads up to 1024 bytes; a shorter reply yields a shorter array rather than an
            /// exception.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                CmdString = reader.ReadBytes(1024);
            }
        }
    }

}
