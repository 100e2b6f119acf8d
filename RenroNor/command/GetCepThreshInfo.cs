/*
 * Sends a request whose body is four zero bytes and parses the reply into a result byte, three
 * reserved bytes and a table of 12 rows of 6 bytes each. Unlike the other commands here it takes
 * no PLC address and always uses the base Execute overload without one. The public Execute stores
 * whatever the private one produces in Response, which after a failure is a default RESPONSE whose
 * Thresh rows are all null.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    class GetCepThreshInfo : Command
    {
        public class RESPONSE
        {
            public byte     Result          { get; set; }
            public byte[]   Reserved        { get; set; }
            public byte[][] Thresh          { get; set; }


            public RESPONSE()
            {
                this.Result     = 0;
                this.Reserved   = new byte[3];
                // Only the outer array is allocated, so each of the 12 rows stays null until
                // Deserialize fills it, and a default RESPONSE, including the one left after a
                // failure, has null rows.
                this.Thresh     = new byte[12][];
            }

            /// <summary>
            /// Expects 76 bytes: 4 header bytes and then 12 × 6 table bytes, filled row by row, so
            /// table byte k lands in Thresh[k / 6][k % 6]; for example, table byte 10 goes to
            /// Thresh[1][4]. A shorter body makes a ReadByte throw partway, and the caught
            /// exception discards the partly filled response.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader = new BinaryReader(ms);
                this.Result     = Reader.ReadByte();
                this.Reserved   = Reader.ReadBytes(3);          //予約

                for (int i = 0; i < 12; i++)
                {
                    byte[] DataArray = new byte[6];
                    for (int j = 0; j < 6; j++)
                    {
                        DataArray[j]    = Reader.ReadByte();
                    }
                    this.Thresh[i]  = DataArray;
                }
            }
        }
        private class REQUEST
        {
            public UInt32 Reserved { get; set; } 

            public REQUEST()
            {
                this.Reserved           = 0;
            }

            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                // The whole request body is this single UInt32, written as four little-endian
                // bytes.
                Writer.Write(this.Reserved);
            }
        }

        public override UInt16 VendorCommandID_Req { get { return 0xB541; } }
        public override UInt16 VendorCommandID_Res { get { return 0xB542; } }

        public RESPONSE Response { get; set; }
        public GetCepThreshInfo(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.Response = new RESPONSE();
        }

        public bool Execute()
        {
            RESPONSE Response = new RESPONSE();

            this.LastCommand = "GET_CEP_THRESH_INFO";
            bool Result = Execute(out Response);
            this.Response = Response;
            return Result;
        }
        private bool Execute(out RESPONSE Response)
        {
            bool Result = false;
            Response = new RESPONSE();

            try
            {
                //ヘッダーの作成
                REQUEST Request = new REQUEST();
                byte[] SendCommandBody = RequestToBinary(Request);

                //送受(共通定義書)
                byte[] ReciveCommandBody = null;
                Result = base.Execute(SendCommandBody, out ReciveCommandBody);
                if(Result == true)
                {
                    //返信解析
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
                // A still-false Result means the failure came while building or sending the
                // request, so RequestError; a true one means the delivered reply could not be
                // parsed, so ResponseError.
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
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }
    }
}
