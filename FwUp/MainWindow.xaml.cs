/*
 * Pushes a firmware image to a list of nodes over the network. Choosing a file reads its version
 * string and enables the Exec button. Exec finds the chosen adapter's IPv4 index, disables the
 * window and starts a BackgroundWorker. The worker splits the nodes into batches of MAX_SYNC_NUM
 * and, for each batch, sends the file in 1024-byte chunks through SetFwUpCmd, or through
 * SetFwUpExCmd when the file is larger than BLOCKSIZE. Status window calls reach the UI thread
 * through Dispatcher.Invoke. Cancelling in the progress window stops the worker, and closing the
 * main window after an update removes the ARP entry for DstIP and may restore a saved one.
 */
using System;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Windows;
using System.ComponentModel;
using System.Threading;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Text;

using FwUp.command;
using FwUp.Properties;

namespace FwUp
{
    /// <summary>
    /// MainWindow.xaml に対する相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Worker for the update in progress. SetFw creates it, the chunk loop checks it for
        /// cancellation after each send, and RunWorkerCompleted disposes it and sets it to null.
        /// </summary>
        private BackgroundWorker mBgwCommand = null;
        /// <summary>
        /// Progress window shown during an update. It is created and closed only on the UI thread
        /// through Dispatcher.Invoke and is null while not shown.
        /// </summary>
        private RenroNor.MessageStatusProgress mMessageStatusIns = null;
        private RenroNor.MessageError mMessageErrorIns = null;

        /// <summary>
        /// These delegate types match the status and error methods, so the worker thread can run
        /// those methods on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void DelegateMessageStatusShow(string Title, string Message, int Max, int AllMax, Boolean Cancel);
        private delegate void DelegateMessageStatusUpdate(string Message, int Value, int AllValue);
        private delegate void DelegateMessageStatusClose();
        private delegate RenroNor.MessageError.Result DelegateMessageErrorShow(string Title, string Message);

        /// <summary>
        /// ARP entry passed in by DllShowDialog. Window_Closing registers ArpMAC for ArpIP again on
        /// ArpNicIndex when ArpFlg is true and ArpIP equals DstIP.
        /// </summary>
        private string ArpMAC = null;
        private Boolean ArpFlg = false;
        private string ArpNicID = null;
        /// <summary>
        /// IPv4 interface index of the adapter whose Id equals ArpNicID. It is set on Exec and
        /// passed to every command send and to the ARP restore.
        /// </summary>
        private int ArpNicIndex = -1;
        /// <summary>
        /// Becomes true once Exec has started an update, so the ARP cleanup in Window_Closing runs
        /// only after a transfer was begun.
        /// </summary>
        private Boolean ArpChangeFlg = false;

        /// <summary>
        /// The version string is read as VER_SIZE bytes starting at byte VER_OFFSET of the image
        /// file.
        /// </summary>
        private const int VER_SIZE = 32;
        private const int VER_OFFSET = 48;
        /// <summary>
        /// Each command carries at most FW_COMMAND_SIZE bytes of the image, the same 1024 the
        /// request classes pad to. BLOCKSIZE is 832 such chunks (832 × 1024 = 851968). Files larger
        /// than that use the extended command with two block areas.
        /// </summary>
        private const int FW_COMMAND_SIZE = 1024;
        private const int BLOCKSIZE = 851968;
        /// <summary>
        /// Timeouts passed to each command send. The last chunk of a block gets the longer one.
        /// </summary>
        private const int TIMEOUT_NORMAL_CMD = 5000;
        private const int TIMEOUT_LAST_CMD = 20000;
        /// <summary>
        /// Largest number of nodes addressed by one command. Longer lists are sent in successive
        /// batches.
        /// </summary>
        private const int MAX_SYNC_NUM = 100;

        public string FilePath { get; set; }
        public string DstIP { get; set; }
        public int DstPort { get; set; }
        public int SrcPort { get; set; }
        public string ArpIP { get; set; }

        public MainWindow()
        {
            InitializeComponent();
        }
        //FWファイル選択時に入力を判定（ver関連）
        private void TextBoxlabel_FwUp_Select_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            try
            {
                // The buffer is one byte longer than VER_SIZE, so the decoded text always ends in
                // a NUL. TrimEnd removes that NUL along with any trailing NUL padding in the
                // field.
                byte[] data = new byte[VER_SIZE+1];
                // Any failure here, such as an empty or missing path, goes to the catch, which
                // disables Exec and clears the version. FilePath changes only when the read
                // succeeds, so the worker opens the last file that passed.
                FileStream fs = new FileStream(TextBoxlabel_FwUp_Select.Text, FileMode.Open, FileAccess.Read);
                fs.Seek(VER_OFFSET, System.IO.SeekOrigin.Begin);
                fs.Read(data, 0, VER_SIZE);
                fs.Close();
                string ver_str = Encoding.GetEncoding("shift_jis").GetString(data);
                TextBoxlabel_FwUp_Version.Text = ver_str.TrimEnd('\0');
                FilePath = TextBoxlabel_FwUp_Select.Text;

                button_FwUp_Exec.IsEnabled = true;
            }
            catch (Exception)
            {
                button_FwUp_Exec.IsEnabled = false;
                TextBoxlabel_FwUp_Version.Text = "";
            }
        }
        //FWファイル選択ボタン押下時に実行
        private void Button_FwUp_Select_Click(object sender, RoutedEventArgs e)
        {

            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            openFileDialog1.Filter = "ROM files(*.rom,*.img)|*.rom;*.img|すべてのファイル(*.*)|*.*";
            openFileDialog1.Title = "開くFWを選択してください";
            openFileDialog1.RestoreDirectory = true;

            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TextBoxlabel_FwUp_Select.Text = openFileDialog1.FileName;
            }
        }

        //実行ボタン押下時に実行
        private void button_FwUp_Exec_Click(object sender, RoutedEventArgs e)
        {
            NetworkInterface[] adapters = NetworkInterface.GetAllNetworkInterfaces();
            // Finds the adapter whose Id matches the one given to DllShowDialog. If none matches,
            // an error is shown and nothing is sent.
            NetworkInterface adapter = Array.Find(adapters, (NetworkInterface Adapter) =>
            {
                return Adapter.Id == ArpNicID;
            });

            if (adapter == null)
            {
                System.Windows.MessageBox.Show("端末が選択されていません。", "エラー",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }
            // This must be set before SetFw, because the worker reads ArpNicIndex for every
            // command.
            ArpNicIndex = adapter.GetIPProperties().GetIPv4Properties().Index;

            //選択端末が無い場合
            if (listBox_FwUp_NodeList.Items.Count == 0)
            {
                System.Windows.MessageBox.Show("端末が選択されていません。", "エラー",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            //端末選択あり
            else
            {
                List<string> nodeList = new List<string>();

                //画面操作無効
                this.IsEnabled = false;

                // Copies the items so the worker gets its own list and never touches the ListBox
                // from another thread.
                foreach (string node in listBox_FwUp_NodeList.Items)
                {
                    nodeList.Add(node);
                }
                //FW更新開始
                SetFw(nodeList);
                // This is set as soon as the worker starts, not when it finishes.
                ArpChangeFlg = true;
            }
        }

        //閉じるボタン押下時に実行
        private void Button_FwUp_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// ステータスメッセージウィンドウクローズのイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            RenroNor.MessageStatusProgress msg = (RenroNor.MessageStatusProgress)sender;
            // Only a close with IsCancel set asks the worker to cancel. The worker notices after
            // the current chunk's send returns, ends its batch loop and leaves e.Cancel set.
            if (msg.IsCancel == true)
            {
                if (this.mBgwCommand != null)
                {
                    if (this.mBgwCommand.IsBusy == true)
                    {
                        this.mBgwCommand.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// ステータスメッセージを表示する
        /// </summary>
        /// <param name="Tilte"></param>
        /// <param name="Message"></param>
        /// <param name="Percent"></param>
        private void MessageStatusShow(string Tilte, string Message, int Max, int AllMax, Boolean Cancel)
        {
            // Cancel controls whether the progress window offers cancelling. Max is the chunk
            // count and AllMax the batch count, matching the Value and AllValue passed later to
            // MessageStatusUpdate.
            this.mMessageStatusIns = new RenroNor.MessageStatusProgress(Cancel);
            this.mMessageStatusIns.Owner = this;
            this.mMessageStatusIns.Closed += new EventHandler(this.MessageStatusWindow_Closed);
            this.mMessageStatusIns.ShowMessage(Tilte, Message, Max, AllMax);
            this.mMessageStatusIns.Show();
        }

        /// <summary>
        /// ステータスメッセージの状態を変更する
        /// </summary>
        /// <param name="Message"></param>
        /// <param name="Percent"></param>
        private void MessageStatusUpdate(string Message, int Value, int AllValue)
        {
            if (this.mMessageStatusIns != null)
            {
                this.mMessageStatusIns.UpdateMessage(Message, Value, AllValue, -1, -1);
            }
        }

        /// <summary>
        /// ステータスメッセージを閉じる
        /// </summary>
        private void MessageStatusClose()
        {
            if (this.mMessageStatusIns != null)
            {
                // Clearing the field makes any later update or close call do nothing.
                this.mMessageStatusIns.Close();
                this.mMessageStatusIns = null;
            }
        }

        /// <summary>
        /// エラーメッセージを表示する
        /// </summary>
        /// <param name="Tilte"></param>
        /// <param name="Message"></param>
        /// <returns></returns>
        private RenroNor.MessageError.Result MessageErrorShow(string Tilte, string Message)
        {
            this.mMessageErrorIns = new RenroNor.MessageError();
            this.mMessageErrorIns.Owner = this;
            this.mMessageErrorIns.ShowMessage(Tilte, Message);
            // ShowDialog blocks until the error window closes, and only then is its result read.
            this.mMessageErrorIns.ShowDialog();
            RenroNor.MessageError.Result res = this.mMessageErrorIns.MessageErrorResult;

            return res;
        }

        /// <summary>
        /// DLL用外部参照メソッド
        /// </summary>
        /// <param name="nodeList"></param>
        public void DllShowDialog(List<string> nodeList, string dstIP, int dstport, int srcport, string arpIP, string mac, Boolean flg, string nic)
        {
            //選択端末の表示
            foreach (string node in nodeList)
            {
                // Node names are shown, and later sent, in upper case.
                listBox_FwUp_NodeList.Items.Add(node.ToUpper());

            }
            DstIP = dstIP;
            DstPort = dstport;
            SrcPort = srcport;
            ArpIP = arpIP;
            ArpMAC = mac;
            ArpFlg = flg;
            ArpNicID = nic;

            // The window is modal, so this returns only after it closes, by which point
            // Window_Closing has handled the ARP cleanup.
            ShowDialog();
        }

        /// <summary>
        /// FW更新コマンド発行設定（通常）
        /// </summary>
        /// <param name="nodeList"></param>
        private void SetFw(List<string> nodeList)
        {
            // 非同期処理の呼び出し
            this.mBgwCommand = new BackgroundWorker();
            this.mBgwCommand.WorkerSupportsCancellation = true;
            this.mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_SetFW_DoWork);
            this.mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_RunWorkerCompleted);
            // The node list becomes e.Argument in BgwCommand_SetFW_DoWork. RunWorkerCompleted
            // enables the window again.
            this.mBgwCommand.RunWorkerAsync(nodeList);
        }
        //ファームアップの対象とする端末のリストを引数にとる。
        //端末数がMAX_SYNC_NUMを超えていたら複数回に分けて行う。
        private void BgwCommand_SetFW_DoWork(Object sender, DoWorkEventArgs e)
        {
            BackgroundWorker worker = (BackgroundWorker)sender;
            List<string> nodeList = e.Argument as List<string>;
            string message = "";

            //FWファイルの読み込み
            FileStream fs;
            try
            {
                fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            }
            catch
            {
                message = "FWファイルが読み込めませんでした";
                e.Result = message;
                System.Windows.MessageBox.Show(message, "エラー",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                return;
            }

            // Chunk count for the progress bar. For 2500 bytes, 2500 / 1024 = 2, and since that
            // quotient is nonzero repeat becomes 3. This matches the three chunks (1024, 1024 and
            // 452 bytes) that SetFWCmdSequence sends.
            int repeat = (int)fs.Length / FW_COMMAND_SIZE;
            if (fs.Length / FW_COMMAND_SIZE != 0)
            {
                repeat++;
            }


            // The batch count rounds up. For 250 nodes, 250 / 100 = 2 with remainder 50, giving 3
            // batches of 100, 100 and 50.
            int syncCnt = nodeList.Count / MAX_SYNC_NUM;
            if (nodeList.Count % MAX_SYNC_NUM != 0)
            {
                syncCnt++;
            }

            //ステータスメッセージの表示
            this.Dispatcher.Invoke(new DelegateMessageStatusShow(this.MessageStatusShow), "FW更新中", "FWを更新しております…", repeat, syncCnt, true);

            //ステータスメッセージの表示までウェイト
            System.Threading.Thread.Sleep(500);

            //CmdSendListをMAX_SYNC_NUMのサイズでシーケンシャルアクセスを行ってSetFW処理を同期的に行う
            for(int i = 0; i < syncCnt; i++)
            {
                // A false result, from a failed send or a cancel, skips the remaining batches.
                if(!SetFWCmdSequence(e,fs, nodeList.Skip(i* MAX_SYNC_NUM).Take(MAX_SYNC_NUM).ToList(),i+1))
                {  
                    break;
                }
                // Rewinds the file so the next batch receives the whole image from its first
                // chunk.
                fs.Seek(0, System.IO.SeekOrigin.Begin);
            }

            fs.Close();

            // Runs whether the batches finished, failed or were cancelled, so the progress window
            // closes in every case once the file has opened.
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(this.MessageStatusClose));
        }
        
        //MAX_SYNC_NUM件ずつのnodeListに対してFW更新コマンドを発行する。RepeatCntはメッセージ用
        private Boolean SetFWCmdSequence(DoWorkEventArgs e, FileStream fs, List<string> CmdSendList,int RepeatCnt) {
            // uiCrc starts at all ones on every call, so each batch computes its checksums from
            // scratch.
            Boolean bResult = true;
            string strMessage = "";
            int readLength;
            uint uiCrc = ~0U;
            // data is reused for every chunk. The loop below uses the short cnt both as the chunk
            // index and as the sequence number in the Int16 request field, and it stops once cnt ×
            // 1024 exceeds the file length.
            byte[] data = new byte[FW_COMMAND_SIZE];

            //繰り返し設定を行う
            for (short cnt = 0; (cnt * FW_COMMAND_SIZE) <= fs.Length; cnt++)
            {
                // Each chunk starts with the normal timeout. The progress text then shows the
                // batch's node range, for example 100～200 for a second batch of 100 nodes.
                int timeout = TIMEOUT_NORMAL_CMD;
                string errMessage;

                // 進捗状況を通知メッセージで送信する
                this.Dispatcher.Invoke(new DelegateMessageStatusUpdate(this.MessageStatusUpdate), string.Format("{0}～{1}台目のFWを更新しております… ", (RepeatCnt - 1) * MAX_SYNC_NUM, (RepeatCnt - 1) * MAX_SYNC_NUM + CmdSendList.Count), (cnt + 1), RepeatCnt);

                short nextFlg = 1;
                // nextFlg becomes 0 on the chunk that reaches the end of the file, and also on the
                // chunk that completes the first 832 KB block. For 2500 bytes, cnt 0 and 1 have
                // 2500 > 1024 and 2500 > 2048, so nextFlg stays 1. At cnt 2, 2500 > 3072 is false,
                // so that chunk is the last one.
                if (((fs.Length > ((cnt + 1) * FW_COMMAND_SIZE)) == false)
                     || (BLOCKSIZE == ((cnt + 1) * FW_COMMAND_SIZE))) //読込位置がファイルの終端 or 送信バイト数がFW_COMMAND_SIZE*832 Byteだったら
                {
                    nextFlg = 0;                // nextflg:FWデータ終了フラグ、0のときに更新ファイル転送完了とみなして、重複して転送し更新を終了する
                    timeout = TIMEOUT_LAST_CMD; // 最終コマンドはレスポンス取得に時間がかかるため、タイムアウト時間伸ばす
                }

                // バイナリファイルの1KB分(1回分）の読込
                readLength = fs.Read(data, 0, FW_COMMAND_SIZE);
                // A short final read leaves old bytes in data past readLength. Both command paths
                // use only readLength bytes for the CRC and the payload, and Serialize pads the
                // rest with 0xFF.
                if (fs.Length > BLOCKSIZE)
                {
                    int blockArea;
                    // Chunks that end at or before byte 851968 belong to area 1, and later chunks
                    // to area 2. For example, cnt 831 ends exactly at 851968 and is area 1, while
                    // cnt 832 is area 2.
                    if (((cnt + 1) * FW_COMMAND_SIZE) <= BLOCKSIZE)     // 送信バイト数がFW_COMMAND_SIZE*832 Byte以下のとき、byte数を
                    {
                        blockArea = 1;
                    }
                    else                                                // 送信バイト数がFW_COMMAND_SIZE*832 Byteより大きいとき、byte数を
                    {
                        blockArea = 2;
                    }
                    // Keeps a running CRC over the current block. Middle chunks carry the raw
                    // running value. A block's last chunk carries its complement, the finished
                    // CRC-32, and then the running value resets so the second block starts fresh.
                    uiCrc = Calc_crc(data, readLength, uiCrc);
                    uint _crc = uiCrc;
                    if (nextFlg == 0)
                    {
                        _crc = ~uiCrc;
                        uiCrc = ~0U;
                    }

                    SetFwUpExCmd setFwUpExCmd = new SetFwUpExCmd(this.DstIP, this.DstPort, this.SrcPort);
                    // The MAC argument is null, so the command sends straight to the nodes using
                    // the adapter index.
                    bResult = setFwUpExCmd.Execute(null, cnt, nextFlg, readLength, blockArea, _crc, data, CmdSendList, ArpNicIndex, timeout);
                    errMessage = setFwUpExCmd.GetErrorMessage("何れかの端末から");
                }
                else
                {
                    // FWUPコマンド発行
                    SetFwUpCmd setFWCmd = new SetFwUpCmd(this.DstIP, this.DstPort, this.SrcPort);
                    bResult = setFWCmd.Execute(null, cnt, nextFlg, readLength, data, CmdSendList, ArpNicIndex, timeout);
                    errMessage = setFWCmd.GetErrorMessage("何れかの端末から");
                }

                // ユーザによるキャンセル処理
                if (mBgwCommand.CancellationPending)
                {
                    // Cancellation is checked only after each send, so it takes effect between
                    // chunks.
                    e.Cancel = true;
                    bResult = false;
                    break;
                }
                if (bResult == false)
                {
                    // 送信失敗時の処理
                    strMessage = errMessage;
                    System.Windows.MessageBox.Show(strMessage, "エラー",
                        MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }
            }
            // Holds the last error text, or an empty string on success. A later batch overwrites
            // it.
            e.Result = strMessage;
            return bResult;
        }

        // 送信完了
        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reverses the IsEnabled = false set when Exec started the update.
            this.IsEnabled = true;
            this.mBgwCommand.Dispose();
            this.mBgwCommand = null;
        }

        /// <summary>
        /// Computes a reflected CRC-32 over the first len bytes of p with polynomial 0xEDB88320,
        /// one bit at a time, continuing from the given Crc. No initial or final inversion happens
        /// here. Seeding with ~0 and complementing the result gives standard CRC-32, so the ASCII
        /// bytes "123456789" give 0xCBF43926.
        /// </summary>
        public UInt32 Calc_crc(byte[] p, int len, UInt32 Crc)
        {
            const UInt32 POLY_32 = 0xEDB88320U;
            int i;
            int l_cnt = 0;
            while (len-- > 0)
            {
                Crc ^= p[l_cnt++];
                for (i = 0; i < 8; i++)
                {
                    Crc = (Crc >> 1) ^ (((Crc & 1) != 0) ? POLY_32 : 0);
                }
            }
            return Crc;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Deletes the ARP entry for DstIP only if an update was started. A nonzero return is
            // reported as a failure.
            if (ArpChangeFlg == true)
            {
                int res = RenroNor.common.Arp.DeleteArpTable(DstIP);

                if (res != 0)
                {
                    System.Windows.MessageBox.Show("FW更新時のARPテーブルの削除に失敗しました...\n" + "ARPテーブルをご確認ください。", "エラー",
                        System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                }

                // Registers the earlier entry again only when it was flagged and was for the same
                // IP that was just deleted.
                if (ArpFlg == true && DstIP == ArpIP)
                {
                    res = RenroNor.common.Arp.SetArpTable(ArpIP, ArpMAC, ArpNicIndex);

                    if (res != 0)
                    {
                        System.Windows.MessageBox.Show("既に設定しているARPテーブルの再登録に失敗しました...\n" + "ARPテーブルをご確認ください。", "エラー",
                            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                }
            }
        }
    }
}
