/*
 * Requests AGC information from a device and decodes the reply. The public Execute records the
 * command name and sends a 4-byte zero request body through the base class: directly when no MAC
 * is given, or relayed through the device at that MAC otherwise. It stores the decoded reply in
 * Response whether or not the call succeeds. A reply counts as a success only if the base frame
 * checks pass and its first byte, Result, is 0.
 */
using System;
using System.Linq;

namespace RenroNor.command
{
    /// <summary>
    /// コマンド一覧クラスです。
    /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
    /// </summary>
    class GetAgcInfo : Command
    {
        #region ベンダコマンドID 

        /// <summary>
        /// ベンダコマンドID
        /// </summary>
        public override UInt16 VendorCommandID_Req { get { return 0xA1C1; } }
        /// <summary>
        /// ベンダコマンドID
        /// </summary>
        public override UInt16 VendorCommandID_Res { get { return 0xA1C2; } }

        #endregion

        #region 応答
        /// <summary>
        /// 応答値
        /// </summary>
        public RESPONSE Response { get; set; }

        #endregion
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="SendIp">送信元IPアドレス</param>
        /// <param name="SendPort">送信先ポート</param>
        /// <param name="RecivePort">受信先ポート</param>
        public GetAgcInfo(string SendIp, int SendPort, int RecivePort) :
            base(SendIp, SendPort, RecivePort)
        {
            // Response starts as an all-zero object, so it is not null before the first Execute.
            this.Response = new RESPONSE();
        }

        #region 同期送信

        /// <summary>
        /// 同期送信
        /// </summary>
        /// <param name="plcMacAddr">与向先ANWのMACアドレス (空文字：ANWへ、値有：与向先ANWへ)</param>
        /// <returns>処理結果</returns>
        public bool Execute(string PlcMacAddress)
        {
            // Response is replaced after every call. On failure it holds either a fresh zeroed
            // object or, when Result was nonzero, the parsed reply.
            RESPONSE Response = new RESPONSE();

            this.LastCommand = "GET_AGCINFO";
            bool _ret = Execute(PlcMacAddress, out Response);

            this.Response = Response;

            return _ret;
        }

        /// <summary>
        /// 同期送信
        /// </summary>
        /// <param name="plcMacAddr">与向先PLCのMACアドレス (空文字：PLCへ、値有：与向先PLCへ)</param>
        /// <param name="Response">応答値</param>
        /// <returns>処理結果</returns>
        private bool Execute(string PlcMacAddress, out RESPONSE Response)
        {
            // A null or empty MAC selects the direct path, and any other string is relayed.
            // Exceptions from building or parsing are caught: before a successful exchange they
            // become RequestError, after it ResponseError, and Response is reset in both cases.
            bool _bRet = false;

            Response = new RESPONSE();

            try
            {
                REQUEST _Req = new REQUEST();

                byte[] _BinReq = RequestToBinary(_Req);
                byte[] _BinRes;

                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    //PLC_REQUEST
                    _bRet = Execute(_BinReq, out _BinRes);
                }
                else
                {
                    //REMOTE_REQUEST
                    _bRet = Execute(PlcMacAddress, _BinReq, out _BinRes);
                }

                if (_bRet)
                {
                    // The base returns only the body that follows both headers, and Result is its
                    // byte 0. A body shorter than 4 bytes throws in Deserialize and reaches the
                    // catch with _bRet still true.
                    Response = BinaryToResponse(_BinRes);

                    // A nonzero Result keeps the parsed Response readable by the caller, but the
                    // call still reports false with ResponseError.
                    if (Response.Result != 0)
                    {
                        _bRet = false;
                        CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                CommandErrorCode = _bRet ? CommandError.ResponseError : CommandError.RequestError;
                _bRet = false;
                Response = new RESPONSE();
            }

            return _bRet;
        }
        #endregion

        #region オブジェクト変換

        /// <summary>
        /// 要求値⇒バイトシーケンス変換処理
        /// </summary>
        /// <param name="Request">要求値</param>
        /// <returns>バイトシーケンス</returns>
        private byte[] RequestToBinary(REQUEST Request)
        {
            byte[] _ret = null;

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                Request.Serialize(ms);
                _ret = ms.ToArray();
            }

            return _ret;
        }

        /// <summary>
        /// 応答値⇒バイトシーケンス変換処理
        /// </summary>
        /// <param name="ReciveCommandBody">応答値</param>
        /// <returns>バイトシーケンス</returns>
        private RESPONSE BinaryToResponse(byte[] ReciveCommandBody)
        {
            // Copies and rewinds the stream so that Deserialize reads from the start; any bytes
            // beyond the first 4 are ignored.
            RESPONSE _res = new RESPONSE();

            using (System.IO.MemoryStream ms = new System.IO.MemoryStream())
            {
                ms.Write(ReciveCommandBody, 0, ReciveCommandBody.Length);
                ms.Seek(0, System.IO.SeekOrigin.Begin);
                _res.Deserialize(ms);
            }

            return _res;
        }
        #endregion

        #region コマンドデータ型定義 
        /// <summary>
        /// 要求値
        /// </summary>
        class REQUEST
        {
            /// <summary>
            /// 予約0
            /// </summary>
            public uint Reserved { get; set; }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public REQUEST()
            {
                Reserved = 0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">出力先</param>
            public void Serialize(System.IO.MemoryStream ms)
            {
                System.IO.BinaryWriter wr = new System.IO.BinaryWriter(ms);

                // The whole request body is this single little-endian uint, 4 zero bytes.
                wr.Write(Reserved);
            }
        }

        /// <summary>
        /// 応答値
        /// </summary>
        public class RESPONSE
        {
            /// <summary>
            /// 処理結果
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte Result { get; set; }
            /// <summary>
            /// AGC圧縮結果
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public int AgcResult { get; set; }
            /// <summary>
            /// 予備3
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Reserved { get; set; }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public RESPONSE()
            {
                this.Result = 0;
                this.AgcResult = 0;
                this.Reserved = 0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">入力元</param>
            public void Deserialize(System.IO.MemoryStream ms)
            {
                // Reads 4 bytes: Result; one byte widened into the int AgcResult, so its range is
                // 0 to 255; and a 2-byte little-endian Reserved.
                System.IO.BinaryReader rd = new System.IO.BinaryReader(ms);

                Result = rd.ReadByte();
                AgcResult = rd.ReadByte();
                Reserved = rd.ReadUInt16();
            }
        }
        #endregion
    }
}
