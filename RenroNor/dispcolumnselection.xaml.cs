/*
 * Lets the user choose which columns to display from a fixed list of column names, ticking in
 * advance those already stored in the shared Data instance's DispColumns. Saving collects the
 * ticked names back into DispColumns, persists them with Save and closes the window.
 */
using RenroNor.common;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace RenroNor
{
    /// <summary>
    /// DispColumnSelection.xaml の相互作用ロジック
    /// </summary>
    public partial class DispColumnSelection : Window
    {
        Data mDataIns = Data.GetInstance;

        ObservableCollection<DispColumnInfo> mDispColumnsList = new ObservableCollection<DispColumnInfo>();

        public DispColumnSelection()
        {
            InitializeComponent();

            //表示列一覧
            List<string> DispColumnNames = new List<string>
            {
                "MACアドレス",
                "Hop",
                "ルートコスト",
                "PHY速度",
                "Type",
                "端末名称",
                "ソフトウェアバージョン",
                "ホワイトリスト設定有無",
                "ホワイトリスト接続許可端末",
                "親器MACアドレス",
                "Hop MACアドレス",
                "Ether MACアドレス",
                "エラー情報"
            };

            List<DispColumnInfo> DispColumnInfos = new List<DispColumnInfo>();

            // Names are matched exactly. A stored name that is not in the fixed list gets no row
            // here, so it is dropped at the next save.
            List<string> SavedColumns = mDataIns.DispColumns.Cast<string>().ToList();

            foreach (var dispColumn in DispColumnNames)
            {
                DispColumnInfo info = new DispColumnInfo();

                if (SavedColumns.Contains(dispColumn))
                {
                    info.IsChecked = true;
                }
                info.Name = dispColumn;
                DispColumnInfos.Add(info);
            }
            mDispColumnsList = new ObservableCollection<DispColumnInfo>(DispColumnInfos);
            listBox_DispColumns.ItemsSource = mDispColumnsList;
        }

        private void button_SaveDispColumns_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Collections.Specialized.StringCollection CheckedColumns = new System.Collections.Specialized.StringCollection();
                // Ticked names are collected in the fixed list's order, not in the order they were
                // stored before. If nothing is ticked, an empty collection is saved.
                foreach (var item in mDispColumnsList)
                {
                    if (item.IsChecked)
                    {
                        CheckedColumns.Add(item.Name);
                    }
                }

                mDataIns.DispColumns = CheckedColumns;
                mDataIns.Save();

                this.Close();
            }
            catch (Exception ex)
            {
                // If assigning or saving throws, the error message is shown and the window stays
                // open, so the user can try again.
                MessageBox.Show(ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
