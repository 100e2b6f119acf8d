/*
 * Wraps UdpClient for request-reply exchanges with one remote address. The Execute overloads each
 * bind a fresh socket to ReceivePort, send one datagram and wait for a single reply. The Async
 * methods instead keep one socket open from AsyncOpen to AsyncClose, start receives with a
 * caller's callback and send on that same socket. Failures inside the send and receive methods are
 * caught and reported through SocketErrorCode rather than thrown.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Windows;

namespace RenroNor.common
{
    /// <summary>
    /// UDP通信
    /// </summary>
    public class Udp
    {
        /// <summary>
        /// Persistent socket for the Async methods; null until AsyncOpen succeeds.
        /// </summary>
        private UdpClient AsyncClient
        {
            get;
            set;
        }

        private string SendIp
        {
            get;
            set;
        }
        private int SendPort
        {
            get;
            set;
        }
        private int ReceivePort
        {
            get;
            set;
        }
        /// <summary>
        /// Reset to Success at the start of Execute, AsyncReceive and AsyncSned, but not by
        /// AsyncOpen, so it describes the most recent call that set it.
        /// </summary>
        private SocketError mSocketErrorCode;

        /// <summary>
        /// SocketErrorCode
        /// </summary>
        public SocketError SocketErrorCode
        {
            get { return mSocketErrorCode; }
        }

        /// <summary>
        /// メンバ変数初期化
        /// </summary>
        /// <param name="sendIp">送信先IPアドレス</param>
        /// <param name="sendPort">送信先ポート</param>
        /// <param name="receivePort">受信ポート</param>
        public Udp(string sendIp, int sendPort, int receivePort)
        {
            SendIp = sendIp;
            SendPort = sendPort;
            ReceivePort = receivePort;
        }

        /// <summary>
        /// UDP送受信
        /// </summary>
        /// <param name="data">送信コマンド</param>
        /// <returns>受信コマンド</returns>
        public byte[] Execute(byte[] data)
        {
            byte[] Buf = null;
            mSocketErrorCode = SocketError.Success;
            try
            {
                // Bound to ReceivePort for this call only and closed when the using block ends. If
                // the Async socket already holds that port, the bind fails and the error lands in
                // SocketErrorCode.
                using (UdpClient sender = new UdpClient(ReceivePort))
                {
                    // 受信タイムアウトを5000ms（5秒）に設定
                    sender.Client.ReceiveTimeout = 5000;

                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(SendIp), SendPort);

                    // 送信
                    sender.Send(data, data.Length, ep);

                    // 受信
                    IPEndPoint epreceive = new IPEndPoint(IPAddress.Any, 0);
                    // Takes the first datagram from any sender, not only SendIp. A timeout raises
                    // a SocketException with code TimedOut, so the result is null.
                    Buf = sender.Receive(ref epreceive);
                }
            }
            catch (SocketException e)
            {
                Buf = null;
                mSocketErrorCode = e.SocketErrorCode;
            }
            catch
            {
                Buf = null;
                mSocketErrorCode = SocketError.SocketError;
                // 例外処理は行わず終了させる。（受信は成功しない）
            }

            return Buf;
        }

        /// <summary>
        /// UDP送受信 可変タイムアウト
        /// </summary>
        /// <param name="data">送信コマンド</param>
        /// <param name="WaitTimeSec">Receiveタイムアウト時間 単位：秒</param>
        /// <returns>受信コマンド</returns>
        public byte[] Execute(byte[] data, int WaitTimeSec)
        {
            byte[] Buf = null;
            mSocketErrorCode = SocketError.Success;
            try
            {
                // Same exchange as the 5-second overload, but with a caller-set wait: WaitTimeSec
                // 2 gives 2000 ms, and 0 gives a timeout of 0, which a socket treats as waiting
                // without limit.
                using (UdpClient sender = new UdpClient(ReceivePort))
                {
                    // 受信タイムアウトをWaitTimeSecms（WaitTimeSec秒）に設定
                    sender.Client.ReceiveTimeout = 1000 * WaitTimeSec;

                    IPEndPoint ep = new IPEndPoint(IPAddress.Parse(SendIp), SendPort);

                    // 送信
                    sender.Send(data, data.Length, ep);

                    // 受信
                    IPEndPoint epreceive = new IPEndPoint(IPAddress.Any, 0);
                    Buf = sender.Receive(ref epreceive);
                }
            }
            catch (SocketException e)
            {
                Buf = null;
                mSocketErrorCode = e.SocketErrorCode;
            }
            catch
            {
                Buf = null;
                mSocketErrorCode = SocketError.SocketError;
                // 例外処理は行わず終了させる。（受信は成功しない）
            }

            return Buf;
        }

        public bool AsyncOpen()
        {
            bool Ret = true;
            try
            {
                // Holds ReceivePort until AsyncClose, so a second AsyncOpen without a close in
                // between fails to bind.
                AsyncClient = new UdpClient(ReceivePort);
            }
            catch (SocketException e)
            {
                Ret = false;
                mSocketErrorCode = e.SocketErrorCode;
            }
            catch
            {
                Ret = false;
                mSocketErrorCode = SocketError.SocketError;
                // 例外処理は行わず終了させる。（受信は成功しない）
            }
            return Ret;
        }

        public byte[] AsyncReceive(AsyncCallback cb)
        {
            byte[] Buf = null;
            mSocketErrorCode = SocketError.Success;
            try
            {
                // 受信
                IPEndPoint epreceive = new IPEndPoint(IPAddress.Any, 0);
                // The client itself is passed as the state object so the callback can call
                // EndReceive on it. This method returns null; received data reaches only the
                // callback. Without a prior AsyncOpen the client is null, and the failure is
                // reported as SocketError.SocketError.
                AsyncClient.BeginReceive(cb, AsyncClient);
            }
            catch (SocketException e)
            {
                Buf = null;
                mSocketErrorCode = e.SocketErrorCode;
            }
            catch
            {
                Buf = null;
                mSocketErrorCode = SocketError.SocketError;
                // 例外処理は行わず終了させる。（受信は成功しない）
            }

            return Buf;
        }

        public byte[] AsyncSned(byte[] data)
        {
            byte[] Buf = null;
            mSocketErrorCode = SocketError.Success;
            try
            {
                // 送信
                IPEndPoint ep = new IPEndPoint(IPAddress.Parse(SendIp), SendPort);
                // Sends on the socket bound to ReceivePort, so replies arrive on the port the
                // pending BeginReceive listens on. Like AsyncReceive, this method returns null.
                AsyncClient.Send(data, data.Length, ep);
            }
            catch (SocketException e)
            {
                Buf = null;
                mSocketErrorCode = e.SocketErrorCode;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                Buf = null;
                mSocketErrorCode = SocketError.SocketError;
                // 例外処理は行わず終了させる。（受信は成功しない）
            }

            return Buf;
        }

        public void AsyncClose()
        {
            // Must follow a successful AsyncOpen: with no client this line throws, since there is
            // no catch here.
            AsyncClient.Close();
        }
    }
}
