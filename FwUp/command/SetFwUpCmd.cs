/*
 * Builds and sends the basic firmware-update command for one chunk of an image. Execute fills a
 * REQUEST, serializes it to a 1032-byte body (two Int16s, an Int32 length and the chunk padded to
 * 1024 bytes) and passes it to the base Command's MultiExecute with the node list, adapter index
 * and timeout. CmdBodyChk parses each reply into a RESPONSE, fails it unless Result is 0, and
 * otherwise uses the base check. MainWindow uses this command for images of 851968 bytes or less
 * and SetFwUpExCmd for larger ones.
 */
using System;
using System.IO;

using RenroNor.command;

namespace FwUp.command
{
    class SetFwUpCmd : Command
    {
        /// <summary>
        /// SetFWUpコマンド要求
        /// </summary>
        private class REQUEST
        {
            /// <summary>
            /// SecNum carries the chunk index. NextFlg is 1 while more chunks follow and 0 on a
            /// block's last chunk.
            /// </summary>
            public Int16 SecNum { get; set; }

            public Int16 NextFlg { get; set; }

            /// <summary>
            /// Number of valid bytes in Data. It must not exceed Data's length or 1024, because
            /// Serialize writes exactly that many bytes and pads the rest.
            /// </summary>
            public Int32 Length { get; set; }

            public Byte[] Data { get; set; }

            public REQUEST()
            {
                this.SecNum = 0;
                this.NextFlg = 0;
                this.Length = 0;
                this.Data = null;
            }

            /// <summary>
            /// Writes in little-endian order through a BinaryWriter that is never disposed, so the
            /// caller's MemoryStream stays open for ToArray. For Length 452 the output is 8 header
            /// bytes, 452 data bytes and 572 bytes of 0xFF, 1032 bytes in all.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                Byte pad = 0xff;

                writer.Write(this.SecNum);
                writer.Write(this.NextFlg);
                writer.Write(this.Length);
                writer.Write(this.Data, 0, this.Length);
                // A Length of 1024 needs no padding, while a Length of 0 writes 1024 pad bytes.
                if (this.Length != 1024)
                {
                    for (int i = 0; i < (1024 - this.Length); i++)
                        writer.Write(pad);
                }
            }
        }

        /// <summary>
        /// SetFWUpコマンド応答
        /// </summary>
        public class RESPONSE
        {
            /// <summary>
            /// CmdBodyChk treats 0 as success. Any other value fails the reply, including -1 for a
            /// body too short to hold Result.
            /// </summary>
            public Int32 Result { get; set; }

            public RESPONSE()
            {
                this.Result = 0;
            }

            /// <summary>
            /// Result is a little-endian 32-bit integer. A shorter body throws EndOfStreamException.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                this.Result = reader.ReadInt32();
            }
        }

        /// <summary>
        /// 要求コマンドID
        /// </summary>
        public override ushort VendorCommandID_Req
        {
            get
            {
                // Request and reply command IDs for this command. The extended variant has its own
                // pair.
                return 0x6011;
            }
        }

        /// <summary>
        /// 応答コマンドID
        /// </summary>
        public override ushort VendorCommandID_Res
        {
            get
            {
                return 0x6012;
            }
        }

        /// <summary>
        /// RESPONSEデータクラス
        /// </summary>
        public RESPONSE Response { get; set; }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="SendIp"></param>
        /// <param name="SendPort"></param>
        /// <param name="RecivePort"></param>
        public SetFwUpCmd(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            // Starts with a zero-Result response so Response is never null before a send.
            this.Response = new RESPONSE();
        }

        /// <summary>
        /// コマンド送信（外部参照）
        /// </summary>
        /// <param name="PlcMacAddress"></param>
        /// <param name="Response"></param>
        /// <param name="FilePath"></param>
        public bool Execute(string PlcMacAddress, Int16 seqNum, Int16 nextFlg, Int32 length, byte[] data, System.Collections.Generic.List<string> nodeList, int index, int timeout)
        {
            bool result = false;

            // Stores the command name in the base's LastCommand before each send.
            LastCommand = "fwUpdate";

            RESPONSE tmpResponse = new RESPONSE();
            // Once the send returns, the private overload's out value replaces Response.
            result = this.Execute(PlcMacAddress, out tmpResponse, seqNum, nextFlg, length, data, nodeList, index, timeout);
            this.Response = tmpResponse;
            return result;
        }

        /// <summary>
        /// コマンド送信（内部処理）
        /// </summary>
        /// <param name="PlcMacAddress"></param>
        /// <param name="Response"></param>
        /// <param name="FilePath"></param>
        private bool Execute(string PlcMacAddress, out RESPONSE Response, Int16 seqNum, Int16 nextFlg, Int32 length, byte[] data, System.Collections.Generic.List<string> nodeList, int index, int timeout)
        {
            bool result = false;
            Response = new RESPONSE();
            try
            {
                // Data is assigned by reference, so the caller's buffer must still hold the chunk
                // when it is serialized just below.
                REQUEST Request = new REQUEST();
                Request.SecNum = seqNum;
                Request.NextFlg = nextFlg;
                Request.Length = length;
                Request.Data = data;

                // Serialization runs inside the try, so a Length larger than the data array ends
                // in a false result and does not throw to the caller.
                byte[] cmd = RequestToBinary(Request);

                // A null or empty MAC sends directly; a MAC relays each send through that modem.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    // MainWindow passes a null MAC, so its updates always take this direct branch.
                    result = base.MultiExecute(cmd, nodeList, index, timeout);
                }
                else
                {
                    result = base.MultiExecute(PlcMacAddress, cmd, nodeList, index, timeout);
                }
            }
            catch
            {
                // Any exception while building or sending the request gives false and an empty
                // response.
                result = false;
                Response = new RESPONSE();
            }
            return result;
        }

        /// <summary>
        /// 要求データをバイナリコードへ変更
        /// </summary>
        /// <param name="Request"></param>
        /// <returns></returns>
        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] data = null;

            using (MemoryStream m = new MemoryStream())
            {
                Request.Serialize(m);
                // ToArray copies the serialized bytes out before the stream is disposed.
                data = m.ToArray();
            }
            return data;
        }

        /// <summary>
        /// バイナリコードを応答データへ変換
        /// </summary>
        /// <param name="ReciveCommandBody"></param>
        /// <returns></returns>
        private RESPONSE BinaryToResponse(byte[] ReciveCommandBody)
        {
            RESPONSE response = new RESPONSE();

            using (MemoryStream m = new MemoryStream())
            {
                // Copies the body into a stream and rewinds it so Deserialize reads from the
                // start. Any bytes after the first four are ignored.
                m.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                m.Seek(0, SeekOrigin.Begin);
                response.Deserialize(m);
            }

            return response;
        }

        /// <summary>
        /// 応答データのチェック関数
        /// </summary>
        /// <param name="ReciveCommandBody"></param>
        /// <returns></returns>
        public override bool CmdBodyChk(byte[] ReciveCommandBody)
        {
            bool result = true;

            try
            {
                // Replaces Response with the parsed reply, so after a check it reflects the last
                // body received.
                this.Response = BinaryToResponse(ReciveCommandBody);
            }
            catch (EndOfStreamException)
            {
                // A body too short for Result is a failed reply.
                this.Response = new RESPONSE() { Result = -1 };
            }

            // A nonzero Result is treated as a format error before the base checks run.
            if (this.Response.Result != 0)
            {
                result = false;
                // In this case the base class's own body check is skipped.
                this.CommandErrorCode = CommandError.ResponseError;
            }
            else
            {
                // A reply with Result 0 goes on to the base class's body check, and that outcome
                // is returned.
                result = base.CmdBodyChk(ReciveCommandBody);
            }

            return result;
        }
    }
}
