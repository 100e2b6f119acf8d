/*
 * After background network work finishes, these handlers rebuild the window from the shared
 * mDataIns state. A completed route refresh repopulates the MAC filter combo, the topology tabs
 * and canvas, and the node grid, then either starts a countdown worker for the next automatic
 * refresh or leaves continuous-update mode. For password set and delete, a worker probe tries to
 * unlock each generation-4-or-later device, and the completion handler opens PasswordWindow in a
 * matching mode and merges its per-MAC results into mDataIns.ErrorInfo. Helpers build and sort
 * route lists from GetRouteInfo replies, retry PHY rate reads, and collect Ethernet-linked
 * devices. Each completion handler disposes and nulls the worker it belongs to (mBgwCommand or
 * mBgwTimer).
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

using RenroNor.common;
using RenroNor.command;
using RenroNor.Control;

namespace RenroNor
{
    public partial class MainWindow : Fluent.RibbonWindow
    {
        #region バックグラウンド処理終了時

        /// <summary>
        /// 最新取得（ネットワーク更新）終了
        /// </summary>
        private void BgwCommand_Update_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // IsAll starts true and stays true on cancellation. It is passed on to ContUpdateEnd
            // or the timer worker, and ends up in ControlEnable.
            bool IsAll = true;
            mLogFlg = false;

            if ((!e.Cancelled))
            {
                // The result must be a string or null. A null or empty result gives IsAll true;
                // any non-empty text gives false.
                IsAll = string.IsNullOrEmpty(((string)e.Result));
                // 再取得前のMACを保持しておく
                string SelectedMacAddr = comboBox_Filtering_Macaddress.Text;
                // The items are replaced with a snapshot array of mMasterMacList. The text shown
                // before the refresh is put back only if that MAC is still in the new list.
                comboBox_Filtering_Macaddress.ItemsSource = null;
                comboBox_Filtering_Macaddress.ItemsSource = mMasterMacList.ToArray();
                if (0 <= mMasterMacList.FindIndex(addr => addr == SelectedMacAddr))
                {
                    comboBox_Filtering_Macaddress.Text = SelectedMacAddr;
                }
                // ContUpdateEnd sets mMainWindowState to 1, so state 0 is the continuous-update
                // path handled at the end of this method. In that state these buttons are left
                // unchanged.
                if (0 != mMainWindowState)
                {
                    this.button_SetParam.IsEnabled = true;
                    this.button_SpeedTest.IsEnabled = true;
                }
            }
            else
            {
                // On cancellation only the white-list selection is refreshed. The combo and the
                // buttons keep their previous state.
                SetWhiteListSelect();
            }

            // ここまでで情報が取得できているので画面反映
            Canvas_topology.DstMAC = mDataIns.DstMAC;
            Canvas_topology.IsTwoway = IsTwoWay;
            // One tab per network ID is rebuilt on every refresh.
            TabPanel_Topology.Items.Clear();
            if (0 < mDataIns.NetIDList.Count)
            {
                // Sorting by master MAC fixes the tab order. Tab index must equal the NetIDList
                // index, because the Show call below and TopologyTabPage_Click both index
                // NetIDList with SelectedIndex.
                mDataIns.NetIDList.Sort(((a, b) => a.MasterMAC.CompareTo(b.MasterMAC)));
                int Index = 0;

                // Selection starts at tab 0, and the loop moves it to the last network whose
                // routes contain DstMAC. For example, with networks [A, B] and DstMAC only in B,
                // index 1 is selected.
                TabPanel_Topology.SelectedIndex = Index;

                foreach (NetIdInfo netIdInfo in mDataIns.NetIDList)
                {
                    // タブにmasterのMACアドレスを表示 
                    TabItem tabItem = new TabItem();
                    tabItem.Header = netIdInfo.MasterMAC;
                    // Every tab shares the single ScrollViewer_Topology as its content. Switching
                    // tabs therefore redraws one canvas rather than showing separate per-tab
                    // content.
                    tabItem.Content = ScrollViewer_Topology;
                    TabPanel_Topology.Items.Add(tabItem);

                    foreach (RouteInfo RouteInfodata in netIdInfo.RouteInfoList)
                    {
                        if (Canvas_topology.DstMAC == RouteInfodata.MacAddr)
                        {
                            TabPanel_Topology.SelectedIndex = Index;
                        }
                    }

                    Index++;
                }
                Canvas_topology.Clear();

                Canvas_topology.Show(mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList);

                // Removing the handler before adding it keeps exactly one subscription, although
                // this method runs on every refresh.
                Canvas_topology.BtnClickEvent -= CallBackEventBtnClick;
                Canvas_topology.BtnClickEvent += CallBackEventBtnClick;

            }

            // The grid gets one flat list built from the routes of all networks.
            List<RouteInfo> SortRouteInfoList = new List<RouteInfo>();
            foreach (var netIdInfo in mDataIns.NetIDList)
            {
                foreach (var RouteInfodata in netIdInfo.RouteInfoList)
                {
                    // SetRouteInfo gives the queried device's own entry a routeCost of 0. That
                    // entry is left out of the grid when it is not a master and its network lists
                    // other nodes; as the only entry of its network it is still shown.
                    if ((RouteInfodata.routeCost == 0) &&
                         (RouteInfodata.nodeType != RouteInfo.NodeType.Master) &&
                         (1 != netIdInfo.RouteInfoList.Count))
                        continue;
                    // The displayed rate is the smaller of the two directions, cast to short. For
                    // example, Tx 120 and Rx 90 give 90.
                    RouteInfodata.Phyrate = (short)((RouteInfodata.TxPhyrate > RouteInfodata.RxPhyrate) ? RouteInfodata.RxPhyrate : RouteInfodata.TxPhyrate);
                    // Error classes for this MAC become messages joined with "/". Classes not
                    // listed here, such as SuccessPassword, add nothing, and an all-unlisted set
                    // yields "". Rows without an ErrorInfo key keep whatever ErrorMessage they
                    // already had.
                    if (mDataIns.ErrorInfo.ContainsKey(RouteInfodata.MacAddr))
                    {
                        List<string> ErrMessage = new List<string>();
                        foreach (Define.ErrorClass dat in mDataIns.ErrorInfo[RouteInfodata.MacAddr])
                        {
                            if (dat == Define.ErrorClass.FailedWhiteList)
                            {
                                ErrMessage.Add("ホワイトリスト設定の変更に失敗しました。");
                            }
                            else if (dat == Define.ErrorClass.FailedReboot)
                            {
                                ErrMessage.Add("再起動に失敗しました。");
                            }
                            else if (dat == Define.ErrorClass.FailedPassword)
                            {
                                ErrMessage.Add("パスワード設定の変更に失敗しました。");
                            }
                            else if (dat == Define.ErrorClass.FailedParam)
                            {
                                ErrMessage.Add("パラメータ設定の変更に失敗しました。");
                            }
                            else if (dat == Define.ErrorClass.FailedInitialization)
                            {
                                ErrMessage.Add("初期化に失敗しました。");
                            }
                        }
                        RouteInfodata.ErrorMessage = string.Join("/", ErrMessage);
                    }
                    SortRouteInfoList.Add(RouteInfodata);
                }
            }
            // A fresh collection is bound on every refresh, so the select-all header checkbox of
            // column 0 is reset to match the new rows.
            mNodeList = new ObservableCollection<RouteInfo>(SortRouteInfoList);
            dataGrid_NodeList.ItemsSource = mNodeList;
            ((CheckBox)dataGrid_NodeList.Columns[0].Header).IsChecked = false;

            //詳細情報の表示・非表示チェックボックスのチェックによる表示切替
            DispColumnSwitch();

            //現在の状態にあわせて、リボンメニュー、ボタンの表示切替
            if (0 != mMainWindowState)
            {
                // Outside continuous mode the window is re-enabled and the ribbon is set up for
                // the current view.
                this.IsEnabled = true;
                ControlEnableViewStyle();
            }
            else
            {
                // While the continuous-update toggle is on, a countdown worker is started. IsAll
                // goes in as its argument, and its completion handler starts the next Update,
                // forming the refresh loop.
                if (true == this.button_Route_ContUpdate.IsChecked)
                {
                    mBgwTimer = new BackgroundWorker();
                    mBgwTimer.DoWork += BgwCommand_WatchTimer_DoWork;
                    mBgwTimer.RunWorkerCompleted += BgwCommand_WatchTimer_RunWorkerCompleted;
                    mBgwTimer.RunWorkerAsync(IsAll);
                }
                else
                {
                    // The toggle is off, so continuous mode ends here without another countdown.
                    ContUpdateEnd(IsAll);
                }
            }

            ShowTerminalCount();
            // The command worker is released and nulled once all screen updates are done.
            mBgwCommand.Dispose();
            mBgwCommand = null;
            return;
        }



        /// <summary>
        /// パスワード設定確認
        /// </summary>
        private void BgwCommand_PasswordSetting_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on the worker thread, so status UI is shown through Dispatcher.Invoke. The
            // argument must be a List<string> of MACs.
            List<string> MacAddrList = (List<string>)e.Argument;
            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "パスワード確認中", "パスワードの設定情報を確認しています...", false);
            // The 0/1/2 status becomes e.Result, and the PasswordSet and PasswordDelete completion
            // handlers read it as an int.
            int flag = GetPasswordSettingStatus(MacAddrList);
            e.Result = flag;
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
        }

        /// <summary>
        /// パスワード設定有無の確認（第4世代以降の端末へアンロックを試す）
        /// </summary>
        /// <returns>0：パスワード未設定　1：パスワード設定あり　2：中止</returns>
        private int GetPasswordSettingStatus(List<string> MacAddrList)
        {
            // The list is kept in mMacAddressList so the completion handlers can pass the same
            // devices to PasswordWindow.
            mMacAddressList = MacAddrList;

            foreach (string MacAddr in MacAddrList)
            {
                // Devices below generation 4 are not probed. If every device is below 4, the
                // method returns 0.
                if (Check.Generation(MacAddr) < 4)
                {
                    continue;
                }

                // The ARP step for this MAC runs before each unlock command. The command itself is
                // addressed with mDataIns.DstIP and the ports.
                Arp.PlcArpSetting(MacAddr);
                UnlockMhpConappCmd cmd = new UnlockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // The unlock is tried with two empty strings. If the command itself fails, the
                // status message is closed, the error is shown, and the whole scan stops with 2.
                if (!cmd.Execute("", ""))
                {
                    this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                    MessageBox.Show(cmd.GetErrorMessage(MacAddr), "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return 2;
                }
                // The scan stops at the first device reporting Result 1. For example, MACs of
                // generation 3, generation 4 with Result 0, and generation 5 with Result 1 return
                // 1.
                if (cmd.Response.Result == 1)
                {
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// パスワード設定
        /// </summary>
        private void BgwCommand_PasswordSet_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result 0 (no password yet) opens PasswordWindow in mode 0, and 1 (password present)
            // opens mode 1. Result 2 (aborted) only re-enables the window below.
            if (0 == ((int)e.Result))
            {
                PasswordWindow PasswordSetWindow = new PasswordWindow();
                PasswordSetWindow.mProcClass = 0;
                PasswordSetWindow.mMacAddressList = mMacAddressList;
                PasswordSetWindow.Owner = this;
                PasswordSetWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                PasswordSetWindow.ShowDialog();
                // SuccessPassword removes FailedPassword from that MAC's error set. FailedPassword
                // is added only if it is absent, so it never appears twice. MACs with no key in
                // mDataIns.ErrorInfo are ignored.
                foreach (KeyValuePair<string, Define.ErrorClass> dat in PasswordSetWindow.ErrorInfo)
                {
                    if (mDataIns.ErrorInfo.ContainsKey(dat.Key))
                    {
                        if (dat.Value == Define.ErrorClass.SuccessPassword)
                        {
                            mDataIns.ErrorInfo[dat.Key].Remove(Define.ErrorClass.FailedPassword);
                        }
                        else if (dat.Value == Define.ErrorClass.FailedPassword)
                        {
                            if (!mDataIns.ErrorInfo[dat.Key].Contains(Define.ErrorClass.FailedPassword))
                            {
                                mDataIns.ErrorInfo[dat.Key].Add(Define.ErrorClass.FailedPassword);
                            }
                        }
                    }
                }
                // The reload shows the updated error state.
                ReloadDataSection();
            }
            else if (1 == ((int)e.Result))
            {
                PasswordWindow PasswordSetWindow = new PasswordWindow();
                // Mode 1 is used when a password is already set. The merge that follows is the
                // same as for mode 0.
                PasswordSetWindow.mProcClass = 1;
                PasswordSetWindow.mMacAddressList = mMacAddressList;
                PasswordSetWindow.Owner = this;
                PasswordSetWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                PasswordSetWindow.ShowDialog();
                foreach (KeyValuePair<string, Define.ErrorClass> dat in PasswordSetWindow.ErrorInfo)
                {
                    if (mDataIns.ErrorInfo.ContainsKey(dat.Key))
                    {
                        if (dat.Value == Define.ErrorClass.SuccessPassword)
                        {
                            mDataIns.ErrorInfo[dat.Key].Remove(Define.ErrorClass.FailedPassword);
                        }
                        else if (dat.Value == Define.ErrorClass.FailedPassword)
                        {
                            if (!mDataIns.ErrorInfo[dat.Key].Contains(Define.ErrorClass.FailedPassword))
                            {
                                mDataIns.ErrorInfo[dat.Key].Add(Define.ErrorClass.FailedPassword);
                            }
                        }
                    }
                }
                ReloadDataSection();
            }
            // This runs for every result, including 2 (aborted).
            this.IsEnabled = true;
            mBgwCommand.Dispose();
            mBgwCommand = null;
        }

        /// <summary>
        /// パスワード解除
        /// </summary>
        private void BgwCommand_PasswordDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // With no password on any probed device there is nothing to remove, so only an
            // information box is shown.
            if (0 == ((int)e.Result))
            {
                MessageBox.Show("パスワードが設定されていません。", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (1 == ((int)e.Result))
            {
                PasswordWindow PasswordSetWindow = new PasswordWindow();
                // Mode 2 opens the window for removing the password. Its results merge into
                // ErrorInfo the same way as in the set handler.
                PasswordSetWindow.mProcClass = 2;
                PasswordSetWindow.mMacAddressList = mMacAddressList;
                PasswordSetWindow.Owner = this;
                PasswordSetWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                PasswordSetWindow.ShowDialog();
                foreach (KeyValuePair<string, Define.ErrorClass> dat in PasswordSetWindow.ErrorInfo)
                {
                    if (mDataIns.ErrorInfo.ContainsKey(dat.Key))
                    {
                        if (dat.Value == Define.ErrorClass.SuccessPassword)
                        {
                            mDataIns.ErrorInfo[dat.Key].Remove(Define.ErrorClass.FailedPassword);
                        }
                        else if (dat.Value == Define.ErrorClass.FailedPassword)
                        {
                            if (!mDataIns.ErrorInfo[dat.Key].Contains(Define.ErrorClass.FailedPassword))
                            {
                                mDataIns.ErrorInfo[dat.Key].Add(Define.ErrorClass.FailedPassword);
                            }
                        }
                    }
                }
                ReloadDataSection();
            }
            // The window is re-enabled and the worker released whatever the result was.
            this.IsEnabled = true;
            mBgwCommand.Dispose();
            mBgwCommand = null;
        }

        #endregion

        #region 経路更新（自動）
        /// <summary>
        /// The countdown runs on the timer worker. It passes IsAll straight through as its result
        /// and counts down mDataIns.UpdateInterval seconds.
        /// </summary>
        private void BgwCommand_WatchTimer_DoWork(object sender, DoWorkEventArgs e)
        {
            e.Result = ((bool)e.Argument);
            int UpdateTime = mDataIns.UpdateInterval;

            // タイマ処理開始時刻
            DateTime StartedAt = DateTime.Now;

            do
            {
                // タイマ処理経過時刻を求めておく
                TimeSpan ts = DateTime.Now - StartedAt;
                // Remaining time is the interval minus the elapsed time. For example, an interval
                // of 600 and 123.4 s elapsed leave 476.6 s.
                TimeSpan LeftTime = TimeSpan.FromSeconds(UpdateTime - ts.TotalSeconds);
                // The loop ends when time runs out, or as soon as the toggle is found unchecked.
                // The toggle is read on the UI thread after each 300 ms pause.
                if (LeftTime.TotalSeconds <= 0)
                {
                    break;
                }
                // DisplayTimer is called from the worker thread and marshals each status-bar
                // update itself.
                DisplayTimer(LeftTime);
                System.Threading.Thread.Sleep(300);
            }
            while ((bool)this.Dispatcher.Invoke(new DelegateCheckContUpdateFlg(CheckContUpdateFlg)));
        }

        /// <summary>
        /// タイマーを表示する
        /// </summary>
        private void DisplayTimer(TimeSpan LeftTime)
        {

            // Minutes are rounded up whenever whole seconds remain. For example, 4m10s gives 5.
            // Fractions are ignored, so 4m0.5s has Seconds 0 and gives 4.
            int RoundedMinutes = 0;
            if (LeftTime.Seconds == 0)
                RoundedMinutes = LeftTime.Minutes;
            else
                RoundedMinutes = LeftTime.Minutes + 1;

            // From one hour up, a rounded value of 60 rolls into the next hour, e.g. 1h59m30s shows
            // "2時間". A value of 0 means a whole number of hours, e.g. exactly 3600 s shows "1時間".
            if (3600 <= LeftTime.TotalSeconds)
            {
                // Comparing the string with "0" is the same as testing RoundedMinutes == 0.
                if ("0" == RoundedMinutes.ToString())
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：" + LeftTime.Hours.ToString() + "時間");
                }
                else if ("60" == RoundedMinutes.ToString())
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：" + (LeftTime.Hours + 1) + "時間");
                }
                else
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：" + LeftTime.Hours.ToString() + "時間" + RoundedMinutes.ToString() + "分");
                }
            }
            else if (60 < LeftTime.TotalSeconds)
            {
                // Between one minute and one hour, e.g. 90 s gives Minutes 1 and Seconds 30, so
                // RoundedMinutes is 2 and "2分" is shown. Above 59 min, e.g. 59m30s, RoundedMinutes
                // is 60 and "1時間" is shown.
                if ("60" == RoundedMinutes.ToString())
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：1時間");
                }
                else
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：" + RoundedMinutes.ToString() + "分");
                }
            }
            else
            {
                // This branch covers 60 s and below. Minutes is 1 only at exactly 60 s, which
                // shows "1分". Otherwise whole seconds are shown, for example 45.7 s shows "45秒".
                if ("1" == LeftTime.Minutes.ToString())
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：1分");

                }
                else
                {
                    this.Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "残り時間：" + LeftTime.Seconds.ToString() + "秒");
                }
            }
            return;
        }



        /// <summary>
        /// 自動更新処理が完了
        /// </summary>
        private void BgwCommand_WatchTimer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // IsAll comes back from DoWork, which copied its argument to the result.
            bool IsAll = (bool)e.Result;
            // The toggle is checked again after the countdown. If it is still on, Update(false,
            // true) starts the next refresh, whose completion starts another countdown.
            if (true == this.button_Route_ContUpdate.IsChecked)
            {
                // 自動更新中
                Update(false, true);
            }
            else
            {
                // 自動更新停止
                ContUpdateEnd(IsAll);
            }
            // The timer worker is released and nulled after the next step has been chosen.
            mBgwTimer.Dispose();
            mBgwTimer = null;
        }

        /// <summary>
        /// 自動更新が完了したときの実行するメソッドです
        /// </summary>
        private void ContUpdateEnd(bool IsAll)
        {
            // The run button icon is reset, the status bars are cleared, and controls are enabled
            // according to IsAll.
            button_Run_Pause.Icon = "./icons/Run.png";
            // State 1 makes the refresh-completion handler re-enable the window instead of
            // starting a countdown.
            mMainWindowState = 1;
            StatusBarShow("");
            StatusBarSubShow("");
            ControlEnable(true, IsAll);
            // The toggle ends up unchecked whatever its state on entry.
            if (true == this.button_Route_ContUpdate.IsChecked)
            {
                this.button_Route_ContUpdate.IsChecked = false;
            }
        }


        /// <summary>
        /// 経路情報更新フラグのチェック
        /// </summary>
        private bool CheckContUpdateFlg()
        {
            // This is called through Dispatcher.Invoke from the timer worker. IsChecked is a
            // nullable bool, so null counts as false.
            if (true == this.button_Route_ContUpdate.IsChecked)
            {
                return true;
            }
            return false;
        }

        #endregion

        #region トポロジ情報
        /// <summary>
        /// 経路情報設定
        /// </summary>
        private List<RouteInfo> SetRouteInfo(string MacAddr, GetRouteInfo getRouteInfo)
        {
            // The list holds one entry for the queried device itself, then one entry per route
            // entry across all responses, and is sorted with Comparelist. ResponseList must not be
            // empty, since element 0 is read.
            List<RouteInfo> routeInfoList = new List<RouteInfo>();

            RouteInfo selfRoute = new RouteInfo();
            selfRoute.isChecked = false;

            // 自身がマスタだった場合はNetIDがないので先頭にマスタのMACアドレスをセット
            if (1 == getRouteInfo.ResponseList[0].NodeType)
            {
                // With NodeType 1 in the first response, the self entry uses the master MAC as
                // both MAC and netID with a blank hop. Otherwise it uses the queried MAC, an empty
                // netID and hop "0". A blank hop parses as 0 in Comparelist.
                selfRoute.MacAddr = mDataIns.MasterMAC;
                selfRoute.netID = mDataIns.MasterMAC;
                selfRoute.hop = "";
            }
            else
            {
                selfRoute.MacAddr = MacAddr;
                selfRoute.netID = "";
                selfRoute.hop = "0";
            }
            selfRoute.nodeType = common.Convert.NodeType(getRouteInfo.ResponseList[0].NodeType);
            selfRoute.SWver = "";
            selfRoute.nodeName = "";
            // A routeCost of 0 is what the grid filter in the refresh-completion handler tests to
            // recognise this self entry.
            selfRoute.routeCost = 0;
            routeInfoList.Add(selfRoute);

            foreach (var response in getRouteInfo.ResponseList)
            {
                foreach (var entry in response.Entry)
                {
                    RouteInfo route = new RouteInfo();
                    route.isChecked = false;
                    // Node MACs and hop node IDs are stored upper-cased.
                    route.MacAddr = entry.NodeID.ToUpper();
                    route.nodeType = RouteInfo.NodeType.Terminal;
                    route.SWver = "";
                    route.nodeName = "";
                    route.hop = entry.hop.ToString();
                    route.routeCost = entry.RouteCost;
                    // Every entry gets the master MAC as its netID. A non-master self entry with
                    // an empty netID therefore sorts ahead of them.
                    route.netID = mDataIns.MasterMAC;
                    // Up to nine hop nodes are copied into route1 to route9 in order; any beyond
                    // the ninth are dropped.
                    for (int i = 0; i < entry.hopNode.Count(); i++)
                    {
                        if (0 == i)
                        {
                            route.route1 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (1 == i)
                        {
                            route.route2 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (2 == i)
                        {
                            route.route3 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (3 == i)
                        {
                            route.route4 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (4 == i)
                        {
                            route.route5 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (5 == i)
                        {
                            route.route6 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (6 == i)
                        {
                            route.route7 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (7 == i)
                        {
                            route.route8 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                        if (8 == i)
                        {
                            route.route9 = entry.hopNode[i].hopNodeID.ToUpper();
                        }
                    }
                    routeInfoList.Add(route);
                }
            }
            routeInfoList.Sort(Comparelist);

            return routeInfoList;
        }

        /// <summary>
        /// Routes with both rates at 0 are retried after one Yes/No prompt, and rates that are read
        /// are written into the same RouteInfo objects. It must run on the command worker thread,
        /// because it reads mBgwCommand.CancellationPending and uses Dispatcher.Invoke.
        /// </summary>
        public void RetryGetPhyrate(List<RouteInfo> RouteInfoList)
        {
            List<RouteInfo> ErrRouteInfoList = RouteInfoList.FindAll(x => ((0 == x.TxPhyrate) && (0 == x.RxPhyrate)));
            if (0 < ErrRouteInfoList.Count)
            {
                if (MessageBoxResult.No == MessageBox.Show(String.Format("{0}台の端末のPHY速度が取得できませんでした。\n再取得しますか？", ErrRouteInfoList.Count.ToString()), "リトライ", MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    return;
                }
            }

            // This point is reached after Yes, or with an empty list, in which case the loop does
            // nothing.
            for (int i = 0; i < ErrRouteInfoList.Count; i++)
            {
                bool quit = false;
                GetRouteInfo cmd;
                int nRetryCount = 0;
                bool IsRateRead = false;
                var ErrRouteInfo = ErrRouteInfoList[i];
                // The ARP step is done once per device, before its retries.
                Arp.PlcArpSetting(ErrRouteInfo.MacAddr);
                do
                {
                    // The count resets to 0 after each prompt. The first prompt comes after one
                    // failed attempt, and later prompts come after every two.
                    nRetryCount++;
                    // Cancellation ends this device's retries. Every later device then also stops
                    // on its first pass.
                    if (mBgwCommand.CancellationPending)
                    {
                        break;
                    }
                    if (2 <= nRetryCount)
                    {
                        nRetryCount = 0;
                        MessageError.Result result = (MessageError.Result)this.Dispatcher.Invoke(new DelegateMessageErrorShowCustomButton(MessageErrorShow_CustomButton), "エラー", String.Format("リンクコストを取得できませんでした。{0}リトライしますか？ {1}/{2} 台目", ErrRouteInfo.MacAddr, (i + 1).ToString(), ErrRouteInfoList.Count.ToString()), "リトライ", "スキップ", "すべてスキップ");
                        // AllContinue ends retries for this device and moves on to the next. Abort
                        // stops the whole loop. Any other answer tries again.
                        if (MessageError.Result.AllContinue == result)
                        {
                            break;
                        }
                        else if (MessageError.Result.Abort == result)
                        {
                            quit = true;
                            break;
                        }
                    }
                    cmd = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    cmd.Execute("");
                    // The command is polled every 50 ms. After a cancel request, Cancel is called
                    // and polling continues until the command is no longer busy.
                    while (cmd.IsBusy())
                    {
                        if (mBgwCommand.CancellationPending)
                        {
                            cmd.Cancel();
                        }
                        Thread.Sleep(50);
                    }
                    // Only a reply with a non-zero rate counts as read; its rates are applied to
                    // the node and end the retries for it.
                    if ((Command.CommandError.Success == cmd.CommandErrorCode) && (0 < cmd.ResponseList.Count) && (0 < cmd.ResponseList[0].Entry.Count)
                        && ((0 < cmd.ResponseList[0].Entry[0].LinkCostSend) || (0 < cmd.ResponseList[0].Entry[0].LinkCostReceive)))
                    {
                        ErrRouteInfo.TxPhyrate = cmd.ResponseList[0].Entry[0].LinkCostSend;
                        ErrRouteInfo.RxPhyrate = cmd.ResponseList[0].Entry[0].LinkCostReceive;
                        IsRateRead = true;
                    }
                }
                while ((Command.CommandError.Success != cmd.CommandErrorCode) || (0 == cmd.ResponseList.Count) || (0 == cmd.ResponseList[0].Entry.Count) || (false == IsRateRead));
                if (quit)
                {
                    break;
                }
            }
            return;
        }

        /// <summary>
        /// 接続機器リストを作成する
        /// </summary>
        private string GetEthlinkedPlcRes(GetEthlinkedPlc getEthlinkedPlc)
        {
            // The result is a comma-joined list of the Ethernet-linked MACs. The response list is
            // sorted in place before reading, and reading stops at the first entry equal to the
            // zero string checked below.
            string MacAddrList = "";
            getEthlinkedPlc.Response.MacAddr.Sort((a, b) => a.CompareTo(b));
            foreach (var plcmacaddr in getEthlinkedPlc.Response.MacAddr)
            {
                if (plcmacaddr.Equals("000000000000"))
                {
                    break;
                }

                // The first MAC is added without a comma, so ["A", "B"] becomes "A,B".
                if ("" == MacAddrList)
                {
                    MacAddrList = plcmacaddr;
                }
                else
                {
                    MacAddrList = MacAddrList + "," + plcmacaddr;
                }
                // A MAC is added to EtherList only if it is not already there and appears in no
                // network's route list. EtherList thus holds devices seen only through this reply.
                if (!mDataIns.EtherList.Contains(plcmacaddr))
                {
                    bool existNode = false;
                    foreach (NetIdInfo ndata in mDataIns.NetIDList)
                    {
                        foreach (RouteInfo rdata in ndata.RouteInfoList)
                        {
                            if (plcmacaddr == rdata.MacAddr)
                            {
                                existNode = true;
                                break;
                            }
                        }
                        if (existNode)
                        {
                            break;
                        }
                    }
                    if (!existNode)
                    {
                        mDataIns.EtherList.Add(plcmacaddr);
                    }
                }
            }
            return MacAddrList;
        }

        /// <summary>
        /// ソート
        /// </summary>
        private static int Comparelist(RouteInfo x, RouteInfo y)
        {

            // Entries are ordered by netID, then hop as a number, then MAC. A blank or non-numeric
            // hop parses as 0. Same-netID hops "2" and "10" sort 2 first, where a string compare
            // would put "10" first.
            int ret = string.Compare(x.netID, y.netID);
            int xhop = 0;
            int yhop = 0;

            int ret2 = string.Compare(x.MacAddr, y.MacAddr);

            if (ret == 0)
            {
                int.TryParse(x.hop, out xhop);
                int.TryParse(y.hop, out yhop);
                if (xhop < yhop)
                {
                    return -1;
                }
                else if (xhop > yhop)
                {
                    return 1;
                }
                else
                {
                    return ret2;
                }
            }
            else
            {
                return ret;
            }
        }

        /// <summary>
        /// 経路情報リスト設定(ホップ順)
        /// </summary>
        private List<RouteInfo> SortRouteInfo(List<RouteInfo> RouteInfo, ListSortDirection direction = ListSortDirection.Ascending)
        {
            // This is a selection sort on the hop value: each pass moves the lowest hop (or the
            // highest, when descending) from the input to the output. The caller's list is emptied
            // as a result. Ties keep the earlier entry because of the strict comparison. For
            // example, hops "2", "0", "1" ascending come out as 0, 1, 2.
            List<RouteInfo> SortedRouteInfo = new List<RouteInfo>();

            do
            {
                if (ListSortDirection.Ascending == direction)
                {
                    int MinHop = 99;
                    RouteInfo MinRouteInfo = new RouteInfo();

                    foreach (var Info in RouteInfo)
                    {
                        int ParseHop = 0;
                        int.TryParse(Info.hop, out ParseHop);
                        if (MinHop > ParseHop)
                        {
                            MinRouteInfo = Info;
                            MinHop = ParseHop;
                        }
                    }
                    SortedRouteInfo.Add(MinRouteInfo);
                    RouteInfo.Remove(MinRouteInfo);
                }
                else
                {
                    int MaxHop = -1;
                    RouteInfo MaxRouteInfo = new RouteInfo();
                    foreach (var Info in RouteInfo)
                    {
                        int ParseHop = 0;
                        int.TryParse(Info.hop, out ParseHop);
                        if (MaxHop < ParseHop)
                        {
                            MaxRouteInfo = Info;
                            MaxHop = ParseHop;
                        }
                    }
                    SortedRouteInfo.Add(MaxRouteInfo);
                    RouteInfo.Remove(MaxRouteInfo);

                }
            } while (0 < RouteInfo.Count);

            return SortedRouteInfo;
        }
        #endregion

        /// <summary>
        /// SelectionChanged bubbles up from child selectors, so the OriginalSource check keeps only
        /// changes made on the TabControl itself. The canvas is redrawn only in view style 1 and
        /// for an index inside NetIDList, which excludes -1.
        /// </summary>
        private void TopologyTabPage_Click(object sender, SelectionChangedEventArgs e)
        {
            // 選択したタブごとのデータを表示する
            int TabIndex = TabPanel_Topology.SelectedIndex;

            if ((1 == this.gallery_ViewStyle.SelectedIndex) && (e.OriginalSource is System.Windows.Controls.TabControl) &&
                                                                                      (-1 < TabIndex) && (TabIndex < mDataIns.NetIDList.Count))
            {
                Canvas_topology.Show(mDataIns.NetIDList[TabIndex].RouteInfoList);

                // ネットワークIDが取得できていないタブをクリックした場合
                if ("" == mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList[0].netID)
                {
                    // An empty netID on the first entry marks the self entry of a non-master
                    // device, which has no network ID. White-list editing is disabled for that
                    // tab.
                    this.button_EditWhiteList.IsEnabled = false;
                }
                else
                {
                    SetWhiteListSelect();
                }
            }

            // The terminal count is refreshed on every selection change, including ones the check
            // above ignores.
            ShowTerminalCount();
        }

        private void CallBackEventBtnClick(object sender, Control.Topology.BtnClickEventArgs e)
        {
            // A negative EtherIndex is ignored. Setting SelectedIndex raises SelectionChanged on
            // the TabControl, so TopologyTabPage_Click redraws the canvas.
            int EtherIndex = e.EtherIndex;
            if (-1 < EtherIndex)
            {
                TabPanel_Topology.SelectedIndex = EtherIndex;
            }
        }
    }
}
