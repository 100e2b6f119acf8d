// ========================================
// MainWindow_Event.cs
// MainWindowクラス
// ========================================

using Fluent;
using RenroNor.common;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Imaging;
using System.Globalization;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Documents;
using System.IO;

namespace RenroNor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        #region "オリジナルイベント"

        //<summary>
        //[ログファイルを開くボタン]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// [ログファイルを開くボタン]を押下
        /// </summary>
        public void button_Open_LogFile_Click(object sender, RoutedEventArgs e)
        {
            // Stays empty until the folder dialog returns a path; only the chosen folder is used
            // afterwards.
            string LogFilePath = "";

            //メニュー不可化
            this.IsEnabled = false;

            //ログファイル格納ディレクトリパスチェック
            string strFilePath;
            // Picks the dialog's starting folder. The replay directory comes first, then the
            // stored log file path, and the desktop only when both are null or empty.
            if (string.IsNullOrEmpty(this.mLogReplayDirectoryPath))
            {
                if (string.IsNullOrEmpty(this.mDataIns.LogFilePath))
                {
                    strFilePath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                }
                else
                {
                    strFilePath = this.mDataIns.LogFilePath;
                }
            }
            else
            {
                strFilePath = this.mLogReplayDirectoryPath;
            }

            // コモンダイアログからフォルダを指定する。(Win 7 以上)
            using (var fd = new CommonOpenFileDialog { Title = "フォルダを選択してください", InitialDirectory = strFilePath, IsFolderPicker = true })
            {
                // On cancel the window is enabled again before returning, because it was disabled
                // on entry and nothing else would restore it on this path.
                if (fd.ShowDialog() != CommonFileDialogResult.Ok)
                {
                    //メニュー可能化
                    this.IsEnabled = true;
                    return;
                }
                // With IsFolderPicker set, FileName holds the selected folder path, not a file.
                LogFilePath = fd.FileName;
            }

            // Receives the accepted file names in time order and is handed, with the folder path,
            // to CreateLogFileList.
            List<string> fileNameList = new List<string>();

            // ログファイル読込
            // フォルダに存在する、.csvファイルをファイル名の日時でソートしリストに格納
            DirectoryInfo di = new DirectoryInfo(LogFilePath);
            // Takes bare file names (not full paths) of every .csv in the folder, not its
            // subfolders, in name order. This order matters later when two names produce the same
            // key.
            var names = di.GetFiles("*.csv").OrderBy(FileInfo => FileInfo.Name).Select(FileInfo => FileInfo.Name).ToArray();

            // Keyed by the date parsed from each name, so iterating Values yields the files in
            // chronological order however the names sort as text.
            var sortDic = new SortedDictionary<DateTime, string>();
            foreach (string fileName in names)
            {
                // Only meaningful when TryParseExact succeeds; otherwise the name is dropped.
                DateTime outputDate = default(DateTime);
                //日時を含まない短いファイル名は対象外
                if (fileName.Length < 14)
                {
                    // The first 14 characters must hold the MMddyyyyHHmmss stamp, so shorter names
                    // cannot be parsed and are skipped.
                    continue;
                }
                // The 14-character prefix supplies month, day, year, hour, minute and second. The
                // three digits appended below become the milliseconds.
                string dateText = fileName.Substring(0, 14);
                // The kind is found by a case-sensitive substring test anywhere in the name. Files
                // stamped with the same second therefore sort MS (1 ms), then RT (2 ms), then
                // anything else (3 ms).
                if (fileName.Contains("MS"))
                {
                    // Example: a name with prefix P that contains "MS" is parsed from P + "001",
                    // giving P's time plus 1 millisecond.
                    dateText += "001";
                }
                else if (fileName.Contains("RT"))
                {
                    // Checked only when "MS" is absent, so a name containing both markers is
                    // treated as MS.
                    dateText += "002";
                }
                else
                {
                    // Names with neither marker still load, but sort after MS and RT files with
                    // the same stamp.
                    dateText += "003";
                }

                // Names whose prefix is not a valid date in this exact invariant pattern are
                // skipped silently. They do not reach the list and cause no error.
                if (DateTime.TryParseExact(dateText, "MMddyyyyHHmmssfff", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out outputDate))
                {
                    // Two files of the same kind sharing the same 14-character prefix get the same
                    // key; the later name is moved on by a tick so that both are kept in name order.
                    while (sortDic.ContainsKey(outputDate))
                    {
                        // One tick is 100 ns, far below the 1 ms gap between kinds, so a bumped
                        // key cannot overtake a file of a later kind or second.
                        outputDate = outputDate.AddTicks(1);
                    }
                    // Each accepted name gets a unique key here, so Add cannot throw for a
                    // duplicate.
                    sortDic.Add(outputDate, fileName);
                }
            }
            // SortedDictionary enumerates in ascending key order, so this array is oldest first.
            var sortList = sortDic.Values.ToArray();
            // Zero means no .csv name parsed as a dated log, including a folder holding only
            // unrelated .csv files.
            if (sortList.Count() != 0)
            {
                // Copies the ordered names one by one; fileNameList keeps the same chronological
                // order.
                for (int i = 0; i < sortList.Count(); i++)
                {
                    // Only the file name is stored; CreateLogFileList also receives the folder
                    // path.
                    fileNameList.Add(sortList[i]);
                }
            }
            else
            {
                //ログファイル無し エラー
                MessageBox.Show("フォルダ内にログファイルが存在しません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                //メニュー可能化
                this.IsEnabled = true;
                // The window was disabled on entry and is re-enabled just above, so the error path
                // leaves the UI usable.
                return;
            }

            // ログファイルの情報をコントロールに反映
            CreateLogFileList(fileNameList, LogFilePath);
        }

        //<summary>
        //[ログ再生ボタン]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [ログ再生ボタン]を押下
        /// </summary>
        public void button_Run_Pause_Click(object sender, RoutedEventArgs e)
        {
            //現在の状態を確認
            if (this.mMainWindowState == (int)MAINWINDOW_STATUS.ST_LOGREPLAY_END)
            {
                //再生中なら一時停止
                //一時停止状態にする
                IsLogReplay(3);
            }
            else
            {
                //一時停止中なら再生
                //決定状態にする
                IsLogReplay(6);
            }
        }

        //<summary>
        //[ログ再生スライダー]の値が選択時に[ログ再生スライダー]の値を反映しトポロジーをクリック状態にする
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [ログ再生スライダー]の値が選択時に[ログ再生スライダー]の値を反映しトポロジーをクリック状態にする
        /// </summary>
        public void SliderMoviePosition_ValueChanged(object sender, RoutedEventArgs e)
        {
            //スライダーの値が現在のログファイル番号と異なる場合のみ有効にする
            if (this.SliderMoviePosition.Value != this.mLogFileNum)
            {
                //値を反映しクリック状態にする
                IsLogReplay(5);
            }
        }

        //<summary>
        //[最初に戻るボタン]押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// [最初に戻るボタン]押下
        /// </summary>
        public void button_Back_Top_Click(object sender, RoutedEventArgs e)
        {
            //最初のログファイルでない場合有効に
            if (this.mLogFileNum > 1)
            {
                // 表示を最初のログ表示にする処理
                IsLogReplay(7);
            }
        }

        //<summary>
        //[１つ前に戻るボタン]押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [１つ前に戻るボタン]押下
        /// </summary>
        public void button_Back_One_Click(object sender, RoutedEventArgs e)
        {
            //最初のログファイルでない場合有効に
            if (this.mLogFileNum > 1)
            {
                //表示を1つ前の状態にする処理
                IsLogReplay(8);
            }
        }

        //<summary>
        //[１つ先に進むボタン]押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [１つ先に進むボタン]押下
        /// </summary>
        public void button_Forward_One_Click(object sender, RoutedEventArgs e)
        {
            //最後のログファイルでない場合有効に
            if (this.mLogFileIndex.Count() > this.mLogFileNum)
            {
                //表示を1つ後の状態にする処理
                IsLogReplay(9);
            }
        }

        //<summary>
        //[最新のログに進むボタン]押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [最新のログに進むボタン]押下
        /// </summary>
        public void button_FastForward_Click(object sender, RoutedEventArgs e)
        {
            //戻る処理実行中でない場合有効に
            if (this.mMainWindowState != (int)MAINWINDOW_STATUS.ST_LOGREPLAY_RUN)
            {
                //表示を最後のログ表示にする処理
                IsLogReplay((int)LOGREPLAY_OCCURED.EV_BUTTON_FAST_FORWARD);
            }
        }

        //<summary>
        //CheckBox の Click イベント
        //[表示端末リスト]のヘッダーCheckBoxが押された場合、各行のCheckBoxを操作する
        //
        //引数
        //sender : イベント呼び出し元
        //e : イベント引数
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// CheckBox の Click イベント
        /// [表示端末リスト]のヘッダーCheckBoxが押された場合、各行のCheckBoxを操作する
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            // Compares the exact runtime type, so only a plain WPF CheckBox sender drives the
            // rows; a subclass would skip the loop but still refresh.
            if (sender.GetType() == typeof(System.Windows.Controls.CheckBox))
            {
                // Safe cast here because the exact type was just confirmed.
                System.Windows.Controls.CheckBox MasterCheckBox = sender as System.Windows.Controls.CheckBox;

                // [表示端末リスト]の各行を操作する
                foreach (RouteInfo item in this.dataGrid_NodeList.ItemsSource)
                {
                    // Every row of the grid's current source takes the header's state. IsChecked
                    // is a nullable bool, and .Value needs it to be true or false.
                    item.isChecked = MasterCheckBox.IsChecked.Value;
                }
            }

            // The row objects were changed in place, not replaced, so the grid is told to re-read
            // them for the new check states to appear.
            this.dataGrid_NodeList.Items.Refresh();
        }

        //<summary>
        //[表示端末リスト]のホップ数カラム部押下の際の挙動を変更
        //
        //引数
        //sender : イベント呼び出し元
        //e : イベント引数
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [表示端末リスト]のホップ数カラム部押下の際の挙動を変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_NodeList_Sorting(object sender, DataGridSortingEventArgs e)
        {
            //ソート行指定がhopではない場合抜ける
            if (!e.Column.SortMemberPath.Equals("hop"))
            {
                // Any column other than hop returns without setting Handled, so the DataGrid's
                // built-in sorting runs for it. Only hop gets the custom sort from SortRouteInfo
                // over a copy of mDataIns.RouteInfoList, with the direction toggled from the
                // column's last state.
                return;
            }

            //デフォルトのソートを無効
            e.Handled = true;

            //ソート方向を指定
            ListSortDirection direction = (e.Column.SortDirection != ListSortDirection.Ascending) ? ListSortDirection.Ascending : ListSortDirection.Descending;

            //表示するルート情報のリストをコピー
            List<RouteInfo> dataTable = new List<RouteInfo>(mDataIns.RouteInfoList);

            //元いるリストソートしたものを自グリッドにセット
            dataGrid_NodeList.ItemsSource = SortRouteInfo(dataTable, direction);

            //グリッドを更新
            dataGrid_NodeList.Items.Refresh();

            // ソート方向を変更
            e.Column.SortDirection = direction;
        }
        #endregion
        
        //<summary>
        //コンボボックスの選択が変更したときに呼ばれるイベントハンドラ
        //
        //引数
        //sender : イベント呼び出し元
        //e : イベント引数
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// コンボボックスの選択が変更したときに呼ばれるイベントハンドラ
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void gallery_topoMacStyle_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            //変更前の情報保持
            Control.Topology.EViewNodeID oldID = Canvas_topology.ViewNodeID;

            //選択中の項目IDを取得
            switch (gallery_topoMacStyle.SelectedIndex)
            {
                // Gallery index 0 shows full node IDs; indexes 1 and 2 give short form and none.
                // Any other index, such as -1 with no selection, matches no case and leaves the
                // drawing unchanged.
                case 0:
                    {
                        //全てを表示
                        Canvas_topology.ViewNodeID = Control.Topology.EViewNodeID.All;
                        // ViewNodeId mirrors the gallery index (0, 1 or 2) on the window, apart
                        // from the canvas property.
                        this.ViewNodeId = 0;

                        // Falling to the comparison below with an unchanged ViewNodeID skips the
                        // redraw.
                        break;
                    }
                // Short form: the canvas is switched to EViewNodeID.Short and the window value to
                // 1.
                case 1:
                    {
                        //短縮表示
                        Canvas_topology.ViewNodeID = Control.Topology.EViewNodeID.Short;
                        // Keeps the window-level value in step with the canvas setting just
                        // assigned.
                        this.ViewNodeId = 1;

                        // Ends case 1 before the redraw check.
                        break;
                    }
                // Hides node IDs: the canvas goes to EViewNodeID.None and the window value to 2.
                case 2:
                    {
                        //非表示
                        Canvas_topology.ViewNodeID = Control.Topology.EViewNodeID.None;
                        // Keeps the window-level value in step with the canvas setting just
                        // assigned.
                        this.ViewNodeId = 2;

                        // Ends case 2 before the redraw check.
                        break;
                    }
            }

            //描画方式が変更になった場合
            if (oldID != Canvas_topology.ViewNodeID)
            {
                // メニュー不可化
                this.ribbonMenu.IsEnabled = false;

                // トポロジーを非表示状態
                this.Canvas_topology.Visibility = System.Windows.Visibility.Hidden;

                // トポロジー更新
                this.Canvas_topology.Update();

                //メニュー可能化
                this.ribbonMenu.IsEnabled = true;
                // The canvas was hidden during Update so the partial redraw is not seen; the
                // ribbon and canvas are restored only after Update returns.
                this.Canvas_topology.Visibility = System.Windows.Visibility.Visible;
            }
        }
        //<summary>
        //[端末名/ノードIDを表示]がチェックされた場合、トポロジーに端末名を表示
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// [端末名/ノードIDを表示]がチェックされた場合、トポロジーに端末名を表示
        /// </summary>
        private void toggleButton_topoShowTrmName_Checked(object sender, RoutedEventArgs e)
        {
            //変更前の表示状態を保持
            bool oldDispTrmName = Canvas_topology.ViewNodeName;
            //表示
            Canvas_topology.ViewNodeName = true;
            //変更後に違いがあるかどうか
            //変わっていたならTrue
            if (oldDispTrmName != Canvas_topology.ViewNodeName)
            {
                // メニュー不可化
                this.ribbonMenu.IsEnabled = false;

                // トポロジーを非表示状態
                this.Canvas_topology.Visibility = System.Windows.Visibility.Hidden;

                // トポロジー更新
                this.Canvas_topology.Update();

                //メニュー可能化
                this.ribbonMenu.IsEnabled = true;
                // Same hide, update, show sequence as the node-ID gallery; it runs only when the
                // name flag actually changed.
                this.Canvas_topology.Visibility = System.Windows.Visibility.Visible;
            }
            // The window's own ViewNodeName is set even when the canvas already showed names, so
            // both agree after every Checked event.
            ViewNodeName = true;
        }

        //<summary>
        //[端末名/ノードIDを表示]のチェックが外された場合、トポロジーの端末名を非表示
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// [端末名/ノードIDを表示]のチェックが外された場合、トポロジーの端末名を非表示
        /// </summary>
        private void toggleButton_topoShowTrmName_Unchecked(object sender, RoutedEventArgs e)
        {
            //変更前の表示状態を保持
            bool oldDispTrmName = Canvas_topology.ViewNodeName;
            //非表示
            Canvas_topology.ViewNodeName = false;

            //変更後に違いがあるかどうか
            //変わっていたならTrue
            if (oldDispTrmName != Canvas_topology.ViewNodeName)
            {
                // メニュー不可化
                this.ribbonMenu.IsEnabled = false;

                // トポロジーを非表示状態
                this.Canvas_topology.Visibility = System.Windows.Visibility.Hidden;

                // トポロジー更新
                this.Canvas_topology.Update();

                //メニュー可能化
                this.ribbonMenu.IsEnabled = true;
                // Canvas shown again after the redraw, with the ribbon re-enabled just above.
                this.Canvas_topology.Visibility = System.Windows.Visibility.Visible;
            }
            // Recorded on the window regardless of whether a redraw happened, matching the Checked
            // handler.
            ViewNodeName = false;
        }

        //<summary>
        //[表示項目選択]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [表示項目選択]を押下
        /// </summary>
        private void button_DispColumnsSelect_Click(object sender, RoutedEventArgs e)
        {
            // A new selection window is created on each click, so it starts from whatever state
            // its own construction loads.
            DispColumnSelection dispColumnSelection = new DispColumnSelection();

            // 親ウィンドウ(この場合はメインウィンドウ)の表示位置に対する相対位置を指定
            dispColumnSelection.Owner = this;

            // ShowDialog blocks until the window closes. DispColumnSwitch then applies the columns
            // however the dialog was closed.
            dispColumnSelection.ShowDialog();
            // 表示列選択画面の表示列を反映
            DispColumnSwitch();
        }

        //<summary>
        //spinner_LcT1の値が変化したときにLcT2の最大値を合わせる
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// spinner_LcT1の値が変化したときにLcT2の最大値を合わせる
        /// </summary>
        private void Spinner_LcT1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The spinner gives a double and the canvas takes an int, so a fraction is dropped:
            // 3.7 becomes 3.
            Canvas_topology.LcT1 = (int)Spinner_LcT1.Value;
            // LcT2 may not go above LcT1. Together with the LcT2 handler setting LcT1's minimum,
            // the pair keeps LcT2 <= LcT1.
            Spinner_LcT2.Maximum = Spinner_LcT1.Value;

            // トポロジー更新  --画面--
            Canvas_topology.Update();
        }
        //<summary>
        //spinner_LcT2の値が変化したときにspinner_LcT1の最小値を合わせる
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// spinner_LcT2の値が変化したときにspinner_LcT1の最小値を合わせる
        /// </summary>
        private void Spinner_LcT2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Same truncation as LcT1: the spinner's double is cut to an int for the canvas.
            Canvas_topology.LcT2 = (int)Spinner_LcT2.Value;
            // The mirror rule: LcT1 may not go below LcT2, so neither spinner can cross the other.
            Spinner_LcT1.Minimum = Spinner_LcT2.Value;

            // トポロジー更新  --画面--
            Canvas_topology.Update();
        }
        //<summary>
        //[ズームイン][ズームアウト][リセットzoom]ボタン押下時の処理
        //ズーム後に表示位置を中央へ調整
        //
        //引数
        //sender : イベント呼び出し元
        //e : イベント引数
        //
        //返却値
        //(なし)
        //</summary>

        /// <summary>
        /// [ズームイン][ズームアウト][リセットzoom]ボタン押下時の処理
        /// ズーム後に表示位置を中央へ調整
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void button_zoom_Click(object sender, RoutedEventArgs e)
        {
            // --画面--
            Fluent.Button objButton = (Fluent.Button)sender;
            // Saved to detect whether the button actually changed the scale; when it did not, the
            // redraw and recentring below are skipped.
            uint oldUpdateScale = Canvas_topology.Scale;

            //拡大縮小率を更新(canvas_topologyに渡して、canvas_topology.Updateメソッドで更新)
            if (objButton == button_zoomIn)
            {
                //[ズームイン]が押下された場合
                Canvas_topology.Scale += 10;
            }
            else if (objButton == button_zoomOut)
            {
                //[ズームアウト]が押下された場合
                Canvas_topology.Scale -= 10;
            }
            else
            {
                // Any button other than zoom in or out, that is the reset button, returns the
                // scale to 100. Each zoom step is 10, so 100 goes to 110 or 90.
                Canvas_topology.Scale = 100;
            }

            //拡大縮小した場合、トポロジー更新
            if (oldUpdateScale != Canvas_topology.Scale)
            {
                //  メニュー不可、トポロジー(canvas_topology)を非表示状態へ
                ribbonMenu.IsEnabled = false;
                // Hidden for the length of Update so the redraw is not seen half done; the ribbon
                // is disabled so no other command starts meanwhile.
                Canvas_topology.Visibility = Visibility.Hidden;

                // トポロジー更新
                Canvas_topology.Update();

                //ズーム中央の挙動設定
                double nextYScroll = Canvas_topology.Height - ScrollViewer_Topology.ActualHeight;
                // The offset is half the overflow, which centres the canvas. Example: canvas
                // height 1000, viewport 600, overflow 400, offset 200, so rows 200 to 800 are
                // shown.
                if (nextYScroll > 0)
                {
                    // Only scrolled when the canvas is taller than the viewport; otherwise the
                    // vertical offset is left as it was.
                    ScrollViewer_Topology.ScrollToVerticalOffset(nextYScroll / 2);
                }
                // Same centring for width, using the canvas Width after Update has applied the new
                // scale.
                double nextXScroll = Canvas_topology.Width - ScrollViewer_Topology.ActualWidth;
                // No horizontal scroll when the canvas already fits the viewport width.
                if (nextXScroll > 0)
                {
                    // Half the horizontal overflow puts the canvas centre in the middle of the
                    // viewport.
                    ScrollViewer_Topology.ScrollToHorizontalOffset(nextXScroll / 2);
                }

                //要素可能化
                ribbonMenu.IsEnabled = true;
                // Restored only after both offsets are set, so the view appears already centred.
                Canvas_topology.Visibility = Visibility.Visible;
            }
        }

        //<summary>
        //[画像保存(一)]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [画像保存(一)]を押下
        /// </summary>
        private void button_saveTopologyImage_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing at all unless the topology tab panel is showing.
            if (TabPanel_Topology.Visibility == Visibility.Visible)
            {
                // 移動前のスクロール位置を保持
                double horizontalOffsetValue = this.ScrollViewer_Topology.HorizontalOffset;
                // Both offsets are kept so the user's view can be restored after the capture,
                // which needs the viewer at its top-left.
                double verticalOffsetValue = this.ScrollViewer_Topology.VerticalOffset;

                // ScrollViewerの一番上に移動
                this.ScrollViewer_Topology.ScrollToTop();
                // ScrollViewerの一番左に移動
                this.ScrollViewer_Topology.ScrollToLeftEnd();

                //現在表示しているトポロジーを画像保存
                Microsoft.Win32.SaveFileDialog sfd = new Microsoft.Win32.SaveFileDialog();

                //ファイルの種類を設定
                sfd.Filter = "PNG Image (.png)|*.png";

                //ダイアログを表示する
                bool? result = sfd.ShowDialog();

                //キャンセルされなかった時
                if (result == true)
                {
                    // Path chosen in the save dialog; it is taken apart and rebuilt below before
                    // use.
                    string filePath = sfd.FileName;
                    // Directory part of the chosen path.
                    string direPath = System.IO.Path.GetDirectoryName(filePath);
                    // Extension as typed, including its dot.
                    string extension = System.IO.Path.GetExtension(filePath);
                    // Base name without the extension.
                    string filename = System.IO.Path.GetFileNameWithoutExtension(filePath);

                    // Rejoins directory, name and extension with a backslash; for an ordinary path
                    // this equals the dialog's FileName.
                    filePath = direPath + "\\" + filename + extension;
                    //wpf画像アウトプットメソッド
                    this.TopologyImageOutput(filePath);
                }

                // 移動前のスクロール位置に戻す
                this.ScrollViewer_Topology.ScrollToHorizontalOffset(horizontalOffsetValue);
                this.ScrollViewer_Topology.ScrollToVerticalOffset(verticalOffsetValue);

                // Runs whether or not a file was saved. It forces a collection, lets finalizers
                // run, then collects again to reclaim what those finalizers released, such as the
                // large render bitmap.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
            }
        }

        //<summary>
        //[画像保存(全)]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [画像保存(全)]を押下
        /// </summary>
        private void button_saveAllTopologyImage_Click(object sender, RoutedEventArgs e)
        {
            // Never assigned, so every file name starts with "_": "_" + netID + ".png" in log
            // mode, "_" + MasterMAC + ".png" otherwise.
            string strCanvasHeader = "";
            // Filled from the folder dialog; every image is written into this one folder.
            string strFilePath = "";

            // 移動前のスクロール位置を保持
            double horizontalOffsetValue = this.ScrollViewer_Topology.HorizontalOffset;
            // Saved before the viewer is moved to its top-left for capture, and restored on both
            // the cancel and the finish path.
            double verticalOffsetValue = this.ScrollViewer_Topology.VerticalOffset;

            // ScrollViewerの一番上に移動
            this.ScrollViewer_Topology.ScrollToTop();
            // ScrollViewerの一番左に移動
            this.ScrollViewer_Topology.ScrollToLeftEnd();

            // メッセージ表示(フォルダ指定)
            var folderDialog = new System.Windows.Forms.FolderBrowserDialog();
            folderDialog.Description = "トポロジーを保存するフォルダを指定してください。";

            // コモンダイアログからフォルダを指定する。(Win 7 以上)
            using (var fd = new CommonOpenFileDialog { Title = "フォルダを選択してください", IsFolderPicker = true })
            {
                // When the user cancels, the scroll position is restored and the
                // FolderBrowserDialog object is disposed before returning.
                if (fd.ShowDialog() != CommonFileDialogResult.Ok)
                {
                    // 移動前のスクロール位置に戻す
                    this.ScrollViewer_Topology.ScrollToHorizontalOffset(horizontalOffsetValue);
                    // Cancel restores the view here because the normal restore further down is
                    // never reached.
                    this.ScrollViewer_Topology.ScrollToVerticalOffset(verticalOffsetValue);
                    // The folder-browser object is disposed on this early exit as well as at the
                    // end.
                    folderDialog.Dispose();
                    //メニュー可能化
                    this.IsEnabled = true;
                    // Returns before any image is drawn or saved.
                    return;
                }
                // Target folder for all images.
                strFilePath = fd.FileName;
            }

            // Rebuilt for each image written.
            string filePath = "";
            // TabPanel_Topologyが表示状態
            if (TabPanel_Topology.Visibility == Visibility.Visible)
            {
                // In log mode only the currently drawn route list is saved, named after the netID
                // of its first entry, so that list must not be empty.
                if (this.mLogFlg)
                {
                    // Folder, fixed header, "_", netID, ".png".
                    filePath = strFilePath + "\\" + strCanvasHeader + "_" + this.mDataIns.RouteInfoList[0].netID + ".png";
                    this.TopologyImageOutput(filePath);
                }
                else
                {
                    // 取得済みの各ネットワークのルート情報をcanvas_topologyに描画し保存
                    foreach (NetIdInfo netIdInfo in this.mDataIns.NetIDList)
                    {
                        // One file per network, named by its MasterMAC; two networks with the same
                        // MasterMAC would write to the same file.
                        filePath = strFilePath + "\\" + strCanvasHeader + "_" + netIdInfo.MasterMAC + ".png";

                        // トポロジー描画  --画面--
                        Canvas_topology.Show(netIdInfo.RouteInfoList);

                        // 画面更新  --画面--
                        ScrollViewer_Topology.UpdateLayout();

                        // wpf画像アウトプットメソッド
                        if (TopologyImageOutput(filePath) == false)
                        {
                            // Stops the remaining networks only when TopologyImageOutput returns
                            // false, which happens only on OutOfMemoryException. IO failures show
                            // a message and the loop goes on.
                            break;
                        }
                    }

                    // The loop leaves the canvas showing the last network drawn, so the network of
                    // the selected tab is drawn again. SelectedIndex must be a valid index into
                    // NetIDList.
                    if (0 < this.mDataIns.NetIDList.Count)
                    {
                        // トポロジー描画  --画面--
                        Canvas_topology.Show(this.mDataIns.NetIDList[TabPanel_Topology.SelectedIndex].RouteInfoList);

                        // 画面更新  --画面--
                        ScrollViewer_Topology.UpdateLayout();
                    }
                }

                // 移動前のスクロール位置に戻す
                this.ScrollViewer_Topology.ScrollToHorizontalOffset(horizontalOffsetValue);
                // View restored only inside the visible-tab branch; if the tab was hidden, the
                // viewer stays at top-left.
                this.ScrollViewer_Topology.ScrollToVerticalOffset(verticalOffsetValue);
            }

            //メニュー可能化
            this.ribbonMenu.IsEnabled = true;
            // Disposed, then the same three-step collection as the single-image save to release
            // the bitmaps just rendered.
            folderDialog.Dispose();
            // First collection of the three-step sequence, after all images are written.
            GC.Collect();
            // Lets finalizers run so the objects they release can be reclaimed.
            GC.WaitForPendingFinalizers();
            // Second collection reclaims what the finalizers released.
            GC.Collect();
        }

        //<summary>
        //[ログ保存]を押下
        //
        //引数
        //(なし)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [ログ保存]を押下
        /// </summary>
        private void button_saveLogFile_Click(object sender, RoutedEventArgs e)
        {
            // Only InvalidCastException is caught, for a selected tab item that is not a TabItem;
            // anything else propagates.
            try
            {
                // Compared with MasterMAC below. If the topology tab is hidden it stays empty, so
                // a match needs a network whose MasterMAC is also empty.
                string id = "";
                string filePath;
                // Placeholder used when no network matches; the route-count check below then
                // reports that no topology is shown.
                NetIdInfo netidInfo = new NetIdInfo();

                // The tab header text is what identifies the network to save.
                if (TabPanel_Topology.Visibility == Visibility.Visible)
                {
                    // If SelectedItem is null (no tab), id stays null and no network matches
                    // below. The cast failure this catch handles occurs only when the item is not
                    // a TabItem.
                    id = ((TabItem)TabPanel_Topology.SelectedItem)?.Header.ToString();
                }

                // Starts the dialog in the stored log path when one is set.
                if (!string.IsNullOrEmpty(this.mDataIns.LogFilePath))
                {
                    // Stored log path used as the dialog's starting folder.
                    filePath = this.mDataIns.LogFilePath;
                }
                else
                {
                    // An empty initial directory leaves the choice of starting folder to the
                    // dialog.
                    filePath = "";
                }

                // コモンダイアログからフォルダを指定する。(Win 7 以上)
                using (var fd = new CommonOpenFileDialog { Title = "フォルダを選択してください", InitialDirectory = filePath, IsFolderPicker = true })
                {
                    // Cancel re-enables the window and leaves without saving.
                    if (fd.ShowDialog() != CommonFileDialogResult.Ok)
                    {
                        //メニュー可能化
                        this.IsEnabled = true;
                        return;
                    }
                    // Folder handed to CreateLogFile as the save location.
                    filePath = fd.FileName;
                }

                // First network whose MasterMAC equals the selected tab header wins.
                foreach (NetIdInfo info in this.mDataIns.NetIDList)
                {
                    // When the topology tab is hidden or no network matches, netidInfo stays a new
                    // empty NetIdInfo, and nothing is saved.
                    if (info.MasterMAC == id)
                    {
                        // Replaces the empty placeholder with the matched network.
                        netidInfo = info;
                        // Stops at the first match.
                        break;
                    }
                }
                // No matching network and a matched network with no routes are reported the same
                // way.
                if (0 == netidInfo.RouteInfoList.Count)
                {
                    MessageBox.Show("トポロジーが表示されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    // Returns before the traceRoute flag is changed, so an empty topology leaves
                    // it as it was.
                    return;
                }
                //traceRouteの可否をfalseにする
                this.mIsMultiContUpdate = false;

                //現在のトポロジー情報を保存
                if (!this.CreateLogFile(netidInfo.RouteInfoList, DateTime.Now.ToString("MMddyyyyHHmmss"), filePath))
                {
                    // The timestamp passed above uses the same MMddyyyyHHmmss pattern that the
                    // open handler parses from the first 14 characters of each file name.
                    MessageBox.Show("保存に失敗しました。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // Shown only when CreateLogFile reported success.
                MessageBox.Show("保存しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (InvalidCastException)
            {
                // TabItemがない場合
                MessageBox.Show("トポロジーが表示されていません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        //<summary>
        //wpfの画面表示要素を表示されたサイズから作成
        //
        //引数
        //string型 filePathファイルパス
        //</summary>

        /// <summary>
        /// wpfの画面表示要素を表示されたサイズから作成
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns>(false：メモリ不足で失敗、true：それ以外)</returns>
        private bool TopologyImageOutput(string filePath)
        {
            // Filled below with the larger of content and viewport size, so the bitmap is never
            // smaller than the visible area.
            int width = 0;
            // Same rule as width, applied to the vertical size.
            int height = 0;
            // Stays true unless the bitmap cannot be allocated; IO failures leave it true.
            bool ret = true;

            //スクロールビューに収まるか
            if (this.ScrollViewer_Topology.ExtentWidth > this.ScrollViewer_Topology.ViewportWidth)
            {
                // Content wider than the viewport: the full extent is used so the off-screen part
                // is captured. Example: extent 1500, viewport 900 gives 1500.
                width = (int)this.ScrollViewer_Topology.ExtentWidth;
            }
            else
            {
                // Content narrower: the viewport width is used. Example: extent 400, viewport 900
                // gives 900. The int cast drops any fraction.
                width = (int)this.ScrollViewer_Topology.ViewportWidth;
            }

            //スクロールビューに収まるか
            if (this.ScrollViewer_Topology.ExtentHeight > this.ScrollViewer_Topology.ViewportHeight)
            {
                // Content taller than the viewport: the full extent height is used.
                height = (int)this.ScrollViewer_Topology.ExtentHeight;
            }
            else
            {
                // Content shorter: the viewport height is used.
                height = (int)this.ScrollViewer_Topology.ViewportHeight;
            }

            // A very large extent can make the bitmap allocation below throw OutOfMemoryException,
            // which becomes a false return.
            try
            {
                //プロットしたトポロジー
                RenderTargetBitmap bmp = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Default);

                // Only draws when the topology tab is showing; otherwise the bitmap stays blank
                // and a blank image is still written.
                if (this.TabPanel_Topology.Visibility == Visibility.Visible)
                {
                    bmp.Render(this.Canvas_topology);
                }

                if (bmp == null)
                {
                    MessageBox.Show("トポロジー情報未取得です。");
                }
                else
                {
                    // FileMode.Create overwrites an existing file of the same name.
                    using (FileStream stream = new FileStream(filePath, FileMode.Create))
                    {
                        //保存ファイルを作る
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        // A single frame holds the whole rendered canvas.
                        encoder.Frames.Add(BitmapFrame.Create(bmp));
                        // An encoder ArgumentException is shown and swallowed, so the method still
                        // returns true.
                        try
                        {
                            // Writes the PNG into the open stream.
                            encoder.Save(stream);
                            // The success box appears once per image, so saving all networks shows
                            // one per network.
                            MessageBox.Show("保存が完了しました。", "成功", MessageBoxButton.OK, MessageBoxImage.Information);
                        }
                        catch (ArgumentException e)
                        {
                            //文字列引数でエラーが起きていたらそのエラーメッセージを表示
                            MessageBox.Show(e.Message, "マルチホップHD-PLC管理ツール", MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                    }
                }
            }
            catch (OutOfMemoryException ex)
            {
                //メモリが足りないとき
                MessageBox.Show(ex.Message, "マルチホップHD-PLC管理ツール", MessageBoxButton.OK, MessageBoxImage.Error);
                // The only place that returns false, so callers stop a multi-image save only on
                // memory failure.
                ret = false;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                //ファイルに書き込めないとき
                MessageBox.Show(ex.Message, "マルチホップHD-PLC管理ツール", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // True for success, for encoder argument errors and for IO or access errors.
            return ret;
        }

        //<summary>
        //[表示端末リスト]のIPアドレス項目押下時
        //
        //引数
        //(sender,e)
        //
        //返却値
        //(なし)
        //</summary>
        /// <summary>
        /// [表示端末リスト]のIPアドレス項目押下時
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void IpAddrColumn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The click must come from a Hyperlink whose DataContext is the row's RouteInfo;
                // any failure here or below ends in the warning.
                Hyperlink hyperLink = (Hyperlink)e.OriginalSource;
                // The row object supplies the IP, the MAC and the web UI URL.
                RouteInfo routeInfo = (RouteInfo)hyperLink.DataContext;
                // Clears the cached ARP entry for the row's IP first. The static entry is set only
                // when the delete returns 0.
                int ret = Arp.DeleteArpTable(routeInfo.IpAddr);

                // Return value 0 from DeleteArpTable allows the static entry to be set.
                if (ret == 0)
                {
                    // Uses the NIC index stored by GetNicIndex during the last topology fetch.
                    Arp.SetArpTable(routeInfo.IpAddr, routeInfo.MacAddr, mDataIns.ArpNicIndex);
                }

                // WEB UIを表示
                Process.Start(new ProcessStartInfo()
                {
                    FileName = routeInfo.WebUiAddr,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // The browser is opened even when the ARP delete failed; this warning covers only
                // exceptions.
                MessageBox.Show("WEB UIの表示に失敗しました。\r\nブラウザにURLを入力しWEB UIを表示してください。", "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        #region "ユーザ定義関数"
        /// <summary>
        /// メッセージ表示Window(プログレスバー無)が閉じられた際、中止指定なら別スレッドの処理をキャンセル
        /// </summary>
        /// <param name="sender">イベント呼び出し元</param>
        /// <param name="e">イベント引数</param>
        private void MessageStatusWindow_Closed(object sender, EventArgs e)
        {
            //中止時かつ別スレッド処理中の場合キャンセル要求
            if (((MessageStatus)sender).IsCancel && (this.mBgwCommand != null) && this.mBgwCommand.IsBusy)
            {
                // CancelAsync only sets CancellationPending; DoWork must check it to stop. It is
                // requested only when the closed window was marked as cancelled.
                this.mBgwCommand.CancelAsync();
            }
        }

        /// <summary>
        /// メッセージ表示Window(プログレスバー付き)が閉じられた際、中止指定なら別スレッドの処理をキャンセル
        /// </summary>
        /// <param name="sender">イベント呼び出し元</param>
        /// <param name="e">イベント引数</param>
        private void MessageStatusProgressWindow_Closed(object sender, EventArgs e)
        {
            //中止時かつ別スレッド処理中の場合キャンセル要求
            if (((MessageStatusProgress)sender).IsCancel && (this.mBgwCommand != null) && this.mBgwCommand.IsBusy)
            {
                // Same cancellation rule as the plain status window, applied to the progress
                // window.
                this.mBgwCommand.CancelAsync();
            }
        }

        /// <summary>
        /// メッセージ表示Windows(プログレスバー無)を生成して表示
        /// </summary>
        /// <param name="Title">(in) タイトル</param>
        /// <param name="Message">(in) 表示文字</param>
        /// <param name="Cancel">(in) 中止時にキャンセルのTrueFalse</param>
        private void MessageStatusShow(string Title, string Message, bool Cancel)
        {
            //MessageStatusのインスタンスを生成
            this.mMessageStatusIns = new MessageStatus(Cancel);
            // Ties closing the status window to cancelling the running worker.
            this.mMessageStatusIns.Closed += this.MessageStatusWindow_Closed;

            //表示文字にする
            this.mMessageStatusIns.ShowMessage(Title, Message);

            //モードレスで表示
            this.mMessageStatusIns.Show();
        }

        /// <summary>
        /// No-op when no status window is open, so callers need not check first.
        /// </summary>
        private void MessageStatusUpdate(string Message)
        {
            //プログレスバー無のメッセージ表示を更新
            if (this.mMessageStatusIns != null)
            {
                // Replaces the text of the open status window.
                this.mMessageStatusIns.UpdateMessage(Message);
            }
        }

        /// <summary>
        /// プログレスバー無のメッセージ表示を閉じる
        /// </summary>
        private void MessageStatusClose()
        {
            // Guards against a window already closed through this method.
            if (this.mMessageStatusIns != null)
            {
                // Closing raises Closed, so MessageStatusWindow_Closed may request cancellation
                // here if the window is marked as cancelled.
                this.mMessageStatusIns.Close();
                // Cleared so later updates and closes do nothing.
                this.mMessageStatusIns = null;
            }
        }

        /// <summary>
        /// エラーメッセージ表示を生成
        /// </summary>
        /// <param name="Tilte">(in) タイトル</param>
        /// <param name="Message">(in) 表示文字</param>
        /// <returns>メッセージ表示Windowの返却値</returns>
        private MessageError.Result MessageErrorShow(string Tilte, string Message)
        {
            // A new modal error window per call, kept in the field so its result can be read
            // afterwards.
            this.mMessageErrorIns = new MessageError();

            // 表示文字にする
            this.mMessageErrorIns.ShowMessage(Tilte, Message);

            // Windows表示
            this.mMessageErrorIns.ShowDialog();

            // Read after ShowDialog returns, so it holds the user's choice.
            return this.mMessageErrorIns.MessageErrorResult;
        }

        /// <summary>
        /// エラーメッセージ表示を生成(ボタンカスタマイズ)
        /// </summary>
        /// <param name="Tilte">(in) タイトル</param>
        /// <param name="Message">(in) 表示文字</param>
        /// <param name="ContinueContent">(in) 続行ボタン文字列</param>
        /// <param name="AllContinueContent">(in) 全て続行ボタン文字列</param>
        /// <param name="AbortContent">(in) 中断ボタン文字列</param>
        /// <returns>メッセージ表示Windowの返却値</returns>
        private MessageError.Result MessageErrorShow_CustomButton(string Tilte, string Message, string ContinueContent, string AllContinueContent, string AbortContent)
        {
            // New instance each call so custom captions from an earlier call do not carry over.
            this.mMessageErrorIns = new MessageError();

            //ボタン文字列セット
            if (!string.IsNullOrEmpty(ContinueContent))
            {
                // A null or empty caption keeps the button's default text; the same holds for the
                // other two buttons.
                this.mMessageErrorIns.button_Continue.Content = ContinueContent;
            }
            if (!string.IsNullOrEmpty(AllContinueContent))
            {
                // Replaces the second button's caption only when one is given.
                this.mMessageErrorIns.button_AllContinue.Content = AllContinueContent;
            }
            if (!string.IsNullOrEmpty(AbortContent))
            {
                // Replaces the third button's caption only when one is given.
                this.mMessageErrorIns.button_Abort.Content = AbortContent;
            }

            //エラー内容セット
            this.mMessageErrorIns.ShowMessage(Tilte, Message);

            //メッセージ出力
            this.mMessageErrorIns.ShowDialog();
            // Valid once the modal dialog has closed.
            return this.mMessageErrorIns.MessageErrorResult;
        }

        /// <summary>
        /// 確認メッセージ表示を生成
        /// </summary>
        /// <param name="Title">(in) タイトル</param>
        /// <param name="Message">(in) 表示文字</param>
        /// <param name="ExpanderHeader">(in) エクスパンダー部題名</param>
        /// <param name="ExpanderMessage">(in) エクスパンダー部詳細</param>
        /// <param name="ButtonNum">(in) ボタン数</param>
        /// <param name="Button1Content">(in) ボタン1文字列</param>
        /// <param name="Button2Content">(in) ボタン2文字列</param>
        /// <param name="Button3Content">(in) ボタン3文字列</param>
        /// <returns>メッセージ表示Windowの返却値</returns>
        private MessageExpander.Result MessageExpanderShow(string Title, string Message, string ExpanderHeader, string ExpanderMessage, int ButtonNum, string Button1Content, string Button2Content, string Button3Content)
        {
            // New modal window each call; its result is read once ShowDialog returns.
            this.mMessageExpanderIns = new MessageExpander();

            //表示文字列にする
            this.mMessageExpanderIns.SetMessage(Title, Message, ExpanderHeader, ExpanderMessage);

            //ボタンをセットする
            this.mMessageExpanderIns.SetButton(ButtonNum, Button1Content, Button2Content, Button3Content);

            //メッセージ出力
            this.mMessageExpanderIns.ShowDialog();
            // Holds the button the user pressed.
            return this.mMessageExpanderIns.MessageExpanderResult;
        }

        /// <summary>
        /// プログレスバー付き中止ダイアログを生成して表示
        /// </summary>
        /// <param name="Tilte">(in) タイトル</param>
        /// <param name="Message">(in) 表示文字</param>
        /// <param name="Max">(in) プログレスバー最大値</param>
        /// <param name="AllMax">(in) プログレスバー2最大値</param>
        /// <param name="Cancel">(in) 中止時にキャンセルのTrueFalse</param>
        private void MessageStatusProgressShow(string Tilte, string Message, int Max, int AllMax, bool Cancel)
        {
            //MessageStatusProgressのインスタンスを生成
            this.mMessageStatusProgressIns = new MessageStatusProgress(Cancel);
            // Same link as the plain status window: closing it can cancel mBgwCommand.
            this.mMessageStatusProgressIns.Closed += this.MessageStatusProgressWindow_Closed;

            //表示文字、プログレスバー最大値をセットする
            this.mMessageStatusProgressIns.ShowMessage(Tilte, Message, Max, AllMax);

            // Windows表示(モードレス)
            this.mMessageStatusProgressIns.Show();
        }

        /// <summary>
        /// プログレスバー付き中止ダイアログの表示を更新
        /// </summary>
        /// <param name="Message">(in) 表示文字</param>
        /// <param name="Value">(in) プログレスバーの値</param>
        /// <param name="AllValue">(in) プログレスバー2の値</param>
        /// <param name="Max">(in) プログレスバー最大値</param>
        /// <param name="AllMax">(in) プログレスバー2最大値</param>
        private void MessageStatusProgressUpdate(string Message, int Value, int AllValue=-1, int Max=-1, int AllMax=-1)
        {
            // Ignored when no progress window is open; the -1 defaults are passed through
            // unchanged.
            if (this.mMessageStatusProgressIns != null)
            {
                // All five values go to the open progress window unchanged, including any -1
                // defaults.
                this.mMessageStatusProgressIns.UpdateMessage(Message, Value, AllValue, Max, AllMax);
            }
        }

        /// <summary>
        /// プログレスバー付き中止ダイアログを閉じる
        /// </summary>
        private void MessageStatusProgressClose()
        {
            // Guards against a progress window already closed through this method.
            if (this.mMessageStatusProgressIns != null)
            {
                // Closing raises Closed, so the cancel check in MessageStatusProgressWindow_Closed
                // runs here too.
                this.mMessageStatusProgressIns.Close();
                // Cleared so later progress updates do nothing.
                this.mMessageStatusProgressIns = null;
            }
        }

        /// <summary>
        /// ステータスバーに文字列を表示
        /// </summary>
        /// <param name="Message">(in) 表示文字</param>
        private void StatusBarShow(string Message)
        {
            //ステータスバーに文字列を表示
            this.StatusBar_MainWindow_Textblock.Text = Message;
        }

        /// <summary>
        /// サブステータスバーに文字列を表示
        /// </summary>
        /// <param name="Message">(in) 表示文字</param>
        private void StatusBarSubShow(string Message)
        {
            //ステータスバー(サブ)に文字列を表示
            this.StatusBar_MainWindow_Textblock_Sub.Text = Message;
        }

        //<summary>
        //トポロジーの取得・再取得
        //
        //引数
        //(なし)
        //
        //返り値
        //(なし)
        //</summary>

        /// <summary>
        ///  トポロジーの取得・再取得
        /// </summary>
        /// <param name="IsAll">全て取得時のTrueFalse(false:接続端末選択)</param>
        /// <param name="IsContinue">連続更新時のTrueFalse</param>
        private void Update(bool IsAll, bool IsContinue)
        {
            // 0 means success. It stays 0 when NetID already has entries, which skips the ARP
            // lookup.
            int result = 0;

            //ネットワークフィルタリング用チェックボックスが選択状態かつ、ComboBoxのMACアドレスが12文字でない
            if ((this.checkBox_Network_Filtering.IsChecked == true) && (this.comboBox_Filtering_Macaddress.Text.Length != 12))
            {
                // Only the length is checked, for 12 characters. That matches a MAC with its
                // separators removed, the form DstMAC takes below.
                MessageBox.Show("MACアドレスが正しく入力されていません。", "入力項目エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                // メニュー有効化
                this.IsEnabled = true;
                //連続更新時は連続更新ボタンを解除
                if (IsContinue == true)
                {
                    // Unchecks the continuous-update button so it does not stay on after the input
                    // error.
                    this.button_Route_ContUpdate.IsChecked = false;
                }
                // Leaves before any settings are read or lists cleared.
                return;
            }
            //全て取得時
            if (IsAll == true)
            {
                //ネットワークフィルタリング用チェックボックスの押されている状態を確認
                if (this.checkBox_Network_Filtering.IsChecked == false)
                {
                    //フィルタリング用マスタを初期化して二度目以降の取得を行う際にフィルタリング後のものにならないように(トポロジーを正しく取れているのにTreeViewに反映されない問題を回避)
                    this.mMasterMacList = new List<string>();
                }
            }

            //双方向リンクコスト用チェックボックスの状態を取得
            this.IsTwoWay = (bool)this.checkBox_IsTwowayLc.IsChecked;
            //ネットワークフィルタリング用チェックボックスの状態を取得
            this.IsNetworkFiltering = (bool)this.checkBox_Network_Filtering.IsChecked;
            //フィルタリング用MACの文字列取得
            this.FilteringMacAddress = this.comboBox_Filtering_Macaddress.Text;

            //連続更新時
            if (IsContinue == true)
            {
                //MainWindowのステートを通常状態に設定
                this.mMainWindowState = 0;
                ControlDisable(false);
            }
            //全て取得時またはフィルタリング時
            if ((IsAll == true) || (this.IsNetworkFiltering == true))
            {
                //表示端末リストをクリア
                this.mDataIns.NetID.Clear();
                //取得済みのノードリストクリア(ログ取得時に使用)
                this.mDataIns.EtherList.Clear();
            }
            //表示端末リストが空の場合
            if (this.mDataIns.NetID.Count == 0)
            {
                //ARP解決情報指定の有無
                if (this.mDataIns.ArpFlg == true)
                {
                    //ARP解決情報のMACを設定
                    this.mDataIns.DstMAC = System.Text.RegularExpressions.Regex.Replace(this.mDataIns.ArpMAC, ":", String.Empty).ToUpper();
                }
                else
                {
                    //MACアドレス情報を取得するためにキャッシュを削除する
                    Arp.DeleteArpTable(this.mDataIns.DstIP);
                    //ネットワーク端末のMACアドレス取得
                    result = Arp.GetMacAddr(this.mDataIns.DstIP, out string mac);

                    //ネットワーク端末のNICのインデックス取得(RAW通信時に必要)
                    if (!this.GetNicIndex())
                    {
                        // Failing to find a NIC on the target's subnet counts as failure even when
                        // the MAC was resolved.
                        result = -1;
                    }

                    // Only a successful MAC lookup with a NIC found reaches this branch.
                    if (result == 0)
                    {
                        // The colon form becomes 12 upper-case hex digits, the same form the
                        // filter check expects.
                        this.mDataIns.DstMAC = System.Text.RegularExpressions.Regex.Replace(mac, ":", String.Empty).ToUpper();
                    }
                    else
                    {
                        // On failure result stays non-zero, so no worker is started below.
                        MessageBox.Show("端末との通信に失敗しました...\r\n[ツール設定]-[接続設定]を見直してください。", "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
                        // 通常状態か
                        if (this.mMainWindowState == 0)
                        {
                            //連続更新終了
                            ContUpdateEnd(false);
                        }
                        else
                        {
                            // メニュー有効化
                            this.IsEnabled = true;
                        }
                    }
                }
                //取得済みリストに無い場合
                if ((result == 0) && (!this.mDataIns.EtherList.Contains(this.mDataIns.DstMAC)))
                {
                    // Added at most once per MAC.
                    this.mDataIns.EtherList.Add(this.mDataIns.DstMAC);
                }
            }
            // Any failure above skips the background fetch.
            if (result == 0)
            {
                //サブステータスバーをクリア
                Dispatcher.Invoke(new DelegateStatusBarSubShow(StatusBarSubShow), "");

                //トポロジー取得処理をする(別スレッドで実行)
                mBgwCommand = new BackgroundWorker();
                // Required for CancelAsync; without it, the cancel in the Closed handlers would
                // throw InvalidOperationException.
                mBgwCommand.WorkerSupportsCancellation = true;
                // Attaches the fetch work that runs off the UI thread.
                mBgwCommand.DoWork += this.BgwCommand_Update_DoWork;
                // Attaches the handler that runs when the fetch finishes.
                mBgwCommand.RunWorkerCompleted += this.BgwCommand_Update_RunWorkerCompleted;
                // IsAll reaches BgwCommand_Update_DoWork as its argument.
                mBgwCommand.RunWorkerAsync(IsAll);
            }
        }

        /// <summary>
        /// 端末と通信可能なNICのインデックスを取得
        /// </summary>
        /// <returns>(false：取得失敗、true：取得成功)</returns>
        private bool GetNicIndex()
        {
            // Stays false unless some adapter's first IPv4 address shares the target's subnet.
            bool ret = false;

            //全てのネットワークアダプターのリストを取得
            NetworkInterface[] allNifs = NetworkInterface.GetAllNetworkInterfaces();
            // Adapters are checked in the order the system returns them, and the first match wins.
            foreach (NetworkInterface nif in allNifs)
            {
                //ネットワークアダプターが持つIpInterface情報を取得
                IPInterfaceProperties ipprop = nif.GetIPProperties();
                //UnicastIPAddress情報を取得
                UnicastIPAddressInformationCollection ipUniIpAddr = ipprop.UnicastAddresses;
                // Stays null for adapters without IPv4, which are then skipped.
                string nicIp = null;
                // Subnet mask of the adapter's first IPv4 address, one byte per octet.
                byte[] nicMask = null;
                // Only the first IPv4 address of each adapter is considered.
                foreach (UnicastIPAddressInformation ipAddrInfo in ipUniIpAddr)
                {
                    //アドレスファミリがIPv4のみ取得
                    if (ipAddrInfo.Address.AddressFamily.ToString() == "InterNetwork")
                    {
                        // Dotted-decimal text, split into octets below.
                        nicIp = ipAddrInfo.Address.ToString();
                        // Four bytes, one per octet, used as the mask.
                        nicMask = ipAddrInfo.IPv4Mask.GetAddressBytes();
                        // Stops at the first IPv4 address.
                        break;
                    }
                }
                // Adapters with no IPv4 address are not compared.
                if (nicIp != null)
                {
                    // Four octet strings from the adapter's address.
                    string[] nicSplitIp = nicIp.Split('.');
                    // DstIP must be four dotted decimal octets, or byte.Parse or the indexing
                    // below throws.
                    string[] dstSplitIp = this.mDataIns.DstIP.Split('.');
                    //NICのIPアドレスと通信先のIPアドレスが同一ネットワークであるか
                    if (Enumerable.Range(0, 4).All(i => (byte.Parse(nicSplitIp[i]) & nicMask[i]) == (byte.Parse(dstSplitIp[i]) & nicMask[i])))
                    {
                        // The adapter's IPv4 interface index, used later when a static ARP entry
                        // is set.
                        this.mDataIns.ArpNicIndex = ipprop.GetIPv4Properties().Index;
                        ret = true;
                        // First matching adapter wins.
                        break;
                    }
                }
            }

            // False when no adapter matches; Update then treats the fetch as failed.
            return ret;
        }
        #endregion
    }
}
