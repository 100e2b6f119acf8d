/*
 * Collects route rows for a chosen set of nodes and writes error log lines. GetResetRouteInfoList
 * binds the configured ARP IP to the start node's MAC and runs one route query at the destination
 * address. For each listed node it then rebinds the ARP entry to that node and queries again to
 * refresh the node's hop count. It blocks the calling thread while polling each query and returns
 * the rows deepest first. ExportErrorLog appends one timestamped line to a per-day file under the
 * working directory.
 */
using RenroNor.command;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;

namespace RenroNor.common
{
    /// <summary>
    /// 独自関数
    /// </summary>
    class Function
    {
        /// <summary>
        /// メモリ保存クラス
        /// </summary>
        private static Data mDataIns = Data.GetInstance;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public Function()
        {

        }

        /// <summary>
        /// 経路情報リストを取得する
        /// </summary>
        /// <param name="NetID">取得を開始するネットIDのMAC</param>
        /// <param name="ResetList">取得を行うノードのリスト</param>
        /// <returns>経路情報リスト</returns>
        public static List<RouteInfo> GetResetRouteInfoList(string NetID, List<string> ResetList)
        {
            List<RouteInfo> InfoList = new List<RouteInfo>();

            if (string.IsNullOrEmpty(NetID))
            {
                // An empty or null NetID falls back to the destination MAC held in Data.
                NetID = mDataIns.DstMAC;
            }
            // ARPテーブル設定
            Arp.PlcArpSetting(NetID);

            //経路情報取得コマンドの送信
            GetRouteInfo GetRouteInfo = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            GetRouteInfo.Execute("");

            // 受信完了待ち
            while (GetRouteInfo.IsBusy())
            {
                // Polls every 500 ms, which blocks this thread until the query finishes.
                Thread.Sleep(500);
            }
            // エラーチェック
            if (GetRouteInfo.CommandErrorCode != Command.CommandError.Success)
            {
                System.Windows.MessageBox.Show(GetRouteInfo.GetErrorMessage(NetID) + "\r\n接続状態をご確認の上、再度実施してください。", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand);
                // On failure the user sees a message box and gets an empty list, even if ResetList
                // named nodes.
                return InfoList;
            }

            //MasterMACアドレスからリスト取得
            if (ResetList.Contains(NetID))
            {
                // The start node is added as hop "0" only when ResetList contains it exactly as
                // given; unlike the terminal IDs below, NetID is not upper-cased.
                RouteInfo info = new RouteInfo();
                info.MacAddr = NetID;
                info.netID = NetID;
                info.hop = "0";

                // A run that ends with Success holds at least one response: every failed page sets
                // CommandErrorCode, checked above.
                info.nodeType = common.Convert.NodeType(GetRouteInfo.ResponseList[0].NodeType);
                InfoList.Add(info);
            }

            //ターミナル数分繰り返し
            foreach (GetRouteInfo.RESPONSE GetRouteInfoRes in GetRouteInfo.ResponseList)
            {
                //Entry数分繰り返し
                foreach (GetRouteInfo.RESPONSE.ENTRY entry in GetRouteInfoRes.Entry)
                {
                    // NodeIDs are upper-cased before lookup, so ResetList must hold upper-case
                    // MACs for terminals to be found.
                    if (ResetList.Contains(entry.NodeID.ToUpper()))
                    {
                        RouteInfo info = new RouteInfo();
                        info.MacAddr = entry.NodeID.ToUpper();
                        info.nodeType = RouteInfo.NodeType.Terminal;
                        info.hop = entry.hop.ToString();
                        info.netID = NetID;

                        // Rebinds the configured ARP IP to this node's MAC before the follow-up
                        // query. When the loop ends, the entry stays bound to the last node
                        // handled.
                        Arp.PlcArpSetting(info.MacAddr);

                        // 取得に失敗するとhop数が0になるため再取得する
                        GetRouteInfo GetRouteInfo2 = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                        GetRouteInfo2.Execute("");

                        // 受信完了待ち
                        while (GetRouteInfo2.IsBusy())
                        {
                            Thread.Sleep(100);
                        }
                        // エラーチェック
                        if (GetRouteInfo2.CommandErrorCode == Command.CommandError.Success)
                        {
                            // The first entry's hop replaces the earlier value only when the
                            // re-query succeeded and returned at least one entry; otherwise the
                            // hop from the first query stays.
                            if (GetRouteInfo2.ResponseList.Count > 0)
                            {
                                if (GetRouteInfo2.ResponseList[0].Entry.Count > 0)
                                {
                                    info.hop = GetRouteInfo2.ResponseList[0].Entry[0].hop.ToString();
                                }
                            }
                        }

                        InfoList.Add(info);
                    }
                }
            }

            // 最下流から取得
            InfoList = InfoList.OrderByDescending(x => int.Parse(x.hop)).ToList();

            // Rows were ordered by hop, highest first; for example, hops 0, 2 and 1 come back as
            // 2, 1 and 0.
            return InfoList;
        }

        /// <summary>
        /// ERRORログの保存
        /// </summary>
        /// <param name="macAddr">ERRORが発生したデバイスのMACアドレス</param>
        /// <param name="message">ERROR内容</param>
        public static void ExportErrorLog(string macAddr, string message)
        {
            // 保存先
            string logDir = Directory.GetCurrentDirectory() + @"\log";
            // ファイル名
            string logFile = "plctool_error_" + DateTime.Now.ToString("yyyyMMdd") + ".log";
            // 保存先フルパス
            string fullPath = logDir + @"\" + logFile;
            // 年月日時分秒
            string dateTime = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
            // 保存内容
            string logMessage = string.Format("{0} [{1}]:{2}" + "\r\n", dateTime, macAddr, message);

            // logフォルダがない場合は新規作成
            if (!Directory.Exists(logDir))
            {
                // The folder is created first because File.AppendAllText creates a missing file
                // but not a missing directory. Each call appends one line, "yyyy/MM/dd HH:mm:ss
                // [mac]:message", to the day's plctool_error_ file.
                Directory.CreateDirectory(logDir);
            }

            // ログファイルに保存
            File.AppendAllText(fullPath, logMessage);
        }
    }
}
