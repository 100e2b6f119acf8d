/*
 * Drives the main ribbon window that lists network nodes from the shared Data singleton in a grid
 * and a topology canvas, and runs the ribbon commands against the selected nodes.
 * RibbonWindow_Loaded copies the singleton's route list into mNodeList, binds it to the grid and
 * sets the start-up button states, so the click handlers depend on it having run first.
 * Dialog-based commands (whitelists, parameters) open a modal window, fold its per-MAC results
 * into mDataIns.ErrorInfo, and then either call Update for a full refresh or call
 * ReloadDataSection. Device commands (password, reset, initialize) validate the checked rows,
 * disable the window and hand their targets to a new BackgroundWorker kept in mBgwCommand. The
 * continuous-refresh toggle checks that same field, together with mBgwTimer, to avoid starting a
 * second refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RenroNor.common;

namespace RenroNor
{
    public partial class MainWindow : Fluent.RibbonWindow
    {
        /// <summary>
        /// Encoding name kept as a string so it can be resolved by name through the standard
        /// encoding lookup.
        /// </summary>
        private const string EncodingText = "Shift_JIS";
        // 最大エントリ数
        private const int MaxEntryNum = 1024;

        // データインスタンス
        private common.Data mDataIns = common.Data.GetInstance;

        private List<string> mMasterMacList = new List<string>();       // 親器MACアドレスリスト
        private List<string> mMacAddressList = new List<string>();      // MACアドレスリスト

        // ノードリスト
        private ObservableCollection<common.RouteInfo> mNodeList;

        // バックグラウンド処理
        private BackgroundWorker mBgwCommand = null;
        /// <summary>
        /// The continuous-refresh handler starts a refresh only while both this field and
        /// mBgwCommand are null.
        /// </summary>
        private BackgroundWorker mBgwTimer = null;
        // ログ再生用
        private BackgroundWorker mBgwCommandReplay = null;
        private BackgroundWorker mBgwTimerReplay = null;

        /// <summary>
        /// The value 1 equals MAINWINDOW_STATUS.ST_LOGREPLAY_END. The state is stored as an int, so
        /// it is compared against the enum through a cast.
        /// </summary>
        private int mMainWindowState = 1;                                       // 通常状態
        private MessageStatus mMessageStatusIns = null;                         // ステータス表示
        private MessageError mMessageErrorIns = null;                           // エラー表示
        private MessageExpander mMessageExpanderIns = null;                     // メッセージ表示用
        private MessageStatusProgress mMessageStatusProgressIns = null;         // プログレスバー表示
        private string mLogReplayDirectoryPath = "";                            // ログフォルダパス
        /// <summary>
        /// Both replay maps stay null until RibbonWindow_Loaded creates them, so nothing that reads
        /// them may run before the window has loaded.
        /// </summary>
        private Dictionary<string, List<string>> mLogReplayDatas = null;        // ログファイル解析データ
        private Dictionary<int, string> mLogFileIndex = null;                   // ログファイル名Index
        /// <summary>
        /// The firmware updater loader is built with two names and is launched through
        /// ExtraCommandClick with true. The command tool uses the parameterless constructor and is
        /// launched with false.
        /// </summary>
        private DLLLoader mFwUpDLL = new DLLLoader("FwUp", "MainWindow");       // FWアップデーターDLL
        private DLLLoader mSysCmdDLL = new DLLLoader();                         // コマンド送信ツールDLL

        /// <summary>
        /// Starts at 1, while RibbonWindow_Loaded points the topology canvas at all nodes rather
        /// than at a single node ID.
        /// </summary>
        private int ViewNodeId = 1;             // 表示対象の子器ID（子器単位で表示のみ使う）
        private bool ViewNodeName = false;      // メタ情報非表示
        private bool IsTwoWay = false;          // 双方向測定フラグ
        private bool IsNetworkFiltering = false;      // ネットワーク絞り込み有無
        private string FilteringMacAddress = "";      // ネットワーク絞り込み時の機器MACアドレス

        // 複数装置アップデートフラグ
        private bool mIsMultiContUpdate;
        // ログファイル数
        private int mLogFileNum = 0;
        // 発生したイベント数
        private int mOccuredEvent = 0;

        // CSVログ生成フラグ
        private bool mLogFlg = false;

        // 無線速度テスト
        private SpeedTest SpeedTestWindow;

        // 別スレッドからの画面表示用デリゲート
        private delegate void DelegateStatusBarShow(string Message);
        private delegate void DelegateStatusBarSubShow(string Message);
        private delegate void DelegateMessageStatusShow(string Title, string Message, bool Cancel);
        private delegate void DelegateMessageStatusClose();
        private delegate void DelegateMessageStatusProgressShow(string Title, string Message, int Max, int AllMax, bool Cancel);
        private delegate void DelegateMessageStatusProgressUpdate(string Message, int Value, int AllValue, int Max, int AllMax);
        private delegate void DelegateMessageStatusProgressClose();
        /// <summary>
        /// Unlike the void delegates above, these return the dialog's Result, so a synchronous
        /// Dispatcher.Invoke of one hands the user's choice back to the thread that called it.
        /// </summary>
        private delegate MessageError.Result DelegateMessageErrorShow(string Title, string Message);
        private delegate MessageError.Result DelegateMessageErrorShowCustomButton(string Title, string Message, string ContinueContent, string AllContinueContent, string AbortContent);
        private delegate MessageExpander.Result DelegateMessageExpanderShow(string Title, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content);
        /// <summary>
        /// Returns a bool, so a worker thread can read a UI-thread value through a synchronous
        /// dispatcher call.
        /// </summary>
        private delegate bool DelegateCheckContUpdateFlg();

        /// <summary>
        /// ノード一覧の列（MainWindow.xamlの列順）
        /// </summary>
        private enum MAIN_DG_COLUMNS
        {
            /// <summary>
            /// Later members take consecutive values, so each value is a column position:
            /// MAC_ADDRESS is 1, PARENT_MAC is 12, HOP_MAC1 to HOP_MAC9 are 13 to 21, and NODETYPE
            /// is 27. Inserting a member shifts every index after it.
            /// </summary>
            POSITION = 0,       // 選択チェックボックス
            MAC_ADDRESS,
            HOP,
            ROUTE_COST,
            PHYRATE,
            TX_PHYRATE,
            RX_PHYRATE,
            TYPE,
            TERM_INFORMATION,
            VERSION,
            WHITELIST,
            LIST_NUM,
            PARENT_MAC,
            HOP_MAC1,
            HOP_MAC2,
            HOP_MAC3,
            HOP_MAC4,
            HOP_MAC5,
            HOP_MAC6,
            HOP_MAC7,
            HOP_MAC8,
            HOP_MAC9,
            ETHER_ADDRESS,
            ERROR,
            ISCHECK,
            COLOR,
            NETID,
            NODETYPE
        }

        /// <summary>
        /// 画面状態（mMainWindowState）
        /// </summary>
        private enum MAINWINDOW_STATUS
        {
            ST_LOGREPLAY = 0,           // 連続更新中
            /// <summary>
            /// The window starts in this state and returns to it, so it serves as the idle value of
            /// mMainWindowState.
            /// </summary>
            ST_LOGREPLAY_END = 1,       // 通常状態・ログ再生終了・一時停止
            ST_LOGREPLAY_PAUSE = 2,     // ログ再生中（一時停止ボタン表示）
            ST_LOGREPLAY_RUN = 3        // ログ早送り中
        }

        /// <summary>
        /// ログ再生イベント（IsLogReplayに渡すボタン番号）
        /// </summary>
        private enum LOGREPLAY_OCCURED
        {
            /// <summary>
            /// The values are explicit button numbers rather than a running count, so 1 and 2 have
            /// no member here. Changing a value changes the number passed on.
            /// </summary>
            EV_NONE = 0,
            EV_BACGROUND_UPDATE = 3,    // 再生：次のログへ
            EV_BUTTON_FAST_FORWARD = 4  // 早送り
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public MainWindow()
        {
            // Must come first, because the named elements such as TabPanel_Topology are only
            // assigned while the XAML loads.
            InitializeComponent();

            // アセンブリ情報からタイトルとバージョン番号を取得する
            Assembly assem = Assembly.GetExecutingAssembly();
            // Indexing with [0] requires the assembly to carry an AssemblyTitleAttribute; without
            // one the array is empty and this line throws.
            string title = ((AssemblyTitleAttribute[])assem.GetCustomAttributes(typeof(AssemblyTitleAttribute), false))[0].Title;
            Version ver = assem.GetName().Version;
            string version = ver.Major.ToString() + "." + ver.Minor.ToString();
            this.Title = title + " Ver." + version;
            this.Height = 600d;
            this.Width = 850d;
            // Tab changes are wired here in code rather than in markup, so TopologyTabPage_Click
            // runs whenever the selected network tab changes.
            TabPanel_Topology.SelectionChanged += new SelectionChangedEventHandler(TopologyTabPage_Click);
        }

        /// <summary>
        /// ウィンドウが表示される直前に発生
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RibbonWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ribbonMenu.IsQuickAccessToolBarVisible = false;
            // The ObservableCollection constructor copies the current items into a new collection.
            // Later changes to mDataIns.RouteInfoList do not reach the grid unless mNodeList
            // itself is changed or rebuilt, and the source list must not be null.
            mNodeList = new ObservableCollection<common.RouteInfo>(mDataIns.RouteInfoList);
            // ノード一覧にノードリストを紐づけ
            dataGrid_NodeList.ItemsSource = mNodeList;
            //Topologyに現在子器ID（全端末）を紐づけ
            Canvas_topology.ViewNodeID = RenroNor.Control.Topology.EViewNodeID.All;

            // The two thresholds come from user settings and go to the canvas first, so the
            // spinners below read them back from the canvas.
            Canvas_topology.LcT1 = Properties.Settings.Default.LcT1;
            Canvas_topology.LcT2 = Properties.Settings.Default.LcT2;

            Spinner_LcT1.Value = Canvas_topology.LcT1;
            Spinner_LcT2.Value = Canvas_topology.LcT2;

            // Localecolor T1スピナーの設定
            Spinner_LcT1.Maximum = 255;
            // The bounds keep T2 at or below T1. For example, with T1 = 200 and T2 = 50, T1 may
            // range from 50 to 255 and T2 from 0 to 200. The values are assigned before these
            // bounds are set.
            Spinner_LcT1.Minimum = Math.Max(0, Canvas_topology.LcT2);

            // Localecolor T2スピナーの設定
            Spinner_LcT2.Maximum = Math.Min(255, Canvas_topology.LcT1);
            Spinner_LcT2.Minimum = 0;

            // Index 1 is the per-network (topology tab) view, which the whitelist handlers test
            // for before they read the selected tab.
            gallery_ViewStyle.SelectedIndex = 1;
            
            // ログ再生用
            mLogReplayDatas = new Dictionary<string, List<string>>();
            // The replay maps are created empty and the counters and folder path are cleared, so a
            // fresh window starts with no replay loaded.
            mLogFileIndex = new Dictionary<int, string>();
            // 通常状態
            mMainWindowState = (int)MAINWINDOW_STATUS.ST_LOGREPLAY_END;
            mLogFileNum = 0;
            mOccuredEvent = 0;
            mLogReplayDirectoryPath = "";
            // Only the two refresh buttons start enabled. The whitelist, password, parameter,
            // speed-test and replay controls stay off until a later state change enables them.
            button_Route_Update.IsEnabled = true;
            button_All_Update.IsEnabled = true;
            button_EditWhiteList.IsEnabled = false;
            button_EditTrmWhiteList.IsEnabled = false;
            button_WhiteListDelete.IsEnabled = false;
            button_PasswordSetting.IsEnabled = false;
            button_SetParam.IsEnabled = false;
            button_SpeedTest.IsEnabled = false;
            button_Run_Pause.IsEnabled = false;
            SliderMoviePosition.IsEnabled = false;
            button_Back_Top.IsEnabled = false;
            button_Back_One.IsEnabled = false;
            button_Forward_One.IsEnabled = false;
            button_FastForward.IsEnabled = false;
            // 表示列の切り替え
            DispColumnSwitch();
        }

        /// <summary>
        /// 設定（アプリケーション設定）ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Main_AppSetting_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, so the main window is blocked until the
            // settings dialog closes.
            var appSetting = new AppSetting() { Owner = this };
            appSetting.ShowDialog();
        }

        /// <summary>
        /// PLCツールについてボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Main_About_Click(object sender, RoutedEventArgs e)
        {
            var about = new About() { Owner = this };
            about.ShowDialog();
        }

        /// <summary>
        /// 閉じるボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Main_Close_Click(object sender, RoutedEventArgs e)
        {
            // メインウィンドウを閉じる
            this.Close();
        }

        /// <summary>
        /// ルート情報更新ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Route_Update_Click(object sender, RoutedEventArgs e)
        {
            // The window is disabled before Update is entered, and nothing in this handler enables
            // it again.
            this.IsEnabled = false;
            // Every manual refresh clears the multi-device flag before calling Update.
            mIsMultiContUpdate = false;
            // This call differs from the all-update button only in the first argument, false here
            // and true there. The continuous-update toggle passes true as the second argument.
            Update(false, false);
        }

        /// <summary>
        /// 全更新ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_All_Update_Click(object sender, RoutedEventArgs e)
        {
            this.IsEnabled = false;
            mIsMultiContUpdate = false;
            Update(true, false);
        }

        /// <summary>
        /// 表示スタイル切り替えボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gallery_ViewStyle_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // 表示スタイルによる機能リボン等の活性制御
            ControlEnableViewStyle();
            // Runs after the enable-state change so the count reflects the view style just
            // selected.
            ShowTerminalCount();
        }

        /// <summary>
        /// ホワイトリスト編集ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_EditWhiteList_Click(object sender, RoutedEventArgs e)
        {
            string targetMacAddr;
            // In the per-network view, the target is the netID of the first route entry of the
            // network at the selected tab index. This assumes NetIDList is ordered like the tabs
            // and that a tab is selected.
            if (1 == gallery_ViewStyle.SelectedIndex)
            {
                //ネットワーク（topologyタブ）毎に表示しているとき
                //Ethernetのインデックスを取得
                targetMacAddr = mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList[0].netID;
            }
            else if (1 < mDataIns.NetIDList.Count)
            {   //複数ネットワーク有の場合
                // With several networks and a flat list, the target must come from the grid's
                // checked rows.
                List<RouteInfo> checkedEtherList = new List<RouteInfo>();
                foreach (RouteInfo Node in mNodeList)
                {
                    if (Node.isChecked)
                    {
                        checkedEtherList.Add(Node);
                    }
                }
                // The checks run in order: nothing checked, more than one checked, then not a
                // master. Each shows an error and leaves the window enabled.
                if (checkedEtherList.Count == 0)
                {
                    MessageBox.Show("ホワイトリストを設定したい親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (checkedEtherList.Count != 1)
                {
                    MessageBox.Show("子器・複数端末を選択した状態でホワイトリスト設定は行えません。" + "\r\n" + "ホワイトリストを設定したい親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (RouteInfo.NodeType.Master != checkedEtherList[0].nodeType)
                {
                    MessageBox.Show("ホワイトリストを設定したい親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }
                // The master's netID becomes the key used both for the dialog and for the
                // ErrorInfo updates below.
                targetMacAddr = checkedEtherList[0].netID;
            }
            else
            {
                //1ネットワーク時は親器一択
                targetMacAddr = mDataIns.NetIDList[0].RouteInfoList[0].netID;
            }

            // The else branch above reads NetIDList[0], so at least one network must exist when
            // only one or none is counted.
            WhiteList window = new WhiteList(targetMacAddr) { Owner = this };

            window.ShowDialog();
            // SuccessWhiteList clears FailedWhiteList. SuccessReboot clears both failures.
            // FailedWhiteList is added only if absent, so it is stored once. FailedReboot clears
            // FailedWhiteList and adds FailedReboot once. Any other result leaves the entry as it
            // is.
            if (window.mErrorClass == Define.ErrorClass.SuccessWhiteList)
                mDataIns.ErrorInfo[targetMacAddr].Remove(Define.ErrorClass.FailedWhiteList);
            else if (window.mErrorClass == Define.ErrorClass.SuccessReboot)
            {
                // Unlike the other dialogs' handlers, this one has no ContainsKey guard, so
                // targetMacAddr is expected to be a key of ErrorInfo already.
                mDataIns.ErrorInfo[targetMacAddr].Remove(Define.ErrorClass.FailedWhiteList);
                mDataIns.ErrorInfo[targetMacAddr].Remove(Define.ErrorClass.FailedReboot);
            }
            else if (window.mErrorClass == Define.ErrorClass.FailedWhiteList)
            {
                if (!mDataIns.ErrorInfo[targetMacAddr].Contains(Define.ErrorClass.FailedWhiteList))
                {
                    mDataIns.ErrorInfo[targetMacAddr].Add(Define.ErrorClass.FailedWhiteList);
                }
            }
            else if (window.mErrorClass == Define.ErrorClass.FailedReboot)
            {
                mDataIns.ErrorInfo[targetMacAddr].Remove(Define.ErrorClass.FailedWhiteList);
                if (!mDataIns.ErrorInfo[targetMacAddr].Contains(Define.ErrorClass.FailedReboot))
                {
                    mDataIns.ErrorInfo[targetMacAddr].Add(Define.ErrorClass.FailedReboot);
                }
            }

            // The dialog decides the follow-up: a full refresh that disables the window, or only a
            // redraw of the current data.
            if (window.mIsUpdateAll)
            {
                // 全更新
                this.IsEnabled = false;
                mIsMultiContUpdate = false;
                Update(true, false);
            }
            else
            {
                // メインウィンドウ更新
                ReloadDataSection();
            }
        }

        /// <summary>
        /// 子器ホワイトリスト設定ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_EditTrmWhiteList_Click(object sender, RoutedEventArgs e)
        {
            string targetMacAddr, warningMsg;
            if (1 == gallery_ViewStyle.SelectedIndex)
            {
                //ネットワーク（topologyタブ）毎に表示しているとき
                //Ethernetのインデックスを取得
                targetMacAddr = mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList[0].netID;
            }
            else if (1 < mDataIns.NetIDList.Count)
            {   //複数ネットワーク有の場合
                List<RouteInfo> checkedEtherList = new List<RouteInfo>();
                foreach (RouteInfo Node in mNodeList)
                {
                    if (Node.isChecked)
                    {
                        checkedEtherList.Add(Node);
                    }
                }
                if (checkedEtherList.Count == 0)
                {
                    MessageBox.Show("ホワイトリストを設定したい子器が参入する親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                if (checkedEtherList.Count != 1)
                {
                    MessageBox.Show("子器・複数端末を選択した状態でホワイトリスト設定は行えません。" + "\r\n" + "ホワイトリストを設定したい子器が参入する親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // Unlike the master whitelist handler, a non-master checked row is rejected only
                // when its netID is non-empty.
                if ((RouteInfo.NodeType.Master != checkedEtherList[0].nodeType)
                    && (checkedEtherList[0].netID != ""))
                {
                    MessageBox.Show("ホワイトリストを設定したい子器が参入する親器1台を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }
                targetMacAddr = checkedEtherList[0].netID;
            }
            else
            {
                targetMacAddr = mDataIns.NetIDList[0].RouteInfoList[0].netID;
            }

            // The warning is built line by line with CRLF breaks and is shown before the dialog
            // opens.
            warningMsg = "接続先親器として特定の端末を設定した後でその親器が" + "\r\n";
            warningMsg = warningMsg + "故障した場合、子器はすべての親器と接続できなくなります。" + "\r\n";
            warningMsg = warningMsg + "通信可能な状態に復旧するには、子器をPCと直接接続し、" + "\r\n";
            warningMsg = warningMsg + "接続先親器設定を無効化する必要があります。" + "\r\n";
            warningMsg = warningMsg + "\r\n";
            warningMsg = warningMsg + "続けますか？" + "\r\n";

            // Only Yes opens the dialog. No leaves the error state and the view unchanged.
            if (MessageBoxResult.Yes == System.Windows.MessageBox.Show(warningMsg, "子器ホワイトリスト設定の警告", MessageBoxButton.YesNo, MessageBoxImage.Warning))
            {
                var window = new TrmWhiteList(targetMacAddr) { Owner = this };

                window.ShowDialog();
                // The dialog returns one result per MAC, and only MACs already present in
                // mDataIns.ErrorInfo are updated; the others are skipped.
                foreach (KeyValuePair<string, Define.ErrorClass> WhiteListError in window.ErrorInfo)
                {
                    if (mDataIns.ErrorInfo.ContainsKey(WhiteListError.Key))
                    {
                        // The list is read once for the Contains checks, while every change goes
                        // through the indexer on the same key.
                        var ErrorClassList = mDataIns.ErrorInfo[WhiteListError.Key];
                        if (WhiteListError.Value == Define.ErrorClass.SuccessWhiteList)
                            mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                        else if (WhiteListError.Value == Define.ErrorClass.SuccessReboot)
                        {
                            mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                            mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedReboot);
                        }
                        else if (WhiteListError.Value == Define.ErrorClass.FailedWhiteList)
                        {
                            if (!ErrorClassList.Contains(Define.ErrorClass.FailedWhiteList))
                            {
                                mDataIns.ErrorInfo[WhiteListError.Key].Add(Define.ErrorClass.FailedWhiteList);
                            }
                        }
                        else if (WhiteListError.Value == Define.ErrorClass.FailedReboot)
                        {
                            mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                            if (!ErrorClassList.Contains(Define.ErrorClass.FailedReboot))
                            {
                                mDataIns.ErrorInfo[WhiteListError.Key].Add(Define.ErrorClass.FailedReboot);
                            }
                        }
                    }
                }
                if (window.mIsUpdateAll)
                {
                    // 全更新
                    this.IsEnabled = false;
                    mIsMultiContUpdate = false;
                    Update(true, false);
                }
                else
                {
                    // メインウィンドウ更新
                    ReloadDataSection();
                }
            }
        }

        /// <summary>
        /// ホワイトリスト一括解除ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_WhiteListDelete_Click(object sender, RoutedEventArgs e)
        {
            string targetMacAddr;
            if (1 == gallery_ViewStyle.SelectedIndex)
            {
                //ネットワーク（topologyタブ）毎に表示しているとき
                //Ethernetのインデックスを取得
                targetMacAddr = mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList[0].netID;
            }
            else if (1 < mDataIns.NetIDList.Count)
            {   //複数ネットワーク有の場合
                List<RouteInfo> checkedEtherList = new List<RouteInfo>();
                foreach (RouteInfo Node in mNodeList)
                {
                    if (Node.isChecked)
                    {
                        checkedEtherList.Add(Node);
                    }
                }
                if ((checkedEtherList.Count == 0) || (checkedEtherList.Count > 1)
                    || (RouteInfo.NodeType.Master != checkedEtherList[0].nodeType))
                {
                    MessageBox.Show("ホワイトリストを解除したい端末が参入する親器1台のみを選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);

                    return;
                }
                targetMacAddr = checkedEtherList[0].netID;
            }
            else
            {
                //1ネットワーク時は親器一択
                targetMacAddr = mDataIns.NetIDList[0].RouteInfoList[0].netID;
            }


            // This dialog is centred on the main window, unlike the other whitelist dialogs, which
            // only set Owner.
            var window = new WhiteListDelete(targetMacAddr) { Owner = this,WindowStartupLocation = WindowStartupLocation.CenterOwner };
            window.ShowDialog();
            foreach (KeyValuePair<string, Define.ErrorClass> WhiteListError in window.ErrorInfo)
            {
                if (mDataIns.ErrorInfo.ContainsKey(WhiteListError.Key))
                {
                    var ErrorClassList = mDataIns.ErrorInfo[WhiteListError.Key];
                    if (WhiteListError.Value == Define.ErrorClass.SuccessWhiteList)
                        mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                    else if (WhiteListError.Value == Define.ErrorClass.SuccessReboot)
                    {
                        mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                        mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedReboot);
                    }
                    else if ((!ErrorClassList.Contains(Define.ErrorClass.FailedWhiteList)) && (WhiteListError.Value == Define.ErrorClass.FailedWhiteList))
                    {
                        mDataIns.ErrorInfo[WhiteListError.Key].Add(Define.ErrorClass.FailedWhiteList);
                    }
                    else if (WhiteListError.Value == Define.ErrorClass.FailedReboot)
                    {
                        mDataIns.ErrorInfo[WhiteListError.Key].Remove(Define.ErrorClass.FailedWhiteList);
                        if (!ErrorClassList.Contains(Define.ErrorClass.FailedReboot))
                        {
                            mDataIns.ErrorInfo[WhiteListError.Key].Add(Define.ErrorClass.FailedReboot);
                        }
                    }
                }
            }
            if (window.mIsUpdateAll)
            {
                // 全更新
                this.IsEnabled = false;
                mIsMultiContUpdate = false;
                Update(true, false);
            }
            else
            {
                // メインウィンドウ更新
                ReloadDataSection();
            }
        }

        /// <summary>
        /// パスワード設定変更ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_PasswordSetting_Edit_ClicK(object sender, RoutedEventArgs e)
        {
            // The dropdown is closed before the window is disabled, so it does not stay open over
            // a disabled window.
            button_PasswordSetting.IsDropDownOpen = false;
            this.IsEnabled = false;

            // 対象MACアドレスの取得
            var TargetMacAddressList = GetSelectedMacAddress();
            // With no target selected, the handler shows an error and re-enables the window
            // itself, because no worker will run to do so.
            if (TargetMacAddressList.Count == 0)
            {
                System.Windows.MessageBox.Show("端末を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }

            // A new worker is created for every click and replaces the reference in mBgwCommand.
            // Continuous refresh stays blocked while this field is non-null.
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_PasswordSetting_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_PasswordSet_RunWorkerCompleted);
            // The MAC list reaches BgwCommand_PasswordSetting_DoWork as the DoWork argument.
            mBgwCommand.RunWorkerAsync(TargetMacAddressList);
        }

        /// <summary>
        /// パスワードリセットボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_PasswordSetting_Delete_Click(object sender, RoutedEventArgs e)
        {
            button_PasswordSetting.IsDropDownOpen = false;
            this.IsEnabled = false;

            // 対象MACアドレスの取得
            var TargetMacAddressList = GetSelectedMacAddress();
            if (TargetMacAddressList.Count == 0)
            {
                System.Windows.MessageBox.Show("端末を選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }

            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            // Setting and resetting the password share this DoWork handler. Only the completion
            // handler differs.
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_PasswordSetting_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_PasswordDelete_RunWorkerCompleted);
            mBgwCommand.RunWorkerAsync(TargetMacAddressList);
        }

        /// <summary>
        /// パラメータ設定ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_SetParam_Click(object sender, RoutedEventArgs e)
        {
            // Owned and modal, so its results are read only after the dialog closes.
            var window = new setParam() { Owner = this };
            window.ShowDialog();
            // SuccessParam clears FailedParam. FailedParam is added only if absent, and any other
            // result is ignored. MACs not present in ErrorInfo are skipped.
            foreach (KeyValuePair<string, Define.ErrorClass> ParamError in window.ErrorInfo)
            {
                if (mDataIns.ErrorInfo.ContainsKey(ParamError.Key))
                {
                    var ErrorClassList = mDataIns.ErrorInfo[ParamError.Key];
                    if (ParamError.Value == Define.ErrorClass.SuccessParam)
                        mDataIns.ErrorInfo[ParamError.Key].Remove(Define.ErrorClass.FailedParam);
                    else if ((ParamError.Value == Define.ErrorClass.FailedParam) && (!mDataIns.ErrorInfo[ParamError.Key].Contains(Define.ErrorClass.FailedParam)))
                    {
                        mDataIns.ErrorInfo[ParamError.Key].Add(Define.ErrorClass.FailedParam);
                    }
                }
            }

            // メインウィンドウ更新
            ReloadDataSection();
        }

        /// <summary>
        /// 再起動ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Reset_Click(object sender, RoutedEventArgs e)
        {
            string master = "";
            string netID = "";
            bool isCheck = true;

            List<string> selectedMacs = new List<string>();
            // The window is disabled at once, so each early return below must enable it again
            // before leaving.
            this.IsEnabled = false;
            // Reset works only from the list view, because the selection is read from the grid's
            // checked rows.
            if(dataGrid_NodeList.Visibility != Visibility.Visible)
            {
                this.IsEnabled = true;
                return;
            }
            // メッセージボックスを表示する
            if (MessageBoxResult.No == System.Windows.MessageBox.Show("再起動を実施しますか？", "再起動実施", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                this.IsEnabled = true;
                return;
            }

            // 再起動対象端末の取得
            foreach (RouteInfo routeInfo in mNodeList)
            {
                // The first checked row fixes netID. A row from another network sets isCheck to
                // false and stops the loop, leaving selectedMacs with the rows seen up to that
                // point.
                if (routeInfo.isChecked)
                {
                    if (string.IsNullOrEmpty(netID))
                    {
                        netID = routeInfo.netID;
                    }
                    else if (!string.IsNullOrEmpty(netID) && (netID != routeInfo.netID))
                    {
                        isCheck = false;
                        break;
                    }

                    // 選択された端末を追加
                    selectedMacs.Add(routeInfo.MacAddr);
                }
            }

            // An empty selection is reported before a mixed-network one. When isCheck is false, at
            // least one row has already been added.
            if (selectedMacs.Count == 0)
            {
                System.Windows.MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }
            else if (!isCheck)
            {
                System.Windows.MessageBox.Show("異なるネットワークに属する端末が選択されています。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                this.IsEnabled = true;
                return;
            }

            // 親器のMACアドレスを取得
            foreach (NetIdInfo info in mDataIns.NetIDList)
            {
                // In the network whose MasterMAC equals the chosen netID, the master is any
                // EtherList MAC that also appears in that network's route list. The last match
                // wins, and master stays "" when there is none.
                if (netID == info.MasterMAC)
                {
                    foreach (string mac in mDataIns.EtherList)
                    {
                        foreach (RouteInfo routeInfo in info.RouteInfoList)
                        {
                            if (mac == routeInfo.MacAddr)
                            {
                                master = mac;
                            }
                        }
                    }
                }
            }

            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(MBgwCommand_Reset_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(MBgwCommand_Reset_RunWorkerCompleted);
            // DoWork receives the three values as an object array in this order: selected MACs,
            // netID, master.
            mBgwCommand.RunWorkerAsync(new Object[] { selectedMacs, netID, master } );
        }

        /// <summary>
        /// 初期化ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_Initialize_Click(object sender, RoutedEventArgs e)
        {
            string master = "";
            string netID = "";

            List<string> selectedMacs = new List<string>();
            // The window stays enabled through these checks, so the early returns need no
            // re-enable.
            if(dataGrid_NodeList.Visibility != Visibility.Visible)
            {
                return;
            }
            // Both the emptiness check and the loop work on ToList snapshots filtered to checked
            // rows.
            if(mNodeList.ToList().FindAll(x => x.isChecked == true).Count == 0)
            {
                System.Windows.MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // 初期化対象端末の取得
            foreach (RouteInfo routeInfo in mNodeList.ToList().FindAll(x => x.isChecked == true))
            {
                // The first checked row fixes netID, and any row from another network aborts with
                // an error before the confirmation is shown.
                if (string.IsNullOrEmpty(netID))
                {
                    netID = routeInfo.netID;
                }
                else if (!string.IsNullOrEmpty(netID) && (netID != routeInfo.netID))
                {
                    System.Windows.MessageBox.Show("異なるネットワークに属する端末が選択されています。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 選択された端末を追加
                selectedMacs.Add(routeInfo.MacAddr);
                // Unlike reset, the master here is taken only from the selected rows that are in
                // EtherList. The last such row wins, and master stays "" if no master was checked.
                if (mDataIns.EtherList.Contains(routeInfo.MacAddr))
                {
                    master = routeInfo.MacAddr;
                }
            }

            // メッセージボックスを表示する
            if (MessageBoxResult.No == System.Windows.MessageBox.Show("初期化を実施しますか？", "初期化実施", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            // The window is disabled only once the user has confirmed and the worker is about to
            // start.
            this.IsEnabled = false;
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_Init_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_Init_RunWorkerCompleted);
            // Uses the same argument layout as reset, so both DoWork handlers unpack selected
            // MACs, netID and master in that order.
            mBgwCommand.RunWorkerAsync(new Object[] { selectedMacs, netID, master });
        }

        /// <summary>
        /// 無線速度テスト
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_SpeedTest_Click(object sender, RoutedEventArgs e)
        {
            // Modeless and without an owner. Each click creates a new window and overwrites this
            // field, while earlier windows stay open.
            SpeedTestWindow = new SpeedTest();
            SpeedTestWindow.Show();
        }
        /// <summary>
        /// ノイズスペクトラム
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_NoiseSpectrum_Click(object sender, RoutedEventArgs e)
        {
            // Receives the singleton's route list rather than the grid's collection, and is shown
            // modally without an owner.
            var window = new NoiseMonitoring(mDataIns.RouteInfoList) { };

            window.ShowDialog();
        }

        /// <summary>
        /// CINRモニタ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_CinrMonitor_Click(object sender, RoutedEventArgs e)
        {
            // 選択された1台とその親器を計測対象にする
            List<RouteInfo> checkTerms = mNodeList.Where(node => node.isChecked).ToList();
            // CINR needs exactly one checked row. None and several are rejected with separate
            // messages.
            if (checkTerms.Count == 0)
            {
                MessageBox.Show(Define.ERROR_LISTSELECT_NONE, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (checkTerms.Count > 1)
            {
                MessageBox.Show(Define.ERROR_LISTSELECT_MULTIPLE, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A node replayed from a log, or one whose network a running refresh has not read again
            // yet, has no network entry and no master to measure against.
            NetIdInfo netInfo = mDataIns.NetIDList.Find(info => info.RouteInfoList.Exists(node => node.MacAddr == checkTerms[0].MacAddr));
            // Found by searching every network's route list for the selected MAC. A node that is
            // in no network stops here.
            if (netInfo == null)
            {
                MessageBox.Show("選択された端末のネットワーク情報がありません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            var window = new CinrMonitor() { Owner = this };
            // Both addresses are set after construction but before ShowDialog, so the window has
            // them when it opens.
            window.mBaseMacAddress = checkTerms[0].MacAddr;
            window.mMasterMacAddress = netInfo.MasterMAC;
            window.ShowDialog();
        }

        /// <summary>
        /// FWアップデーター起動ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_FWUpdate_Click(object sender, RoutedEventArgs e)
        {
            // Shares ExtraCommandClick with the command tool button. Only the loader and the flag
            // differ.
            ExtraCommandClick(mFwUpDLL, true);
        }

        /// <summary>
        /// コマンド送信ツール起動ボタン押下
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Button_SysCmd_Click(object sender, RoutedEventArgs e)
        {
            // Passes false where the firmware updater passes true.
            ExtraCommandClick(mSysCmdDLL, false);
        }

        /// <summary>
        /// 連続更新ボタン状態変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void button_Route_ContUpdate_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so comparing with true also treats an unset state as
            // off. A refresh starts only when no command or timer worker exists, and unchecking
            // starts nothing here.
            if ((button_Route_ContUpdate.IsChecked == true) && (null == mBgwCommand) && (null == mBgwTimer))
            {
                mIsMultiContUpdate = false;
                // Unlike the manual refresh buttons, this path does not disable the window before
                // calling Update.
                Update(false, true);
            }
        }
    }
}
