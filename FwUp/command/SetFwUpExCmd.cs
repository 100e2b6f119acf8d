/*
 * Builds and sends the extended firmware-update command that MainWindow uses for images larger
 * than 851968 bytes. The flow matches SetFwUpCmd: fill a REQUEST, serialize it, send it through
 * the base Command's MultiExecute, then parse and check each reply in CmdBodyChk. The request adds
 * a block-area number and a CRC, making a 1040-byte body. The reply carries ErrNo and FirmStatus
 * after Result, but only Result decides whether a reply passes.
 */
using System;
using System.IO;

using RenroNor.command;

namespace FwUp.command
{
    class SetFwUpExCmd : Command
    {
        /// <summary>
        /// SetFWUpExコマンド要求
        /// </summary>
        private class REQUEST
        {
            /// <summary>
            /// SecNum keeps counting across both block areas, so the first chunk of area 2 has
            /// sequence number 832.
            /// </summary>
            public Int16 SecNum { get; set; }

            public Int16 NextFlg { get; set; }

            public Int32 Length { get; set; }

            /// <summary>
            /// BlockArea is 1 for chunks within the first 851968 bytes of the image and 2 for
            /// chunks after that.
            /// </summary>
            public Int32 BlockArea { get; set; }

            /// <summary>
            /// Holds the raw running CRC on middle chunks and the complemented, finished CRC-32 on
            /// the last chunk of each block, both as computed by the caller.
            /// </summary>
            public UInt32 Crc { get; set; }

            public Byte[] Data { get; set; }

            public REQUEST()
            {
                this.SecNum = 0;
                this.NextFlg = 0;
                this.Length = 0;
                this.BlockArea = 0;
                this.Crc = 0;
                this.Data = null;
            }

            /// <summary>
            /// Writes little-endian SecNum, NextFlg, Length, BlockArea and Crc (16 header bytes),
            /// then Length data bytes padded with 0xFF to 1024. For Length 452 that gives 16 + 452
            /// + 572 = 1040 bytes.
            /// </summary>
            public void Serialize(MemoryStream ms)
            {
                BinaryWriter writer = new BinaryWriter(ms);
                Byte pad = 0xff;

                writer.Write(this.SecNum);
                writer.Write(this.NextFlg);
                writer.Write(this.Length);
                writer.Write(this.BlockArea);
                writer.Write(this.Crc);
                writer.Write(this.Data, 0, this.Length);
                // Exactly 1024 bytes needs no padding. Length must not exceed 1024 or the length
                // of Data.
                if (this.Length != 1024)
                {
                    for (int i = 0; i < (1024 - this.Length); i++)
                        writer.Write(pad);
                }
            }
        }

        public class RESPONSE
        {
            public Int32 Result { get; set; }

            /// <summary>
            /// ErrNo and FirmStatus are parsed but not checked by CmdBodyChk, where only Result
            /// affects the outcome.
            /// </summary>
            public Int32 ErrNo { get; set; }

            public Int32 FirmStatus { get; set; }
            public RESPONSE()
            {
                this.Result = 0;
                ErrNo = 0;
                FirmStatus = 0;
            }

            /// <summary>
            /// Result, ErrNo and FirmStatus are three little-endian 32-bit integers. A shorter body
            /// throws EndOfStreamException.
            /// </summary>
            public void Deserialize(MemoryStream ms)
            {
                BinaryReader reader = new BinaryReader(ms);
                this.Result = reader.ReadInt32();
                ErrNo = reader.ReadInt32();
                FirmStatus = reader.ReadInt32();
            }
        }

        /// <summary>
        /// 要求コマンドID
        /// </summary>
        public override ushort VendorCommandID_Req
        {
            get
            {
                // This ID pair is separate from SetFwUpCmd's 0x6011 and 0x6012.
                return 0x6021;
            }
        }

        /// <summary>
        /// 応答コマンドID
        /// </summary>
        public override ushort VendorCommandID_Res
        {
            get
            {
                return 0x6022;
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
        public SetFwUpExCmd(string SendIp, int SendPort, int RecivePort)
            : base(SendIp, SendPort, RecivePort)
        {
            // Starts with an all-zero response so Response is never null before a send.
            this.Response = new RESPONSE();
        }

        /// <summary>
        /// コマンド送信（外部参照）
        /// </summary>
        /// <param name="PlcMacAddress"></param>
        /// <param name="Response"></param>
        /// <param name="FilePath"></param>
        public bool Execute(string PlcMacAddress, Int16 seqNum, Int16 nextFlg, Int32 length, int blockArea, UInt32 crc, byte[] data, System.Collections.Generic.List<string> nodeList, int index, int timeout)
        {
            bool result = false;

            // Stores the command name in the base's LastCommand before each send.
            LastCommand = "fwUpdateEx";

            RESPONSE tmpResponse = new RESPONSE();
            result = this.Execute(PlcMacAddress, out tmpResponse, seqNum, nextFlg, length, blockArea, crc, data, nodeList, index, timeout);
            this.Response = tmpResponse;
            return result;
        }

        /// <summary>
        /// コマンド送信（内部処理）
        /// </summary>
        /// <param name="PlcMacAddress"></param>
        /// <param name="Response"></param>
        /// <param name="FilePath"></param>
        private bool Execute(string PlcMacAddress, out RESPONSE Response, Int16 seqNum, Int16 nextFlg, Int32 length, int blockArea, UInt32 crc, byte[] data, System.Collections.Generic.List<string> nodeList, int index, int timeout)
        {
            bool result = false;
            Response = new RESPONSE();
            try
            {
                REQUEST Request = new REQUEST();
                Request.SecNum = seqNum;
                Request.NextFlg = nextFlg;
                Request.Length = length;
                // blockArea and crc go into the request exactly as given. This class neither
                // computes nor checks them.
                Request.BlockArea = blockArea;
                Request.Crc = crc;
                Request.Data = data;

                byte[] cmd = RequestToBinary(Request);

                // MainWindow always passes null here, so its updates take the direct MultiExecute
                // branch.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    result = base.MultiExecute(cmd, nodeList, index, timeout);
                }
                else
                {
                    result = base.MultiExecute(PlcMacAddress, cmd, nodeList, index, timeout);
                }
            }
            catch
            {
                // Any exception while building or sending the request, such as a Length larger
                // than the data array, gives false and an empty response.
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
                // Rewinds so Deserialize reads from the start. Any bytes after the first 12 are
                // ignored.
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
                // Replaces Response with the parsed reply, so ErrNo and FirmStatus from the last
                // body stay readable after the check.
                this.Response = BinaryToResponse(ReciveCommandBody);
            }
            catch (EndOfStreamException)
            {
                // A body too short for the three fields is a failed reply.
                this.Response = new RESPONSE() { Result = -1 };
            }

            // A nonzero Result, including -1 from a body that was too short, fails the reply and
            // skips the base check.
            if (this.Response.Result != 0)
            {
                result = false;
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
