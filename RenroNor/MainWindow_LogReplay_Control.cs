/*
 * Log replay loading and the enabling of ribbon and replay controls for the main window.
 * CreateMstFile writes a three-line master file: master MAC, destination MAC and the two-way flag.
 * GetLogReplayData reads that file back, then turns the "RT" CSV into a sorted RouteInfo list
 * through ReadCSVFile and GetRouteInfoForLogReplay. A BackgroundWorker watch loop counts down
 * until a replay event is set, and its completion handler dispatches to LogReplay based on
 * mOccuredEvent and mMainWindowState. The control methods share mMainWindowState, mLogFlg,
 * mNodeList and mDataIns.NetIDList to decide which buttons are enabled, and ReloadDataSection
 * rebuilds the list and the topology tabs from NetIDList.
 */
using System;
using System.IO;
using System.Text;
using System.ComponentModel;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Timers;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Windows.Threading;
using Fluent;
using RenroNor.Control.Topology;
using RenroNor.Control.Progress;
using RenroNor.Control.Toast;
using RenroNor.Control.ToolTip;
using RenroNor.common;
using static RenroNor.common.Define;

namespace RenroNor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        #region ログリプレイ関連 非同期処理

	/// <summary>
	/// Overwrites FilePath with three lines in the order GetLogReplayData reads them back: master
	/// MAC, mDataIns.DstMAC, then IsTwoWay as text ("True"/"False"). Returns false without writing
	/// when the master MAC is empty or the folder cannot be made, and false on any exception.
	/// </summary>
	private bool CreateMstFile(string FilePath, string MstMacAddr)
        {
            bool IsCreateMstFile = false;

            try {
                // The folder is created first so the StreamWriter does not fail on a missing
                // directory; an empty master MAC skips writing entirely.
                if (CreateDirectory(FilePath) && MstMacAddr != "") {
                    using (StreamWriter MstDataText = new StreamWriter(FilePath, false, Encoding.GetEncoding(EncodingText))) {
                        StringBuilder csvStr = new StringBuilder();
                        csvStr.Append(MstMacAddr);
                        csvStr.Append("\r\n");
                        csvStr.Append(mDataIns.DstMAC);
                        csvStr.Append("\r\n");
                        // No line break follows the flag; ReadLine still returns the last line
                        // without one.
                        csvStr.Append(IsTwoWay);
                        MstDataText.Write(csvStr.ToString());
                        MstDataText.Flush();
                    }
                    // Set only after the using block has flushed and closed the file, so true
                    // means the whole file was written.
                    IsCreateMstFile = true;
                }
            }
            catch {
                IsCreateMstFile = false;
            }

            return IsCreateMstFile;
        }

        /// <summary>
        /// RibbonButtonの制御
        /// </summary>
        /// <param name="setFlg">コントロールの有効化・無効化</param>
        private void RibbonButtonSetEnabled(bool setFlg)
        {
            // Reset and password are tied directly to setFlg, while FW update and system command
            // become enabled only when setFlg is true and their DLL is loaded.
            button_Reset.IsEnabled = setFlg;
            button_PasswordSetting.IsEnabled = setFlg;
            if (setFlg)
            {
                button_FWUpdate.IsEnabled = mFwUpDLL.IsLoaded();
                button_SysCmd.IsEnabled = mSysCmdDLL.IsLoaded();
            }
            else
            {
                button_FWUpdate.IsEnabled = false;
                button_SysCmd.IsEnabled = false;
            }

            // This only ever shows ExtraFunction and never hides it; ControlEnableViewStyle hides
            // it before calling here, so it stays hidden when neither DLL is loaded.
            if (mFwUpDLL.IsLoaded() || mSysCmdDLL.IsLoaded())
            {
                ExtraFunction.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// ログリプレイ時のログデータ取得
        /// </summary>
        /// <returns></returns>
        private bool GetLogReplayData(List<string> LogDatas, ref List<RouteInfo> RouteInfoList)
        {
            // Returns true only when an "MS" file and an "RT" file both exist in
            // mLogReplayDirectoryPath and the route rows parse; on a missing file it returns false
            // and leaves RouteInfoList as passed in, and on an exception it sets it to null.
            bool IsGetLogReplayData = false;
            string MstMacAddr = "";
            string DstMacAddr = "";
            string MstLogPath = "";
            string RTLogPath = "";

            try {
                // Find takes the first name containing "MS"; if none matches it returns null, and
                // the joined path then ends in the separator, so File.Exists is false.
                MstLogPath = LogDatas.Find((string FileName) => FileName.Contains("MS"));
                if (System.IO.File.Exists(mLogReplayDirectoryPath + "\\" + MstLogPath))
                {
                    using (StreamReader MstDataText = new StreamReader(mLogReplayDirectoryPath + "\\" + MstLogPath, Encoding.GetEncoding(EncodingText)))
                    {
                        MstMacAddr = MstDataText.ReadLine();
                        DstMacAddr = MstDataText.ReadLine();
                        // IsTwoWay is assigned here, before the RT file is checked, so it keeps
                        // the replayed value even if loading fails later; a third line that is not
                        // a boolean text throws and lands in the catch.
                        IsTwoWay = System.Convert.ToBoolean(MstDataText.ReadLine());
                    }
                    RTLogPath = LogDatas.Find((string FileName) => FileName.Contains("RT"));
                    if (System.IO.File.Exists(mLogReplayDirectoryPath + "\\" + RTLogPath))
                    {
                        // If parsing yields null, the Sort inside GetLogReplayDataRouteInfo
                        // throws, and the catch below turns that into a false result.
                        RouteInfoList = GetLogReplayDataRouteInfo(MstMacAddr, mLogReplayDirectoryPath + "\\" + RTLogPath);
                        if (RouteInfoList == null) {
                            IsGetLogReplayData = false;
                        }
                        else {
                            // The destination MAC is applied only on success, so a failed load
                            // keeps the previous mDataIns.DstMAC.
                            mDataIns.DstMAC = DstMacAddr;
                            IsGetLogReplayData = true;
                        }
                    }
				}
            }
            catch {
                RouteInfoList = null;
                IsGetLogReplayData = false;
            }

            return IsGetLogReplayData;
        }

        /// <summary>
        /// ログリプレイ時のシートからルート情報取得
        /// </summary>
        /// <returns></returns>
        private List<RouteInfo> GetLogReplayDataRouteInfo(string MstMacAddr, string FilePath)
        {
            // Both initial allocations are replaced by the results of the calls below.
            List<RouteInfo> RouteInfoList = new List<RouteInfo>();
            List<List<string>> GetLogFileDatas = new List<List<string>>();

            GetLogFileDatas = ReadCSVFile(FilePath);
            RouteInfoList = GetRouteInfoForLogReplay(GetLogFileDatas, MstMacAddr);

            // コスト順にソート
            RouteInfoList.Sort(Comparelist);

            return RouteInfoList;
        }

        /// <summary>
        /// Returns one list of comma-split fields per data line. The first line is a header and is
        /// skipped, and at most 1024 data rows are read. Returns null on any exception, including a
        /// missing file.
        /// </summary>
        private List<List<string>> ReadCSVFile(string FilePath)
        {
            List<List<string>> FileDataList = new List<List<string>>();

            try {
                // CreateDirectory is also used on this read path, so a missing folder is created
                // before FileMode.Open throws for the missing file.
                if (CreateDirectory(FilePath)) {
                    // FileShare.ReadWrite lets the file be read while another writer still holds
                    // it open.
                    using (FileStream DataFile = new FileStream(FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                        using (StreamReader csvStream = new StreamReader(DataFile, Encoding.GetEncoding(EncodingText))) { 
                            for (int i = 0; (csvStream.EndOfStream == false); i++) {
                                List<string> lineFields = new List<string>();
                                // A plain Split on ',' with no quote handling, so a field
                                // containing a comma shifts all later columns and fails the
                                // 15-field check.
                                foreach (string dataString in csvStream.ReadLine().Split(',')) {
                                    lineFields.Add(dataString);
                                }
                                if (i != 0) {
                                    FileDataList.Add(lineFields);
                                }
                                if (i >= 1024) {
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            catch {
                FileDataList = null;
            }

            return FileDataList;
        }

        /// <summary>
        /// Builds a master entry (when the MAC is non-empty) followed by one Terminal per row. A
        /// row whose field count is not exactly 15, or whose hop is not an integer, makes the whole
        /// result null. Rows with hop 11 or more are skipped.
        /// </summary>
        private List<RouteInfo> GetRouteInfoForLogReplay(List<List<string>> GetData, string MstMacAddr)
        {
            List<RouteInfo> RouteInfoList = new List<RouteInfo>();

            try {
                if (MstMacAddr != "")
                {
                    // The master is given cost 0, zero PHY rates, an empty hop and its own MAC as
                    // netID, so it takes the same form as a live master entry.
                    RouteInfo masterInfo = new RouteInfo();
                    masterInfo.MacAddr = MstMacAddr;
                    masterInfo.routeCost = 0;
                    masterInfo.TxPhyrate = 0;
                    masterInfo.RxPhyrate = 0;
                    masterInfo.hop = "";
                    masterInfo.nodeType = RouteInfo.NodeType.Master;
                    masterInfo.netID = MstMacAddr;
                    masterInfo.isChecked = false;
                    RouteInfoList.Add(masterInfo);
                }

                foreach (List<string> RowData in GetData) {
                    // Expected layout: 0 MAC, 1 cost, 2 Tx, 3 Rx, 4 unused here, 5 hop, 6–14
                    // route1–route9. Any other count rejects the whole file.
                    if (15 != RowData.Count()) {
                        RouteInfoList = null;
                        return RouteInfoList;
                    }
                    RouteInfo routeInfo = new RouteInfo();
                    routeInfo.MacAddr = RowData[0];

                    ushort RcvCost;
                    // A cost that does not parse as ushort leaves routeCost at its default.
                    if (ushort.TryParse(RowData[1], out RcvCost)) {
                        routeInfo.routeCost = RcvCost;
                    }
                    // "-1" fails ushort.TryParse above and is stored as ushort.MaxValue instead,
                    // e.g. "-1" gives 65535, so unreachable nodes sort as the most expensive.
                    if (RowData[1] == "-1") {
                        routeInfo.routeCost = ushort.MaxValue;
                    }

                    ushort Tx;
                    ushort Rx;
                    if (ushort.TryParse(RowData[2], out Tx) && ushort.TryParse(RowData[3], out Rx)) {
                        routeInfo.TxPhyrate = Tx;
                        routeInfo.RxPhyrate = Rx;
                        // Phyrate is the smaller of the two rates, e.g. Tx 100 and Rx 80 give 80;
                        // if either rate does not parse, all three rate fields keep their
                        // defaults.
                        if (Tx > Rx) {
                            routeInfo.Phyrate = (short)Rx;
                        } else {
                            routeInfo.Phyrate = (short)Tx;
                        }
                    }

                    int hop;
                    if (int.TryParse(RowData[5], out hop)) {
                        // Hop 11 or more drops only this row; hops 0–10 are stored as the original
                        // text.
                        if (hop >= 11) {
                            continue;
                        } else {
                            routeInfo.hop = RowData[5];
                        }
                    } else {
                        RouteInfoList = null;
                        return RouteInfoList;
                    }

                    routeInfo.nodeType = RouteInfo.NodeType.Terminal;
                    routeInfo.netID = MstMacAddr;

                    // "000000000000" and "0" both mean an empty route slot, so those slots stay
                    // unset; columns 6–14 map to route1–route9 in order.
                    if (RowData[6] != "000000000000" && RowData[6] != "0") {
                        routeInfo.route1 = RowData[6];
                    }
                    if (RowData[7] != "000000000000" && RowData[7] != "0") {
                        routeInfo.route2 = RowData[7];
                    }
                    if (RowData[8] != "000000000000" && RowData[8] != "0") {
                        routeInfo.route3 = RowData[8];
                    }
                    if (RowData[9] != "000000000000" && RowData[9] != "0") {
                        routeInfo.route4 = RowData[9];
                    }
                    if (RowData[10] != "000000000000" && RowData[10] != "0") {
                        routeInfo.route5 = RowData[10];
                    }
                    if (RowData[11] != "000000000000" && RowData[11] != "0") {
                        routeInfo.route6 = RowData[11];
                    }
                    if (RowData[12] != "000000000000" && RowData[12] != "0") {
                        routeInfo.route7 = RowData[12];
                    }
                    if (RowData[13] != "000000000000" && RowData[13] != "0") {
                        routeInfo.route8 = RowData[13];
                    }
                    if (RowData[14] != "000000000000" && RowData[14] != "0") {
                        routeInfo.route9 = RowData[14];
                    }

                    routeInfo.isChecked = false;

                    RouteInfoList.Add(routeInfo);
                }
            }
            catch {
                // Any exception during the build, such as a null GetData from ReadCSVFile, also
                // yields null.
                RouteInfoList = null;
            }
            return RouteInfoList;
        }

        /// <summary>
        /// コマンドリプレイ BackGroundProcess
        /// </summary>
        private void BgwCommandReplay_WatchTimer_DoWork(object sender, DoWorkEventArgs e)
        {
            // e.Argument must be a boxed int of seconds, or this cast throws.
            int waitTime = (int)e.Argument;

            DateTime StartTime = DateTime.Now;                        // 開始時間の取得

            // Polls every 300 ms until another handler sets mOccuredEvent through
            // SetLogReplayEvent, or the wait runs out; the watch treats 0 as no event.
            while (mOccuredEvent == 0) {
                TimeSpan ElapsedTime;
                ElapsedTime = (DateTime.Now - StartTime);                 // 生存時間(差分時間)の取得 
                // Remaining time is recomputed from the start each pass rather than decremented,
                // so sleep drift does not build up; e.g. waitTime 5 after 1.2 s gives 3.8 s.
                TimeSpan Lefttime = TimeSpan.FromSeconds(waitTime - ElapsedTime.TotalSeconds);

                if (0.0 >= Lefttime.TotalSeconds) {                        // 時間の減算
                    break;
                }
                DisplayTimer(Lefttime);
                System.Threading.Thread.Sleep(300);
            }
        }

        /// <summary>
        /// ログリプレイ完了時か、ボタン関係のイベント時
        /// </summary>
        private void BgwCommandReplay_WatchTimer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An event that ended the wait early is handed to LogReplay and then cleared, so the
            // next watch loop starts with no pending event.
            if (mOccuredEvent != 0) {                 // ログリプレイPaus,ログリプレイSlider,ログリプレイ時間更新 の時
                LogReplay(mOccuredEvent);
                SetLogReplayEvent((int)LOGREPLAY_OCCURED.EV_NONE);
            } else {
                // When the wait simply timed out, the state picks the action: paused refreshes in
                // the background, running steps forward, and anything else ends the replay.
                if (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_PAUSE) {  // 一時停止中
                    LogReplay((int)LOGREPLAY_OCCURED.EV_BACGROUND_UPDATE);
                } else if (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_RUN) {  // Log再生中　//途中でLOGファイル見つからない時			
                    LogReplay((int)LOGREPLAY_OCCURED.EV_BUTTON_FAST_FORWARD);
                } else {
                    LogReplayEnd();
                }
            }
            // The worker is disposed and the field cleared on every path through this handler.
            mBgwTimerReplay.Dispose();  // Timer消す
            mBgwTimerReplay = null;
        }

        /// <summary>
        /// ログリプレイ終了時
        /// </summary>
        private void LogReplayEnd()
        {
            // Puts the UI back into the ended state: Run icon, END state, no pending event, slider
            // at the last file and a blank status bar.
            button_Run_Pause.Icon = "./icons/Run.png";
            mMainWindowState = (int)MAINWINDOW_STATUS.ST_LOGREPLAY_END;          // ログリプレイ終了に戻す
            SetLogReplayEvent((int)LOGREPLAY_OCCURED.EV_NONE);                  // ログリプレイイベント管理を通常に設定
            SliderMoviePosition.Value = mLogFileNum;                            // スライダー位置最後へ移動
            StatusBarShow("");
            // With the state now END and IsContUpdate false, ControlEnable re-enables continuous
            // update and disables the password button.
            ControlEnable(false, false);
        }

        /// <summary>
        /// ログリプレイによるイベント発生時
        /// </summary>
        /// <param name="PushButton">発生イベント</param>
        private void SetLogReplayEvent(int PushButton)
        {
            mOccuredEvent = PushButton;
        }

        #endregion ログリプレイ関連 非同期処理

        #region
        /// <summary>
        /// ボタンコントロールの無効化処理
        /// </summary>
        /// <param name="IsLogReplay">ボタンコントロール時は</param>
        /// <remarks>除外したコントロールは,他の処理で制御しています</remarks>
        private void ControlDisable(bool IsLogReplay)
        {
            // Disables every editing and update control and sets mLogFlg, which makes
            // SetWhiteListSelect keep the whitelist and password buttons disabled.
            button_Route_Update.IsEnabled = false;		// 更新系もマスク
            button_All_Update.IsEnabled = false;
            checkBox_IsTwowayLc.IsEnabled = false;
            checkBox_Network_Filtering.IsEnabled = false;
            comboBox_Filtering_Macaddress.IsEnabled = false;
            button_EditWhiteList.IsEnabled = false;
            button_EditTrmWhiteList.IsEnabled = false;
            button_WhiteListDelete.IsEnabled = false;
            button_PasswordSetting.IsEnabled = false;
            button_SetParam.IsEnabled = false;
            button_SpeedTest.IsEnabled = false;
            button_Open_LogFile.IsEnabled = false;
            ExtraFunction.IsEnabled = false;
            mLogFlg = true;
            // 動画モードの時はリプレイに応じてコントロールを設定
            if (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY) {
                // In plain replay mode only the replay controls are also disabled, and the early
                // return leaves button_Route_ContUpdate untouched.
                SetControlLogReplay(false);
                return;
            }
            // 情報更新ボタンを押下しての更新処理時でも制御すること
            if (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_PAUSE ||
                mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_RUN ||
                (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_END && IsLogReplay != false)) {
                // Continuous update is locked while paused or running, and in the ended state only
                // when the caller passes IsLogReplay true.
                button_Route_ContUpdate.IsEnabled = false;
            }
        }

        /// <summary>
        /// ボタンコントロールの有効化処理
        /// </summary>
        /// <param name="IsContUpdate">情報更新自動更新ボタン押下時は</param>
        /// <remarks>除外したコントロールは,他の処理で制御しています</remarks>
        private void ControlEnable(bool IsContUpdate, bool IsAll)
        {
            // Re-enables the controls ControlDisable turned off, except the whitelist, password
            // and, unless IsAll, parameter and speed-test buttons.
            button_Route_Update.IsEnabled = true;
            button_All_Update.IsEnabled = true;
            checkBox_IsTwowayLc.IsEnabled = true;
            checkBox_Network_Filtering.IsEnabled = true;
            comboBox_Filtering_Macaddress.IsEnabled = true;
            button_Open_LogFile.IsEnabled = true;
            ExtraFunction.IsEnabled = true;
            if (IsAll) {
                button_SetParam.IsEnabled = true;
                button_SpeedTest.IsEnabled = true;
                // The whitelist buttons are recomputed rather than simply enabled, because they
                // depend on the detected networks and replay state.
                SetWhiteListSelect();
            }
            // ログリプレイの時の復活など
            if (mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_END) {
                if (IsContUpdate) {
                    // Replay controls come back only when both the log index and the replay data
                    // are non-empty, so an empty replay keeps them disabled.
                    if (mLogFileIndex.Count() != 0 && mLogReplayDatas.Count() != 0) {
                        SetControlLogReplay(true); // 設定しなおし
                    }
                } else {
                    button_Route_ContUpdate.IsEnabled = true;
                    button_PasswordSetting.IsEnabled = false;
                }
            }
        }

        /// <summary>
        /// 表示形式切替時のコントロールプロパティ制御
        /// </summary>
        private void ControlEnableViewStyle()
        {
            // Everything view-specific is hidden first. Index 0 shows the list and index 1 the
            // topology; any other index leaves both hidden.
            TabPanel_Topology.Visibility = Visibility.Hidden;
            dataGrid_NodeList.Visibility = Visibility.Hidden;
            TopologyTab.Visibility = Visibility.Hidden;		// 画像表示ボタンも常時制御
            ExtraFunction.Visibility = Visibility.Hidden;

            switch (gallery_ViewStyle.SelectedIndex) {      // 選択中の表示変更
                case 0:                         // リスト表示
                    dataGrid_NodeList.Visibility = Visibility.Visible;
                    button_topoMacStyle.IsEnabled = false;
                    toggleButton_topoShowTrmName.IsEnabled = false;
                    button_DispColumnsSelect.IsEnabled = true;
                    Spinner_LcT1.IsEnabled = false;
                    Spinner_LcT2.IsEnabled = false;
                    button_zoomIn.IsEnabled = false;
                    button_zoomOut.IsEnabled = false;
                    button_zoomToFit.IsEnabled = false;
                    button_saveTopologyImage.IsEnabled = false;
                    button_saveAllTopologyImage.IsEnabled = false;
                    button_saveLogFile.IsEnabled = false;

                    // 組み込み開始・終了の可否
                    if (mNodeList.Count > 0) {
                        button_Reset.IsEnabled = true;
                        button_Initialize.IsEnabled = true;
                        button_PasswordSetting.IsEnabled = true;
                        RibbonButtonSetEnabled(true);
                    }
                    break;
                case 1:                         // 組込み開始/終了は不可
                    // nodeCounter is the tab index, matching the NetIDList order that
                    // ReloadDataSection uses to build the tabs.
                    int nodeCounter = 0;
                    foreach (NetIdInfo netIdInfo in mDataIns.NetIDList) {
                        foreach (RouteInfo target in netIdInfo.RouteInfoList) {
                            if (Canvas_topology.DstMAC == target.MacAddr) {
                                TabPanel_Topology.SelectedIndex = nodeCounter;
                                // The break leaves only the inner loop, so if several networks
                                // contain DstMAC, the last one is selected.
                                break;
                            }
                        }
                        nodeCounter++;
                    }
                    TabPanel_Topology.Visibility = Visibility.Visible;
                    button_Reset.IsEnabled = false;
                    button_Initialize.IsEnabled = false;
                    button_PasswordSetting.IsEnabled = false;
                    RibbonButtonSetEnabled(false);
                    button_topoMacStyle.IsEnabled = true;
                    toggleButton_topoShowTrmName.IsEnabled = true;
                    button_DispColumnsSelect.IsEnabled = false;
                    Spinner_LcT1.IsEnabled = true;
                    Spinner_LcT2.IsEnabled = true;
                    button_zoomIn.IsEnabled = true;
                    button_zoomOut.IsEnabled = true;
                    button_zoomToFit.IsEnabled = true;
                    button_saveTopologyImage.IsEnabled = true;
                    button_saveAllTopologyImage.IsEnabled = true;
                    button_saveLogFile.IsEnabled = true;
                    break;
            }

            // Runs after both cases, so it can override the password button state set above.
            SetWhiteListSelect();
        }

        /// <summary>
        /// 端末数の表示
        /// </summary>
        private void ShowTerminalCount()
        {
            // Any exception, such as an out-of-range SelectedIndex, is swallowed and leaves the
            // count text blank.
            try {
                StatusBar_MainWindow_Textblock_TermCount.Text = "";
                switch (gallery_ViewStyle.SelectedIndex) {
                    case 0: // リスト形式
                        StatusBar_MainWindow_Textblock_TermCount.Text = "端末数：" + mNodeList.Count.ToString() + "台";
                        break;
                    case 1: // 画像
                        // In topology view the count is the selected tab's RouteInfoList, which
                        // includes the master entry.
                        StatusBar_MainWindow_Textblock_TermCount.Text = "端末数：" + mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList.Count.ToString() + "台";
                        break;
                    default:
                        break;
                }
            } catch (Exception) {
            }
        }

        /// <summary>
        /// ホワイトリスト接続端末指定ボタンの制御用メソッド
        /// </summary>
        private void SetWhiteListSelect()
        {
            // The whitelist and password buttons are driven from detected networks only outside
            // replay; any replay state or mLogFlg disables all four.
            if (mLogFlg != true && mMainWindowState != (int)MAINWINDOW_STATUS.ST_LOGREPLAY) { // ログリプレイ以外のコントロール
                if (0 < mDataIns.NetIDList.Count) {                                      // 端末が検知されたとき
                    // A single network whose first entry has an empty netID disables only the
                    // network whitelist edit; terminal edit and delete stay enabled.
                    if (1 == mDataIns.NetIDList.Count && "" == mDataIns.NetIDList[0].RouteInfoList[0].netID) {
                        button_EditWhiteList.IsEnabled = false;
                    } else {
                        button_EditWhiteList.IsEnabled = true;
                    }
                    button_EditTrmWhiteList.IsEnabled = true;
                    button_WhiteListDelete.IsEnabled = true;
                    if (gallery_ViewStyle.SelectedIndex == 0) {
                        // Password setting is enabled only in list view, matching
                        // ControlEnableViewStyle, which disables it in topology view.
                        button_PasswordSetting.IsEnabled = true;
                    }
                } else {                          // 端末情報がない場合は設定解除をできなくする
                    button_EditWhiteList.IsEnabled = false;
                    button_EditTrmWhiteList.IsEnabled = false;
                    button_WhiteListDelete.IsEnabled = false;
                    button_PasswordSetting.IsEnabled = false;
                }
            } else {								// ログリプレイの場合のコントロール
                button_EditWhiteList.IsEnabled = false;
                button_EditTrmWhiteList.IsEnabled = false;
                button_WhiteListDelete.IsEnabled = false;
                button_PasswordSetting.IsEnabled = false;
            }
        }

        /// <summary>
        /// ログリプレイ時のリプレイ系Control有効化設定
        /// </summary>
        /// <param name="IsEnable">有効化・無効化</param>
        private void SetControlLogReplay(bool IsEnable)
        {
            // All six replay controls are switched together, so they never end up partly enabled.
            if (IsEnable) {
                button_Run_Pause.IsEnabled = true;
                SliderMoviePosition.IsEnabled = true;
                button_Back_Top.IsEnabled = true;
                button_Back_One.IsEnabled = true;
                button_Forward_One.IsEnabled = true;
                button_FastForward.IsEnabled = true;
            } else {
                button_Run_Pause.IsEnabled = false;
                SliderMoviePosition.IsEnabled = false;
                button_Back_Top.IsEnabled = false;
                button_Back_One.IsEnabled = false;
                button_Forward_One.IsEnabled = false;
                button_FastForward.IsEnabled = false;
            }
        }

        /// <summary>
        /// MainWindow終了要求時
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // 子WindowをClose
            if (SpeedTestWindow != null && SpeedTestWindow.IsLoaded) {
                // Child windows are closed here; the close itself is never cancelled.
                SpeedTestWindow.Close();
            }
        }

        /// <summary>
        /// MainWindow終了時
        /// </summary>
        private void RibbonWindow_Closed(object sender, EventArgs e)
        {
            // The topology thresholds are saved to user settings on close, so the next start can
            // restore them.
            Properties.Settings.Default.LcT1 = Canvas_topology.LcT1;
            Properties.Settings.Default.LcT2 = Canvas_topology.LcT2;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// リスト表示フォーマット修正
        /// </summary>
        private void DispColumnSwitch()
        {
            // Every column is hidden first, so only the names in mDataIns.DispColumns, matched
            // exactly, plus POSITION, end up shown.
            for (int i = 0; i < dataGrid_NodeList.Columns.Count; i++) {
                dataGrid_NodeList.Columns[i].Visibility = Visibility.Hidden;
            }

            dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.POSITION].Visibility = Visibility.Visible;

            // Cast<string> throws if DispColumns holds anything that is not a string.
            List<string> getColumns = mDataIns.DispColumns.Cast<string>().ToList();
            if (getColumns.Contains("MACアドレス")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.MAC_ADDRESS].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("Hop")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("ルートコスト")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.ROUTE_COST].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("PHY速度")) {
                // Two-way mode shows separate Tx and Rx columns instead of the combined Phyrate
                // (the smaller of the two); the flag is read at the time this runs.
                if (IsTwoWay) {
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.PHYRATE].Visibility = Visibility.Hidden;
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.TX_PHYRATE].Visibility = Visibility.Visible;
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.RX_PHYRATE].Visibility = Visibility.Visible;
                }
                else {
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.PHYRATE].Visibility = Visibility.Visible;
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.TX_PHYRATE].Visibility = Visibility.Hidden;
                    dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.RX_PHYRATE].Visibility = Visibility.Hidden;
                }
            }
            if (getColumns.Contains("Type")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.TYPE].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("端末名称")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.TERM_INFORMATION].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("ソフトウェアバージョン")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.VERSION].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("ホワイトリスト設定有無")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.WHITELIST].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("ホワイトリスト接続許可端末")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.LIST_NUM].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("親器MACアドレス")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.PARENT_MAC].Visibility = Visibility.Visible;
            }
            // The one "Hop MACアドレス" entry shows all nine route columns together.
            if (getColumns.Contains("Hop MACアドレス")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC1].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC2].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC3].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC4].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC5].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC6].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC7].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC8].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.HOP_MAC9].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("Ether MACアドレス")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.ETHER_ADDRESS].Visibility = Visibility.Visible;
            }
            if (getColumns.Contains("エラー情報")) {
                dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.ERROR].Visibility = Visibility.Visible;
            }
            // These internal columns are forced hidden last, whatever DispColumns contains.
            dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.ISCHECK].Visibility = Visibility.Hidden;
            dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.COLOR].Visibility = Visibility.Hidden;
            dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.NETID].Visibility = Visibility.Hidden;
            dataGrid_NodeList.Columns[(int)MAIN_DG_COLUMNS.NODETYPE].Visibility = Visibility.Hidden;
        }
        #endregion

		/// <summary>
		/// Returns true when the parent folder of filePath exists or was created. A bare file name
		/// has an empty directory part, and creating that throws, so it returns false.
		/// </summary>
		private bool CreateDirectory(string filePath)
        {
            bool isCreateDirectory = false;

            try {
                string getDirectoryPath = System.IO.Path.GetDirectoryName(filePath);
                if (!System.IO.Directory.Exists(getDirectoryPath)) {
                    System.IO.Directory.CreateDirectory(getDirectoryPath);
                }
                isCreateDirectory = true;
            }
            catch {
                isCreateDirectory = false;
            }

            return isCreateDirectory;
        }

        // 追加機能を制御
        private void ExtraCommandClick(DLLLoader dLL, bool masterChk)
        {
            // ボタン押下後に他のボタン押下を防ぐ
            IsEnabled = false;

            // Only checked rows of mNodeList are gathered; masterExistFlg records whether a master
            // is among them.
            List<RouteInfo> checkTerms = new List<RouteInfo>();
            bool masterExistFlg = false;

            // ユーザが選択した項目から選択中端末情報取得
            foreach (RouteInfo node in mNodeList) {
                if (node.isChecked) {
                    checkTerms.Add(node);
                    if (node.nodeType == RouteInfo.NodeType.Master) {
                        masterExistFlg = true;
                    }
                }
            }

            // A single selected master needs no confirmation, because the prompt applies only when
            // more than one node is selected.
            if (checkTerms.Count == 0) {
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else if (checkTerms.Count > 1 &&
                masterExistFlg == true &&
                masterChk == true &&
                MessageBoxResult.Yes != MessageBox.Show("複数選択に親機が含まれますが更新しますか？", "FW更新実施", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                // 続行しない
            }
            else {
                // Without ARP settings the settings dialog opens on its connection tab; the flag
                // is checked again afterwards because the dialog may have set it.
                if (mDataIns.ArpFlg == false) {
                    MessageBox.Show("ARP設定を行ってから選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    // ARP設定をしていない場合、エラーを表示して初期化ファイル設定を表示する
                    var settings = new AppSetting { Owner = this };
                    settings.SetDefaultTab(AppSetting.DefaultTab.DEFTAB_CONNECT);
                    settings.ShowDialog();
                }

                if (mDataIns.ArpFlg == false) {
                    // If the dialog closed without ARP being set, a second error is shown and
                    // nothing is sent.
                    MessageBox.Show("ARP設定を行ってから選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else {
                    RouteInfo[] HopSortArray = new RouteInfo[checkTerms.Count];
                    List<string> InformationSendMacAddress = new List<string>();
                    checkTerms.CopyTo(HopSortArray, 0);
                    // CompareByHop sorts by descending hop, so the most distant terminals come
                    // first, e.g. hops 1, 3, 2 become 3, 2, 1.
                    Array.Sort(HopSortArray, CompareByHop);

                    foreach (RouteInfo Terms in HopSortArray) {
                        InformationSendMacAddress.Add(Terms.MacAddr);
                    }

                    // The DLL receives the ordered MACs together with the destination, port and
                    // ARP settings from mDataIns.
                    dLL.CallDialog(InformationSendMacAddress, mDataIns.DstIP, mDataIns.DstPort
                        , mDataIns.SrcPort, mDataIns.ArpIP, mDataIns.ArpMAC, mDataIns.ArpFlg, mDataIns.ArpNicID);
                    // Brings the main window back to the front after the DLL dialog returns.
                    Activate();
                }
            }

            // 制御を戻す
            IsEnabled = true;
        }

        /// <summary>
        /// 画面表示表示の更新
        /// </summary>
        private void ReloadDataSection()
        {
            // Flattens all networks into the list view and then rebuilds the topology tabs; the
            // order of NetIDList after sorting defines the tab indices that other methods use.
            List<RouteInfo> ListRouteInfo = new List<RouteInfo>();

            foreach (NetIdInfo netIdInfo in mDataIns.NetIDList) {
                foreach (RouteInfo routeInfo in netIdInfo.RouteInfoList) {
                    // Kept rows are those with non-zero cost, masters, and the only entry of a
                    // single-entry network; other zero-cost terminals are left out of the list.
                    if (routeInfo.routeCost != 0 || routeInfo.nodeType == RouteInfo.NodeType.Master || netIdInfo.RouteInfoList.Count == 1) {
                        // Phyrate is recomputed as the smaller of Tx and Rx, the same rule used
                        // when parsing the replay CSV.
                        if (routeInfo.TxPhyrate > routeInfo.RxPhyrate) {
                            routeInfo.Phyrate = (short)routeInfo.RxPhyrate;
                        }
                        else {
                            routeInfo.Phyrate = (short)routeInfo.TxPhyrate;
                        }

                        // Error kinds for this MAC are turned into messages joined by "/", e.g.
                        // whitelist and reboot failures give two messages separated by "/";
                        // unmatched kinds add nothing.
                        if (mDataIns.ErrorInfo.ContainsKey(routeInfo.MacAddr)) {
                            var errorList = new List<string>();
                            foreach (ErrorClass error in mDataIns.ErrorInfo[routeInfo.MacAddr]) {
                                if (error == ErrorClass.FailedWhiteList) {
                                    errorList.Add("ホワイトリスト設定の変更に失敗しました。");
                                }
                                else if (error == ErrorClass.FailedReboot) {
                                    errorList.Add("再起動に失敗しました。");
                                }
                                else if (error == ErrorClass.FailedPassword) {
                                    errorList.Add("パスワード設定の変更に失敗しました。");
                                }
                                else if (error == ErrorClass.FailedParam) {
                                    errorList.Add("パラメータ設定の変更に失敗しました。");
                                }
                                else if (error == ErrorClass.FailedInitialization) {
                                    errorList.Add("初期化に失敗しました。");
                                }
                            }
                            routeInfo.ErrorMessage = string.Join("/", errorList);
                        }
                        ListRouteInfo.Add(routeInfo);
                    }
                }
            }

            // A new collection replaces mNodeList and is rebound, so the grid shows the rebuilt
            // list.
            mNodeList = new ObservableCollection<RouteInfo>(ListRouteInfo);
            dataGrid_NodeList.ItemsSource = mNodeList;

            // トポロジー再描画
            int tabIndex = 0;
            // The canvas settings are assigned before Show so that drawing uses the current
            // destination, direction and errors.
            Canvas_topology.DstMAC = mDataIns.DstMAC;
            Canvas_topology.IsTwoway = IsTwoWay;
            Canvas_topology.ErrorInfo = mDataIns.ErrorInfo;
            TabPanel_Topology.Items.Clear();

            // Topology描画用にndmac数分Tabを検索;
            if (0 < mDataIns.NetIDList.Count) {
                // Sorting by MasterMAC in place means tab i always corresponds to NetIDList[i] for
                // ShowTerminalCount and GetSelectedMacAddress.
                mDataIns.NetIDList.Sort((a, b) => string.Compare(a.MasterMAC, b.MasterMAC));
                // Tab 0 is the default; the loop below moves the selection to the last network
                // that contains DstMAC.
                TabPanel_Topology.SelectedIndex = tabIndex;

                foreach (NetIdInfo tbItem in mDataIns.NetIDList) {
                    TabItem item = new TabItem();
                    item.Header = tbItem.MasterMAC;
                    // Every tab gets the same ScrollViewer_Topology as its content; only the
                    // selected network is drawn on the canvas.
                    item.Content = ScrollViewer_Topology;
                    TabPanel_Topology.Items.Add(item);
                    foreach (RouteInfo target in tbItem.RouteInfoList) {
                        if (Canvas_topology.DstMAC == target.MacAddr) {
                            TabPanel_Topology.SelectedIndex = tabIndex;
                        }
                    }
                    tabIndex++;
                }

                Canvas_topology.Clear();
                // Only the selected tab's routes are drawn, after the canvas is cleared.
                Canvas_topology.Show(mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList);
                // The handler is removed before it is added, so reloads do not stack it.
                Canvas_topology.BtnClickEvent -= new RenroNor.Control.Topology.BtnClickEventHandler(this.CallBackEventBtnClick);
                Canvas_topology.BtnClickEvent += new RenroNor.Control.Topology.BtnClickEventHandler(this.CallBackEventBtnClick);
            }
        }

        /// <summary>
        /// RouteInfoをHopで比較するメソッド
        /// </summary>
        private static int CompareByHop(RouteInfo a, RouteInfo b)
        {
            // Reversed subtraction gives a descending order: a larger hop in a returns a negative
            // value, so a sorts first.
            return b.GetHopToInt() - a.GetHopToInt();
        }

        /// <summary>
        /// In topology view every MAC of the selected tab is returned whether or not it is checked;
        /// in list view, and for any other view index, only the checked rows of mNodeList are
        /// returned.
        /// </summary>
        private List<string> GetSelectedMacAddress()
        {
            List<string> SelectTerminalMacList = new List<string>();
            if (gallery_ViewStyle.SelectedIndex == 1) {                         // 画像表示の時
                foreach (RouteInfo terminalSelect in mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList) {
                    SelectTerminalMacList.Add(terminalSelect.MacAddr);
                }
            }
            else {                                                      // リスト表示の時
                foreach (RouteInfo terminalSelect in mNodeList) {
                    if (terminalSelect.isChecked) {
                        SelectTerminalMacList.Add(terminalSelect.MacAddr);
                    }
                }
            }
            return SelectTerminalMacList;
        }
    }
}
