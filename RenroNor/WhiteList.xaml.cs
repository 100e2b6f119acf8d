/*
 * Edits and sends the list of terminal addresses allowed to connect to the parent unit named by
 * the net ID given to the constructor. Loading the window, or pressing the get button, starts a
 * BackgroundWorker. It sends ARP, fills the left list with this net ID's terminals from the shared
 * route data, and loads the device's stored whitelist into the right list. The buttons edit the
 * right list locally. The send button passes a copy to a second worker that checks the password,
 * writes and saves the records, relocks and may reboot. Worker threads reach the UI only through
 * Dispatcher.Invoke.
 */
using RenroNor.common;
using RenroNor.command;
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Threading;



namespace RenroNor
{
    /// <summary>
    /// WhiteList.xaml の相互作用ロジック
    /// </summary>
    public partial class WhiteList : Window
    {
        /// <summary>
        /// Shared singleton that supplies the destination IP, the ports and the route list used by
        /// every command below.
        /// </summary>
        private Data mDataIns = Data.GetInstance;
        /// <summary>
        /// Set to true only by the send completion handler after a send with an empty error result;
        /// while false, closing the window asks for confirmation.
        /// </summary>
        private bool mIsSendWLCompleted = false;
        /// <summary>
        /// Set to true when the user accepts the reboot prompt after a successful send, and set
        /// back to false if the reset fails.
        /// </summary>
        public bool mIsUpdateAll = false;      //f-u_all

        /// <summary>
        /// Outcome of the last step that set it. It starts as UnProcess; the send sets
        /// SuccessWhiteList or FailedWhiteList, and a reboot then overwrites it with SuccessReboot
        /// or FailedReboot.
        /// </summary>
        public Define.ErrorClass mErrorClass = Define.ErrorClass.UnProcess;
        /// <summary>
        /// Delegate types used to marshal calls from worker threads onto the window's dispatcher.
        /// </summary>
        private delegate void DelegateDisplayNodeList();
        private delegate void DelegateSetRouteInfo(GetRouteInfo getRouteInfo, List<byte> MasterNodeID);
        private delegate void DelegateSetConAppParam(GetConAppParam getConAppParam);
        private delegate void DelegateSetControlState(bool canSend);
        private delegate void DelegateEnableWhiteList(bool isChecked);
        private delegate void DelegateDisplayWhiteList(GetConAppRecordParam getConAppRecordParam);
        private delegate void DelegateMessageStatusShow(string Title, string Message, bool Cancel);
        private delegate void DelegateMessageStatusUpdate(string Message);
        private delegate void DelegateMessageStatusClose();
        private delegate void DelegateShowPasswordWindow(string MacAddress);
        /// <summary>
        /// Holds whichever worker is running. GetConfigParam and SendWhiteListConfig each replace
        /// it, and their completion handlers dispose it and set it to null.
        /// </summary>
        private BackgroundWorker mBgwCommand;
        /// <summary>
        /// Only one status window is tracked; a second MessageStatusShow would overwrite the
        /// reference without closing the first.
        /// </summary>
        private MessageStatus mMessageStatusIns = null;
        /// <summary>
        /// Created on the UI thread inside CheckPassword and read from the worker once ShowDialog
        /// has returned.
        /// </summary>
        private PasswordWindow mPasswordWindow = null;
        private string mNetID = "";

        public WhiteList(string netID)
        {
            // Used as the ARP target, as the route-list filter, and as the address removed from
            // the list before sending.
            mNetID = netID;
            InitializeComponent();
        }

        #region イベントハンドラ

        #region MessageStatus Event
        //キャンセル押下時
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            // Cancellation is requested only when the user cancelled the status window and a
            // worker is still running; closing the window from code does nothing here.
            if (((MessageStatus)sender).IsCancel)
                if (mBgwCommand != null && mBgwCommand.IsBusy)
                    mBgwCommand.CancelAsync();
        }

        #endregion

        #region ウィンドウイベント

        //-----------------------------------------------------
        // ウィンドウ△初期化完了△
        //-----------------------------------------------------
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 入力不可
            this.IsEnabled = false;

            // ホワイトリスト情報取得処理を実行
            GetConfigParam();
        }

        //-----------------------------------------------------
        // ウィンドウ×終了ボタン
        //-----------------------------------------------------
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The prompt appears until a send has completed; answering No keeps the window open.
            if (!mIsSendWLCompleted && MessageBoxResult.No == MessageBox.Show("設定ボタンを押下せずに本画面を終了する場合、\r\n設定は反映されません。終了しますか？", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question))
            {
                e.Cancel = true;
            }
        }

        #endregion

        #region ボタン

        //-----------------------------------------------------
        // 情報取得ボタン
        //-----------------------------------------------------
        private void button_TrmWhiteList_Get_Click(object sender, RoutedEventArgs e)
        {
            // 入力不可
            this.IsEnabled = false;

            // ホワイトリスト情報読込処理を実行
            GetConfigParam();
        }

        //-----------------------------------------------------
        // >>ボタン
        //-----------------------------------------------------
        private void button_WhiteList_addFromList_Click(object sender, RoutedEventArgs e)
        {
            // 許可リストに追加
            for (int i = 0; i < this.listBox_whiteList_connectedItems.SelectedItems.Count; i++)
            {
                // An item is added only if it is not already listed and the list holds fewer than
                // 1024 entries, so a large selection stops growing the list at 1024.
                if (!this.listBox_whiteList_entries.Items.Contains(this.listBox_whiteList_connectedItems.SelectedItems[i])
                    && 1024 > this.listBox_whiteList_entries.Items.Count)
                {
                    this.listBox_whiteList_entries.Items.Add(this.listBox_whiteList_connectedItems.SelectedItems[i]);
                }
            }
        }

        //-----------------------------------------------------
        // 選択エントリ削除ボタン
        //-----------------------------------------------------
        private void button_WhiteList_delOne_Click(object sender, RoutedEventArgs e)
        {
            // 許可リストから削除
            List<string> removeList = new List<string>();

            // Selected items are copied first, because removing from Items while walking
            // SelectedItems would change the collection being walked.
            for (int i = 0; i < this.listBox_whiteList_entries.SelectedItems.Count; i++)
            {
                removeList.Add((string)this.listBox_whiteList_entries.SelectedItems[i]);
            }

            foreach (string item in removeList)
            {
                this.listBox_whiteList_entries.Items.Remove(item);
            }
        }

        //-----------------------------------------------------
        // 追加ボタン
        //-----------------------------------------------------
        private void button_WhiteList_addOne_Click(object sender, RoutedEventArgs e)
        {
            // 許可リストに追加
            string strAdd = this.textBox_whiteList_newEntAddr.Text;
            // 文字チェック
            //　長さチェック
            if (12 != strAdd.Length)
            {
                // Input must be exactly 12 characters; anything else is ignored without a message.
                return;
            }
            //　１６進数チェック（XXXXXXXXXXXXのX部分）
            foreach (char c in strAdd)
            {
                // Uri.IsHexDigit accepts 0-9, a-f and A-F, so mixed case passes here and is
                // upper-cased below.
                if (!Uri.IsHexDigit(c))
                {
                    return;
                }
            }

            //　NG文字列チェック（000000000000 と ffffffffffffの場合はNG）
            if (0 == string.Compare(strAdd, "000000000000")
                || 0 == string.Compare(strAdd, "ffffffffffff", ignoreCase : true))
            {
                // The all-zero and all-F values are rejected, the latter in any case; for example
                // "FFFFffffFFFF" is refused.
                return;
            }


            // Entries are stored upper-cased, so "00a0de123456" is added as "00A0DE123456" and is
            // then a duplicate of any upper-case copy; the same 1024 cap as the >> button applies.
            if (false == this.listBox_whiteList_entries.Items.Contains(strAdd.ToUpper())
                && 1024 > this.listBox_whiteList_entries.Items.Count)
            {
                this.listBox_whiteList_entries.Items.Add(strAdd.ToUpper());
            }
        }

        //-----------------------------------------------------
        // すべて削除ボタン
        //-----------------------------------------------------
        private void button_WhiteList_delAll_Click(object sender, RoutedEventArgs e)
        {
            // 許可リストをすべて削除
            this.listBox_whiteList_entries.Items.Clear();
        }

        //-----------------------------------------------------
        // 決定ボタン
        //-----------------------------------------------------
        private void button_Whitelist_SendWhiteList_Click(object sender, RoutedEventArgs e)
        {
            // 接続許可端末が未選択
            if (this.listBox_whiteList_entries.Items.Count == 0)
            {
                // An empty list is never sent; the user must keep at least one entry.
                MessageBox.Show("接続を許可する子器が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 入力不可
            this.IsEnabled = false;

            // 決定処理を実行
            mIsSendWLCompleted = false;
            // The window stays disabled until BgwCommand_SendWhiteListConfig_RunWorkerCompleted
            // re-enables it.
            SendWhiteListConfig();

        }

        //-----------------------------------------------------
        // 閉じるボタン
        //-----------------------------------------------------
        private void button_whiteList_close_Click(object sender, RoutedEventArgs e)
        {
            // ホワイトリスト設定画面を閉じる
            this.Close();
        }

        #endregion

        #endregion
    
        #region CANコマンド呼出処理

        #region ホワイトリスト情報取得

        /// <summary>
        /// Disables the edit and send buttons before the worker starts; only a successful read
        /// turns them back on.
        /// </summary>
        private void GetConfigParam()
        {
            //BackGroundWorkerの生成
            mBgwCommand = new BackgroundWorker();
            //途中でのキャンセル可能
            mBgwCommand.WorkerSupportsCancellation = true;
            //開始ボタンを押すと実行されるメソッド
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_GetConfigParam_DoWork);
            //コマンド実行完了時
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_RunWorkerCompleted);

            //ボタンを無効化
            SetControlState(false);

            //開始
            mBgwCommand.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread, so all list and status-window work goes through
        /// Dispatcher.Invoke.
        /// </summary>
        private void BgwCommand_GetConfigParam_DoWork(object sender, DoWorkEventArgs e)
        {
            string errMessage = "";

            //メッセージボックスを表示
            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報取得中", "親器ホワイトリストを取得しています…", false);
            // Waits half a second after opening the status window, before ARP and the commands
            // run.
            Thread.Sleep(500);

            // ARP送信
            Arp.PlcArpSetting(mNetID);

            // 接続端末一覧を設定
            this.Dispatcher.Invoke(new DelegateDisplayNodeList(DisplayNodeList));

            // 子機情報(変更情報)取得コマンド送信
            GetConAppParam getConAppParam = new GetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            // コマンド結果取得
            if (false == getConAppParam.Execute(""))
            {
                // On this failure, and on the record error below, SetControlState(true) is
                // skipped. The completion handler re-enables the window, but the edit and send
                // buttons stay disabled, so only get and close remain usable for a retry.
                errMessage = getConAppParam.GetErrorMessage(mNetID);
                MessageBox.Show(errMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                //ホワイトリスト取得
                GetConAppRecordParam getConAppRecordParam = new GetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // The return value of Execute is not used here; success is judged from
                // CommandErrorCode once the command is no longer busy.
                getConAppRecordParam.Execute("");

                // タイムアウトチェック
                while (getConAppRecordParam.IsBusy())
                {
                    // Waits in 500 ms steps until IsBusy turns false; the error code is read only
                    // after that.
                    System.Threading.Thread.Sleep(500);
                }
                // エラーコードが返却された
                if (Command.CommandError.Success != getConAppRecordParam.CommandErrorCode)
                {
                    errMessage = getConAppRecordParam.GetErrorMessage(mNetID);
                    MessageBox.Show(errMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // 接続端末等表示
                    this.Dispatcher.Invoke(new DelegateDisplayWhiteList(DisplayWhiteList),getConAppRecordParam);
                    // ボタン状態初期化
                    this.Dispatcher.Invoke(new DelegateSetControlState(SetControlState), true);
                }
            }

            // メッセージを閉じる
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            // The shared completion handler does not read this result, because any error has
            // already been shown.
            e.Result = errMessage;
        }

        /// <summary>
        /// Rebuilds the left list from the shared route list, keeping only terminal-type nodes of
        /// this net ID, and upper-cases each address.
        /// </summary>
        private void DisplayNodeList()
        {
            this.listBox_whiteList_connectedItems.Items.Clear();

            foreach (RouteInfo item in mDataIns.RouteInfoList)
            {
                if (item.netID == mNetID && RouteInfo.NodeType.Terminal == item.nodeType)
                    this.listBox_whiteList_connectedItems.Items.Add(item.MacAddr.ToUpper());
            }
        }

        //接続AP情報取得結果表示
        private void DisplayWhiteList(GetConAppRecordParam getConAppRecordParam)
        {
            // Replaces the right list with the device's stored whitelist, so unsent local edits
            // are discarded when the get button is pressed.
            this.listBox_whiteList_entries.Items.Clear();

            //応答内容をList<string>に積み込み
            foreach (GetConAppRecordParam.RESPONSE responseItem in getConAppRecordParam.ResponseList)
            {
                // Each response record can hold several addresses; all of them are flattened into
                // one list.
                foreach (GetConAppRecordParam.RESPONSE.PLC_MAC_ADDR addrItem in responseItem.PlcMacAddr)
                {
                    this.listBox_whiteList_entries.Items.Add(addrItem.PlcMacAddr.ToUpper());
                }
            }
        }

        //-----------------------------------------------------
        // コントロールの入力可/不可状態
        //-----------------------------------------------------
        private void SetControlState(bool canSend)
        {
            // Toggles the four edit buttons and the send button together; the get and close
            // buttons are not controlled here.
            if (canSend)
            {
                this.button_Whitelist_SendWhiteList.IsEnabled = true;

                this.button_WhiteList_addFromList.IsEnabled = true;
                this.button_WhiteList_delOne.IsEnabled = true;
                this.button_WhiteList_delAll.IsEnabled = true;
                this.button_WhiteList_addOne.IsEnabled = true;
            }
            else
            {
                this.button_Whitelist_SendWhiteList.IsEnabled = false;

                this.button_WhiteList_addFromList.IsEnabled = false;
                this.button_WhiteList_delOne.IsEnabled = false;
                this.button_WhiteList_delAll.IsEnabled = false;
                this.button_WhiteList_addOne.IsEnabled = false;
            }
        }

        #endregion

        #region ホワイトリスト情報設定

        //-----------------------------------------------------
        // 決定ボタン押下時の処理、各CANコマンドの呼出し
        //-----------------------------------------------------
        // ホワイトリスト情報決定
        private void SendWhiteListConfig()
        {
            // The list is built here on the UI thread, because the worker thread cannot read the
            // ListBox.
            List<string> whiteListData = new List<string>();
            // Passed as element 0 of the worker argument; the worker reads only element 1.
            Boolean isUpdateAll = false;

            //BackGroundWorkerの生成
            mBgwCommand = new BackgroundWorker();
            //途中でのキャンセル可能
            mBgwCommand.WorkerSupportsCancellation = true;
            //開始ボタンを押すと実行されるメソッド
            mBgwCommand.DoWork += new DoWorkEventHandler(BgwCommand_SendWhiteListConfig_DoWork);
            //コマンド実行完了時
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommand_SendWhiteListConfig_RunWorkerCompleted);

            //端末情報取得
            whiteListData = GetWhiteList();

            //開始
            mBgwCommand.RunWorkerAsync(new Object[] { isUpdateAll, whiteListData});
        }

        /// <summary>
        /// Order of steps: password check, ARP, record write, save, relock on generation 4 and
        /// above, then the optional reboot. A failed password check returns before any status
        /// window is opened.
        /// </summary>
        private void BgwCommand_SendWhiteListConfig_DoWork(object sender, DoWorkEventArgs e)
        {
            // Element 1 is the address list built by GetWhiteList.
            List<string> whiteListData = (List<string>)((Object[])e.Argument)[1];

            string errMessage = "";

            //パスワードチェック/////////////////////////
            if (false == CheckPassword())
            {
                // A non-empty result keeps the completion handler from marking the send complete
                // and closing the window.
                e.Result = "エラー";
                return ;
            }
            //////////////////////////////////////////

            // ARP送信
            Arp.PlcArpSetting(mNetID);

            //メッセージボックスを表示
            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報設定中", "親器ホワイトリストを設定しています…", false);
            Thread.Sleep(500);

            // 子機情報(変更情報)送信コマンド送信
            //  ホワイトリスト送信
            //  skfw_set_r終了要求
            SetConAppRecordParam setConAppRecordParam = new SetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // Sends the address list to the device; success is judged by CommandErrorCode after
            // the busy loop.
            setConAppRecordParam.Execute("", whiteListData);

            // タイムアウトチェック
            while (setConAppRecordParam.IsBusy())
            {
                // Same 500 ms polling as the read path; the loop ends only when IsBusy turns
                // false.
                System.Threading.Thread.Sleep(500);
            }
            // エラーコードが返却された
            if (Command.CommandError.Success != setConAppRecordParam.CommandErrorCode)
            {
                // エラーメッセージ表示
                errMessage = setConAppRecordParam.GetErrorMessage(mNetID);
                MessageBox.Show(errMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // 子機情報(変更情報)送信コマンド送信
                SetConAppParam setConAppParam = new SetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // Runs only after the records were written without error.
                if (false == setConAppParam.Execute("", true, "")) // 保存フラグはTrue
                {
                    // エラーメッセージ表示
                    errMessage = setConAppParam.GetErrorMessage(mNetID);
                    MessageBox.Show(errMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            //パスワードのロックを実行/////////////
            if (common.Check.Generation(mNetID) >= 4)
            {
                //ロックコマンド実行前再度ARP送信する。
                //不具合対応
                // ARP送信
                Arp.PlcArpSetting(mNetID);

                // Runs on generation 4 and above whether or not the write succeeded, and its
                // Execute result is not checked. It pairs with the unlock done in CheckPassword.
                LockMhpConappCmd lockMhpConappCmd = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                lockMhpConappCmd.Execute("");
            }
            ////////////////////////////////////////


            // メッセージを閉じる
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            // 完了メッセージ表示
            if (String.IsNullOrEmpty(errMessage))
            {
                // Success means that both the record write and the save returned no error message.
                mErrorClass = Define.ErrorClass.SuccessWhiteList;
                if (MessageBoxResult.Yes == MessageBox.Show("ホワイトリスト設定が完了しました。\r\n端末の再起動及び全更新を実施しますか？\r\n※ 設定は端末の再起動後に反映されます。\r\n※ 全更新では端末情報をすべて取得する為、処理に時間がかかります。\r\n　　また、全更新中は画面を操作できません。\r\n　　すべての機器の設定変更を完了してから再起動、全更新を実施することを\r\n　　お勧めします。", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    // 端末入替用更新処理実行フラグ設定/f-u_all
                    mIsUpdateAll = true;

                    //メッセージボックスを表示
                    this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "再起動中", "再起動しています…", false);

                    // Reset sets mErrorClass to SuccessReboot or FailedReboot, replacing
                    // SuccessWhiteList. The window still closes afterwards, because errMessage
                    // stays empty either way.
                    if (false == Reset())
                    {
                        // 端末入替用更新処理実行フラグ設定/f-u_all
                        mIsUpdateAll = false;
                    }
                    else
                    {
                        // After a successful reset, the "rebooting" status stays on screen for 7
                        // seconds before it closes.
                        System.Threading.Thread.Sleep(7000);
                    }

                    // メッセージを閉じる
                    this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                }
            }
            else
            {
                // A failed write or save is logged, and the window stays open for another attempt.
                mErrorClass = Define.ErrorClass.FailedWhiteList;
                Function.ExportErrorLog(mNetID, "ホワイトリスト設定の変更に失敗しました。");
            }
            
            e.Result = errMessage;
        }
        
        /// <summary>
        /// Runs on the UI thread once the send worker ends. It re-enables the window and releases
        /// the worker.
        /// </summary>
        private void BgwCommand_SendWhiteListConfig_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Reading e.Result rethrows if DoWork threw. The catch then ends the handler with the
            // window enabled and still open.
            try
            {
                // 入力可
                this.IsEnabled = true;

                // バックグランドワーカーを解放
                mBgwCommand.Dispose();

                // バックグランドワーカーをクリア
                mBgwCommand = null;

                // エラーコードがクリア
                if (String.IsNullOrEmpty((String)e.Result))
                {
                    // 設定変更を実施
                    mIsSendWLCompleted = true;

                    // ホワイトリスト設定画面を閉じる
                    this.Close();
                }
            }
            catch (Exception)
            {
            }
            
        }

        //接続端末情報取得
        private List<string> GetWhiteList()
        {
            // Copies the right list, leaving out any entry equal to the upper-cased net ID. For
            // example, with net ID "00a0de000001", the entry "00A0DE000001" is not sent.
            List<string> whiteListData = new List<string>();

            whiteListData.Clear();

            foreach (object item in this.listBox_whiteList_entries.Items)
            {
                if ((string)item != mNetID.ToUpper())
                    whiteListData.Add(item.ToString());
            }
            return whiteListData;
        }
        #endregion

        #endregion

        #region 共通メソッド

        //-----------------------------------------------------
        // コマンド実行後の後処理
        //-----------------------------------------------------
        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 入力可
            this.IsEnabled = true;

            // バックグランドワーカーを解放
            mBgwCommand.Dispose();

            // バックグランドワーカーをクリア
            mBgwCommand = null;
        }
        /// <summary>
        /// Returns true when sending may go ahead. On generations below 4 this is always true. On
        /// generation 4 and above it depends on the unlock response: result 0 shows a
        /// recommendation to set a password and continues, result 1 asks for the password, and any
        /// other value stops.
        /// </summary>
        private bool CheckPassword()
        {

            // The unlock and password prompt run for generation 4 and above, as does the lock at
            // the end of the send.
            if (common.Check.Generation(mNetID) >= 4)
            {
                // ARP送信
                Arp.PlcArpSetting(mNetID);

                //ロック状態を確認
                UnlockMhpConappCmd unlockCmd = new UnlockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // A failed unlock is recorded as FailedWhiteList and logged, and the caller stops
                // before any ARP or write.
                if (false == (unlockCmd.Execute("", "")))
                {
                    // エラーメッセージ表示
                    MessageBox.Show(unlockCmd.GetErrorMessage(mNetID), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    mErrorClass = Define.ErrorClass.FailedWhiteList;
                    Function.ExportErrorLog(mNetID, "ホワイトリスト設定の変更に失敗しました。");
                    return false;
                }
                // Result 0 lets the send continue without a password, after the information
                // message.
                if (unlockCmd.Response.Result == 0)
                {
                    MessageBox.Show("第三者による意図せぬ設定変更を防ぐため、パスワードの登録を推奨します。\n本ツールメニューの「パスワード設定」からパスワードをご登録ください。", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
                else if (unlockCmd.Response.Result == 1)
                {
                    // Dispatcher.Invoke blocks the worker until the modal dialog closes, so
                    // mPasswordWindow is set by the time it is read below.
                    this.Dispatcher.Invoke(
                            new Action(() =>
                            {
                                mPasswordWindow = new PasswordWindow();
                                mPasswordWindow.mProcClass = 3;
                                mPasswordWindow.mExplanation = "ホワイトリストを設定します。\n現在のパスワードを入力し、「設定」ボタンを押してください。";
                                // The dialog is given only this unit's net ID as its address list.
                                mPasswordWindow.mMacAddressList = new List<string> { mNetID };
                                mPasswordWindow.ShowDialog();
                            }
                        ));
                    // The dialog's mProcResult decides whether the send continues.
                    return mPasswordWindow.mProcResult;
                }
                // Unlock results other than 0 and 1 stop the send without a message.
                return false;
            }
            return true;

        }

        // 再起動
        private bool Reset()
        {
            // ARP送信
            Arp.PlcArpSetting(mNetID);

            // システム情報設定実行
            ResetSys resetSys = new ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            // The command is rejected in two cases: when Execute fails, and when the response
            // result is non-zero. Both cases show the same message with advice to check the
            // connection, record FailedReboot and write the same log line.
            if (false == resetSys.Execute(""))
            {
                // エラーメッセージ表示
                MessageBox.Show(resetSys.GetErrorMessage(mNetID) + "\r\n親器の接続状態を確認してから、もう一度再起動を実施してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                mErrorClass = Define.ErrorClass.FailedReboot;
                Function.ExportErrorLog(mNetID, "再起動に失敗しました。");
                return false;
            }
            else if (0 != resetSys.Response.Result)
            {
                // エラーメッセージ表示
                MessageBox.Show(resetSys.GetErrorMessage(mNetID) + "\r\n親器の接続状態を確認してから、もう一度再起動を実施してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                mErrorClass = Define.ErrorClass.FailedReboot;
                Function.ExportErrorLog(mNetID, "再起動に失敗しました。");
                return false;
            }
            else
            {
                // Only an accepted command with a zero result counts as a successful reboot.
                mErrorClass = Define.ErrorClass.SuccessReboot;
                return true;
            }
        }


        #region メッセージボックスの表示
        /// <summary>
        /// Creates a new modeless status window each time and hooks its Closed event, so closing it
        /// with cancel set can cancel the running worker.
        /// </summary>
        private void MessageStatusShow(string Title, string Message, bool Cancel)
        {
            mMessageStatusIns = new MessageStatus(Cancel);
            mMessageStatusIns.Closed += new EventHandler(this.MessageStatusWindow_Closed);
            mMessageStatusIns.ShowMessage(Title, Message);
            mMessageStatusIns.Show();
        }

        /// <summary>
        /// Does nothing when no status window is open.
        /// </summary>
        private void MessageStatusUpdate(string Message)
        {
            if (mMessageStatusIns != null)
                mMessageStatusIns.UpdateMessage(Message);
        }

        /// <summary>
        /// The null check and reset make a second call, or a call with no window open, do nothing.
        /// </summary>
        private void MessageStatusClose()
        {
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.Close();
                mMessageStatusIns = null;
            }
        }
        #endregion

        #endregion

    }
}
