/*
 * Shows the route entries for one network ID, lets the user tick devices, and on confirmation runs
 * a BackgroundWorker that clears each ticked device's white-list setting and can then restart the
 * devices that succeeded. The constructor fills the grid from the shared Data singleton. The
 * button handler collects the ticked rows and starts the worker. DoWork calls CheckPassword, sends
 * two commands per MAC, re-locks generation 4+ devices, then asks about a restart and calls Reset,
 * which resets hop by hop and uses FailedAdapterResetRetry for retry dialogs. The worker reaches
 * the UI through Dispatcher.Invoke, records per-MAC outcomes in ErrorInfo, and RunWorkerCompleted
 * re-enables or closes the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Threading;
using RenroNor.command;
using RenroNor.common;

namespace RenroNor
{
    /// <summary>
    /// WhiteListDelete.xaml の相互作用ロジック
    /// </summary>
    public partial class WhiteListDelete : System.Windows.Window
    {
        /// <summary>
        /// Shared singleton supplying the destination IP and ports for every command built here,
        /// plus the route list and the Ether list.
        /// </summary>
        private RenroNor.common.Data mDataIns = RenroNor.common.Data.GetInstance;
        /// <summary>
        /// A new worker is created on each delete click and is disposed and nulled in
        /// RunWorkerCompleted. DoWork polls its CancellationPending, and MessageStatusWindow_Closed
        /// calls CancelAsync on it.
        /// </summary>
        private System.ComponentModel.BackgroundWorker mBgwCommand;
        /// <summary>
        /// Set by the constructor. It filters the route list, and in Reset it is also compared with
        /// route MAC addresses to find the parent device.
        /// </summary>
        private String mNetID = "";
        /// <summary>
        /// Keyed by MAC address. Later stages overwrite earlier entries, so a device marked
        /// SuccessWhiteList can become SuccessReboot or FailedReboot.
        /// </summary>
        public Dictionary<string, RenroNor.common.Define.ErrorClass> ErrorInfo = new Dictionary<string, RenroNor.common.Define.ErrorClass>();
        /// <summary>
        /// Holds copies of the matching route entries, so ticking rows changes these copies and not
        /// the entries in mDataIns.RouteInfoList.
        /// </summary>
        private ObservableCollection<RenroNor.common.RouteInfo> mRouteInfoList = new ObservableCollection<RenroNor.common.RouteInfo>();

        // チェックが全て外された状態でホワイトリストを解除するウインドウを終了しようとした場合
        private bool mIsSendWLCompleted = false;

        /// <summary>
        /// At most one progress window is tracked. MessageStatusShow replaces it, and
        /// MessageStatusClose closes it and nulls it, so Update and Close do nothing when no window
        /// is open.
        /// </summary>
        private MessageStatus mMessageStatusIns;
        private MessageError mMessageErrorIns;
        private MessageExpander mMessageExpanderIns;
        /// <summary>
        /// Kept as a field so CheckPassword can read the window's results after the dispatcher call
        /// that showed it has returned.
        /// </summary>
        private PasswordWindow mPasswordWindow;

        // 再起動成功で全更新を行うかどうか
        public bool mIsUpdateAll = false;

        //--- Delegate ---
        private delegate void DelegateMessageStatusShow(string Title, string Message, bool Cancel);
        /// <summary>
        /// These delegates let the worker thread run the UI helpers below on the window's
        /// dispatcher. Dispatcher.Invoke blocks until they finish.
        /// </summary>
        private delegate void DelegateMessageStatusUpdate(String Message);
        private delegate void DelegateMessageStatusClose();

        /// <summary>
        /// The result-returning delegates make the worker wait on Invoke until the user presses a
        /// button, then hand back that choice.
        /// </summary>
        private delegate MessageError.Result DelegateMessageErrorShow(string Title, string Message);
        private delegate MessageExpander.Result DelegateMessageExpanderShow(string Tilte, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content);
        //--- Delegate ---

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public WhiteListDelete(String netID)
        {
            InitializeComponent();

            // mNetID must be set before DispRouteInfoList runs, because that method filters the
            // route list by it.
            mNetID = netID;

            // 一覧更新
            DispRouteInfoList();
        }

        /// <summary>
        /// ウインドウ遷移イベント
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // ホワイトリストの設定情報を送信が完了していない場合、確認ダイアログを表示する
            if (!mIsSendWLCompleted && System.Windows.MessageBox.Show("解除ボタンを押下せずに本画面を終了する場合、" + Environment.NewLine + "設定は解除されません。終了しますか？", "Confirm", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.No)
            {
                // Closing through button_Close_Click and through RunWorkerCompleted both pass
                // through here. The second path sets mIsSendWLCompleted first, so no question is
                // asked.
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Copies the header checkbox state into every row's isChecked flag. The rows come from
        /// mRouteInfoList, the grid's ItemsSource.
        /// </summary>
        private void checkBox_CheckAll_Click(object sender, RoutedEventArgs e)
        {
            // CheckBoxの判定用変数
            bool checkFlg = (bool)(checkBox_CheckAll.IsChecked);

            // チェックの点灯状態を判定し、チェック点灯状態によって条件分岐
            if (checkFlg)
            {
                foreach (var route in dataGrid_Adapters.ItemsSource)
                {
                    ((RenroNor.common.RouteInfo)route).isChecked = true;
                }
            }
            else
            {
                foreach (var route in dataGrid_Adapters.ItemsSource)
                {
                    ((RenroNor.common.RouteInfo)route).isChecked = false;
                }
            }

            // The flags were changed on the row objects directly, so the grid is refreshed to
            // redraw the checkboxes.
            dataGrid_Adapters.Items.Refresh();
        }

        /// <summary>
        /// ホワイトリスト解除
        /// </summary>
        private void button_WhiteListDelete_Click(object sender, RoutedEventArgs e)
        {
            // 選択された行数の判定
            var selectList = mRouteInfoList.ToList().FindAll(x => x.isChecked == true);
            // An empty selection shows an error and starts no worker.
            if (selectList.Count == 0)
            {
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }

            // ホワイトリストの解除実行の確認ダイアログを表示する
            if (MessageBoxResult.No == MessageBox.Show("ホワイトリストを解除します。よろしいですか？", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                return;
            }

            // Enableを無効に変更
            this.IsEnabled = false;

            // バックグラウンドワーカ
            mBgwCommand = new BackgroundWorker();
            // Cancellation is enabled so that closing the cancellable progress window can stop the
            // per-MAC loop in DoWork.
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_WhiteListDelete_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_WhiteListDelete_RunWorkerCompleted);
            // The selected rows become e.Argument, and DoWork casts them back to List<RouteInfo>.
            mBgwCommand.RunWorkerAsync(selectList);
        }

        /// <summary>
        /// キャンセルイベント
        /// </summary>
        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            // Closing the window runs Window_Closing, which asks for confirmation unless the
            // delete has completed.
            this.Close();
        }

        // メッセージステータスウインドウ
        private void MessageStatusWindow_Closed(Object sender, EventArgs e)
        {
            // CancelAsync only sets CancellationPending. DoWork checks it once before each MAC, so
            // the device currently being processed finishes first.
            if (((MessageStatus)sender).IsCancel)
            {
                if (mBgwCommand != null)
                {
                    if (mBgwCommand.IsBusy)
                    {
                        mBgwCommand.CancelAsync();
                    }
                }
            }
        }

        private void MessageStatusShow(string Title, string Message, bool Cancel)
        {
            // The Cancel argument is true only for the white-list progress window. The
            // password-check and restart windows pass false.
            mMessageStatusIns = new MessageStatus(Cancel);
            mMessageStatusIns.Closed += MessageStatusWindow_Closed;
            mMessageStatusIns.ShowMessage(Title, Message);
            // Show is non-modal, so the Invoke that called this method returns and the worker
            // keeps running.
            mMessageStatusIns.Show();
        }

        private void MessageStatusUpdate(String Message)
        {
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.UpdateMessage(Message);
            }
        }

        private void MessageStatusClose()
        {
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.Close();
                // The field is cleared so that later Update and Close calls do nothing until a new
                // status window is shown.
                mMessageStatusIns = null;
            }
        }

        private MessageError.Result MessageErrorShow(string Title, string Message)
        {
            mMessageErrorIns = new MessageError();
            mMessageErrorIns.ShowMessage(Title, Message);
            // ShowDialog blocks, so the worker waiting on Dispatcher.Invoke receives
            // MessageErrorResult only after the user closes the dialog.
            mMessageErrorIns.ShowDialog();

            return mMessageErrorIns.MessageErrorResult;
        }

        private MessageExpander.Result MessageExpanderShow(string Title, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content)
        {
            mMessageExpanderIns = new MessageExpander();
            mMessageExpanderIns.SetMessage(Title, Message, ExpanderHeader, ExpanderMessage);
            mMessageExpanderIns.SetButton(ButtonNum, Button1Content, Button2Content, Button3Content);
            // Blocks like MessageErrorShow. FailedAdapterResetRetry maps the result Btn1 to retry,
            // Btn2 to skip, and anything else to cancel.
            mMessageExpanderIns.ShowDialog();

            return mMessageExpanderIns.MessageExpanderResult;
        }

        /// <summary>
        /// バックグラウンド処理
        /// </summary>
        private void BgwCommand_WhiteListDelete_DoWork(object sender, DoWorkEventArgs e)
        {
            // 対象MACアドレスリスト作成
            List<RenroNor.common.RouteInfo> selectList = (List<RenroNor.common.RouteInfo>)e.Argument;
            // This list is filled by CheckPassword. It can be a subset of the selection when the
            // password window returns only some addresses.
            List<String> selectMacList = new List<String>();
            List<String> sucessMacList = new List<String>();
            List<String> failedMacList = new List<String>();
            // Choosing AllContinue in an error dialog sets this to false, and no further error
            // dialogs appear for the remaining MACs.
            bool showErrMsg = true;
            // Holds the latest command error text and becomes e.Result. An empty result lets
            // RunWorkerCompleted close the window.
            String cmdErrorMsg = "";

            //--- パスワード情報確認 ---
            if (!CheckPassword(selectList.Select(x => x.MacAddr).ToList(), out selectMacList))
            {
                // The non-empty result keeps the window open after the worker completes.
                e.Result = "エラー";
                return;
            }
            //--- パスワード情報確認 ---

            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), new Object[] { "情報設定中", "ホワイトリストを解除しています…", true });
            System.Threading.Thread.Sleep(500);

            // 設定用コマンドインスタンス生成
            SetConAppParam destroyWhiteListCmd = new SetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // Both commands are built once and reused for every MAC, always with the same
            // destination. The only per-device step before each send is Arp.PlcArpSetting(mac).
            SetConAppRecordParam destroyWhiteListRecordCmd = new SetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            // ホワイトリスト解除
            foreach (var mac in selectMacList)
            {
                // Cancelling leaves the remaining MACs untried. The re-lock loop below still runs
                // over every MAC.
                if (mBgwCommand.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
                // ARPテーブルを変更
                common.Arp.PlcArpSetting(mac);

                // 設定用コマンドを呼び出し
                if (!destroyWhiteListCmd.Execute("", false, ""))
                {
                    ErrorInfo[mac] = Define.ErrorClass.FailedWhiteList;
                    common.Function.ExportErrorLog(mac, "ホワイトリスト設定の変更に失敗しました。");
                    cmdErrorMsg = destroyWhiteListCmd.GetErrorMessage(mac);
                    failedMacList.Add(mac);
                    if (1 < selectMacList.Count)
                    {
                        if (showErrMsg)
                        {
                            MessageError.Result result = (MessageError.Result)this.Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), new Object[] { "エラー", cmdErrorMsg });
                            // Abort ends the loop, so the remaining MACs are in neither the
                            // success list nor the failure list. AllContinue hides later dialogs,
                            // and any other result continues with dialogs still shown.
                            if (result == MessageError.Result.Abort)
                            {
                                mIsUpdateAll = false;
                                break;
                            }
                            else if (result == MessageError.Result.AllContinue)
                            {
                                showErrMsg = false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(cmdErrorMsg, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                }
                else
                {
                    destroyWhiteListRecordCmd.Execute("", new List<string>());

                    // 実行中は待機
                    while (destroyWhiteListRecordCmd.IsBusy())
                    {
                        Thread.Sleep(500);
                    }

                    // コマンド失敗
                    if (destroyWhiteListRecordCmd.CommandErrorCode != Command.CommandError.Success)
                    {
                        ErrorInfo[mac] = Define.ErrorClass.FailedWhiteList;
                        common.Function.ExportErrorLog(mac, "ホワイトリスト設定の変更に失敗しました。");
                        cmdErrorMsg = destroyWhiteListRecordCmd.GetErrorMessage(mac);
                        failedMacList.Add(mac);
                        // Unlike the first stage, a failure here shows the dialog even when only
                        // one MAC was selected.
                        if (showErrMsg)
                        {
                            MessageError.Result result = (MessageError.Result)this.Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), new Object[] { "エラー", cmdErrorMsg });
                            if (result == MessageError.Result.Abort)
                            {
                                mIsUpdateAll = false;
                                break;
                            }
                            else if (result == MessageError.Result.AllContinue)
                            {
                                showErrMsg = false;
                            }
                        }
                    }
                    else
                    {
                        sucessMacList.Add(mac);
                        ErrorInfo[mac] = Define.ErrorClass.SuccessWhiteList;
                    }
                }
            }

            // ホワイトリスト解除成功
            foreach (var mac in selectMacList)
            {
                // 第4世代以降はアンロック状態を解除
                if (common.Check.Generation(mac) >= 4)
                {
                    // ARPテーブルを変更
                    common.Arp.PlcArpSetting(mac);

                    // ロックMHP-ConAppコマンド送信
                    LockMhpConappCmd lockMhpConAppCmd = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    lockMhpConAppCmd.Execute("");
                }
            }

            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            // A restart is offered only when at least one MAC succeeded. For example, with 3
            // selected and 1 failed, the prompt lists the failed MAC and Reset receives the 2
            // successful ones.
            if (0 < sucessMacList.Count)
            {
                // 端末リセット
                cmdErrorMsg = "";
                string msg = "ホワイトリスト解除が完了しました。" + Environment.NewLine + "端末の再起動及び全更新を実施しますか？";
                if (0 < failedMacList.Count)
                {
                    msg += Environment.NewLine + "※ コマンド送信に失敗した以下の端末は再起動されません。" + Environment.NewLine + "　　" + string.Join("\r\n　　", failedMacList);
                }
                msg += Environment.NewLine + "※ 設定は端末の再起動後に反映されます。" + Environment.NewLine
                    + "※ 全更新では端末情報をすべて取得する為、処理に時間がかかります。" + Environment.NewLine
                    + "　　また、全更新中は画面を操作できません。" + Environment.NewLine
                    + "　　すべての機器の設定変更を完了してから再起動、全更新を実施することを" + Environment.NewLine
                    + "　　お勧めします。";
                if (MessageBoxResult.Yes == MessageBox.Show(msg, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    // The flag is set to true before Reset runs and cleared if Reset returns
                    // false. After a successful reset the worker waits 7 seconds before closing
                    // the status window.
                    mIsUpdateAll = true;

                    this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), new Object[] { "再起動中", "再起動しています…", false });

                    if (!Reset(sucessMacList))
                    {
                        mIsUpdateAll = false;
                    }
                    else
                    {
                        Thread.Sleep(7000);
                    }

                    this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                }
            }
            else
            {
                // This summary appears only when more than one MAC failed and AllContinue hid the
                // individual dialogs. Otherwise each failure was already reported.
                if (1 < failedMacList.Count && !showErrMsg)
                {
                    MessageBox.Show("すべての端末のコマンド送信に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            // If every MAC failed, this holds the last error message, so the result is not empty
            // and the window stays open.
            e.Result = cmdErrorMsg;
        }

        private void BgwCommand_WhiteListDelete_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.IsEnabled = true;
                // With the worker nulled, the next delete click creates a fresh worker, and
                // MessageStatusWindow_Closed skips its cancel logic.
                mBgwCommand.Dispose();
                mBgwCommand = null;

                // A worker that threw shows its error and keeps the window open.
                if (e.Error != null)
                {
                    // Closes any progress window the failing worker left open.
                    MessageStatusClose();
                    MessageBox.Show(e.Error.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                // Only an empty result marks the operation as complete, which lets Window_Closing
                // skip its confirmation. A cancelled worker carries no result, and it counts as
                // empty.
                else if (e.Cancelled || string.IsNullOrEmpty((string)e.Result))
                {
                    mIsSendWLCompleted = true;
                    this.Close();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// 通信経路一覧リスト表示処理
        /// </summary>
        private void DispRouteInfoList()
        {
            // ネットワークコネクタの取得
            List<RenroNor.common.RouteInfo> routeInfoList = new List<RenroNor.common.RouteInfo>();

            // Only isChecked, MacAddr, hop and nodeType are copied into each new entry. isChecked
            // always starts false.
            foreach (var routeInfo in mDataIns.RouteInfoList)
            {
                if (routeInfo.netID == mNetID)
                {
                    RenroNor.common.RouteInfo addRouteInfo = new RenroNor.common.RouteInfo();
                    addRouteInfo.isChecked = false;
                    addRouteInfo.MacAddr = routeInfo.MacAddr;
                    addRouteInfo.hop = routeInfo.hop;
                    addRouteInfo.nodeType = routeInfo.nodeType;
                    routeInfoList.Add(addRouteInfo);
                }
            }
            // 再取得した情報でListを更新します
            mRouteInfoList = new ObservableCollection<RenroNor.common.RouteInfo>(routeInfoList);
            // Replacing ItemsSource rebinds the grid to the new collection that
            // checkBox_CheckAll_Click and the delete button read.
            dataGrid_Adapters.ItemsSource = mRouteInfoList;
        }

        /// <summary>
        /// パスワード情報確認
        /// </summary>
        /// <returns>パスワード情報確認結果 成功：true/ 失敗：false</returns>
        private bool CheckPassword(List<string> MacAddressList, out List<string> TargetMacAddrList)
        {
            bool lockFlg = false;
            // Defaults to the full input list, so when no device reports a locked state, every MAC
            // goes on to the delete loop.
            TargetMacAddrList = MacAddressList;

            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), new Object[] { "パスワード確認中", "パスワードの設定情報を確認しています...", false });
            // アンロック状態の確認
            foreach (var mac in MacAddressList)
            {
                // 第4世代以降のみ確認
                if (common.Check.Generation(mac) >= 4)
                {
                    // ARPテーブルを変更
                    common.Arp.PlcArpSetting(mac);

                    // アンロックMHP-ConAppコマンド送信
                    UnlockMhpConappCmd unlockMhpConappCmd = new UnlockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    // Only generation 4+ devices are queried. The first reply with Result == 1
                    // stops the scan, and that one device is enough to require a password for the
                    // whole list. A send failure closes the status window and aborts the whole
                    // operation.
                    if (unlockMhpConappCmd.Execute("", ""))
                    {
                        if (unlockMhpConappCmd.Response.Result == 1)
                        {
                            // ロック状態
                            lockFlg = true;
                            break;
                        }
                    }
                    else
                    {
                        // エラーメッセージ表示
                        this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                        MessageBox.Show(unlockMhpConappCmd.GetErrorMessage(mac), "エラー", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        return false;
                    }
                }
            }
            // Closes the password-check status window before any password prompt appears.
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            // アンロック状態の場合、パスワード入力
            if (lockFlg)
            {
                // The password window is built and shown modally on the UI thread, and the worker
                // waits. Its mMatchPwAddrList replaces the target list, and its mProcResult
                // decides whether the delete proceeds.
                this.Dispatcher.Invoke(new System.Action(() =>
                {
                    mPasswordWindow = new PasswordWindow();
                    mPasswordWindow.mProcClass = 3;
                    mPasswordWindow.mExplanation = "ホワイトリストを設定します。\n現在のパスワードを入力し、「設定」ボタンを押してください。";
                    mPasswordWindow.mMacAddressList = MacAddressList;
                    mPasswordWindow.ShowDialog();
                }));
                TargetMacAddrList = mPasswordWindow.mMatchPwAddrList;
                return mPasswordWindow.mProcResult;
            }

            return true;
        }

        /// <summary>
        /// 再起動
        /// </summary>
        private bool Reset(List<string> MacAddressList)
        {
            bool retFlg = true;
            List<RenroNor.common.RouteInfo> resetList = new List<RenroNor.common.RouteInfo>();
            List<string> finalFailedMacAddrList = new List<string>();
            List<string> failedMacAddrList = new List<string>();
            string etherMacAddr = "";
            // lastHop starts at "0", and hop values are compared as strings to detect the start of
            // a new hop group.
            string lastHop = "0";
            // Holds the last retry outcome: 0 means resolved, 1 means skipped and 2 means
            // cancelled. A value of 2 stops every later stage.
            int result = 0;

            // リセット対象端末リストを取得
            resetList = common.Function.GetResetRouteInfoList(mNetID, MacAddressList);
            // With nothing to reset, every requested MAC is logged as FailedReboot and the method
            // returns false.
            if (0 == resetList.Count)
            {
                foreach (string mac in MacAddressList)
                {
                    ErrorInfo[mac] = Define.ErrorClass.FailedReboot;
                    common.Function.ExportErrorLog(mac, "再起動に失敗しました。");
                }
                // 処理をしない場合はreturn
                return false;
            }

            // Ether接続情報
            foreach (string etherMac in mDataIns.EtherList)
            {
                // Picks the first Ether-list entry that is among the MACs to reset. It stays empty
                // if there is none.
                if (MacAddressList.Contains(etherMac))
                {
                    etherMacAddr = etherMac;
                    break;
                }
            }

            // 再起動
            ResetSys resetCmd = new ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // Child devices are reset in resetList order. The parent (mNetID) and the Ether device
            // are skipped here and handled after all children.
            foreach (RenroNor.common.RouteInfo route in resetList)
            {
                result = 0;
                // 親器、Ether接続端末は除く
                if (route.MacAddr == mNetID || route.MacAddr == etherMacAddr)
                {
                    continue;
                }

                // 失敗時のリトライ確認
                if (lastHop != route.hop && 0 < failedMacAddrList.Count)
                {// HOP切替時の現HOPの全結果判定
                    // When the hop value changes and the previous hop had failures, that group
                    // goes through the retry dialog before continuing. For example, with hops 1,
                    // 1, 2 and both hop-1 resets failing, the first hop-2 entry triggers a dialog
                    // listing those 2 MACs.
                    result = FailedAdapterResetRetry(lastHop + "HOP目", failedMacAddrList);
                    switch (result)
                    {
                        case 0: // 正常
                            failedMacAddrList = new List<string>();
                            break;
                        case 1: // 失敗
                            // FailedAdapterResetRetry narrows the list in place, so only devices
                            // still failing after any retries are added to the final list.
                            finalFailedMacAddrList.AddRange(failedMacAddrList);
                            failedMacAddrList = new List<string>();
                            break;
                        case 2: // 強制終了タスク
                            finalFailedMacAddrList.AddRange(failedMacAddrList);
                            failedMacAddrList = new List<string>();
                            break;
                    }
                    if (result == 2)
                    {
                        // Cancelling stops the loop, so later children are never sent a reset.
                        break;
                    }
                }
                // Each device's address is set with PlcArpSetting just before the reset is sent.
                lastHop = route.hop;
                common.Arp.PlcArpSetting(route.MacAddr);

                // 失敗した子端末のみ実施
                if (!resetCmd.Execute(""))
                {
                    // MACアドレスを保管
                    failedMacAddrList.Add(route.MacAddr);
                }
                else
                {
                    ErrorInfo[route.MacAddr] = Define.ErrorClass.SuccessReboot;
                }

                Thread.Sleep(100);
            }

            // 最終HOPの子端末の結果判定
            if (result != 2 && 0 < failedMacAddrList.Count)
            {
                // Handles the failures of the last hop group, which no later hop change could
                // trigger.
                result = FailedAdapterResetRetry(lastHop + "HOP目", failedMacAddrList);
                switch (result)
                {
                    case 0: // 正常
                        failedMacAddrList = new List<string>();
                        break;
                    case 1: // 失敗
                        finalFailedMacAddrList.AddRange(failedMacAddrList);
                        break;
                    case 2: // 強制終了タスク
                        finalFailedMacAddrList.AddRange(failedMacAddrList);
                        break;
                }
            }

            // 親器の結果判定
            if (result != 2 && -1 != resetList.FindIndex(x => x.MacAddr == mNetID))
            {
                // The parent is reset only when it appears in resetList. A failure gets its own
                // retry dialog.
                common.Arp.PlcArpSetting(mNetID);
                if (!resetCmd.Execute(""))
                {
                    // エラー端末選択(無視する場合は一覧表示しない）
                    result = FailedAdapterResetRetry("親器", new List<string> { mNetID });
                    switch (result)
                    {
                        case 0: // 正常
                            break;
                        case 1: // 失敗
                            finalFailedMacAddrList.Add(mNetID);
                            break;
                        case 2: // 強制終了タスク
                            finalFailedMacAddrList.Add(mNetID);
                            break;
                    }
                }
                else
                {
                    ErrorInfo[mNetID] = Define.ErrorClass.SuccessReboot;
                }

                Thread.Sleep(100);
            }

            // Ether接続端末の結果判定
            if (result != 2 && !String.IsNullOrEmpty(etherMacAddr) && mNetID != etherMacAddr)
            {
                // The Ether device is reset after the parent and skipped when it is the parent
                // itself.
                common.Arp.PlcArpSetting(etherMacAddr);
                if (!resetCmd.Execute(""))
                {
                    // エラー端末選択(無視する場合は一覧表示しない）
                    result = FailedAdapterResetRetry("Ether接続", new List<string> { etherMacAddr });
                    switch (result)
                    {
                        case 0: // 正常
                            break;
                        case 1: // 失敗
                            finalFailedMacAddrList.Add(etherMacAddr);
                            break;
                        case 2: // 強制終了タスク
                            finalFailedMacAddrList.Add(etherMacAddr);
                            break;
                    }
                }
                else
                {
                    ErrorInfo[etherMacAddr] = Define.ErrorClass.SuccessReboot;
                }
            }

            // A cancel at any stage makes the method return false, and DoWork then clears
            // mIsUpdateAll.
            if (result == 2)
            {
                retFlg = false;
            }

            // エラーの場合
            if (0 < finalFailedMacAddrList.Count)
            {
                // The counts are compared against the whole resetList, including the parent and
                // the Ether device. A full failure returns false, while a partial failure only
                // lists the MACs and keeps the return value.
                if (finalFailedMacAddrList.Count == resetList.Count)
                {
                    MessageBox.Show("再起動に失敗しました。" + Environment.NewLine
                    + "接続状態を確認してから、もう一度再起動を実施してください。", "", MessageBoxButton.OK, MessageBoxImage.Hand);
                    // 全リストが表示されているエラーの場合は終了
                    retFlg = false;
                }
                else
                {
                    MessageBox.Show("以下の端末は再起動されませんでした。" + Environment.NewLine
                    + "接続状態をご確認の上、再起動を実施してください。" + Environment.NewLine
                    + string.Join(Environment.NewLine, finalFailedMacAddrList), "再起動が完了していません", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                }
                // 再起動に失敗した端末を記録
                foreach (string mac in finalFailedMacAddrList)
                {
                    // Only MACs in the final failure list are marked FailedReboot. Devices fixed
                    // by a retry keep SuccessReboot.
                    ErrorInfo[mac] = Define.ErrorClass.FailedReboot;
                    common.Function.ExportErrorLog(mac, "再起動に失敗しました。");
                }
            }
            return retFlg;
        }

        /// <summary>
        /// Repeats a dialog until the user decides. Retry (Btn1) resends to the failing MACs and
        /// returns 0 once all succeed; otherwise it loops with the shrunken list. Skip (Btn2)
        /// returns 1, and any other result returns 2. The caller's list is modified in place. For
        /// example, if 3 fail, a retry fixes 1, and the user then skips, the caller's list holds
        /// the 2 still failing.
        /// </summary>
        private int FailedAdapterResetRetry(String Hop, List<string> FailedMacAddrList)
        {
            int failedFlg = 0;
            ResetSys resetCmd = new ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);   // リセットコマンド
            List<string> retryFailedList = new List<string>();
            MessageExpander.Result result = MessageExpander.Result.Btn1;

            while (true)
            {
                failedFlg = 0;
                // The Hop argument is only used as the prefix of the dialog message, such as a hop
                // label or a device-group name.
                result = (MessageExpander.Result)this.Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), new Object[] { "エラー", string.Format("{0}端末の再起動に失敗しました。\n接続状態を確認してから再実行してください。", Hop), "エラー端末一覧", string.Join(Environment.NewLine, FailedMacAddrList), 3, "再試行", "スキップ", "キャンセル" });
                switch (result)
                {
                    case MessageExpander.Result.Btn1:
                        retryFailedList = new List<string>();
                        foreach (string mac in FailedMacAddrList)
                        {
                            common.Arp.PlcArpSetting(mac);

                            if (!resetCmd.Execute(""))
                            {
                                retryFailedList.Add(mac);
                            }
                            else
                            {
                                ErrorInfo[mac] = Define.ErrorClass.SuccessReboot;
                            }
                        }
                        if (0 == retryFailedList.Count)
                        {
                            return failedFlg;
                        }
                        FailedMacAddrList.Clear();
                        FailedMacAddrList.AddRange(retryFailedList);
                        break;
                    case MessageExpander.Result.Btn2:
                        failedFlg = 1;
                        return failedFlg;
                    default:
                        failedFlg = 2;
                        return failedFlg;
                }
            }
        }
    }
}
