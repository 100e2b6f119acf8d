/*
 * Sends a fixed four-byte request and parses a reply whose length depends on its NodeType byte,
 * then lets callers test one byte of the last reply through GetEnabled. The public Execute first
 * resets the stored response, runs the private Execute and stores its outcome, which is a default
 * RESPONSE after any failure. Response has only a getter over mResponse, so callers cannot replace
 * it, and GetEnabled reflects the last Execute, or the constructor's default before the first one.
 * GetConAppRecordParam uses the same vendor command IDs but sends a different CommandParam in the
 * body.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    class GetConAppParam : Command
    {
        public class RESPONSE
        {
            public Byte     CommandType         { get; set; }
            public Byte     CommandParam        { get; set; }
            public Byte     Result              { get; set; }
            public Byte     NodeType            { get; set; }
            public Byte     ParamId1            { get; set; }
            public Byte     LimitFunc           { get; set; }
            public Byte     ParamId2            { get; set; }
            public string   PlcMacAddr          { get; set; }
            public Byte[]   Reserved            { get; set; }

            public RESPONSE()
            {
                this.CommandType    = 0;
                this.CommandParam   = 0;
                this.Result         = 0;
                this.NodeType       = 0;
                this.ParamId1       = 0;
                this.LimitFunc      = 0;
                this.ParamId2       = 0;
                this.PlcMacAddr     = "";
                this.Reserved       = new byte[3];
            }

            /// <summary>
            /// Always reads six single bytes, and only when NodeType is 0x02 reads ten more:
            /// ParamId2, a six-byte MAC address and three reserved bytes, 16 bytes in all. For any
            /// other NodeType those fields keep the constructor values (ParamId2 0, PlcMacAddr
            /// empty, Reserved three zeros) and any trailing bytes are ignored. A NodeType 0x02
            /// reply shorter than seven bytes throws in ReadByte; past that, ReadBytes returns
            /// however many bytes remain without throwing.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader = new BinaryReader(ms);
                this.CommandType    = Reader.ReadByte();
                this.CommandParam   = Reader.ReadByte();
                this.Result         = Reader.ReadByte();
                this.NodeType       = Reader.ReadByte();
                this.ParamId1       = Reader.ReadByte();
                this.LimitFunc      = Reader.ReadByte();
                if (this.NodeType == 0x02)                      //スレーブ端末の場合
                {
                    this.ParamId2   = Reader.ReadByte();
                    byte[] PlcMacAddr = Reader.ReadBytes(6);    //Mac Address
                    this.PlcMacAddr     = common.Convert.MacAddrToString(PlcMacAddr);
                    this.Reserved       = Reader.ReadBytes(3);  //予約
                }
            }
        }
        private class REQUEST
        {
            public byte     CommandType     { get; set; }
            public byte     CommandParam    { get; set; }
            public UInt16   Reserved        { get; set; }

            public REQUEST()
            {
                this.CommandType                = 0x10;
                this.CommandParam               = 0x00;
                this.Reserved                   = 0;
            }

            /// <summary>
            /// Produces four bytes: CommandType 0x10, CommandParam 0x00, then Reserved as two
            /// little-endian zero bytes.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(this.CommandType);
                Writer.Write(this.CommandParam);
                Writer.Write(this.Reserved);
            }
        }

        public override UInt16 VendorCommandID_Req { get { return 0xCF51; } }
        public override UInt16 VendorCommandID_Res { get { return 0xCF52; } }

        private RESPONSE    mResponse;
        public  RESPONSE    Response  {  get  {   return this.mResponse; } }

        public GetConAppParam(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.mResponse = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            this.mResponse = new RESPONSE();
            
            this.LastCommand = "GET_CONAPP_PARAM";
            RESPONSE Response = new RESPONSE();
            bool Result = Execute(PlcMacAddress, out Response);
            this.mResponse = Response;
            return Result;
        }

        private bool Execute(string PlcMacAddress, out RESPONSE Response)
        {
            bool Result     = false;
            Response        = new RESPONSE();

            REQUEST Request  = new REQUEST();
            try
            {
                byte[] SendCommandBody = RequestToBinary(Request);

                //送受(共通定義書)
                byte[] ReciveCommandBody = null;
                // A null or empty PlcMacAddress uses the base overload without an address.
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
                    Response = BinaryToResponse(ReciveCommandBody);

                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // Result is still false if building or sending failed, giving RequestError; it is
                // true only when the reply arrived and parsing then threw, giving ResponseError.
                this.CommandErrorCode = Result ? CommandError.ResponseError : CommandError.RequestError;
                Result = false;
                Response = new RESPONSE();
            }

            return Result;
        }

        /// <summary>
        /// Returns true only when the stored reply's LimitFunc byte is exactly 0x02. Any other
        /// value gives false, as does the default response kept after a failure or before the first
        /// Execute.
        /// </summary>
        public bool GetEnabled()
        {
            bool Result = false;

            if (this.Response.LimitFunc == 0x02)
            {
                Result = true;
            }
            else
            {
                Result = false;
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
                // Rewinds after writing, since Deserialize reads from the current position, which
                // Write leaves at the end.
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }

    }
}
