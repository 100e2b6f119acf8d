/*
 * Runs a two-way link measurement between a base station and a chosen destination station and
 * shows, for each direction, a CINR chart, the PHY rate and AGC, a PAM share per level and an
 * estimated FEC name. Get starts a BackgroundWorker whose loop takes a snapshot of
 * SymmetricalDataArray at the start of each sweep. It then queries PHY rate, CINR, both threshold
 * tables, AGC and a PAM enable value through command objects, and derives PAM shares and a FEC
 * name with CinrToPam. When Min/Max is on, it queues the sweep for history. It then hands drawing
 * to the UI thread through Dispatcher.Invoke and waits out the interval. Index 0 of
 * SymmetricalDataArray and SymmetricalControlArray is the left chart and index 1 the right; both
 * arrays hold null entries until Symmetrical_initialize runs from Window_Loaded. Any failed query
 * puts back the snapshot, ends the loop and shows DialogMessage. Save writes the current values,
 * or the queued history, to a Shift_JIS CSV file.
 */
using RenroNor.command;
using RenroNor.common;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.DataVisualization.Charting;
using Microsoft.Win32;

namespace RenroNor
{
    /// <summary>
    /// CINR表示のロジック
    /// </summary>
    public partial class CinrMonitor : Window
    {
	    /// <summary>
	    /// User-scope environment variable that holds the folder of the last saved CSV.
	    /// button_Save_Click reads it to choose the dialog's starting folder and writes it after
	    /// each confirmed save, so the choice persists across sessions.
	    /// </summary>
	    private static readonly string environmentVariableName = "HDPLC_TOOL_CURRENT_DIR_PATH";
	    /// <summary>
	    /// Binds one chart, six PAM labels and bars and a FEC label to one measurement direction;
	    /// index 0 is the left chart, index 1 the right.
	    /// </summary>
	    public class SymmetricalControl
	    {
		    /// <summary>
		    /// CINRチャート
		    /// </summary>
		    public Chart CinrChart;
		    /// <summary>
		    /// トーンマップ名1～6
		    /// </summary>
		    public Label[] PamLabelArray;
		    /// <summary>
		    /// ProgressBar1～6
		    /// </summary>
		    public ProgressBar[] PamProgressBarArray;
		    /// <summary>
		    /// FEC名1
		    /// </summary>
		    public Label FecName;
		
            /// <summary>
            /// コントローラ用データクラスのコンストラクタ
            /// </summary>
            public SymmetricalControl()
            {
                // Placeholder objects only; Symmetrical_initialize builds each instance with an
                // object initializer, which runs after this constructor, so every field here is
                // replaced by the window's own chart, labels, bars and FEC label.
                this.CinrChart = new Chart();
                // Six slots, one per PAM level, in the same order as the PamArray that CinrToPam
                // produces and ShowToneMap reads by index.
                this.PamLabelArray = new Label[6];
                this.PamProgressBarArray = new ProgressBar[6];
                this.FecName = new Label();
            }
        }
        /// <summary>
        /// Measurement state for one direction; index 0 is base ←←← destination, index 1 is
        /// destination ←←← base, as set in the polling loop.
        /// </summary>
        public class SymmetricalData
        {
            /// <summary>
            /// MacAddress is the station that gets the ARP setting for the PHY rate, CINR and PAM
            /// queries, and DstMacAddress is the other end; the polling loop swaps the pair for
            /// index 1, so the two directions are mirror images.
            /// </summary>
            public string MacAddress;
            public string DstMacAddress;
            /// <summary>
            /// Phyrate is the raw rate divided by 1024 and rounded in GetPhyrate. MinPhyrate and
            /// MaxPhyrate use 0 as "not set" in the running mode and -1 after a history scan over
            /// an empty queue.
            /// </summary>
            public int Phyrate;
            public int MinPhyrate;
            public int MaxPhyrate;
            /// <summary>
            /// The five queues (PHY rate, AGC, CINR, PAM, FEC) are kept in lockstep by SetQueue, so
            /// position i in each belongs to the same sweep; button_Save_Click relies on this when
            /// it reads them by index.
            /// </summary>
            public Queue PhyrateQueue;
            public int Agc;
            public Queue AgcQueue;
            /// <summary>
            /// CinrArray holds 432 per-carrier dB values; GetCinr assigns a new array each sweep,
            /// and carriers the device did not report stay 0.
            /// </summary>
            public int[] CinrArray;
            /// <summary>
            /// GetMinCinr and GetMaxCinr fill these arrays in place and return the same array
            /// objects, so callers see later updates through any kept reference.
            /// </summary>
            public int[] MinCinrArray;
            public int[] MaxCinrArray;
            public Queue CinrQueue;
            /// <summary>
            /// PamArray holds six percentages in CinrToPam order and is replaced through
            /// CinrToPam's out parameter each sweep.
            /// </summary>
            public float[] PamArray;
            public Queue PamQueue;
            /// <summary>
            /// FecName is the bare name from CinrToPam; the queued copy and the on-screen label
            /// append the 32PAM On/Off suffix.
            /// </summary>
            public string FecName;
            public Queue FecNameQueue;
            /// <summary>
            /// PamEnableBit is the value parsed from the device reply. Only the value 32 exactly is
            /// shown as 32PAM On, while CinrToPam tests its lowest six bits separately.
            /// </summary>
            public int PamEnableBit;
            /// <summary>
            /// DirectionText holds the arrow placed between the two MAC addresses in each chart
            /// title.
            /// </summary>
            public string DirectionText;

            /// <summary>
            /// コントローラ用データクラスのコンストラクタ
            /// </summary>
            public SymmetricalData()
            {
                // Every array starts at full size (432 or 6) and filled with zeros, so a new
                // instance can be drawn or saved before any sweep has run.
                this.MacAddress = "";
                this.DstMacAddress = "";
                this.Phyrate = 0;
                this.MinPhyrate = 0;
                this.MaxPhyrate = 0;
                this.PhyrateQueue = new Queue();
                this.Agc = 0;
                this.AgcQueue = new Queue();
                this.CinrArray = new int[432];
                this.MinCinrArray = new int[432];
                this.MaxCinrArray = new int[432];
                this.CinrQueue = new Queue();
                this.PamArray = new float[6];
                this.PamQueue = new Queue();
                this.FecName = "";
                this.FecNameQueue = new Queue();
                this.PamEnableBit = 0;
                this.DirectionText = "";
            }

            /// <summary>
            /// 各キューの格納処理
            /// </summary>
            /// <param name="SweepNum"></param>
            public void SetQueue(int SweepNum)
            {
                // Queues the array references themselves, so GetCinr must assign a new array each
                // sweep for history entries to stay distinct.
                this.PhyrateQueue.Enqueue(this.Phyrate);
                // One entry goes into each of the five queues, so they all keep the same length.
                this.CinrQueue.Enqueue(this.CinrArray);
                this.AgcQueue.Enqueue(this.Agc);
                this.PamQueue.Enqueue(this.PamArray);
                // The FEC entry is stored already carrying its 32PAM suffix; the multi-row CSV
                // path writes it as is, while the single-row path builds the suffix itself.
                this.FecNameQueue.Enqueue(this.FecName + " (32PAM:" + (this.PamEnableBit == 32 ? "On)" : "Off)"));

                // Drops the oldest entries until at most SweepNum remain; SweepNum 0 means no
                // limit. The loop runs once per queued entry, so a lowered SweepNum is reached in
                // one call.
                for (int i = this.CinrQueue.Count; i > 0; i--)
                {
                    if (SweepNum == 0 || this.CinrQueue.Count <= SweepNum)
                    {
                        break;
                    }
                    // All five queues lose their oldest entry together, so positions keep
                    // matching; e.g. SweepNum 3 with 5 entries removes two entries from each
                    // queue.
                    this.PhyrateQueue.Dequeue();
                    this.CinrQueue.Dequeue();
                    this.AgcQueue.Dequeue();
                    this.PamQueue.Dequeue();
                    this.FecNameQueue.Dequeue();
                }
            }

            /// <summary>
            /// 現在保持している測定結果の最小PHYレートを求める
            /// </summary>
            /// <param name="IsShowMinMax"></param>
            /// <returns></returns>
            public int GetMinPhyrate(bool IsShowMinMax)
            {
                // With Min/Max on, the minimum is recomputed from the whole PHY rate queue on each
                // call, and the previous value is discarded.
                if (IsShowMinMax)
                {
                    // -1 marks not found; with an empty queue -1 is returned.
                    this.MinPhyrate = -1;
                    foreach (int val in this.PhyrateQueue)
                    {
                        // e.g. a queue of 40, 35, 52 gives 35.
                        if (this.MinPhyrate == -1 || val < this.MinPhyrate)
                        {
                            this.MinPhyrate = val;
                        }
                    }
                }
                else
                {
                    // Without Min/Max, a running minimum across calls; 0 means not set, so a
                    // measured rate of 0 is replaced by the next reading.
                    if (this.MinPhyrate == 0 || this.MinPhyrate > this.Phyrate)
                    {
                        // e.g. a stored 40 and a current rate of 35 give 35; a stored 0 always
                        // takes the current rate.
                        this.MinPhyrate = this.Phyrate;
                    }
                }
                return this.MinPhyrate;
            }

            /// <summary>
            /// 現在保持している測定結果の最大PHYレートを求める
            /// </summary>
            /// <param name="IsShowMinMax"></param>
            /// <returns></returns>
            public int GetMaxPhyrate(bool IsShowMinMax)
            {
                if (IsShowMinMax)
                {
                    // Same -1 "not found" marker as the minimum, so an empty queue returns -1.
                    this.MaxPhyrate = -1;
                    foreach (int val in this.PhyrateQueue)
                    {
                        // e.g. a queue of 40, 35, 52 gives 52.
                        if (this.MaxPhyrate == -1 || val > this.MaxPhyrate)
                        {
                            this.MaxPhyrate = val;
                        }
                    }
                }
                else
                {
                    // Running maximum across calls when Min/Max is off; 0 means not set.
                    if (this.MaxPhyrate == 0 || this.MaxPhyrate < this.Phyrate)
                    {
                        this.MaxPhyrate = this.Phyrate;
                    }
                }
                return this.MaxPhyrate;
            }

            /// <summary>
            /// 現在保持している測定結果の最小CINRを求める
            /// </summary>
            /// <returns></returns>
            public int[] GetMinCinr()
            {
                // Starts from a copy of the current sweep, so CinrArray itself is never lowered
                // while the minimum is built.
                this.CinrArray.CopyTo(this.MinCinrArray, 0);
                // When the current CINR sums to 0 or less, no sweep has data and the current
                // values are returned unchanged.
                if (Enumerable.Aggregate(this.MinCinrArray, (sum, val) => sum += val) > 0)
                {
                    // Folds every queued sweep in, carrier by carrier; e.g. values of 20, 18 and
                    // 25 at one carrier leave 18. The current sweep is already queued by SetQueue,
                    // so it is compared with itself once.
                    foreach (int[] cinrArray in this.CinrQueue)
                    {
                        for (int i = 0; i < cinrArray.Length; i++)
                        {
                            if (this.MinCinrArray[i] > cinrArray[i])
                            {
                                this.MinCinrArray[i] = cinrArray[i];
                            }
                        }
                    }
                }
                return this.MinCinrArray;
            }

            /// <summary>
            /// 現在保持している測定結果の最大CINRを求める
            /// </summary>
            /// <returns></returns>
            public int[] GetMaxCinr()
            {
                // Copies the current sweep first, as GetMinCinr does, so CinrArray is not raised
                // in place.
                this.CinrArray.CopyTo(this.MaxCinrArray, 0);
                // When the current sweep sums to 0 or less, the copied current values are returned
                // and the queue is not scanned.
                if (Enumerable.Aggregate(this.MaxCinrArray, (sum, val) => sum += val) > 0)
                {
                    foreach (int[] cinrArray in this.CinrQueue)
                    {
                        for (int i = 0; i < cinrArray.Length; i++)
                        {
                            // e.g. carrier values of 20, 18 and 25 across the queue leave 25.
                            if (this.MaxCinrArray[i] < cinrArray[i])
                            {
                                this.MaxCinrArray[i] = cinrArray[i];
                            }
                        }
                    }
                }
                return this.MaxCinrArray;
            }

            /// <summary>
            /// Shallow copy: arrays and queues are shared with the source, only value fields and
            /// strings are separate.
            /// </summary>
            public SymmetricalData ShallowCopy()
            {
                // Used by the polling loop as its pre-sweep snapshot. Restoring it brings back
                // fields that the sweep reassigns, such as Phyrate, Agc, CinrArray, PamArray,
                // FecName, PamEnableBit, and the queues replaced when Min/Max is off. Changes made
                // in place to shared arrays or queues are not undone.
                SymmetricalData SymmetricalDataCopy = new SymmetricalData()
                {
                    MacAddress = this.MacAddress,
                    DstMacAddress = this.DstMacAddress,
                    Phyrate = this.Phyrate,
                    PhyrateQueue = this.PhyrateQueue,
                    MinPhyrate = this.MinPhyrate,
                    MaxPhyrate = this.MaxPhyrate,
                    Agc = this.Agc,
                    AgcQueue = this.AgcQueue,
                    CinrArray = this.CinrArray,
                    MinCinrArray = this.MinCinrArray,
                    MaxCinrArray = this.MaxCinrArray,
                    CinrQueue = this.CinrQueue,
                    PamArray = this.PamArray,
                    PamQueue = this.PamQueue,
                    FecName = this.FecName,
                    FecNameQueue = this.FecNameQueue,
                    PamEnableBit = this.PamEnableBit,
                    DirectionText = this.DirectionText
                };
                return SymmetricalDataCopy;
            }
        }

        /// <summary>
        /// Shared instance that supplies the network route list, the device IP and ports, and the
        /// log-saving settings.
        /// </summary>
        private Data mDataIns = Data.GetInstance;
        /// <summary>
        /// Holds a value only during a run; RunWorkerCompleted sets it to null, which is why
        /// Window_Closing uses the null-conditional call.
        /// </summary>
        private BackgroundWorker mBgwCommand;
        /// <summary>
        /// mInterval is in milliseconds, copied from the text box at Get and read on the worker
        /// thread by ShowLeftTime.
        /// </summary>
        private int mInterval;
        /// <summary>
        /// mIsShowMinMax and mSweep are copied at Get so the worker never reads the check box or
        /// text box. A mSweep of 0 keeps unlimited history; a mSweep of 1 skips queueing and
        /// min/max as if the check box were off.
        /// </summary>
        private bool mIsShowMinMax;
        private int mSweep;

        /// <summary>
        /// Both arrays start with two null entries; Symmetrical_initialize replaces them with
        /// filled instances.
        /// </summary>
        public SymmetricalControl[] SymmetricalControlArray = new SymmetricalControl[2];
        public SymmetricalData[] SymmetricalDataArray = new SymmetricalData[2];
        /// <summary>
        /// Window_Loaded reads mMasterMacAddress and mBaseMacAddress, so they need values before
        /// the window loads; nothing in this class assigns them.
        /// </summary>
        public string mMasterMacAddress = "";
        public string mBaseMacAddress = "";
        /// <summary>
        /// mDstMacAddress is copied from the combo box at Get. Each sweep compares it with
        /// direction 0's DstMacAddress to detect a changed destination.
        /// </summary>
        public string mDstMacAddress = "";

        /// <summary>
        /// DialogMessage is set by whichever query method fails and is shown after the polling loop
        /// ends.
        /// </summary>
        private string DialogMessage = "";

        /// <summary>
        /// Format arguments: base MAC, direction arrow, destination MAC.
        /// </summary>
        private string ChartTitle = "{0} {1} {2}";
        /// <summary>
        /// Format arguments: current PHY rate, minimum, maximum and AGC in dB.
        /// </summary>
        private string ChartSubTitle = "PHYレート：{0}Mbps (Min：{1}  Max：{2})  AGC：{3}dB";

        /// <summary>
        /// Delegates used with Dispatcher.Invoke, so the worker thread can update WPF controls on
        /// the UI thread.
        /// </summary>
        private delegate void DelegateChgButtonStopEnable(bool isEnable);
        private delegate void DelegateShowRightMassage(string message);
        private delegate void DelegateShowStatusMessage(string message);
        private delegate void DelegateShowCinrChart();
        private delegate void DelegateShowToneMap();

        /// <summary>
        /// Black at alpha 50, used for the chart axes and grid lines.
        /// </summary>
        private Color CHART_LINE_COLOR = Color.FromArgb(50, 0, 0, 0);

        public CinrMonitor()
        {
            InitializeComponent();
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //--------------------------------
            // 各コントロールの初期化処理
            //--------------------------------
            //自局
            this.textBox_BaseMacAddr.Text = this.mBaseMacAddress;

            //相手局
            foreach (RouteInfo r in this.mDataIns.NetIDList.Find(x => x.MasterMAC == this.mMasterMacAddress).RouteInfoList)
            {
                // Every route entry of the master's network except the base station is offered as
                // a destination and shown in upper case.
                if (r.MacAddr != this.mBaseMacAddress)
                {
                    this.comboBox_DstMacAddr.Items.Add(r.MacAddr.ToUpper());
                }
            }
            // Preselects the first destination so Get can run without a manual choice.
            this.comboBox_DstMacAddr.SelectedIndex = 0;

            //間隔
            this.textBox_Interval.Text = "1000";

            //--------------------------------
            // チャートの初期化処理
            //--------------------------------
            Symmetrical_initialize();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A run still going stops with the window, as it does on Stop.
            this.mBgwCommand?.CancelAsync();
        }

        /// <summary>
        /// 掃引数を入力できるようにする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox_IsShowMinMax_Checked(object sender, RoutedEventArgs e)
        {
            // The sweep count only matters with Min/Max on; ControlEnable applies the same rule
            // after a run.
            this.textBox_SweepNum.IsEnabled = true;
        }

        /// <summary>
        /// 掃引数を入力できないようにする
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void checkBox_IsShowMinMax_Unchecked(object sender, RoutedEventArgs e)
        {
            this.textBox_SweepNum.IsEnabled = false;
        }

        private void button_Clear_Click(object sender, RoutedEventArgs e)
        {
            // Only Yes clears; the charts and FEC labels are emptied and both directions get fresh
            // data objects.
            MessageBoxResult res = MessageBox.Show("計測結果をクリアしますか？", "CINR", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (res == MessageBoxResult.Yes)
            {
                Symmetrical_Clear();
            }
        }

        private void button_Save_Click(object sender, RoutedEventArgs e)
        {
            // The whole CSV text is built in memory first and written in one call at the end.
            StringBuilder sb = new StringBuilder();

            //初回限定
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = "CSV File(.csv)|*.csv";
            // The default name carries the local time stamp and both MAC addresses; before the
            // first Get, mDstMacAddress is empty in the name.
            dialog.FileName = DateTime.Now.ToString("yyyyMMdd.HHmmss") + "_CINR_" + this.mBaseMacAddress + "_" + this.mDstMacAddress + ".csv";
            // Starting folder precedence: the saved user variable, then the log folder when log
            // saving is on, then the desktop.
            if (String.IsNullOrEmpty(Environment.GetEnvironmentVariable(CinrMonitor.environmentVariableName, EnvironmentVariableTarget.User)))
            {
                if (!this.mDataIns.IsLogSave)
                {
                    dialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                else
                {
                    dialog.InitialDirectory = this.mDataIns.LogFilePath;
                }
            }
            else
            {
                dialog.InitialDirectory = Environment.GetEnvironmentVariable(CinrMonitor.environmentVariableName, EnvironmentVariableTarget.User);
            }

            // ShowDialog returns a nullable bool; Cancel returns false, so nothing is built or
            // written.
            if ((bool)dialog.ShowDialog())
            {
                var fileName = dialog.FileName;

                //以下の処理は、一時的にコントローラを無効とする
                this.ControlDisable();

                //保存中表示
                this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "保存中...");

                //保存したフォルダをPC再起動後も選択済とする
                Environment.SetEnvironmentVariable(CinrMonitor.environmentVariableName, Path.GetDirectoryName(fileName), EnvironmentVariableTarget.User);

                //データ変換
                var csvArray = new string[442];
                // Header layout: a label column, AGC, six PAM columns, FEC and PHY rate make 10
                // columns, plus 432 carrier columns, for 442 in all.
                csvArray[0] = "";
                csvArray[1] = "AGC";
                csvArray[2] = "D2PAM";
                csvArray[3] = "2PAM";
                csvArray[4] = "4PAM";
                csvArray[5] = "8PAM";
                csvArray[6] = "16PAM";
                csvArray[7] = "32PAM";
                csvArray[8] = "FEC";
                csvArray[9] = "PHYrate";
                for (int i = 0; i < 432; i++)
                {
                    // Column headings are carrier frequencies in MHz; carrier 0 is 1.922607422 and
                    // each step adds 0.061035156, e.g. carrier 10 is about 2.533.
                    csvArray[10 + i] = (i * 0.061035156 + 1.922607422).ToString();
                }
                // The header becomes a single comma-separated line ending in CRLF.
                sb.Append(string.Join(",", csvArray));
                sb.Append("\r\n");

                // Writes one block per direction, index 0 first.
                foreach (SymmetricalData SymmetricalDataToCsv in this.SymmetricalDataArray)
                {
                    // With one sweep or none in the history only the current values are written;
                    // with more, one row is written per queued sweep.
                    if (SymmetricalDataToCsv.CinrQueue.Count <= 1)
                    {
                        // Both directions use the ←←← label with their own MAC pair, so direction
                        // 1 reads destination ←←← base.
                        sb.Append(SymmetricalDataToCsv.MacAddress + " ←←← " + SymmetricalDataToCsv.DstMacAddress + ",");
                        sb.Append(SymmetricalDataToCsv.Agc.ToString() + ",");

                        // PAM表示順を調整しつつ配列を合成
                        float[] PamArrayTmp = (float[])SymmetricalDataToCsv.PamArray.Clone();
                        // The reverse works on a clone, so the live PamArray keeps CinrToPam order
                        // for ShowToneMap.
                        Array.Reverse(PamArrayTmp);
                        sb.Append(string.Join<float>(",", PamArrayTmp) + ",");

                        // The suffix is added here because the live FecName holds only the bare
                        // name.
                        sb.Append(SymmetricalDataToCsv.FecName + " (32PAM:" + (SymmetricalDataToCsv.PamEnableBit == 32 ? "On)" : "Off)"));
                        sb.Append(",");
                        sb.Append(SymmetricalDataToCsv.Phyrate);
                        sb.Append(",");
                        sb.Append(string.Join<int>(",", SymmetricalDataToCsv.CinrArray));
                        sb.Append("\r\n");
                    }
                    else
                    {
                        // Rows are numbered from (1) for the oldest queued sweep.
                        for (var i = 0; i < SymmetricalDataToCsv.CinrQueue.Count; i++)
                        {
                            // Each ToArray call copies its queue in oldest-first order; the same
                            // index in all five queues gives one sweep.
                            var CinrArrayTmp = (int[])SymmetricalDataToCsv.CinrQueue.ToArray()[i];
                            var AgcTmp = (int)SymmetricalDataToCsv.AgcQueue.ToArray()[i];

                            // PAM表示順を調整
                            var PamArrayTmp = (float[])((float[])SymmetricalDataToCsv.PamQueue.ToArray()[i]).Clone();
                            // Reversed as in the single-row path, so the PAM columns line up with
                            // the header.
                            Array.Reverse(PamArrayTmp);

                            var FecNameTmp = (string)SymmetricalDataToCsv.FecNameQueue.ToArray()[i];
                            var PhyrateTmp = (int)SymmetricalDataToCsv.PhyrateQueue.ToArray()[i];
                            sb.Append("(" + (i + 1).ToString() + ")" + SymmetricalDataToCsv.MacAddress + " ←←← " + SymmetricalDataToCsv.DstMacAddress + ",");
                            sb.Append(AgcTmp.ToString() + ",");
                            sb.Append(string.Join<float>(",", PamArrayTmp) + ",");
                            sb.Append(FecNameTmp + ",");
                            sb.Append(PhyrateTmp.ToString() + ",");
                            sb.Append(string.Join<int>(",", CinrArrayTmp));
                            sb.Append("\r\n");
                        }
                    }
                    // MAX and MIN rows are added only when the two arrays differ somewhere.
                    if (SymmetricalDataToCsv.CinrQueue.Count > 1)
                    {
                        // Starts as equal and turns false at the first carrier where the minimum
                        // and maximum differ.
                        bool samev = true;
                        for (int j = 0; j < SymmetricalDataToCsv.MinCinrArray.Length; j++)
                        {
                            if (SymmetricalDataToCsv.MinCinrArray[j] != SymmetricalDataToCsv.MaxCinrArray[j])
                            {
                                samev = false;
                                break;
                            }
                        }
                        if (!samev)
                        {
                            sb.Append("(MAX)" + SymmetricalDataToCsv.MacAddress + " ←←← " + SymmetricalDataToCsv.DstMacAddress + ",");
                            // Eight dashes fill the AGC column, the six PAM columns and the FEC
                            // column, so the PHY rate and carriers stay aligned.
                            sb.Append("-,-,-,-,-,-,-,-,");
                            // Uses the MaxPhyrate and MinPhyrate last computed during the sweeps;
                            // they are not recomputed here.
                            sb.Append(SymmetricalDataToCsv.MaxPhyrate.ToString() + ",");
                            sb.Append(string.Join<int>(",", SymmetricalDataToCsv.MaxCinrArray));
                            sb.Append("\r\n");

                            sb.Append("(MIN)" + SymmetricalDataToCsv.MacAddress + " ←←← " + SymmetricalDataToCsv.DstMacAddress + ",");
                            sb.Append("-,-,-,-,-,-,-,-,");
                            sb.Append(SymmetricalDataToCsv.MinPhyrate.ToString() + ",");
                            sb.Append(string.Join<int>(",", SymmetricalDataToCsv.MinCinrArray));
                            sb.Append("\r\n");
                        }
                    }
                }

                //各ボタンを再び有効とする
                this.ControlEnable();

                // Written in Shift_JIS so the Japanese text in the rows opens as text in that
                // encoding.
                try
                {
                    using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding("Shift_JIS")))
                    {
                        // Flush runs before the using block closes the writer.
                        sw.Write(sb.ToString());
                        sw.Flush();
                    }
                }
                catch (Exception ex)
                {
                    // For example the file is open and locked by another program.
                    MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // The error box comes first, and then the status bar records the failure.
                    this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "保存に失敗しました。");
                    // Returning here skips the saved message, leaving the failure text in the
                    // status bar.
                    return;
                }

                //終了表示
                this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "保存しました。");
            }
        }

        private void button_Get_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Both the base and the destination MAC must be non-empty before a run starts.
                if (String.IsNullOrEmpty(this.textBox_BaseMacAddr.Text) || String.IsNullOrEmpty(this.comboBox_DstMacAddr.Text))
                {
                    MessageBox.Show("MACアドレスが入力されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                int interval;
                // Any integer is accepted; zero or negative values still wait about 300 ms per
                // sweep in ShowLeftTime.
                if (!int.TryParse(this.textBox_Interval.Text, out interval))
                {
                    MessageBox.Show("送信間隔が正しく入力されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The sweep count is parsed even when Min/Max is off; on a failed parse tmp_sweep
                // is 0.
                if (!int.TryParse(this.textBox_SweepNum.Text, out int tmp_sweep) && (bool)this.checkBox_IsShowMinMax.IsChecked)
                {
                    MessageBox.Show("掃引数が正しく入力されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // This compares against the direction-1 source, which the loop sets to the
                // destination, so a new destination clears the stored PHY min and max.
                if (this.SymmetricalDataArray[1].MacAddress != this.comboBox_DstMacAddr.Text)
                {
                    for (int i = 0; i < this.SymmetricalDataArray.Length; i++)
                    {
                        this.SymmetricalDataArray[i].MinPhyrate = 0;
                        this.SymmetricalDataArray[i].MaxPhyrate = 0;
                    }
                }

                // These four fields are the only settings the worker reads, so changes to the
                // controls during a run have no effect.
                this.mDstMacAddress = this.comboBox_DstMacAddr.Text;
                this.mInterval = interval;
                this.mIsShowMinMax = (bool)this.checkBox_IsShowMinMax.IsChecked;
                this.mSweep = tmp_sweep;

                //以下の処理は、一時的にコントローラを無効とする
                this.ControlDisable();

                // A new worker each run; RunWorkerCompleted disposes it and sets the field to
                // null.
                this.mBgwCommand = new BackgroundWorker();
                // Cancellation support is required for CancelAsync in Stop and Window_Closing.
                this.mBgwCommand.WorkerSupportsCancellation = true;
                this.mBgwCommand.DoWork += new DoWorkEventHandler(this.BgwCommand_GetCinr_DoWork);
                this.mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwCommand_GetCinr_RunWorkerCompleted);
                // DoWork runs on a thread-pool thread; RunWorkerCompleted returns to the UI thread
                // because the worker was started from it.
                this.mBgwCommand.RunWorkerAsync();
            }
            catch (Exception ex)
            {
                // Only exceptions raised in this handler land here; errors inside DoWork go to the
                // worker's completion.
                MessageBox.Show(ex.Message, "予期せぬエラーが発生しました。", MessageBoxButton.OK, MessageBoxImage.Error);
                MessageBox.Show(ex.StackTrace, "StackTrace", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void button_Stop_Click(object sender, RoutedEventArgs e)
        {
            // The status text changes at once, while the loop reacts at its next cancellation
            // check.
            this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "停止中...");
            // Only valid while a run is active; Stop is enabled only then.
            this.mBgwCommand.CancelAsync();
        }

        /// <summary>
        /// バックグラウンドとしてCINRを継続取得する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BgwCommand_GetCinr_DoWork(object sender, DoWorkEventArgs e)
        {
            // Becomes false only when a query fails; cancellation keeps it true, so no error box
            // appears.
            bool bret = true;
            // Counts completed sweeps for the status-bar counter.
            int numCount = 0;

            // Also checked after the queries, after drawing and inside the interval wait, so a
            // stop takes effect at the next check.
            while (!this.mBgwCommand.CancellationPending)
            {
                // Holds the pre-sweep state so a failed or cancelled sweep puts back the last good
                // results. ShallowCopy shares the arrays and queues, so only reassigned fields are
                // restored.
                var TmpSymmetricalDataArray = new SymmetricalData[this.SymmetricalDataArray.Length];
                for (int i = 0; i < this.SymmetricalDataArray.Length; i++)
                {
                    // One copy per direction, taken before anything in this sweep changes.
                    TmpSymmetricalDataArray[i] = this.SymmetricalDataArray[i].ShallowCopy();
                }

                // 実行中表示
                this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "計測中...");

                // 相手局変更検知
                if (this.mDstMacAddress != this.SymmetricalDataArray[0].DstMacAddress)
                {
                    // A changed destination discards all history, minimum and maximum. The first
                    // sweep after start-up or Clear also lands here, because DstMacAddress is
                    // still empty.
                    this.SymmetricalDataArray = new SymmetricalData[]
                    {
                        new SymmetricalData(),
                        new SymmetricalData()
                    };
                }

                // 対局のMACアドレスを格納
                this.SymmetricalDataArray[0].MacAddress = this.mBaseMacAddress;
                // Direction 1 swaps the pair, so every query below runs once from each end.
                this.SymmetricalDataArray[0].DstMacAddress = this.mDstMacAddress;
                this.SymmetricalDataArray[0].DirectionText = "←←←";
                this.SymmetricalDataArray[1].MacAddress = this.mDstMacAddress;
                this.SymmetricalDataArray[1].DstMacAddress = this.mBaseMacAddress;
                this.SymmetricalDataArray[1].DirectionText = "→→→";

                // Min/Max非表示時、各変数データをクリア
                if (!this.mIsShowMinMax)
                {
                    // With Min/Max off, the CINR history and the min/max arrays start empty each
                    // sweep; ShowCinrChart's else branch empties the other queues after drawing.
                    foreach (SymmetricalData _Data in this.SymmetricalDataArray)
                    {
                        _Data.MinCinrArray = new int[432];
                        _Data.MaxCinrArray = new int[432];
                        _Data.CinrQueue = new Queue();
                    }
                }

                // PHYレートを取得
                if (!this.GetPhyrate())
                {
                    bret = false;
                    // The snapshot replaces the live array, so the charts and the CSV keep the
                    // last complete sweep.
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }

                // CINRを取得
                if (!this.GetCinr())
                {
                    bret = false;
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }

                // Threshを取得
                if (!this.GetThreshInfo(this.mBaseMacAddress, out float[][] ThreshBase))
                {
                    bret = false;
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }
                // The destination's own table is read separately and is paired with direction 1
                // below.
                if (!this.GetThreshInfo(this.mDstMacAddress, out float[][] ThreshDst))
                {
                    bret = false;
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }

                // AGCを取得
                if (!this.GetAgc())
                {
                    bret = false;
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }

                // 32PAM有効無効を取得
                if (!this.GetPamEnalbeBit())
                {
                    bret = false;
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    break;
                }

                // Base thresholds go with direction 0's CINR and destination thresholds with
                // direction 1's; the out arguments write straight into the live PamArray and
                // FecName fields.
                this.CinrToPam(this.SymmetricalDataArray[0].CinrArray, ThreshBase, this.SymmetricalDataArray[0].PamEnableBit, out this.SymmetricalDataArray[0].PamArray, out this.SymmetricalDataArray[0].FecName);
                this.CinrToPam(this.SymmetricalDataArray[1].CinrArray, ThreshDst, this.SymmetricalDataArray[1].PamEnableBit, out this.SymmetricalDataArray[1].PamArray, out this.SymmetricalDataArray[1].FecName);

                // 画面描画中表示
                this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "画面更新中...");

                // メイン処理中でアプリケーション終了指示を受けた場合
                if (this.mBgwCommand.CancellationPending)
                {
                    // A full sweep is discarded here; it is never queued or drawn.
                    this.SymmetricalDataArray = TmpSymmetricalDataArray;
                    this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "停止中...");
                    break;
                }

                // Min/Max表示かつスイープ数１以外の場合
                if (this.mIsShowMinMax && this.mSweep != 1)
                {
                    // Loops over the control count, which equals the data count of 2.
                    for (int i = 0; i < this.SymmetricalControlArray.Length; i++)
                    {
                        // SetQueue runs first so the current sweep is in the history before the
                        // minimum and maximum are taken.
                        this.SymmetricalDataArray[i].SetQueue(this.mSweep);
                        this.SymmetricalDataArray[i].GetMinCinr();
                        this.SymmetricalDataArray[i].GetMaxCinr();
                        // ShowCinrChart calls these again with the same flag when it builds the
                        // subtitle, giving the same values.
                        this.SymmetricalDataArray[i].GetMinPhyrate(this.mIsShowMinMax);
                        this.SymmetricalDataArray[i].GetMaxPhyrate(this.mIsShowMinMax);
                    }
                }

                // チャートへの描画
                this.Dispatcher.Invoke(new DelegateChgButtonStopEnable(this.ChgButtonStopEnable), false);
                this.Dispatcher.Invoke(new DelegateShowCinrChart(this.ShowCinrChart));
                this.Dispatcher.Invoke(new DelegateShowToneMap(this.ShowToneMap));
                this.Dispatcher.Invoke(new DelegateChgButtonStopEnable(this.ChgButtonStopEnable), true);

                // 実行回数を表示
                numCount++;
                // Shown on the right-hand status text, separate from the status message.
                this.Dispatcher.Invoke(new DelegateShowRightMassage(this.ShowRightMessage), string.Format("連続実行： {0}回", numCount.ToString()));

                // 残り時間を表示
                this.ShowLeftTime();

                // メイン処理中でアプリケーション終了指示を受けた場合
                if (this.mBgwCommand.CancellationPending)
                {
                    // The status shows "stopping" and the loop ends after a complete, drawn sweep.
                    this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "停止中...");
                    break;
                }
            }

            // エラーダイアログ表示
            if (!bret)
            {
                // Runs on the worker thread, before RunWorkerCompleted turns the controls back on.
                MessageBox.Show(this.DialogMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// CINRの継続取得処理 Background終了後処理
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BgwCommand_GetCinr_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Nulling the field lets the next Get build a new worker and tells Window_Closing that
            // no run is active.
            this.mBgwCommand.Dispose();
            this.mBgwCommand = null;

            // 各コントローラを有効化する
            this.ControlEnable();
        }

        /// <summary>
        /// PHYレートを取得 ←←←、→→→両局
        /// </summary>
        /// <returns></returns>
        private bool GetPhyrate()
        {
            // Never cleared; a failure returns false directly from inside the loop.
            bool bret = true;

            foreach (SymmetricalData _Data in SymmetricalDataArray)
            {
                // ARP is pointed at the station before each command.
                Arp.PlcArpSetting(_Data.MacAddress);

                // A new command object per station, using the device address and ports from the
                // shared data.
                GetCePhyRate _GetCePhyRate = new GetCePhyRate(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
                if (!_GetCePhyRate.Execute(_Data.DstMacAddress, _Data.MacAddress))
                {
                    this.DialogMessage = _GetCePhyRate.GetErrorMessage(_Data.MacAddress);
                    return false;
                }

                // The raw rate is divided by 1024 as a double and rounded half away from zero;
                // e.g. 52000/1024 (50.78) becomes 51.
                _Data.Phyrate = (int)Math.Round((double)_GetCePhyRate.Response.Phyrate / 1024, 0, MidpointRounding.AwayFromZero);

                // 検査依頼書に記載なしの時間待ち
                Thread.Sleep(300);
            }

            // Reached only after both directions succeed.
            return bret;
        }

        /// <summary>
        /// AGCを取得 ←←←、→→→両局
        /// </summary>
        /// <returns></returns>
        private bool GetAgc()
        {
            // Cleared on the first failing station, which also stops the loop before the second
            // station.
            bool bret = true;

            foreach (SymmetricalData _Data in SymmetricalDataArray)
            {
                // AGC is set up on the far end of each direction but read with MacAddress, unlike
                // the PHY rate and CINR calls.
                Arp.PlcArpSetting(_Data.DstMacAddress);

                GetAgcInfo _GetAgcInfo = new GetAgcInfo(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
                // On failure, the error text is built with the measured station's MAC.
                if (!_GetAgcInfo.Execute(_Data.MacAddress))
                {
                    this.DialogMessage = _GetAgcInfo.GetErrorMessage(_Data.MacAddress);
                    bret = false;
                    break;
                }

                // e.g. a raw 50 gives 38 below generation 4 and 23 otherwise; a raw 120 is first
                // clamped to 96.
                int agcTmp = _GetAgcInfo.Response.AgcResult;

                // The raw AGC is clamped to 0..96 before the per-generation offset is taken off,
                // so the shown dB range is -12..84 for generation below 4 and -27..69 otherwise.
                if (agcTmp < 0) { agcTmp = 0; }
                else if (agcTmp > 96) { agcTmp = 96; }

                // Check.Generation is asked about the measured station, not its peer.
                if (Check.Generation(_Data.MacAddress) < 4)
                {
                    agcTmp -= 12;
                }
                else
                {
                    agcTmp -= 27;
                }

                _Data.Agc = agcTmp;
            }

            return bret;
        }

        /// <summary>
        /// CINRを取得 ←←←、→→→両局
        /// </summary>
        /// <returns></returns>
        private bool GetCinr()
        {
            // Becomes false and ends the loop at the first failing command.
            bool bret = true;

            foreach (SymmetricalData _Data in SymmetricalDataArray)
            {
                // A fresh zero-filled array per station, so one direction's values never leak into
                // the other.
                int[] cinrArrayTmpArray = new int[432];

                Arp.PlcArpSetting(_Data.MacAddress);

                StartChannelEstimate _StartChannelEstimate = new StartChannelEstimate(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
                // Channel estimation is started with the same address pair as the PHY rate query,
                // before the map is read.
                if (!_StartChannelEstimate.Execute(_Data.DstMacAddress, _Data.MacAddress))
                {
                    this.DialogMessage = _StartChannelEstimate.GetErrorMessage(_Data.MacAddress);
                    bret = false;
                    break;
                }

                GetCinrmap2to28 _GetCinrmap2to28 = new GetCinrmap2to28(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
                // Takes no address; which station answers follows the ARP setting made just above.
                if (!_GetCinrmap2to28.Execute())
                {
                    this.DialogMessage = _GetCinrmap2to28.GetErrorMessage(_Data.MacAddress);
                    bret = false;
                    break;
                }

                // The response may hold fewer than 432 values; carriers past its length stay 0.
                int length = _GetCinrmap2to28.Response.Cinr.Count<ushort>();
                for (int i = 0; i < length; i++)
                {
                    // Raw value is scaled against 65535 and converted to dB as -10·log10; e.g.
                    // 6554 gives about 10 dB and 65535 gives 0 dB. A raw 0 is taken as 1, the
                    // highest CINR the map can carry (about 48 dB), as log10(0) has no value.
                    var cinrDb = (int)Math.Round(-10 * Math.Log10((double)(Math.Max(1, (int)_GetCinrmap2to28.Response.Cinr[i]) / 65535f)), 0);
                    // The value is rounded to whole dB before it is stored.
                    cinrArrayTmpArray[i] = cinrDb;
                }

                // A new array is assigned each sweep rather than filled in place, so arrays
                // already queued by SetQueue keep their own values.
                _Data.CinrArray = cinrArrayTmpArray;
            }

            // True only when both directions got a map.
            return bret;
        }

        /// <summary>
        /// 32PAM有効無効チェック変数を取得 ←←←、→→→両局
        /// </summary>
        /// <returns></returns>
        private bool GetPamEnalbeBit()
        {
            // Becomes false on the first failed system command.
            bool bret = true;

            foreach (SymmetricalData _Data in SymmetricalDataArray)
            {
                Arp.PlcArpSetting(_Data.MacAddress);

                // A new command object per station, like the other queries.
                SystemCmd _SystemCmd = new SystemCmd(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
                // The command carries no station address; which station answers follows the
                // preceding ARP setting.
                if (!_SystemCmd.Execute(string.Empty, "uf_pam get"))
                {
                    this.DialogMessage = _SystemCmd.GetErrorMessage(_Data.MacAddress);
                    bret = false;
                    break;
                }

                // byte配列に格納
                var BytePamEnableBit = new byte[2];
                for (int i = 0; i < 2; i++)
                {
                    // The first two ASCII characters of the reply are read as a hex byte; e.g.
                    // "20" gives 32, which is shown as 32PAM On.
                    BytePamEnableBit[i] = _SystemCmd.Response.CmdString[i];
                }
                // e.g. reply "1F" gives "0x1F" and 31. A reply whose first two characters are not
                // hex makes Convert throw, which ends DoWork; RunWorkerCompleted still turns the
                // controls back on.
                string PamEnableBitHex = "0x" + Encoding.ASCII.GetString(BytePamEnableBit);
                _Data.PamEnableBit = System.Convert.ToInt32(PamEnableBitHex, 16);
            }

            return bret;
        }

        
        /// <summary>
        /// Reads the threshold table from the station at PlcMacAddress and converts it to dB.
        /// </summary>
        private bool GetThreshInfo(string PlcMacAddress, out float[][] Thresh)
        {
            // Sized for 12 FEC rows; a response with more than 12 rows would overrun this array.
            Thresh = new float[12][];

            // The ARP setting picks the station whose table the next command reads.
            Arp.PlcArpSetting(PlcMacAddress);

            // Execute takes no address, so the ARP setting above decides the station.
            GetCepThreshInfo _GetCepThreshInfo = new GetCepThreshInfo(this.mDataIns.DstIP, this.mDataIns.DstPort, this.mDataIns.SrcPort);
            if (!_GetCepThreshInfo.Execute())
            {
                this.DialogMessage = _GetCepThreshInfo.GetErrorMessage(PlcMacAddress);
                return false;
            }

            // Each response row is converted on its own and keeps its own length.
            for (var i = 0; i < _GetCepThreshInfo.Response.Thresh.Length; i++)
            {
                var ThreshTmpArry = new float[_GetCepThreshInfo.Response.Thresh[i].Length];
                for (var j = 0; j < _GetCepThreshInfo.Response.Thresh[i].Length; j++)
                {
                    // 0.25dB刻み
                    var th = (float)(_GetCepThreshInfo.Response.Thresh[i][j] * 0.25);
                    ThreshTmpArry[j] = th;
                }
                Thresh[i] = ThreshTmpArry;
            }

            // On failure the method returns early and Thresh keeps only null rows; the caller
            // stops the sweep in that case.
            return true;
        }

        /// <summary>
        /// Estimates the FEC mode from one direction's CINR and thresholds and returns the PAM
        /// share per level; always returns true.
        /// </summary>
        private bool CinrToPam(int[] CinrArray, float[][] ThreshArray, int PamEnableBit, out float[] OutPamArray, out string FecName)
        {
            // Order matches the threshold columns, strongest first; the CSV reverses it so columns
            // run D2PAM to 32PAM.
            int[] PamArrayTmpArray = { 10, 8, 6, 4, 2, 1 };
            // Multipliers indexed like FecNameArray, applied to each FEC's weighted total before
            // the maximum is chosen.
            float[] LdpcArray = { 1.0f, 0.46862745098f, 0.6248366013f, 0.7029411765f, 0.7498039216f, 0.7810457516f, 0.8033613445f, 0.8200980392f, 0.5f, 2f / 3f, 3f / 4f, 4f / 5f };
            // Between here and the counting loop, the highest set bit of PamEnableBit, from 0x20
            // down to 0x1, picks which of the six levels may count. For example, 0x20 enables the
            // first five levels, and 0x1C (highest bit 0x10) enables the last five. With none of
            // these bits set, every flag stays false and no carrier is counted.
            string[] FecNameArray = { "RS", "RS+1/2", "RS+2/3", "RS+3/4", "RS+4/5", "RS+5/6", "RS+6/7", "RS+7/8", "LDPC(1/2)", "LDPC(2/3)", "LDPC(3/4)", "LDPC(4/5)" };

            // PAM有効・無効フラグ格納配列
            bool[] PamEnableBitArray = new bool[PamArrayTmpArray.Length];
            // FEC種別ごとのThresh合計Byte
            float[] TmpPamTotalByteArray = new float[FecNameArray.Length];
            // FEC種別ごとのPAM合計Bit
            float[] TmpPamTotalBitArray = new float[FecNameArray.Length];
            // Pam別Threshを格納する2次元配列 
            int[][] TmpThreshCntByPamArray = new int[FecNameArray.Length][];

            // 32PAMフラグ1
            if ((PamEnableBit & 0x20) != 0)
            {
                // 32無効
                PamEnableBitArray = new bool[] { true, true, true, true, true, false };
            }
            // 32PAMフラグ2
            else if ((PamEnableBit & 0x10) != 0)
            {
                // 16PAMまで有効
                PamEnableBitArray = new bool[] { false, true, true, true, true, true };
            }
            // 32PAMフラグ3
            else if ((PamEnableBit & 0x8) != 0)
            {
                // 8PAMまで有効
                PamEnableBitArray = new bool[] { false, false, true, true, true, true };
            }
            // 32PAMフラグ4
            else if ((PamEnableBit & 0x4) != 0)
            {
                // 4PAMまで有効
                PamEnableBitArray = new bool[] { false, false, false, true, true, true };
            }
            // 32PAMフラグ5
            else if ((PamEnableBit & 0x2) != 0)
            {
                // 2PAMまで有効
                PamEnableBitArray = new bool[] { false, false, false, false, true, true };
            }
            // 32PAMフラグ6
            else if ((PamEnableBit & 0x1) != 0)
            {
                // 2PAMまで有効
                PamEnableBitArray = new bool[] { false, false, false, false, false, true };
            }

            // Threshを参照しPamの強さ別にカウント
            for (var FecNameCnt = 0; FecNameCnt < FecNameArray.Length; FecNameCnt++)
            {
                // Each FEC row starts its weighted total from zero.
                TmpPamTotalByteArray[FecNameCnt] = 0f;
                // ThreshArray must have at least 12 rows, one per FEC name, and every row at most
                // 6 entries, or PamEnableBitArray is indexed out of range.
                TmpThreshCntByPamArray[FecNameCnt] = new int[ThreshArray[FecNameCnt].Length];
                // Per-level carrier counts for this FEC start at zero, one per threshold column.
                for (var TmpCnt = 0; TmpCnt < ThreshArray[FecNameCnt].Length; TmpCnt++)
                {
                    TmpThreshCntByPamArray[FecNameCnt][TmpCnt] = 0;
                }

                // Each of the 432 carriers is tested against this FEC's thresholds.
                for (var AryCnt = 0; AryCnt < CinrArray.Length; AryCnt++)
                {
                    // Columns are tried in order and the first enabled level whose threshold the
                    // CINR exceeds claims the carrier. For example, with thresholds 30, 25, 20,
                    // 15, 10, 5 and all levels enabled, a CINR of 22 fails 30 and 25, then passes
                    // 20 and adds 6.
                    for (var TmpCnt = 0; TmpCnt < ThreshArray[FecNameCnt].Length; TmpCnt++)
                    {
                        // 有効なPAMである場合にカウント
                        if (PamEnableBitArray[TmpCnt] && CinrArray[AryCnt] > ThreshArray[FecNameCnt][TmpCnt])
                        {
                            // Adds that PAM's per-carrier weight from PamArrayTmpArray (10, 8, 6,
                            // 4, 2, 1) to the FEC total.
                            TmpPamTotalByteArray[FecNameCnt] += PamArrayTmpArray[TmpCnt];
                            // Counts the carrier under that level, giving the share computed at
                            // the end.
                            TmpThreshCntByPamArray[FecNameCnt][TmpCnt] += 1;
                            // Stops after one match, so each carrier is counted at most once per
                            // FEC.
                            break;
                        }
                    }
                }
            } // FEC ～

            // LDPCビットあたりを加味
            for (var i = 0; i < FecNameArray.Length; i++)
            {
                // LDPCビットあたりを加味
                TmpPamTotalByteArray[i] *= LdpcArray[i];
                // Copy of the weighted total taken before the zeroing rules below.
                TmpPamTotalBitArray[i] = TmpPamTotalByteArray[i];

                // RSが1802より小さい場合は0とする
                if (i == 0 && TmpPamTotalByteArray[i] < 1802)
                {
                    // e.g. an RS total of 1700 is set to 0 and the scan moves on to RS+1/2; an RS
                    // total of 1900 ends the scan at once.
                    TmpPamTotalByteArray[i] = 0;
                }
                // RS+1/2～RS+7/8が1842以上の場合は0とする
                else if (i >= 1 && i <= 7 && TmpPamTotalByteArray[i] >= 1842)
                {
                    // Applies only to indices 1 through 7; the LDPC entries are never set to 0.
                    TmpPamTotalByteArray[i] = 0;
                }
                else
                {
                    // Stops scanning at the first FEC that is not zeroed, so later RS entries are
                    // checked only while every earlier one has been zeroed.
                    break;
                }
            } // FEC ～

            // 最大値のFec名を格納
            float MaxTotalBit = 0;
            int MaxCnt = 0;
            // The strict comparison keeps the earliest FEC when two totals tie.
            for (var i = 0; i < FecNameArray.Length; i++)
            {
                if (TmpPamTotalByteArray[i] > MaxTotalBit)
                {
                    MaxTotalBit = TmpPamTotalByteArray[i];
                    MaxCnt = i;
                }
            }
            // When every total is zero, RS (index 0) is reported and the PAM shares come from the
            // RS counts.
            if (MaxTotalBit == 0)
            {
                // When every total is zero, the reported FEC is RS and the shares below use the RS
                // counts.
                MaxCnt = 0;
            }

            //　FEC名を格納
            FecName = FecNameArray[MaxCnt];

            // 各PAMの割合を格納
            OutPamArray = new float[PamArrayTmpArray.Length];
            // Carriers that cleared no enabled threshold count under no level, so the six shares
            // can add up to less than 100.
            for (var p = 0; p < PamArrayTmpArray.Length; p++)
            {
                // Each PAM share is the percentage of all 432 carriers whose CINR cleared that PAM
                // threshold for the chosen FEC; e.g. 108 carriers gives 25.0 %.
                OutPamArray[p] = TmpThreshCntByPamArray[MaxCnt][p] * 100f / CinrArray.Length;
            }

            // No path returns false; the caller ignores the result.
            return true;
        }

        //--------------------------------
        // コントロール操作処理
        //--------------------------------
        /// <summary>
        /// 各コントローラを無効化する
        /// </summary>
        private void ControlDisable()
        {
            // During a run or a save only Stop stays usable, which keeps the settings fixed while
            // the worker reads them.
            this.comboBox_DstMacAddr.IsEnabled = false;
            this.textBox_Interval.IsEnabled = false;
            this.checkBox_IsShowMinMax.IsEnabled = false;
            this.textBox_SweepNum.IsEnabled = false;
            this.button_Clear.IsEnabled = false;
            this.button_Save.IsEnabled = false;
            this.button_Get.IsEnabled = false;
            // Stop is the one control enabled here and disabled in ControlEnable.
            this.button_Stop.IsEnabled = true;
        }

        /// <summary>
        /// 各コントローラを有効化する
        /// </summary>
        private void ControlEnable()
        {
            this.comboBox_DstMacAddr.IsEnabled = true;
            this.textBox_Interval.IsEnabled = true;
            this.checkBox_IsShowMinMax.IsEnabled = true;
            // The sweep box is re-enabled only when Min/Max is checked, matching the check box
            // handlers.
            if ((bool)this.checkBox_IsShowMinMax.IsChecked)
            {
                this.textBox_SweepNum.IsEnabled = true;
            }
            this.button_Clear.IsEnabled = true;
            this.button_Save.IsEnabled = true;
            this.button_Get.IsEnabled = true;
            this.button_Stop.IsEnabled = false;

            // Called on the UI thread, so Invoke runs the status update at once and clears the
            // status text.
            this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), "");
        }

        /// <summary>
        /// 測定間隔の残り時間をStatusBarに表示
        /// </summary>
        private void ShowLeftTime()
        {
            int hour = 0, min = 0, sec = 0;
            // The wait is timed from the end of drawing, so one cycle lasts the query time plus
            // about the interval.
            DateTime startTime = DateTime.Now;
            while (!this.mBgwCommand.CancellationPending)
            {
                var leftTime = "残り時間：";
                // Measured before the sleep, so the remaining time shown is up to 300 ms stale.
                var nowTime = DateTime.Now - startTime;
                // This sleep comes before the remaining time is computed, so every cycle waits at
                // least about 300 ms even when the interval is zero.
                Thread.Sleep(300);
                // mInterval is in milliseconds and keeps its fraction of a second; e.g. 1500 ms
                // waits about 1.5 s.
                var leftTimeSpan = TimeSpan.FromSeconds(this.mInterval / 1000.0 - nowTime.TotalSeconds);

                // Ends the wait once the interval has passed; Stop also ends it at the next loop
                // check.
                if (0.0 >= leftTimeSpan.TotalSeconds) { break; }

                hour = leftTimeSpan.Hours;
                min = leftTimeSpan.Minutes;
                sec = leftTimeSpan.Seconds;

                // Only the largest non-zero unit is shown; e.g. 90 s left shows 1分 and 45 s shows
                // 45秒.
                if (hour > 0)
                {
                    leftTime += hour.ToString() + "時間";
                }
                else if (min > 0)
                {
                    leftTime += min.ToString() + "分";
                }
                else
                {
                    leftTime += sec.ToString() + "秒";
                }
                this.Dispatcher.Invoke(new DelegateShowStatusMessage(this.ShowStatusMessage), leftTime);
                // With the earlier 300 ms sleep, each countdown cycle lasts about half a second,
                // which bounds how long Stop takes to act during the wait.
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// チャートへの表示
        /// </summary>
        private void ShowCinrChart()
        {
            // X positions in MHz for the 432 carriers at 16.62 per MHz; e.g. carrier 1 is at 2.06
            // and carrier 432 at 27.99.
            double[] xs = Enumerable.Range(1, 432).Select(x => Math.Round(x / 16.62 + 2, 2)).ToArray();

            // Runs on the UI thread through Dispatcher.Invoke and redraws both charts from
            // scratch.
            for (var i = 0; i < this.SymmetricalControlArray.Length; i++)
            {
                // A new area is built each draw because the old one is removed from the chart
                // below.
                ChartArea ca = new ChartArea();

                //--------------------------------
                // チャートの基本設定
                //--------------------------------

                // 横軸の設定
                ca.AxisX.Title = "周波数帯[MHz]";
                // Range 2 to 28 MHz with major lines every 13 gives labels at 2, 15 and 28.
                ca.AxisX.Minimum = 2;
                ca.AxisX.Maximum = 28;
                ca.AxisX.Interval = 13;
                ca.AxisX.LineColor = this.CHART_LINE_COLOR;
                ca.AxisX.MajorGrid.LineColor = this.CHART_LINE_COLOR;
                ca.AxisX.MinorGrid.Enabled = true;
                ca.AxisX.MinorGrid.Interval = 2;
                ca.AxisX.MinorGrid.LineColor = this.CHART_LINE_COLOR;

                // 縦軸の設定
                ca.AxisY.Title = "CINR[dB]";
                // 0 to 50 dB covers the highest value GetCinr can produce, about 48 dB.
                ca.AxisY.Minimum = 0;
                ca.AxisY.Maximum = 50;
                ca.AxisY.Interval = 10;
                ca.AxisY.LineColor = this.CHART_LINE_COLOR;
                ca.AxisY.MajorGrid.LineColor = this.CHART_LINE_COLOR;
                ca.AxisY.MinorGrid.Enabled = true;
                ca.AxisY.MinorGrid.Interval = 10;
                ca.AxisY.MinorGrid.LineColor = this.CHART_LINE_COLOR;

                //--------------------------------
                // チャートへの描画処理
                //--------------------------------

                // 既存タイトル、描画データをクリア
                this.SymmetricalControlArray[i].CinrChart.Titles.Clear();
                this.SymmetricalControlArray[i].CinrChart.Series.Clear();
                this.SymmetricalControlArray[i].CinrChart.ChartAreas.Clear();

				// Same faint black as CHART_LINE_COLOR.
				this.SymmetricalControlArray[i].CinrChart.BorderlineColor = Color.FromArgb(50, 0, 0, 0);

                // チャートエリアの追加
                this.SymmetricalControlArray[i].CinrChart.ChartAreas.Add(ca);

                // チャートに描画するタイトル名
                var title = new System.Windows.Forms.DataVisualization.Charting.Title
                {
                    Font = new Font("", 9, System.Drawing.FontStyle.Bold),
                    Text = string.Format(this.ChartTitle, this.textBox_BaseMacAddr.Text, this.SymmetricalDataArray[i].DirectionText, this.comboBox_DstMacAddr.Text)
                };
                // チャートに描画するサブタイトル名
                var subTitle = new System.Windows.Forms.DataVisualization.Charting.Title
                {
                    Font = new Font("", 9),
                    Text = string.Format(
                        this.ChartSubTitle,
                        this.SymmetricalDataArray[i].Phyrate.ToString(),
                        this.SymmetricalDataArray[i].GetMinPhyrate(this.mIsShowMinMax && this.mSweep != 1).ToString(),
                        this.SymmetricalDataArray[i].GetMaxPhyrate(this.mIsShowMinMax && this.mSweep != 1).ToString(),
                        this.SymmetricalDataArray[i].Agc.ToString())
                };

                // The title is added before the subtitle, so it is drawn above it.
                this.SymmetricalControlArray[i].CinrChart.Titles.Add(title);
                this.SymmetricalControlArray[i].CinrChart.Titles.Add(subTitle);

                // InnerPlotPosition is in percent of the chart area; turning Auto off fixes the
                // plot at X 10 and the full 100 % width.
                var innerPlotPositionObj = this.SymmetricalControlArray[i].CinrChart.ChartAreas[0].InnerPlotPosition;
                innerPlotPositionObj.Auto = false;
                innerPlotPositionObj.Width = 100;
                innerPlotPositionObj.Height = 85;
                innerPlotPositionObj.X = 10;
                innerPlotPositionObj.Y = 0;

                // Blue line for the current sweep.
                var cinrSeries = new Series
                {
                    ChartType = SeriesChartType.Line,
                    Color = Color.FromArgb(255, 0, 0, 255),
                };
                // The discarded ToArray forces the lazy Select to run, so each AddXY executes;
                // without it no points would be added.
                _ = Enumerable.Range(0, this.SymmetricalDataArray[i].CinrArray.Length).Select(idx => cinrSeries.Points.AddXY(xs[idx], this.SymmetricalDataArray[i].CinrArray[idx])).ToArray();

                // チャートに描画するデータの格納
                this.SymmetricalControlArray[i].CinrChart.Series.Add(cinrSeries);

                // 間隔の掃引
                if (this.mIsShowMinMax && this.mSweep != 1)
                {
                    // Min and max lines appear only when at least two sweeps are queued; with one,
                    // they would match the blue line.
                    bool samev = false;
                    if (this.SymmetricalDataArray[i].CinrQueue.Count <= 1)
                    {
                        samev = true;
                    }

                    if (!samev)
                    {
                        var minSeries = new Series
                        {
                            ChartType = SeriesChartType.Line,
                            Color = Color.FromArgb(255, 0, 255, 0)
                        };
                        // Same forced evaluation as the main series; the green line is the
                        // per-carrier minimum over the queued sweeps.
                        _ = Enumerable.Range(0, this.SymmetricalDataArray[i].MinCinrArray.Length).Select(idx => minSeries.Points.AddXY(xs[idx], this.SymmetricalDataArray[i].MinCinrArray[idx])).ToArray();
                        // Added after the blue series, so it is drawn on top of it.
                        this.SymmetricalControlArray[i].CinrChart.Series.Add(minSeries);

                        var maxSeries = new Series
                        {
                            ChartType = SeriesChartType.Line,
                            Color = Color.FromArgb(255, 255, 0, 0)
                        };
                        // Red line is the per-carrier maximum over the queued sweeps.
                        _ = Enumerable.Range(0, this.SymmetricalDataArray[i].MaxCinrArray.Length).Select(idx => maxSeries.Points.AddXY(xs[idx], this.SymmetricalDataArray[i].MaxCinrArray[idx])).ToArray();
                        // Added last, so the red line is drawn above the green and blue ones.
                        this.SymmetricalControlArray[i].CinrChart.Series.Add(maxSeries);
                    }
                }
                else
                {
                    // Without Min/Max display, all history is dropped after each draw.
                    this.SymmetricalDataArray[i].MinCinrArray = new int[432];
                    this.SymmetricalDataArray[i].MaxCinrArray = new int[432];

                    // Replacing the queues here also covers the PHY rate, PAM and FEC queues,
                    // which the polling loop does not reset.
                    this.SymmetricalDataArray[i].CinrQueue = new Queue();
                    this.SymmetricalDataArray[i].PhyrateQueue = new Queue();
                    this.SymmetricalDataArray[i].AgcQueue = new Queue();
                    this.SymmetricalDataArray[i].PamQueue = new Queue();
                    this.SymmetricalDataArray[i].FecNameQueue = new Queue();
                }
            }
        }

        /// <summary>
        /// Shows each direction's PAM shares and FEC name in the tone map under its chart.
        /// </summary>
        private void ShowToneMap()
        {
            // Runs on the UI thread and writes both directions' PAM shares in CinrToPam order.
            for (var i = 0; i < this.SymmetricalDataArray.Length; i++)
            {
                var PamArray = this.SymmetricalDataArray[i].PamArray;

                // e.g. a share of 25 shows as "25.0 %", and the bar gets the same value.
                for (var j = 0; j < PamArray.Length; j++)
                {
                    // Label表示
                    this.SymmetricalControlArray[i].PamLabelArray[j].Content = $"{PamArray[j]:f1} %";

                    // ProgressBar表示
                    this.SymmetricalControlArray[i].PamProgressBarArray[j].Value = PamArray[j];
                }

                // FEC名表示
                this.SymmetricalControlArray[i].FecName.Content = this.SymmetricalDataArray[i].FecName + " (32PAM:" + (this.SymmetricalDataArray[i].PamEnableBit == 32 ? "On)" : "Off)");
            }
        }

        // --------------------------------
        // Delegare領域
        // --------------------------------
        private void ChgButtonStopEnable(bool isEnable)
        {
            // Called only through Dispatcher.Invoke from the worker, around the drawing steps.
            this.button_Stop.IsEnabled = isEnable;
        }

        private void ShowStatusMessage(string Message)
        {
            // Used from both threads, always through Dispatcher.Invoke.
            this.textBlock_StatusMessage.Text = Message;
        }

        private void ShowRightMessage(string Message)
        {
            // Shows the sweep counter on the right-hand side of the status bar.
            this.textBlock_RightMessage.Text = Message;
        }

        //--------------------------------
        // 関数
        //--------------------------------
        private void Symmetrical_initialize()
        {
            // The left chart and its controls form direction 0, the base ←←← destination side.
            SymmetricalControl ctrl0 = new SymmetricalControl()
            {
                CinrChart = this.chart_CinrLeft,
                PamLabelArray = new Label[] { this.label_PamLeft1, this.label_PamLeft2, this.label_PamLeft3, this.label_PamLeft4, this.label_PamLeft5, this.label_PamLeft6 },
                PamProgressBarArray = new ProgressBar[] { this.progressBar_PamLeft1, this.progressBar_PamLeft2, this.progressBar_PamLeft3, this.progressBar_PamLeft4, this.progressBar_PamLeft5, this.progressBar_PamLeft6 },
                FecName = this.label_FecLeft
            };

            // Only the arrow is set; MAC addresses are filled in by the first sweep.
            SymmetricalData data0 = new SymmetricalData()
            {
                DirectionText = "←←←"
            };

            // The right chart and its controls form direction 1.
            SymmetricalControl ctrl1 = new SymmetricalControl()
            {
                CinrChart = this.chart_CinrRight,
                PamLabelArray = new Label[] { this.label_PamRight1, this.label_PamRight2, this.label_PamRight3, this.label_PamRight4, this.label_PamRight5, this.label_PamRight6 },
                PamProgressBarArray = new ProgressBar[] { this.progressBar_PamRight1, this.progressBar_PamRight2, this.progressBar_PamRight3, this.progressBar_PamRight4, this.progressBar_PamRight5, this.progressBar_PamRight6 },
                FecName = this.label_FecRight
            };

            SymmetricalData data1 = new SymmetricalData()
            {
                DirectionText = "→→→"
            };

            // Replaces the null entries created with the field, so later code can index both
            // arrays.
            this.SymmetricalControlArray = new SymmetricalControl[]
            {
                ctrl0,
                ctrl1
            };
            this.SymmetricalDataArray = new SymmetricalData[]
            {
                data0,
                data1
            };
        }

        private void Symmetrical_Clear()
        {
            // PAM labels and bars keep their last values; only the charts and FEC labels are
            // emptied.
            foreach (SymmetricalControl _Ctrl in SymmetricalControlArray)
            {
                _Ctrl.CinrChart.Titles.Clear();
                _Ctrl.CinrChart.Series.Clear();
                _Ctrl.CinrChart.ChartAreas.Clear();
                _Ctrl.FecName.Content = "";
            }

            // New objects have an empty DstMacAddress, so the next sweep's destination check
            // replaces them once more.
            SymmetricalData data0 = new SymmetricalData()
            {
                DirectionText = "←←←"
            };

            SymmetricalData data1 = new SymmetricalData()
            {
                DirectionText = "→→→"
            };

            // The data is replaced, not cleared in place, so the next Get starts with empty
            // history.
            this.SymmetricalDataArray = new SymmetricalData[]
            {
                data0,
                data1
            };
        }
    }
}
