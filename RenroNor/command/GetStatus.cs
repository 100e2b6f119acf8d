/*
 * Sends a status request to the device and parses its fixed-layout binary reply into a RESPONSE
 * object. The public Execute sets LastCommand, runs the private Execute, and stores the RESPONSE
 * it gets back in the Response property. The private Execute serializes a REQUEST, sends it
 * through the base class with or without a target MAC, and deserializes the reply body. It sets
 * CommandErrorCode when an exception occurs or the device's result byte is nonzero. Both request
 * and reply are written and read in a fixed field order with BinaryWriter and BinaryReader.
 */
using System;
using System.IO;
using System.Text;

using RenroNor.common;

namespace RenroNor.command
{
    /// <summary>
    /// Reads device status: link and mode flags, own and master MAC, and main and boot firmware
    /// versions.
    /// </summary>
    class GetStatus : Command
    {
        public override ushort VendorCommandID_Req { get { return 0xA141; } }
        public override ushort VendorCommandID_Res { get { return 0xA142; } }

        public RESPONSE Response { get; set; }

        public GetStatus(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            // Response is non-null from construction, so callers can read it before the first
            // Execute.
            Response = new RESPONSE();
        }

        public bool Execute(string PlcMacAddress)
        {
            RESPONSE Response;
            // Set before the call, so LastCommand names this command even when the call fails.
            LastCommand = "GET_STATUS";
            bool ret = Execute(PlcMacAddress, out Response);
            // Assigned on every outcome. After a failure it holds either the parsed fields with a
            // nonzero Result or a default object from the catch.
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
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    // An empty MAC uses the base overload that targets no specific device.
                    ret = Execute(SendBinary, out ReciveBinary);
                }
                else
                {
                    ret = Execute(PlcMacAddress, SendBinary, out ReciveBinary);
                }
                // When the base call returns false, no body is parsed, Response stays default, and
                // CommandErrorCode is not set here.
                if (ret == true)
                {
                    Response = BinaryToResponse(ReciveBinary);
                    // A nonzero first byte means the device reported failure. The parsed fields
                    // are still returned in Response.
                    if (Response.Result != 0)
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret is still false when the throw comes before or during sending, which gives
                // RequestError. It is true only when sending succeeded and BinaryToResponse then
                // threw, which gives ResponseError.
                CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
                // Discards any half-filled fields, so a thrown parse never leaves partial data in
                // Response.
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
                // The write leaves the position at the end, and Deserialize reads from the current
                // position, so the rewind to 0 is required.
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                ms.Seek(0, SeekOrigin.Begin);
                Response.Deserialize(ms);
            }

            return Response;
        }

        sealed class REQUEST
        {
            public UInt32 Reserved { get; set; }

            public REQUEST()
            {
                Reserved = 0;
            }

            /// <summary>
            /// The request body is only 4 zero bytes.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // BinaryWriter writes a UInt32 as 4 little-endian bytes, so changing Reserved's
                // type changes the request length.
                writer.Write(Reserved);
            }
        }

        public class RESPONSE
        {
            public byte Result { get; set; }
            public byte TermMode { get; set; }
            public UInt16 Reserved1 { get; set; }
            public byte RegisteredInfo { get; set; }
            public byte EthLinkUp { get; set; }
            public UInt16 EthSpdDpx { get; set; }
            public byte MultipleMode { get; set; }
            public byte AuthMode { get; set; }
            public string SelfAddr { get; set; }
            public string MainVersion { get; set; }
            public byte[] Reserved2 { get; set; }
            public string BootVersion { get; set; }
            public byte RcvBcStatus { get; set; }
            public byte MtMode { get; set; }
            public string MstAddr { get; set; }
            public UInt32 Reserved3 { get; set; }

            public RESPONSE()
            {
                Result = 0;
                TermMode = 0;
                Reserved1 = 0;
                RegisteredInfo = 0;
                EthLinkUp = 0;
                EthSpdDpx = 0;
                MultipleMode = 0;
                AuthMode = 0;
                SelfAddr = "";
                MainVersion = "";
                // Starts as 32 zero bytes, the same size as the reserved block read from the
                // reply.
                Reserved2 = new byte[32];
                BootVersion = "";
                RcvBcStatus = 0;
                MtMode = 0;
                MstAddr = "";
                Reserved3 = 0;
            }

            /// <summary>
            /// The fixed layout is 124 bytes: 12 bytes of flags, 6 for the own MAC, 32 + 32 + 32
            /// for main version, reserved and boot version, 2 for status and mode, 6 for the master
            /// MAC, then 4 reserved. A shorter body throws, and Execute reports false.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                // ReadBytes returns fewer bytes at the end of the stream without throwing, and
                // only the fixed-size reads throw. For a 100-byte body: flags use bytes 0–9, the
                // MAC 10–15, and the main version and reserved block 16–79. BootVersion then gets
                // only 20 bytes, and RcvBcStatus throws.
                BinaryReader reader = new BinaryReader(ms);
                Result = reader.ReadByte();
                TermMode = reader.ReadByte();
                Reserved1 = reader.ReadUInt16();
                RegisteredInfo = reader.ReadByte();
                EthLinkUp = reader.ReadByte();
                EthSpdDpx = reader.ReadUInt16();
                MultipleMode = reader.ReadByte();
                AuthMode = reader.ReadByte();
                byte[] macAddress = reader.ReadBytes(6);
                SelfAddr = RenroNor.common.Convert.MacAddrToString(macAddress);
                // Version fields are fixed 32-byte ASCII padded with NUL. Trim removes NUL from
                // both ends, so the result holds only the text.
                MainVersion = Encoding.ASCII.GetString(reader.ReadBytes(32)).Trim('\0');
                Reserved2 = reader.ReadBytes(32);
                BootVersion = Encoding.ASCII.GetString(reader.ReadBytes(32)).Trim('\0');
                RcvBcStatus = reader.ReadByte();
                MtMode = reader.ReadByte();
                byte[] mstAddr = reader.ReadBytes(6);
                MstAddr = RenroNor.common.Convert.MacAddrToString(mstAddr);
                // Reserved3 fills bytes 120–123 and is the last field read. Any bytes after offset
                // 124 are ignored.
                Reserved3 = reader.ReadUInt32();
            }
        }
    }
}
