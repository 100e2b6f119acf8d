using System;
using System.Linq;

namespace RenroNor.command
{
    /// <summary>
    /// コマンド一覧クラスです。
    /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
    /// </summary>
    class ComVsTypeConfirmReach : Command
    {
        #region ベンダコマンドID 

        /// <summary>
        /// ベンダコマンドID
        /// </summary>
        public override UInt16 VendorCommandID_Req { get { return 0xA581; } }
        /// <summary>
        /// ベンダコマンドID
        /// </summary>
        public override UInt16 VendorCommandID_Res { get { return 0xA582; } }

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
        public ComVsTypeConfirmReach(string SendIp, int SendPort, int RecivePort) :
            base(SendIp, SendPort, RecivePort)
        {
            this.Response = new RESPONSE();
        }

        #region 同期送信

        /// <summary>
        /// 同期送信
        /// </summary>
        /// <param name="plcMacAddr">与向先ANWのMACアドレス (空文字：ANWへ、値有：与向先ANWへ)</param>
        /// <param name="TargetPlcMacAddr">通信対象局のMACアドレス</param>
        /// <param name="WaitTime">応答待ち時間</param>
        /// <returns>処理結果</returns>
        public bool Execute(string PlcMacAddress, string TargetPlcMacAddr, int WaitTime)
        {
            RESPONSE Response = new RESPONSE();

            // LastCommand is recorded before sending so it names this command even when the send
            // fails.
            this.LastCommand = "COM_VS_TYPE_CONFIRM_REACH";
            bool _ret =  Execute(PlcMacAddress, TargetPlcMacAddr, WaitTime, out Response);

            this.Response = Response;

            return _ret;
        }

        /// <summary>
        /// 同期送信
        /// </summary>
        /// <param name="plcMacAddr">与向先ANWのMACアドレス (空文字：ANWへ、値有：与向先ANWへ)</param>
        /// <param name="TargetPlcMacAddr">通信対象局のMACアドレス</param>
        /// <param name="WaitTime">応答待ち時間</param>
        /// <param name="Response">応答値</param>
        /// <returns>処理結果</returns>
        private bool Execute(string PlcMacAddress, string TargetPlcMacAddr, int WaitTime, out RESPONSE Response)
        {
            bool _bRet = false;

            Response = new RESPONSE();

            try
            {
                REQUEST _Req = new REQUEST();
                _Req.PlcMacAddr = TargetPlcMacAddr;
                // WaitTime is narrowed to ushort; values above 65535 wrap, e.g. 70000 becomes
                // 4464.
                _Req.WaitTime = (ushort)WaitTime;

                byte[] _BinReq = RequestToBinary(_Req);
                byte[] _BinRes;

                // Null or empty address sends directly to the connected terminal; any other value
                // relays through the terminal with that MAC.
                if (string.IsNullOrEmpty(PlcMacAddress))
                {
                    //ANW_REQUEST
                    _bRet = Execute(_BinReq, out _BinRes);
                }
                else
                {
                    //REMOTE_REQUEST
                    _bRet = Execute(PlcMacAddress, _BinReq, out _BinRes);
                }

                if (_bRet)
                {
                    // A reply body shorter than 4 bytes makes Deserialize throw; the catch returns
                    // false with an empty response and ResponseError.
                    Response = BinaryToResponse(_BinRes);

                    // A nonzero Result means the terminal answered but reported failure; it is
                    // mapped to ResponseError though the response is still returned with its
                    // values.
                    if (Response.Result != 0)
                    {
                        _bRet = false;
                        this.CommandErrorCode = CommandError.ResponseError;
                    }
                }
            }
            catch
            {
                // A throw after a valid exchange is a bad reply; one before it, a bad request.
                this.CommandErrorCode = _bRet ? CommandError.ResponseError : CommandError.RequestError;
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
            /// 端末（ANW, AGC, GW, REPEATER）のMACアドレス
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public string PlcMacAddr { get; set; }
            /// <summary>
            /// 待ち時間
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort WaitTime { get; set; }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public REQUEST()
            {
                PlcMacAddr = "";
                // Default used only when the caller does not override; the public Execute always
                // sets WaitTime.
                WaitTime = 5000;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">出力先</param>
            public void Serialize(System.IO.MemoryStream ms)
            {
                System.IO.BinaryWriter wr = new System.IO.BinaryWriter(ms);

                // Body layout is 6 MAC bytes then a 2-byte little-endian wait time, 8 bytes in
                // total.
                wr.Write(common.Convert.MacAddrToBytes(PlcMacAddr));
                wr.Write(WaitTime);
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
            /// 予約領域
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public byte Reserved { get; set; }
            /// <summary>
            /// 往復応答時間(ms)
            /// LE-5304 製造仕様書 CALRERA-IO-MN004.xlsX参照
            /// </summary>
            public ushort Rtt { get; set; }

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public RESPONSE()
            {
                this.Result = 0;
                this.Reserved = 0;
                this.Rtt = 0;
            }

            /// <summary>
            /// 構造体のバイトシーケンス変換処理
            /// </summary>
            /// <param name="ms">入力元</param>
            public void Deserialize(System.IO.MemoryStream ms)
            {
                System.IO.BinaryReader rd = new System.IO.BinaryReader(ms);

                // Wire layout is 1+1+2 = 4 bytes; Rtt is little-endian.
                Result = rd.ReadByte();
                Reserved = rd.ReadByte();
                Rtt = rd.ReadUInt16();
            }
        }
        #endregion
    }
}
