/*
 * Manages a password on a set of devices identified by MAC address, in one of four modes:
 * register, change, delete or check. The caller picks the mode with mProcClass before the window
 * loads. Each action first checks the input on the UI thread. Register, change and delete then
 * start a BackgroundWorker, whose DoWork calls CheckPasswordSetting to unlock each device with the
 * current password and collect the devices that accept it. The worker then sends a password
 * command to each accepted device, records each outcome in ErrorInfo and mSuccessMacAddrList, and
 * reports counts in a progress window; one completion handler reads mProcResult to decide whether
 * to close the dialog or re-enable it. Check mode instead runs CheckPasswordSetting directly on
 * the UI thread and stores the accepted addresses in mMatchPwAddrList.
 */
using RenroNor.command;
using RenroNor.common;
using RenroNor.control;
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Documents;
using System.Threading;
using System.Windows.Threading;
using System.ComponentModel;
using System.Text.RegularExpressions;

namespace RenroNor
{
    /// <summary>
    /// PasswordWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class PasswordWindow : Window
    {
        /// <summary>
        /// Values for mProcClass. Window_Loaded and the click handlers branch on them, and any
        /// value other than the first three gets check-mode behaviour.
        /// </summary>
        public const int PROC_CLASS_REG = 0;
        public const int PROC_CLASS_CHG = 1;
        public const int PROC_CLASS_DEL = 2;
        public const int PROC_CLASS_CHK = 3;

        /// <summary>
        /// Instruction texts for the first three modes. Check mode shows mExplanation instead of
        /// any of these constants.
        /// </summary>
        public const string EXPLANATION_REGISTER = "新しいパスワードを設定します。\n下記を入力し、「設定」ボタンを押してください。";
        public const string EXPLANATION_CHANGE = "現在のパスワードを変更します。\n下記を入力し、「設定」ボタンを押してください。";
        public const string EXPLANATION_DELETE = "現在のパスワードを削除します。\n下記を入力し、「削除」ボタンを押してください。";
        public const string EXPLANATION_WHITELIST_CHECK = "ホワイトリストを設定します。\n現在のパスワードを入力し、「設定」ボタンを押してください。";

        /// <summary>
        /// Settings instance from Data.GetInstance; its DstIP, DstPort and SrcPort address every
        /// command this class sends.
        /// </summary>
        Data mDataIns = Data.GetInstance;

        /// <summary>
        /// Must be set before the window loads, because Window_Loaded lays out the controls from it
        /// only once.
        /// </summary>
        public int mProcClass = 0;
        /// <summary>
        /// Devices on which the set or clear command succeeded. Each worker run replaces it with a
        /// new list.
        /// </summary>
        public List<string> mSuccessMacAddrList = new List<string> { };
        /// <summary>
        /// Outcome flag written by the workers and CheckPassword. The completion handler and
        /// button_Setting_Click read it to decide whether to close the window.
        /// </summary>
        public bool mProcResult = false;
        public bool mIsProcessing = false;
        public string mExplanation = "";

        private BackgroundWorker mBgwCommand;  // バックグラウンド処理(コマンド実行処理)

        /// <summary>
        /// Devices to process, supplied by the caller. CheckPasswordSetting walks it in order.
        /// </summary>
        public List<string> mMacAddressList = new List<string> { };
        /// <summary>
        /// Filled only by CheckPassword, from the accepted list that CheckPasswordSetting returns.
        /// </summary>
        public List<string> mMatchPwAddrList = new List<string> { };   // パスワードが一致したMACアドレス

        public string Message = "";
        /// <summary>
        /// Per-device outcome keyed by MAC address. A later write for the same address replaces the
        /// earlier one, so the entry reflects the last attempt.
        /// </summary>
        public Dictionary<string, Define.ErrorClass> ErrorInfo = new Dictionary<string, Define.ErrorClass> { };

        /// <summary>
        /// Created by ShowProgressMessage. The set worker reads its IsCancel after each device and
        /// the delete worker reads it before each device.
        /// </summary>
        private ProgressMessage mProgressMessage;  // メッセージウィンドウ
        /// <summary>
        /// Status window shown while passwords are checked. MessageStatusClose sets it to null, so
        /// repeated close calls do nothing.
        /// </summary>
        private MessageStatus mMessageStatusIns;

        /// <summary>
        /// These delegate types let code on the worker thread marshal window and message-box calls
        /// to the UI thread through Dispatcher.Invoke, which waits for the call to finish and
        /// returns its result.
        /// </summary>
        delegate void DelegateShowProgressMessage(string Title, string Message, int Max);
        delegate void DelegateUpdateProgressMessage(string Message, int Num);
        delegate void DelegateCloseProgressMessage();
        delegate MessageBoxResult DelegateShowMessageBox(string Message
                                                       , string Title
                                                       , MessageBoxButton Button
                                                       , MessageBoxImage Image);
        delegate void DelegateMessageStatusShow(string Title
                                              , string Message
                                              , bool Cancel);
        delegate void DelegateMessageStatusUpdate(string Message);
        delegate void DelegateMessageStatusClose();
        delegate MessageError.Result DelegateErrorMessageShow(string Title
                                                            , string Message);

        public PasswordWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Lays out the dialog for the mode in mProcClass. It sets the height (and in check mode
        /// the width), the instruction text, which input grid is visible, and whether the Setting
        /// or the Delete button is offered.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (mProcClass == PROC_CLASS_REG)
            {
                // パスワード新規設定
                this.Height = 250;
                textBlock_Explanation.Text = EXPLANATION_REGISTER;

                grid_RegisterPassword.Visibility = Visibility.Visible;
                grid_ChangePassword.Visibility = Visibility.Collapsed;
                grid_DeletePassword.Visibility = Visibility.Collapsed;

                button_Setting.Visibility = Visibility.Visible;
                button_Delete.Visibility = Visibility.Collapsed;
            }
            else if (mProcClass == PROC_CLASS_CHG)
            {
                // パスワード変更
                this.Height = 290;
                textBlock_Explanation.Text = EXPLANATION_CHANGE;

                grid_RegisterPassword.Visibility = Visibility.Collapsed;
                grid_ChangePassword.Visibility = Visibility.Visible;
                grid_DeletePassword.Visibility = Visibility.Collapsed;

                button_Setting.Visibility = Visibility.Visible;
                button_Delete.Visibility = Visibility.Collapsed;
            }
            else if (mProcClass == PROC_CLASS_DEL)
            {
                // パスワード削除
                this.Height = 200;
                textBlock_Explanation.Text = EXPLANATION_DELETE;

                grid_RegisterPassword.Visibility = Visibility.Collapsed;
                grid_ChangePassword.Visibility = Visibility.Collapsed;
                grid_DeletePassword.Visibility = Visibility.Visible;

                button_Setting.Visibility = Visibility.Collapsed;
                button_Delete.Visibility = Visibility.Visible;
            }
            else
            {
                // パスワード確認
                this.Height = 200;
                this.Width = 350;
                textBlock_Explanation.Text = mExplanation;

                grid_RegisterPassword.Visibility = Visibility.Collapsed;
                grid_ChangePassword.Visibility = Visibility.Collapsed;
                grid_DeletePassword.Visibility = Visibility.Collapsed;
                grid_CheckPassword.Visibility = Visibility.Visible;

                button_Setting.Visibility = Visibility.Visible;
                button_Delete.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Reveals the confirmation field by copying the masked entry into the plain text box and
        /// swapping visibility. Only register and change modes have this field, so other modes do
        /// nothing.
        /// </summary>
        private void button_PasswordMaskSwitch_Checked(object sender, RoutedEventArgs e)
        {
            if (mProcClass == PROC_CLASS_REG)
            {
                textBox_Reg_CheckPassword.Text = passwordBox_Reg_CheckPassword.Password.ToString();
                passwordBox_Reg_CheckPassword.Visibility = Visibility.Collapsed;
                textBox_Reg_CheckPassword.Visibility = Visibility.Visible;
            }
            else if (mProcClass == PROC_CLASS_CHG)
            {
                textBox_Chg_NewCheckPassword.Text = passwordBox_Chg_NewCheckPassword.Password.ToString();
                passwordBox_Chg_NewCheckPassword.Visibility = Visibility.Collapsed;
                textBox_Chg_NewCheckPassword.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Reverses the reveal by copying the plain text back into the password box, so edits made
        /// while the text was visible are kept.
        /// </summary>
        private void button_PasswordMaskSwitch_UnChecked(object sender, RoutedEventArgs e)
        {
            if (mProcClass == PROC_CLASS_REG)
            {
                passwordBox_Reg_CheckPassword.Password = textBox_Reg_CheckPassword.Text;
                passwordBox_Reg_CheckPassword.Visibility = Visibility.Visible;
                textBox_Reg_CheckPassword.Visibility = Visibility.Collapsed;
            }
            else if (mProcClass == PROC_CLASS_CHG)
            {
                passwordBox_Chg_NewCheckPassword.Password = textBox_Chg_NewCheckPassword.Text;
                passwordBox_Chg_NewCheckPassword.Visibility = Visibility.Visible;
                textBox_Chg_NewCheckPassword.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Routes the Setting button by mode. Register and change return at once while their
        /// workers run. Check mode runs synchronously, so its result is handled here: failure
        /// re-enables the dialog that CheckPassword disabled, and success closes it.
        /// </summary>
        private void button_Setting_Click(object sender, RoutedEventArgs e)
        {
            if (mProcClass == PROC_CLASS_REG)
            {
                RegistPassword();
            }
            else if (mProcClass == PROC_CLASS_CHG)
            {
                ChangePassword();
            }
            else
            {
                CheckPassword();
                if (!mProcResult)
                {
                    IsEnabled = true;
                }
                else
                {
                    this.Close();
                }
            }
        }

        private void button_Delete_Click(object sender, RoutedEventArgs e)
        {
            DeletePassword();
        }

        private void button_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        // パスワード新規設定(現在のパスワードなし)
        private bool RegistPassword()
        {
            // Checks the new password and its confirmation, then starts the set worker. The
            // returned flag only says whether the worker was started, and the caller ignores it.
            bool Result = false;
            string NewPassword = passwordBox_Reg_Password.Password;
            // The confirmation is read from whichever control is visible, which follows the state
            // of the mask toggle.
            string NewCheckPassword = (button_Reg_PasswordMaskSwitch.IsChecked == true) ? textBox_Reg_CheckPassword.Text : passwordBox_Reg_CheckPassword.Password;
            var TargetMacList = new List<string>();

            if (string.IsNullOrEmpty(NewPassword) || string.IsNullOrEmpty(NewCheckPassword))
            {
                MessageBox.Show("パスワードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            if (NewPassword != NewCheckPassword)
            {
                MessageBox.Show("パスワードと確認用パスワードが一致しません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            // The new password must match the allowed-character pattern and be 10 to 31 characters
            // long. For example, a 9-character entry fails even if every character is allowed.
            if (!Regex.IsMatch(NewPassword, @"^[a-zA-Z0-9!-!""#$%&'()*+,-./:;<=>?@[\]^_`{|}~]+$")
                || NewPassword.Length < 10 || NewPassword.Length > 31)
            {
                MessageBox.Show("パスワードは半角英数字記号で10～31文字で入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            // The dialog stays disabled until the completion handler re-enables or closes it,
            // which blocks a second submission while the worker runs.
            this.IsEnabled = false;
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_SetPassword_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_SetPassword_RunWorkerCompleted;
            // The worker reads Args[0] as the new password and Args[1] as the current password. In
            // register mode the fixed string in Args[1] fills the current-password slot for both
            // the unlock check and the set command.
            var Args = new List<Object> { };
            Args.Add(NewPassword);
            Args.Add("0000000000");
            Args.Add(TargetMacList);
            mBgwCommand.RunWorkerAsync(Args);

            Result = true;
            return Result;
        }
        
        // パスワード変更
        private bool ChangePassword()
        {
            // Same flow as RegistPassword, except that the user must enter the current password,
            // which is passed to the worker for both the unlock check and the set command.
            bool Result = false;
            string CurrentPassword = passwordBox_Chg_CurrentPassword.Password;
            string NewPassword = passwordBox_Chg_NewPassword.Password;
            string NewCheckPassword = (button_Chg_PasswordMaskSwitch.IsChecked == true) ? textBox_Chg_NewCheckPassword.Text : passwordBox_Chg_NewCheckPassword.Password;
            var TargetMacList = new List<string>();

            if (string.IsNullOrEmpty(CurrentPassword) || string.IsNullOrEmpty(NewPassword) || string.IsNullOrEmpty(NewCheckPassword))
            {
                MessageBox.Show("パスワードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            if(NewPassword != NewCheckPassword)
            {
                MessageBox.Show("パスワードと確認用パスワードが一致しません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            // Applies the same 10-to-31 length limit together with its own character pattern.
            if (!Regex.IsMatch(NewPassword, @"^[a-zA-Z0-9!-/:-@¥[-`{-~]+$")
                || NewPassword.Length < 10 || NewPassword.Length > 31)
            {
                MessageBox.Show("パスワードは半角英数字記号で10～31文字で入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            this.IsEnabled = false;
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_SetPassword_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_SetPassword_RunWorkerCompleted;
            var Args = new List<Object>{ };
            Args.Add(NewPassword);
            Args.Add(CurrentPassword);
            Args.Add(TargetMacList);
            mBgwCommand.RunWorkerAsync(Args);

            Result = true;
            return Result;
        }

        // パスワード削除
        private bool DeletePassword()
        {
            // Needs only the current password and passes it to the delete worker as a plain string
            // argument, not a list.
            bool Result = false;
            string CurrentPassword = passwordBox_Delete_Password.Password;

            if(string.IsNullOrEmpty(CurrentPassword))
            {
                MessageBox.Show("パスワードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            this.IsEnabled = false;
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_DeletePassword_DoWork;
            // Shares the completion handler with the set path; that handler picks the success text
            // from mProcClass.
            mBgwCommand.RunWorkerCompleted += BgwCommand_SetPassword_RunWorkerCompleted;
            mBgwCommand.RunWorkerAsync(CurrentPassword);

            Result = true;
            return Result;
        }

        /// <summary>
        /// Check mode. Disables the dialog, then checks the password on the UI thread. On an empty
        /// entry it returns with mProcResult false, and button_Setting_Click then re-enables the
        /// dialog.
        /// </summary>
        private bool CheckPassword()
        {
            bool Result = false;
            string CurrentPassword = passwordBox_Password.Password;
            List<string> SuccessMacAddress;

            mProcResult = false;
            this.IsEnabled = false;

            if (string.IsNullOrEmpty(CurrentPassword))
            {
                MessageBox.Show("パスワードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return Result;
            }

            // Set before the check so that only a failed CheckPasswordSetting clears it.
            mProcResult = true;
            if (!CheckPasswordSetting(CurrentPassword, out SuccessMacAddress))
            {
                mProcResult = false;
                return false;
            }

            mMatchPwAddrList = SuccessMacAddress;
            return true;
        }

        /// <summary>
        /// Unlocks each device in mMacAddressList with the given password and sorts the devices
        /// into accepted and rejected lists, returning the accepted ones through SuccessMacAddress.
        /// It returns false if the user stops after a communication error, in the full-mismatch
        /// case, or if the user declines to continue past a partial mismatch. In each of those
        /// cases, devices already unlocked are locked again.
        /// </summary>
        private bool CheckPasswordSetting(string CurrentPassword, out List<string> SuccessMacAddress)
        {
            bool Result = true;
            var NotPasswordMacAddressList = new List<string> { };
            SuccessMacAddress = new List<string> { };

            // Runs on the worker thread for set and delete and on the UI thread for check;
            // Dispatcher.Invoke handles both cases.
            this.Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "パスワード確認中", "パスワードの設定情報を確認しています...", false);
            foreach (string MacAddr in mMacAddressList)
            {
                // The generation test comes before the ARP step, so lower-generation devices
                // receive no command at all.
                if (Check.Generation(MacAddr) < 4)
                {
                    if (mProcClass == PROC_CLASS_CHK)
                    {
                        SuccessMacAddress.Add(MacAddr);
                    }
                    continue;  // mhp端末以外は対象外とする
                }

                // Every command in this class goes to the same mDataIns.DstIP and ports, and each
                // one is preceded by Arp.PlcArpSetting for the target MAC address, so this call
                // must stay directly before the command.
                Arp.PlcArpSetting(MacAddr);
                var Command = new UnlockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

                // A false return means the command itself failed, not that the password was wrong.
                // The user may skip this device or stop the whole run.
                if (!Command.Execute("", CurrentPassword))
                {
                    var ReturnValue = (MessageBox.Show(Command.GetErrorMessage(MacAddr) + "\r\n処理を,継続しますか？", "エラー", MessageBoxButton.YesNo, MessageBoxImage.Error));
                    if (ReturnValue != MessageBoxResult.No)  // YesかNoかの判定のため、DialogResult.CancelだけでなくYes、No以外を許容する
                    {
                        continue;
                    }
                    // Stopping closes the status window and breaks out with Result false, so the
                    // relock loop below runs.
                    this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                    Result = false;
                    break;
                }

                // A result of 0 means accepted and 1 means rejected. Any other value puts the
                // device in neither list, so it is neither targeted nor reported.
                if (Command.Response.Result == 0)
                {
                    // ログイン成功
                    SuccessMacAddress.Add(MacAddr);
                    // For set and delete, the device is locked again right after the check, before
                    // the worker sends its command. Check mode leaves accepted devices unlocked.
                    if (mProcClass != PROC_CLASS_CHK)
                    {
                        var LockCommand = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                        LockCommand.Execute("");
                    }
                }
                else if (Command.Response.Result == 1)
                {
                    // ログイン失敗
                    NotPasswordMacAddressList.Add(MacAddr);
                }
            }

            // Closes the status window before any message box below. The later repeat call does
            // nothing because the field is already null.
            this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            if (Result)
            {
                // A full mismatch is reported when at least one device rejected the password and
                // none accepted it. Devices below generation 4 are never checked; in check mode
                // they count as accepted, in set or delete mode they are left out.
                if (0 < NotPasswordMacAddressList.Count && SuccessMacAddress.Count == 0)
                {
                    MessageBox.Show("パスワードが間違っています。\n正しいパスワードを入力してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    this.Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));
                    return false;
                }
                else if(NotPasswordMacAddressList.Count > 0)
                {
                    // Example: three devices, one accepts and two reject. The warning lists the
                    // two rejecting addresses; Yes continues with the one accepted device, and No
                    // makes the result false.
                    if (MessageBox.Show("パスワードの異なる端末が存在します。\r\n処理を継続しますか？\r\n(継続する場合、下記端末の設定は変更されません。)\r\n" + string.Join("\r\n", NotPasswordMacAddressList),
                                        "警告", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        Result = false;
                    }
                }
            }

            // On any false outcome, every accepted device of generation 4 or above is locked
            // again, including those that check mode left unlocked.
            if (!Result)
            {
                foreach (var MacAddr in SuccessMacAddress)
                {
                    if (Check.Generation(MacAddr) < 4)
                    {
                        continue;
                    }

                    Arp.PlcArpSetting(MacAddr);
                    var LockCommand = new LockMhpConappCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    LockCommand.Execute("");
                }
            }

            return Result;
        }

        /// <summary>
        /// Set worker. Checks the current password again, then sends the set command to each
        /// accepted device in order and updates the progress window after each one. A response
        /// without "OK!" counts as failure, and the user may continue or stop.
        /// </summary>
        private void BgwCommand_SetPassword_DoWork(object sender, DoWorkEventArgs e)
        {
            List<object> Args = (e.Argument as List<object>);
            string NewPassword = (string)Args[0];
            string CurrentPassword = (string)Args[1];
            List<string> TargetMacAddress = new List<string>();

            // Reset before the check so that values from a previous run cannot reach the
            // completion handler.
            mProcResult = true;
            mSuccessMacAddrList = new List<string> { };

            if (!CheckPasswordSetting(CurrentPassword, out TargetMacAddress))
            {
                mProcResult = false;
                return;
            }

            // プログレスバーの表示
            this.Dispatcher.Invoke(new DelegateShowProgressMessage(ShowProgressMessage), "パスワード設定中", "パスワードを設定しています...", TargetMacAddress.Count);

            for (int i = 0; i < TargetMacAddress.Count; i++)
            {
                var MacAddr = TargetMacAddress[i];

                Arp.PlcArpSetting(MacAddr);
                var Command = new SystemCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // The command text carries both the current and the new password.
                if (!Command.Execute("", string.Format("ux_lv0pwd set {0} {1}", CurrentPassword, NewPassword)))
                {
                    // A communication failure ends the run: every target not yet successful is
                    // marked failed and logged. mProcResult stays true, so the completion handler
                    // still closes the dialog.
                    foreach (var MacAddr2 in TargetMacAddress)
                    {
                        if (!mSuccessMacAddrList.Contains(MacAddr2))
                        {
                            ErrorInfo[MacAddr2] = Define.ErrorClass.FailedPassword;
                            Function.ExportErrorLog(MacAddr2, "パスワード設定の変更に失敗しました。");
                        }
                    }
                    MessageBox.Show(Command.GetErrorMessage(MacAddr), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }

                // The response is decoded as ASCII and its NUL padding removed before the search.
                string ResponseString = Encoding.ASCII.GetString(Command.Response.CmdString).Replace("\0", "");
                if (!ResponseString.Contains("OK!"))
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.FailedPassword;
                    Function.ExportErrorLog(MacAddr, "パスワード設定の変更に失敗しました。");
                    // Shown through the Dispatcher, whose return value is an object and is cast
                    // back to MessageBoxResult.
                    if((MessageBoxResult)this.Dispatcher.Invoke(new DelegateShowMessageBox(ShowMessageBox), $"端末{MacAddr}にてエラーが発生しました。\n{ResponseString}\n処理を継続しますか？",
                         "エラー", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                    {
                        // Stopping clears mProcResult and marks every target not yet successful as
                        // failed, including devices that were never tried.
                        mProcResult = false;
                        foreach (var MacAddr2 in TargetMacAddress)
                        {
                            if (!mSuccessMacAddrList.Contains(MacAddr2))
                            {
                                ErrorInfo[MacAddr2] = Define.ErrorClass.FailedPassword;
                                Function.ExportErrorLog(MacAddr2, "パスワード設定の変更に失敗しました。");
                            }
                        }
                        break;
                    }
                }
                else
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.SuccessPassword;
                    mSuccessMacAddrList.Add(MacAddr);
                }
                // Progress counts devices handled, so after the third device the bar reads 3 out
                // of TargetMacAddress.Count.
                this.Dispatcher.Invoke(new DelegateUpdateProgressMessage(UpdateProgressMessage), "", i + 1);

                // キャンセルボタンが押されていたら確認ダイアログの表示
                // DoWork内でTaskDailogにすると応答待ち入るため
                if (mProgressMessage.IsCancel
                    && ((MessageBoxResult)this.Dispatcher.Invoke(new DelegateShowMessageBox(ShowMessageBox), "処理を中断します。\nよろしいですか？", "キャンセル確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                {
                    // A confirmed cancel after device i leaves devices 0 to i processed and the
                    // rest untried, with no ErrorInfo entry for the untried ones.
                    mProcResult = false;
                    break;
                }
            }

            this.Dispatcher.Invoke(new DelegateCloseProgressMessage(CloseProgressMessage));
        }

        /// <summary>
        /// Delete worker with the same structure as the set worker. It sends the clear command,
        /// checks for cancel before each device, and counts a response as successful unless it
        /// contains "ERROR".
        /// </summary>
        private void BgwCommand_DeletePassword_DoWork(object sender, DoWorkEventArgs e)
        {
            string CurrentPassword = (string)e.Argument;
            List<string> TargetMacAddress = new List<string>();

            mProcResult = true;
            mSuccessMacAddrList = new List<string> { };

            if (!CheckPasswordSetting(CurrentPassword, out TargetMacAddress))
            {
                mProcResult = false;
                return;
            }

            // プログレスバーの表示
            this.Dispatcher.Invoke(new DelegateShowProgressMessage(ShowProgressMessage), "パスワード削除中", "パスワードを削除しています...", TargetMacAddress.Count);

            for (int i = 0; i < TargetMacAddress.Count; i++)
            {
                // キャンセルボタンが押されていたら確認ダイアログの表示
                // DoWork内でTaskDailogにすると応答待ち入るため
                if (mProgressMessage.IsCancel
                    && ((MessageBoxResult)this.Dispatcher.Invoke(new DelegateShowMessageBox(ShowMessageBox), "処理を中断します。\nよろしいですか？", "キャンセル確認", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes))
                {
                    // Cancelling here does not clear mProcResult, and the flag is set to true
                    // after the loop in any case.
                    break;
                }

                var MacAddr = TargetMacAddress[i];

                Arp.PlcArpSetting(MacAddr);
                var Command = new SystemCmd(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                if (!Command.Execute("", string.Format("ux_lv0pwd clear {0}", CurrentPassword)))
                {
                    foreach (var MacAddr2 in TargetMacAddress)
                    {
                        if (!mSuccessMacAddrList.Contains(MacAddr2))
                        {
                            ErrorInfo[MacAddr2] = Define.ErrorClass.FailedPassword;
                            Function.ExportErrorLog(MacAddr2, "パスワード設定の変更に失敗しました。");
                        }
                    }
                    MessageBox.Show(Command.GetErrorMessage(MacAddr), "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }

                string ResponseString = Encoding.ASCII.GetString(Command.Response.CmdString).Replace("\0", "");
                // Any response without "ERROR", including an empty one, is recorded as success.
                if(ResponseString.Contains("ERROR"))
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.FailedPassword;
                    Function.ExportErrorLog(MacAddr, "パスワード設定の変更に失敗しました。");
                    if (MessageBox.Show($"端末{MacAddr}にてエラーが発生しました。\n{ResponseString}\n処理を継続しますか？",
                         "エラー", MessageBoxButton.YesNo, MessageBoxImage.Error) == MessageBoxResult.No)
                    {
                        foreach (var MacAddr2 in TargetMacAddress)
                        {
                            if (!mSuccessMacAddrList.Contains(MacAddr2))
                            {
                                ErrorInfo[MacAddr2] = Define.ErrorClass.FailedPassword;
                                Function.ExportErrorLog(MacAddr2, "パスワード設定の変更に失敗しました。");
                            }
                        }
                        break;
                    }
                }
                else
                {
                    ErrorInfo[MacAddr] = Define.ErrorClass.SuccessPassword;
                    mSuccessMacAddrList.Add(MacAddr);
                }
                this.Dispatcher.Invoke(new DelegateUpdateProgressMessage(UpdateProgressMessage), "", i + 1);
                Thread.Sleep(100);  // プログレスバー更新の目安
            }

            this.Dispatcher.Invoke(new DelegateCloseProgressMessage(CloseProgressMessage));
            // Every path that gets past the check ends with mProcResult true, so the completion
            // handler closes the dialog even after a stop or a cancel.
            mProcResult = true;
        }

        /// <summary>
        /// Shared completion handler for all three workers. It shows a success message only when at
        /// least one device changed; a true result with no successes closes the dialog without one.
        /// A false result re-enables the dialog so the user can retry; a worker that threw shows
        /// its error and counts as false.
        /// </summary>
        private void BgwCommand_SetPassword_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Both the status and progress windows are closed here, because the worker may have
            // thrown while either one was open.
            if (e.Error != null)
            {
                mProcResult = false;
                MessageStatusClose();
                if (mProgressMessage != null && mProgressMessage.IsVisible)
                {
                    CloseProgressMessage();
                }
                MessageBox.Show(e.Error.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            if (mProcResult)
            {
                if (mSuccessMacAddrList.Count > 0)
                {
                    if ((mProcClass == PROC_CLASS_REG) || (mProcClass == PROC_CLASS_CHG))
                    {
                        MessageBox.Show("パスワードの設定が完了しました。\n設定は端末の再起動後に有効になります。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    else if (mProcClass == PROC_CLASS_DEL)
                    {
                        MessageBox.Show("パスワードの削除が完了しました。\n設定は端末の再起動後に有効になります。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
                this.Close();
            }
            else
            {
                IsEnabled = true;
            }
            mIsProcessing = false;
        }

        /// <summary>
        /// Creates a new progress window on each run, with Max set to the number of target devices.
        /// </summary>
        private void ShowProgressMessage(string Title, string Message, int Max)
        {
            // メッセージの表示
            mProgressMessage = new ProgressMessage();
            mProgressMessage.ShowMessage(Title, Message, Max);
            mProgressMessage.Show();
        }

        /// <summary>
        /// Called through the Dispatcher from the workers; ShowProgressMessage must already have
        /// created the window.
        /// </summary>
        private void UpdateProgressMessage(string Message, int Num)
        {
            // メッセージの更新
            mProgressMessage.UpdateMessage(Message, Num);
        }

        private void CloseProgressMessage()
        {
            // メッセージを閉じる
            mProgressMessage.Close();
        }

        /// <summary>
        /// Wraps MessageBox.Show so worker code can call it through DelegateShowMessageBox and get
        /// the result back.
        /// </summary>
        private MessageBoxResult ShowMessageBox(string Message, string Title, MessageBoxButton Button, MessageBoxImage Image)
        {
            // メッセージの表示
            return MessageBox.Show(Message, Title, Button, Image);
        }

        /// <summary>
        /// Builds a new status window and hooks its Closed event, so a cancel from that window can
        /// reach the running worker.
        /// </summary>
        private void MessageStatusShow(string Tilte, string Message, bool Cancel)
        {
            // メッセージの表示
            mMessageStatusIns = new MessageStatus(Cancel);
            mMessageStatusIns.Closed += MessageStatusWindow_Closed;
            mMessageStatusIns.ShowMessage(Tilte, Message);
            mMessageStatusIns.Show();
        }

        private void MessageStatusUpdate(string Message)
        {
            // メッセージの更新
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.UpdateMessage(Message);
            }
        }

        private void MessageStatusClose()
        {
            // メッセージを閉じる
            if (mMessageStatusIns != null)
            {
                mMessageStatusIns.Close();
                mMessageStatusIns = null;
            }
        }

        /// <summary>
        /// Requests cancellation only when the status window closed with its cancel flag set and
        /// the worker is still busy.
        /// </summary>
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            if ((((MessageStatus)sender).IsCancel) && (mBgwCommand != null) && (mBgwCommand.IsBusy))
            {
                mBgwCommand.CancelAsync();
            }
        }
    }
}
