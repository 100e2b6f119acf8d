/*
 * Draws one network's route records as a tree on a WPF canvas. Each record becomes a node box
 * placed below its upper node, joined to it by a line colored by the lower of its Tx and Rx PHY
 * rates, with one button per Ethernet-linked MAC. Show copies the list and Draw rebuilds every
 * child element from it; Update redraws with the current display settings and Clear empties the
 * canvas. Draw builds NodeLayout records, links each to its parent by MAC, lets Place assign
 * columns and depths recursively, sizes the rows, then adds lines, labels and nodes in that order
 * so later ones paint over earlier ones. Coordinates are computed at 100% and multiplied by the
 * scale only when an element is put on the canvas.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using RenroNor.common;

namespace RenroNor.Control.Topology
{
    /// <summary>
    /// ノードIDの表示方法(gallery_topoMacStyleの項目順)
    /// </summary>
    public enum EViewNodeID
    {
        /// <summary>全桁表示</summary>
        All,
        /// <summary>短縮表示(下6桁)</summary>
        Short,
        /// <summary>非表示</summary>
        None
    }

    /// <summary>
    /// Etherボタン押下イベントの引数
    /// </summary>
    public class BtnClickEventArgs : EventArgs
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="etherIndex">押下したMACアドレスが属するネットワークのNetIDListでの位置(なしは-1)</param>
        public BtnClickEventArgs(int etherIndex)
        {
            // The value comes from GetEtherIndex and is -1 when no network in NetIDList holds the
            // clicked MAC.
            EtherIndex = etherIndex;
        }

        /// <summary>
        /// Data.GetInstance.NetIDListでの位置(=タブ位置)、該当なしは-1
        /// </summary>
        public int EtherIndex { get; private set; }
    }

    /// <summary>
    /// Etherボタン押下イベントのハンドラ
    /// </summary>
    public delegate void BtnClickEventHandler(object sender, BtnClickEventArgs e);

    /// <summary>
    /// トポロジー描画キャンバス
    /// 経路情報1件を1ノードとして、上位ノードとの間をPHY速度付きの線で結ぶ。
    /// 各ノードは上位ノードの下の段に置き、兄弟ノードは横に並べる。
    /// </summary>
    public class TopologyCanvas : Canvas
    {
        // 描画寸法(拡大率100%時)
        private const double OuterMargin = 20;      // 外周余白
        private const double NodeWidth = 130;       // ノード枠の幅
        /// <summary>
        /// Leaf columns are 160 wide while boxes are 130, so neighbouring leaf boxes keep a 30-unit
        /// gap.
        /// </summary>
        private const double SlotWidth = 160;       // ノード1列分の幅
        private const double LineHeight = 18;       // ノード枠内の1行の高さ
        private const double MinBoxHeight = 24;     // ノード枠の最小高さ
        private const double ButtonWidth = 120;     // Etherボタンの幅
        private const double ButtonHeight = 20;     // Etherボタンの高さ
        private const double RowGap = 60;           // 段と段の間隔
        private const double LabelWidth = 120;      // PHY速度ラベル枠の幅
        private const double LabelHeight = 16;      // PHY速度ラベル枠の高さ
        /// <summary>
        /// Only the hop value is clamped to this. Depth can still exceed 10 when a chain of parents
        /// pushes a node down through Place's minDepth.
        /// </summary>
        private const int MaxHop = 10;              // 段の上限(GetUpperNodeIDの扱うhop)

        // 拡大率の範囲(%)
        private const uint MinScale = 10;
        private const uint MaxScale = 400;

        /// <summary>
        /// 描画中の経路情報(Show前はnull)
        /// </summary>
        private List<RouteInfo> mRouteList = null;

        /// <summary>
        /// 拡大率(%)
        /// </summary>
        private uint mScale = 100;

        /// <summary>
        /// 描画用のノード情報
        /// </summary>
        private class NodeLayout
        {
            public RouteInfo Route;
            /// <summary>
            /// -1 means no upper node was found in this list, so the node is placed as a root.
            /// </summary>
            public int Parent = -1;
            public List<int> Children = new List<int>();
            public List<string> Ethers = new List<string>();
            /// <summary>
            /// Guards Place against visiting a node twice, which also stops recursion when
            /// upper-node links form a cycle.
            /// </summary>
            public bool Placed = false;
            public int Depth = 0;
            /// <summary>
            /// Unscaled center of the box; Top is filled in only after every node's Depth is known.
            /// </summary>
            public double X = 0;            // 中心
            public double Top = 0;
            public double BoxHeight = 0;
            /// <summary>
            /// Rows are sized by this, so a node's Ether buttons push the next row down.
            /// </summary>
            public double BlockHeight = 0;  // ノード枠+Etherボタン
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TopologyCanvas()
        {
            Background = Brushes.White;
            DstMAC = "";
            // An empty DstMAC means no node gets the PC tag, and the empty dictionary means no
            // node gets a red border.
            ErrorInfo = new Dictionary<string, List<Define.ErrorClass>>();
        }

        /// <summary>
        /// Etherボタン押下イベント
        /// </summary>
        public event BtnClickEventHandler BtnClickEvent;

        /// <summary>
        /// ノードIDの表示方法
        /// </summary>
        public EViewNodeID ViewNodeID { get; set; }

        /// <summary>
        /// 端末名を表示するか
        /// </summary>
        public bool ViewNodeName { get; set; }

        /// <summary>
        /// 線色のしきい値1(この値以上は良好)
        /// </summary>
        public int LcT1 { get; set; }

        /// <summary>
        /// 線色のしきい値2(この値未満は不良、LcT2以上LcT1未満は注意)
        /// </summary>
        public int LcT2 { get; set; }

        /// <summary>
        /// 拡大率(%)、10～400に丸める
        /// </summary>
        public uint Scale
        {
            get
            {
                return mScale;
            }
            // For example, 500 becomes 400 and 5 becomes 10.
            set
            {
                // 下限を10にしておけば、10%刻みの減算(Scale -= 10)でuintが回り込むことはない
                if (value < MinScale)
                {
                    mScale = MinScale;
                }
                else if (value > MaxScale)
                {
                    mScale = MaxScale;
                }
                else
                {
                    mScale = value;
                }
            }
        }

        /// <summary>
        /// PCの接続先ノードのMACアドレス
        /// </summary>
        public string DstMAC { get; set; }

        /// <summary>
        /// PHY速度を送受両方向表示するか(falseは低い方のみ)
        /// </summary>
        public bool IsTwoway { get; set; }

        /// <summary>
        /// ノードごとのエラー情報(キーはMACアドレス)
        /// </summary>
        public Dictionary<string, List<Define.ErrorClass>> ErrorInfo { get; set; }

        /// <summary>
        /// 経路情報を保持して描画する
        /// </summary>
        /// <param name="routeList">1ネットワーク分の経路情報(空でも可)</param>
        public void Show(List<RouteInfo> routeList)
        {
            // The list is copied, so later changes to the caller's list don't reach Update; the
            // RouteInfo items themselves are shared. A null argument becomes an empty list, which
            // Draw shows as an empty 0×0 canvas.
            mRouteList = (routeList == null) ? new List<RouteInfo>() : new List<RouteInfo>(routeList);
            Draw();
        }

        /// <summary>
        /// 描画内容を消去する
        /// </summary>
        public void Clear()
        {
            // Leaves mRouteList non-null, so a later Update redraws nothing instead of being
            // skipped.
            mRouteList = new List<RouteInfo>();
            Draw();
        }

        /// <summary>
        /// 保持している経路情報を現在の設定で描き直す(Show前は何もしない)
        /// </summary>
        public void Update()
        {
            // Draw reads mRouteList.Count, so it must not run before Show or Clear has set the
            // list.
            if (mRouteList != null)
            {
                Draw();
            }
        }

        /// <summary>
        /// 描画
        /// </summary>
        private void Draw()
        {
            // Every redraw starts from nothing. Old elements, including Ether buttons and their
            // click handlers, are dropped.
            Children.Clear();

            if (mRouteList.Count == 0)
            {
                Width = 0;
                Height = 0;
                return;
            }

            // For example, mScale 150 gives 1.5.
            double scale = mScale / 100.0;
            ScaleTransform transform = new ScaleTransform(scale, scale);
            // A single frozen instance is assigned to every element that Put places.
            transform.Freeze();

            // ノード作成と上位ノードの特定
            List<NodeLayout> nodes = new List<NodeLayout>();
            // MACs match case-insensitively. On duplicates the first record keeps the index, and
            // records without a MAC still become nodes but can never be parents.
            Dictionary<string, int> indexOfMac = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (RouteInfo route in mRouteList)
            {
                NodeLayout node = new NodeLayout();
                node.Route = route;
                if (string.IsNullOrEmpty(route.ether) == false)
                {
                    // For example, "AA, ,BB" yields two buttons, because blank and space-only
                    // entries are skipped.
                    foreach (string mac in route.ether.Split(','))
                    {
                        if (mac.Trim() != "")
                        {
                            node.Ethers.Add(mac.Trim());
                        }
                    }
                }
                // Each visible text line adds 18. With the ID and name shown: 2*18+8 = 44. With
                // only one of them: 26. With none: 8, raised to the 24 minimum.
                int lines = ((ViewNodeID != EViewNodeID.None) ? 1 : 0) +
                            ((ViewNodeName && string.IsNullOrEmpty(route.nodeName) == false) ? 1 : 0);
                node.BoxHeight = Math.Max(MinBoxHeight, lines * LineHeight + 8);
                // Each button adds 22 (20 plus a 2 gap); a 44-high box with two buttons gives 88.
                node.BlockHeight = node.BoxHeight + node.Ethers.Count * (ButtonHeight + 2);

                if (string.IsNullOrEmpty(route.MacAddr) == false && indexOfMac.ContainsKey(route.MacAddr) == false)
                {
                    indexOfMac.Add(route.MacAddr, nodes.Count);
                }
                nodes.Add(node);
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                string upper = GetUpperNode(nodes[i].Route);
                int parent;
                // An upper MAC that is not in this list, or that points back at the node itself,
                // leaves the node as a root.
                if (upper != "" && indexOfMac.TryGetValue(upper, out parent) && parent != i)
                {
                    nodes[i].Parent = parent;
                    nodes[parent].Children.Add(i);
                }
            }

            // 配置:上位ノードのないノードから順に(循環して届かないノードも起点にする)
            double nextX = OuterMargin;
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Parent == -1)
                {
                    Place(nodes, i, 0, ref nextX);
                }
            }
            // Nodes that only sit on an upper-node cycle all have a parent, so the first pass
            // never reaches them. The first unplaced one starts a new tree at depth 0.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].Placed == false)
                {
                    Place(nodes, i, 0, ref nextX);
                }
            }

            // 段ごとの高さと上端
            int maxDepth = 0;
            foreach (NodeLayout node in nodes)
            {
                maxDepth = Math.Max(maxDepth, node.Depth);
            }
            // Each row is as tall as its tallest block. A depth with no nodes gets height 0 but
            // still adds a RowGap.
            double[] rowHeight = new double[maxDepth + 1];
            foreach (NodeLayout node in nodes)
            {
                rowHeight[node.Depth] = Math.Max(rowHeight[node.Depth], node.BlockHeight);
            }
            double[] rowTop = new double[maxDepth + 1];
            double y = OuterMargin;
            for (int d = 0; d <= maxDepth; d++)
            {
                rowTop[d] = y;
                // For example, rows of 44 and 88 give tops at 20 and 124.
                y += rowHeight[d] + RowGap;
            }
            foreach (NodeLayout node in nodes)
            {
                node.Top = rowTop[node.Depth];
            }

            // 線→PHY速度ラベル→ノードの順に重ねる
            foreach (NodeLayout node in nodes)
            {
                if (node.Parent != -1)
                {
                    DrawLink(nodes[node.Parent], node, transform, false);
                }
            }
            foreach (NodeLayout node in nodes)
            {
                if (node.Parent != -1)
                {
                    DrawLink(nodes[node.Parent], node, transform, true);
                }
            }
            foreach (NodeLayout node in nodes)
            {
                DrawNode(node, transform);
            }

            // nextX ends just past the last leaf column. Three leaves give 20+480 = 500, so the
            // width is 520*scale. y overshoots by one RowGap, which is subtracted here.
            Width = (nextX + OuterMargin) * scale;
            Height = (y - RowGap + OuterMargin) * scale;
        }

        /// <summary>
        /// ノードとその下位ノードの位置を決める
        /// 葉ノードは左から順に1列ずつ、親ノードは子ノード群の中央に置く
        /// </summary>
        private void Place(List<NodeLayout> nodes, int index, int minDepth, ref double nextX)
        {
            NodeLayout node = nodes[index];
            node.Placed = true;
            // 段はhop値(範囲外は丸め)、ただし上位ノードより必ず下の段
            int hop = Math.Min(Math.Max(node.Route.GetHopToInt(), 0), MaxHop);
            // For example, a node with hop 1 whose parent sits at depth 3 goes to depth 4.
            node.Depth = Math.Max(hop, minDepth);

            double first = -1;
            double last = -1;
            foreach (int child in node.Children)
            {
                if (nodes[child].Placed == false)
                {
                    // Children are placed before the parent is centered, so the subtree's leaves
                    // take their columns left to right first.
                    Place(nodes, child, node.Depth + 1, ref nextX);
                    if (first < 0)
                    {
                        first = nodes[child].X;
                    }
                    last = nodes[child].X;
                }
            }

            // No child was placed here: either the node is a leaf, or all its children were
            // already placed via another path. It then takes the next column, so with nextX 20 it
            // gets X 100 and nextX becomes 180.
            if (first < 0)
            {
                node.X = nextX + SlotWidth / 2;
                nextX += SlotWidth;
            }
            else
            {
                // Children at 100 and 420 put the parent at 260, even if a middle child lies
                // elsewhere.
                node.X = (first + last) / 2;
            }
        }

        /// <summary>
        /// 上位ノードとの線、またはそのPHY速度ラベルを描く
        /// </summary>
        private void DrawLink(NodeLayout upper, NodeLayout node, ScaleTransform transform, bool isLabel)
        {
            double scale = transform.ScaleX;
            ushort tx = node.Route.TxPhyrate;
            ushort rx = node.Route.RxPhyrate;
            // For example, with LcT1 100 and LcT2 50, Tx 120 and Rx 70 give 70, which is orange; a
            // rate of 30 is red.
            int rate = Math.Min(tx, rx);

            // LcT1以上:良好、LcT2以上LcT1未満:注意、LcT2未満:不良
            Brush brush;
            if (rate >= LcT1)
            {
                brush = Brushes.ForestGreen;
            }
            else if (rate >= LcT2)
            {
                brush = Brushes.DarkOrange;
            }
            else
            {
                brush = Brushes.Red;
            }

            double x1 = upper.X;
            // Lines leave from under the upper node's last Ether button, not from its box, and end
            // at the top of the lower box.
            double y1 = upper.Top + upper.BlockHeight;
            double x2 = node.X;
            double y2 = node.Top;

            if (isLabel == false)
            {
                Line line = new Line();
                // Line is not placed through Put and carries no LayoutTransform, so its end points
                // and its thickness are scaled here directly.
                line.X1 = x1 * scale;
                line.Y1 = y1 * scale;
                line.X2 = x2 * scale;
                line.Y2 = y2 * scale;
                line.Stroke = brush;
                line.StrokeThickness = 2 * scale;
                Children.Add(line);
                return;
            }

            // ラベルは線上の下位ノード寄りに置く
            TextBlock text = new TextBlock();
            // With IsTwoway off, only the lower rate is shown, which is the same value that chose
            // the color.
            text.Text = IsTwoway ? string.Format("Tx:{0} Rx:{1}", tx, rx) : rate.ToString();
            text.FontSize = 11;
            text.Foreground = brush;
            text.Background = Brushes.White;
            text.HorizontalAlignment = HorizontalAlignment.Center;
            text.VerticalAlignment = VerticalAlignment.Center;
            Border label = new Border();
            label.Width = LabelWidth;
            label.Height = LabelHeight;
            label.Child = text;
            // 0.7 of the way from the upper node, so labels on lines that share a parent don't
            // overlap near that parent. A 60 drop from y 64 puts the label center at 106.
            double lx = x1 + (x2 - x1) * 0.7;
            double ly = y1 + (y2 - y1) * 0.7;
            Put(label, lx - LabelWidth / 2, ly - LabelHeight / 2, transform);
        }

        /// <summary>
        /// ノード枠とEtherボタンを描く
        /// </summary>
        private void DrawNode(NodeLayout node, ScaleTransform transform)
        {
            RouteInfo route = node.Route;
            double left = node.X - NodeWidth / 2;

            // ノード枠:親器は角型の水色、子器は角丸の白、その他は角丸の灰色
            Border box = new Border();
            box.Width = NodeWidth;
            box.Height = node.BoxHeight;
            // Master keeps the default square corners; only the other types get a radius of 8.
            if (route.nodeType == RouteInfo.NodeType.Master)
            {
                box.Background = Brushes.LightSkyBlue;
            }
            else if (route.nodeType == RouteInfo.NodeType.Terminal)
            {
                box.Background = Brushes.White;
                box.CornerRadius = new CornerRadius(8);
            }
            else
            {
                box.Background = Brushes.LightGray;
                box.CornerRadius = new CornerRadius(8);
            }

            // エラー情報のあるノードは赤の太枠
            List<Define.ErrorClass> errors;
            if (ErrorInfo != null && route.MacAddr != null &&
                ErrorInfo.TryGetValue(route.MacAddr, out errors) && errors != null && errors.Count > 0)
            {
                box.BorderBrush = Brushes.Red;
                box.BorderThickness = new Thickness(3);
            }
            else
            {
                box.BorderBrush = Brushes.Black;
                box.BorderThickness = new Thickness(1);
            }

            StackPanel panel = new StackPanel();
            panel.VerticalAlignment = VerticalAlignment.Center;
            // Empty when ViewNodeID is None or the MAC is null, in which case the box may hold
            // only the name line or nothing.
            string macText = FormatMac(route.MacAddr);
            if (macText != "")
            {
                panel.Children.Add(CreateText(macText, FontWeights.Bold));
            }
            if (ViewNodeName && string.IsNullOrEmpty(route.nodeName) == false)
            {
                panel.Children.Add(CreateText(route.nodeName, FontWeights.Normal));
            }
            box.Child = panel;
            Put(box, left, node.Top, transform);

            // PCの接続先ノードには枠の左上に「PC」の札
            if (string.IsNullOrEmpty(DstMAC) == false && Check.StringCompare(DstMAC, route.MacAddr))
            {
                TextBlock tag = new TextBlock();
                tag.Text = "PC";
                tag.FontSize = 10;
                tag.FontWeight = FontWeights.Bold;
                tag.Foreground = Brushes.White;
                tag.Background = Brushes.Navy;
                tag.Padding = new Thickness(3, 0, 3, 0);
                // 14 units above the box top, so the tag sits in the RowGap space over the node's
                // upper-left corner.
                Put(tag, left, node.Top - 14, transform);
            }

            // Ether接続先ごとのボタン
            double top = node.Top + node.BoxHeight + 2;
            foreach (string mac in node.Ethers)
            {
                string text = FormatMac(mac);
                Button button = new Button();
                button.Width = ButtonWidth;
                button.Height = ButtonHeight;
                button.FontSize = 10;
                button.Padding = new Thickness(0);
                button.Content = (text == "") ? "Ether" : "Ether " + text;
                // Keeps the raw MAC, so the click lookup uses the full address even when the
                // caption is shortened.
                button.Tag = mac;
                button.Click += EtherButton_Click;
                Put(button, node.X - ButtonWidth / 2, top, transform);
                top += ButtonHeight + 2;
            }
        }

        /// <summary>
        /// Etherボタン押下:そのMACアドレスのネットワーク位置を通知する
        /// </summary>
        private void EtherButton_Click(object sender, RoutedEventArgs e)
        {
            string mac = (string)((Button)sender).Tag;
            if (BtnClickEvent != null)
            {
                // The event is raised only when a handler is attached.
                BtnClickEvent(this, new BtnClickEventArgs(GetEtherIndex(mac)));
            }
        }

        /// <summary>
        /// MACアドレスが属するネットワークのNetIDListでの位置を返す(なしは-1)
        /// </summary>
        private static int GetEtherIndex(string mac)
        {
            // Networks are searched in list order, and the first whose master MAC or any route MAC
            // matches gives the index.
            List<NetIdInfo> netIdList = Data.GetInstance.NetIDList;
            for (int i = 0; i < netIdList.Count; i++)
            {
                if (Check.StringCompare(netIdList[i].MasterMAC, mac))
                {
                    return i;
                }
                foreach (RouteInfo route in netIdList[i].RouteInfoList)
                {
                    if (Check.StringCompare(route.MacAddr, mac))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// 上位ノードのMACアドレスを返す(なしは"")
        /// </summary>
        private static string GetUpperNode(RouteInfo route)
        {
            try
            {
                return route.GetUpperNodeID() ?? "";
            }
            catch (KeyNotFoundException)
            {
                // hopが""、"0"～"10"以外のとき
                return "";
            }
        }

        /// <summary>
        /// ViewNodeIDに従ってMACアドレスを表示用にする(非表示は"")
        /// </summary>
        private string FormatMac(string mac)
        {
            // A null MAC and the None style both give "", which callers test to drop the line or
            // use a bare "Ether" caption.
            if (mac == null || ViewNodeID == EViewNodeID.None)
            {
                return "";
            }
            // For example, "0011223344AA" becomes "3344AA". Text of six or fewer characters is
            // returned whole.
            if (ViewNodeID == EViewNodeID.Short && mac.Length > 6)
            {
                // 短縮表示は下6桁
                return mac.Substring(mac.Length - 6);
            }
            return mac;
        }

        /// <summary>
        /// ノード枠内の1行
        /// </summary>
        private static TextBlock CreateText(string text, FontWeight weight)
        {
            TextBlock block = new TextBlock();
            block.Text = text;
            block.FontSize = 12;
            block.FontWeight = weight;
            // The fixed height keeps each line at the 18 units Draw used to size the box; text too
            // wide for the box ends in an ellipsis.
            block.Height = LineHeight;
            block.HorizontalAlignment = HorizontalAlignment.Center;
            block.TextTrimming = TextTrimming.CharacterEllipsis;
            block.Margin = new Thickness(4, 0, 4, 0);
            return block;
        }

        /// <summary>
        /// 拡大率100%時の座標に要素を置く(要素は拡大率で拡大する)
        /// </summary>
        private void Put(FrameworkElement element, double left, double top, ScaleTransform transform)
        {
            // LayoutTransform enlarges the element itself, but the canvas position it is placed at
            // does not follow it, so left and top are scaled separately. A left of 100 at 1.5
            // becomes 150.
            element.LayoutTransform = transform;
            SetLeft(element, left * transform.ScaleX);
            SetTop(element, top * transform.ScaleY);
            Children.Add(element);
        }
    }
}
