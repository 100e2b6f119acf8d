/*
 * Queries an adapter, directly or relayed through a given MAC, for its IP configuration and turns
 * the five 4-byte addresses in the reply into dotted decimal strings. The public Execute sets the
 * command name, runs the private Execute and keeps its output in Response. The private Execute
 * serializes a fixed 4-byte request, picks the direct or relayed base exchange, then decodes the
 * reply through BinaryToResponse and RESPONSE.Deserialize. An error in any step gives false, with
 * CommandErrorCode set and a default RESPONSE.
 */
using System;
using System.IO;
using System.Linq;

namespace RenroNor.command
{
    /// <summary>
    /// Reads the adapter's IP configuration: the mode, a static address, the mask, two DNS servers
    /// and the gateway.
    /// </summary>
    class GetIpstackInfo : Command
    {
        public class RESPONSE
        {
            public byte     Result                          { get; set; }
            /// <summary>
            /// Reserved is two bytes between Result and IpMode, so the header is 4 bytes and a full
            /// reply is 4 + 5 x 4 = 24 bytes.
            /// </summary>
            public UInt16   Reserved                        { get; set; }
            public byte     IpMode                          { get; set; }
            public string   StaticIpAddress                 { get; set; }
            public string   SubnetMask                      { get; set; }
            public string   PrimaryDnsServerAddress         { get; set; }
            public string   SecondaryDnsServerAddress       { get; set; }
            public string   DefaultGateway                  { get; set; }
            public RESPONSE()
            {
                this.Result                         = 0;
                this.Reserved                       = 0;
                this.IpMode                         = 0;
                this.StaticIpAddress                = "";
                this.SubnetMask                     = "";
                this.PrimaryDnsServerAddress        = "";
                this.SecondaryDnsServerAddress      = "";
                this.DefaultGateway                 = "";
            }

            public void Deserialize(MemoryStream ms)
            {
                BinaryReader Reader = new BinaryReader(ms);
                // ReadByte and ReadUInt16 throw at the end of the stream, so a reply shorter than
                // 4 bytes fails through the caller's catch rather than yielding short strings.
                this.Result                     = Reader.ReadByte();
                this.Reserved                   = Reader.ReadUInt16();
                this.IpMode                     = Reader.ReadByte();
                // ReadBytes returns fewer bytes at the end of the stream instead of throwing. A
                // short reply therefore gives shorter or empty address strings, not a failure.
                byte[] StaticIpAddress          = Reader.ReadBytes(4);
                this.StaticIpAddress            = string.Join(".", StaticIpAddress);
                byte[] SubnetMask               = Reader.ReadBytes(4);
                // The addresses follow in a fixed order (mask, primary DNS, secondary DNS,
                // gateway), each taking the next 4 bytes from the shared reader.
                this.SubnetMask                 = string.Join(".", SubnetMask);
                byte[] PrimaryDnsServerAddress  = Reader.ReadBytes(4);
                this.PrimaryDnsServerAddress    = string.Join(".", PrimaryDnsServerAddress);
                byte[] SecondaryDnsServerAddress = Reader.ReadBytes(4);
                this.SecondaryDnsServerAddress  = string.Join(".", SecondaryDnsServerAddress);
                byte[] DefaultGateway           = Reader.ReadBytes(4);
                this.DefaultGateway             = string.Join(".", DefaultGateway);
            }
        }
        private class REQUEST
        {
            public byte     Mode                { get; set; }
            public byte[]   Reserved            { get; set; }

            public REQUEST()
            {
                // The request is the mode byte 0x01 followed by three reserved zeros, a 4-byte
                // body.
                this.Mode                       = 0x01;
                this.Reserved                   = new byte[3];
            }

            public void Serialize(MemoryStream ms)
            {
                BinaryWriter Writer = new BinaryWriter(ms);
                Writer.Write(this.Mode);
                // Writing a byte array puts its raw bytes with no length prefix, so the body stays
                // 1 + 3 = 4 bytes.
                Writer.Write(this.Reserved);
            }
        }

        public override UInt16 VendorCommandID_Req { get { return 0xB571; } }
        public override UInt16 VendorCommandID_Res { get { return 0xB572; } }

        /// <summary>
        /// Replaced on every Execute call, success or failure, so it never keeps an earlier reading
        /// after a failed one.
        /// </summary>
        public RESPONSE Response { get; set; }

        public GetIpstackInfo(string SendIp, int SendPort, int RecivePort) : base(SendIp, SendPort, RecivePort)
        {
            this.Response                   = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            RESPONSE Response = new RESPONSE();

            this.LastCommand = "GET_IPSTACK_INFO";
            bool Result = Execute(PlcMacAddress, out Response);
            this.Response = Response;
            return Result;
        }
        private bool Execute(string PlcMacAddress, out RESPONSE Response)
        {
            bool Result = false;
            Response    = new RESPONSE();

            try
            {
                //ヘッダーの作成
                REQUEST Request = new REQUEST();
                byte[] SendCommandBody = RequestToBinary(Request);

                //送受(共通定義書)
                byte[] ReciveCommandBody = null;
                // A null or empty PlcMacAddress targets the directly connected adapter. Otherwise
                // the request is relayed through that MAC.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    Result = base.Execute(SendCommandBody,                      out ReciveCommandBody);
                }
                else
                {
                    Result = base.Execute(PlcMacAddress, SendCommandBody,       out ReciveCommandBody);
                }
                // Decoding happens only after the base exchange reported success. Otherwise
                // Response keeps the defaults set above.
                if (Result == true)
                {
                    //返信解析
                    Response = BinaryToResponse(ReciveCommandBody);

                    // A nonzero result byte marks the call as failed, even though the addresses
                    // were already parsed into Response.
                    if (Response.Result != 0)
                    {
                        Result = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // On an exception, every address string is reset to empty.
                this.CommandErrorCode = Result ? CommandError.ResponseError : CommandError.RequestError;
                // Result must be read before it is cleared, because it tells an exception after a
                // good exchange (ResponseError) apart from one before it (RequestError).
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
                // ToArray copies only the bytes written, 4 here, and the copy stays valid after
                // the stream is disposed.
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
                // Rewind after writing, or Deserialize would start at the end and fail on its
                // first ReadByte.
                ms.Seek(0, System.IO.SeekOrigin.Begin);

                Result.Deserialize(ms);
            }

            return Result;
        }
    }
}
