/*
 * Runs a ping-based speed test against a destination picked by MAC address, with a WPF window for
 * input, log display and saving the log to a file. The execute handler checks the inputs, disables
 * the controls, notes the current ARP entry for the target IP and starts a BackgroundWorker. The
 * worker pins the IP to the chosen MAC in the ARP table, sends the pings, and writes per-ping
 * lines and a summary to the log through the Dispatcher. The completion handler restores or
 * removes the ARP entry, reports any error and re-enables the controls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.IO;
using System.Threading;
using RenroNor.common;
using System.Windows.Threading;

namespace RenroNor {
    public partial class SpeedTest : Window {
        /// <summary>
        /// Shared data object; the window reads NetIDList, ArpIP and ArpNicIndex from it.
        /// </summary>
        private Data mDataIns = Data.GetInstance;
        /// <summary>
        /// Set by the caller before the window loads; it is preselected only if it appears among
        /// the route MAC addresses.
        /// </summary>
        public string DefaultDstMacAddr;                            //!< デフォルトMACアドレス
        private string DstMacAddr = "";                             //!< MACアドレス変更用
        private string DstIpAddr = "";                             //!< IPアドレス変更用
        private int PacketDataSize;                                 //!< パケット（データ）サイズ
        private int SendNum;                                        //!< 送信回数
        private int Timeout;                                        //!< タイムアウト時間
        private int Interval;                                       //!< インターバル時間
        private DateTime LogFromDate;
        private DateTime LogToDate;
        private BackgroundWorker mBgwCommand;                               //!< バックグラウンド処理用
        private string PrevArpMacAddr = "";                         //!< PING実行前のMACアドレス
        private const string EncodingText = "Shift_JIS";

        /// <summary>
        /// Matches MessagesShow so the worker thread can pass a string through Dispatcher.Invoke.
        /// </summary>
        protected delegate void Delegate_MessagesShow(String message);

        //!< コンストラクタ
        public SpeedTest() {
            InitializeComponent();
        }

        //!< 起動イベントハンドラ
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            // Gathers the MAC addresses of every route of every NetID, skipping duplicates.
            foreach (NetIdInfo netIdInfo in mDataIns.NetIDList) {
                foreach (RouteInfo routeInfo in netIdInfo.RouteInfoList) {
                    if (!comboBox_DstMacAddr.Items.Contains(routeInfo.MacAddr)) {
                        comboBox_DstMacAddr.Items.Add(routeInfo.MacAddr);
                    }
                }
            }
            if (!string.IsNullOrEmpty(DefaultDstMacAddr)) {
                if (comboBox_DstMacAddr.Items.Contains(DefaultDstMacAddr)) {
                    comboBox_DstMacAddr.SelectedItem = DefaultDstMacAddr;
                }
            }
            // Stop stays disabled until a run starts, because mBgwCommand only exists during a
            // run.
            button_SpeedTest_Stop.IsEnabled = false;
        }

        //!< ログ出力クリアボタンイベントハンドラ
        private void button_ClearMessages_Click(object sender, RoutedEventArgs e) {
            if (MessageBoxResult.Yes == MessageBox.Show("出力内容をクリアしますか？", "クリア", MessageBoxButton.YesNo, MessageBoxImage.Question)) {
                textBox_Messages.Clear();
            }
        }

        //!< 停止ボタンイベントハンドラ
        private void button_SpeedTest_Stop_Click(object sender, RoutedEventArgs e) {
            // CancelAsync only raises CancellationPending; the ping in progress still finishes
            // before the worker loop sees it.
            mBgwCommand.CancelAsync();
        }

        //!< ログ保存ボタンイベントハンドラ
        private void button_SaveMessages_Click(object sender, RoutedEventArgs e) {
            System.Windows.Forms.SaveFileDialog saveFile = new System.Windows.Forms.SaveFileDialog();
            // Suggests a timestamped name such as 20240101120000_SpeedTest.txt.
            saveFile.FileName = DateTime.Now.ToString("yyyyMMddHHmmss") + "_SpeedTest.txt";
            saveFile.Filter = "テキスト(*.txt)|*.txt";
            if (saveFile.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
                string saveFilePath = saveFile.FileName;
                string text = textBox_Messages.Text;
                try {
                    // FileMode.Create overwrites an existing file.
                    using (FileStream fs = new FileStream(saveFilePath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                    using (StreamWriter sw = new StreamWriter(fs)) {
                        sw.Write(text);
                    }
                } catch (Exception ex) {
                    MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        //!< PING送信ボタンイベントハンドラ
        private void button_SpeedTest_Execute_Click(object sender, RoutedEventArgs e) {
            // Errors are collected so that every invalid field is reported in one message box.
            string error = "";
            PrevArpMacAddr = "";
            if (comboBox_DstMacAddr.SelectedItem == null) {
                error += "宛先MACアドレスを選択してください。\n";
            }
            int dataSize = 0;
            if (!int.TryParse(textBox_DataSize.Text, out dataSize)) {
                error += "データサイズを正しく入力してください。\n";
            }
            else {
                // Only payloads from 43800 to 65500 bytes are accepted.
                if (dataSize < 43800 || dataSize > 65500) {
                    error += "データサイズは 43800～65500 Byteを入力してください。\n";
                }
            }
            int sendNum = 0;
            if (!int.TryParse(textBox_SendNum.Text, out sendNum)) {
                error += "送信回数を正しく入力してください。\n";
            }
            else {
                // Fewer than 20 pings is rejected.
                if (sendNum < 20) {
                    error += "送信回数を正しく入力してください。\n";
                }
            }
            int timeout = 0;
            if (!int.TryParse(textBox_Timeout.Text, out timeout)) {
                error += "タイムアウトを正しく入力してください。\n";
            }
            int interval = 0;
            if (!int.TryParse(textBox_Interval.Text, out interval)) {
                error += "送信間隔を正しく入力してください。\n";
            }

            if (error.Length > 0) {
                MessageBox.Show(error, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The controls stay disabled until RunWorkerCompleted calls ControlEnable.
            ControlDisable();

            // These fields are set before RunWorkerAsync so the worker thread reads final values.
            DstMacAddr = comboBox_DstMacAddr.SelectedItem.ToString();
            // Every ping goes to this single IP; the selected MAC decides which device answers,
            // through the ARP entry.
            DstIpAddr = mDataIns.ArpIP;
            // Parse cannot fail here, since TryParse already accepted the same texts.
            PacketDataSize = int.Parse(textBox_DataSize.Text);
            SendNum = int.Parse(textBox_SendNum.Text);
            Timeout = int.Parse(textBox_Timeout.Text);
            Interval = int.Parse(textBox_Interval.Text);

            //PING実行前のARPテーブルをチェック（※PING時にARPテーブル＝DstMacAddrになってしまっている）
            Arp.GetMacAddr(DstIpAddr, out PrevArpMacAddr);

            //--- バックグランド（非同期）処理 ---
            mBgwCommand = new BackgroundWorker();
            // Without this flag, CancelAsync would throw an InvalidOperationException.
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_SpeedTest_DoWork);
            // Because the worker is started from the UI thread, this handler runs on the UI thread
            // and may touch controls directly.
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_SpeedTest_RunWorkerCompleted);
            mBgwCommand.RunWorkerAsync();

        }

        //!< PING送信間隔カウント
        private void IntervalCalc() {
            DateTime startTime = DateTime.Now;                              //!< 現在日時 → 計測用
            DateTime nowTime;                                               //!< 現在日時
            TimeSpan diffTime;                                              //!< 経過時間
            TimeSpan ts;
            // Blocks the worker between pings in 200 ms sleeps, leaving early as soon as Stop is
            // pressed.
            while (!mBgwCommand.CancellationPending) {
                nowTime = DateTime.Now;
                diffTime = nowTime - startTime;
                Thread.Sleep(200);
                ts = TimeSpan.FromSeconds(Interval - (diffTime.TotalSeconds * 1000));
                if (ts.TotalSeconds <= 0) {
                    break;
                }
                Thread.Sleep(200);
            }
        }

        //!< キャンセルボタンイベントハンドラ
        private void button_SpeedTest_Close_Click(object sender, RoutedEventArgs e) {
            Close();
        }

        //!< TextBox.Got_Focus → 全選択
        private void TextBox_Got_Focus(object sender, RoutedEventArgs e) {
            (e.Source as TextBox).SelectAll();
        }

        //!< ARP登録（宛先用）
        private bool PingDstArpSetting(string IpAddr, string PlcMacAddr, int ArpNicIndex) {
            // Returns true only when both the delete and the set return 0; if the delete fails, no
            // new entry is set.
            bool result = false;
            
            int delRet = Arp.DeleteArpTable(IpAddr);
            if (delRet == 0) {
                int setRet = Arp.SetArpTable(IpAddr, PlcMacAddr, ArpNicIndex);
                if (setRet == 0) {
                    result = true;
                }
            }

            return result;
        }

        //!< 起動時のコントロール無効化
        private void ControlDisable() {
            // Leaves only Stop usable while the worker runs.
            grid_SpeedTestItems.IsEnabled = false;
            button_ClearMessages.IsEnabled = false;
            button_SpeedTest_Stop.IsEnabled = true;
            button_SaveMessages.IsEnabled = false;
            button_SpeedTest_Execute.IsEnabled = false;
            button_SpeedTest_Close.IsEnabled = false;
        }

        //!< 終了時のコントロール有効化
        private void ControlEnable() {
            grid_SpeedTestItems.IsEnabled = true;
            button_ClearMessages.IsEnabled = true;
            button_SpeedTest_Stop.IsEnabled = false;
            button_SaveMessages.IsEnabled = true;
            button_SpeedTest_Execute.IsEnabled = true;
            button_SpeedTest_Close.IsEnabled = true;
        }

        //!< メッセージ表示用デリゲート
        private void MessagesShow(string message) {
            // Must run on the UI thread, so the worker calls it only through Dispatcher.Invoke.
            textBox_Messages.Text += message;
            textBox_Messages.ScrollToEnd();
        }

        //!< バックグランド配線：処理
        private void BgwCommand_SpeedTest_DoWork(object sender, DoWorkEventArgs e) {
            string sttTime = System.DateTime.Now.ToString();
            using Ping PingSender = new Ping();
            // A zero-filled payload of the requested size.
            byte[] PingData = new byte[PacketDataSize];
            // Times holds round-trip milliseconds of successful replies only; TimesEx counts
            // replies with any other status.
            var Times = new List<long>();
            int TimesEx = 0;

            //--宛先用ARP登録
            // Without the entry the pings would reach whatever device the table points to.
            if (!PingDstArpSetting(DstIpAddr, DstMacAddr, mDataIns.ArpNicIndex)) {
                this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), "ARPテーブルの登録に失敗しました。\n");
                // Returning here still raises RunWorkerCompleted, which restores the previous ARP
                // state and re-enables the controls.
                return;
            }

            this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), string.Format("【{0} 開始】\n" + "PING宛先MACアドレス={1}, データサイズ={2} bytes, 送信回数={3}, タイムアウト={4} ms, 送信間隔={5}ms\n"
                                                                                                , sttTime, DstMacAddr, PacketDataSize.ToString(), SendNum.ToString(), Timeout, Interval)); 
            Thread.Sleep(100);
            for (int i = 0; i < SendNum; i++) {
                string msg = "";
                // Send blocks until a reply arrives or Timeout milliseconds pass.
                var rep = PingSender.Send(DstIpAddr, Timeout, PingData);

                if (rep.Status != IPStatus.Success) {
                    // A failed ping logs the status name, such as TimedOut, in place of a time.
                    msg = rep.Status.ToString();
                    ++TimesEx;
                } else {
                    msg = rep.RoundtripTime.ToString() + " ms";
                    Times.Add(rep.RoundtripTime);
                }
                string Message = string.Format("  {0}回目 -> {1} \n", (i + 1), msg);

                this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), Message);
                
                //! 送信間隔
                IntervalCalc();                             //!< 送信間隔カウント
                // Checked after each ping and its wait; the results gathered so far are still
                // summarized after the break.
                if (mBgwCommand.CancellationPending) {      //!< キャンセル有無チェック
                    this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), "中断しました。\n");
                    break;
                }

            }
            string endTime = System.DateTime.Now.ToString();

            //--結果算出
            if (Times.Count > 0) {
                // Counts the pings actually sent, which is fewer than SendNum after a cancel.
                int numSend = Times.Count + TimesEx;
                int numOk = Times.Count;
                long speedMin = Times.Min();                    //最小
                long speedMax = Times.Max();                    //最大
                // The average is rounded to two decimals before it is used in the throughput
                // estimate.
                double speedAvg = Math.Round(Times.Average(), 2);  //平均
                // The failure percentage is truncated to one decimal; for example, 3 failures out
                // of 7 gives 42.857 × 10 = 428.57, floored to 428, so 42.8%.
                double exRate = Math.Floor((double)TimesEx / numSend * 100 * 10) / 10;
                // Estimated throughput treats half the average round trip as the one-way time for
                // PacketDataSize bytes. Bytes per ms times 8 gives kbit/s, and dividing by 1000
                // gives Mbps, truncated to one decimal. Example: 65500 bytes with a 10 ms average
                // gives 65500 / 5 * 8 / 1000 = 104.8 Mbps. A 0 ms average cannot be measured
                // and leaves it 0.
                double speedEffect = 0;
                //実効速度計測（１往復なので１往復当たりのデータ量を半分に計算）
                if (speedAvg > 0) {
                    speedEffect = Math.Floor(PacketDataSize / (speedAvg / 2) * 8 / 1000 * 10) / 10;
                }

                //--結果出力
                this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), string.Format("送信回数={0}, 成功={1}, 失敗={2}, 失敗率={3}%\n", numSend, Times.Count(), TimesEx, exRate) +
                                                                                        string.Format("最小={0}ms, 最大={1}ms, 平均={2}ms, 推定実効速度={3} Mbps\n", speedMin, speedMax, speedAvg, speedEffect) +
                                                                                        "【" + endTime + " 終了】" + "\n\n"
                                                                                        );
                                                                
            } else if (TimesEx > 0) {
                // Runs only when every ping failed. If no ping completed at all, no summary is
                // written.
                int numSend = TimesEx;
                this.Dispatcher.Invoke(new Delegate_MessagesShow(this.MessagesShow), string.Format("送信回数={0}, 成功=0, 失敗={1}, 失敗率=100%\n" + "【" + endTime + " 終了】" + "\n\n", numSend, numSend));
            }
        }

        //!< バックグランド配線：完了
        private void BgwCommand_SpeedTest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            // An empty PrevArpMacAddr means the IP had no entry before the run, so the temporary
            // entry is deleted; otherwise the previous MAC is written back.
            if (string.IsNullOrEmpty(PrevArpMacAddr)) {
                Arp.DeleteArpTable(DstIpAddr);
            } else {
                PingDstArpSetting(DstIpAddr, PrevArpMacAddr, mDataIns.ArpNicIndex);
            }
            // A ping that throws (e.g. a negative timeout) ends the worker with no result output.
            if (e.Error != null) {
                MessageBox.Show(e.Error.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Nulling the worker matches the Stop button being disabled again by ControlEnable.
            mBgwCommand.Dispose();
            mBgwCommand = null;
            ControlEnable();
        }

    }
}
