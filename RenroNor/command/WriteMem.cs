/*
 * Writes a block of bytes to a device memory address over the network and keeps the one-byte
 * result that comes back. The public Execute sets LastCommand, calls a private overload, and
 * stores the RESPONSE it returns in the Response property, even when the call fails. The private
 * overload packs the arguments into a REQUEST and serializes it with RequestToBinary. It then
 * sends it through the base class, as a broadcast when no MAC address is given or a unicast
 * otherwise, and on success parses the reply with BinaryToResponse. Any exception ends as a false
 * return with CommandErrorCode set.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    internal class WriteMem : Command
    {
        public override ushort VendorCommandID_Req
        {
            get { return 0xC101; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xC102; }
        }

        public WriteMem.RESPONSE Response { get; set; }

        public WriteMem(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            this.Response = new WriteMem.RESPONSE();
        }

        public bool Execute(string PlcMacAddress, int Address, int Size, int Alignment, byte[] Data)
        {
            RESPONSE response = new RESPONSE();
            LastCommand = "WRITE_MEM";
            bool result = Execute(PlcMacAddress, Address, Size, Alignment, Data, out response);
            this.Response= response;

            return result;
        }

        private bool Execute(string PlcMacAddress, int Address, int Size, int Alignment, byte[] Data, out RESPONSE Response)
        {
            bool result = false;
            Response = new RESPONSE();

            try
            {
                // 送信メッセージ作成
                REQUEST Request = new REQUEST();
                Request.Address = (uint)Address;
                Request.Size = (ushort)Size;
                Request.Alignment = (ushort)Alignment;
                // The whole Data array is written, so its length sets the body size. Size is sent
                // as a separate field and is not checked against Data.Length. A null Data throws
                // during serialization and ends as RequestError.
                Request.Data = Data;
                byte[] SendVendorCommandBody = this.RequestToBinary(Request);

                // 送信メッセージ送信
                byte[] ReciveVendorCommandBody;
                if (String.IsNullOrEmpty(PlcMacAddress))
                {
                    // MACアドレスの指定なしはブロードキャスト
                    result = Execute(SendVendorCommandBody, out ReciveVendorCommandBody);
                }
                else
                {
                    // MACアドレス指定はユニキャスト
                    result = Execute(PlcMacAddress, SendVendorCommandBody, out ReciveVendorCommandBody);
                }

                // 受信メッセージ解析
                if (result == true)
                {
                    Response = this.BinaryToResponse(ReciveVendorCommandBody);
                }

            }
            catch
            {
                // result is still false here if the exception came from building or sending the
                // request, so the code is RequestError. It is true only when sending succeeded and
                // parsing the reply threw, for example on an empty body, which gives
                // ResponseError.
                CommandErrorCode = result ? CommandError.ResponseError : CommandError.RequestError;
                result = false;
                Response = new RESPONSE();
            }
            return result;
        }

        private class REQUEST
        {
            public uint Address { get; set; }
            public ushort Size { get; set; }
            public ushort Alignment { get; set; }
            public byte[] Data { get; set; }

            public REQUEST()
            {
                this.Address = 0;
                this.Size = 0;
                this.Alignment = 0;
                this.Data = new byte[1024];
            }
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter BinWriter = new BinaryWriter(ms);

                // BinaryWriter writes little-endian and puts no length prefix before the array.
                // Address 0x1000, Size 4, Alignment 1 and four data bytes give 12 bytes: 00 10 00
                // 00 04 00 01 00, then the data.
                BinWriter.Write(Address);
                BinWriter.Write(Size);
                BinWriter.Write(Alignment);
                BinWriter.Write(Data);
            }
        }

        public class RESPONSE
        {
            public byte Result { get; set; }
            public RESPONSE()
            {
                // Stays 0x01 until Deserialize overwrites it, so a failed Execute leaves
                // Response.Result at 0x01.
                Result = 0x01;
            }
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader BinReader = new BinaryReader(ms);

                Result = BinReader.ReadByte();
            }
        }
        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] binary = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Request.Serialize(ms);
                binary = ms.ToArray();
            }
            return binary;
        }

        private RESPONSE BinaryToResponse(byte[] ReciveCommandBody)
        {
            RESPONSE response = new RESPONSE();
            using (MemoryStream ms = new MemoryStream())
            {                
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                // Writing leaves the position at the end, so the rewind is needed or ReadByte
                // would hit end of stream. Only the first byte is read and any extra bytes are
                // ignored.
                ms.Seek(0, SeekOrigin.Begin);

                response.Deserialize(ms);
            }
            return response;
        }
    }
}
