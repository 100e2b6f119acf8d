/*
 * Runs two background jobs that send a reset or an initialize command to selected addresses, a log
 * replay that steps through saved CSV files, and the writer for those files. Both command jobs get
 * the route list for the selection and send to each listed node other than NetID and EtherAddress
 * in list order. Each hop group's failures go through FailedAdapterRetry's retry/skip/cancel
 * dialog, then NetID and EtherAddress are sent last, and a cancel stops all later sends. Outcomes
 * are kept per address in mDataIns.ErrorInfo: success clears the flag and failure adds it. Replay
 * groups file names by their 14-digit timestamp, numbers the groups from 1, and alternates a
 * display worker with an interval worker.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using RenroNor.common;

namespace RenroNor
{

    /// <summary>
    /// PLCTool_v3.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Fluent.RibbonWindow
    {
        #region リセットボタン押下時の処理

        /// <summary>
        /// Worker body of the reset job. The command is sent in route-list order, and NetID and
        /// EtherAddress are held back to the end. A failed reset is only retried once the hop label
        /// changes, so a whole hop group is retried together. e.Result stays null on the early
        /// return and is set to an empty string otherwise, so the completed handler treats both the
        /// same.
        /// </summary>
        private void MBgwCommand_Reset_DoWork(object sender, DoWorkEventArgs e)
        {
            // The caller packs the selected addresses, the parent address (NetID) and the
            // Ether-connected address, in that order, into one object array.
            object[] args = (object[])e.Argument;
            var selectedItems = (List<string>)args[0];
            var NetID = args[1] as string;
            var EtherAddress = args[2] as string;

            string result = "";
            int retryResult = 0;

            var resetFailedList = new List<string>();
            var resetCommandErrorList = new List<string>();
            var noRouteList = new List<string>();
            var CommandList = new List<RenroNor.common.RouteInfo>();
            var previousHop = "0";

            // UI work from this worker thread goes through Dispatcher.Invoke; the status dialog
            // stays up until the MessageStatusClose at the end label or on the early return.
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "再起動中", "再起動しています…", true);

            Thread.Sleep(500);

            // Only addresses in this list can be sent to. An empty list means nothing is
            // reachable, so every selected address gets FailedReboot and an error log line before
            // returning.
            CommandList = Function.GetResetRouteInfoList(NetID, selectedItems);
            if (CommandList.Count == 0)
            {
                Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

                foreach (var item in selectedItems)
                {
                    // The Contains check keeps FailedReboot from being added twice when an address
                    // fails again.
                    if (mDataIns.ErrorInfo[item].Contains(RenroNor.common.Define.ErrorClass.FailedReboot) == false)
                    {
                        mDataIns.ErrorInfo[item].Add(RenroNor.common.Define.ErrorClass.FailedReboot);
                    }

                    Function.ExportErrorLog(item, "再起動に失敗しました。");
                }
                return;
            }

            foreach (var item in selectedItems)
            {
                // Selected addresses with no entry in the route list are collected so the user can
                // decide whether to go on without them.
                if (CommandList.FindIndex(x => x.MacAddr == item) == -1)
                {
                    noRouteList.Add(item);
                }
            }

            if (noRouteList.Count > 0)
            {
                // The second button cancels the whole job, jumping to the end label with nothing
                // sent and nothing marked; continuing marks the unrouted addresses as failed
                // below.
                var user_result = (MessageExpander.Result)Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), "",
                    "選択された以下の端末はルートが形成されていないため、再起動されません。\r\n" +
                    "処理を継続しますか？",
                    "エラー端末一覧", string.Join("\r\n", noRouteList),
                    2, "続ける", "キャンセル", "");

                if (user_result == MessageExpander.Result.Btn2)
                {
                    goto end;
                }

                foreach (var item in noRouteList)
                {
                    if (mDataIns.ErrorInfo[item].Contains(RenroNor.common.Define.ErrorClass.FailedReboot) == false)
                    {
                        mDataIns.ErrorInfo[item].Add(RenroNor.common.Define.ErrorClass.FailedReboot);
                    }

                    Function.ExportErrorLog(item, "再起動に失敗しました。");
                }
            }

            // One command object serves every send. Execute is given no address, and the
            // Arp.PlcArpSetting call just before each Execute points it at the node in turn.
            RenroNor.command.ResetSys cmd = new RenroNor.command.ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            foreach (var cmdinfo in CommandList)
            {
                // Reset per entry, so a skip result from an earlier hop group does not linger;
                // only a cancel survives, because it leaves the loop at once.
                retryResult = 0;

                // The parent and the Ether-connected node are skipped here and reset after every
                // other node.
                if (cmdinfo.MacAddr != NetID && cmdinfo.MacAddr != EtherAddress)
                {
                    // previousHop holds the hop label of the previous node. It starts at "0", so the
                    // first node never triggers a retry because the failure list is still empty.
                    if (previousHop != cmdinfo.hop && resetCommandErrorList.Count > 0)
                    {
                        retryResult = FailedAdapterResetRetry(previousHop + "HOP目", ref resetCommandErrorList);
                        if (retryResult == 0)
                        {
                            // Result 0 means every address succeeded on retry and the retry has
                            // already emptied the list; a fresh list keeps the next group
                            // separate.
                            resetCommandErrorList = new List<string>();
                        }
                        else if (retryResult == 1)
                        {
                            // Skip: the addresses that still fail become final failures and the
                            // loop goes on with the next hop.
                            resetFailedList.AddRange(resetCommandErrorList);
                            resetCommandErrorList = new List<string>();
                        }
                        else if (retryResult == 2)
                        {
                            // Cancel: the still-failing addresses are recorded and the loop stops.
                            // retryResult stays 2, so the parent and Ether steps below are skipped
                            // too.
                            resetFailedList.AddRange(resetCommandErrorList);
                            resetCommandErrorList = new List<string>();
                            break;
                        }
                    }

                    // The hop is recorded before sending, so a failure on this node belongs to
                    // this hop's group.
                    previousHop = cmdinfo.hop;
                    RenroNor.common.Arp.PlcArpSetting(cmdinfo.MacAddr);

                    if (cmd.Execute("") == false)
                    {
                        resetCommandErrorList.Add(cmdinfo.MacAddr);
                    }
                    else
                    {
                        // A successful reset clears a FailedReboot flag left by an earlier
                        // attempt.
                        mDataIns.ErrorInfo[cmdinfo.MacAddr].Remove(RenroNor.common.Define.ErrorClass.FailedReboot);
                    }

                    // A 100 ms gap separates consecutive sends.
                    Thread.Sleep(100);
                }
            }

            // The last hop group has no following hop change, so its failures are retried here.
            // After a cancel the list was already emptied, so this block does not run again.
            if (resetCommandErrorList.Count > 0)
            {
                retryResult = FailedAdapterResetRetry(previousHop + "HOP目", ref resetCommandErrorList);
                if (retryResult == 0)
                {
                    resetCommandErrorList = new List<string>();
                }
                else if (retryResult == 1)
                {
                    resetFailedList.AddRange(resetCommandErrorList);
                    resetCommandErrorList = new List<string>();
                }
                else if (retryResult == 2)
                {
                    resetFailedList.AddRange(resetCommandErrorList);
                    resetCommandErrorList = new List<string>();
                }
            }

            // Skipped when the user cancelled in the loop or in the block above.
            if (retryResult != 2)
            {
                // The parent is only reset when it appears in the route list.
                if (CommandList.FindIndex(x => x.MacAddr == NetID) >= 0)
                {
                    RenroNor.common.Arp.PlcArpSetting(NetID);

                    List<string> MacAddrList_1 = new List<string>();
                    MacAddrList_1.Add(NetID);

                    if (cmd.Execute("") == false)
                    {
                        // The parent is retried alone under the label "親器". Skip or cancel both
                        // count it as failed, and a cancel here also sets retryResult to 2, which
                        // stops the Ether step.
                        retryResult = FailedAdapterResetRetry("親器", ref MacAddrList_1);
                        if (retryResult != 0)
                        {
                            resetFailedList.Add(NetID);
                        }
                    }
                    else
                    {
                        mDataIns.ErrorInfo[NetID].Remove(RenroNor.common.Define.ErrorClass.FailedReboot);
                    }

                    Thread.Sleep(100);
                }
            }

            // The Ether-connected node is reset only when an address was given and it is not the
            // parent. Unlike the parent, it is sent even when absent from the route list.
            if (retryResult != 2 && !string.IsNullOrEmpty(EtherAddress) && NetID != EtherAddress)
            {
                RenroNor.common.Arp.PlcArpSetting(EtherAddress);

                List<string> MacAddrList_1 = new List<string>();
                MacAddrList_1.Add(EtherAddress);

                if (cmd.Execute("") == false)
                {
                    retryResult = FailedAdapterResetRetry("Ether接続", ref MacAddrList_1);
                    if (retryResult != 0)
                    {
                        resetFailedList.Add(EtherAddress);
                    }
                }
                else
                {
                    mDataIns.ErrorInfo[EtherAddress].Remove(RenroNor.common.Define.ErrorClass.FailedReboot);
                }
            }

            // All final failures are shown in one message, then flagged FailedReboot and logged.
            if (resetFailedList.Count > 0)
            {
                MessageBox.Show("以下の端末は再起動されませんでした。\r\n" +
                                "接続状態をご確認の上、再起動を実施してください。\r\n" +
                                string.Join("\r\n", resetFailedList),
                                "再起動が完了していません", MessageBoxButton.OK, MessageBoxImage.Exclamation);

                foreach (var macaddr in resetFailedList)
                {
                    if (mDataIns.ErrorInfo[macaddr].Contains(RenroNor.common.Define.ErrorClass.FailedReboot) == false)
                    {
                        mDataIns.ErrorInfo[macaddr].Add(RenroNor.common.Define.ErrorClass.FailedReboot);
                    }

                    Function.ExportErrorLog(macaddr, "再起動に失敗しました。");
                }
            }

            // Reached by normal completion and by the cancel in the no-route dialog; both close
            // the status dialog.
            end:

            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = result;
        }

        /// <summary>
        /// When the run was not cancelled and returned no text, every row's check box and the
        /// header check box are cleared. In all cases the window is re-enabled, the shared
        /// mBgwCommand worker is released and set to null, and the data section is reloaded.
        /// </summary>
        private void MBgwCommand_Reset_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == false && string.IsNullOrEmpty((string)e.Result))
            {
                foreach (RouteInfo info in mNodeList)
                {
                    info.isChecked = false;
                }

                // Clearing ItemsSource before assigning mNodeList again makes the grid rebuild its
                // rows from the items with their cleared isChecked values.
                this.dataGrid_NodeList.ItemsSource = null;
                this.dataGrid_NodeList.ItemsSource = mNodeList;

                ((CheckBox)dataGrid_NodeList.Columns[0].Header).IsChecked = false;
            }
            this.IsEnabled = true; //画面操作を許可する
            mBgwCommand.Dispose();
            mBgwCommand = null;

            ReloadDataSection();
        }
        #endregion

        /// <summary>
        /// Worker body of the initialize job. Its flow matches the reset job, but a hop group is
        /// retried by looking ahead: after each send, failures are retried when the next entry has
        /// a different hop or this is the last entry. The argument array and result handling are
        /// the same as for reset.
        /// </summary>
        private void BgwCommand_Init_DoWork(object sender, DoWorkEventArgs e)
        {
            object[] args = (object[])e.Argument;
            var selectedItems = (List<string>)args[0];
            var NetID = args[1] as string;
            var EtherAddress = args[2] as string;

            string result = "";

            var SendOutList = new List<string>();
            var errorOutList = new List<string>();
            var errorList = new List<string>();
            var CommandList = new List<RouteInfo>();
            // Holds the result of the latest retry: 0 all succeeded, 1 skipped, 2 cancelled. A
            // value of 2 skips every later step.
            int failure_stage = 0;

            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "初期化中", "端末を初期化しています…", true);

            Thread.Sleep(500);

            // An empty route list marks every selected address FailedInitialization and returns
            // without sending anything.
            CommandList = Function.GetResetRouteInfoList(NetID, selectedItems);
            if (CommandList.Count == 0)
            {
                Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                foreach (var item in selectedItems)
                {
                    if (mDataIns.ErrorInfo[item].Contains(RenroNor.common.Define.ErrorClass.FailedInitialization) == false)
                    {
                        mDataIns.ErrorInfo[item].Add(RenroNor.common.Define.ErrorClass.FailedInitialization);
                    }
                    
                    Function.ExportErrorLog(item, "初期化に失敗しました。");
                }
                return;
            }

            foreach (var item in selectedItems)
            {
                if (CommandList.FindIndex(x => x.MacAddr == item) == -1)
                {
                    errorList.Add(item);
                }
            }

            if (errorList.Count > 0)
            {
                // The second button cancels the job before any command is sent; continuing marks
                // the unrouted addresses as failed.
                var user_result = (MessageExpander.Result)Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), "",
                    "選択された以下の端末はルートが形成されていないため、初期化されません。\r\n" +
                    "処理を継続しますか？",
                    "エラー端末一覧", string.Join("\r\n", errorList),
                    2, "続ける", "キャンセル", "");

                if (user_result == MessageExpander.Result.Btn2)
                {
                    goto end;
                }

                foreach (var item in errorList)
                {
                    if (mDataIns.ErrorInfo[item].Contains(RenroNor.common.Define.ErrorClass.FailedInitialization) == false)
                    {
                        mDataIns.ErrorInfo[item].Add(RenroNor.common.Define.ErrorClass.FailedInitialization);
                    }
                    
                    Function.ExportErrorLog(item, "初期化に失敗しました。");
                }
            }

            #region INIT
            for (var i = 0; i < CommandList.Count; i++)
            {
                var cmdinfo = CommandList[i];
                // beforeItemHop is this entry's hop; it is compared with the next entry's hop to
                // find the end of a hop group.
                var beforeItemHop = cmdinfo.hop;

                if (cmdinfo.MacAddr != NetID && cmdinfo.MacAddr != EtherAddress)
                {
                    if(SendInitializeCommand(cmdinfo.MacAddr) == false)
                    {
                        SendOutList.Add(cmdinfo.MacAddr);
                    }

                    // Example: hops "1","1","2". After entry 0 the next hop is "1", so there is no
                    // retry. After entry 1 the next hop is "2", so failures from both hop-1 nodes
                    // are retried as "1HOP目".
                    string currentItemHop = beforeItemHop;
                    if(i + 1 < CommandList.Count)
                    {
                        currentItemHop = CommandList[i + 1].hop;
                    }

                    if(beforeItemHop != currentItemHop || i + 1 == CommandList.Count)
                    {
                        if (SendOutList.Count > 0)
                        {
                            failure_stage = FailedAdapterInitRetry(beforeItemHop + "HOP目", ref SendOutList);
                            // On skip or cancel the still-failing addresses become final failures.
                            // On success the retry has already emptied SendOutList through the ref
                            // argument.
                            if(failure_stage == 1 || failure_stage == 2)
                            {
                                errorOutList.AddRange(SendOutList);
                                SendOutList = new List<string>();
                            }

                            // 再試行でも失敗に終わった場合
                            if (failure_stage == 2) break;
                        }
                    }

                    Thread.Sleep(100);
                }
            }

            // A cancel in the loop skips the parent and Ether steps.
            if(failure_stage != 2)
            {
                if (CommandList.FindIndex(x => x.MacAddr == NetID) >= 0)
                {
                    if (SendInitializeCommand(NetID) == false)
                    {
                        SendOutList.Add(NetID);
                    }

                    // SendOutList can still hold nodes whose group was never retried in the loop,
                    // for example when the entry after them was the parent with the same hop
                    // label. They are retried together with the parent under "親器".
                    if (SendOutList.Count > 0)
                    {
                        failure_stage = FailedAdapterInitRetry("親器", ref SendOutList);
                        if (failure_stage == 1 || failure_stage == 2)
                        {
                            errorOutList.AddRange(SendOutList);
                            SendOutList = new List<string>();
                        }
                    }

                    Thread.Sleep(100);
                }
            }

            // The Ether-connected node is initialized only when an address was given and it
            // differs from the parent; a cancel at the parent step prevents it.
            if(failure_stage != 2 && !string.IsNullOrEmpty(EtherAddress) && NetID != EtherAddress)
            {
                if(SendInitializeCommand(EtherAddress) == false)
                {
                    SendOutList.Add(EtherAddress);
                }

                if (SendOutList.Count > 0)
                {
                    failure_stage = FailedAdapterInitRetry("Ether", ref SendOutList);
                    if (failure_stage == 1 || failure_stage == 2)
                    {
                        errorOutList.AddRange(SendOutList);
                        SendOutList = new List<string>();
                    }
                }

                Thread.Sleep(100);
            }
            #endregion

            // The summary is shown only when something failed; the marking loop below does nothing
            // for an empty list.
            if(errorOutList.Count > 0)
            {
                MessageBox.Show("以下の端末は初期化されませんでした。\r\n" +
                                "接続状態をご確認の上、初期化を実施してください。\r\n" +
                                string.Join("\r\n", errorOutList),
                                "初期化が完了していません", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            // Each final failure gets FailedInitialization, added only once, plus an error log
            // line.
            foreach (var macaddr in errorOutList)
            {
                if (mDataIns.ErrorInfo[macaddr].Contains(RenroNor.common.Define.ErrorClass.FailedInitialization) == false)
                {
                    mDataIns.ErrorInfo[macaddr].Add(RenroNor.common.Define.ErrorClass.FailedInitialization);
                }

                Function.ExportErrorLog(macaddr, "初期化に失敗しました。");
            }

            end:

            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = result;
        }

        /// <summary>
        /// The same finishing steps as the reset job: clear the check boxes unless cancelled or a
        /// result text was set, re-enable the window, release mBgwCommand and reload.
        /// </summary>
        private void BgwCommand_Init_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Cancelled == false && string.IsNullOrEmpty((string)e.Result))
            {
                foreach (RouteInfo info in mNodeList)
                {
                    info.isChecked = false;
                }

                this.dataGrid_NodeList.ItemsSource = null;
                this.dataGrid_NodeList.ItemsSource = mNodeList;

                ((CheckBox)dataGrid_NodeList.Columns[0].Header).IsChecked = false;
            }
            this.IsEnabled = true; //画面操作を許可する
            mBgwCommand.Dispose();
            mBgwCommand = null;

            ReloadDataSection();
        }

        /// <summary>
        /// Builds the replay index from a list of file names. Names passing FileNameFormatCheck are
        /// grouped by their first 14 characters, the timestamp. Groups that cannot be played are
        /// dropped, and the rest are numbered from 1. On success the slider, position and replay
        /// fields are set; otherwise an error is shown. The window is re-enabled either way.
        /// </summary>
        private void CreateLogFileList(List<string> LogFiles, string DirectoryPath)
        {
            Dictionary<string, List<string>> LogFileCategory = new Dictionary<string, List<string>>();
            Dictionary<int, string> LogFileindex = new Dictionary<int, string>();

            //日付ごとにファイル名をDictionaryのListに格納
            //  ○ファイル名が日時14桁かつ拡張子を含めた長さが20桁
            //  ○決まった文字列("RT","MS","NC")を含んでいる
            //に該当するのみ再生対象とする

            var FileData = (from item in LogFiles where FileNameFormatCheck(item) == true select item);

            foreach (var item in FileData)
            {
                // Example: "01022024101500RT.csv" and "01022024101500MS.csv" share the key
                // "01022024101500".
                var Key = item.Substring(0, 14);

                if (LogFileCategory.ContainsKey(Key) == true)
                {
                    // A name listed twice is stored once, so duplicates do not inflate the group
                    // size used below.
                    if (LogFileCategory[Key].Contains(item) == false)
                    {
                        LogFileCategory[Key].Add(item);
                    }
                }
                else
                {
                    LogFileCategory.Add(Key, new List<string>());
                    LogFileCategory[Key].Add(item);
                }
            }

            string HeldMsFileName = "";
            List<string> DeleteKey = new List<string>();

            //同一日時のファイルが2件ある場合、その日時のMSファイルを保持する
            //同一日時のファイルが1件の場合、保持したMSファイルと組み合わせて再生対象とする
            //それ以外は再生対象外とする

            foreach (var item in LogFileCategory.Keys)
            {
                // The choice depends on key order. A one-file group borrows the MS name held from
                // the latest two-file group enumerated before it, so a one-file group seen before
                // any two-file group is dropped.
                switch (LogFileCategory[item].Count())
                {
                    case 1:
                        //MSファイルのみの場合は再生対象外
                        if (LogFileCategory[item].Any(FileName => FileName.Contains("MS")) == true)
                        {
                            DeleteKey.Add(item);
                        }
                        else if ("" != HeldMsFileName)
                        {
                            //保持しているMSファイルを組み合わせて再生できるようにする
                            LogFileCategory[item].Add(HeldMsFileName);
                        }
                        else
                        {
                            //組み合わせるMSファイルがない場合は再生対象外
                            DeleteKey.Add(item);
                        }
                        break;
                    case 2:
                        //この日時のMSファイル名を保持
                        HeldMsFileName = item + "MS.csv";
                        break;
                    default:
                        //それ以外の場合は再生できないキーとして保存
                        DeleteKey.Add(item);
                        break;
                }
            }

            //再生できないキーを削除
            foreach (var item in DeleteKey)
            {
                // Keys are removed after the loop because the dictionary cannot change while its
                // Keys are being enumerated.
                LogFileCategory.Remove(item);
            }

            //各キーに番号付けを行う
            int number = 1;
            // Positions run 1 to N in the order the dictionary enumerates the remaining keys;
            // SetLogNumber and the display worker use these numbers as keys.
            foreach (var item in LogFileCategory.Keys)
            {
                LogFileindex.Add(number, item);
                number++;
            }

            if (LogFileindex.Count() != 0 && LogFileCategory.Count() != 0)
            {
                // Position 0 is before the first file. The first play or jump step increments it
                // to 1, and the slider's maximum equals the number of playable groups.
                mLogFileNum = 0;
                this.SliderMoviePosition.Maximum = LogFileindex.Count();
                this.SliderMoviePosition.Value = 0;

                mLogReplayDatas = LogFileCategory;
                mLogFileIndex = LogFileindex;
                mLogReplayDirectoryPath = DirectoryPath;
                SetControlLogReplay(true);
                
            }
            else
            {
                MessageBox.Show("再生可能ファイルを取得できませんでした。もう一度フォルダを選択してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            this.IsEnabled = true;
        }

        /// <summary>
        /// Accepts a name only when it is exactly 20 characters and its first 14 parse as
        /// MMddyyyyHHmmss with the invariant culture. The name must also contain "MS", "RT" or "NC"
        /// somewhere. Example: "01022024101500RT.csv" passes; "13022024101500RT.csv" fails because
        /// month 13 does not parse. The last four characters are not checked beyond their length.
        /// </summary>
        private bool FileNameFormatCheck(string FileName)
        {
            bool Ret = false;
            var names = new String[] 
            {
                "MS",
                "RT",
                "NC"
            };

            if (FileName.Length == 20)
            {
                DateTime parsedDate;

                if (DateTime.TryParseExact(FileName.Substring(0,14), "MMddyyyyHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsedDate) == true
                    && names.Any(FileName.Contains) == true)
                {
                    Ret = true;
                }
            }

            return Ret;
        }

        /// <summary>
        /// Starts a replay step only when neither the display worker nor the interval worker
        /// exists. While either is running, the button code goes to SetLogReplayEvent instead of
        /// starting a second step.
        /// </summary>
        private void IsLogReplay(int PushButton)
        {
            //ボタン押下時リプレイ中または初回読み込み中の時にボタン押下できないよう対策
            if (null == mBgwCommandReplay && null == mBgwTimerReplay)
            {
                LogReplay(PushButton);
            }
            else
            {
                SetLogReplayEvent(PushButton);
            }
        }

        /// <summary>
        /// Runs one replay step for a button code. The state and icon are updated, controls are
        /// disabled, and the replay either ends or moves the position and starts the display
        /// worker. The worker's completion handler decides whether to end or wait for the next
        /// interval.
        /// </summary>
        private void LogReplay(int PushButton)
        {
            //リプレイ状態の更新
            LogReplayStateChange(PushButton);

            //表示データ更新中はUI操作不可にする
            ControlDisable(true);

            var LogFileCountData = mLogFileIndex.Count();
            //リプレイ状態と再生終了状態の確認
            if (false == IsContinueLogReplay(PushButton, LogFileCountData))
            {
                LogReplayEnd();
                return;
            }

            //再生位置を更新
            SetLogNumber(PushButton);
            SliderMoviePosition.Value = mLogFileNum;

            mBgwCommandReplay = new BackgroundWorker();
            mBgwCommandReplay.DoWork += new DoWorkEventHandler(BgwCommandReplay_Display_DoWork);
            mBgwCommandReplay.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommandReplay_Display_RunWorkerCompleted);
            mBgwCommandReplay.RunWorkerAsync();
        }

        /// <summary>
        /// Sets mMainWindowState, which the display completion handler reads: 2 is normal play, 3
        /// is fast play at half the interval, and 1 stops after the current display. Other codes
        /// leave the state as it was, so arrow keys or the slider during play do not stop it.
        /// </summary>
        private void LogReplayStateChange(int PushButton)
        {

            switch (PushButton)
            {
                //再生ボタン
                case 3:
                    button_Run_Pause.Icon = "./icons/Pause.png";
                    mMainWindowState = 2;
                    break;

                //60秒ジャンプボタン
                case 4:
                    button_Run_Pause.Icon = "./icons/Pause.png";
                    mMainWindowState = 3;
                    break;

                //一時停止
                case 6:
                //最初の再生ファイル位置で一時停止
                case 7:
                    button_Run_Pause.Icon = "./icons/Run.png";
                    mMainWindowState = 1;
                    break;

                //その他なし
                default:
                    break;
            }
        }

        /// <summary>
        /// Returns false for pause, and for play or the 60-second jump when the position already
        /// equals the last number. Every other case returns true. Example: with 10 files at
        /// position 10, play returns false and the replay ends instead of going to 11.
        /// </summary>
        private bool IsContinueLogReplay(int PushButton, int MaxLogNumber)
        {
            Boolean Ret = true;
            
            //一時停止
            if (PushButton == 6)
            {
                Ret = false;
            }
            else
            {
                //再生位置が一番右まできた場合
                if (mLogFileNum == MaxLogNumber)
                {
                    //押下したのが再生ボタンと60秒飛ばし
                    if (PushButton == 3 || PushButton == 4)
                    {
                        Ret = false;
                    }
                }
                else
                {
                    Ret = true;
                }
            }

            return Ret;
        }

        /// <summary>
        /// Positions are the 1-based keys of mLogFileIndex. Play, the 60-second jump and the right
        /// arrow add one, the left arrow subtracts one, code 7 goes to 1, and the slider code takes
        /// the slider value, raised to at least 1.
        /// </summary>
        private void SetLogNumber(int PushButton)
        {
            switch (PushButton)
            {
                case 3:  // 再生ボタン
                case 4:  // 60秒進む
                case 9:  // 右矢印キー
                    //次の再生データへ更新
                    mLogFileNum++;

                    break;
                case 8:  // 左矢印キー
                    //前の再生データへ更新
                    mLogFileNum--;
                    break;
                case 7:
                    //最初の再生ファイル位置へ移動
                    mLogFileNum = 1;
                    break;
                case 5:
                    //スライダの位置でボタン押下
                    // The slider also stops at 0, before the first file, which has no entry.
                    mLogFileNum = Math.Max(1, (int)this.SliderMoviePosition.Value);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Display worker: shows "更新中..." and waits 500 ms, then reads the files of the current
        /// position's group through GetLogReplayData. On success the result replaces
        /// mDataIns.RouteInfoList and the group's time is shown. The Boolean result tells the
        /// completion handler whether reading worked.
        /// </summary>
        private void BgwCommandReplay_Display_DoWork(object sender, DoWorkEventArgs e)
        {
            Boolean Ret = false;
            List<RouteInfo> ConvertRouteList = new List<RouteInfo>();
            
            Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "更新中...");
            Thread.Sleep(500);

            //再生位置から再生ファイルのキーを取得
            var getKey = mLogFileIndex[mLogFileNum];
            //再生ファイルのリストを取得
            var ReplayFiles = mLogReplayDatas[getKey];

            Ret = GetLogReplayData(ReplayFiles, ref ConvertRouteList);
            //オブジェクトに読み込みデータを格納
            if (true == Ret)
            {
                mDataIns.RouteInfoList = ConvertRouteList;
                UpdateDisplayList(getKey);
            }

            e.Result = Ret;
        }

        /// <summary>
        /// Runs on the UI thread after each display step. It redraws the topology tab, the canvas
        /// and the node grid from mDataIns.RouteInfoList. Then it ends the replay or starts the
        /// interval worker, and in both cases releases mBgwCommandReplay.
        /// </summary>
        private void BgwCommandReplay_Display_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            //失敗でリストのクリア
            if (false == (Boolean)e.Result)
            {
                // After a failed read the list is cleared, so the views below are drawn empty and
                // no topology tab is added.
                mDataIns.RouteInfoList.Clear();
                StatusBarSubShow("ログファイル読み込み失敗");
            }

            TabPanel_Topology.Items.Clear();

            if (0 < mDataIns.RouteInfoList.Count)
            {
                var TabItem = new TabItem();
                TabItem.Header = mDataIns.RouteInfoList[0].MacAddr;
                // The same ScrollViewer_Topology is placed in the new tab after the old tabs are
                // removed. The tab is titled with the first entry's address.
                TabItem.Content = ScrollViewer_Topology;

                TabPanel_Topology.Items.Add(TabItem);
                TabPanel_Topology.SelectedIndex = 0;
            }

            Canvas_topology.Clear();
            Canvas_topology.DstMAC = mDataIns.DstMAC;
            Canvas_topology.IsTwoway = IsTwoWay;
            Canvas_topology.Show(mDataIns.RouteInfoList);

            this.mNodeList = new ObservableCollection<RouteInfo>(mDataIns.RouteInfoList);
            dataGrid_NodeList.ItemsSource = mNodeList;

            ((CheckBox)dataGrid_NodeList.Columns[0].Header).IsChecked = false;
            // Two-way data shows columns 5 and 6 and hides column 4; one-way data does the
            // opposite.
            if (IsTwoWay == true)
            {
                dataGrid_NodeList.Columns[4].Visibility = Visibility.Collapsed;
                dataGrid_NodeList.Columns[5].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[6].Visibility = Visibility.Visible;

            }
            else
            {
                dataGrid_NodeList.Columns[4].Visibility = Visibility.Visible;
                dataGrid_NodeList.Columns[5].Visibility = Visibility.Collapsed;
                dataGrid_NodeList.Columns[6].Visibility = Visibility.Collapsed;
            }

            //再生終了状態の判定　一時停止押下時の判定
            if (1 == mMainWindowState)
            {
                // Pause or go-to-first set state 1, so the replay ends after showing this file.
                LogReplayEnd();
                goto end;
            }

            //再生終了状態の判定　最後のファイルまで読み込みが終了した判定
            if (mLogFileIndex.Count() == mLogFileNum && mOccuredEvent == 0)
            {
                LogReplayEnd();
                goto end;
            }

            //更新間隔の取得
            int ReplayInterval = mDataIns.UpdateInterval;

            if (3 == mMainWindowState)
            {
                //60秒送りの場合は更新間隔を半分にする
                ReplayInterval = ReplayInterval / 2;
            }

            //更新間隔の経過を待つ
            mBgwTimerReplay = new BackgroundWorker();
            mBgwTimerReplay.DoWork += new DoWorkEventHandler(BgwCommandReplay_WatchTimer_DoWork);
            mBgwTimerReplay.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BgwCommandReplay_WatchTimer_RunWorkerCompleted);
            // The interval is passed as the worker's argument; while this worker exists,
            // IsLogReplay routes button presses to SetLogReplayEvent.
            mBgwTimerReplay.RunWorkerAsync(ReplayInterval);
        // Both the ending path and the continuing path release the display worker, so IsLogReplay
        // can see it as null.
        end:
            mBgwCommandReplay.Dispose();
            mBgwCommandReplay = null;
        }

        /// <summary>
        /// Turns a group key into the status-bar time. Example: "01022024101500" becomes
        /// "2024/01/02 10:15:00". ParseExact succeeds here because every key passed the same format
        /// check in FileNameFormatCheck. The call runs on the display worker, hence
        /// Dispatcher.Invoke.
        /// </summary>
        private void UpdateDisplayList(string GetDate)
        {
            DateTime dt = DateTime.ParseExact(GetDate, "MMddyyyyHHmmss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
            string NowDateTime = dt.ToString("yyyy/MM/dd HH:mm:ss");
            //時間を更新
            Dispatcher.Invoke(new DelegateStatusBarSubShow(StatusBarSubShow), NowDateTime);
        }

        private bool CreateLogFile(List<RouteInfo> RouteInfo, string NowDateTime, string FilePath)
        {
            // No file is written for an empty list, or when the first entry is a terminal; the
            // result is false then, as it is when a file can't be written.
            if (0 == RouteInfo.Count()) return false;
            // Terminal(子機)の場合は、ログファイルを作成しない。
            if (RouteInfo[0].nodeType == RenroNor.common.RouteInfo.NodeType.Terminal)
                return false;
            // 親機(Master)の場合は、ログファイルを作成する。
            return CreateLogFile_Route(RouteInfo, NowDateTime, FilePath);
        }

        /// <summary>
        /// Builds one 15-column row per route entry but keeps only rows for Terminal nodes, and
        /// writes them as the RT file. The MS file is written only while mIsMultiContUpdate is
        /// false, only after the RT file succeeds, and its result then becomes the return value.
        /// Any exception returns false.
        /// </summary>
        private bool CreateLogFile_Route(List<RouteInfo> RouteInfo, string NowDateTime, string FilePath)
        {
            // 正常終了フラグを初期化
            var Success = false;
            // 親機MACアドレス.
            string DefParentMacAddr = "";
            
            try
            {
                //ファイル内容作成処理開始
                //ROUTEINFOのCSVファイルを内存で作成
                List<string> CSVRouteHeader = new List<string>
                {
                    "NodeID"
                    ,"cost"
                    ,"LcOutgoing"
                    ,"LcIncoming"
                    ,"recv_cnt"
                    ,"hop"
                    ,"1hopNodeID"
                    ,"2hopNodeID"
                    ,"3hopNodeID"
                    ,"4hopNodeID"
                    ,"5hopNodeID"
                    ,"6hopNodeID"
                    ,"7hopNodeID"
                    ,"8hopNodeID"
                    ,"9hopNodeID"
                };

                //Listのリスト
                List<List<string>> CSVRouteBody = new List<List<string>>();

                //データを格納
                foreach (var item in RouteInfo)
                {
                    //List生成 Listのリストに格納する為
                    List<string> InBodyData = new List<string>();

                    string HopValue;
                    string RouteTemp;

                    InBodyData.Add(item.MacAddr);
                    InBodyData.Add(item.routeCost.ToString());
                    InBodyData.Add(item.TxPhyrate.ToString());
                    InBodyData.Add(item.RxPhyrate.ToString());
                    // The recv_cnt column is written as 5 for every row.
                    InBodyData.Add("5");

                    //親機（Master）の情報
                    HopValue = item.hop;
                    // An entry with an empty hop is taken as the parent. Its address becomes the
                    // value for the MS file, with the last such entry winning, and its hop is
                    // written as "0".
                    if ("" == HopValue)
                    {
                        //親機MACアドレスの取得
                        DefParentMacAddr = item.MacAddr;

                        HopValue = "0";
                    }
                    InBodyData.Add(HopValue);

                    //ルート情報
                    RouteTemp = item.route1;
                    // An empty route slot is filled so every row keeps all nine route columns and
                    // lines up with the header.
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route2;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route3;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route4;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route5;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route6;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route7;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route8;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    RouteTemp = item.route9;
                    if ("" == RouteTemp) RouteTemp = "000000000000";
                    InBodyData.Add(RouteTemp);

                    //Terminalの場合、Listに格納する
                    if (item.nodeType == RenroNor.common.RouteInfo.NodeType.Terminal)
                        CSVRouteBody.Add(InBodyData);

                }

                //RouteInfo
                string FileNameRT = FilePath + "\\" + NowDateTime + "RT.csv";
                Success = CreateCSVFile(FileNameRT, CSVRouteHeader, CSVRouteBody);

                //MSTファイルの出力
                if (false == mIsMultiContUpdate)
                {
                    if (true == Success)
                    {
                        //MSTファイルはRTファイル出力成功時のみ出力
                        string FileNameMST = FilePath + "\\" + NowDateTime + "MS.csv";
                        Success = CreateMstFile(FileNameMST, DefParentMacAddr);
                        //ログファイルを作成済みとしてフラグをTrueに設定
                        mIsMultiContUpdate = true;
                    }
                }

            }
            catch
            {
                Success = false;
            }
            return Success;
        }

        /// <summary>
        /// Writes a header line and the body rows as comma-separated lines ending in CRLF, in the
        /// EncodingText encoding, replacing any existing file. The whole text is built in memory
        /// and written once. It returns false when CreateDirectory does not return true or when any
        /// exception occurs.
        /// </summary>
        private bool CreateCSVFile(string FilePath, List<string> Header, List<List<string>> Body)
        {
            bool ret = false;
            try
            {
                if (true == CreateDirectory(FilePath))
                {

                    using (StreamWriter Sw = new StreamWriter(FilePath, false, System.Text.Encoding.GetEncoding(EncodingText)))
                    {
                        //ヘッダー部分の生成， 文字連結の性能向上のためStringBuilderを使う
                        //最終列では","をつけない
                        
                        StringBuilder buff = new StringBuilder();

                        // Commas follow every column before the header's last index. Example: with
                        // 15 header columns, LastColumn is 14, so items 0 to 13 get a comma and
                        // item 14 ends the line.
                        int LastColumn = Header.Count() - 1;
                        int ColumnCount = 0;
                        int Line = 0;

                        foreach (string item in Header)
                        {
                            buff.Append(item);
                            if (ColumnCount < LastColumn)
                            {
                                buff.Append(",");
                            }

                            ColumnCount++;
                        }
                        buff.Append("\r\n");

                        //各行一つ分のデータが入ってるため　行として一塊の処理
                        if (0 != Body.Count())
                        {
                            foreach (List<string> Row in Body)
                            {

                                ColumnCount = 0;
                                foreach (string item in Row)
                                {
                                    buff.Append(item);
                                    if (ColumnCount < LastColumn)
                                    {
                                        buff.Append(",");
                                    }
                                    ColumnCount++;
                                }
                                buff.Append("\r\n");
                                Line++;

                                // Line is counted after each row is written, so at most
                                // MaxEntryNum rows are written. Example: with MaxEntryNum 3, rows
                                // 1 to 3 are written and then the loop stops.
                                if (MaxEntryNum <= Line)
                                {
                                    break;
                                }
                            }
                        }

                        // 文字データをストリームに書き込み
                        Sw.Write(buff.ToString());

                        // ストリーム変更を即時反映させる
                        Sw.Flush();
                    }

                    ret = true;
                }
            }
            catch
            {
                ret = false;
            }

            return ret;
        }

        #region 再起動・初期化の再試行

        /// <summary>
        /// 端末を初期化する（ARPを対象端末に向けてから送信）
        /// </summary>
        private bool SendInitializeCommand(string MacAddr)
        {
            Arp.PlcArpSetting(MacAddr);
            // A new command object is made for each call. Success clears FailedInitialization for
            // the address, while failure leaves ErrorInfo as it was for the caller to record.
            var cmd = new RenroNor.command.InitialDefaultWithReset(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            if (!cmd.Execute("", 0x00))
            {
                return false;
            }
            mDataIns.ErrorInfo[MacAddr].Remove(RenroNor.common.Define.ErrorClass.FailedInitialization);
            return true;
        }

        //0：再試行時に成功
        //1：スキップ
        //2：キャンセル
        private int FailedAdapterResetRetry(string Hop, ref List<string> FailedMacAddrList)
        {
            var cmd = new RenroNor.command.ResetSys(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            return FailedAdapterRetry(Hop, "再起動", ref FailedMacAddrList, MacAddr =>
            {
                Arp.PlcArpSetting(MacAddr);
                if (!cmd.Execute(""))
                {
                    return false;
                }
                mDataIns.ErrorInfo[MacAddr].Remove(RenroNor.common.Define.ErrorClass.FailedReboot);
                return true;
            });
        }

        //0：再試行時に成功（リストは空になる）
        //1：スキップ
        //2：キャンセル
        private int FailedAdapterInitRetry(string Hop, ref List<string> FailedMacAddrList)
        {
            // Passing SendInitializeCommand as the send step makes a successful retry clear
            // FailedInitialization exactly as a first attempt does.
            return FailedAdapterRetry(Hop, "初期化", ref FailedMacAddrList, SendInitializeCommand);
        }

        /// <summary>
        /// 失敗した端末への再試行・スキップ・キャンセルの確認を、全端末が成功するか中断するまで繰り返す。
        /// リストには失敗し続けている端末だけが残る。
        /// </summary>
        private int FailedAdapterRetry(string Hop, string Operation, ref List<string> FailedMacAddrList, Func<string, bool> Send)
        {
            // Each round shows the still-failing addresses with three buttons. The second button
            // returns 1 (skip), and any result other than the first button returns 2 (cancel). The
            // first button resends to every listed address once.
            while (true)
            {
                var res = (MessageExpander.Result)Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), "エラー",
                    string.Format("{0}端末の{1}に失敗しました。\n接続状態を確認してから再実行してください。", Hop, Operation),
                    "エラー端末一覧", string.Join("\r\n", FailedMacAddrList), 3, "再試行", "スキップ", "キャンセル");
                if (res == MessageExpander.Result.Btn2)
                {
                    return 1;
                }
                if (res != MessageExpander.Result.Btn1)
                {
                    return 2;
                }

                // Only failed sends stay in the list, and through ref the caller sees the shorter
                // list. Example: [A, B] with A succeeding and B failing leaves [B], and the dialog
                // is shown again for B.
                FailedMacAddrList = FailedMacAddrList.Where(MacAddr => !Send(MacAddr)).ToList();
                if (FailedMacAddrList.Count == 0)
                {
                    // An empty list means every address succeeded, so the caller gets 0 and has
                    // nothing left to record.
                    return 0;
                }
            }
        }

        #endregion
    }
}
