/*
 * A WPF window that writes a connection master address into the whitelist of selected terminals of
 * one network, reads a terminal's current address back, and can then reboot the terminals it
 * changed. Every device command runs on a BackgroundWorker held in mBgwCommand. That worker calls
 * back to the UI thread through Dispatcher.Invoke for status windows, modal error dialogs and the
 * password window, and it blocks until each dialog is answered. The window stays disabled from a
 * button click until the matching RunWorkerCompleted handler runs. After a send, an empty worker
 * result sets mIsSendWLCompleted and closes the window, and that flag suppresses the
 * unsaved-changes prompt in Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
using RenroNor.common;
using RenroNor.command;

namespace RenroNor
{
    public partial class TrmWhiteList : Window
    {
        /// <summary>
        /// The network ID given to the constructor. It is matched against RouteInfo.netID when
        /// listing terminals, and Reset also compares it with route MAC addresses to find the
        /// master unit and reset it last.
        /// </summary>
        string mNetID = "";

        /// <summary>
        /// The Data object from Data.GetInstance. It supplies RouteInfoList, EtherList and the
        /// DstIP/DstPort/SrcPort triple passed to every command object built in this class.
        /// </summary>
        Data mDataIns = Data.GetInstance;


        /// <summary>
        /// Set to true only right before the window closes itself after a send. Window_Closing
        /// skips its confirmation prompt while this is true, and the send button clears it again.
        /// </summary>
        private bool mIsSendWLCompleted;                                            // ホワイトリスト設定フラグ

        /// <summary>
        /// Set to true when the user accepts the reboot prompt after a successful send. It is reset
        /// to false if Reset returns false.
        /// </summary>
        public bool mIsUpdateAll;                                                   // 全更新フラグ
        /// <summary>
        /// The latest outcome per terminal MAC address. The whitelist step writes FailedWhiteList
        /// or SuccessWhiteList, and the reboot step later overwrites an entry with SuccessReboot or
        /// FailedReboot, so the final value reflects the last stage that touched that address.
        /// </summary>
        public Dictionary<string, Define.ErrorClass> ErrorInfo = new Dictionary<string, Define.ErrorClass>();

        /// <summary>
        /// The single active worker. GetValue and SetValue each replace it with a new instance, and
        /// the completion handlers dispose it and set it back to null.
        /// </summary>
        private BackgroundWorker mBgwCommand = null;                                // バックグランドワーカー
        /// <summary>
        /// These delegates let worker-thread code run the status, error and expander dialog methods
        /// through Dispatcher.Invoke. The ones with a return type pass the dialog's result back to
        /// the blocked worker.
        /// </summary>
        private delegate void DelegateMessageStatusShow(string Title, string Message, bool Cancel);
        private delegate void DelegateMessageStatusClose();
        private delegate void DelegateMessageStatusUpdate(string Message);
        private delegate MessageError.Result DelegateMessageErrorShow(string Title, string Message);
        private delegate MessageExpander.Result DelegateMessageExpanderShow(string Tilte, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content);


        /// <summary>
        /// Replaced on every MessageStatusShow and set to null by MessageStatusClose, so updating
        /// or closing when no status window is open does nothing.
        /// </summary>
        private MessageStatus mMessageStatusIns;                                    // リザルトウィンドウ
        private MessageError mMessageErrorIns;                                      //　エラーウィンドウ
        private MessageExpander mMessageExpanderIns;                                // エラーウィンドウ
        private List<byte> mMasterNodeID = new List<byte>();

        private delegate void DelegateShowPasswordWindow(List<string> MacAddressList);
        private PasswordWindow mPasswordWindow;                                     // パスワードウィンドウ

        private delegate void DelegateSetRouteInfo(GetRouteInfo getRouteInfo);
        private delegate void DelegateSetConAppParam(GetConAppParam getConAppParam, GetConAppRecordParam getConAppRecordParam);

        /// <summary>
        /// The net ID is stored before InitializeComponent, and Window_Loaded reads it later.
        /// </summary>
        public TrmWhiteList( string netID)
        {
            mNetID = netID;
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With no net ID there is no current master address to copy, so the button that fills
            // the field from mNetID is disabled.
            if (string.IsNullOrEmpty(mNetID))
            {
                button_TrmWhiteList_getCurrentMstAddr.IsEnabled = false;
            }
            else
            {
                button_TrmWhiteList_getCurrentMstAddr.IsEnabled = true;
            }

            // Only routes that belong to this network and have the Terminal node type are listed,
            // with their MAC address in upper case. These strings become the targets for both get
            // and send.
            foreach (RouteInfo RouteInfo in mDataIns.RouteInfoList)
            {
                if ((mNetID == RouteInfo.netID) && (RouteInfo.NodeType.Terminal == RouteInfo.nodeType))
                {
                    listBox_TrmWhiteList_NodeList.Items.Add(RouteInfo.MacAddr.ToUpper());
                }
            }
        }

        /// <summary>
        /// The user is asked to confirm only when no send has completed. Answering No cancels the
        /// close and keeps the window open.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!mIsSendWLCompleted)
            {
                if (MessageBox.Show("設定ボタンを押下せずに本画面を終了する場合、\r\n設定は反映されません。終了しますか？", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Reading works on exactly one terminal. No selection and multiple selections each show
        /// their own error and start no worker.
        /// </summary>
        private void button_TrmWhiteList_Get_Click(object sender, RoutedEventArgs e)
        {
            if (listBox_TrmWhiteList_NodeList.SelectedItems.Count == 1)
            {
                // The window stays disabled until BgwCommand_RunWorkerCompleted re-enables it.
                this.IsEnabled = false;
                GetValue(listBox_TrmWhiteList_NodeList.SelectedItem.ToString());
            }
            else if (listBox_TrmWhiteList_NodeList.SelectedItems.Count == 0)
            {
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show("複数の端末設定値を一度に取得することはできません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Button_TrmWhiteList_clrMstAddr_Click(object sender, RoutedEventArgs e)
        {
            textBox_TrmWhiteList_ConMstAddr.Clear();
        }

        private void button_TrmWhiteList_getCurrentMstAddr_Click(object sender, RoutedEventArgs e)
        {
            // Colons are removed and the text is upper-cased, so "aa:bb:cc:dd:ee:ff" becomes
            // "AABBCCDDEEFF".
            textBox_TrmWhiteList_ConMstAddr.Text = Regex.Replace(mNetID, ":", string.Empty).ToUpper();
        }

        /// <summary>
        /// Sending needs at least one selected terminal and an address that passes Check.MacAddr.
        /// Each failed check shows its own error box and returns without starting a worker.
        /// </summary>
        private void button_TrmWhiteList_Send_Click(object sender, RoutedEventArgs e)
        {
            if (listBox_TrmWhiteList_NodeList.SelectedItems.Count != 0)
            {
                if (Check.MacAddr(textBox_TrmWhiteList_ConMstAddr.Text, false))
                {
                    List<string> CmdSendList = new List<string>();

                    // Selected list items are the upper-cased MAC strings added in Window_Loaded.
                    // ToString passes them through as they are.
                    foreach (object obj in listBox_TrmWhiteList_NodeList.SelectedItems)
                    {
                        CmdSendList.Add(obj.ToString());
                    }

                    // 後続処理が続く場合
                    if (0 < CmdSendList.Count)
                    {
                        this.IsEnabled = false;                                         // 子画面

                        // 文言調整
                        string ConMstAddr = "";
                        // An empty field leaves ConMstAddr as an empty string, and that string is
                        // still sent as the single whitelist entry.
                        if (0 < textBox_TrmWhiteList_ConMstAddr.Text.Length)
                        {
                            ConMstAddr = textBox_TrmWhiteList_ConMstAddr.Text;
                        }

                        // The flag is cleared before the worker starts, so closing the window
                        // during or after a failed send still asks for confirmation.
                        mIsSendWLCompleted = false;
                        // The window is enabled again only in BgwCommand_SetValue_RunWorkerCompleted.
                        SetValue(CmdSendList, ConMstAddr);
                    }
                }
                else
                {
                    MessageBox.Show("「接続先親器アドレス」のフォーマットが正しくありません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void button_TrmWhiteList_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // ========== サブウィンドウ関連メソッド ==========
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            // Runs when the status window closes. Only a close that the user cancelled requests
            // cancellation, and only while a worker is still busy. The send loop polls
            // CancellationPending between terminals and before showing error dialogs.
            if (((MessageStatus)sender).IsCancel == true)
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

        /// <summary>
        /// A new status window is created on each call and its Closed event is wired to
        /// MessageStatusWindow_Closed. The Cancel argument is passed to the MessageStatus
        /// constructor, and the send path is the only caller that passes true.
        /// </summary>
        private void MessageStatusShow(string Tilte, string Message, bool Cancel)
        {
            mMessageStatusIns = new MessageStatus(Cancel);
            mMessageStatusIns.Closed += new EventHandler(this.MessageStatusWindow_Closed);
            mMessageStatusIns.ShowMessage(Tilte, Message);
            mMessageStatusIns.Show();
        }

        private void MessageStatusUpdate(string Message)
        {
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.UpdateMessage(Message);
            }
        }

        /// <summary>
        /// Closing raises Closed before the field is set to null.
        /// </summary>
        private void MessageStatusClose()
        {
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.Close();
                mMessageStatusIns = null;
            }
        }

        /// <summary>
        /// Shown modally, so Dispatcher.Invoke in the worker returns only after the user picks a
        /// result. The set loop acts on Abort, Continue and AllContinue.
        /// </summary>
        private MessageError.Result MessageErrorShow(string Title, string Message)
        {
            mMessageErrorIns = new MessageError();
            mMessageErrorIns.ShowMessage(Title, Message);
            mMessageErrorIns.ShowDialog();
            return mMessageErrorIns.MessageErrorResult;
        }

        /// <summary>
        /// Shown modally with up to three buttons. FailedAdapterResetRetry reads Btn1 as retry and
        /// Btn2 as skip, and treats any other result as cancel.
        /// </summary>
        private MessageExpander.Result MessageExpanderShow(string Title, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content)
        {
            mMessageExpanderIns = new MessageExpander();
            mMessageExpanderIns.SetMessage(Title, Message, ExpanderHeader, ExpanderMessage);
            mMessageExpanderIns.SetButton(ButtonNum, Button1Content, Button2Content, Button3Content);
            mMessageExpanderIns.ShowDialog();
            return mMessageExpanderIns.MessageExpanderResult;
        }

        // ========== Get ==========

        private void GetValue(string TerminalMacAddr)
        {
            // The read worker gets no WorkerSupportsCancellation. Its completion handler only
            // re-enables the window and releases the worker.
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.DoWork += new DoWorkEventHandler(this.BgwCommand_GetValue_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwCommand_RunWorkerCompleted);
            mBgwCommand.RunWorkerAsync(TerminalMacAddr);
        }

        /// <summary>
        /// Runs on the worker thread and takes the terminal MAC address as its argument. It first
        /// reads the connection-app record, and only if that succeeds reads the connection-app
        /// parameters; the UI field is filled only when both succeed.
        /// </summary>
        private void BgwCommand_GetValue_DoWork(object sender, DoWorkEventArgs e)
        {
            string MacAddr = (string)e.Argument;
            string ErrMessage = "";

            // ローディング
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報取得中", "子器ホワイトリストを取得しています…", false);
            Thread.Sleep(500);

            // Throughout this class, Arp.PlcArpSetting is called with a device's address right
            // before commands are sent to that device.
            Arp.PlcArpSetting(MacAddr);

            //GetConAppRecordのコマンドを送信
            GetConAppRecordParam getConAppRecordParam = new GetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // The record command runs asynchronously. The loop polls IsBusy every 500 ms and has
            // no timeout of its own, then checks CommandErrorCode.
            getConAppRecordParam.Execute("");

            while (getConAppRecordParam.IsBusy())
            {
                System.Threading.Thread.Sleep(500);
            }
            if (getConAppRecordParam.CommandErrorCode != Command.CommandError.Success)
            {
                ErrMessage = getConAppRecordParam.GetErrorMessage(MacAddr);
                MessageBox.Show(ErrMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                GetConAppParam getConAppParam = new GetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // Unlike the record command, GetConAppParam.Execute returns its success directly
                // as a bool.
                if (!getConAppParam.Execute(""))
                {
                    ErrMessage = getConAppParam.GetErrorMessage(MacAddr);
                    MessageBox.Show(ErrMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // The text box may only be touched on the UI thread, so SetConAppParam is
                    // marshalled through the dispatcher with both command objects.
                    Dispatcher.Invoke(new DelegateSetConAppParam(SetConAppParam), getConAppParam, getConAppRecordParam);
                }
            }

            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose), null);
            // The error text is stored as the result, but BgwCommand_RunWorkerCompleted does not
            // look at it.
            e.Result = ErrMessage;
        }

        /// <summary>
        /// Only the first PlcMacAddr of the first record response is shown. An empty ResponseList
        /// or an empty address list clears the field, because MacAddr stays "".
        /// </summary>
        private void SetConAppParam(GetConAppParam getConAppParam, GetConAppRecordParam getConAppRecordParam)
        {
            string MacAddr = "";

            if (getConAppRecordParam.ResponseList.Count > 0 && getConAppRecordParam.ResponseList[0].PlcMacAddr.Count > 0)
            {
                MacAddr = getConAppRecordParam.ResponseList[0].PlcMacAddr[0].PlcMacAddr.ToString();
            }

            textBox_TrmWhiteList_ConMstAddr.Text = MacAddr.ToUpper();
        }

        // ========== Set ==========

        private void SetValue(List<string> CmdSendList, string MasterMacAddr)
        {
            // The write worker supports cancellation. Its argument packs the target list and the
            // address into an object array, which BgwCommand_SetValue_DoWork unpacks by position:
            // index 0 is the list and index 1 is the string.
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += new DoWorkEventHandler(this.BgwCommand_SetValue_DoWork);
            mBgwCommand.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.BgwCommand_SetValue_RunWorkerCompleted);
            mBgwCommand.RunWorkerAsync(new object[] { CmdSendList, MasterMacAddr });
        }

        /// <summary>
        /// For each target, the record command writes the address, then SetConAppParam is executed;
        /// a target succeeds only if both steps succeed. Generation 4+ terminals are locked again,
        /// and if anything succeeded the user may reboot those terminals. The returned string
        /// decides whether the completion handler closes the window.
        /// </summary>
        private void BgwCommand_SetValue_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] Args = (object[])e.Argument;
            List<string> CmdSendList = (List<string>)Args[0];
            string MasterMacAddr = (string)Args[1];

            string ErrMessage = "";
            List<string> TargetMacAddrList = new List<string>();

            // A failed password check returns the non-empty "エラー" result, so the window stays
            // open. On success, TargetMacAddrList may be a subset of the selection, namely the
            // addresses whose password matched.
            if (!CheckPassword(CmdSendList, out TargetMacAddrList))
            {
                e.Result = "エラー";
                return;
            }

            // ローディング
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報設定中", "子器ホワイトリストを設定しています…", true);
            Thread.Sleep(500);

            // Both command objects are created once and reused for every target in the loop.
            SetConAppRecordParam cSetRecordCmd = new SetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            SetConAppParam cSetParamCmd = new SetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            List<string> SuccessMacAddressList = new List<string>();
            List<string> FailedMacAddressList = new List<string>();

            bool isErrorDisplay = true;

            foreach (string TargetMacAddr in TargetMacAddrList)
            {
                Arp.PlcArpSetting(TargetMacAddr);
                // The whitelist is written as a one-element list holding MasterMacAddr. The
                // command is polled until IsBusy is false, as in the read path.
                cSetRecordCmd.Execute("", new List<string> { MasterMacAddr });

                while (cSetRecordCmd.IsBusy())
                {
                    Thread.Sleep(500);
                }
                // A failed record write is logged, recorded in ErrorInfo and added to the failed
                // list. The parameter command is then not sent for that terminal.
                if (cSetRecordCmd.CommandErrorCode != Command.CommandError.Success)
                {
                    ErrorInfo[TargetMacAddr] = Define.ErrorClass.FailedWhiteList;
                    Function.ExportErrorLog(TargetMacAddr, "ホワイトリスト設定の変更に失敗しました。");
                    FailedMacAddressList.Add(TargetMacAddr);

                    ErrMessage = cSetRecordCmd.GetErrorMessage(TargetMacAddr);

                    // 第4世代以降は一旦ブロード時点のパスワードを維持するためにコマンドロック
                    if (3 < Check.Generation(TargetMacAddr))
                    {
                        // Generation is compared with 3, so the lock is sent to generation 4 and
                        // later. The final loop after this one locks every target of that
                        // generation again.
                        Arp.PlcArpSetting(TargetMacAddr);
                        LockMhpConappCmd passlockCmd = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                        passlockCmd.Execute("");
                    }

                    // With several targets the user picks how to proceed. With a single target
                    // only a message box is shown.
                    if (1 < TargetMacAddrList.Count)
                    {
                        if (isErrorDisplay)
                        {
                            // A pending cancel stops the loop before another modal dialog is
                            // shown, and e.Cancel makes the completion handler treat the run as
                            // finished.
                            if (mBgwCommand.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }

                            // Abort breaks out of the loop, but the lock loop and the summary
                            // below still run. AllContinue turns off further dialogs, so later
                            // failures fall through to the cancellation check at the end of the
                            // loop.
                            MessageError.Result messageErrorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", ErrMessage);
                            if (messageErrorResult == MessageError.Result.Abort)
                            {
                                break;
                            }
                            else if (messageErrorResult == MessageError.Result.Continue)
                            {
                                // Continue skips the cancellation check at the bottom of this
                                // iteration. A pending cancel is then seen before the next dialog
                                // or after the next terminal.
                                continue;
                            }
                            else if (messageErrorResult == MessageError.Result.AllContinue)
                            {
                                isErrorDisplay = false;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // With one target, continue ends the loop because there is no next
                        // element.
                        MessageBox.Show(ErrMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        continue;
                    }
                }
                else
                {
                    // Reached only when the record write succeeded. Failure handling mirrors the
                    // record branch but uses no continue, so it always reaches the cancellation
                    // check below.
                    if (!cSetParamCmd.Execute("", true, ""))
                    {
                        ErrorInfo[TargetMacAddr] = Define.ErrorClass.FailedWhiteList;
                        Function.ExportErrorLog(TargetMacAddr, "ホワイトリスト設定の変更に失敗しました。");
                        ErrMessage = cSetParamCmd.GetErrorMessage(TargetMacAddr);
                        FailedMacAddressList.Add(TargetMacAddr);

                        // 第4世代以降は一旦ブロード時点のパスワードを維持するためにコマンドロック
                        if (3 < Check.Generation(TargetMacAddr))
                        {
                            Arp.PlcArpSetting(TargetMacAddr);
                            LockMhpConappCmd passlockCmd = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                            passlockCmd.Execute("");
                        }

                        if (1 < TargetMacAddrList.Count)
                        {
                            if (isErrorDisplay)
                            {
                                if (mBgwCommand.CancellationPending)
                                {
                                    e.Cancel = true;
                                    break;
                                }
                                MessageError.Result messageErrorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", ErrMessage);
                                if (messageErrorResult == MessageError.Result.Abort)
                                {
                                    break;
                                }
                                else if (messageErrorResult == MessageError.Result.AllContinue)
                                {
                                    isErrorDisplay = false;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(ErrMessage, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                    else
                    {
                        // Only terminals whose two commands both succeeded are offered for reboot.
                        ErrorInfo[TargetMacAddr] = Define.ErrorClass.SuccessWhiteList;
                        SuccessMacAddressList.Add(TargetMacAddr);
                    }
                }

                // Checked after every terminal, so a cancel takes effect at the next terminal
                // boundary.
                if (mBgwCommand.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
            }

            // Runs even after an abort or a cancel and goes over all targets, including those
            // never reached. It relocks every generation 4+ terminal after the loop.
            foreach (string TargetMacAddr in TargetMacAddrList)
            {
                // 第4世代以降は一旦ブロード時点のパスワードを維持するためにコマンドロック
                if(3 < Check.Generation(TargetMacAddr))
                {
                    Arp.PlcArpSetting(TargetMacAddr);
                    LockMhpConappCmd passlockCmd = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    passlockCmd.Execute("");
                }
            }

            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose), null);

            // If at least one terminal succeeded, ErrMessage is cleared, so the window closes
            // afterwards whatever the user answers here.
            if (0 < SuccessMacAddressList.Count)
            {
                ErrMessage = "";
                string EOLMessage = "ホワイトリスト設定が完了しました。\r\n端末の再起動及び全更新を実施しますか？";
                if(0 < FailedMacAddressList.Count)
                {
                    // Failed addresses follow the heading, one per line, each indented by two
                    // ideographic spaces.
                    EOLMessage += "\r\n※ コマンド送信に失敗した以下の端末は再起動されません。\r\n\u3000\u3000" + string.Join("\r\n\u3000\u3000", FailedMacAddressList);
                }
                EOLMessage += "\r\n※ 設定は端末の再起動後に反映されます。" +
                    "\r\n※ 全更新では端末情報をすべて取得する為、処理に時間がかかります。" +
                    "\r\n\u3000\u3000また、全更新中は画面を操作できません。" +
                    "\r\n\u3000\u3000すべての機器の設定変更を完了してから再起動、全更新を実施することを" +
                    "\r\n\u3000\u3000お勧めします。";

                if (MessageBoxResult.Yes == MessageBox.Show(EOLMessage, "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question))
                {
                    mIsUpdateAll = true;
                    Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "再起動中", "再起動しています…", false);
                    
                    // The status window stays open for the whole reboot sequence, and Reset shows
                    // its own retry dialogs on top of it.
                    if(!Reset(SuccessMacAddressList))
                    {
                        mIsUpdateAll = false;
                    }
                    else
                    {
                        // The 7-second pause runs only after a Reset that returned true, before
                        // the status window closes.
                        Thread.Sleep(7000);
                    }


                    Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose), null);
                }
            }
            else
            {
                // With no successes, ErrMessage still holds the last command error, so the
                // non-empty result keeps the window open for another try.
                if (FailedMacAddressList.Count == TargetMacAddrList.Count)
                {
                    MessageBox.Show("すべての端末のコマンド送信に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }

            e.Result = ErrMessage;
        }


        /// <summary>
        /// Re-enables the window and releases the worker before looking at the outcome. The
        /// surrounding catch swallows any exception raised while closing.
        /// </summary>
        private void BgwCommand_SetValue_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                this.IsEnabled = true;
                mBgwCommand.Dispose();
                mBgwCommand = null;
                // A worker that threw shows its error and keeps the window open.
                if (e.Error != null)
                {
                    // An exception in DoWork can leave the status window open, so it is closed
                    // here before the error is shown.
                    MessageStatusClose();
                    MessageBox.Show(e.Error.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // An empty Result marks the send as complete and closes the window. A cancelled
                // worker carries no result, and it counts as empty.
                else if (e.Cancelled || string.IsNullOrEmpty((string)e.Result))
                {
                    mIsSendWLCompleted = true;
                    Close();
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// The completion handler for the read worker. It does no result or error handling.
        /// </summary>
        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.IsEnabled = true;
            mBgwCommand.Dispose();
            mBgwCommand = null;
        }

        /// <summary>
        /// Sends an unlock command with empty arguments to each generation 4+ terminal. A response
        /// Result of 1 sets IsLocked and stops the scan. Any command failure shows a warning and
        /// returns false. When locked, the password window decides both the return value and which
        /// addresses remain as targets.
        /// </summary>
        private bool CheckPassword(List<string> MacAddressList, out List<string> TargetMacAddrList)
        {
            bool IsLocked = false;
            // Without a lock, the output is the same list instance as the input, unfiltered.
            TargetMacAddrList = MacAddressList;

            // ローディング
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "パスワード確認中", "パスワードの設定情報を確認しています...", false);

            foreach (string MacAddr in MacAddressList)
            {
                if (3 < Check.Generation(MacAddr))
                {
                    Arp.PlcArpSetting(MacAddr);
                    UnlockMhpConappCmd cmd = new UnlockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    if (!cmd.Execute("",""))
                    {
                        Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose), null);
                        MessageBox.Show(cmd.GetErrorMessage(MacAddr), "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return false;
                    }
                    else
                    {
                        if (cmd.Response.Result == 1)
                        {
                            IsLocked = true;
                            break;
                        }
                    }
                }
            }

            // ローディングを閉じる
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose), null);

            if (IsLocked)
            {
                // The password window must be created and shown on the UI thread. ShowDialog
                // blocks until it closes, so its fields are ready when Invoke returns to the
                // worker.
                Dispatcher.Invoke(new Action(() =>
                {
                    mPasswordWindow = new PasswordWindow();
                    mPasswordWindow.mProcClass = 3;
                    mPasswordWindow.mExplanation = "ホワイトリストを設定します。\n現在のパスワードを入力し、「設定」ボタンを押してください。"; //説明文を挿入
                    mPasswordWindow.mMacAddressList = MacAddressList;
                    mPasswordWindow.ShowDialog();
                }));

                // mMatchPwAddrList replaces the target list, so only addresses whose password
                // matched are sent the whitelist.
                TargetMacAddrList = mPasswordWindow.mMatchPwAddrList;
                return mPasswordWindow.mProcResult;

            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Reboots the given terminals in the route order returned by
        /// Function.GetResetRouteInfoList, holding back the master (mNetID) and the first listed
        /// Ether-connected terminal until the end. Failures are grouped by hop and offered for
        /// retry, skip or cancel. It returns false on an empty route list, a cancel, or when every
        /// route failed; skipped failures still return true.
        /// </summary>
        private bool Reset(List<string> MacAddressList)
        {
            bool isComplete = true;

            List<RouteInfo> routeInfoList = new List<RouteInfo>();
            List<string> FailedMacAddressList = new List<string>();
            List<string> FailedMacAddressListOneHop = new List<string>();

            string ETHERMACAddr = "";
            string hopNumber = "0";
            int Result = 0;
            routeInfoList = Function.GetResetRouteInfoList(mNetID, MacAddressList);
            
            // Without routes nothing can be reset. Every requested address is logged as a reboot
            // failure.
            if (routeInfoList.Count == 0)
            {
                foreach (string MacAddr in MacAddressList)
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.FailedReboot;
                    Function.ExportErrorLog(MacAddr, "再起動に失敗しました。");
                }                
                return false;
            }

            // Takes the first EtherList entry that is also being reset. It is reset after the
            // master, so the master is reset before the Ether-connected terminal.
            foreach (string MacAddr in mDataIns.EtherList)
            {
                if (MacAddressList.Contains(MacAddr))
                {
                    ETHERMACAddr = MacAddr;
                    break;
                }
            }

            ResetSys cReset = new ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            //端末リセット
            foreach (RouteInfo row in routeInfoList)
            {
                Result = 0;

                // Rows for the master and the Ether terminal are skipped here and handled after
                // the loop.
                if (row.MacAddr != mNetID && row.MacAddr != ETHERMACAddr)
                {
                    // Failures are collected per run of consecutive rows with the same hop. For
                    // example, with hops "2","2","1", a failure on the first row is retried, under
                    // the label "2HOP目", when the row with hop "1" is reached.
                    if (hopNumber != row.hop && 0 < FailedMacAddressListOneHop.Count)
                    {
                        Result = FailedAdapterResetRetry(hopNumber + "HOP目", ref FailedMacAddressListOneHop);

                        if (Result == 0)
                        {
                            FailedMacAddressListOneHop = new List<string>();
                        }
                        else if (Result == 1)
                        {
                            // The retry helper replaced the list through ref with the addresses
                            // that still fail, so only those are recorded as failed.
                            FailedMacAddressList.AddRange(FailedMacAddressListOneHop);
                            FailedMacAddressListOneHop = new List<string>();
                        }
                        else if (Result == 2)
                        {
                            FailedMacAddressList.AddRange(FailedMacAddressListOneHop);
                            FailedMacAddressListOneHop = new List<string>();
                            isComplete = false;

                            // After a cancel, every route whose hop is lower than the failed hop
                            // is also counted as failed, and the loop stops.
                            foreach (RouteInfo routeInfo in routeInfoList)
                            {
                                if (int.Parse(hopNumber) > int.Parse(routeInfo.hop))
                                {
                                    FailedMacAddressList.Add(routeInfo.MacAddr);
                                }
                            }
                            break;
                        }
                    }
                    // hopNumber always names the hop of the last row sent, which is the label used
                    // when its failures are retried.
                    hopNumber = row.hop;

                    Arp.PlcArpSetting(row.MacAddr);

                    if (!cReset.Execute(""))
                    {
                        FailedMacAddressListOneHop.Add(row.MacAddr);
                    }
                    else
                    {
                        ErrorInfo[row.MacAddr] = Define.ErrorClass.SuccessReboot;
                    }

                    // A 100 ms pause follows each reset command.
                    System.Threading.Thread.Sleep(100);
                }
            }

            // Retries failures left from the last hop group, which no hop change triggered inside
            // the loop.
            if(Result != 2)
            {
                if (0 < FailedMacAddressListOneHop.Count)
                {
                    Result = FailedAdapterResetRetry(hopNumber + "HOP目", ref FailedMacAddressListOneHop);
                    if (Result == 0)
                    {
                        FailedMacAddressListOneHop = new List<string>();
                    }
                    else if (Result == 1)
                    {
                        FailedMacAddressList.AddRange(FailedMacAddressListOneHop);
                        FailedMacAddressListOneHop = new List<string>();
                    }
                    else if (Result == 2)
                    {
                        FailedMacAddressList.AddRange(FailedMacAddressListOneHop);
                        FailedMacAddressListOneHop = new List<string>();
                        isComplete = false;

                        foreach (RouteInfo routeInfo in routeInfoList)
                        {
                            if (int.Parse(hopNumber) > int.Parse(routeInfo.hop))
                            {
                                FailedMacAddressList.Add(routeInfo.MacAddr);
                            }
                        }
                    }
                }
            }
            

            if (Result != 2)
            {
                // 親器を再起動
                int index = routeInfoList.FindIndex(x => x.MacAddr == mNetID);
                // The master is reset only if it appears in the route list. A cancel on an earlier
                // hop skips this whole block.
                if (0 <= index)
                {
                    Arp.PlcArpSetting(mNetID);
                    List<string> macAddrList = new List<string> { mNetID };
                    if (!cReset.Execute(""))
                    {
                        // A one-element list labelled "親器" goes to the retry dialog. Any result
                        // other than a successful retry counts the master as failed.
                        Result = FailedAdapterResetRetry("親器", ref macAddrList);
                        if (Result != 0)
                        {
                            FailedMacAddressList.Add(mNetID);
                        }
                    }
                    else
                    {
                        ErrorInfo[mNetID] = Define.ErrorClass.SuccessReboot;
                    }
                    System.Threading.Thread.Sleep(100);
                }


                // Ether接続端末を再起動
                if (Result != 2 && !string.IsNullOrEmpty(ETHERMACAddr) && mNetID != ETHERMACAddr)
                {
                    // Reached only if no earlier retry was cancelled and an Ether terminal other
                    // than the master was found.
                    Arp.PlcArpSetting(ETHERMACAddr);

                    List<string> macAddrList = new List<string> { ETHERMACAddr };

                    if (!cReset.Execute(""))
                    {
                        Result = FailedAdapterResetRetry("Ether接続", ref macAddrList);
                        if (Result != 0)
                        {
                            FailedMacAddressList.Add(ETHERMACAddr);
                        }
                    }
                    else
                    {
                        ErrorInfo[ETHERMACAddr] = Define.ErrorClass.SuccessReboot;
                    }
                }
            }

            // The Ether-terminal retry can also return 2, so the cancel state is checked once more
            // here.
            if (Result == 2)
            {
                isComplete = false;
            }

            if (0 < FailedMacAddressList.Count)
            {
                // When the failed count equals the route count, the whole reboot is reported as
                // failed and the method returns false. Otherwise it shows a warning listing the
                // addresses and keeps the current return value.
                if (FailedMacAddressList.Count == routeInfoList.Count)
                {
                    MessageBox.Show("再起動に失敗しました。\r\n接続状態を確認してから、もう一度再起動を実施してください。", "", MessageBoxButton.OK, MessageBoxImage.Error);
                    isComplete = false;
                }
                else
                {
                    MessageBox.Show("以下の端末は再起動されませんでした。\r\n接続状態をご確認の上、再起動を実施してください。\r\n" + string.Join("\r\n", FailedMacAddressList), "再起動が完了していません", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                foreach (string MacAddr in FailedMacAddressList)
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.FailedReboot;
                    Function.ExportErrorLog(MacAddr, "再起動に失敗しました。");
                }
            }
            return isComplete;
        }


        //0：再試行時に成功
        //1：再試行時に一つでも失敗
        //2：キャンセル
        private int FailedAdapterResetRetry(string Hop, ref List<string> FailedMacAddrList)
        {
            // Shows the expander dialog with the failed addresses until the user stops retrying or
            // every address has reset. Each retry narrows the caller's list through ref to the
            // addresses that failed again.
            int ret = 0;
            ResetSys cReset = new ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            MessageExpander.Result res;
            while (true)
            {
                ret = 0;
                // The three buttons are passed in order "再試行", "スキップ", "キャンセル". Btn1 is the only
                // result that retries.
                res = (MessageExpander.Result)Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), "エラー", string.Format("{0}端末の再起動に失敗しました。\n接続状態を確認してから再実行してください。",Hop), "エラー端末一覧", string.Join("\r\n", FailedMacAddrList), 3, "再試行", "スキップ", "キャンセル");
                if (res != MessageExpander.Result.Btn1)
                {
                    break;
                }

                List<string> failedMacAddressList = new List<string>();
                foreach (string MacAddr in FailedMacAddrList)
                {
                    Arp.PlcArpSetting(MacAddr);
                    if (!cReset.Execute(""))
                    {
                        failedMacAddressList.Add(MacAddr);
                    }
                    else
                    {
                        ErrorInfo[MacAddr] = Define.ErrorClass.SuccessReboot;
                    }
                }
                // If every address reset, res is still Btn1 and the method returns 0. Otherwise
                // the next dialog lists only the addresses that failed again.
                if (failedMacAddressList.Count == 0)
                {
                    break;
                }
                //Failed端末リストを再起動失敗時にかぶせる
                FailedMacAddrList = failedMacAddressList;
            }
            // Btn2 gives 1. Any other non-Btn1 result, including a dialog closed without a button,
            // gives 2.
            if (res == MessageExpander.Result.Btn2)
            {
                ret = 1;
            }
            else if (res != MessageExpander.Result.Btn1)
            {
                ret = 2;
            }
            return ret;
        }
    }
}
