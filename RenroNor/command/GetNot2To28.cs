/*
 * Asks a PLC for its uf_not2to28 setting by sending a short text command, then splits the reply
 * into a 128-character map and a result string. The public Execute records LastCommand, runs the
 * private Execute and stores whatever RESPONSE comes back. Response is therefore replaced on every
 * call, and is an empty one after an exception. The private Execute serializes a REQUEST, sends it
 * through one of the base-class Execute overloads and parses the reply with BinaryToResponse. A
 * Result of "ERROR" turns success into failure with CommandError.ResponseError.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// uf_not2to28 get
    /// </summary>
    class GetNot2To28 : Command
    {
        /// <summary>
        /// GetPowerCtrl and GetPowerCtrlIndex in this namespace use the same request/response ID
        /// pair.
        /// </summary>
        public override ushort VendorCommandID_Req { get { return 0xDFF1; } }
        public override ushort VendorCommandID_Res { get { return 0xDFF2; } }

        public RESPONSE Response { get; set; }

        public GetNot2To28(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            LastCommand = "uf_not2to28 get";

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
                // A null or empty address selects the base overload that takes no PLC address; any
                // other value goes to the overload that takes one.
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
                    if ("ERROR" == Response.Result)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret is true here only if the send/receive step had already succeeded. An
                // exception while parsing the reply is therefore reported as ResponseError, and
                // one while building or sending as RequestError.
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
            /// <summary>
            /// Cmd Name
            /// </summary>
            public string CmdName { get; set; }
            /// <summary>
            /// マップCMD種別
            /// </summary>
            public string MapIndex { get; set; }

            public REQUEST()
            {
                CmdName = "uf_not2to28 get";
                MapIndex = "0";
            }

            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Produces "uf_not2to28 get 0"; Write(char[]) writes the encoded characters with
                // no length prefix.
                string Message = CmdName + " " + MapIndex;
                writer.Write(Message.ToCharArray());
            }
        }

        public class RESPONSE
        {
            /// <summary>
            /// ノンインタフェースマップ
            /// </summary>
            public string NotchMap { get; set; }

            /// <summary>
            /// 実行結果（"ERROR"：コマンド実行失敗）
            /// </summary>
            public string Result { get; set; }

            public RESPONSE()
            {
                NotchMap = "";
                Result = "";
            }

            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                int msLength = (int)ms.Length;
                // An 8-byte body is taken as a bare status, such as "ERROR" padded with '\0',
                // which the trim below reduces to "ERROR".
                if (msLength == 8)
                {
                    NotchMap = null;
                    Result = new string(reader.ReadChars(msLength));
                }
                else
                {
                    // Any other length must begin with 128 map characters. A body under 128 bytes
                    // makes the second count negative, so ReadChars throws and the caller reports
                    // ResponseError.
                    NotchMap = new string(reader.ReadChars(128));
                    Result = new string(reader.ReadChars(msLength - 128));
                }
                // リードとライトを両方できるようにしたのでTrimで後ろの\0を切り捨てないとＮＧ
                Result = Result.TrimEnd('\0');
            }
        }
    }
}
