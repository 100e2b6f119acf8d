/*
 * Sends a fixed eight-byte request and parses the reply into a result byte, three reserved bytes,
 * an unsigned 32-bit value and a 32-byte ASCII name. The public Execute sets LastCommand, runs the
 * private Execute and stores its outcome in Response, which is a default with an empty TermName
 * after any failure. An empty or null PlcMacAddress sends through the base overload without an
 * address.
 */
using System;
using System.Text;
using System.IO;

namespace RenroNor.command
{
    class GetFlashParam : Command
    {
        public RESPONSE Response { get; set; }
        public class RESPONSE
        {
            public byte     Result          { get; set; }
            public byte[]   Reserved        { get; set; }
            public UInt32   UserParamSize   { get; set; }
            public string   TermName        { get; set; }

            public RESPONSE()
            {
                this.Result         = 0;
                this.Reserved       = new byte[3];
                this.UserParamSize  = 0;
                this.TermName       = "";
            }

            /// <summary>
            /// Needs at least 8 bytes before the name, or ReadUInt32 throws and the private Execute
            /// reports failure; a full reply is 40 bytes.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader = new BinaryReader(ms);
                this.Result         = Reader.ReadByte();
                this.Reserved       = Reader.ReadBytes(3);          //予約
                this.UserParamSize  = Reader.ReadUInt32(); 
                // The name field is a fixed 32 bytes, and Trim('\0') strips NUL padding from both
                // ends, so "ABC" followed by 29 zero bytes becomes "ABC". NULs between other
                // characters stay, and bytes above 0x7F decode as '?'. If the body ends inside the
                // field, ReadBytes returns the shorter tail without throwing, so a truncated name
                // is accepted.
                this.TermName       = Encoding.ASCII.GetString(Reader.ReadBytes(32)).Trim('\0'); 
            }
        }
        private class REQUEST
        {
            public UInt16 VenderCode    { get; set; }
            public UInt16 AdpVersion    { get; set; }
            public UInt32 ParamCode     { get; set; }

            public REQUEST()
            {
                //パラメータ固定値
                //ベンダーコード = 1
                this.VenderCode     = 0x0001;
                //ADPバージョン = 304
                this.AdpVersion     = 0x130;
                //パラメータコード = 3
                this.ParamCode      = 0x03;
            }

            /// <summary>
            /// Writes 8 bytes: two little-endian UInt16 values, then a little-endian UInt32, none
            /// of which vary between calls.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(this.VenderCode);
                Writer.Write(this.AdpVersion);
                Writer.Write(this.ParamCode);
            }
        }
        public override UInt16 VendorCommandID_Req { get { return 0xA4A1; } }
        public override UInt16 VendorCommandID_Res { get { return 0xA4A2; } }
        public GetFlashParam(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            this.LastCommand = "GET_FLASHPARAM";
            RESPONSE Response = new RESPONSE();
            bool Result = Execute(PlcMacAddress, out Response);
            this.Response = Response;
            return Result;
        }

        private bool Execute(string PlcMacAddress, out RESPONSE Response)
        {
            bool Result     = false;
            Response        = new RESPONSE();

            try
            {
                //ヘッダーの作成
                REQUEST Request = new REQUEST();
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

                    // A delivered reply with a non-zero first byte is still parsed and passed out,
                    // but the call returns false with ResponseError.
                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // A still-false Result means building or sending failed, so RequestError; a true
                // one means the reply arrived but parsing threw, so ResponseError.
                this.CommandErrorCode = Result ? CommandError.ResponseError : CommandError.RequestError;
                Result = false;
                Response = new RESPONSE();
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
                // Write leaves the position at the end, so it is rewound before Deserialize reads
                // from the start.
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }
    }
}
