/*
 * Builds a request carrying the target MAC address and sends it through the Command base class. It
 * parses the reply into RESPONSE: a result byte, three reserved bytes and an unsigned 32-bit
 * value. The public Execute sets LastCommand, runs the private Execute and always stores its
 * outcome in Response, so after a failure Response holds a zeroed default. A non-zero result byte
 * in an otherwise delivered reply also counts as failure and sets CommandErrorCode to
 * ResponseError.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    class GetCePhyRate : Command
    {
        public class RESPONSE
        {
            public byte     Result          { get; set; }
            public byte[]   Reserved        { get; set; }
            public UInt32   Phyrate         { get; set; }

            public RESPONSE()
            {
                Result      = 0;
                Reserved    = new byte[3];
                Phyrate     = 0;
            }

            /// <summary>
            /// Reads an 8-byte reply body in order, little-endian as BinaryReader always is: byte 0
            /// is Result, bytes 1-3 are Reserved and bytes 4-7 are Phyrate. A body shorter than 8
            /// bytes makes ReadUInt32 throw, which the private Execute catches.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader = new BinaryReader(ms);
                this.Result     = Reader.ReadByte();
                this.Reserved   = Reader.ReadBytes(3);          //予約
                this.Phyrate    = Reader.ReadUInt32();
            }
        }
        private class REQUEST
        {
            public string   TargetPlcMacAddr        { get; set; } 
            public UInt16   Reserved                { get; set; }

            public REQUEST()
            {
                this.TargetPlcMacAddr   = "";
                this.Reserved           = 0;
            }

            /// <summary>
            /// Writes the bytes MacAddrToBytes returns for the target address, then two
            /// little-endian zero bytes for Reserved, so the body's length depends on that
            /// conversion.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(common.Convert.MacAddrToBytes(this.TargetPlcMacAddr));
                Writer.Write(this.Reserved);
            }
        }

        public override UInt16 VendorCommandID_Req { get { return 0xB391; } }
        public override UInt16 VendorCommandID_Res { get { return 0xB392; } }

        public RESPONSE Response { get; set; }
        public GetCePhyRate(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress, string TargetPlcMacAddr)
        {
            RESPONSE Response = new RESPONSE();

            this.LastCommand = "GET_CE_PHY_RATE";
            bool Result = Execute(PlcMacAddress, TargetPlcMacAddr, out Response);
            this.Response = Response;
            return Result;
        }
        private bool Execute(string PlcMacAddress, string TargetPlcMacAddr, out RESPONSE Response)
        {
            bool Result     = false;
            Response = new RESPONSE();

            try
            {
                //ヘッダーの作成
                REQUEST Request = new REQUEST();
                Request.TargetPlcMacAddr        = TargetPlcMacAddr; 
                byte[] SendCommandBody = RequestToBinary(Request);

                //送受(コマンド送り)
                byte[] ReciveCommandBody = null;
                // An empty or null PlcMacAddress sends through the base overload without an
                // address; otherwise the address is passed on to the base overload that takes one.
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

                    // Delivery alone is not success: a reply whose first byte is non-zero is still
                    // parsed and passed out, but the call reports false.
                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // Any exception, including one from a short reply, gives false and a default
                // response, with ResponseError after a valid exchange and RequestError before one.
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
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                // Writing leaves the stream position at the end, so it is reset to the start
                // before Deserialize reads; without this the first ReadByte would throw.
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }
    }
}
