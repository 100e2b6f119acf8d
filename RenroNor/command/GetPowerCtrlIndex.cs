/*
 * Queries a PLC with the argument-free text command uf_powerctrlindex get and extracts a
 * single-character index from the reply. The public Execute sets LastCommand and stores the
 * RESPONSE built by the private Execute. The private Execute sends the request through the base
 * overload chosen by the address, decodes the reply and accepts it only when an index was found.
 * On failure CommandErrorCode is set, and Response is either empty or holds a Result with no
 * index.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// uf_powerctrlindex get
    /// 
    /// PLCの送信電力レベルを取得する
    /// </summary>
    class GetPowerCtrlIndex : Command
    {
        public override ushort VendorCommandID_Req { get { return 0xDFF1; } }
        public override ushort VendorCommandID_Res { get { return 0xDFF2; } }

        public RESPONSE Response { get; set; }

        public GetPowerCtrlIndex(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            LastCommand = "uf_powerctrlindex get";

            RESPONSE Response;
            bool ret = Execute(PlcMacAddress, out Response);
            this.Response = Response;

            return ret;
        }

        private bool Execute(string PlcMacAddress, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                byte[] SendBinary = RequestToBinary(Request);
                byte[] ReciveBinary;
                // A null or empty address uses the base overload that takes no address.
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
                    // A reply of "ERROR", or any other text that gives no one-character index,
                    // fails here.
                    if ("ERROR" == Response.Result || "" == Response.IndexNum)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ResponseError if the exchange had already succeeded when the exception hit,
                // otherwise RequestError.
                CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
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
        /// Copies the body into a fresh MemoryStream and rewinds it, so Deserialize reads from the
        /// start and the stream length equals the body length.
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

        sealed class REQUEST
        {
            public string CmdName { get; set; }

            public REQUEST()
            {
                CmdName = "uf_powerctrlindex get";
            }

            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Only the command name is written, with no arguments and no length prefix.
                writer.Write(CmdName.ToCharArray());
            }
        }

        public class RESPONSE
        {
            /// <summary>
            /// Either "" or one character, as set by Deserialize.
            /// </summary>
            public string IndexNum { get; set; }

            /// <summary>
            /// 実行結果
            /// </summary>
            public string Result { get; set; }

            public RESPONSE()
            {
                IndexNum = "";
                Result = "";
            }

            /// <summary>
            /// The whole body becomes Result after trailing '\0' are trimmed. IndexNum is set only
            /// when exactly one character remains, so a body "3\0\0\0" yields IndexNum "3", while
            /// "12" or "ERROR" leave it "".
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                // Reset so a reused RESPONSE cannot keep an index from an earlier parse.
                IndexNum = "";

                int msLength = (int)ms.Length;
                Result = new string(reader.ReadChars(msLength));
                Result = Result.TrimEnd('\0');
                if (Result.Length == 1)
                {
                    IndexNum = Result;
                }
            }
        }
    }
}
