/*
 * Sends a text command that carries a notch map to a device and reports, in one blocking call,
 * whether the device answered with an error. The public Execute records the command text, runs the
 * private overload and publishes its reply in Response. The private overload builds a
 * space-separated command line, sends it with or without a target address through the base class
 * and reads the whole reply back as text.
 */
using System;
using System.IO;

namespace RenroNor.command
{
    class SetNot2To28 : Command
    {
        public override ushort VendorCommandID_Req
        {
            get { return 0xdff1; }
        }
        public override ushort VendorCommandID_Res
        {
            get { return 0xdff2; }
        }
        public RESPONSE Response { get; set; }

        public SetNot2To28(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            Response = new RESPONSE();
        }
        /// <summary>
        /// Response is replaced on every call, with an empty RESPONSE if the exchange threw.
        /// </summary>
        public bool Execute(string PlcMacAddress, string NotchMap)
        {
            LastCommand = "uf_not2to28 set";
            RESPONSE Response = new RESPONSE();
            bool ret = Execute(PlcMacAddress, NotchMap, out Response);
            this.Response = Response;
            return ret;
        }
        private bool Execute(string PlcMacAddress, string NotchMap, out RESPONSE Response)
        {
            bool ret = false;
            Response = new RESPONSE();

            try
            {
                REQUEST Request = new REQUEST();
                Request.NotchMap = NotchMap;

                byte[] SendCommandBody = RequestToBinary(Request);
                byte[] ReciveCommandBody;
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
                    // Only a reply that is exactly ERROR once trailing NULs are removed counts as
                    // failure; any other text, including an empty reply or one ending in a line
                    // break, counts as success.
                    if ("ERROR" == Response.Result)
                    {
                        ret = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // ret is true here only when the send succeeded and decoding the reply threw.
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
			public string CmdName { get; set; }
			public string NotchMap { get; set; }
			public string MapIndex { get; set; }

            public REQUEST()
            {
                CmdName = "uf_not2to28 set";
                NotchMap = "";
                MapIndex = "0";
            }
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                // Example: NotchMap "abc" gives "uf_not2to28 set abc 0"; a null NotchMap joins as
                // empty text, leaving two spaces before the 0.
                string Message = CmdName + " " + NotchMap + " " + MapIndex;
                // Writes the characters as raw UTF-8 with no length prefix or terminator, unlike
                // BinaryWriter.Write(string).
                writer.Write(Message.ToCharArray());
            }
        }
        public class RESPONSE
        {
            public string Result { get; set; }

            public RESPONSE()
            {
                Result = "";
            }
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                // The byte length is used as a character count; with multi-byte UTF-8 text,
                // ReadChars just returns fewer characters.
                int Length = (int)ms.Length;
                Result = new String(reader.ReadChars(Length));
                // Strips trailing NUL characters so the comparison with ERROR sees only the text.
                Result = Result.TrimEnd('\0');
            }
        }
    }
}
