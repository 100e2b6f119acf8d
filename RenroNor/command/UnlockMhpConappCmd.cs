/*
 * Unlocks an adapter by sending a fixed-layout binary request carrying a password and then
 * checking the result byte of a 4-byte reply. The public Execute clears mResponse, records
 * LastCommand and stores the private overload's Response. That overload builds REQUEST, picks the
 * base Execute with or without a target address, and deserializes the reply. A transport failure,
 * a Result other than 0 or 1, or an exception returns false, and the last two also set
 * CommandErrorCode.
 */
using System;
using System.IO;
using RenroNor.common;

namespace RenroNor.command
{
    /// <summary>
    /// Unlocks an adapter with a password, using the same vendor command IDs as
    /// SetConAppRecordParam but a different command type.
    /// </summary>
    class UnlockMhpConappCmd : Command
    {
        /// <summary>
        /// Written only by the constructor and Execute; the Response property exposes it without a
        /// setter, so callers cannot replace it.
        /// </summary>
        private RESPONSE mResponse;

        public override ushort VendorCommandID_Req
        {
            get { return 0xCF51; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xCF52; }
        }
        public RESPONSE Response
        {
            get { return mResponse; }
        }

        public UnlockMhpConappCmd(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            mResponse = new RESPONSE();
        }
        /// <summary>
        /// mResponse is reset first so a failed call never leaves a previous reply visible.
        /// </summary>
        public bool Execute(string PlcMacAddress, string Password)
        {
            mResponse = new RESPONSE();
            LastCommand = "UNLOCK_MHP_CONAPP_CMD";
            RESPONSE Response = new RESPONSE();
            bool ret = Execute(PlcMacAddress, Password, out Response);
            // Published after the exchange, so during a call Response reads as the empty RESPONSE
            // set at the top of Execute.
            mResponse = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string Password, out RESPONSE Response)
        {
            bool ret = false;

            Response = new RESPONSE();
            // The request is built before the try, so only serialization and the exchange are
            // covered by the catch below.
            REQUEST Request = new REQUEST();
            Request.Password = Password;

            try
            {
                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
                // A null or empty address uses the base overload without an address; any other
                // value is passed as the target.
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
                    // Both 0 and 1 are accepted as success; any other Result value counts as
                    // ResponseError.
                    if ((Response.Result != 0) && (Response.Result != 1))
                    {
                        ret = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret is true here only when the exchange succeeded and parsing threw, for example
                // on a reply shorter than 4 bytes, giving ResponseError; earlier exceptions give
                // RequestError.
                CommandErrorCode = ret ? CommandError.ResponseError : CommandError.RequestError;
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
                // The bytes are written, then the stream is rewound so Deserialize reads the four
                // header bytes from position 0.
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                ms.Seek(0, SeekOrigin.Begin);
                Response.Deserialize(ms);
            }
            return Response;
        }
        private class REQUEST
        {
            public Byte CommandType { get; set; }
            public Byte CommandParam { get; set; }
            public ushort Reserved { get; set; }
            public string Password { get; set; }

            public REQUEST()
            {
                // These header values differ from the 0x11 and 1 that SetConAppRecordParam sends
                // under the same command IDs.
                CommandType = 0xFF;
                CommandParam = 2;
                Reserved = 0;
                Password = "";
            }

            /// <summary>
            /// Layout: type, param, 2 reserved bytes, then a 32-byte password field and a final 0
            /// byte. An empty password fills the field with 0xFF. A password of n characters gets
            /// 32 - n zero bytes plus the terminator, and one longer than 32 gets none.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                writer.Write(CommandType);
                writer.Write(CommandParam);
                // Reserved is a ushort, so it adds 2 bytes and puts the password field at byte
                // offset 4.
                writer.Write(Reserved);
                if (Password.Length == 0)
                {
                    for (int i = 0; i < 32; i++)
                    {
                        writer.Write((Byte)0xFF);
                    }
                }
                else
                {
                    // Example: "abc" gives 4 header bytes, 3 password bytes, 29 zero bytes and the
                    // final 0, which is 37 bytes; an empty password also totals 37 (4 + 32 + 1).
                    writer.Write(Password.ToCharArray());
                    for (int i = 0; i < (32 - Password.Length); i++)
                    {
                        writer.Write((Byte)0x0);
                    }
                }
                // This terminating zero is written after the password field in both branches.
                writer.Write((Byte)0x0);
            }
        }
        public class RESPONSE
        {
            public Byte CommandType { get; set; }
            public Byte CommandParam { get; set; }
            public Byte Result { get; set; }
            public Byte NodeType { get; set; }

            public RESPONSE()
            {
                CommandType = 0;
                CommandParam = 0;
                Result = 0;
                NodeType = 0;
            }
            /// <summary>
            /// Reads exactly four bytes. A shorter reply throws from ReadByte, which the caller
            /// catches and reports as ResponseError.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                CommandType = reader.ReadByte();
                CommandParam = reader.ReadByte();
                // The caller treats both 0 and 1 in this byte as success.
                Result = reader.ReadByte();
                NodeType = reader.ReadByte();
            }
        }
    }

}
