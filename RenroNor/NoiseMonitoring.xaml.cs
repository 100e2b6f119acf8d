/*
 * Runs a noise-spectrum measurement on a selected adapter and charts the result. The Get click
 * checks the input, the adapter generation and the command level, then starts a BackgroundWorker.
 * The worker configures and starts the adapter's FFT through memory writes, reads 65536 raw words
 * and reduces them to 624 dB points. SetNoiseSpectrumData files each sweep into a shared queue
 * that DrawChart and the CSV export read. Single, overlay (up to six coloured sweeps) and Max/Min
 * (over the last N sweeps) modes decide how the queue is trimmed and drawn. The Clear button
 * resets the queue, the arrays and the colour counter.
 */
using RenroNor.common;
using RenroNor.command;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Forms.DataVisualization.Charting;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace RenroNor
{
    public partial class NoiseMonitoring : Window
    {
        // FFTデータ個数
        int FFT_DATA_COUNT = 624;

        /// <summary>
        /// Per-point minimum and maximum over the queued sweeps, filled only in Max/Min mode. Both
        /// are null outside that mode, and the CSV export and the Max/Min reset test that null
        /// state.
        /// </summary>
        float[] mMinFFTData = null;
        float[] mMaxFFTData = null;

        /// <summary>
        /// Counts overlay runs since the last reset. Taken modulo mColorList.Count it picks the
        /// line colour, and a value of 0 tells SetNoiseSpectrumData to start a fresh queue.
        /// </summary>
        int mColorNumber = 0;

        private SolidColorBrush CONTROL_COLOR_GREEN = new SolidColorBrush(System.Windows.Media.Color.FromRgb(6, 176, 37));
        private SolidColorBrush CONTROL_COLOR_RED = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x00, 0xC0, 0x00));
        private Color CHART_FRAME_BORDER_COLOR = Color.FromArgb(50, 0, 0, 0);

        // デフォルト設定対応
        Data mDataIns = Data.GetInstance;

        // チャート用バックグランドワーカー
        BackgroundWorker mBackgroundWorker = null;

        // スペクトラムデータ保存キュー
        Queue mNoiseSpectrumDataQueue = new Queue();

        // 重ね書き表示用色リスト
        List<Color> mColorList = new List<Color>() {
                                                        Color.FromArgb(255, 0, 0, 255),
                                                        Color.FromArgb(255, 145, 0, 130),
                                                        Color.FromArgb(255, 0, 135, 0),
                                                        Color.FromArgb(255, 255, 240, 0),
                                                        Color.FromArgb(255, 255, 150, 0),
                                                        Color.FromArgb(255, 255, 0, 0)
        };

        // スペクトラムデータ格納クラス
        class NoiseSpectrumData
        {
            /// <summary>
            /// One sweep's result: the MAC text, the AGC figure as text, the 624 dB values, the
            /// capture time, and the line colour used in overlay mode.
            /// </summary>
            public string MacAddr { get; set; }
            public string Agc { get; set; }
            public float[] FFTData { get; set; }
            public DateTime ExecDatetime { get; set; }
            public Color LineColor { get; set; }

            public NoiseSpectrumData()
            {
                MacAddr = "";
                Agc = "";
                FFTData = new float[624];
                ExecDatetime = DateTime.Now;
                LineColor = Color.FromArgb(255, 0, 0, 255);
            }
        }

        // チャート描画委譲メソッド
        private delegate void DelegateDrawChart(bool IsSuperPosition, bool IsMinMax, int SweepNum);

        // プログレスバー更新委譲メソッド
        private delegate void DelegateUpdateProgressbar(int Value);

        // コンストラクタ
        public NoiseMonitoring()
        {
            InitializeComponent();
        }

        // コンストラクタ
        public NoiseMonitoring(List<RouteInfo> routeInfoList)
        {
            // Each route's MAC is listed in upper case, and the first entry is preselected so that
            // Get has a MAC to work with.
            InitializeComponent();

            // 疎通確認成功の加入者をコンボボックスにセット
            foreach (RouteInfo data in routeInfoList)
            {
                comboBox_MacAddr.Items.Add(data.MacAddr.ToUpper());
            }

            comboBox_MacAddr.SelectedIndex = 0;
        }

        // [取得]ボタンクリック
        private void button_Get_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // 入力値取得
                string macaddr = this.comboBox_MacAddr.Text;
                // Both checkboxes are nullable bools, so an indeterminate state counts as
                // unchecked.
                bool IsSuperPosition = (this.checkbox_Superposition.IsChecked == true) ? true : false;
                bool IsMinMax = (this.checkbox_MinMax.IsChecked == true) ? true : false;
                // SweepNum is parsed only in Max/Min mode, so it stays 0 in the other modes and is
                // passed through unused.
                int SweepNum = 0;
                string sweepnum = this.textBox_SweepNum.Text;

                // MAC未選択の場合は処理無し
                if (string.IsNullOrEmpty(macaddr))
                {
                    return;
                }

                // Max/Min表示かつ掃引数が整数値ではない場合は処理無し
                if (IsMinMax && !int.TryParse(sweepnum, out SweepNum))
                {
                    MessageBox.Show("掃引数の入力値が不正です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }


                // PLC機器世代チェック
                if (4 > Check.Generation(macaddr))
                {
                    MessageBox.Show("このアダプターでは実行できません。\r\n" + macaddr, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // ARP for the adapter is set up before the first command; the worker repeats this
                // before its own memory reads.
                Arp.PlcArpSetting(macaddr);


                // コマンドレベルチェック
                SystemCmd gsCmd = new SystemCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                if (!gsCmd.Execute("", "ux_cmdlvl get"))
                {
                    MessageBox.Show(gsCmd.GetErrorMessage(macaddr), "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }

                // コマンドレベルチェック失敗時
                int cmdlvl = 0;
                // The reply is ASCII with trailing NULs stripped. Only a level that parses and is
                // below 3 stops the run and closes the window. A reply that doesn't parse lets the
                // measurement continue.
                if (int.TryParse(Encoding.ASCII.GetString(gsCmd.Response.CmdString).Replace("\0", ""), out cmdlvl))
                {
                    if (cmdlvl < 3)
                    {
                        MessageBox.Show("コマンドレベルが不足しています。\r\nこの機能を使用するにはアダプターのコマンドレベルが3以上である必要があります。", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.Close();
                        return;
                    }
                }

                // 各コントロール非活性化
                ControlDisable();

                // バックグランドワーカー開始
                object[] prms = { macaddr, IsSuperPosition, IsMinMax, SweepNum };
                // The bar stays indeterminate until the worker's first UpdateProgressbar call. The
                // maximum of 295 matches the last value posted: 40 from the four waits, plus 255
                // more from the 256 read chunks.
                this.progressBar.IsIndeterminate = true;
                this.progressBar.Maximum = 295;
                this.progressBar.Value = 0;
                this.progressBar.Visibility = Visibility.Visible;
                this.label_ResultState.Visibility = Visibility.Hidden;
                mBackgroundWorker = new BackgroundWorker();
                mBackgroundWorker.WorkerSupportsCancellation = true;
                mBackgroundWorker.DoWork += new DoWorkEventHandler(Bgw_GetFft_DoWork);
                mBackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(Bgw_GetFft_RunWorkerCompleted);
                mBackgroundWorker.RunWorkerAsync(prms);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        // バックグラウンドワーカー
        private void Bgw_GetFft_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // 設定値取得
                object[] prms = (object[])e.Argument;
                // The argument order must match the prms array built in button_Get_Click: MAC,
                // overlay flag, Max/Min flag, sweep count.
                string macaddr = prms[0].ToString();
                bool IsSuperPosition = (bool)prms[1];
                bool IsMinMax = (bool)prms[2];
                int SweepNum = (int)prms[3];

                int progress = 0;

                // FFTデータ取得用配列
                int NF_BIT = 16;
                // 2^16 = 65536 raw FFT words are fetched, which is 256 chunks of 256 words each.
                int FFT_NUM = (int)Math.Pow(2, NF_BIT);
                uint[] fftData = new uint[FFT_NUM];

                // FFTデータ格納用配列
                float[] FFTData = new float[FFT_DATA_COUNT];


                Arp.PlcArpSetting(macaddr);


                // メモリ読み出しインスタンス生成
                ReadMem readMemInstance = new ReadMem(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

                // メモリ書き込みインスタンス生成
                WriteMem writeMemInstance = new WriteMem(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

                // FFTデータ開始アドレス取得、FFTモード設定
                if (!readMemInstance.Execute("", 0x50010794, 4, 4))
                {
                    throw new Exception(readMemInstance.GetErrorMessage(macaddr));
                }
                byte[] wbuf = readMemInstance.Response.Data;
                // The 4 bytes that were read are joined little-endian into the start address of
                // the FFT buffer, which the read loop below walks.
                int fftAddr = (wbuf[3] << 24) + (wbuf[2] << 16) + (wbuf[1] <<  8) + wbuf[0];
                uint data = 0x210;
                // The read buffer is reused to hold the new value as 4 little-endian bytes before
                // it is written back.
                wbuf[0] = (byte)((data >>  0) & 0x00FF);
                wbuf[1] = (byte)((data >>  8) & 0x00FF);
                wbuf[2] = (byte)((data >> 16) & 0x00FF);
                wbuf[3] = (byte)((data >> 24) & 0x00FF);
                if (!writeMemInstance.Execute("", 0x50010798, 4, 4, wbuf))
                {
                    throw new Exception(writeMemInstance.GetErrorMessage(macaddr));
                }

                // FFT動作許可
                data = 0x2;
                wbuf[0] = (byte)((data >>  0) & 0x00FF);
                wbuf[1] = (byte)((data >>  8) & 0x00FF);
                wbuf[2] = (byte)((data >> 16) & 0x00FF);
                wbuf[3] = (byte)((data >> 24) & 0x00FF);
                if (!writeMemInstance.Execute("", 0x50010790, 4, 4, wbuf))
                {
                    throw new Exception(writeMemInstance.GetErrorMessage(macaddr));
                }

                // 待機後、AGC値取得
                for (int i = 0; i < 4; i++)
                {
                    Thread.Sleep(1000);
                    progress += 10;
                    Dispatcher.Invoke(new DelegateUpdateProgressbar(UpdateProgressbar), progress);
                }
                if (!readMemInstance.Execute("", 0x5001078C, 4, 4))
                {
                    throw new Exception(readMemInstance.GetErrorMessage(macaddr));
                }
                wbuf = readMemInstance.Response.Data;
                data = ((((uint)wbuf[3]) << 24) + (((uint)wbuf[2]) << 16) + (((uint)wbuf[1]) << 8) + wbuf[0]);
                int irom = (int)data;
                // Worked example: a raw value of 10 gives (10-2)*6-15 = 33. This figure is
                // subtracted in the dB formula and stored as the sweep's Agc text.
                int irom_l = (irom - 2) * 6 - 15;

                // FFTデータ取得
                for (int j = 0; j < (FFT_NUM / 256); j++)
                {
                    if (!readMemInstance.Execute("", fftAddr, 1024, 4))
                    {
                        throw new Exception(readMemInstance.GetErrorMessage(macaddr));
                    }
                    wbuf = readMemInstance.Response.Data;
                    // progress++ posts the value before it is incremented, so the first chunk
                    // shows 40 and the 256th shows 295.
                    Dispatcher.Invoke(new DelegateUpdateProgressbar(UpdateProgressbar), progress++);
                    int k = 0;
                    for (int i = 0; i < 256; i++)
                    {
                        data = ((((uint)wbuf[k + 3]) << 24) + (((uint)wbuf[k + 2]) << 16) + (((uint)wbuf[k + 1]) << 8) + wbuf[k + 0]);
                        fftData[j * 256 + i] = data;
                        k = k + 4;
                    }
                    fftAddr = fftAddr + 1024;
                }

                //FFTデータ分解能（625）分析
                for (int i = 0; i < FFT_DATA_COUNT; i++)
                {
                    uint tmp_max = 0;
                    int ifft_start = (int)(i * FFT_NUM / 625.0);
                    int ifft_stop = (int)((i + 1) * FFT_NUM / 625.0);
                    for (int j = ifft_start; j < ifft_stop; j++)
                    {
                        // Each bin keeps the largest sum of two neighbouring words.
                        if (tmp_max < (fftData[j] + fftData[j + 1]))
                        {
                            tmp_max = fftData[j] + fftData[j + 1];
                        }
                    }
                    //dB変換
                    float fft_db = (tmp_max / (float)Math.Pow(2, 32));
                    if (fft_db < 1E-10f) fft_db = (float)1E-10;
                    float fft_db_disp = (float)Math.Log10(fft_db) * 10 - irom_l + (17 - NF_BIT) * 5;
                    // The cast truncates toward zero to two decimals, e.g. -45.678 becomes -45.67.
                    FFTData[i] = ((int)(fft_db_disp * 100)) / (float)100.0; //dB変換
                }

                // スペクトラムデータ制御
                NoiseSpectrumData data1 = new NoiseSpectrumData();
                data1.MacAddr = macaddr;
                data1.Agc = irom_l.ToString();
                data1.FFTData = FFTData;
                data1.ExecDatetime = DateTime.Now;

                // The shared queue and the Min/Max arrays are updated here on the worker thread.
                // The drawing call after it goes through Dispatcher.Invoke, which blocks until the
                // chart has been drawn on the UI thread.
                SetNoiseSpectrumData(data1, IsSuperPosition, IsMinMax, SweepNum);

                //チャート描画
                this.Dispatcher.Invoke(new DelegateDrawChart(DrawChart), IsSuperPosition, IsMinMax, SweepNum);

                // RunWorkerCompleted casts Result to bool, so both the success and the failure
                // paths must set it.
                e.Result = true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Result = false;
            }
        }

        // バックグラウンドワーカー_完了処理
        private void Bgw_GetFft_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The worker is disposed and cleared so that the next Get click creates a new one with
            // fresh handlers.
            mBackgroundWorker.Dispose();
            mBackgroundWorker = null;

            // プログレスバー非表示化
            this.progressBar.Visibility = Visibility.Hidden;
            this.label_ResultState.Visibility = Visibility.Visible;

            // 処理結果
            if ((bool)e.Result)
            {
                this.button_Clear.IsEnabled = true;
                this.button_SaveImage.IsEnabled = true;
                this.button_SaveCsv.IsEnabled = true;
                this.label_ResultState.Content = "【Get】Completed";
            }
            else
            {
                // On failure the Clear button keeps its state, so results from an earlier run can
                // still be cleared.
                this.button_SaveImage.IsEnabled = false;
                this.button_SaveCsv.IsEnabled = false;
                this.label_ResultState.Content = "Failed";
            }

            // 各コントロール活性化
            ControlEnable();
        }

        // [クリア]ボタンクリック
        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            string message = "実行結果をクリアします。よろしいですか？";
            if (MessageBox.Show(message, "確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // 格納データクリア、合成／Max／Min用配列クリア
                mNoiseSpectrumDataQueue = new Queue();
                mMinFFTData = null;
                mMaxFFTData = null;
                mColorNumber = 0;

                // チャートクリア
                chart_NoiseSpectrum.Titles.Clear();
                chart_NoiseSpectrum.ChartAreas.Clear();
                chart_NoiseSpectrum.Series.Clear();

                // 保存ボタン非活性化
                this.button_Clear.IsEnabled = false;
                this.button_SaveImage.IsEnabled = false;
                this.button_SaveCsv.IsEnabled = false;

                this.label_ResultState.Content = "";
            }
        }

        // [グラフを画像保存]ボタンクリック
        private void button_SaveImage_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The default file name carries the current time to the minute, e.g.
                // NoiseSpectrum_YYYYMMDDhhmm.png.
                string datetime = DateTime.Now.ToString("yyyyMMddHHmm");
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "Image File(.png)|*.png";
                saveFileDialog.FileName = "NoiseSpectrum_" + datetime + ".png";

                if (saveFileDialog.ShowDialog() == true)
                {
                    string filename = saveFileDialog.FileName;
                    // The chart control writes out whatever is drawn at that moment, including any
                    // overlay titles and Min/Max lines.
                    this.chart_NoiseSpectrum.SaveImage(filename, ChartImageFormat.Png);
                    this.label_ResultState.Content = "【Save Image】Completed";
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.label_ResultState.Content = "【Save Image】Failed";
            }
        }

        // [グラフをCSV保存]ボタンクリック
        private void button_SaveCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing measured yet, the export returns without a dialog. The finally
                // block still runs and enables the window.
                if (mNoiseSpectrumDataQueue.Count == 0)
                {
                    return;
                }

                string datetime = DateTime.Now.ToString("yyyyMMddHHmm");
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                saveFileDialog.Filter = "CSV File(.csv)|*.csv";
                saveFileDialog.FileName = "NoiseSpectrum_" + datetime + ".csv";

                if (saveFileDialog.ShowDialog() == true)
                {
                    string filename = saveFileDialog.FileName;

                    // 各コントロール非活性化
                    ControlDisable();

                    // CSVデータ作成
                    StringBuilder builder = new StringBuilder();
                    builder.Append("MAC Address,AGC,");

                    // Header columns are i*0.05 for i = 0..623, i.e. 0 to 31.15. They follow the
                    // MAC Address and AGC columns.
                    string[] indexes = new string[FFT_DATA_COUNT];
                    for (var i = 0; i < FFT_DATA_COUNT; i++)
                    {
                        indexes[i] = (i * 0.05).ToString();
                    }
                    builder.Append(String.Join(",", indexes));
                    builder.Append("\r\n");
                    // One row per queued sweep, in queue order from oldest to newest, each with
                    // its 624 values.
                    foreach (NoiseSpectrumData data in mNoiseSpectrumDataQueue)
                    {
                        builder.Append(data.MacAddr + ",");
                        builder.Append(data.Agc + ",");
                        builder.Append(String.Join(",", data.FFTData));
                        builder.Append("\r\n");
                    }

                    // Minimum and Maximum rows are added only when Max/Min arrays exist, and they
                    // use "-" in the AGC column.
                    if ((mMinFFTData != null) && (mMaxFFTData != null))
                    {
                        builder.Append("Minimum,-,");
                        builder.Append(String.Join(",", this.mMinFFTData));
                        builder.Append("\r\n");
                        builder.Append("Maximum,-,");
                        builder.Append(String.Join(",", this.mMaxFFTData));
                        builder.Append("\r\n");
                    }

                    //ファイルに書き込む
                    using (StreamWriter writer = new StreamWriter(filename, false, Encoding.GetEncoding("Shift_JIS")))
                    {
                        writer.Write(builder.ToString());
                        writer.Flush();
                    }

                    this.label_ResultState.Content = "【Save CSV】Completed";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                this.label_ResultState.Content = "【Save CSV】Failed";
            }
            finally
            {
                // 各コントロール活性化
                ControlEnable();
            }
        }

        // [閉じる]ボタンクリック
        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        // [Max/Min表示]チェックON
        private void checkBox_MinMax_Checked(object sender, RoutedEventArgs e)
        {
            // 「前回の結果と重ね書きする」は「Max/Min表示」と相反のため、チェックOFF／非活性化
            this.checkbox_Superposition.IsChecked = false;
            // Unchecking Superposition while Max/Min is on keeps the two modes exclusive, so
            // SetNoiseSpectrumData never sees both flags set from the UI.
            this.checkbox_Superposition.IsEnabled = false;

            // 掃引数入力ボックスを活性化
            this.textBox_SweepNum.IsEnabled = true;
        }

        // [Max/Min表示]チェックOFF
        private void checkBox_MinMax_Unchecked(object sender, RoutedEventArgs e)
        {
            // 「前回の結果と重ね書きする」を活性化
            this.checkbox_Superposition.IsEnabled = true;

            // 掃引数入力ボックスを非活性化
            this.textBox_SweepNum.IsEnabled = false;
        }

        // [前回の結果と重ね書きする]チェックON
        private void checkbox_Superposition_Checked(object sender, RoutedEventArgs e)
        {
            // 「Max/Min表示」は「前回の結果と重ね書きする」と相反のため、チェックOFF／非活性化
            this.checkbox_MinMax.IsChecked = false;
            // This mirrors the Max/Min handler: Max/Min is unchecked and locked while overlay is
            // on.
            this.checkbox_MinMax.IsEnabled = false;
        }

        // [前回の結果と重ね書きする]チェックOFF
        private void checkbox_Superposition_Unchecked(object sender, RoutedEventArgs e)
        {
            // 「Max/Min表示」を活性化
            this.checkbox_MinMax.IsEnabled = true;
        }

        // コントロール非活性化
        private void ControlDisable()
        {
            // Disabling the window itself also disables every child control.
            this.IsEnabled = false;
        }

        // コントロール活性化
        private void ControlEnable()
        {
            this.IsEnabled = true;
        }

        // スペクトラムデータの取得＋Max/Min計算
        private void SetNoiseSpectrumData(NoiseSpectrumData noiseSpectrumData, bool IsSuperPosition, bool IsMinMax, int SweepNum)
        {
            // 前回の結果と重ね書き実施しないならば、色インデックスを初期値に
            if (IsSuperPosition == false)
            {
                mColorNumber = 0;
            }

            // Max/Min表示未実施ならば、Max/Min比較用配列を初期値に
            if (IsMinMax == false)
            {
                mMinFFTData = null;
                mMaxFFTData = null;
            }


            if ((IsSuperPosition == false) && (IsMinMax == false))
            {
                // 重ね書き／MinMaxいずれも未実施ならば、スペクトラムデータを初期値に
                mNoiseSpectrumDataQueue = new Queue();
            }
            else if (IsSuperPosition == true)
            {
                // 色インデックスが初期値の場合は、スペクトラムデータを初期値に
                if (mColorNumber == 0)
                {
                    mNoiseSpectrumDataQueue = new Queue();
                }

                // 取得したデータに色を指定
                int idx = mColorNumber % mColorList.Count;
                noiseSpectrumData.LineColor = mColorList[idx];

                // 次の色のインデックスを指定
                mColorNumber++;

                // スペクトラムデータのキューが規定数を超えている場合はデキュー
                while (true)
                {
                    // Trimming to at most 5 before the enqueue leaves at most 6 sweeps. Because
                    // they are consecutive runs, each has a different colour.
                    if (mNoiseSpectrumDataQueue.Count <= (mColorList.Count - 1))
                    {
                        break;
                    }
                    mNoiseSpectrumDataQueue.Dequeue();
                }
            }
            else if (IsMinMax == true)
            {
                // Max/Min比較用配列が未初期値の場合は、スペクトラムデータ及びMax/Min比較用配列を初期値に
                if ((mMinFFTData == null) && (mMaxFFTData == null))
                {
                    mNoiseSpectrumDataQueue = new Queue();
                    mMinFFTData = new float[FFT_DATA_COUNT];
                    mMaxFFTData = new float[FFT_DATA_COUNT];
                }

                // スペクトラムデータのキューが規定数を超えている場合はデキュー
                while (true)
                {
                    // Worked example with SweepNum 3: a fourth sweep finds 3 queued, drops the
                    // oldest, and ends with 3 after the enqueue. A SweepNum of 0 or less keeps
                    // only the newest sweep.
                    if (mNoiseSpectrumDataQueue.Count <= Math.Max(SweepNum - 1, 0))
                    {
                        break;
                    }
                    mNoiseSpectrumDataQueue.Dequeue();
                }
            }


            // スペクトラムデータ追加
            mNoiseSpectrumDataQueue.Enqueue(noiseSpectrumData);


            // 格納データ分からMax/Minを見つける
            if (IsMinMax == true)
            {
                for (int i = 0; i < FFT_DATA_COUNT; i++)
                {
                    // A running value of 0 is replaced by the next sample, so the first queued
                    // sweep seeds both min and max for each point.
                    float maxData = 0;
                    float minData = 0;
                    foreach (NoiseSpectrumData data in mNoiseSpectrumDataQueue)
                    {
                        float[] data1 = data.FFTData;
                        if ((maxData == 0) || (maxData < data1[i]))
                        {
                            maxData = data1[i];
                        }
                        if ((minData == 0) || (minData > data1[i]))
                        {
                            minData = data1[i];
                        }
                    }
                    mMinFFTData[i] = minData;
                    mMaxFFTData[i] = maxData;
                }
            }
        }

        // チャート描画
        private void DrawChart(bool IsSuperPosition, bool IsMinMax, int SweepNum)
        {
            // チャートクリア
            chart_NoiseSpectrum.Titles.Clear();
            chart_NoiseSpectrum.ChartAreas.Clear();
            chart_NoiseSpectrum.Series.Clear();


            // ChartAreaを作成してチャートに追加
            Title title = new Title();
            ChartArea chartarea = new ChartArea();
            chartarea.AxisX.Title = "[MHz]";
            chartarea.AxisX.Minimum = 0.0f;
            // The X axis spans 0 to 31.25 MHz (625 points at 0.05 MHz) with 6.25 MHz steps. The Y
            // axis is fixed at -120 to -20 dB.
            chartarea.AxisX.Maximum = 625 / 20.0f;
            chartarea.AxisX.Interval = 625 / 20.0f / 5;
            chartarea.AxisX.LineColor = CHART_FRAME_BORDER_COLOR;
            chartarea.AxisX.MajorGrid.LineColor = this.CHART_FRAME_BORDER_COLOR;
            chartarea.AxisY.Title = "[dB]";
            chartarea.AxisY.Minimum = -120;
            chartarea.AxisY.Maximum = -20;
            chartarea.AxisY.Interval = 20;
            chartarea.AxisY.LineColor = CHART_FRAME_BORDER_COLOR;
            chartarea.AxisY.MajorGrid.LineColor = this.CHART_FRAME_BORDER_COLOR;
            chart_NoiseSpectrum.ChartAreas.Add(chartarea);

            if (IsSuperPosition == true)
            {
                // 重ね書き表示の場合

                int area_idx = 0;

                // チャートタイトル
                foreach (NoiseSpectrumData data in mNoiseSpectrumDataQueue)
                {
                    title = new Title();
                    title.Font = new System.Drawing.Font("", 10);
                    title.ForeColor = data.LineColor;
                    title.Text = string.Format("MAC Address: {0}    AGC: {1}dB", data.MacAddr, data.Agc);
                    title.Position.X = 50;
                    // Each extra title sits 3 percent lower. The plot area shrinks by 3 and moves
                    // down by 3 to make room, so with six sweeps the last title is at 21, the
                    // height is 64 and the top is 25.
                    title.Position.Y = 6 + (area_idx * 3);
                    chart_NoiseSpectrum.Titles.Add(title);

                    // エリア幅指定（2バイト位置出力用領域を確保するため）
                    chart_NoiseSpectrum.ChartAreas[0].InnerPlotPosition.Width = 88;

                    // エリア高さ指定（タイトルが増えるほどエリア高さ指定減）
                    chart_NoiseSpectrum.ChartAreas[0].InnerPlotPosition.Height = 79 - (area_idx * (float)3);

                    // エリアの横位置を指定（2バイト位置出力用領域を確保するため）
                    chart_NoiseSpectrum.ChartAreas[0].InnerPlotPosition.X = 9;

                    // エリアの縦位置を指定（タイトルが増えるにつれて、エリアを下げる）
                    chart_NoiseSpectrum.ChartAreas[0].InnerPlotPosition.Y = 10 + (area_idx * (float)3);

                    // FFTデータ表示用
                    Series series = new Series();
                    series.ChartType = SeriesChartType.FastLine;
                    series.Color = data.LineColor;
                    series.Name = null;
                    series.BorderWidth = 1;
                    for (int i = 0; i < FFT_DATA_COUNT; i++)
                    {
                        // Point i is plotted at (i+1)*0.05 MHz, so the 624 points run from 0.05 to
                        // 31.2.
                        series.Points.AddXY((i + 1) * 0.05, data.FFTData[i]);
                    }
                    chart_NoiseSpectrum.Series.Add(series);

                    area_idx++;
                }
            }
            else
            {
                // 重ね書き表示でない場合

                NoiseSpectrumData data1 = new NoiseSpectrumData();
                // Walking the whole queue leaves data1 holding the last entry, which is the newest
                // sweep.
                foreach (NoiseSpectrumData data in mNoiseSpectrumDataQueue)
                {
                    data1 = data;
                }

                // チャートタイトル
                title.Font = new Font("", 12);
                title.Text = string.Format("MAC Address: {0}    AGC: {1}dB", data1.MacAddr, data1.Agc);
                chart_NoiseSpectrum.Titles.Add(title);

                // FFTデータ表示用
                Series series = new Series();
                series.ChartType = SeriesChartType.FastLine;
                series.Color = data1.LineColor;
                series.Name = null;
                series.BorderWidth = 1;
                for (int i = 0; i < FFT_DATA_COUNT; i++)
                {
                    series.Points.AddXY((i + 1) * 0.05, data1.FFTData[i]);
                }
                chart_NoiseSpectrum.Series.Add(series);


                // Min and Max lines are skipped when only one sweep is stored.
                if ((IsMinMax == true) && (mNoiseSpectrumDataQueue.Count > 1))
                {
                    // Max/Min表示の場合

                    // Min FFTデータ表示用
                    Series seriesMin = new Series();
                    seriesMin.ChartType = SeriesChartType.FastLine;
                    seriesMin.Color = System.Drawing.Color.FromArgb(255, 0, 255, 0);
                    seriesMin.Name = null;
                    seriesMin.IsVisibleInLegend = false;
                    seriesMin.BorderWidth = 1;
                    for (int i = 0; i < FFT_DATA_COUNT; i++)
                    {
                        seriesMin.Points.AddXY((i + 1) * 0.05, mMinFFTData[i]);
                    }
                    chart_NoiseSpectrum.Series.Add(seriesMin); 

                    // Max FFTデータ表示用
                    Series seriesMax = new Series();
                    seriesMax.ChartType = SeriesChartType.FastLine;
                    seriesMax.Color = System.Drawing.Color.FromArgb(255, 255, 0, 0);
                    seriesMax.Name = null;
                    seriesMax.IsVisibleInLegend = false;
                    seriesMax.BorderWidth = 1;
                    for (int i = 0; i < FFT_DATA_COUNT; i++)
                    {
                        seriesMax.Points.AddXY((i + 1) * 0.05, mMaxFFTData[i]);
                    }
                    chart_NoiseSpectrum.Series.Add(seriesMax);

                }
            }


        }

        // プログレスバー更新
        private void UpdateProgressbar(int Value)
        {
            // The first update ends the indeterminate state, so the bar shows real progress from
            // then on.
            this.progressBar.IsIndeterminate = false;
            this.progressBar.Value = Value;
        }





    }
}
