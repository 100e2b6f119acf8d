/*
 * Holds the application's shared settings and runtime lists in one lazily created instance, and
 * defines the plain row types filled from route queries. The private constructor loads eleven
 * values from the application settings and starts the runtime lists and the error dictionary
 * empty. Save writes those same eleven values back and persists them. DstMAC, ArpFlg, ArpNicIndex,
 * AutoSetting, MasterMAC and the runtime lists therefore last only for the session. Arp and
 * Function read the destination and ARP values from this instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;


namespace RenroNor.common
{
    /// <summary>
    /// 設定データ共有クラス
    /// </summary>
    public class Data
    {
        /// <summary>
        /// インスタンス
        /// </summary>
        private static Data mInstance;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        private Data()
        {
            DstIP = Properties.Settings.Default.DstIP;
            // DstMAC is not loaded or saved; it starts empty each run, and
            // Function.GetResetRouteInfoList falls back to it when no NetID is given.
            DstMAC = "";
            DstPort = Properties.Settings.Default.DstPort;
            SrcPort = Properties.Settings.Default.SrcPort;
            ArpIP = Properties.Settings.Default.ArpIP;
            ArpMAC = Properties.Settings.Default.ArpMAC;
            ArpNicID = Properties.Settings.Default.ArpNicID;
            // Neither loaded nor saved, so it is 0 at every start. Arp.PlcArpSetting writes it as
            // the ARP row's interface index.
            ArpNicIndex = 0;
            // Starts false each run and is not persisted by Save.
            ArpFlg = false;
            RouteInfoList = new List<RouteInfo>();
            MasterMAC = "";
            NetID = new List<string>();
            NetIDList = new List<NetIdInfo>();
            EtherList = new List<string>();

            UpdateInterval = Properties.Settings.Default.UpdateInterval;
            IsLogSave = Properties.Settings.Default.IsLogSave;
            LogFilePath = Properties.Settings.Default.LogFilePath;
            TopologyFilePath = Properties.Settings.Default.TopologyFilePath;

            DispColumns = Properties.Settings.Default.DispColumns;

            ErrorInfo = new Dictionary<string, List<Define.ErrorClass>>();
            AssociatedEquipList = new List<Dictionary<string, List<string>>>();
        }

        /// <summary>
        /// インスタンス
        /// </summary>
        public static Data GetInstance
        {
            get
            {
                // Created on first access; later accesses return the same object, so every reader
                // shares one copy of the settings.
                if (mInstance == null)
                {
                    mInstance = new Data();
                }
                return mInstance;
            }
        }

        /// <summary>
        /// 接続先IP
        /// </summary>
        public string DstIP { get; set; }

        /// <summary>
        /// 接続先Mac
        /// </summary>
        public string DstMAC { get; set; }

        /// <summary>
        /// 接続先Port
        /// </summary>
        public int DstPort { get; set; }

        /// <summary>
        /// 接続元Port
        /// </summary>
        public int SrcPort { get; set; }

        /// <summary>
        /// ARP設定::IP
        /// </summary>
        public string ArpIP { get; set; }

        /// <summary>
        /// ARP設定::MACアドレス
        /// </summary>
        public string ArpMAC { get; set; }

        /// <summary>
        /// ARP設定::変更有無フラグ
        /// </summary>
        public bool ArpFlg { get; set; }

        /// <summary>
        /// ARP設定::NIC名称
        /// </summary>
        public string ArpNicID { get; set; }

        /// <summary>
        /// ARP設定::ネットワークインターフェースIndex
        /// </summary>
        public int ArpNicIndex { get; set; }

        /// <summary>
        /// 経路情報
        /// </summary>
        public List<RouteInfo> RouteInfoList { get; set; }

        /// <summary>
        /// 自動設定フラグ
        /// </summary>
        public bool AutoSetting { get; set; }

        /// <summary>
        /// MasterMAC
        /// </summary>
        public string MasterMAC { get; set; }

        /// <summary>
        /// NetIDリスト
        /// </summary>
        public List<string> NetID { get; set; }

        /// <summary>
        /// ツリー参加ノード管理用リスト
        /// </summary>
        public List<string> EtherList { get; set; }

        /// <summary>
        /// NetIDリスト for CSV出力
        /// </summary>
        public List<NetIdInfo> NetIDList { get; set; }

        /// <summary>
        /// 更新間隔
        /// </summary>
        public int UpdateInterval { get; set; }

        /// <summary>
        /// ログ保存
        /// </summary>
        public bool IsLogSave { get; set; }

        /// <summary>
        /// ログ書き出し先
        /// </summary>
        public string LogFilePath { get; set; }

        /// <summary>
        /// トポロジ情報書き出し先
        /// </summary>
        public string TopologyFilePath { get; set; }

        /// <summary>
        /// 表示カラム設定
        /// </summary>
        public StringCollection DispColumns { get; set; }

        /// <summary>
        /// エラー通知リスト
        /// </summary>
        public Dictionary<string, List<Define.ErrorClass>> ErrorInfo { get; set; }

        /// <summary>
        /// 関連機器登録リスト
        /// </summary>
        public List<Dictionary<string, List<string>>> AssociatedEquipList { get; set; }
        /// <summary>
        /// データ保存
        /// </summary>
        public void Save()
        {
            Properties.Settings.Default.DstIP = DstIP;
            Properties.Settings.Default.DstPort = DstPort;
            Properties.Settings.Default.SrcPort = SrcPort;
            Properties.Settings.Default.ArpIP = ArpIP;
            Properties.Settings.Default.ArpMAC = ArpMAC;
            Properties.Settings.Default.ArpNicID = ArpNicID;
            Properties.Settings.Default.UpdateInterval = UpdateInterval;
            Properties.Settings.Default.IsLogSave = IsLogSave;
            Properties.Settings.Default.LogFilePath = LogFilePath;
            Properties.Settings.Default.TopologyFilePath = TopologyFilePath;
            Properties.Settings.Default.DispColumns = DispColumns;

            // Save() writes the values to the application's settings store; without this call, the
            // assignments above change only the in-memory settings object.
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// One node's row from a route query: its addresses, node type, hop count as text, link rates
    /// and the MAC fields netID, route1 to route9 and ether, which GetUpperNodeID and IsRouteFormed
    /// search. The constructor sets every string to "", so those lookups see empty text rather than
    /// null unless a caller assigns null.
    /// </summary>
    public class RouteInfo
    {
        /// <summary>
        /// ノード種別
        /// </summary>
        public enum NodeType
        {
            /// <summary>
            /// The numeric values match the bytes Convert.NodeType maps, 1 and 2; every other byte
            /// becomes Other.
            /// </summary>
            Master = 1,
            Terminal = 2,
            Other = 3       // 未定義端末含む
        };

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public RouteInfo()
        {
            isChecked = false;
            MacAddr = "";
            IpAddr = "";
            SubnetMask = "";
            DefaultGateway = "";
            IpMode = 0;
            DispIpMode = "";
            nodeType = NodeType.Other;
            SWver = "";
            nodeName = "";
            hop = "";
            routeCost = 0;
            Phyrate = 0;
            TxPhyrate = 0;
            RxPhyrate = 0;
            netID = "";
            route1 = "";
            route2 = "";
            route3 = "";
            route4 = "";
            route5 = "";
            route6 = "";
            route7 = "";
            route8 = "";
            route9 = "";
            ether = "";
            IsConfigWhiteList = "";
            WhiteListMacAddrs = "";
            ErrorMessage = "";
            WebUiAddr = "";
        }

        /// <summary>
        /// 上位ノードIDを取得する
        /// </summary>
        /// <returns>上位ノードID</returns>
        public string GetUpperNodeID()
        {
            // Maps a hop string to the field holding the upper node. Hops "0" and "1" both give
            // netID, and hop n from 2 to 10 gives route(n-1); for example, "3" gives route2, and
            // "" gives "". The table is rebuilt on every call, so it always reflects the current
            // field values.
            Dictionary<string, string> upperNodeByHop = new Dictionary<string, string>
            {
                { "", "" },
                { "0" , netID },
                { "1" , netID },
                { "2" , route1 },
                { "3" , route2 },
                { "4" , route3 },
                { "5" , route4 },
                { "6" , route5 },
                { "7" , route6 },
                { "8" , route7 },
                { "9" , route8 },
                { "10" , route9 }
            };

            // Any hop not in the table, such as "11" or " 3", throws KeyNotFoundException, and a
            // null hop throws ArgumentNullException.
            return upperNodeByHop[hop];
        }

        /// <summary>
        /// hop値を整数型に変換する
        /// </summary>
        /// <returns>hop値</returns>
        public int GetHopToInt()
        {
            int hopNum;
            // Empty or non-numeric hop text gives 0, the same as a real hop of 0; "x" and "0" both
            // return 0.
            if (hop == "")
            {
                hopNum = 0;
            }
            else if (int.TryParse(hop, out hopNum) == false)
            {
                hopNum = 0;
            }

            return hopNum;
        }

        /// <summary>
        /// 経路を持っているか確認する
        /// </summary>
        /// <param name="macAddr">macアドレス</param>
        /// <returns></returns>
        public bool IsRouteFormed(string macAddr)
        {
            bool result = false;

            // Null or empty input never counts as a match, even though unset fields hold "".
            if (string.IsNullOrEmpty(macAddr) == false)
            {
                // Exact, case-sensitive comparison against netID, route1 to route9 and ether;
                // MacAddr itself is not compared.
                if (netID == macAddr ||
                    route1 == macAddr ||
                    route2 == macAddr ||
                    route3 == macAddr ||
                    route4 == macAddr ||
                    route5 == macAddr ||
                    route6 == macAddr ||
                    route7 == macAddr ||
                    route8 == macAddr ||
                    route9 == macAddr ||
                    ether == macAddr)
                {
                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 選択状態
        /// </summary>
        public bool isChecked { get; set; }

        /// <summary>
        /// MACアドレス
        /// </summary>
        public string MacAddr { get; set; }

        /// <summary>
        /// IPアドレス
        /// </summary>
        public string IpAddr { get; set; }

        /// <summary>
        /// サブネットマスク
        /// </summary>
        public string SubnetMask { get; set; }

        /// <summary>
        /// デフォルトゲートウェイ
        /// </summary>
        public string DefaultGateway { get; set; }

        /// <summary>
        /// IPアドレス固定有無
        /// </summary>
        public int IpMode { get; set; }

        /// <summary>
        /// 画面表示用IPアドレス固定有無
        /// </summary>
        public string DispIpMode { get; set; }

        /// <summary>
        /// ノード種別
        /// </summary>
        public NodeType nodeType { get; set; }

        /// <summary>
        /// SWバージョン
        /// </summary>
        public string SWver { get; set; }

        /// <summary>
        /// ノード名称
        /// </summary>
        public string nodeName { get; set; }

        /// <summary>
        /// HOP数
        /// </summary>
        public string hop { get; set; }

        /// <summary>
        /// ルートコスト
        /// </summary>
        public ushort routeCost { get; set; }

        /// <summary>
        /// 物理レート
        /// </summary>
        public Int16 Phyrate { get; set; }

        /// <summary>
        /// Txレート
        /// </summary>
        public UInt16 TxPhyrate { get; set; }

        /// <summary>
        /// Rxレート
        /// </summary>
        public UInt16 RxPhyrate { get; set; }

        /// <summary>
        /// 親ノードMACアドレス
        /// </summary>
        public string netID { get; set; }

        /// <summary>
        /// 子ノードMACアドレス
        /// </summary>
        public string route1 { get; set; }

        /// <summary>
        /// 孫ノードMACアドレス
        /// </summary>
        public string route2 { get; set; }

        /// <summary>
        /// 曾孫ノードMACアドレス
        /// </summary>
        public string route3 { get; set; }

        /// <summary>
        /// 玄孫ノードMACアドレス
        /// </summary>
        public string route4 { get; set; }

        /// <summary>
        /// 来孫ノードMACアドレス
        /// </summary>
        public string route5 { get; set; }

        /// <summary>
        /// 昆孫ノードMACアドレス
        /// </summary>
        public string route6 { get; set; }

        /// <summary>
        /// 仍孫ノードMACアドレス
        /// </summary>
        public string route7 { get; set; }

        /// <summary>
        /// 雲孫ノードMACアドレス
        /// </summary>
        public string route8 { get; set; }

        /// <summary>
        /// 耳孫ノードMACアドレス
        /// </summary>
        public string route9 { get; set; }

        /// <summary>
        /// Ether.MACアドレス
        /// </summary>
        public string ether { get; set; }

        /// <summary>
        /// ホワイトリスト設定中有無
        /// </summary>
        public string IsConfigWhiteList { get; set; }

        /// <summary>
        /// ホワイトリスト登録アドレス
        /// </summary>
        public string WhiteListMacAddrs { get; set; }

        /// <summary>
        /// エラーメッセージ
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// WEB-UIアドレス
        /// </summary>
        public string WebUiAddr { get; set; }
    }

    /// <summary>
    /// Describes one link between a node and an upper or lower neighbour by MAC and node type, with
    /// incoming and outgoing counts and a route flag. Fields default to empty, Other, 0 and false.
    /// </summary>
    public class NodeTableInfo
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NodeTableInfo()
        {
            NodeId = "";
            DstNodeId = "";
            NodeType = RouteInfo.NodeType.Other;
            DstNodeType = RouteInfo.NodeType.Other;
            LcIncoming = 0;
            LcOutgoing = 0;
            IsRoute = false;
        }

        /// <summary>
        /// ノードMACアドレス
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 上位/下位ノードMACアドレス
        /// </summary>
        public string DstNodeId { get; set; }

        /// <summary>
        /// ノード種別
        /// </summary>
        public RouteInfo.NodeType NodeType { get; set; }

        /// <summary>
        /// 接続先ノード種別
        /// </summary>
        public RouteInfo.NodeType DstNodeType { get; set; }

        /// <summary>
        /// 受信回数
        /// </summary>
        public int LcIncoming { get; set; }

        /// <summary>
        /// 送信回数
        /// </summary>
        public int LcOutgoing { get; set; }

        /// <summary>
        /// 上位/下位ノードとの経路有無
        /// </summary>
        public bool IsRoute { get; set; }
    }

    /// <summary>
    /// NetIdテーブルクラス for CSV出力
    /// </summary>
    public class NetIdInfo
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public NetIdInfo()
        {
            MasterMAC = "";
            // Each instance gets its own empty list, so rows added to one NetIdInfo never appear
            // in another.
            RouteInfoList = new List<RouteInfo>();
        }

        /// <summary>
        /// MasterMAC
        /// </summary>
        public string MasterMAC { get; set; }

        /// <summary>
        /// 経路情報
        /// </summary>
        public List<RouteInfo> RouteInfoList { get; set; }
    }

    /// <summary>
    /// ユーザーが選択可能な表示項目の情報
    /// </summary>
    public class DispColumnInfo
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DispColumnInfo()
        {
            IsChecked = false;
            Name = "";
        }

        /// <summary>
        /// チェックボックスのチェック有無
        /// </summary>
        public bool IsChecked { get; set; }

        /// <summary>
        /// 表示項目名
        /// </summary>
        public string Name { get; set; }
    }
}
