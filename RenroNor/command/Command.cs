/*
 * Base class for device commands sent over UDP. A subclass supplies a request body and its vendor
 * command IDs. The base wraps the body in a 14-byte data header and a 16-byte command header,
 * sends it through its Udp object, then checks and strips the same headers from the reply so that
 * only the response body is returned. The remote variant drops the first two bytes of that frame,
 * places it after a remote request header addressed to a relay MAC, and wraps the result in outer
 * headers; the reply is unwrapped through the same three layers. The multi-send methods point the
 * ARP entry for the send IP at each node MAC before each send, then count replies in receive
 * callbacks until every node has answered or the timeout passes.
 */
using RenroNor.common;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;

namespace RenroNor.command
{
    /// <summary>
    /// PLC装置制御コマンド基本クラスです。
    /// </summary>
    public class Command
    {
        #region データヘッダの定義

        /// <summary>
        /// データヘッダの定義
        /// </summary>
        public class DATA_HEADER
        {
            /// <summary>
            /// 予約領域1
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Reserved1 { get; set; }
            /// <summary>
            /// フォーマット表示コード主
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint FormatIndicationCodeMain { get; set; }
            /// <summary>
            /// フォーマット表示コード副
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint FormatIndicationCodeSub { get; set; }
            /// <summary>
            /// 通知先
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte NotifiedTask { get; set; }
            /// <summary>
            /// 予約領域2
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte Reserved2 { get; set; }
            /// <summary>
            /// データ長
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Length { get; set; }

            /// <summary>
            /// データヘッダサイズ取得
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int Size { get { return 14; } }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public DATA_HEADER()
            {
                // These defaults are the values CheckReciveData requires in every reply: both
                // format codes and NotifiedTask 0x03 are compared exactly. The two reserved fields
                // are written as zero and are not checked on receipt. Length stays 0 until
                // DataHeaderToBinary sets it.
                Reserved1 = 0x0;
                FormatIndicationCodeMain = 0xAAAAAAAA;
                FormatIndicationCodeSub = 0xAAFFAAFF;
                NotifiedTask = 0x03;
                Reserved2 = 0x0;
                Length = 0x0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">出力先</param>
            public void Serialize(System.IO.MemoryStream ms)
            {
                // Fields are written in declaration order with BinaryWriter's little-endian
                // encoding, giving 2+4+4+1+1+2 = 14 bytes, the value Size reports. The writer is
                // not disposed here, so the caller's stream stays open for ToArray.
                System.IO.BinaryWriter wr = new System.IO.BinaryWriter(ms);

                wr.Write(Reserved1);
                wr.Write(FormatIndicationCodeMain);
                wr.Write(FormatIndicationCodeSub);
                wr.Write(NotifiedTask);
                wr.Write(Reserved2);
                // Length counts the bytes that follow this header, that is the command header plus
                // the body; for a 4-byte body this is 16 + 4 = 20.
                wr.Write(Length);
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">入力元</param>
            public void Deserialize(System.IO.MemoryStream ms)
            {
                // Reads the same 14-byte layout back. A source shorter than 14 bytes makes the
                // reader throw EndOfStreamException, which CheckReciveData catches and reports as
                // a failed check.
                System.IO.BinaryReader rd = new System.IO.BinaryReader(ms);

                Reserved1 = rd.ReadUInt16();
                FormatIndicationCodeMain = rd.ReadUInt32();
                FormatIndicationCodeSub = rd.ReadUInt32();
                NotifiedTask = rd.ReadByte();
                Reserved2 = rd.ReadByte();
                Length = rd.ReadUInt16();
            }
        }

        #endregion

        #region コマンドヘッダの定義

        /// <summary>
        /// コマンドヘッダの定義
        /// </summary>
        public class COMMAND_HEADER
        {
            /// <summary>
            /// コマンドID
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort CommandID { get; set; }
            /// <summary>
            /// トランザクションID
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort TransactionID { get; set; }
            /// <summary>
            /// コマンド長
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint CommandLength { get; set; }
            /// <summary>
            /// ベンダID
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint VendorID { get; set; }
            /// <summary>
            /// ベンダコマンドID
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort VendorCommandID { get; set; }
            /// <summary>
            /// ベンダバージョン
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort VendorVersion { get; set; }

            /// <summary>
            /// データサイズ取得
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int Size { get { return 16; } }
            /// <summary>
            /// データサイズ取得
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int Offset { get { return 8; } }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public COMMAND_HEADER()
            {
                // VendorID is the fixed value CheckReciveData demands in every reply.
                // CommandHeaderToBinary never sets TransactionID or VendorVersion, so they stay
                // zero in every frame built there, and neither is checked on receipt.
                CommandID = 0x0;
                TransactionID = 0x0;
                CommandLength = 0x0;
                VendorID = 0x0B506017;
                VendorCommandID = 0x0;
                VendorVersion = 0x0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">出力先</param>
            public void Serialize(System.IO.MemoryStream ms)
            {
                // Writes 2+2+4+4+2+2 = 16 bytes, little-endian, matching Size. The first 8 bytes
                // (both IDs and CommandLength) are what Offset counts, and CommandLength covers
                // everything after them.
                System.IO.BinaryWriter wr = new System.IO.BinaryWriter(ms);

                wr.Write(CommandID);
                wr.Write(TransactionID);
                wr.Write(CommandLength);
                wr.Write(VendorID);
                wr.Write(VendorCommandID);
                wr.Write(VendorVersion);
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">入力元</param>
            public void Deserialize(System.IO.MemoryStream ms)
            {
                // Needs 16 bytes in the stream. BinaryToCommandHeader passes the datagram starting
                // at offset 14, so a datagram shorter than 30 bytes throws here.
                System.IO.BinaryReader rd = new System.IO.BinaryReader(ms);

                CommandID = rd.ReadUInt16();
                TransactionID = rd.ReadUInt16();
                CommandLength = rd.ReadUInt32();
                VendorID = rd.ReadUInt32();
                VendorCommandID = rd.ReadUInt16();
                VendorVersion = rd.ReadUInt16();
            }
        }

        #endregion

        #region リモートコマンドリクエストの定義

        /// <summary>
        /// リモートコマンドリクエストの定義
        /// </summary>
        public class REMOTE_REQUEST
        {
            /// <summary>
            /// 予約領域1
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint Reserved1 { get; set; }
            /// <summary>
            /// ANW端末のMACアドレス
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public string PLCMACAddress { get; set; }
            /// <summary>
            /// 待ち時間
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort waitTime { get; set; }
            /// <summary>
            /// 予約領域2
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint Reserved2 { get; set; }
            /// <summary>
            /// データサイズ
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint comLength { get; set; }

            /// <summary>
            /// データサイズ取得
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int Size { get { return 20; } }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public REMOTE_REQUEST()
            {
                // Reserved2 and comLength are left at zero here, and RemoteRepuestToBinary then
                // sets comLength to the size of the inner frame. It leaves waitTime at 30, so
                // every remote request built there carries that value.
                Reserved1 = 0x0;
                PLCMACAddress = "";
                waitTime = 30;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">出力先</param>
            public void Serialize(System.IO.MemoryStream ms)
            {
                // The layout is a 4-byte Reserved1, the MAC bytes from MacAddrToBytes, a 2-byte
                // waitTime, a 4-byte Reserved2 and a 4-byte comLength. That totals the 20 bytes
                // Size reports only when the MAC converts to exactly 6 bytes.
                System.IO.BinaryWriter wr = new System.IO.BinaryWriter(ms);

                wr.Write(Reserved1);
                wr.Write(common.Convert.MacAddrToBytes(PLCMACAddress));
                wr.Write(waitTime);
                wr.Write(Reserved2);
                wr.Write(comLength);
            }
        }

        #endregion

        #region リモートコマンドレスポンスの定義

        /// <summary>
        /// リモートコマンドレスポンスの定義
        /// </summary>
        public class REMOTE_RESPONSE
        {
            /// <summary>
            /// 処理結果
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte Result { get; set; }
            /// <summary>
            /// 予約領域1
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte Reserved1 { get; set; }
            /// <summary>
            /// 予約領域2
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Reserved2 { get; set; }
            /// <summary>
            /// ANW端末のMACアドレス
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public string PLCMACAddress { get; set; }
            /// <summary>
            /// 予約領域3
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Reserved3 { get; set; }
            /// <summary>
            /// 予約領域4
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint Reserved4 { get; set; }
            /// <summary>
            /// データサイズ
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public uint comLength { get; set; }

            /// <summary>
            /// データサイズ取得
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int Size { get { return 20; } }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public REMOTE_RESPONSE()
            {
                Result = 0;
                Reserved1 = 0;
                Reserved2 = 0;
                PLCMACAddress = "";
                Reserved3 = 0;
                Reserved4 = 0;
                comLength = 0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">入力元</param>
            public void Deserialize(System.IO.MemoryStream ms)
            {
                // Reads exactly 20 bytes: 1+1+2 for Result and the first two reserved fields, 6
                // raw MAC bytes turned into a string, then 2+4+4. ReadBytes(6) returns fewer bytes
                // instead of throwing at the end of the stream, but for input under 20 bytes the
                // fixed-width reads that follow still throw.
                System.IO.BinaryReader rd = new System.IO.BinaryReader(ms);

                Result = rd.ReadByte();
                Reserved1 = rd.ReadByte();
                Reserved2 = rd.ReadUInt16();
                byte[] MacAddr = rd.ReadBytes(6);
                PLCMACAddress = common.Convert.MacAddrToString(MacAddr);
                Reserved3 = rd.ReadUInt16();
                Reserved4 = rd.ReadUInt32();
                comLength = rd.ReadUInt32();
            }
        }

        #endregion

        #region 補助メソッド

        /// <summary>
        /// DATA_HEADERに SEQUANCE変換処理
        /// </summary>
        /// <param name="Data">SEQUANCE</param>
        /// <returns>DATA_HEADERに</returns>
        private DATA_HEADER BinaryToDataHeader(byte[] Data)
        {
            // Copies the whole array into a new stream and rewinds it before parsing, and only the
            // first 14 bytes are read. A null array throws NullReferenceException when Data.Length
            // is read, and CheckReciveData catches it.
            DATA_HEADER _ret = new DATA_HEADER();

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                ms.Write(Data, 0, Data.Length);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                _ret.Deserialize(ms);
            }

            return _ret;
        }

        /// <summary>
        /// COMMAND_HEADERに SEQUANCE変換処理
        /// </summary>
        /// <param name="Data">SEQUANCE</param>
        /// <param name="Offset">オフセット</param>
        /// <returns>COMMAND_HEADERに</returns>
        private COMMAND_HEADER BinaryToCommandHeader(byte[] Data, int Offset)
        {
            // The Offset parameter here is the size of the data header (14), not
            // COMMAND_HEADER.Offset. Parsing therefore starts at the command header and reads its
            // 16 bytes.
            COMMAND_HEADER _ret = new COMMAND_HEADER();

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                ms.Write(Data, Offset, (Data.Length - Offset));
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                _ret.Deserialize(ms);
            }

            return _ret;
        }

        /// <summary>
        /// REMOTE_RESPONSEに SEQUANCE変換処理
        /// </summary>
        /// <param name="Data">SEQUANCE</param>
        /// <returns>REMOTE_RESPONSEに</returns>
        public REMOTE_RESPONSE BinaryToRemoteResponse(byte[] Data)
        {
            // Expects the body of an outer remote reply after CheckReciveData has removed its data
            // and command headers. Only the first 20 bytes are parsed; the rest is the wrapped
            // inner frame.
            REMOTE_RESPONSE _ret = new REMOTE_RESPONSE();

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                ms.Write(Data, 0, Data.Length);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                _ret.Deserialize(ms);
            }

            return _ret;
        }

        /// <summary>
        /// DATA_HEADERの SEQUANCE変換処理
        /// </summary>
        /// <param name="Length">コマンド実行部のサイズ</param>
        /// <returns>DATA_HEADERのSEQUANCE</returns>
        private byte[] DataHeaderToBinary(int Length)
        {
            // Builds a header with the default constants and the given Length, serializes it and
            // copies the 14 bytes into a Size-length array. Length is cast to ushort, so a value
            // above 65535 wraps; for example, 65536 becomes 0.
            DATA_HEADER _header = new DATA_HEADER();
            byte[] _ret = new byte[_header.Size];

            _header.Length = (ushort)Length;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                _header.Serialize(ms);
                Array.Copy(ms.ToArray(), 0, _ret, 0, ms.Length);
            }

            return _ret;
        }

        /// <summary>
        /// COMMAND_HEADERの SEQUANCE変換処理
        /// </summary>
        /// <param name="CommandID">強制的に0x00f1</param>
        /// <param name="VendorCommandID">コマンドID</param>
        /// <param name="CommandLength">コマンド実行部のサイズ</param>
        /// <returns>COMMAND_HEADERのSEQUANCE</returns>
        private byte[] CommandHeaderToBinary(UInt16 CommandID, UInt16 VendorCommandID, int CommandLength)
        {
            // CommandLength becomes Offset plus the body length, which is the number of bytes
            // after the first 8 of this header; a 4-byte body gives 8 + 4 = 12. Both callers pass
            // CommandID_Req, 0xF001, as CommandID.
            COMMAND_HEADER _header = new COMMAND_HEADER();
            byte[] _ret = new byte[_header.Size];

            _header.CommandID = CommandID;
            _header.CommandLength = (UInt32)(_header.Offset + CommandLength);
            _header.VendorCommandID = VendorCommandID;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                _header.Serialize(ms);
                Array.Copy(ms.ToArray(), 0, _ret, 0, ms.Length);
            }

            return _ret;
        }

        /// <summary>
        /// REMOTE_REQUESTの SEQUANCE変換処理
        /// </summary>
        /// <param name="PlcMacAddress">ANW端末のMACアドレス</param>
        /// <param name="comLength">データサイズ</param>
        /// <returns>REMOTE_REQUESTのSEQUANCE</returns>
        public byte[] RemoteRepuestToBinary(string PlcMacAddress, int comLength)
        {
            // Packs the relay MAC and the inner frame size into a fixed 20-byte array. If
            // serialization yields more than 20 bytes, Array.Copy throws ArgumentException, which
            // MakeSendRemote turns into false. A shorter result leaves trailing zero bytes.
            REMOTE_REQUEST _request = new REMOTE_REQUEST();
            _request.PLCMACAddress = PlcMacAddress;
            _request.comLength = (uint)comLength;

            byte[] _ret = new byte[_request.Size];

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                _request.Serialize(ms);
                Array.Copy(ms.ToArray(), 0, _ret, 0, ms.Length);
            }

            return _ret;
        }
        #endregion

        #region 動作用パラメータ
        /// <summary>
        /// 要求カウンタ保存用
        /// </summary>
        private int RequestCnt;
        /// <summary>
        /// 応答カウンタ保存用
        /// </summary>
        private int ResponceCnt;
        /// <summary>
        /// UDPエラーコード保存用
        /// </summary>
        private SocketError mSocketErrorCode;
        /// <summary>
        /// Udp取得
        /// </summary>
        public Udp Udp { get; }
        /// <summary>
        /// 送信元IPアドレス取得
        /// </summary>
        private string SendIp { get; set; }
        private Data mDataIns = Data.GetInstance;

        /// <summary>
        /// コマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        private UInt16 CommandID_Req { get { return 0xF001; } }
        /// <summary>
        /// コマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        private UInt16 CommandID_Res { get { return 0xF002; } }
        /// <summary>
        /// ベンダコマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        public virtual UInt16 VendorCommandID_Req { get; }
        /// <summary>
        /// ベンダコマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        public virtual UInt16 VendorCommandID_Res { get; }
        /// <summary>
        /// ベンダコマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        private UInt16 VendorCommandID_RmtReq { get { return 0x3001; } }
        /// <summary>
        /// ベンダコマンドID取得
        /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
        /// </summary>
        private UInt16 VendorCommandID_RmtRes { get { return 0x3002; } }

        /// <summary>
        /// UDPエラーコード取得
        /// </summary>
        public System.Net.Sockets.SocketError SocketErrorCode { get { return this.mSocketErrorCode; } }
        /// <summary>
        /// コマンドエラーコード列挙体です。
        /// </summary>
        public enum CommandError
        {
            /// <summary>
            /// 処理完了
            /// </summary>
            Success,
            /// <summary>
            /// 要求エラー
            /// </summary>
            RequestError,
            /// <summary>
            /// 応答エラー
            /// </summary>
            ResponseError,
            /// <summary>
            /// Socket生成エラー
            /// </summary>
            SocketError,
            /// <summary>
            /// タイムアウトエラー
            /// </summary>
            TimeOutError,
            /// <summary>
            /// ユーザに よる キャンセル
            /// </summary>
            Cancel
        }
        /// <summary>
        /// コマンドエラーコード取得
        /// </summary>
        public CommandError CommandErrorCode { get; set; }

        /// <summary>
        /// コマンド名取得
        /// </summary>
        public string LastCommand { get; set; }

        /// <summary>
        /// UDP用イベント取得
        /// </summary>
        private System.Threading.ManualResetEvent ReciveWaitHandle { get; set; }

        #endregion
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="SendIp">送信元IPアドレス</param>
        /// <param name="SendPort">送信先ポート</param>
        /// <param name="RecivePort">受信先ポート</param>
        public Command(string SendIp, int SendPort, int RecivePort)
        {
            // One Udp object is created per command and is shared by every send method and by the
            // receive callbacks. SendIp is kept because the multi-send methods register it against
            // each node MAC in the ARP table.
            this.Udp = new Udp(SendIp, SendPort, RecivePort);
            this.SendIp = SendIp;
        }

        #region ユーザモードコマンド処理

        /// <summary>
        /// 同期コマンド処理
        /// </summary>
        /// <param name="SendCommandBody">コマンド本体(送信)</param>
        /// <param name="ReciveCommandBody">コマンド本体(受信)</param>
        /// <returns>処理結果</returns>
        public bool Execute(byte[] SendCommandBody, out byte[] ReciveCommandBody)
        {
            // Resets the error code so that it describes only this call. MakeSendData fails only
            // by throwing, for example on a null body; that case is reported as RequestError and
            // nothing is sent.
            ReciveCommandBody = null;
            CommandErrorCode = CommandError.Success;

            bool _ret;

            byte[] sdata = null;

            _ret = MakeSendData(SendCommandBody, out sdata);

            if (_ret)
            {
                // Udp.Execute sends the frame and returns one reply. GetResultNormal then judges
                // the outcome from the socket error the Udp object recorded as well as from the
                // returned bytes.
                byte[] _UdpResult = this.Udp.Execute(sdata);
                _ret = GetResultNormal(_UdpResult, out ReciveCommandBody);
            }
            else
            {
                CommandErrorCode = CommandError.RequestError;
            }

            return _ret;
        }

        /// <summary>
        /// 同期コマンド処理
        /// </summary>
        /// <param name="SendCommandBody">コマンド本体(送信)</param>
        /// <param name="ReciveCommandBody">コマンド本体(受信)</param>
        /// <param name="WaitTimeSec">受信待ち時間[秒]</param>
        /// <returns>処理結果</returns>
        public bool Execute(byte[] SendCommandBody, out byte[] ReciveCommandBody, int WaitTimeSec)
        {
            // Identical to the two-argument overload except that WaitTimeSec is passed on to
            // Udp.Execute; the error codes are set the same way afterwards.
            ReciveCommandBody = null;
            CommandErrorCode = CommandError.Success;

            bool _ret;

            byte[] sdata = null;

            _ret = MakeSendData(SendCommandBody, out sdata);

            if (_ret)
            {
                byte[] _UdpResult = this.Udp.Execute(sdata, WaitTimeSec);
                _ret = GetResultNormal(_UdpResult, out ReciveCommandBody);
            }
            else
            {
                CommandErrorCode = CommandError.RequestError;
            }

            return _ret;
        }

        /// <summary>
        /// 非同期コマンド処理
        /// </summary>
        /// <param name="SendCommandBody">コマンド本体(送信)</param>
        /// <param name="nodeList">端末一覧</param>
        /// <param name="Index">ARPテーブル用 Interfaceインデックス番号</param>
        /// <param name="timeout">タイムアウト値</param>
        /// <returns></returns>
        public bool MultiExecute(byte[] SendCommandBody, List<string> nodeList, int Index, int timeout)
        {
            // RequestCnt is the number of replies CmdBodyChk waits for before it signals; a null
            // list throws here, before anything is sent. With an empty list the handle is never
            // set, because the first counted reply makes ResponceCnt 1, which never equals 0, so
            // the call can only end in TimeOutError.
            CommandErrorCode = CommandError.Success;
            RequestCnt = nodeList.Count;
            ResponceCnt = 0;

            bool _ret;

            byte[] sdata = null;
            _ret = MakeSendData(SendCommandBody, out sdata);

            if (_ret)
            {
                // A false from AsyncOpen is returned as it is; no error code is set on this path.
                _ret = Udp.AsyncOpen();

                if (_ret)
                {
                    // The handle starts unsignalled; only CmdBodyChk sets it, when the last
                    // expected reply has been counted.
                    ReciveWaitHandle = new System.Threading.ManualResetEvent(false);

                    foreach (string Mac in nodeList)
                    {
                        // Each pass points the ARP entry for SendIp at the next node's MAC just
                        // before the send. The first failed ARP update ends the loop, so later
                        // nodes receive nothing and the wait is skipped.
                        _ret = this.SetArp(Mac, SendIp, Index);

                        if (!_ret)
                        {
                            CommandErrorCode = CommandError.RequestError;
                            break;
                        }

                        // The outcome of the send is not checked; only replies counted by
                        // CmdBodyChk decide success.
                        Udp.AsyncSned(sdata);
                    }

                    if (_ret)
                    {
                        Udp.AsyncReceive(new System.AsyncCallback(ReceiveCallback));

                        //圧縮or他AGC処理時は長めに設定
                        _ret = ReciveWaitHandle.WaitOne(timeout);

                        // WaitOne takes milliseconds. A false result means fewer than RequestCnt
                        // valid replies were counted before the timeout, possibly because
                        // receiving stopped after an invalid reply.
                        if (!_ret)
                        {
                            CommandErrorCode = CommandError.TimeOutError;
                        }
                    }

                    // Closed on both success and timeout; a pending BeginReceive then ends in
                    // ObjectDisposedException, which ReceiveCallbackCommmon catches, as does a late
                    // Set on the disposed handle.
                    Udp.AsyncClose();
                    ReciveWaitHandle.Dispose();
                }
            }
            else
            {
                // Only an exception inside MakeSendData reaches this branch, before any socket has
                // been opened.
                CommandErrorCode = CommandError.RequestError;
            }

            return _ret;
        }

        /// <summary>
        /// 非同期コマンド受信時処理
        /// </summary>
        /// <param name="ar">非同期受信結果</param>
        private void ReceiveCallback(IAsyncResult ar)
        {
            // AsyncState must be the UdpClient, because the re-arm below passes it again as the
            // state object.
            System.Net.Sockets.UdpClient udp = (System.Net.Sockets.UdpClient)ar.AsyncState;

            // Receiving continues only while ReceiveCallbackCommmon returns true. A reply that
            // fails validation, a socket error or a closed socket ends the chain, so no later
            // replies are read, and MultiExecute's wait then ends only by timeout unless the
            // handle was already set.
            if (ReceiveCallbackCommmon(ar, udp, GetResultNormal))
            {
                udp.BeginReceive(new System.AsyncCallback(ReceiveCallback), udp);
            }
        }
        #endregion

        #region リモートコマンド送受信処理

        /// <summary>
        /// 同期リモートコマンド処理
        /// </summary>
        /// <param name="PlcMacAddress">ANW端末のMACアドレス</param>
        /// <param name="SendCommandBody">コマンド本体(送信)</param>
        /// <param name="ReciveCommandBody">コマンド本体(受信)</param>
        /// <returns></returns>
        public bool Execute(string PlcMacAddress, byte[] SendCommandBody, out byte[] ReciveCommandBody)
        {
            // Same flow as the direct Execute, except that MakeSendRemote wraps the frame for
            // relay through the device at PlcMacAddress and GetResultRemote unwraps the reply.
            ReciveCommandBody = null;
            CommandErrorCode = CommandError.Success;

            bool _ret;

            byte[] sdata = null;

            _ret = MakeSendRemote(PlcMacAddress, SendCommandBody, out sdata);

            if (_ret)
            {
                byte[] _UdpResult = this.Udp.Execute(sdata);
                // GetResultRemote maps every unsuccessful socket result to SocketError, whereas
                // the direct path maps most of them to TimeOutError.
                _ret = GetResultRemote(_UdpResult, out ReciveCommandBody);
            }
            else
            {
                CommandErrorCode = CommandError.RequestError;
            }

            return _ret;
        }

        /// <summary>
        /// 非同期リモートコマンド処理
        /// </summary>
        /// <param name="PlcMacAddress">ANW端末のMACアドレス</param>
        /// <param name="SendCommandBody">コマンド本体(送信)</param>
        /// <param name="nodeList">端末一覧</param>
        /// <param name="Index">ARPテーブル用 Interfaceインデックス番号</param>
        /// <param name="timeout">タイムアウト値</param>
        /// <returns></returns>
        public bool MultiExecute(string PlcMacAddress, byte[] SendCommandBody, List<string> nodeList, int Index, int timeout)
        {
            // Mirrors the direct MultiExecute, using the remote frame and ReceiveCallbackRemote;
            // every node is sent the same relayed frame addressed to PlcMacAddress.
            CommandErrorCode = CommandError.Success;
            RequestCnt = nodeList.Count;
            ResponceCnt = 0;

            bool _ret;

            byte[] sdata = null;
            _ret = MakeSendRemote(PlcMacAddress, SendCommandBody, out sdata);

            if (_ret)
            {
                _ret = Udp.AsyncOpen();

                if (_ret)
                {
                    // Unlike the direct multi-send, receiving starts before sending; the wait
                    // handle is created first because CmdBodyChk calls Set on it.
                    ReciveWaitHandle = new System.Threading.ManualResetEvent(false);
                    Udp.AsyncReceive(new System.AsyncCallback(ReceiveCallbackRemote));

                    foreach (var Mac in nodeList)
                    {
                        _ret = this.SetArp(Mac, SendIp, Index);

                        if (!_ret)
                        {
                            CommandErrorCode = CommandError.RequestError;
                            break;
                        }

                        Udp.AsyncSned(sdata);
                    }

                    if (_ret)
                    {
                        _ret = ReciveWaitHandle.WaitOne(timeout);

                        if (!_ret)
                        {
                            CommandErrorCode = CommandError.TimeOutError;
                        }
                    }

                    Udp.AsyncClose();
                    ReciveWaitHandle.Dispose();
                }
            }
            else
            {
                CommandErrorCode = CommandError.RequestError;
            }

            return _ret;
        }

        /// <summary>
        /// リモートコマンド受信時処理
        /// </summary>
        /// <param name="ar">非同期受信結果</param>
        private void ReceiveCallbackRemote(IAsyncResult ar)
        {
            // Same as ReceiveCallback, but each reply is validated by GetResultRemote and so must
            // carry all three layers.
            System.Net.Sockets.UdpClient udp = (System.Net.Sockets.UdpClient)ar.AsyncState;

            if (ReceiveCallbackCommmon(ar, udp, GetResultRemote))
            {
                udp.BeginReceive(new System.AsyncCallback(ReceiveCallbackRemote), udp);
            }
        }

        #endregion

        #region 応答データ取得処理

        /// <summary>
        /// 応答データ取得処理（リモート以外）
        /// </summary>
        /// <param name="ReciveData">UDP受信データ</param>
        /// <param name="ReciveCommandBody">応答データ本体</param>
        /// <returns>処理結果</returns>
        private bool GetResultNormal(byte[] ReciveData, out byte[] ReciveCommandBody)
        {
            // ReciveCommandBody stays null on every failure path. The Udp object's socket error is
            // copied first, so SocketErrorCode reports the last exchange even when the data check
            // is what fails.
            ReciveCommandBody = null;

            mSocketErrorCode = this.Udp.SocketErrorCode;

            bool _ret;

            if (SocketErrorCode == System.Net.Sockets.SocketError.Success)
            {
                // Compares against the subclass's VendorCommandID_Res, so a reply belonging to a
                // different command is rejected as ResponseError.
                _ret = CheckReciveData(ReciveData, VendorCommandID_Res, out ReciveCommandBody);

                if (!_ret)
                {
                    CommandErrorCode = CommandError.ResponseError;
                }
            }
            else if(SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                //WiSUN連携時にポート競合エラーの可能性が高い（強制リターン終了時などにPLCToolがコネクションを閉じていない）
                CommandErrorCode = CommandError.SocketError;
                _ret = false;
            }
            else
            {
                // Every remaining socket error, not only a timeout, is reported as TimeOutError.
                CommandErrorCode = CommandError.TimeOutError;
                _ret = false;
            }

            return _ret;
        }


        /// <summary>
        /// 応答データ取得処理（リモート）
        /// </summary>
        /// <param name="ReciveData">UDP受信データ</param>
        /// <param name="ReciveCommandBody">応答データ本体</param>
        /// <returns>処理結果</returns>
        private bool GetResultRemote(byte[] ReciveData, out byte[] ReciveCommandBody)
        {
            // Unwraps three layers in order. The outer frame must carry VendorCommandID_RmtRes
            // (0x3002), its body must pass CheckReciveRemote, and the inner frame, with its two
            // leading bytes restored, must carry this command's VendorCommandID_Res. The first
            // layer that fails stops the chain, and any failure gives ResponseError.
            ReciveCommandBody = null;

            mSocketErrorCode = this.Udp.SocketErrorCode;

            bool _ret;

            if (SocketErrorCode == System.Net.Sockets.SocketError.Success)
            { 
                byte[] RemoteData = null;
                _ret = CheckReciveData(ReciveData, VendorCommandID_RmtRes, out RemoteData);

                if (_ret)
                {
                    byte[] rmtRspCommand;
                    // CheckReciveRemote verifies comLength against the bytes actually received and
                    // returns the inner frame rebuilt to full length.
                    _ret = CheckReciveRemote(RemoteData, out rmtRspCommand);

                    if(_ret)
                    {
                        // The inner frame is held to the same rules as a direct reply, including
                        // command ID 0xF002 and the fixed vendor ID.
                        _ret = CheckReciveData(rmtRspCommand, VendorCommandID_Res, out ReciveCommandBody);
                    }
                }

                if (!_ret)
                {
                    CommandErrorCode = CommandError.ResponseError;
                }
            }
            else
            {
                // Unlike GetResultNormal, every unsuccessful socket result here,
                // AddressAlreadyInUse or any other, becomes SocketError.
                CommandErrorCode = CommandError.SocketError;
                _ret = false;
            }

            return _ret;
        }
        #endregion

        #region 送信データ作成処理

        /// <summary>
        /// 送信データ作成処理
        /// </summary>
        /// <param name="CommandBody">コマンド実行部</param>
        /// <param name="Data">送信データ</param>
        /// <returns>処理結果</returns>
        private bool MakeSendData(byte[] CommandBody, out byte[] Data)
        {
            // Any exception while building, such as a null CommandBody, is swallowed and reported
            // as false with Data null.
            bool _ret = false;

            Data = null;

            //dataheader仕様書の並びどおり
            try
            {
                // The command header is built first because the data header's Length depends on
                // its size. For a 4-byte body, CommandLength is 12, the data header Length is 16 +
                // 4 = 20, and Data is 14 + 16 + 4 = 34 bytes.
                byte[] _command = CommandHeaderToBinary(CommandID_Req, VendorCommandID_Req, CommandBody.Length);
                byte[] _header = DataHeaderToBinary(_command.Length + CommandBody.Length);

                Data = new byte[_header.Length + _command.Length + CommandBody.Length];

                // Wire layout: the data header at offset 0, the command header at 14, and the body
                // at 30, the same offset CheckReciveData copies a reply body from.
                System.Array.Copy(_header, 0, Data, 0, _header.Length);
                System.Array.Copy(_command, 0, Data, _header.Length, _command.Length);
                System.Array.Copy(CommandBody, 0, Data, _header.Length + _command.Length, CommandBody.Length);

                _ret = true;
            }
            catch
            {
                Data = null;
            }

            return _ret;
        }

        /// <summary>
        /// 送信データ作成処理（リモート）
        /// </summary>
        /// <param name="PlcMacAddress">ANW端末のMACアドレス</param>
        /// <param name="CommandBody">コマンド実行部</param>
        /// <param name="Data">送信データ</param>
        /// <returns></returns>
        private bool MakeSendRemote(string PlcMacAddress, byte[] CommandBody, out byte[] Data)
        {
            bool _ret = false;

            Data = null;

            try
            {
                // The inner frame is built like a direct frame, and its data header Length still
                // counts the 16-byte command header plus the body.
                byte[] _command = CommandHeaderToBinary(CommandID_Req, VendorCommandID_Req, CommandBody.Length);
                byte[] _header = DataHeaderToBinary(_command.Length + CommandBody.Length);

                // The inner frame drops the first two bytes of the data header (Reserved1), so it
                // starts at the format codes. For a 4-byte body it is 12 + 16 + 4 = 32 bytes.
                // CheckReciveRemote puts two zero bytes back when it unwraps a reply.
                byte[] _innerFrame = new byte[(_header.Length - 2) + _command.Length + CommandBody.Length];

                System.Array.Copy(_header, 2, _innerFrame, 0, _header.Length - 2);
                System.Array.Copy(_command, 0, _innerFrame, _header.Length - 2, _command.Length);
                System.Array.Copy(CommandBody, 0, _innerFrame, (_header.Length - 2) + _command.Length, CommandBody.Length);

                // The 20-byte remote request carries the relay MAC and comLength, the inner frame
                // size (32 in the example above), and comes before the inner frame in a payload of
                // 52 bytes.
                byte[] _request = RemoteRepuestToBinary(PlcMacAddress, _innerFrame.Length);

                byte[] _remotePayload = new byte[_request.Length + _innerFrame.Length];

                System.Array.Copy(_request, 0, _remotePayload, 0, _request.Length);
                System.Array.Copy(_innerFrame, 0, _remotePayload, _request.Length, _innerFrame.Length);

                // The outer headers wrap the payload using VendorCommandID_RmtReq (0x3001):
                // CommandLength is 8 + 52 = 60, the data header Length is 16 + 52 = 68, and the
                // datagram is 14 + 16 + 52 = 82 bytes.
                byte[] _outerCommand = CommandHeaderToBinary(CommandID_Req, VendorCommandID_RmtReq, _remotePayload.Length);
                byte[] _outerHeader = DataHeaderToBinary(_outerCommand.Length + _remotePayload.Length);

                Data = new byte[_outerHeader.Length + _outerCommand.Length + _remotePayload.Length];

                System.Array.Copy(_outerHeader, 0, Data, 0, _outerHeader.Length);
                System.Array.Copy(_outerCommand, 0, Data, _outerHeader.Length, _outerCommand.Length);
                System.Array.Copy(_remotePayload, 0, Data, _outerHeader.Length + _outerCommand.Length, _remotePayload.Length);

                _ret = true;
            }
            catch
            {
                Data = null;
            }

            return _ret;
        }

        #endregion

        #region 受信データチェック処理

        /// <summary>
        /// 受信データチェック処理（リモート以外）
        /// </summary>
        /// <param name="Data">UDP受信データ</param>
        /// <param name="VendorCommandID">コマンドID</param>
        /// <param name="CommandBody">応答データ本体</param>
        /// <returns>処理結果</returns>
        public bool CheckReciveData(byte[] Data, UInt16 VendorCommandID, out byte[] CommandBody)
        {
            // Any exception, including one from a null or too-short Data, ends in false with
            // CommandBody null. The checks run from the outside in: first the data header
            // constants and length, then the command header.
            bool _ret = false;

            CommandBody = null;

            try
            {
                DATA_HEADER _dataheader = BinaryToDataHeader(Data);

                // The data header Length must equal exactly the bytes after it, so both trailing
                // extra bytes and truncation fail; a 36-byte datagram, for example, needs a Length
                // of 22.
                if (_dataheader.FormatIndicationCodeMain == 0xAAAAAAAA &&
                    _dataheader.FormatIndicationCodeSub == 0xAAFFAAFF &&
                    _dataheader.NotifiedTask == 0x03 &&
                    _dataheader.Length == Data.Length - _dataheader.Size)
                {
                    // Parsing the command header needs at least 30 bytes in Data, so a shorter
                    // datagram throws into the catch.
                    COMMAND_HEADER _commandheader = BinaryToCommandHeader(Data, _dataheader.Size);

                    // CommandLength must equal the bytes after the first 8 of the command header;
                    // e.g. a 36-byte datagram needs CommandLength 36 - 14 - 8 = 14, and the body is
                    // the CommandLength - 8 = 6 bytes copied from offset 30.
                    if (_commandheader.CommandID == CommandID_Res &&
                        _commandheader.VendorID == 0x0B506017 &&
                        _commandheader.VendorCommandID == VendorCommandID &&
                        _commandheader.CommandLength == Data.Length - _dataheader.Size - _commandheader.Offset)
                    {
                        // CommandLength is a uint and Offset an int, so the subtraction is done in
                        // long. The check above makes CommandLength equal Data.Length - 22, which
                        // is at least 8 once 30 bytes have been parsed.
                        CommandBody = new byte[_commandheader.CommandLength - _commandheader.Offset];

                        System.Array.Copy(Data,
                            (_dataheader.Size + _commandheader.Size), 
                            CommandBody, 
                            0, 
                            (_commandheader.CommandLength - _commandheader.Offset));

                        _ret = true;
                    }
                }
            }
            catch
            {
                CommandBody = null;
            }

            return _ret;
        }

        /// <summary>
        /// 受信データチェック処理（リモート）
        /// </summary>
        /// <param name="Data">UDP受信データ</param>
        /// <param name="rmtRspCommand">応答データ本体</param>
        /// <returns>処理結果</returns>
        public bool CheckReciveRemote(byte[] Data, out byte[] rmtRspCommand)
        {
            // Data is the body of the outer reply, after CheckReciveData has removed the outer
            // headers.
            bool _ret = false;

            rmtRspCommand = null;

            try
            {
                REMOTE_RESPONSE _remote_response = BinaryToRemoteResponse(Data);
                // Of the parsed fields, only comLength is checked: it must equal the number of
                // bytes after the 20-byte remote header. Result, the MAC and the reserved fields
                // are read but not examined.
                if ((_remote_response.comLength == Data.Length - _remote_response.Size))
                {
                    // The output is two zero bytes followed by the inner frame, which rebuilds the
                    // full 14-byte data header the request side trimmed so that CheckReciveData
                    // can parse it. A 52-byte Data yields 32 + 2 = 34 bytes.
                    rmtRspCommand = new byte[Data.Length - _remote_response.Size + 2];

                    rmtRspCommand[0] = 0x00;
                    rmtRspCommand[1] = 0x00;

                    Array.Copy(Data, _remote_response.Size, rmtRspCommand, 2, (Data.Length - _remote_response.Size));
                    _ret = true;
                }
            }
            catch
            {
                rmtRspCommand = null;
            }

            return _ret;
        }
        #endregion

        #region ユーザメッセージ取得処理
        /// <summary>
        /// エラーメッセージ取得処理
        /// </summary>
        /// <param name="MacAddr">エラーの要因が発生した端末のMACアドレス</param>
        /// <returns>エラーメッセージ</returns>
        public string GetErrorMessage(string MacAddr)
        {
            // Returns an empty string for Success and for Cancel. Timeout, socket and response
            // errors each get their own message containing the MAC, and RequestError falls through
            // to the last, general request-failure message.
            string _ret = "";

            if (CommandErrorCode != CommandError.Success && CommandError.Cancel != CommandErrorCode)
            {
                if(CommandError.TimeOutError == CommandErrorCode)
                {
                    _ret = string.Format("端末[{0}]からの応答がありませんでした。", MacAddr);
                }
                else if (CommandError.SocketError == CommandErrorCode)
                {
                    _ret = string.Format("端末[{0}]とのUDP通信を開始できませんでした。", MacAddr);
                }
                else if (CommandError.ResponseError == CommandErrorCode)
                {
                    _ret = string.Format("端末[{0}]からの正常な応答を受信できませんでした。", MacAddr);
                }
                else
                {
                    _ret = string.Format("端末[{0}]への要求に失敗しました。", MacAddr);
                }
            }

            return _ret;
        }
        #endregion

        #region ARP補助処理
        /// <summary>
        /// IPアドレスとMACアドレスの組をARPテーブルに登録
        /// </summary>
        /// <param name="SetMac">登録するAPのMACアドレス</param>
        /// <param name="DstIP">登録するAPのIPアドレス</param>
        /// <param name="Index">ARPテーブル用 Interfaceインデックス番号</param>
        /// <returns>アドレス登録結果</returns>
        public bool SetArp(string SetMac, string DstIP, int Index)
        {
            // Success needs a 0 result from both the delete and the set, and a nonzero delete
            // result skips the set entirely. Deleting first removes the entry left for the
            // previous node in the multi-send loop.
            bool bRet = false;

            // IPアドレスを指定して直前に登録したARPを削除する
            int ret = Arp.DeleteArpTable(DstIP);

            if (ret == 0)
            {
                // IPアドレスとMACアドレスの組を登録
                ret = Arp.SetArpTable(DstIP, SetMac, Index);

                if (ret == 0)
                {
                    bRet = true;
                }
            }

            return bRet;
        }
        #endregion

        #region コールバック共通処理
        /// <summary>
        /// 非同期受信エラー確認
        /// </summary>
        /// <param name="ar">非同期受信結果</param>
        /// <param name="udp">非同期通信用Udpオブジェクト</param>
        /// <param name="getResult">結果判定用メソッド</param>
        /// <returns>処理結果</returns>
        private bool ReceiveCallbackCommmon(System.IAsyncResult ar, System.Net.Sockets.UdpClient udp, GetResult getResult)
        {
            // Returns true only when a reply passed getResult and CmdBodyChk still expects more
            // replies. getResult may set CommandErrorCode for a rejected reply, and MultiExecute
            // replaces that with TimeOutError if its wait then times out.
            byte[] ReciveCommandBody;

            System.Net.IPEndPoint EndPoint = null;
            try
            {
                // Socket failures and a closed socket are written to the console only and end the
                // receive chain with false.
                byte[] UdpResult = udp.EndReceive(ar, ref EndPoint);

                if (!getResult(UdpResult, out ReciveCommandBody))
                {
                    return false;
                }

                // A reply that passed the checks is counted here; a false return means every
                // expected reply has arrived, which also stops the re-arming.
                if (!CmdBodyChk(ReciveCommandBody))
                {
                    return false;
                }
            }
            catch (System.Net.Sockets.SocketException e)
            {
                Console.WriteLine("受信エラー({0}/{1})", e.Message, e.ErrorCode);
                return false;
            }
            catch (System.ObjectDisposedException)
            {
                Console.WriteLine("Socketは閉じられています。");
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// 受信時の捌け判定
        /// </summary>
        /// <param name="ReciveCommandBody">コマンド本体</param>
        /// <returns>true：送信した全端末からの応答を受けていない false：送信した全端末からの応答を受けた</returns>
        public virtual bool CmdBodyChk(byte[] ReciveCommandBody)
        {
            // Counts each valid reply without checking who sent it, so two replies from the same
            // node count twice. When the count reaches RequestCnt, the handle is set and false
            // stops further receives; with three nodes, the first two replies return true and the
            // third sets the handle. An override that does not call this base method never sets
            // the handle, and MultiExecute then waits until its timeout.
            ResponceCnt++;

            if(ResponceCnt == RequestCnt)
            {
                this.ReciveWaitHandle.Set();
                return false;
            }

            return true;
        }

        /// <summary>
        /// 応答データ取得処理事前定義
        /// </summary>
        /// <param name="ReciveData">受信データ</param>
        /// <param name="ReciveCommandBody">応答データ本体</param>
        /// <returns>処理結果</returns>
        private delegate bool GetResult(byte[] ReciveData, out byte[] ReciveCommandBody);
    }
}
