/*
 * Lets the user pick terminals by MAC address and read or write their terminal name, their carrier
 * index in use and, per index, a carrier map of 432 two-character hex values, each with a 0/1
 * state. Each command starts a new BackgroundWorker kept in mBgwCommand. A click handler checks
 * the selection, clears IsEnabled and starts the worker. DoWork reaches the screen through
 * Dispatcher.Invoke, and the shared RunWorkerCompleted re-enables the window. Values live in the
 * grid's ItemsSource, while each state lives in its cell TextBlock's IsEnabled and colour. Maps
 * are also saved to and loaded from a two-line Shift_JIS CSV whose name ends in the index digit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RenroNor.command;
using RenroNor.common;
using Microsoft.Win32;
using static RenroNor.common.Define;

namespace RenroNor
{
    /// <summary>
    /// setParam.xaml の相互作用ロジック
    /// </summary>
    public partial class setParam : Window
    {
        /// <summary>キャリア行列数最大値</summary>
        private const int CarrierNumMax = 432;      // キャリア本数
        /// <summary>
        /// Each carrier value is two characters, so a full map of CarrierNumMax values is 864
        /// characters when sent and 432 comma-separated fields when saved. Shorter cell text is
        /// left-padded with DefalutValue to this length.
        /// </summary>
        private const int CarrierLength = 2;        // キャリアマップのデータ長(文字)
        private const int CarrierIndexMin = 0;      // キャリアマップのインデックス最小値
        /// <summary>
        /// Indexes 0 to 9 fill both index combo boxes as the strings "0" to "9". The same range
        /// bounds the single digit that a loaded file name must end in.
        /// </summary>
        private const int CarrierIndexMax = 9;      // 〃                最大値
        private const int CarrierAreaNumMin = 0;    // キャリアマップの領域番号最小値
        /// <summary>
        /// Areas 0 to 10 give 11 requests per map. With CarrierAreaNumUnit 40, 432 carriers split
        /// into areas 0 to 9 of 40 each and area 10 of the remaining 32.
        /// </summary>
        private const int CarrierAreaNumMax = 10;   // 〃                    最大値
        private const int CarrierAreaNumUnit = 40;  // 〃が1区切りで持つキャリア数
        /// <summary>
        /// Used as the pad character for carrier cells, as the replacement for NUL characters in
        /// replies, and as the pad for the notch map's hex string.
        /// </summary>
        private const char DefalutValue = '0';      // キャリアマーカの空白データ
        /// <summary>
        /// The sent notch map is this many hex characters, 512 bits. 432 cells fill 54 bytes, that
        /// is 108 hex characters, and the remaining 20 are padded with '0'.
        /// </summary>
        private const int NotchMapMax = 128;
        /// <summary>
        /// A cell with state 0 is shown grey and cannot be edited, and state 1 is shown black and
        /// editable. Sent maps carry these as bits and saved files as "00" and "01".
        /// </summary>
        private const int NotchEnable = 0;          // エンドレス状態(有効)
        private const int NotchNotEnable = 1;       // エンドレス状態(無効)
        private const int FileDataRow = 2;
        private const int FileDataNotchRowIndex = 1; // ノッチマップのCSV行Index
        private const int FileDataCarrierRowIndex = 0; // キャリアマップのCSV行Index
        /// <summary>
        /// Shift_JIS is used to test each typed terminal-name character and to read and write the
        /// CSV files.
        /// </summary>
        public const string EncodingText = "Shift_JIS";

        /// <summary>全体バックグラウンドワーカ</summary>
        private BackgroundWorker mBgwCommand;

        /// <summary>Singletonデータ管理クラスインスタンス</summary>
        private Data mDataIns = Data.GetInstance;

        /// <summary>StatusMessage表示クラスインスタンス</summary>
        private MessageStatus mMessageStatusIns;

        /// <summary>ErrorMessage表示クラスインスタンス</summary>
        private MessageError mMessageErrorIns;

        // キャリアIndex
        private string mCarrierIndex = "";

        /// <summary>
        /// Keyed by MAC address. Only the terminal-name worker writes it, storing FailedParam or
        /// SuccessParam per terminal and replacing any earlier entry for the same address.
        /// </summary>
        public Dictionary<string, ErrorClass> ErrorInfo = new Dictionary<string, ErrorClass>();

        /// <summary>
        /// These delegate types wrap the window's UI methods for Dispatcher.Invoke calls from
        /// worker threads. Invoke is synchronous, so the worker waits until the UI method,
        /// including a modal error dialog, has returned.
        /// </summary>
        private delegate MessageError.Result DelegateMessageErrorShow(string Title, string Message);
        private delegate void DelegateMessageStatusClose();
        private delegate void DelegateMessageStatusShow(string Title, string Message, bool Cancel);
        private delegate void DelegateMessageStatusUpdate(string Message);
        private delegate void DelegateSetIndex(GetPowerCtrlIndex getPowerCtrlIndex);
        private delegate void DelegateSetNotch(GetNot2To28 getNot2To28);
        private delegate void DelegateSetPowerCtrl(List<string> PowerCtrl);
        private delegate void DelegateSetRouteInfo(GetRouteInfo getRouteInfo, List<byte> MasterNodeID);
        private delegate void DelegateSetTerminalName(GetFlashParam getFlashParam);

        public setParam()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// フォームロード完了イベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // ルート情報に格納されている端末情報から以下情報を取得し画面表示
            //ローカル端末、Master00(Master0)、Master01(Master1)、Slave端末のIP/MACアドレス
            // [ネットワークルーティング]-[端末一覧]タブの情報を表示する。
            foreach (var item in mDataIns.RouteInfoList)
            {
                // 端末設定名称を表示する
                listBox_setParam_NodeList.Items.Add(item.MacAddr.ToUpper());
            }

            // 初期化
            textBox_setParam_general_termName.Text = "";

            // キャリア情報の表示
            InitCarrierControl();

            // With no index recorded, the Save button does nothing until a successful carrier read
            // or a file load sets mCarrierIndex.
            mCarrierIndex = "";
            // Hidden keeps the group box's layout space without drawing it. SetCarrierButton, run
            // inside InitCarrierControl just above, has already set its IsEnabled from the
            // terminal count.
            groupBox_setParam_carrier_param.Visibility = Visibility.Hidden;
            tab_setParam_carrier.Visibility = Visibility.Visible;
        }

        #region 基板設定

        /// <summary>
        /// [取得]ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void button_setParam_general_get_Click(object sender, RoutedEventArgs e)
        {
            // These checks come before IsEnabled is cleared, so an early return leaves the window
            // usable. Once a worker starts, only BgwCommand_RunWorkerCompleted turns the window
            // back on.
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Reading is allowed for one terminal only, while sending accepts every selected
            // terminal.
            if (1 < listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が複数選択されているため処理終了する
                MessageBox.Show("複数の端末設定値を一度に取得することはできません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 画面更新不可状態
            this.IsEnabled = false;

            // 選択行のデータを取得する
            string macAddr = listBox_setParam_NodeList.SelectedItem.ToString();
            // The list items are the upper-case MAC strings added in Window_Loaded, so ToString
            // yields the address the worker passes to Arp.PlcArpSetting and to the error messages.
            GetValue(macAddr);
        }

        /// <summary>
        /// [設定反映]ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        public void button_setParam_general_sendNormal_click(object sender, RoutedEventArgs e)
        {
            // Unlike reading, sending needs only at least one selected terminal. Every selected
            // address is collected and sent the same name.
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理を終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            List<string> terminalMacAddr = new List<string>();

            // 画面更新不可状態
            this.IsEnabled = false;

            // 設定端末毎にコマンド送信・判定を行う
            foreach (var item in listBox_setParam_NodeList.SelectedItems)
            {
                terminalMacAddr.Add(item.ToString());
            }

            // 基板設定のコントロール情報から送信データを取得し、設定対象端末毎にコマンド送信し成功/失敗を判定する
            // 送信が成功した場合、端末側のFlashROM書込み完了後に[ステータス]-[パラメータ要求受信ステータス取得]を実行することで
            // 正常な書込みを判定する。
            SetValue(terminalMacAddr, textBox_setParam_general_termName.Text);
        }

        /// <summary>
        /// PreviewTextInput イベントから呼ばれる処理
        /// マルチバイト文字のプレビューテキスト入力を判断する
        /// マルチバイト文字の場合、入力禁止
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void textBox_setParam_general_termName_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            bool enable = false;

            string text = e.Text;
            // Each composed text is tested on its own. Only a single Shift_JIS byte from 0x20 to
            // 0x7E, the printable ASCII range, is accepted. Double-byte characters,
            // multi-character input and single-byte half-width katakana (0xA1 to 0xDF) are refused
            // by setting Handled.
            byte[] byteText = Encoding.GetEncoding(EncodingText).GetBytes(text);
            // テキストが1文字で、半角文字の場合に入力を有効にする
            if (byteText.Length == 1 && 0x20 <= byteText[0] && byteText[0] <= 0x7E)
            {
                enable = true;
            }

            if (!enable)
            {
                e.Handled = true;
            }
        }

        #endregion

        #region キャリア情報

        /// <summary>
        /// [取得]ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void button_setParam_carrier_usingIndexGet_Click(object sender, RoutedEventArgs e)
        {
            // Same selection rules as the terminal-name read: exactly one terminal, checked before
            // the window is disabled.
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (1 < listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が複数選択されているため処理終了する
                MessageBox.Show("複数の端末設定値を一度に取得することはできません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // 画面更新不可状態
            this.IsEnabled = false;

            // 選択行のデータを取得する
            string macAddr = listBox_setParam_NodeList.SelectedItem.ToString();
            // The worker reads the index in use on the terminal and selects the matching entry of
            // listBox_setParam_carrier_usingIndex.
            GetIndexValue(macAddr);
        }

        /// <summary>
        /// ［送信］ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_usingIndexSend_Click(object sender, RoutedEventArgs e)
        {
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理を終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The index to send comes from listBox_setParam_carrier_usingIndex, which holds "0" to
            // "9". With none selected, a message is shown and the window stays enabled.
            if (null != listBox_setParam_carrier_usingIndex.SelectedValue)
            {
                List<string> terminalMacAddr = new List<string>();

                // 画面更新不可状態
                this.IsEnabled = false;

                // 設定端末毎にコマンド送信・判定を行う
                foreach (var item in listBox_setParam_NodeList.SelectedItems)
                {
                    terminalMacAddr.Add(item.ToString());
                }
                string setIndex = listBox_setParam_carrier_usingIndex.SelectedValue.ToString();
                // The same index string is sent to every selected terminal.
                SetIndexValue(terminalMacAddr, setIndex);
            }
            else
            {
                MessageBox.Show("インデックスが選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ［キャリアマップ設定変更］ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_SetIndex_Click(object sender, RoutedEventArgs e)
        {
            // Reading a carrier map needs exactly one terminal and an index from
            // listBox_setParam_carrier_getIndex, the combo that the send button and file loads
            // also use.
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (1 < listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が複数選択されているため処理終了する
                MessageBox.Show("複数の端末設定値を一度に取得することはできません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (null != listBox_setParam_carrier_getIndex.SelectedValue)
            {
                // 画面更新不可状態
                this.IsEnabled = false;

                // 選択行のデータを取得する
                string macAddr = listBox_setParam_NodeList.SelectedItem.ToString();
                string index = listBox_setParam_carrier_getIndex.SelectedValue.ToString();
                // The worker reads all 11 areas and the notch map for this index. On success it
                // fills the grid and records the index in mCarrierIndex.
                GetCarrierValue(macAddr, index);
            }
            else
            {
                MessageBox.Show("インデックスが選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// ［反映］ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_send_Click(object sender, RoutedEventArgs e)
        {
            // Sending a map accepts several terminals. Each one receives the same values and notch
            // states for the index chosen in listBox_setParam_carrier_getIndex.
            if (null == listBox_setParam_NodeList.SelectedItems || 0 == listBox_setParam_NodeList.SelectedItems.Count)
            {
                // 端末が未選択のため処理を終了する
                MessageBox.Show("端末が選択されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            List<string> terminalMacAddr = new List<string>();

            // 設定端末毎にコマンド送信・判定を行う
            foreach (var item in listBox_setParam_NodeList.SelectedItems)
            {
                terminalMacAddr.Add(item.ToString());
            }

            // With no index selected nothing is sent and no message is shown. The window stays
            // enabled because IsEnabled is cleared only just before a worker starts.
            if (null != listBox_setParam_carrier_getIndex.SelectedValue)
            {
                string terminalIndex = listBox_setParam_carrier_getIndex.SelectedValue.ToString();
                // Every cell is concatenated after padding to two characters. When no map was ever
                // bound the result is empty, which splits into no entries and fails the 432 check
                // below.
                string powerCtrlVal = GetCarrierMemberToCmdData();
                // Each cell's enabled state becomes one bit, and the bits are packed into 128 hex
                // characters.
                string notchMap = GetCarrierNotchToCmdData();

                // The grid is re-split into two-character values so the same 432-entry hex check
                // used for files is applied before sending.
                string[] powerCtrlValData = ConvertStringToArray(powerCtrlVal, CarrierLength);

                // データフォーマットチェック
                if (!IsCarrierSaveDataFormat(powerCtrlValData))
                {
                    // The format error is reported before IsEnabled is cleared, so the window
                    // stays usable and nothing is sent to any terminal.
                    MessageBox.Show("送信データに異常があります。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // 画面更新不可状態
                this.IsEnabled = false;

                // コマンド送信
                SetCarrierValue(terminalMacAddr, terminalIndex, powerCtrlVal, notchMap);
            }
        }

        /// <summary>
        /// [保存]ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_save_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            // Only the folder, base name and extension are taken from the dialog, and the index
            // suffix is inserted before the extension below.
            dialog.Filter = "Csv Files (.csv)|*.csv";

            // ダイアログを表示する
            bool? result = dialog.ShowDialog();

            // OKがクリックされた場合
            if (true == result && "" != mCarrierIndex)
            {
                // ファイルパス
                string filePath = dialog.FileName;

                // ファイル情報
                string fileDir = Path.GetDirectoryName(filePath);
                string fileExt = Path.GetExtension(filePath);

                List<string> writeData = new List<string>();
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                // ファイル名にインデックスを追加
                fileName += "_" + mCarrierIndex;
                // For example, map.csv with mCarrierIndex "3" is written as map_3.csv in the same
                // folder, the form the load check expects: a name ending in the index digit.
                filePath = fileDir + "\\" + fileName + fileExt;

                // データ取得
                writeData.Add(GetCarrierMemberToSaveData());
                // The first line holds the 432 carrier values and the second the notch states as
                // "00" or "01", matching FileDataCarrierRowIndex and FileDataNotchRowIndex on
                // load.
                writeData.Add(GetCarrierNocthToSaveData());

                // データ異常チェック
                if ("" == writeData[0] ||
                    "" == writeData[1])
                {
                    // An empty grid gives empty lines. The save then stops without a message and
                    // without creating a file.
                    return;
                }

                // ファイルに書き込む
                if (!WriteToFile(filePath, writeData))
                {
                    // WriteToFile returns false both when the folder cannot be created and when
                    // writing throws, so the user sees one message for either case.
                    MessageBox.Show("保存に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// ［読込］ボタンイベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_load_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = "Csv Files (.csv)|*.csv";

            // デフォルトの拡張子
            //ファイルフィルタの初期設定。0は表示されない。
            dialog.FilterIndex = 1;

            // ダイアログを表示する
            bool? result = dialog.ShowDialog();

            // OKがクリックされた場合
            if (result == true)
            {
                // ファイル取得
                string filePath = dialog.FileName;
                // The file is read before the name is checked, but a bad name still stops before
                // anything on screen changes.
                List<string> loadData = ReadFile(filePath);

                // The file name must end in a digit within CarrierIndexMin..CarrierIndexMax. That
                // digit selects the index combo entry after loading.
                if (!IsFileName(filePath))
                {
                    // ファイル名が異常だった
                    MessageBox.Show("ファイル名が異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // A missing or unreadable file yields an empty list from ReadFile. It fails here
                // because the notch row is then null.
                if (!IsNormalFileData(loadData))
                {
                    // フォーマットが異常だった
                    MessageBox.Show("フォーマット異常です。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The carriers are bound before the notch states, because SetSaveDataToNotch reads
                // the cell TextBlocks of the rows bound here.
                SetSaveDataToCarrierIndex(filePath);
                // Each CSV field is padded to two characters and grouped into rows of the grid's
                // column count, replacing the ItemsSource.
                SetSaveDataToCarrierMember(loadData.ElementAtOrDefault(FileDataCarrierRowIndex));
                // Each saved 0 or 1 is applied to the matching cell in row-major order.
                SetSaveDataToNotch(loadData.ElementAtOrDefault(FileDataNotchRowIndex));
            }
        }

        /// <summary>
        /// ［着磁］/[消磁]ボタンハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void button_setParam_carrier_toggle_Click(object sender, RoutedEventArgs e)
        {
            // Each selected cell's state is flipped on its own. A selection mixing black and grey
            // cells therefore swaps every one of them rather than setting them all to one state.
            foreach (var cell in dataGrid_setParam_carrier_member.SelectedCells)
            {
                int colIndex = cell.Column.DisplayIndex;
                // Rows are found by reference through Items.IndexOf, since each row is a separate
                // string array.
                int rowIndex = dataGrid_setParam_carrier_member.Items.IndexOf(cell.Item);

                // Selected cells beyond the end of a shorter row yield null and are skipped.
                string target = (dataGrid_setParam_carrier_member.Items[rowIndex] as string[])?.ElementAtOrDefault(colIndex);

                if (null != target)
                {
                    // Row virtualization is turned off in InitCarrierControl, so every row has a
                    // generated container for ContainerFromIndex to return.
                    DataGridRow row = ((DataGridRow)dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(rowIndex));
                    TextBlock cellContent = dataGrid_setParam_carrier_member.Columns[colIndex].GetCellContent(row) as TextBlock;

                    // The cell state lives only in the TextBlock's IsEnabled and colour. Enabled
                    // (black) means notch bit 1 when sent or saved, and disabled (grey) means 0.
                    if (cellContent.IsEnabled)
                    {
                        cellContent.IsEnabled = false;
                        // Grey is the colour used for state 0 (NotchEnable) throughout this
                        // window, and black marks state 1.
                        cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x69, 0x69, 0x69));
                    }
                    else
                    {
                        cellContent.IsEnabled = true;
                        cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x00, 0x00, 0x00));
                    }
                }
            }
        }

        /// <summary>
        /// 編集開始前のイベントハンドラ
        /// 直接編集可能な領域を規制する
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void dataGrid_setParam_carrier_member_BeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The display TextBlock of the cell is checked the same way the toggle button reads
            // it, so its IsEnabled decides whether editing may start.
            int colIndex = e.Column.DisplayIndex;
            int rowIndex = e.Row.GetIndex();

            DataGridRow row = (DataGridRow)dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(rowIndex);
            // A row without a generated container is let through to editing unchecked.
            if (row != null)
            {
                TextBlock cellContent = dataGrid_setParam_carrier_member.Columns[colIndex].GetCellContent(row) as TextBlock;
                // A greyed-out (disabled) cell cannot be edited. Toggling it back is the only way
                // to make its value editable again.
                if (!cellContent.IsEnabled)
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// DataGridCell 編集確定時の処理
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベント発生時の引数</param>
        private void dataGrid_setParam_carrier_member_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (e.EditingElement is TextBox textBoxContent)
            {
                // The edit is trimmed and left-padded with '0' to two characters, so "A" becomes
                // "0A". Longer input is kept as typed.
                textBoxContent.Text = textBoxContent.Text.Trim().PadLeft(CarrierLength, DefalutValue);
            }
        }

        /// <summary>
        /// KeyDown イベントから呼ばれる処理
        /// 16進数の入力に使うキー以外は処理を無効にする
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void dataGrid_setParam_carrier_member_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the key itself is tested. Top-row digits without Shift, keypad digits, and A to
            // F with any modifier pass. Every other key is marked handled. IsHexNumber later
            // accepts either letter case.
            bool enable = false;

            // 数値キーまたはテンキーの数値の場合は入力を有効にする
            // 上記以外は無効にする
            if (Key.D0 <= e.Key && e.Key <= Key.D9 &&
                Keyboard.Modifiers != ModifierKeys.Shift)
            {
                // The test is for Shift alone. Shift together with Ctrl or Alt does not equal
                // ModifierKeys.Shift, so the digit passes.
                enable = true;
            }
            // Keypad digits pass regardless of modifiers. Each later test is skipped once a key is
            // already accepted.
            if (!enable && Key.NumPad0 <= e.Key && e.Key <= Key.NumPad9)
            {
                enable = true;
            }

            // A～Fキーの場合は入力を有効にする
            if (!enable && Key.A <= e.Key && e.Key <= Key.F)
            {
                enable = true;
            }

            if (!enable)
            {
                e.Handled = true;
            }
        }
        #endregion

        // 終了
        private void button_setParam_close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        #region ステータスメッセージボックス

        /// <summary>
        /// 処理中ダイアログ表示
        /// </summary>
        /// <param name="Tilte">タイトル</param>
        /// <param name="Message">表示メッセージ</param>
        /// <param name="Cancel">中止有無</param>
        private void MessageStatusShow(string Tilte, string Message, bool Cancel)
        {
            // A new dialog is made per call and opened with Show, which returns at once, so the
            // worker that requested it through Dispatcher.Invoke continues while it is open.
            mMessageStatusIns = new MessageStatus(Cancel);
            // Closed is hooked on each new dialog so that closing it can cancel the running
            // worker.
            mMessageStatusIns.Closed += MessageStatusWindow_Closed;
            mMessageStatusIns.ShowMessage(Tilte, Message);
            mMessageStatusIns.Show();
        }

        /// <summary>
        /// 処理中ダイアログ終了イベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">イベントデータ</param>
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            // Cancellation is requested only when the dialog was closed with its cancel action.
            // Only the set workers enable WorkerSupportsCancellation, and their status dialogs are
            // the only ones shown with Cancel true.
            if (((MessageStatus)sender).IsCancel)
            {
                // mBgwCommand is null once a worker has completed, so closing a dialog after
                // completion has no effect.
                if (null != mBgwCommand)
                {
                    if (mBgwCommand.IsBusy)
                    {
                        // CancelAsync only sets CancellationPending. The set workers notice it
                        // after each terminal, or right after a failure while error dialogs are
                        // still being shown.
                        mBgwCommand.CancelAsync();
                    }
                }
            }
        }

        /// <summary>
        /// 処理中ダイアログメッセージ更新
        /// </summary>
        /// <param name="Message">表示メッセージ</param>
        private void MessageStatusUpdate(string Message)
        {
            // Null once MessageStatusClose has run, so an update after that is ignored.
            if (null != mMessageStatusIns)
            {
                mMessageStatusIns.UpdateMessage(Message);
            }
        }

        /// <summary>
        /// 処理中ダイアログ表示終了
        /// </summary>
        private void MessageStatusClose()
        {
            if (null != mMessageStatusIns)
            {
                // Closing raises Closed, so MessageStatusWindow_Closed runs for this close too.
                // Clearing the field afterwards makes a second close call do nothing.
                mMessageStatusIns.Close();
                mMessageStatusIns = null;
            }
        }
        #endregion

        #region エラーメッセージボックス

        /// <summary>
        /// エラーメッセージ表示
        /// </summary>
        /// <param name="Tilte">タイトル</param>
        /// <param name="Message">表示メッセージ</param>
        private MessageError.Result MessageErrorShow(string Tilte, string Message)
        {
            // ShowDialog blocks until the user answers. Called through Dispatcher.Invoke from a
            // worker, it holds that worker until then, and the result decides whether the send
            // loop goes on, stops asking or aborts.
            mMessageErrorIns = new MessageError();
            mMessageErrorIns.ShowMessage(Tilte, Message);
            mMessageErrorIns.ShowDialog();

            return mMessageErrorIns.MessageErrorResult;
        }
        #endregion

        #region コマンド実行・取得

        /// <summary>
        /// データ取得(Flash REQ)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">コマンド送信対象基板MACアドレス</param>
        private void GetValue(string TerminalMacAddr)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            // The MAC address travels as the worker argument. The shared RunWorkerCompleted
            // handler re-enables the window and disposes the worker.
            mBgwCommand.DoWork += BgwCommand_GetValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            mBgwCommand.RunWorkerAsync(TerminalMacAddr);
        }

        /// <summary>
        /// データ取得(Flash REQ)コマンド実行 *Workerスレッド
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_GetValue_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on the worker thread. Every screen change goes through Dispatcher.Invoke, which
            // waits for the UI thread.
            string TerminalMacAddr = (string)e.Argument;
            string messageString = "";

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報取得中", "端末名称を取得しています…", false);
            Thread.Sleep(500);

            // The command itself is addressed from the Data singleton's DstIP, DstPort and
            // SrcPort. The selected MAC is used only for the ARP step and for the error message.
            string MacAddr = TerminalMacAddr;

            // ARP送信
            Arp.PlcArpSetting(MacAddr);

            // コマンド送信
            GetFlashParam getFlashParam = new GetFlashParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // On failure the name box is left unchanged and the command's error text for this MAC
            // is shown.
            if (!getFlashParam.Execute(""))
            {
                // エラーダイアログ
                messageString = getFlashParam.GetErrorMessage(MacAddr);
                MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // 画面へ反映
                Dispatcher.Invoke(new DelegateSetTerminalName(SetTerminalName), getFlashParam);
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// 画面に取得した端末設定名称を設定する
        /// </summary>
        /// <param name="getFlashParam">Flashパラメータ取得コマンド情報</param>
        private void SetTerminalName(GetFlashParam getFlashParam)
        {
            // 取得したデータを画面に設定する
            textBox_setParam_general_termName.Text = getFlashParam.Response.TermName;
        }

        /// <summary>
        /// データ設定(Flash 設定要求)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">設定対象端末MACアドレス一覧</param>
        /// <param name="TerminalName">端末設定名称</param>
        private void SetValue(List<string> TerminalMacAddr, string TerminalName)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            // Set workers allow cancellation, so MessageStatusWindow_Closed can stop them between
            // terminals.
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_SetValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            // The MAC list and name are packed in an object array and unpacked in the same order
            // in BgwCommand_SetValue_DoWork.
            mBgwCommand.RunWorkerAsync(new object[] { TerminalMacAddr, TerminalName });
        }

        /// <summary>
        /// 内容設定(Flash 設定要求)コマンド実行 *Workerスレッド
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_SetValue_DoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = (object[])e.Argument;
            List<string> TerminalMacAddr = (List<string>)arguments[0];
            string TerminalName = (string)arguments[1];
            string messageString = "";

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報設定中", "端末名称を設定しています…", true);
            Thread.Sleep(500);

            // 送信失敗した端末を一時的に格納する
            List<string> errTermMacAddr = new List<string>();
            // allContinue starts true, so the first failure on a multi-terminal send shows the
            // error dialog. Choosing AllContinue turns it false, and later failures are only
            // collected for the summary.
            bool allContinue = true;

            for (int i = 0; i < TerminalMacAddr.Count; i++)
            {
                string MacAddr = TerminalMacAddr[i];

                // ARP送信
                Arp.PlcArpSetting(MacAddr);

                // コマンド送信
                SetFlashParam setFlashParam = new SetFlashParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                if (!setFlashParam.Execute("", TerminalName))
                {
                    // エラー情報を記録する
                    ErrorInfo[MacAddr] = ErrorClass.FailedParam;

                    // ErrorInfo and the error log are updated before any dialog, so a later Abort
                    // still leaves this terminal's failure recorded.
                    Function.ExportErrorLog(MacAddr, "パラメータ設定の変更に失敗しました。");

                    // エラーメッセージボックス
                    messageString = setFlashParam.GetErrorMessage(MacAddr);
                    // Each failing terminal is added once, in send order, for the summary below.
                    errTermMacAddr.Add(MacAddr);

                    // マルチデバイスの場合
                    if (1 < TerminalMacAddr.Count)
                    {
                        // 全端末ではなく一部端末への送信が失敗していた場合、
                        // 失敗した端末を表示し、全端末に送信完了した時点で端末表示をさせる
                        if (mBgwCommand.CancellationPending)
                        {
                            // Cancellation is tested before the error dialog, so a cancelled send
                            // does not ask about this failure. The terminal is already in
                            // errTermMacAddr, so the summary below still lists it.
                            e.Cancel = true;
                            break;
                        }

                        if (allContinue)
                        {
                            // エラーメッセージ
                            var errorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", messageString);
                            // Abort leaves the loop without setting e.Cancel. Later terminals are
                            // neither sent nor listed, but the summary of failures so far is still
                            // shown.
                            if (errorResult == MessageError.Result.Abort)
                            {
                                break;
                            }
                            else if (errorResult == MessageError.Result.AllContinue)
                            {
                                allContinue = false;
                            }
                        }
                    }
                    else
                    {
                        // With a single terminal each failure gets a plain message box, and no
                        // summary follows.
                        MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // エラー情報を記録する
                    ErrorInfo[MacAddr] = ErrorClass.SuccessParam;
                }

                // キャンセルの要求を確認する
                if (mBgwCommand.CancellationPending)
                {
                    // Checked after every terminal, success or failure, so a cancel takes effect
                    // before the next terminal is contacted.
                    e.Cancel = true;
                    break;
                }
            }

            // 全て送信完了した場合
            if (0 < errTermMacAddr.Count)
            {
                // The summary appears only for multi-terminal sends with at least one failure. For
                // example, three terminals of which the second failed give one listed MAC.
                if (1 < TerminalMacAddr.Count)
                {
                    messageString = "コマンド送信を完了しました。\r\n" +
                        "正常にコマンドを送信できなかった端末：\r\n";

                    foreach (var errMacAddr in errTermMacAddr)
                    {
                        messageString += string.Format("{0}\r\n", errMacAddr);
                    }
                    MessageBox.Show(messageString, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// インデックス取得(PowerCtrlIndex REQ)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">コマンド送信対象基板MACアドレス</param>
        private void GetIndexValue(string TerminalMacAddr)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            // Like the name read, this worker is not set up for cancellation, and the MAC is its
            // only argument.
            mBgwCommand.DoWork += BgwCommand_GetIndexValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            mBgwCommand.RunWorkerAsync(TerminalMacAddr);
        }

        /// <summary>
        /// インデックス取得(PowerCtrlIndex REQ)コマンド実行　[Workerスレッド]
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_GetIndexValue_DoWork(object sender, DoWorkEventArgs e)
        {
            string TerminalMacAddr = (string)e.Argument;
            string messageString = "";

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報取得中", "使用インデックスを取得しています…", false);
            Thread.Sleep(500);

            string MacAddr = TerminalMacAddr;

            // ARP送信
            Arp.PlcArpSetting(MacAddr);

            // コマンド送信
            GetPowerCtrlIndex getPowerCtrlIndex = new GetPowerCtrlIndex(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            // On success the reply goes to SetTerminalIndex on the UI thread. On failure the combo
            // keeps its previous selection.
            if (!getPowerCtrlIndex.Execute(""))
            {
                // エラーダイアログ
                messageString = getPowerCtrlIndex.GetErrorMessage(MacAddr);
                MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                // 画面へ反映
                Dispatcher.Invoke(new DelegateSetIndex(SetTerminalIndex), getPowerCtrlIndex);
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// 画面に取得したインデックスを設定する
        /// </summary>
        /// <param name="getPowerCtrlIndex">インデックス取得コマンドデータ</param>
        private void SetTerminalIndex(GetPowerCtrlIndex getPowerCtrlIndex)
        {
            // The combo items are strings "0" to "9". A reply value not among them gives -1 and
            // clears the selection.
            int index = listBox_setParam_carrier_usingIndex.Items.IndexOf(getPowerCtrlIndex.Response.IndexNum);
            listBox_setParam_carrier_usingIndex.SelectedIndex = index;
        }

        /// <summary>
        /// インデックス設定要求(PowerCtrlIndex SET)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">設定対象端末MACアドレス</param>
        /// <param name="TerminalIndex">端末に設定するインデックス</param>
        private void SetIndexValue(List<string> TerminalMacAddr, string TerminalIndex)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            // Same worker setup as SetValue, with the index string in place of the name.
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_SetIndexValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            mBgwCommand.RunWorkerAsync(new object[] { TerminalMacAddr, TerminalIndex });
        }

        /// <summary>
        /// インデックス設定(PowerCtrlIndex SET)コマンド実行 *Workerスレッド
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_SetIndexValue_DoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = (object[])e.Argument;
            List<string> TerminalMacAddr = (List<string>)arguments[0];
            string TerminalIndex = (string)arguments[1];
            string messageString = "";

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報設定中", "使用インデックスを設定しています…", true);
            Thread.Sleep(500);

            // 送信失敗した端末を一時的に格納する
            List<string> errTermMacAddr = new List<string>();
            bool allContinue = true;

            for (int i = 0; i < TerminalMacAddr.Count; i++)
            {
                string MacAddr = TerminalMacAddr[i];

                // ARP送信
                Arp.PlcArpSetting(MacAddr);

                // コマンド送信
                SetPowerCtrlIndex setPowerCtrlIndex = new SetPowerCtrlIndex(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // Unlike the name send, failures here are not written to ErrorInfo or the error
                // log. They reach only the dialogs and the summary.
                if (!setPowerCtrlIndex.Execute("", TerminalIndex))
                {
                    // エラーメッセージボックス
                    messageString = setPowerCtrlIndex.GetErrorMessage(MacAddr);
                    errTermMacAddr.Add(MacAddr);

                    // マルチデバイスの場合
                    if (1 < TerminalMacAddr.Count)
                    {
                        // 全端末ではなく一部端末への送信が失敗していた場合、
                        // 失敗した端末を表示し、全端末に送信完了した時点で端末表示をさせる
                        if (mBgwCommand.CancellationPending)
                        {
                            e.Cancel = true;
                            break;
                        }

                        if (allContinue)
                        {
                            // エラーメッセージ
                            var errorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", messageString);
                            // Abort stops the loop, and terminals after this one are not sent.
                            if (errorResult == MessageError.Result.Abort)
                            {
                                break;
                            }
                            else if (errorResult == MessageError.Result.AllContinue)
                            {
                                allContinue = false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }

                // キャンセルの要求を確認する
                if (mBgwCommand.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
            }

            // 全て送信完了した場合
            if (0 < errTermMacAddr.Count)
            {
                // A single-terminal failure was already shown above, so no summary is built.
                if (1 < TerminalMacAddr.Count)
                {
                    messageString = "コマンド送信を完了しました。\r\n" +
                        "正常にコマンドを送信できなかった端末：\r\n";

                    foreach (var errMacAddr in errTermMacAddr)
                    {
                        messageString += string.Format("{0}\r\n", errMacAddr);
                    }
                    MessageBox.Show(messageString, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// キャリアマップ情報取得(PowerCtrl REQ,Not2To28 REQ)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">コマンド送信対象基板MACアドレス</param>
        /// <param name="TerminalIndex">取得対象インデックス</param>
        private void GetCarrierValue(string TerminalMacAddr, string TerminalIndex)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            // Reading a map is not set up for cancellation. The worker runs through all areas or
            // stops at the first failure.
            mBgwCommand.DoWork += BgwCommand_GetCarrierValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            mBgwCommand.RunWorkerAsync(new string[] { TerminalMacAddr, TerminalIndex });
        }

        /// <summary>
        /// キャリアマップ情報取得(PowerCtrl REQ,Not2To28 REQ)コマンドを実行する　[Workerスレッド]
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_GetCarrierValue_DoWork(object sender, DoWorkEventArgs e)
        {
            // The argument is a string array, unlike the set workers, which take object arrays
            // mixing a MAC list and strings.
            string[] args = (string[])e.Argument;
            string TerminalMacAddr = args[0];
            string TerminalIndex = args[1];
            string messageString = "";
            // Collects one reply string per area, in area order 0 to 10, which SetTerminalCarrier
            // turns into grid rows. mCarrierIndex is cleared below, so a failed read leaves
            // nothing for Save to use.
            List<string> powerCtrlValAll = new List<string>();

            // 選択したインデックスを記録しておく
            mCarrierIndex = "";

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報取得中", "キャリア設定値を取得しています…", false);
            Thread.Sleep(500);

            string MacAddr = TerminalMacAddr;

            // ARP送信
            Arp.PlcArpSetting(MacAddr);

            // Stays false if the first request fails. After the loop, true means every one of the
            // 11 area reads succeeded, because the loop breaks at the first failure.
            bool isExecute = false;

            // コマンド送信
            for (int index = CarrierAreaNumMin; index <= CarrierAreaNumMax; index++)
            {
                GetPowerCtrl getPowerCtrl = new GetPowerCtrl(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // Each request names the index and the area number as the strings "0" to "10".
                isExecute = getPowerCtrl.Execute("", TerminalIndex, index.ToString());
                if (!isExecute)
                {
                    // エラーダイアログ
                    messageString = getPowerCtrl.GetErrorMessage(MacAddr);
                    MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                }
                else
                {
                    // Trailing NULs are cut from the reply, so an area whose reply ends in NUL
                    // characters shows only the values before them. A NUL inside the string
                    // survives and becomes '0' later.
                    string data = getPowerCtrl.Response.PowerCtrlVal.TrimEnd('\0');
                    powerCtrlValAll.Add(data);
                }
            }

            // The notch map is requested only when every area was read, so the grid is never shown
            // with partial carrier values.
            if (isExecute)
            {
                GetNot2To28 getNot2To28 = new GetNot2To28(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                // If the notch read fails, the carrier values already read are dropped and the
                // grid keeps its previous contents.
                if (!getNot2To28.Execute(""))
                {
                    // エラーダイアログ
                    messageString = getNot2To28.GetErrorMessage(MacAddr);
                    MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    Dispatcher.Invoke(new DelegateSetPowerCtrl(SetTerminalCarrier), powerCtrlValAll);
                    // The carriers must be bound before the notch states are applied, because
                    // SetTerminalNotch reads the cell TextBlocks of the new rows.
                    Dispatcher.Invoke(new DelegateSetNotch(SetTerminalNotch), getNot2To28);

                    // The index is recorded only after both the carrier values and the notch map
                    // reached the screen. The save file name takes this value as its suffix.
                    mCarrierIndex = TerminalIndex;
                }
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// 取得したキャリア設定値を画面に表示する
        /// </summary>
        /// <param name="PowerCtrlValAll">パワーコントロール設定値配列</param>
        private void SetTerminalCarrier(List<string> PowerCtrlValAll)
        {
            // Exceptions while building or binding are swallowed without a message, leaving the
            // grid as it was when the failure occurred.
            try
            {
                List<string[]> carrierItem = new List<string[]>();

                // Each area's string is split separately, so rows never mix carriers of two areas.
                foreach (var item in PowerCtrlValAll)
                {
                    List<char> chars = new List<char>();
                    foreach (var c in item)
                    {
                        chars.Add(c);
                    }

                    List<string> carrierItems = new List<string>();
                    // The reply is cut into two-character carrier values. An odd trailing
                    // character is paired with '0' because ElementAtOrDefault returns NUL past the
                    // end.
                    for (int carrier = 0; carrier < chars.Count; carrier += CarrierLength)
                    {
                        char firstChar = chars.ElementAtOrDefault(carrier);
                        char secondChar = chars.ElementAtOrDefault(carrier + 1);

                        StringBuilder carrierValue = new StringBuilder();

                        // A NUL character in the reply stands for an unset value and is shown as
                        // '0', so each cell always holds two characters.
                        if (firstChar == 0x00)
                        {
                            firstChar = DefalutValue;
                        }
                        if (secondChar == 0x00)
                        {
                            secondChar = DefalutValue;
                        }

                        carrierValue.Append(firstChar, 1);
                        carrierValue.Append(secondChar, 1);

                        carrierItems.Add(carrierValue.ToString());
                    }

                    // DataGridにバインドする配列に変換
                    int colIndex = 1;
                    List<string> members = new List<string>();
                    foreach (var carrier in carrierItems)
                    {
                        members.Add(carrier);
                        // colIndex counts the values in the current row starting at 1, and the row
                        // is closed when it reaches the column count. For example, with 8 columns
                        // each area of 40 values gives 5 full rows and area 10 with 32 values
                        // gives 4, 54 rows in all.
                        if (dataGrid_setParam_carrier_member.Columns.Count() <= colIndex)
                        {
                            // Resetting to 0 before the increment below makes the next row start
                            // again at 1.
                            colIndex = 0;
                            carrierItem.Add(members.ToArray());
                            members.Clear();
                        }
                        colIndex++;
                    }

                    // The last values of an area that do not fill a whole row still form their own
                    // shorter row.
                    if (0 != members.Count)
                    {
                        carrierItem.Add(members.ToArray());
                    }
                }
                // キャリア情報を画面に表示する
                dataGrid_setParam_carrier_member.ItemsSource = carrierItem;
                // Layout is forced so that row containers and cell TextBlocks exist before
                // SetTerminalNotch reads them.
                dataGrid_setParam_carrier_member.UpdateLayout();
            }
            catch
            {
                //メッセージ無し
            }
        }

        /// <summary>
        /// 取得したキャリア付与状態を画面に表示する
        /// </summary>
        /// <param name="getNot2To28">キャリア付与状態取得コマンド情報</param>
        private void SetTerminalNotch(GetNot2To28 getNot2To28)
        {
            // A failure here, such as a reply character that is not hex or a map too short for the
            // grid, is swallowed. Cells reached before it keep their new state and the rest keep
            // their old one.
            try
            {
                StringBuilder reverseData = new StringBuilder();
                string tmpValue = string.Empty;

                // バイナリデータに変換する
                string notchMap = getNot2To28.Response.NotchMap;
                for (int i = 0; i < notchMap.Length; i++)
                {
                    var tmpString = notchMap.Substring(i, 1);
                    // Each hex character becomes 4 bits, most significant first. Every second
                    // character completes a byte whose 8 bits are then reversed, so bit 0 lands on
                    // the first cell. For example "A1" gives 10100001, reversed 10000101, so cells
                    // 1, 6 and 8 of that group become 1.
                    var b = System.Convert.ToString(System.Convert.ToInt16(tmpString, 16), 2);
                    tmpValue += b.PadLeft(4, '0');

                    // A trailing odd hex character never completes a byte, so its bits are not
                    // applied to any cell.
                    if (0 == (i + 1) % 2)
                    {
                        reverseData.Append(new string(Enumerable.Reverse(tmpValue).ToArray()).PadRight(8, '0'));
                        tmpValue = string.Empty;
                    }
                }

                // DataGridのCellに対して状態をバインドする
                int reverseDataIndex = 0;
                // Every row needs a generated container for ContainerFromIndex. Row virtualization
                // is off for this grid, and SetTerminalCarrier forces a layout pass just before
                // this runs.
                for (int i = 0; i < this.dataGrid_setParam_carrier_member.Items.Count; i++)
                {
                    var row = (DataGridRow)this.dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(i);
                    // reverseDataIndex advances for every column position, including positions
                    // past the end of a shorter row, so bits stay aligned with column slots rather
                    // than with values.
                    for (int j = 0; j < this.dataGrid_setParam_carrier_member.Columns.Count; j++, reverseDataIndex++)
                    {
                        string value = reverseData.ToString().Substring(reverseDataIndex, 1);
                        var cellContent = this.dataGrid_setParam_carrier_member.Columns[j].GetCellContent(row) as TextBlock;

                        // A cell is editable and black only when it has a value and its bit is 1
                        // (NotchNotEnable). Empty cells are always greyed out.
                        if (!string.IsNullOrEmpty(cellContent.Text))
                        {
                            if (NotchNotEnable.ToString() == value)
                            {
                                cellContent.IsEnabled = true;
                                cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x00, 0x00, 0x00));
                            }
                            else
                            {
                                cellContent.IsEnabled = false;
                                cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x69, 0x69, 0x69));
                            }
                        }
                        else
                        {
                            cellContent.IsEnabled = false;
                            cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x69, 0x69, 0x69));
                        }
                    }
                }
            }
            catch
            {
                //メッセージなし
            }
        }

        /// <summary>
        /// キャリアマップ情報設定(PowerCtrl Set, Not2To28 Set)コマンド実行処理 *ラッパー
        /// </summary>
        /// <param name="TerminalMacAddr">設定対象端末MACアドレス</param>
        /// <param name="TerminalIndex">設定対象端末インデックス</param>
        /// <param name="PowerCtrlVal">キャリアマップ表示結果</param>
        /// <param name="NotchMap">キャリア消磁状態</param>
        private void SetCarrierValue(List<string> TerminalMacAddr, string TerminalIndex, string PowerCtrlVal, string NotchMap)
        {
            // バックグラウンド処理
            mBgwCommand = new BackgroundWorker();
            mBgwCommand.WorkerSupportsCancellation = true;
            mBgwCommand.DoWork += BgwCommand_SetCarrierValue_DoWork;
            mBgwCommand.RunWorkerCompleted += BgwCommand_RunWorkerCompleted;
            // Four arguments are packed in the order MAC list, index, carrier string and notch
            // map, and the worker unpacks them in the same order.
            mBgwCommand.RunWorkerAsync(new object[] { TerminalMacAddr, TerminalIndex, PowerCtrlVal, NotchMap });
        }

        /// <summary>
        /// キャリアマップ情報設定(PowerCtrl Set, Not2To28 Set)コマンド実行　[Workerスレッド]
        /// 
        /// *決められた通りの送信
        /// [PowerCtrl Set][Not2To28 Set]
        /// 
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_SetCarrierValue_DoWork(object sender, DoWorkEventArgs e)
        {
            var arguments = (object[])e.Argument;
            List<string> TerminalMacAddr = (List<string>)arguments[0];
            string TerminalIndex = (string)arguments[1];
            string PowerCtrlVal = (string)arguments[2];
            string NotchMap = (string)arguments[3];
            // The carrier string is split once into area strings of up to 80 characters, and the
            // same list is sent to every terminal.
            string messageString = "";

            // 最大データ領域単位でデータを分割する
            List<string> powerCtrlValAreaList = GetPowerCtrlValAreaUnit(PowerCtrlVal);

            // ステータスダイアログ表示
            Dispatcher.Invoke(new DelegateMessageStatusShow(MessageStatusShow), "情報設定中", "キャリア設定値を設定しています…", true);
            Thread.Sleep(500);

            List<string> errTermMacAddr = new List<string>();
            // allContinue is shared across terminals and both failure kinds, so one AllContinue
            // answer silences the error dialog for later carrier-value and notch failures alike.
            bool allContinue = true;

            for (int i = 0; i < TerminalMacAddr.Count; i++)
            {
                string MacAddr = TerminalMacAddr[i];

                // ARP送信
                Arp.PlcArpSetting(MacAddr);

                // コマンド送信
                bool isExecute = false;
                // Areas are sent in order 0 to 10, and the loop stops at the first failure.
                // isExecute is true afterwards only if every area was accepted.
                for (int areaIndex = CarrierAreaNumMin; areaIndex <= CarrierAreaNumMax; areaIndex++)
                {
                    SetPowerCtrl setPowerCtrl = new SetPowerCtrl(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    // If the map has fewer areas than CarrierAreaNumMax + 1, ElementAtOrDefault
                    // passes null for the missing areas.
                    isExecute = setPowerCtrl.Execute("", TerminalIndex, areaIndex.ToString(), powerCtrlValAreaList.ElementAtOrDefault(areaIndex));
                    if (!isExecute)
                    {
                        // エラーメッセージボックス
                        messageString = setPowerCtrl.GetErrorMessage(MacAddr);
                        // A failed area stops this terminal's sends. The areas after it are not
                        // sent and the notch map is skipped.
                        break;
                    }
                }

                if (!isExecute)
                {
                    errTermMacAddr.Add(MacAddr);

                    // マルチデバイスの場合
                    if (1 < TerminalMacAddr.Count)
                    {
                        // 全端末ではなく一部端末への送信が失敗していた場合、
                        // 失敗した端末を表示し、全端末に送信完了した時点で端末表示をさせる
                        if (allContinue)
                        {
                            // Here cancellation is checked only while dialogs are still being
                            // shown. After AllContinue it is picked up by the check at the end of
                            // the loop body.
                            if (mBgwCommand.CancellationPending)
                            {
                                e.Cancel = true;
                                break;
                            }

                            // エラーメッセージ
                            var errorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", messageString);
                            if (errorResult == MessageError.Result.Abort)
                            {
                                break;
                            }
                            else if (errorResult == MessageError.Result.AllContinue)
                            {
                                allContinue = false;
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {
                    // キャリア付与情報
                    SetNot2To28 setNot2To28 = new SetNot2To28(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    // The notch map goes out only after all 11 areas were accepted, and the same
                    // 128-character map is sent to each terminal.
                    if (!setNot2To28.Execute("", NotchMap))
                    {
                        // エラーメッセージボックス
                        messageString = setNot2To28.GetErrorMessage(MacAddr);
                        // A terminal is listed once whether its carrier values or its notch map
                        // failed.
                        errTermMacAddr.Add(MacAddr);

                        // マルチデバイスの場合
                        if (1 < TerminalMacAddr.Count)
                        {
                            // 全端末ではなく一部端末への送信が失敗していた場合、
                            // 失敗した端末を表示し、全端末に送信完了した時点で端末表示をさせる
                            if (allContinue)
                            {
                                if (mBgwCommand.CancellationPending)
                                {
                                    e.Cancel = true;
                                    break;
                                }

                                // エラーメッセージ
                                var errorResult = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", messageString);
                                if (errorResult == MessageError.Result.Abort)
                                {
                                    break;
                                }
                                else if (errorResult == MessageError.Result.AllContinue)
                                {
                                    allContinue = false;
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show(messageString, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }

                // キャンセルの要求を確認する
                if (mBgwCommand.CancellationPending)
                {
                    e.Cancel = true;
                    break;
                }
            }

            // 全て送信完了した場合
            if (0 < errTermMacAddr.Count)
            {
                if (1 < TerminalMacAddr.Count)
                {
                    // The summary replaces messageString and lists each failed MAC on its own
                    // line.
                    messageString = "コマンド送信を完了しました。\r\n" +
                        "正常にコマンドを送信できなかった端末：\r\n";

                    foreach (var errMacAddr in errTermMacAddr)
                    {
                        messageString += string.Format("{0}\r\n", errMacAddr);
                    }
                    MessageBox.Show(messageString, "", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }

            // ステータスメッセージボックス終了要求
            Dispatcher.Invoke(new DelegateMessageStatusClose(MessageStatusClose));

            e.Result = messageString;
        }

        /// <summary>
        /// Workerスレッド終了イベントハンドラ
        /// </summary>
        /// <param name="sender">イベント発生ソースオブジェクト</param>
        /// <param name="e">データ</param>
        private void BgwCommand_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // 画面更新可能状態
            this.IsEnabled = true;

            // スレッド終了/リソース解放
            mBgwCommand.Dispose();
            // The field is cleared so MessageStatusWindow_Closed no longer finds a worker to
            // cancel.
            mBgwCommand = null;
        }

        /// <summary>
        /// キャリア情報画面の初期化
        /// </summary>
        private void InitCarrierControl()
        {
            // コンボボックスにキャリアIndexを設定
            listBox_setParam_carrier_usingIndex.Items.Clear();
            // Both combos are cleared first, then filled with the strings "0" to "9". Index
            // lookups elsewhere match by these strings.
            listBox_setParam_carrier_getIndex.Items.Clear();

            for (int index = CarrierIndexMin; index <= CarrierIndexMax; index++)
            {
                listBox_setParam_carrier_usingIndex.Items.Add($"{index}");
                listBox_setParam_carrier_getIndex.Items.Add($"{index}");
            }

            // DataGridのカラム並び替え不可に設定する
            dataGrid_setParam_carrier_member.CanUserReorderColumns = false;

            // DataGridのカラムソート不可に設定する
            dataGrid_setParam_carrier_member.CanUserSortColumns = false;

            // 仮想化を無効にする
            dataGrid_setParam_carrier_member.EnableRowVirtualization = false;

            // SetCarrierButton depends on listBox_setParam_NodeList already being filled, which
            // Window_Loaded does before calling here.
            SetCarrierButton();
        }

        /// <summary>
        /// キャリア情報ボタンの有効/無効を切り替える
        /// </summary>
        private void SetCarrierButton()
        {
            // The carrier controls are usable only when the route information supplied at least
            // one terminal.
            if (0 < listBox_setParam_NodeList.Items.Count)
            {
                // 有効
                groupBox_setParam_carrier_usingIndex.IsEnabled = true;
                groupBox_setParam_carrier_param.IsEnabled = true;
            }
            else
            {
                groupBox_setParam_carrier_usingIndex.IsEnabled = false;
                groupBox_setParam_carrier_param.IsEnabled = false;
            }
        }

        /// <summary>
        /// キャリアマップ情報表示結果を領域単位に区切った結果を返す
        /// </summary>
        /// <param name="PowerCtrlVal">キャリアマップ表示結果</param>
        /// <returns>領域単位で区切ったキャリアマップ表示結果</returns>
        private List<string> GetPowerCtrlValAreaUnit(string PowerCtrlVal)
        {
            // Works on two-character pieces, so the input must have even length. The send check
            // guarantees this, because an odd length leaves a one-character piece that IsTwoDigit
            // rejects.
            List<string> powerCtrlValAreaUnitList = new List<string>();
            StringBuilder areaValue = new StringBuilder();

            List<string> dataList = new List<string>();
            for (int i = 0; i < PowerCtrlVal.Length; i += CarrierLength)
            {
                dataList.Add(PowerCtrlVal.Substring(i, CarrierLength));
            }

            for (int i = 0; i < dataList.Count; i++)
            {
                areaValue.Append(dataList.ElementAtOrDefault(i));

                // 領域単位で区切る
                int mod = (i + 1) % CarrierAreaNumUnit;
                if (mod == 0)
                {
                    powerCtrlValAreaUnitList.Add(areaValue.ToString());
                    areaValue.Clear();
                    continue;
                }
            }

            // 配列の要素数に応じた余り数が分割領域と噛み合わない単位の要素
            if (0 != areaValue.ToString().Length)
            {
                powerCtrlValAreaUnitList.Add(areaValue.ToString());
            }

            return powerCtrlValAreaUnitList;
        }

        /// <summary>
        /// キャリアマップ情報送信用データを取得する
        /// </summary>
        /// <returns>キャリアマップ送信データ</returns>
        private string GetCarrierMemberToCmdData()
        {
            string tmp = string.Empty;
            StringBuilder carrierMap = new StringBuilder();
            // The cast expects the List<string[]> set by SetTerminalCarrier or
            // SetSaveDataToCarrierMember. Null, before any map is shown, yields an empty string.
            var items = (List<string[]>)this.dataGrid_setParam_carrier_member.ItemsSource;

            if (null != items)
            {
                foreach (var item in items)
                {
                    foreach (var carrier in item)
                    {
                        // Values longer than two characters are kept whole, so the result's
                        // length, and how it later splits, follows the typed text.
                        carrierMap.Append(carrier.PadLeft(CarrierLength, DefalutValue));
                    }
                }
                tmp = carrierMap.ToString();
            }

            return tmp;
        }

        /// <summary>
        /// キャリア付与状態送信用データを取得する
        /// </summary>
        /// <returns>キャリア付与状態送信データ</returns>
        private string GetCarrierNotchToCmdData()
        {
            // Cells are read row by row and column by column, one bit per column slot. Empty slots
            // of a shorter row are greyed and so count as 0.
            StringBuilder tmpReverse = new StringBuilder();
            StringBuilder notchMap = new StringBuilder();

            // ノッチ情報の値を取得する
            for (int i = 0; i < this.dataGrid_setParam_carrier_member.Items.Count; i++)
            {
                var row = (DataGridRow)this.dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(i);
                for (int j = 0; j < this.dataGrid_setParam_carrier_member.Columns.Count; j++)
                {
                    // An enabled (black) TextBlock gives 1 and a disabled (grey) one gives 0. The
                    // cast throws if a cell's content is not a TextBlock.
                    if (((TextBlock)this.dataGrid_setParam_carrier_member.Columns[j].GetCellContent(row)).IsEnabled)
                    {
                        // 使用不可項目
                        tmpReverse.Append(NotchNotEnable.ToString());
                    }
                    else
                    {
                        // 使用可能項目
                        tmpReverse.Append(NotchEnable.ToString());
                    }
                }
            }

            // 8bit単位で逆順にし、4bit単位で16進数に変換する
            for (int i = 0; i < tmpReverse.ToString().Length; i += 8)
            {
                // Substring(i, 8) needs the cell count to be a multiple of 8. The 8-column grid
                // keeps it that way.
                var reverse = new string(tmpReverse.ToString().Substring(i, 8).Reverse().ToArray());
                // Each reversed byte is split into its high and low 4 bits, each written as one
                // lowercase hex digit. For example, cells 1,0,1,0,0,0,0,1 read 10100001, reverse
                // to 10000101 and give "85", which SetTerminalNotch turns back into the same
                // cells.
                for (int j = 0; j < 2; j++)
                {
                    var bit = j * 4;
                    var b = System.Convert.ToInt16(reverse.Substring(bit, 4), 2);
                    notchMap.Append(System.Convert.ToString(b, 16));
                }
            }

            // The map is padded with '0' to NotchMapMax (128) characters, so carriers beyond the
            // grid are sent as 0.
            return notchMap.ToString().PadRight(NotchMapMax, DefalutValue);
        }

        /// <summary>
        /// ファイルパスからインデックスを割り出し、インデックスの選択を行う
        /// </summary>
        /// <param name="filePath">読込ファイルパス</param>
        private void SetSaveDataToCarrierIndex(string filePath)
        {
            // IsFileName has already checked that the name is not empty and that its last
            // character is a digit from 0 to 9.
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            // Only the last character is used, so the index is a single digit, matching the 0 to 9
            // range of the combo boxes.
            string index = fileName.Substring(fileName.Length - 1, 1);

            // The combo items are strings "0" to "9", so the lookup is by string. An unknown value
            // gives -1, which clears the selection.
            int listIndex = listBox_setParam_carrier_getIndex.Items.IndexOf(index);

            listBox_setParam_carrier_getIndex.SelectedIndex = listIndex;
            // The loaded index replaces any read before, as the save file name's suffix.
            mCarrierIndex = index;
        }

        /// <summary>
        /// CSV情報を読み込み、DataGridにキャリア情報を表示するための配列に変換する
        /// </summary>
        /// <param name="readData">キャリア情報</param>
        private void SetSaveDataToCarrierMember(string readData)
        {
            // Rows here are filled straight through the whole file, not restarted per area as in
            // SetTerminalCarrier. When the column count divides 40, both give the same rows.
            List<string[]> carrierItem = new List<string[]>();
            List<string> tmpCarrier = new List<string>();
            var splitCarrierValues = readData.Split(',');

            // 単一の配列に格納する
            for (int i = 0; i < splitCarrierValues.Length; i++)
            {
                string carrierValue = splitCarrierValues.ElementAtOrDefault(i);
                tmpCarrier.Add(carrierValue.PadLeft(CarrierLength, DefalutValue));
                // For example, with 8 columns fields 1 to 8 form row 0 and field 432 closes row
                // 53.
                int mod = (i + 1) % dataGrid_setParam_carrier_member.Columns.Count;
                if (mod == 0)
                {
                    // DataGridのカラム数が揃ったら、キャリア情報変換結果配列に追加する
                    // 追加したら、単一データ配列は初期化する
                    carrierItem.Add(tmpCarrier.ToArray());
                    tmpCarrier.Clear();
                }
            }

            if (0 != tmpCarrier.Count())
            {
                carrierItem.Add(tmpCarrier.ToArray());
            }
            //DataGridにバインド
            dataGrid_setParam_carrier_member.ItemsSource = carrierItem;
        }

        /// <summary>
        /// CSV情報を読み込み、DataGridにキャリア付与状態を画面に表示する
        /// </summary>
        /// <param name="readData">キャリア付与情報</param>
        private void SetSaveDataToNotch(string readData)
        {
            //キャリア付与情報のためのデータ
            List<int[]> notchItem = new List<int[]>();
            List<int> tmpNotch = new List<int>();
            // Notch values are grouped into rows of the column count exactly like the carrier
            // fields, so notchItem[i][j] belongs to the cell in row i, column j.
            var splitNotchValues = readData.Split(',');

            // 単一の配列に格納する
            for (int i = 0; i < splitNotchValues.Length; i++)
            {
                // IsNotchFormat has already required every field to parse to 0 or 1, so this parse
                // succeeds for files that passed the format check.
                int notchValue = int.Parse(splitNotchValues.ElementAtOrDefault(i));
                tmpNotch.Add(notchValue);
                int mod = (i + 1) % dataGrid_setParam_carrier_member.Columns.Count;
                if (mod == 0)
                {
                    // DataGridのカラム数が揃ったら、付与情報変換結果配列に追加する
                    // 追加したら、単一データ配列は初期化する
                    notchItem.Add(tmpNotch.ToArray());
                    tmpNotch.Clear();
                }
            }
            if (0 != tmpNotch.Count())
            {
                notchItem.Add(tmpNotch.ToArray());
            }

            // DataGridのCellに対して状態をバインドする
            for (int i = 0; i < this.dataGrid_setParam_carrier_member.Items.Count; i++)
            {
                // Layout is forced so the rows of the newly bound ItemsSource have containers and
                // cell TextBlocks before they are read.
                this.dataGrid_setParam_carrier_member.UpdateLayout();

                var notchValue = notchItem.ElementAtOrDefault(i);
                var row = (DataGridRow)this.dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(i);

                for (int j = 0; j < this.dataGrid_setParam_carrier_member.Columns.Count; j++)
                {
                    int isEnable = notchValue.ElementAtOrDefault(j);
                    var cellContent = this.dataGrid_setParam_carrier_member.Columns[j].GetCellContent(row) as TextBlock;

                    // A cell is enabled only if it has text and its saved value is 1. Missing
                    // values read as 0 through ElementAtOrDefault and are greyed out.
                    if (!string.IsNullOrEmpty(cellContent.Text) && NotchNotEnable == isEnable)
                    {
                        cellContent.IsEnabled = true;
                        cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x00, 0x00, 0x00));
                    }
                    else
                    {
                        cellContent.IsEnabled = false;
                        cellContent.Foreground = new SolidColorBrush(Color.FromArgb(255, 0x69, 0x69, 0x69));
                    }
                }
            }
        }

        /// <summary>
        /// 保存データにキャリア情報データを成形する
        /// </summary>
        /// <returns>キャリア情報</returns>
        private string GetCarrierMemberToSaveData()
        {
            string tmp = string.Empty;
            var items = (List<string[]>)this.dataGrid_setParam_carrier_member.ItemsSource;

            if (null != items)
            {
                StringBuilder carrierString = new StringBuilder();

                foreach (var item in items)
                {
                    foreach (var carrier in item)
                    {
                        // Values are padded to two characters with '0' and joined by commas. The
                        // trailing comma is removed below, so 432 cells give 432 fields.
                        carrierString.Append(carrier.PadLeft(CarrierLength, DefalutValue));
                        carrierString.Append(",");
                    }
                }
                // Only values present in the row arrays are written. Slots beyond a shorter row
                // have no entry and add no field.
                tmp = carrierString.ToString().TrimEnd(',');
            }

            return tmp;
        }

        /// <summary>
        /// 保存データにキャリア付与データを成形する
        /// </summary>
        /// <returns>キャリア付与データ</returns>
        private string GetCarrierNocthToSaveData()
        {
            string tmp = string.Empty;
            // Unlike the carrier line, this walks every column slot of every row, so slots beyond
            // a shorter row add a 0 each. The CarrierNumMax cap stops the list at 432.
            List<int> notchStateList = new List<int>();

            for (int i = 0; i < this.dataGrid_setParam_carrier_member.Items.Count; i++)
            {
                var row = (DataGridRow)this.dataGrid_setParam_carrier_member.ItemContainerGenerator.ContainerFromIndex(i);
                for (int j = 0; j < this.dataGrid_setParam_carrier_member.Columns.Count; j++)
                {
                    // At most CarrierNumMax (432) values are written, the count IsNotchFormat
                    // demands on load.
                    if (notchStateList.Count() >= CarrierNumMax)
                    {
                        // The break leaves only the column loop. Later rows re-enter it and break
                        // at once, so the count never exceeds 432.
                        break;
                    }

                    if (((TextBlock)this.dataGrid_setParam_carrier_member.Columns[j].GetCellContent(row)).IsEnabled)
                    {
                        notchStateList.Add(NotchNotEnable);
                    }
                    else
                    {
                        notchStateList.Add(NotchEnable);
                    }
                }
            }

            if (null != notchStateList)
            {
                StringBuilder notchStateString = new StringBuilder();

                foreach (var item in notchStateList)
                {
                    // The "00" format writes each state as "00" or "01". int.Parse on load reads
                    // them back as 0 and 1.
                    var tmpValue = string.Format("{0:00}", item);
                    notchStateString.Append(tmpValue);
                    notchStateString.Append(",");
                }
                // Only the final comma is removed, so 432 states give 432 fields.
                tmp = notchStateString.ToString().TrimEnd(',');
            }

            return tmp;
        }

        /// <summary>
        /// ファイルを開き、データを取得する
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns></returns>
        private List<string> ReadFile(string filePath)
        {
            // Returns an empty list when the file does not exist. Each line is kept without its
            // line break, and a final line ending adds no empty entry.
            List<string> readData = new List<string>();
            try
            {
                if (File.Exists(filePath))
                {
                    using (StreamReader sr = new StreamReader(filePath, Encoding.GetEncoding(EncodingText)))
                    {
                        while (!sr.EndOfStream)
                        {
                            string line = sr.ReadLine();
                            readData.Add(line);
                        }
                    }
                }
            }
            catch
            {
                // A read error returns the lines gathered so far, possibly none. The format check
                // decides whether they are usable.
                return readData;
            }

            return readData;
        }

        /// <summary>
        /// ファイルにデータを書き込む
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <param name="writeData">書き込むデータ</param>
        /// <returns></returns>
        private bool WriteToFile(string filePath, List<string> writeData)
        {
            bool result = false;

            try
            {
                //ディレクトリ異常存在しないとき、ディレクトリ作成処理
                if (CreateDirectory(filePath))
                {
                    //Shift_JIS文字コードで書き込む。すでにファイルあるとき上書き
                    using (StreamWriter writeCSV = new StreamWriter(filePath, false, Encoding.GetEncoding(EncodingText)))
                    {
                        StringBuilder data = new StringBuilder();
                        foreach (var wData in writeData)
                        {
                            data.Append(wData);
                            // Every line, the last included, ends in CRLF, and ReadFile on load
                            // returns the same two lines.
                            data.Append("\r\n");
                        }
                        writeCSV.Write(data.ToString());
                        writeCSV.Flush();
                    }
                    result = true;
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// ファイルパスのディレクトリを作成する
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns></returns>
        private bool CreateDirectory(string filePath)
        {
            bool result = false;
            try
            {
                // Path.GetDirectoryName gives the folder of the target file.
                // Directory.CreateDirectory also creates any missing parent folders.
                string fileDir = Path.GetDirectoryName(filePath);
                //ディレクトリ存在しないときディレクトリ作成
                if (!Directory.Exists(fileDir))
                {
                    Directory.CreateDirectory(fileDir);
                }
                result = true;
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// ファイル名が正しいかチェックする
        /// </summary>
        /// <param name="filePath">ファイルパス</param>
        /// <returns></returns>
        private bool IsFileName(string filePath)
        {
            bool result = false;
            int index = 0;

            // A name such as map_3.csv passes with index 3. A name ending in a letter, or an empty
            // name such as ".csv", fails. Only the final character counts, so map_13 is read as
            // index 3.
            string fileName = Path.GetFileNameWithoutExtension(filePath);
            if (string.Empty != fileName && int.TryParse(fileName.Substring(fileName.Length - 1, 1), out index))
            {
                if (CarrierIndexMin <= index && index <= CarrierIndexMax)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// データが正常か判定する
        /// </summary>
        /// <param name="readData">キャリアの情報</param>
        /// <returns></returns>
        private bool IsNormalFileData(List<string> readData)
        {
            bool result = false;

            // The file may have at most FileDataRow (2) lines: the carrier values on line 0 and
            // the notch states on line 1. Both must hold exactly 432 comma-separated fields.
            if (FileDataRow >= readData.Count())
            {
                // ノッチ情報の場合のみ
                var notch = readData.ElementAtOrDefault(FileDataNotchRowIndex);
                if (null != notch)
                {
                    var splitNotchData = notch.Split(',');
                    if (IsNotchFormat(splitNotchData))
                    {
                        // キャリア情報
                        var carrier = readData.ElementAtOrDefault(FileDataCarrierRowIndex);
                        if (null != carrier)
                        {
                            var splitCarrierData = carrier.Split(',');
                            if (IsCarrierSaveDataFormat(splitCarrierData))
                            {
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ノッチマップの値が0か1のみかチェックする
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsNotchFormat(string[] data)
        {
            // For example, a line of 432 fields that are all "00" or "01" passes. A single field
            // "2" or "x" stops the loop and returns false.
            bool result = false;

            // Exactly CarrierNumMax (432) fields are required, each parsing to 0 or 1. Any other
            // count returns false without looking at the values.
            if (CarrierNumMax == data.Count())
            {
                foreach (var item in data)
                {
                    var value = 0;
                    if (int.TryParse(item, out value))
                    {
                        if (value == NotchEnable || NotchNotEnable == value)
                        {
                            result = true;
                        }
                        else
                        {
                            result = false;
                            break;
                        }
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// キャリア項目が16進数の数値か2桁か判定する
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsCarrierSaveDataFormat(string[] data)
        {
            // The result is true only after the loop has checked every entry. A count other than
            // 432 skips the loop and returns false.
            bool result = false;

            // Exactly 432 entries are required, each a hex number at least CarrierLength
            // characters long.
            if (CarrierNumMax == data.Count())
            {
                // キャリアの項目数を比較
                foreach (var item in data)
                {
                    if (IsCarrierFormat(item))
                    {
                        result = true;
                    }
                    else
                    {
                        result = false;
                        break;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// キャリア情報の項目が正常な16進数かチェックする
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsCarrierFormat(string data)
        {
            // Both checks always run, and the value is valid only if it parses as hex and has at
            // least CarrierLength characters. So "A" fails, while "0A" and "00A" pass.
            bool result = true;

            if (!IsHexNumber(data))
            {
                result = false;
            }

            if (!IsTwoDigit(data))
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 16進数の数値か判定する
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsHexNumber(string data)
        {
            // More than eight hex digits overflow int and are rejected as well, so an entry such
            // as "123456789" fails.
            bool result = false;

            try
            {
                // NumberStyles.HexNumber accepts hex digits in either case and surrounding white
                // space. Any other input makes int.Parse throw, which is caught as false.
                int value = int.Parse(data, NumberStyles.HexNumber);
                result = true;
            }
            catch
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// 2桁の文字か
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        private bool IsTwoDigit(string data)
        {
            // Length includes any white space, so " A" passes both this check and IsHexNumber.
            bool result = false;

            // The length is checked as at least CarrierLength, together with IsHexNumber in
            // IsCarrierFormat.
            if (CarrierLength <= data.Length)
            {
                result = true;
            }

            return result;
        }

        /// <summary>
        /// 文字列を配列に変換する
        /// </summary>
        /// <param name="data"></param>
        /// <param name="num"></param>
        /// <returns></returns>
        private string[] ConvertStringToArray(string data, int num)
        {
            // num must be positive. For the carrier check it is CarrierLength, giving one entry
            // per carrier when every cell holds exactly two characters.
            List<string> PowerCtrlValArray = new List<string>();
            string tmpSendData = string.Empty;

            // The string is cut into pieces of num characters, and a shorter remainder is kept as
            // a last piece. For example, "0A1B2" with num 2 gives "0A", "1B", "2". The 432-entry
            // check then rejects it.
            for (int i = 0; i < data.Length; i++)
            {
                tmpSendData += data.Substring(i, 1);
                int mod = (i + 1) % num;
                if (mod == 0)
                {
                    PowerCtrlValArray.Add(tmpSendData);
                    tmpSendData = string.Empty;
                }
            }
            if (string.Empty != tmpSendData)
            {
                PowerCtrlValArray.Add(tmpSendData);
            }

            return PowerCtrlValArray.ToArray();
        }

        #endregion コマンド実行・取得
    }
}
