/*
 * Asks the directly connected adapter for its CINR table and decodes the reply into 432 unsigned
 * 16-bit entries. The public Execute records the command name, runs the private Execute and stores
 * what it yields in Response. The private Execute turns a 4-byte zero request into bytes,
 * exchanges it through the base class, then decodes the reply body through BinaryToResponse and
 * RESPONSE.Deserialize. A failed exchange, an exception or a nonzero result byte gives false, with
 * CommandErrorCode set.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    /// <summary>
    /// Reads a map of 16-bit CINR values from the directly connected adapter.
    /// </summary>
    class GetCinrmap2to28 : Command
    {
        public class RESPONSE
        {
            public byte     Result          { get; set; }
            public byte[]   Reserved        { get; set; }
            public UInt16[] Cinr            { get; set; }

            public RESPONSE()
            {
                this.Result     = 0;
                this.Reserved   = new byte[3];
                // The table is sized once to 432 entries, so callers can index 0 to 431 even after
                // a short or failed reply. A full reply is 4 + 432 x 2 = 868 bytes.
                this.Cinr       = new UInt16[432];
            }

            /// <summary>
            /// EndOfStreamException is swallowed here. A short reply therefore keeps the values
            /// read so far, and later entries stay zero; values past the 432 carriers are not read.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                try
                {
                    BinaryReader Reader = new BinaryReader(ms);
                    // An empty body throws here, the exception is swallowed and Result stays 0, so
                    // Execute treats such a reply as success with an all-zero table.
                    this.Result     = Reader.ReadByte();
                    this.Reserved   = Reader.ReadBytes(3);          //予約

                    for (int i = 0; i < 432; i++)
                    {
                        // Entry i comes from the little-endian byte pair at offset 4 + 2i, so
                        // entry 10 comes from bytes 24 and 25. If the reply ends in the middle of
                        // a pair, that entry also stays zero.
                        this.Cinr[i] = Reader.ReadUInt16();
                    }
                }
                catch(EndOfStreamException)  //ReadUInt16の読み込みエラー
                {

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

            /// <summary>
            /// The request body is a single 4-byte zero.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(this.Reserved);
            }
        }

        public override UInt16 VendorCommandID_Req { get { return 0xA631; } }
        public override UInt16 VendorCommandID_Res { get { return 0xA632; } }

        /// <summary>
        /// Replaced on every Execute, so after a failed call it holds a default RESPONSE rather
        /// than the previous table.
        /// </summary>
        public RESPONSE Response { get; set; }
        public GetCinrmap2to28(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.Response = new RESPONSE();
        }

        public bool Execute()
        {
            RESPONSE Response = new RESPONSE();

            this.LastCommand = "GET_CINRMAP_2TO28";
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

                    // Because short replies do not throw, this result-byte check is the only
                    // failure signal for a parsed reply.
                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // RequestError if building or exchanging the request threw, ResponseError if
                // decoding threw after a successful exchange, such as a null body reaching
                // ms.Write.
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
