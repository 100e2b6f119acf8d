/*
 * Reads a PLC's uf_powerctrl value for a given index and area, passed as text arguments on the
 * command line. The public Execute records LastCommand and keeps the RESPONSE from the private
 * Execute. The private Execute builds the REQUEST, sends it through the base-class overload chosen
 * by whether an address was given, and decodes the reply. A value reply carries no status of its
 * own, so Deserialize fills Result with the Success constant and the "ERROR" check in Execute
 * passes.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// uf_powerctrl get
    /// 
    /// PLCの送信電力レベルを取得する
    /// </summary>
    class GetPowerCtrl : Command
    {
        public override ushort VendorCommandID_Req { get { return 0xDFF1; } }
        public override ushort VendorCommandID_Res { get { return 0xDFF2; } }

        public RESPONSE Response { get; set; }

        public GetPowerCtrl(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress, string IndexNum, string AreaNum)
        {
            LastCommand = "uf_powerctrl get";

            RESPONSE Response;
            bool ret = Execute(PlcMacAddress, IndexNum, AreaNum, out Response);
            this.Response = Response;

            return ret;
        }

        private bool Execute(string PlcMacAddress, string IndexNum, string AreaNum, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                // Both arguments go verbatim into the command text, so their format is whatever
                // the caller passes.
                Request.IndexNum = IndexNum;
                Request.AreaNum = AreaNum;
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
                    if ("ERROR" == Response.Result)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // An exception after a successful exchange, that is while decoding, counts as
                // ResponseError; an earlier one counts as RequestError.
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
            public string IndexNum { get; set; }
            public string AreaNum { get; set; }

            public REQUEST()
            {
                CmdName = "uf_powerctrl get";
                IndexNum = "";
                AreaNum = "";
            }

            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // With IndexNum "1" and AreaNum "2" this is "uf_powerctrl get 1 2". Null arguments
                // concatenate as empty text, leaving trailing spaces as in "uf_powerctrl get  ".
                string Message = CmdName + " " + IndexNum + " " + AreaNum;
                writer.Write(Message.ToCharArray());
            }
        }

        public class RESPONSE
        {
            /// <summary>
            /// 成功　（"0"）
            /// </summary>
            public const string Success = "0";

            /// <summary>
            /// Raw reply text, set only for bodies whose length is not 8.
            /// </summary>
            public string PowerCtrlVal { get; set; }

            /// <summary>
            /// 実行結果
            /// </summary>
            public string Result { get; set; }

            public RESPONSE()
            {
                PowerCtrlVal = "";
                Result = "";
            }

            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                int msLength = (int)ms.Length;
                // Any 8-byte body is treated as a status reply: it goes to Result after trimming
                // '\0', and PowerCtrlVal stays "". Only "ERROR" makes Execute fail; any other
                // 8-byte text returns true with no value.
                if (msLength == 8) 
                {
                    Result = new string(reader.ReadChars(msLength));
                    // リードとライトを両方できるようにしたのでTrimで後ろの\0を切り捨てないとＮＧ
                    Result = Result.TrimEnd('\0');
                    return;
                }

                // Every other length is taken whole as the value, without trimming '\0'.
                PowerCtrlVal = new string(reader.ReadChars(msLength));
                Result = Success;
            }
        }
    }
}
