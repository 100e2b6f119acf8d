/*
 * Sends a terminal name to a device as a parameter write and reports, in one blocking call,
 * whether the device accepted it. The public Execute records the command name, runs the private
 * overload and copies its reply into Response. The private overload serializes a REQUEST, sends it
 * with or without a target address through the base class and decodes a 4-byte RESPONSE; a
 * non-zero Result counts as failure.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    class SetFlashParam : Command
    {
        public override ushort VendorCommandID_Req
        {
            get { return 0xA491; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xA492; }
        }
        public RESPONSE Response { get; set; }

        public SetFlashParam(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        /// <summary>
        /// Returns true only if the exchange succeeded and the device's Result is 0; Response is
        /// replaced on every call, with an empty RESPONSE after an exception.
        /// </summary>
        public bool Execute(string PlcMacAddress, string TerminalName)
        {
            LastCommand = "SET_FLASHPARAM";
            RESPONSE Response = new RESPONSE();
            bool ret = Execute(PlcMacAddress, TerminalName, out Response);
            this.Response = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string TerminalName, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                // A null name makes ToCharArray throw in Serialize, which the catch below reports
                // as RequestError.
                Request.TermName = TerminalName;

                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
                // A null or empty target address sends through the base overload that takes no
                // address.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    ret = Execute(SendCommandBody, out ReciveCommandBody);
                }
                else
                {
                    ret = Execute(PlcMacAddress, SendCommandBody, out ReciveCommandBody);
                }

                if (ret)
                {
                    Response = BinaryToResponse(ReciveCommandBody);
                    if (Response.Result != 0)
                    {
                        ret = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret is true here only when the send succeeded and decoding the reply threw, so
                // that case is reported as a reply error.
                this.CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
                ret = false;
                Response = new RESPONSE();
            }

            return ret;
        }
        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] Msg = null;
            using (MemoryStream ms = new MemoryStream())
            {
                Request.Serialize(ms);
                Msg = ms.ToArray();
            }
            return Msg;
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
        private class REQUEST
        {
			public ushort VenderCode { get; set; }
			public ushort AdpVersion { get; set; }
			public uint ParamCode { get; set; }
			public uint UserParamSize { get; set; }
			public string TermName { get; set; }
			public Byte Padding { get; set; }

            public REQUEST()
            {
                // Fixed header: two ushorts and two uints, 12 little-endian bytes ahead of the
                // name field.
                VenderCode = 0x01;
                AdpVersion = 0x0130;
                ParamCode = 0x3;
                UserParamSize = 0x20;
                TermName = "";
                Padding = 0x00;
            }
            /// <summary>
            /// The fixed header is followed by the name as characters and zero padding up to 1024
            /// bytes in total for the name field. BinaryWriter's char write uses UTF-8, so the
            /// padding counts the name's UTF-8 bytes. A name longer than 1024 bytes gets no
            /// padding.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(this.VenderCode);
                writer.Write(this.AdpVersion);
                writer.Write(this.ParamCode);
                writer.Write(this.UserParamSize);
                writer.Write(TermName.ToCharArray());
                // Example: "ABC" writes 3 bytes and then 1021 zeros, so the whole body is 12 +
                // 1024 = 1036 bytes.
                for (int i = 0; i < 1024 - System.Text.Encoding.UTF8.GetByteCount(TermName); i++)
                {
                    writer.Write(Padding);
                }
            }
        }
        /// <summary>
        /// The reply is a Result byte and three reserved bytes; ReadBytes returns fewer than three
        /// without throwing on a short reply, while an empty reply makes ReadByte throw.
        /// </summary>
        public class RESPONSE
        {
            public System.Byte Result { get; set; }
			public byte[] Reserved { get; set; }
            public RESPONSE()
            {
                Result = 0;
                Reserved = new byte[3];
            }
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                Result = reader.ReadByte();
                Reserved = reader.ReadBytes(3);
            }
        }
    }
}
