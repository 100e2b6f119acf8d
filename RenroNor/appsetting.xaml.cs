/*
 * Copies the connection, update-interval and log settings from the shared common.Data instance
 * into split text boxes and a checkbox when the window loads, and writes them back with Save only
 * when OK passes its validation chain. IP and MAC addresses are split into one box per part on
 * load and joined again with string.Format before each check. Administrators also get an ARP
 * section, where Add and Delete call common.Arp and save ArpFlg, ArpIP and related fields at once,
 * whether or not the window later closes with OK or Cancel. For other users that group is
 * disabled, and SetDefaultTab picks the tab shown first.
 */
using Fluent;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Net.NetworkInformation;
using System.Security.Principal;

// AppSettingウィンドウ
namespace RenroNor
{
    /// <summary>
    /// appsetting.xaml の相互作用ロジック
    /// </summary>
    public partial class AppSetting : Window
    {
        /// <summary>
        /// Inclusive bounds for the update interval checked in the OK handler: 0 is accepted, and
        /// so is 86400, which is one day in seconds.
        /// </summary>
        private enum DefineNum
        {
            INTERVAL_MAX = 86400,   // 入力可能な更新間隔最大値 [秒]
            INTERVAL_MIN = 0        // 入力可能な更新間隔最小値 [秒]
        }
        /// <summary>
        /// Each value is cast straight to AppSettingTabControl.SelectedIndex, so the numbers must
        /// follow the order of the tabs in that control.
        /// </summary>
        public  enum DefaultTab
        {
            DEFTAB_GENERAL = 0,
            DEFTAB_CONNECT = 1
        }

        /// <summary>
        /// The same object is read in Window_Loaded and written by the ARP Add/Delete handlers and
        /// the OK handler, each of which calls Save itself.
        /// </summary>
        private common.Data mDataIns = common.Data.GetInstance;

        public AppSetting()
        {
            InitializeComponent();
        }

        // ウィンドウ読込み時
        // ウィンドウに反映する
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // 宛先IPアドレス設定セット
            string[] DstIP = mDataIns.DstIP.Split('.');
            textBox_AppSetting_Connect_Addr_DstIP_1.Text = DstIP[0];
            textBox_AppSetting_Connect_Addr_DstIP_2.Text = DstIP[1];
            textBox_AppSetting_Connect_Addr_DstIP_3.Text = DstIP[2];
            textBox_AppSetting_Connect_Addr_DstIP_4.Text = DstIP[3];
            // 送信元ポート設定セット
            textBox_AppSetting_Connect_Addr_SrcPort.Text = mDataIns.SrcPort.ToString();
            // 宛先ポート設定セット
            textBox_AppSetting_Connect_Addr_DstPort.Text = mDataIns.DstPort.ToString();
            // 更新間隔セット
            textBox_AppSetting_General_ContUpdate_Interval.Text = mDataIns.UpdateInterval.ToString();
            // ログ保存設定フラグセット
            checkBox_AppSetting_General_ContUpdate_SaveLog.IsChecked = mDataIns.IsLogSave;
            // ログ保存先セット
            textBox_AppSetting_General_ContUpdate_logPass.Text = mDataIns.LogFilePath;

            /// 管理者権限チェック
            /// 管理者権限がある場合は、ARP設定の変更が可能。
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            if (principal.IsInRole(WindowsBuiltInRole.Administrator)){
                // アダプタ一覧取得
                NetworkInterface[] NetAdapterList = NetworkInterface.GetAllNetworkInterfaces();
                // Items are NetworkInterface objects shown by their Name, so SelectedItem can be
                // cast back to NetworkInterface in the Add handler.
                this.comboBox_AppSetting_Connect_ArpMng_SrcNIC.ItemsSource = NetAdapterList;
                this.comboBox_AppSetting_Connect_ArpMng_SrcNIC.DisplayMemberPath = "Name";

                // 選択アダプタ設定セット
                if (0 < this.comboBox_AppSetting_Connect_ArpMng_SrcNIC.Items.Count)
                {
                    // FindIndex returns -1 when no adapter Id equals the stored ArpNicID, for
                    // example when it is empty or the adapter is gone. That leaves nothing
                    // selected, so Add reports a missing NIC until the user picks one.
                    this.comboBox_AppSetting_Connect_ArpMng_SrcNIC.SelectedIndex =
                        Array.FindIndex(NetAdapterList, delegate(NetworkInterface Adapter)
                        {
                            return Adapter.Id == mDataIns.ArpNicID;
                        });
                }

                // ARPテーブル指定IPセット
                {
                    // Same four-part assumption as the destination IP; a stored ArpIP with fewer
                    // than four dots throws here.
                    string[] ArpIP = mDataIns.ArpIP.Split('.');
                    this.textBox_AppSetting_Connect_ArpMng_DstIP_1.Text = ArpIP[0];
                    this.textBox_AppSetting_Connect_ArpMng_DstIP_2.Text = ArpIP[1];
                    this.textBox_AppSetting_Connect_ArpMng_DstIP_3.Text = ArpIP[2];
                    this.textBox_AppSetting_Connect_ArpMng_DstIP_4.Text = ArpIP[3];      
                }
                // ARPテーブル指定MACアドレスセット
                {
                    // Expects six colon-separated parts; fewer throws on the later indexes.
                    string[] DstMAC = mDataIns.ArpMAC.Split(':');
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_1.Text = DstMAC[0];
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_2.Text = DstMAC[1];
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_3.Text = DstMAC[2];
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_4.Text = DstMAC[3];
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_5.Text = DstMAC[4];
                    this.textBox_AppSetting_Connect_ArpMng_DstMAC_6.Text = DstMAC[5];
                }

            }else
            {
                // 管理者権限で無い場合はArp設定GroupBoxを使用不可に
                this.groupBox_AppSetting_Connect_ArpMng.IsEnabled = false;
            }
        }

        /// ARPテーブル登録
        private void button_AppSetting_Connect_ArpMng_Add_Click(object sender, RoutedEventArgs e)
        {
            NetworkInterface NetAdapter = (NetworkInterface)this.comboBox_AppSetting_Connect_ArpMng_SrcNIC.SelectedItem;
            // SelectedItem is null when nothing is picked, which includes the -1 case from
            // Window_Loaded.
            if (null == NetAdapter)
            {
                MessageBox.Show("送信元NICが選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // The IPv4 interface index is what SetArpTable receives and what is stored as
            // ArpNicIndex. An adapter without IPv4 (e.g. an IPv6-only tunnel) has none.
            IPv4InterfaceProperties IPv4Properties = NetAdapter.Supports(NetworkInterfaceComponent.IPv4) ? NetAdapter.GetIPProperties().GetIPv4Properties() : null;
            if (null == IPv4Properties)
            {
                MessageBox.Show("送信元NICにIPv4が設定されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            int NicIndex = IPv4Properties.Index;

            // IPv4アドレスフォーマット
            string DstIP = string.Format("{0}.{1}.{2}.{3}",
                this.textBox_AppSetting_Connect_ArpMng_DstIP_1.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_2.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_3.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_4.Text);

            // MACアドレスフォーマット
            string DstMAC = string.Format("{0}:{1}:{2}:{3}:{4}:{5}",
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_1.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_2.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_3.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_4.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_5.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstMAC_6.Text);

            // Six two-character groups plus five colons make 17 characters. So "0:11:22:33:44:55"
            // (16) is rejected before MacAddr is called. This check runs before the IP check, so a
            // bad MAC is reported even when the IP is also bad.
            if(17 != DstMAC.Length) {
                MessageBox.Show("宛先MACアドレスの設定が異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }


            // IPアドレス形式チェック
            if (common.Check.IpAddr(DstIP))
            {
                // MACアドレス形式チェック
                if (common.Check.MacAddr(DstMAC, false))
                {
                    // ARPテーブルが登録されているなら一旦削除する
                    int deleteResult = common.Arp.DeleteArpTable(DstIP);

                    // ARPテーブル削除成功
                    if(0 == deleteResult)
                    {
                        // ARP設定を一旦無効にする
                        mDataIns.ArpFlg = false;
                        // ArpFlg is cleared and ArpIP is saved before SetArpTable is attempted. If
                        // registration then fails, the stored state says no entry is active, while
                        // ArpMAC and the NIC fields keep their previous values.
                        mDataIns.ArpIP = DstIP;
                        mDataIns.Save();

                        // ARPテーブルを登録する
                        int setResult = common.Arp.SetArpTable(DstIP, DstMAC, NicIndex);

                        // ARPテーブル登録成功
                        if(0 == setResult)
                        {
                            // 各種設定を更新
                            mDataIns.ArpFlg = true;
                            // These fields are written together only after both the delete and the
                            // set returned 0, so the stored MAC and NIC always describe the entry
                            // that was actually registered.
                            mDataIns.ArpIP = DstIP;
                            mDataIns.ArpMAC = DstMAC;
                            mDataIns.ArpNicID = NetAdapter.Id;
                            mDataIns.ArpNicIndex = NicIndex;
                            mDataIns.Save();

                            // Cleared only on this success path; the Delete handler leaves
                            // EtherList as it is.
                            mDataIns.EtherList.Clear();

                            MessageBox.Show("ARPテーブルを登録しました", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        }else
                        {
                            MessageBox.Show("ARPテーブルの登録に失敗しました...", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }

                    }else
                    {
                        // When the delete fails, SetArpTable is never called and nothing in
                        // mDataIns changes.
                        MessageBox.Show("ARPテーブルの削除に失敗しました...", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }else
                {
                    MessageBox.Show("宛先MACアドレスの設定が異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }else
            {
                MessageBox.Show("宛先IPアドレスの設定が異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// ARPテーブル削除
        private void button_AppSetting_Connect_ArpMng_Del_Click(object sender, RoutedEventArgs e)
        {
            // IPv4アドレスフォーマット
            string DstIP = string.Format("{0}.{1}.{2}.{3}",
                this.textBox_AppSetting_Connect_ArpMng_DstIP_1.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_2.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_3.Text,
                this.textBox_AppSetting_Connect_ArpMng_DstIP_4.Text);

            // IPアドレス形式チェック
            if (common.Check.IpAddr(DstIP))
            {
                // ARPテーブルが登録されているなら削除する
                int result = common.Arp.DeleteArpTable(DstIP);

                // ARPテーブル削除成功
                if (0 == result)
                {
                    // ARP設定を無効にする
                    // 各種設定を更新
                    mDataIns.ArpFlg = false;
                    // ArpIP becomes the address just deleted, even if it differs from the one
                    // previously stored; ArpMAC, ArpNicID and ArpNicIndex keep their old values.
                    mDataIns.ArpIP = DstIP;
                    mDataIns.Save();

                    MessageBox.Show("ARPテーブルを削除しました", "成功", MessageBoxButton.OK, MessageBoxImage.Information);

                }
                else
                {
                    MessageBox.Show("ARPテーブルの削除に失敗しました...", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            else
            {
                MessageBox.Show("宛先IPアドレスの設定が異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
        private void button_AppSetting_close_Click(object sender, RoutedEventArgs e)
        {
            // キャンセルボタンなら何もせず終了
            if(true == ((System.Windows.Controls.Button)sender).IsCancel)
            {
                // Cancel discards edits to the connection and general fields, but ARP changes made
                // with Add or Delete were already saved and stay.
                this.Close();
                return;
            }

            // Stays empty only if every check passes. The checks are chained with else, so only
            // the first failing one is reported, in the order IP, source port, destination port,
            // interval, log folder.
            string errMsg = "";
            /// 入力チェック

            // IP
            string DstIP = string.Format("{0}.{1}.{2}.{3}", 
                                textBox_AppSetting_Connect_Addr_DstIP_1.Text,
                                textBox_AppSetting_Connect_Addr_DstIP_2.Text,
                                textBox_AppSetting_Connect_Addr_DstIP_3.Text,
                                textBox_AppSetting_Connect_Addr_DstIP_4.Text);
            if(false == common.Check.IpAddr(DstIP))
            {
                errMsg = "宛先IPアドレスの設定が異常です";
            }
            // IP-送信元ポート
            else if(false == common.Check.Port(textBox_AppSetting_Connect_Addr_SrcPort.Text))
            {
                errMsg = "送信元ポートの設定が異常です";
            }
            // IP-宛先ポート
            else if(false == common.Check.Port(textBox_AppSetting_Connect_Addr_DstPort.Text))
            {
                errMsg = "宛先ポートの設定が異常です";
            }
            else
            {
                // 更新間隔
                int Interval = -1;
                // An empty box or text that TryParse rejects (such as "99999999999", which
                // overflows int) leaves Interval at -1, so the range check below fails. "90000"
                // parses but exceeds 86400 and is rejected too; "0" is accepted.
                if("" != textBox_AppSetting_General_ContUpdate_Interval.Text)
                {
                    if(false == int.TryParse(textBox_AppSetting_General_ContUpdate_Interval.Text, out Interval))
                    {
                        Interval = -1;
                    }
                }
                if((Interval < (int)DefineNum.INTERVAL_MIN)||
                   (Interval > (int)DefineNum.INTERVAL_MAX))
                {
                    errMsg = "更新間隔の設定が異常です";
                }
                else
                {
                    // ログの保存先
                    if((true == checkBox_AppSetting_General_ContUpdate_SaveLog.IsChecked)&&
                       ("" == textBox_AppSetting_General_ContUpdate_logPass.Text))
                    {
                        errMsg = "ログ保存先が指定されていません";
                    }
                    else
                    {
                        // Reached only when logging is off or the path is non-empty. With logging
                        // on, the folder must already exist. With logging off, the path is not
                        // checked and is stored as typed.
                        if((true == checkBox_AppSetting_General_ContUpdate_SaveLog.IsChecked) &&
                            (System.IO.Directory.Exists(textBox_AppSetting_General_ContUpdate_logPass.Text)==false) &&
                            ("" != textBox_AppSetting_General_ContUpdate_logPass.Text))
                        {
                            errMsg = "指定したフォルダが存在しません";
                        }
                        else
                        {
                            // 入力チェック終了
                            // キャンセルボタン以外のすべてのボタンが[OK]ボタンなので判定しない
 
                            // 各種設定更新
                            mDataIns.DstIP          = DstIP;
                            // These parses rely on the earlier checks: the port texts passed
                            // common.Check.Port, and the interval text already parsed to a value
                            // within 0–86400.
                            mDataIns.SrcPort        = int.Parse(textBox_AppSetting_Connect_Addr_SrcPort.Text);
                            mDataIns.DstPort        = int.Parse(textBox_AppSetting_Connect_Addr_DstPort.Text);
                            mDataIns.UpdateInterval = int.Parse(textBox_AppSetting_General_ContUpdate_Interval.Text);
                            mDataIns.IsLogSave      = (bool)checkBox_AppSetting_General_ContUpdate_SaveLog.IsChecked;
                            mDataIns.LogFilePath    = textBox_AppSetting_General_ContUpdate_logPass.Text;
                            mDataIns.Save();

                            // The window closes only after a successful save; on any input error
                            // it stays open and the message below is shown.
                            this.Close();

                        }   // if(log保存先が存在しない)
                    }   // if(log保存先無し)
                }   // if(更新間隔範囲外)
            }   // else

            // 入力値異常ならここでメッセージを出して終わる
            if (false == string.IsNullOrEmpty(errMsg))
            {
                MessageBox.Show(errMsg, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }


        private void textBox_AppSetting_General_ContUpdate_Interval_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true drops the typed text when it contains no digit at all. Text
            // that does not arrive through this event, such as a paste, is not filtered here, so
            // the OK handler's TryParse and range check still apply to it.
            e.Handled = (new System.Text.RegularExpressions.Regex("[0-9]")).IsMatch(e.Text) == false;
        }

        /// ログ保存先を[...]ボタンを押して選択
        private void button_AppSetting_General_ContUpdate_logPass_Click(object sender, RoutedEventArgs e)
        {
            string folderPath = "";
            // The picker starts from the saved LogFilePath, not from the current text box. A
            // folder chosen earlier in this session but not yet saved with OK is therefore not the
            // start point; with no saved path it starts at the Desktop.
            if (string.IsNullOrEmpty(mDataIns.LogFilePath))
            {
                folderPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            }else
            {
                folderPath = mDataIns.LogFilePath;
            }
            
            // The using block disposes the dialog on both the cancel return and the normal path.
            using (Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog dialog = new Microsoft.WindowsAPICodePack.Dialogs.CommonOpenFileDialog())
            {
                dialog.Title = "フォルダを選択してください";
                dialog.InitialDirectory = folderPath;
                dialog.IsFolderPicker = true;


                // On cancel the text box is left unchanged.
                if (dialog.ShowDialog() != Microsoft.WindowsAPICodePack.Dialogs.CommonFileDialogResult.Ok)
                {
                    this.IsEnabled = true;
                    return;
                }

                // With IsFolderPicker set, FileName holds the chosen folder. It only reaches
                // mDataIns.LogFilePath when OK passes validation.
                this.textBox_AppSetting_General_ContUpdate_logPass.Text = dialog.FileName;
            }

        }

        public void SetDefaultTab(DefaultTab tab)
        {
            // Uses the enum's numeric value as the tab index, so DEFTAB_CONNECT opens the second
            // tab.
            this.AppSettingTabControl.SelectedIndex = (int)tab;
        }
    }
}
