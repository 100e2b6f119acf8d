/*
 * Refreshes the route and terminal information of a power-line network from a background worker.
 * The DoWork handler picks the MAC addresses to query and asks each device for its route. It then
 * fills in per-node link data, optionally retries nodes whose PHY rates came back as zero, and
 * either queries each terminal's status and settings (full update) or copies them from the
 * previous data (partial update). Results gather per master MAC in mDataIns.NetIDList, then are
 * flattened and sorted into mDataIns.RouteInfoList. Device commands are preceded by
 * Arp.PlcArpSetting for the target MAC, and the asynchronous ones are polled every 50 ms while
 * watching for cancellation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using Microsoft.WindowsAPICodePack.Dialogs;
using RenroNor.common;
using System.Data.Odbc;
using System.Collections.ObjectModel;
using System.Threading;
using RenroNor.command;
using System.Windows.Forms;
using Fluent;
using static RenroNor.common.Define;

namespace RenroNor
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : RibbonWindow
    {
        /// <summary>
        /// Worker body. e.Argument is a bool: true queries every terminal's details, false keeps
        /// them from the previous data. e.Result is an empty string on success, or the error text
        /// that stopped the loop. UI updates from here go through Dispatcher.Invoke because this
        /// runs off the UI thread.
        /// </summary>
        void BgwCommand_Update_DoWork(object sender, DoWorkEventArgs e)
        {
            var IsAll = (bool)e.Argument;
            var resultStr = "";
            var dtStart = new DateTime();
            string dtLogFile = "";
            Thread.Sleep(500);

            dtStart = DateTime.Now;
            // When NetID is not empty, roopList is the same list object as mDataIns.NetID. MACs
            // that the route query adds to NetID during the loop are therefore visited too, since
            // the loop bound is re-read on every pass.
            List<string> roopList;
            if (mDataIns.NetID.Count == 0)
                roopList = mDataIns.EtherList;
            else
                roopList = mDataIns.NetID;
            // Filtering replaces the whole query list with the single FilteringMacAddress, and the
            // loop below stops after that one network is stored.
            if (IsNetworkFiltering)
            {
                roopList = new List<string>
                {
                    FilteringMacAddress
                };
            }
            // mMainWindowState 0 means results are reported in the status bar; any other value
            // opens a progress dialog sized to the current roopList.Count.
            if (mMainWindowState == 0)
                Dispatcher.Invoke(new DelegateStatusBarShow(StatusBarShow), "更新中...");
            else
                Dispatcher.Invoke(new DelegateMessageStatusProgressShow(MessageStatusProgressShow), "情報取得中", "ルート情報を取得しています…", 1, roopList.Count, true);
            // Started empty on every run; it serves both as the duplicate check inside the loop
            // and as the output that is flattened after the loop.
            mDataIns.NetIDList = new List<NetIdInfo>();

            for (var i = 0; i < roopList.Count; i++)
            {
                // A MAC is skipped when it already appears as a node in a collected group and that
                // node's netID is the master of a collected group. Example: roopList [A, B], and
                // A's query produced a group with master M that holds B with netID M, so B is not
                // queried again.
                bool bIsExist = false; // 二重取得防止用フラグ
                foreach (var netId in mDataIns.NetIDList)
                {
                    if (netId.RouteInfoList.Find(x => x.MacAddr == roopList[i]) != null)
                    {
                        RouteInfo wkRouteInfo = netId.RouteInfoList.Find(x => x.MacAddr == roopList[i]);

                        if (mDataIns.NetIDList.Find(x => x.MasterMAC == wkRouteInfo.netID) != null)
                        {
                            bIsExist = true;
                            break;
                        }
                    }
                }
                if (!bIsExist)
                {
                    Dispatcher.Invoke(new DelegateMessageStatusProgressUpdate(MessageStatusProgressUpdate), "ルート情報を取得しています…", 0, i, 1, roopList.Count);
                    // A fresh command per MAC. The helper resolves the master, may rewrite NetID
                    // and mDataIns.MasterMAC, and leaves the response that SetRouteInfo reads in
                    // this object.
                    var cmdGetRouteInfo = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                    resultStr = BgwCommand_Update_DoWork_GetRouteInfo(roopList[i], cmdGetRouteInfo);
                    // The helper has already shown the error, so breaking here only carries the
                    // text out as e.Result. Cancellation is tested after the error, so a failed
                    // and cancelled query ends as an error.
                    if (!String.IsNullOrEmpty(resultStr)) break;         // Error
                    if (mBgwCommand.CancellationPending) { e.Cancel = true; break; }

                    // The node count of this list decides between the network path (more than one
                    // node) and the standalone path (one node) everywhere below.
                    var RouteInfoList = SetRouteInfo(roopList[i], cmdGetRouteInfo);

                    Dispatcher.Invoke(new DelegateMessageStatusProgressUpdate(MessageStatusProgressUpdate), "ルート情報を取得しています…", 0, i, RouteInfoList.Count, roopList.Count);

                    // Adds an empty error list for nodes seen for the first time; lists already
                    // present for a MAC are left as they are.
                    foreach (var task in RouteInfoList)
                    {
                        if (!mDataIns.ErrorInfo.ContainsKey(task.MacAddr))
                            mDataIns.ErrorInfo.Add(task.MacAddr, new List<Define.ErrorClass>());
                    }
                    // Fills link rates, netID, cost, hop count and hop path for every non-master
                    // node. Its return value is not used; the shown method only ever returns an
                    // empty string.
                    BgwCommand_Update_DoWork_GetRouteInfoTerm(RouteInfoList);

                    // The zero-PHY retry runs only for networks, since a standalone device has no
                    // link to a master to measure.
                    if (1 < RouteInfoList.Count)
                    {
                        resultStr = BgwCommand_Update_DoWork_Retry(RouteInfoList);
                        if (!String.IsNullOrEmpty(resultStr))                        // Error
                        {
                            if (mMainWindowState == 0)
                                Dispatcher.Invoke(new DelegateStatusBarSubShow(StatusBarSubShow), resultStr);
                            else
                                System.Windows.MessageBox.Show(resultStr, "エラー", MessageBoxButton.OK, MessageBoxImage.Stop);
                            // The retry error has been shown and the update goes on, so it is not
                            // kept as the worker's result.
                            resultStr = "";
                        }
                    }

                    // Full update: each node is queried for version, name, Ethernet link and
                    // allow-list settings. An error string returned from there stops the whole
                    // run.
                    if (IsAll)
                    {
                        Dispatcher.Invoke(new DelegateMessageStatusProgressUpdate(MessageStatusProgressUpdate), "端末情報を取得しています…", 0, i, RouteInfoList.Count, roopList.Count);
                        System.Threading.Thread.Sleep(100);
                        resultStr = BgwCommand_Update_DoWork_All(RouteInfoList);
                        if (!String.IsNullOrEmpty(resultStr)) break;     // Error
                        if (mBgwCommand.CancellationPending) { e.Cancel = true; break; }
                    }
                    else
                    {
                        // Partial update copies those fields from the previous
                        // mDataIns.RouteInfoList. It must run before that list is rebuilt after
                        // the loop, or nothing would be left to copy from.
                        RouteInfoList = BgwCommand_Update_DoWork_Part(RouteInfoList);
                    }

                    // Also covers cancellation requested during the retry dialogs or the partial
                    // copy, which have no check of their own here.
                    if (mBgwCommand.CancellationPending) { e.Cancel = true; break; }

                    var netIdInfo = new NetIdInfo();
                    // For a network the master is whatever the route query stored in
                    // mDataIns.MasterMAC. A standalone device is its own master, which assumes the
                    // list holds at least one node.
                    if (1 < RouteInfoList.Count)                            // ネットワーク
                        netIdInfo.MasterMAC = mDataIns.MasterMAC;
                    else                                                    // スタンドアローン
                        netIdInfo.MasterMAC = RouteInfoList[0].MacAddr;
                    // A log is written only when logging is on, a path is set and this group
                    // contains the node whose MAC equals mDataIns.DstMAC. The file stamp is the
                    // run's start time as 14 digits (month, day, year, hour, minute, second),
                    // shared by every group of the run.
                    foreach (var data in RouteInfoList)
                    {
                        if (Equals(data.MacAddr, mDataIns.DstMAC))
                        {
                            if (mDataIns.IsLogSave && !string.IsNullOrEmpty(mDataIns.LogFilePath))
                            {
                                dtLogFile = dtStart.ToString("MMddyyyyHHmmss");
                                CreateLogFile(RouteInfoList, dtLogFile, mDataIns.LogFilePath);
                            }
                        }
                    }
                    netIdInfo.RouteInfoList = new List<RouteInfo>();
                    // Both branches put every node into the group's own list; the single-node
                    // branch gives the same result as the loop.
                    if (RouteInfoList.Count == 1)
                        netIdInfo.RouteInfoList.Add(RouteInfoList[0]);
                    else
                        foreach (var node in RouteInfoList)
                        {
                            netIdInfo.RouteInfoList.Add(node);
                        }
                    mDataIns.NetIDList.Add(netIdInfo);

                    // Master MACs are recorded only for full, unfiltered updates.
                    if (IsAll && !IsNetworkFiltering) mMasterMacList.Add(netIdInfo.MasterMAC);

                    if (IsNetworkFiltering) break;
                }
            }
            // Flattens all groups into one list. MasterMAC becomes the first non-empty group
            // master, and the nodes are ordered by Comparelist.
            mDataIns.RouteInfoList = new List<RouteInfo>();
            mDataIns.MasterMAC = "";
            foreach ( var NetIDInfo in mDataIns.NetIDList)
            {
                if (mDataIns.MasterMAC == "")
                    mDataIns.MasterMAC = NetIDInfo.MasterMAC;
                foreach (var RouteInfo in NetIDInfo.RouteInfoList)
                    mDataIns.RouteInfoList.Add(RouteInfo);
            }
            mDataIns.RouteInfoList.Sort(Comparelist);

            // Reached after any break, since break leaves only the for loop. The progress display
            // is therefore closed on error and on cancellation as well.
            Dispatcher.Invoke(new DelegateMessageStatusProgressClose(MessageStatusProgressClose));
            e.Result = resultStr;
        }

        // ルート情報
        private string BgwCommand_Update_DoWork_GetRouteInfo(string MacAddr, GetRouteInfo cmdGetRouteInfo)
        {
            // Queries MacAddr and classifies the reply. A master (NodeType 1) registers itself in
            // NetID. A child with no entries, or one GetStatus does not report as authenticated,
            // registers itself; in the unauthenticated case its first entry is dropped. A
            // connected child makes Entry[0]'s node the master, and the query is repeated against
            // that master.
            var retStr = "";

            try
            {
                //ルートGet localhostのルートを取得する
                mDataIns.MasterMAC = "";
                // The target MAC is set with PlcArpSetting before executing; the command itself is
                // run with an empty argument.
                Arp.PlcArpSetting(MacAddr);
                cmdGetRouteInfo.Execute("");
                // Polls until the command finishes. While cancellation is pending, Cancel is
                // called on every 50 ms pass, not just once.
                while (cmdGetRouteInfo.IsBusy())
                {
                    if (mBgwCommand.CancellationPending)
                        cmdGetRouteInfo.Cancel();
                    Thread.Sleep(50);
                }
                // When cancelled, no error text is produced; the caller notices cancellation
                // through CancellationPending.
                if (!mBgwCommand.CancellationPending)
                {
                    // コマンド送受信失敗時
                    if (cmdGetRouteInfo.CommandErrorCode != Command.CommandError.Success)
                        retStr = cmdGetRouteInfo.GetErrorMessage(MacAddr);
                    else if (cmdGetRouteInfo.ResponseList[0].NodeType == 1)
                    {
                        //親器の場合
                        mDataIns.MasterMAC = MacAddr;
                        // NetID is kept free of duplicates by checking Contains before every Add
                        // in this method.
                        if (!mDataIns.NetID.Contains(MacAddr))
                            mDataIns.NetID.Add(MacAddr);
                    }
                    else
                    {
                        //子器だった場合
                        if (cmdGetRouteInfo.ResponseList[0].Entry.Count == 0)
                        {
                            // 集中型子器親器未接続
                            if (!mDataIns.NetID.Contains(MacAddr))
                                mDataIns.NetID.Add(MacAddr);
                        }
                        else
                        {
                            // 親器へ未接続
                            if (!BgwCommand_CheckIsConnectedToMaster(MacAddr))
                            {
                                // The first route entry is removed from the response before it is
                                // handed back to the caller for this unauthenticated child.
                                cmdGetRouteInfo.ResponseList[0].Entry.RemoveAt(0);
                                if (!mDataIns.NetID.Contains(MacAddr))
                                    mDataIns.NetID.Add(MacAddr);
                            }
                            else
                            {
                                //親器に接続している場合
                                mDataIns.MasterMAC = cmdGetRouteInfo.ResponseList[0].Entry[0].NodeID.ToUpper();
                                // Puts the master into NetID at the child's position when the
                                // child was listed, so the network is queried once. Example: NetID
                                // [C1, X] with C1 connected to master M becomes [M, X].
                                if (!mDataIns.NetID.Contains(mDataIns.MasterMAC))
                                {
                                    if (mDataIns.NetID.Contains(MacAddr)) //リストに禁止子器が含まれている場合は、Macアドレスをネットワーク型の場合はNetIDに置き換える
                                    {
                                        for (int i = 0; i < mDataIns.NetID.Count; i++)
                                        {
                                            if (mDataIns.NetID[i] == MacAddr)
                                            {
                                                mDataIns.NetID[i] = mDataIns.MasterMAC;
                                                break;
                                            }
                                        }
                                    }
                                    else
                                        mDataIns.NetID.Add(mDataIns.MasterMAC);
                                }
                                // 親器MACアドレスに対してコマンド発行
                                Arp.PlcArpSetting(mDataIns.MasterMAC);
                                // The same command object is reused. Afterwards the caller reads
                                // the master's response, not the child's.
                                cmdGetRouteInfo.Execute("");
                                while (cmdGetRouteInfo.IsBusy())
                                {
                                    if (mBgwCommand.CancellationPending)
                                        cmdGetRouteInfo.Cancel();
                                    Thread.Sleep(50);
                                }
                                if (!mBgwCommand.CancellationPending)
                                {
                                    // コマンド送受信失敗時
                                    if (cmdGetRouteInfo.CommandErrorCode != Command.CommandError.Success)
                                        retStr = cmdGetRouteInfo.GetErrorMessage(mDataIns.MasterMAC);
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Any exception from the exchange gives this generic message, which is shown below
                // like a command error.
                retStr = "[ルート情報]を正常に取得できませんでした。";
            }

            // The error is displayed here, so the caller only forwards the text and does not show
            // it again.
            if (!String.IsNullOrEmpty(retStr))
            {
                if (mMainWindowState == 0)
                    Dispatcher.Invoke(new DelegateStatusBarSubShow(StatusBarSubShow), retStr);
                else
                    System.Windows.MessageBox.Show(retStr, "エラー", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
            return retStr;
        }

        /// <summary>
        /// True only when GetStatus succeeds, no cancellation is pending and AuthMode is 1. A send
        /// failure builds an error message that is discarded and returns false. No ARP setting is
        /// done here, so the status goes to the MAC last set by the caller.
        /// </summary>
        private bool BgwCommand_CheckIsConnectedToMaster(string MacAddr)
        {
            var cmdGetStatus = new GetStatus(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            if (!cmdGetStatus.Execute(""))
            {
                cmdGetStatus.GetErrorMessage(MacAddr);
                return false;
            }

            if (mBgwCommand.CancellationPending) return false;

            if (cmdGetStatus.Response.AuthMode == 1)
                return true;
            else
                return false;
        }

        // ルート情報 その他
        private string BgwCommand_Update_DoWork_GetRouteInfoTerm(List<RouteInfo> RouteInfoList)
        {
            // For each non-master node, runs a route query and, on success, copies link data from
            // each response's first entry into the node. A failed query leaves the node as it was.
            // Later responses overwrite earlier ones, and the first response with no entries stops
            // the copy. Exceptions end the work quietly; the result is always empty.
            var retStr = "";
            try
            {
                for (var i = 0; i < RouteInfoList.Count; i++)
                {
                    Dispatcher.Invoke(new DelegateMessageStatusProgressUpdate(MessageStatusProgressUpdate), "ルート情報を取得しています…", i, -1, -1, -1);
                    var dataInfo = RouteInfoList[i];
                    if (dataInfo.nodeType != RouteInfo.NodeType.Master)
                    {
                        Arp.PlcArpSetting(dataInfo.MacAddr);
                        var cmdGetRouteInfo = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                        cmdGetRouteInfo.Execute("");
                        while (cmdGetRouteInfo.IsBusy())
                        {
                            if (mBgwCommand.CancellationPending)
                                cmdGetRouteInfo.Cancel();
                            Thread.Sleep(50);
                        }
                        if (cmdGetRouteInfo.CommandErrorCode == Command.CommandError.Success)
                        {
                            foreach (var res in cmdGetRouteInfo.ResponseList)
                            {
                                // An empty response ends the copy, so later responses in the list
                                // are not looked at.
                                if (res.Entry.Count == 0)
                                    break;
                                var ent = res.Entry[0];
                                dataInfo.TxPhyrate = ent.LinkCostSend;
                                dataInfo.RxPhyrate = ent.LinkCostReceive;
                                dataInfo.netID = ent.NodeID.ToUpper();
                                dataInfo.routeCost = ent.RouteCost;
                                dataInfo.hop = ent.hop.ToString();
                                // All nine route slots are cleared first, so a shorter path than
                                // last time leaves no stale hops behind.
                                dataInfo.route1 = "";
                                dataInfo.route2 = "";
                                dataInfo.route3 = "";
                                dataInfo.route4 = "";
                                dataInfo.route5 = "";
                                dataInfo.route6 = "";
                                dataInfo.route7 = "";
                                dataInfo.route8 = "";
                                dataInfo.route9 = "";

                                // Slot index is Count-1-i2, so the last hop lands in route1.
                                // Example: hopNode [P, Q, R] gives route1 R, route2 Q, route3 P.
                                // Hops past the ninth slot have no case and are dropped.
                                for (int i2 = ent.hopNode.Count - 1; 0 <= i2; i2--) //backward for loop
                                {
                                    switch ((i2 * -1) + (ent.hopNode.Count - 1))
                                    {
                                        case 0:
                                            dataInfo.route1 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 1:
                                            dataInfo.route2 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 2:
                                            dataInfo.route3 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 3:
                                            dataInfo.route4 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 4:
                                            dataInfo.route5 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 5:
                                            dataInfo.route6 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 6:
                                            dataInfo.route7 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 7:
                                            dataInfo.route8 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                        case 8:
                                            dataInfo.route9 = ent.hopNode[i2].hopNodeID.ToUpper();
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }

            }
            catch
            {
                return retStr;
            }
            return retStr;
        }

        // リトライ
        private string BgwCommand_Update_DoWork_Retry(List<RouteInfo> RouteInfoList)
        {
            // Gathers terminals whose send and receive rates are both 0. In status-bar mode it
            // only reports their count. Otherwise it asks whether to retry; Btn2 declines. Each
            // node is retried until data arrives, and every two failed tries raise a prompt. It
            // returns an error text only when an exception occurs.
            var retStr = "";
            try
            {
                if (mBgwCommand.CancellationPending)
                    return retStr;
                var ZeroPhyRateList = RouteInfoList.FindAll(x => x.TxPhyrate == 0 && x.RxPhyrate == 0 && x.nodeType == RouteInfo.NodeType.Terminal);
                if (ZeroPhyRateList.Count == 0)
                    return retStr;
                var ErrMacAddrList = string.Join("\r\n",
                  ZeroPhyRateList.Select(x => x.MacAddr).ToList()
                );
                if (mMainWindowState == 0)
                {
                    Dispatcher.Invoke(new DelegateStatusBarSubShow(StatusBarSubShow), String.Format("{0}台の端末のPHY速度が取得できませんでした。", ZeroPhyRateList.Count.ToString()));
                    return retStr;
                }
                else
                {
                    MessageExpander.Result result = (MessageExpander.Result)Dispatcher.Invoke(new DelegateMessageExpanderShow(MessageExpanderShow), "エラー", String.Format("{0}台の端末のPHY速度が取得できませんでした。\n再取得しますか？", ZeroPhyRateList.Count.ToString()), "エラー端末一覧", ErrMacAddrList, 2, "", "", "");
                    if (result == MessageExpander.Result.Btn2)
                        return retStr;
                }

                // The updates land on the RouteInfo objects held in the caller's list, since
                // FindAll returns references to the same objects.
                for (var idx = 0; idx < ZeroPhyRateList.Count; idx++)
                {
                    var isBreak = false;
                    var Retry = 0;
                    var isFound = false;
                    var RetryRouteInfo = ZeroPhyRateList[idx];
                    // Finds the first list element with this MAC, which is the same object as
                    // RetryRouteInfo unless a MAC repeats in the list.
                    var dataInfo = ZeroPhyRateList.Find(x => x.MacAddr == RetryRouteInfo.MacAddr);
                    Arp.PlcArpSetting(RetryRouteInfo.MacAddr);
                    while (true)
                    {
                        if (mBgwCommand.CancellationPending)
                            break;
                        // Every two attempts the user is asked. AllContinue moves on to the next
                        // node, Abort ends retries for all remaining nodes, and any other answer
                        // resets the count for two more tries.
                        if (2 <= Retry)
                        {
                            MessageError.Result result = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShowCustomButton(MessageErrorShow_CustomButton), "エラー", String.Format("PHY速度を取得できませんでした。リトライしますか？ \n{1}/{2} 台目 ({0})", RetryRouteInfo.MacAddr, (idx + 1).ToString(), ZeroPhyRateList.Count.ToString()), "リトライ", "スキップ", "すべてスキップ");
                            if (result == MessageError.Result.AllContinue)
                                break;
                            else if (result == MessageError.Result.Abort)
                            {
                                isBreak = true;
                                break;
                            }
                            Retry = 0;
                        }
                        var cmdGetRouteInfo = new GetRouteInfo(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                        cmdGetRouteInfo.Execute("");
                        while (cmdGetRouteInfo.IsBusy())
                        {
                            if (mBgwCommand.CancellationPending)
                                cmdGetRouteInfo.Cancel();
                            Thread.Sleep(50);
                        }
                        // Counts every attempt, failed sends included, so a node with no reply
                        // still reaches the prompt after two tries.
                        Retry++;
                        if (cmdGetRouteInfo.CommandErrorCode == Command.CommandError.Success)
                        {
                            foreach (var res in cmdGetRouteInfo.ResponseList)
                            {                                
                                if (res.Entry.Count > 0)
                                {
                                    var ent = res.Entry[0];
                                    // A reply counts only if it carries a nonzero send or receive
                                    // cost; an all-zero entry is treated as another failed try.
                                    if (ent.LinkCostSend > 0 || ent.LinkCostReceive > 0)
                                    {
                                        dataInfo.TxPhyrate = ent.LinkCostSend;
                                        dataInfo.RxPhyrate = ent.LinkCostReceive;
                                        dataInfo.netID = ent.NodeID.ToUpper();
                                        dataInfo.routeCost = ent.RouteCost;
                                        dataInfo.hop = ent.hop.ToString();
                                        dataInfo.route1 = "";
                                        dataInfo.route2 = "";
                                        dataInfo.route3 = "";
                                        dataInfo.route4 = "";
                                        dataInfo.route5 = "";
                                        dataInfo.route6 = "";
                                        dataInfo.route7 = "";
                                        dataInfo.route8 = "";
                                        dataInfo.route9 = "";

                                        for (int i2 = ent.hopNode.Count - 1; 0 <= i2; i2--) //backward for loop
                                        {
                                            // Same reversed mapping as in the first route pass.
                                            // Here continue moves to the next hop, just as break
                                            // would.
                                            switch ((i2 * -1) + (ent.hopNode.Count - 1))
                                            {
                                                case 0:
                                                    dataInfo.route1 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 1:
                                                    dataInfo.route2 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 2:
                                                    dataInfo.route3 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 3:
                                                    dataInfo.route4 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 4:
                                                    dataInfo.route5 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 5:
                                                    dataInfo.route6 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 6:
                                                    dataInfo.route7 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 7:
                                                    dataInfo.route8 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                                case 8:
                                                    dataInfo.route9 = ent.hopNode[i2].hopNodeID.ToUpper();
                                                    continue;
                                            }
                                        }
                                        isFound = true;
                                    }
                                }
                            }
                            if (isFound)
                                break;
                        }
                    }
                    if (isBreak)
                        break;
                }
                return retStr;
            }
            catch
            {
                retStr = String.Format("[子器ルート情報]を正常に取得できませんでした。\r\n(コマンド:[GET_ROUTE_INFO])");
                return retStr;
            }
        }

        // 端末情報
        private string BgwCommand_Update_DoWork_All(List<RouteInfo> RouteInfoList)
        {
            // Queries every node in turn with commands reused across nodes. GetStatus gives SWver
            // and GetFlashParam gives nodeName. The Ethernet search adds ether when its result is
            // 0, the allow-list parameters set the "○" mark, and the record list gives the allowed
            // MACs. Nodes that fail are collected, and the user may abort.
            var retStr = "";
            var nodeCount = RouteInfoList.Count;
            var cmdStartSearch = new StartSearchEthlinkedPlc(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            var cmdGetStatus = new GetStatus(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
            var cmdGetFlashParam = new GetFlashParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);

            var errMacAddr = new List<string>();
            var allContinue = true;
            var isBreak = false;

            var hitStandalone = false;
            // In a standalone setup the single node is always queried, even with a route cost of
            // 0.
            if (RouteInfoList.Count == 1)
                hitStandalone = true;
            for (var idx = 0; idx < RouteInfoList.Count; idx++)
            {
                Dispatcher.Invoke(new DelegateMessageStatusProgressUpdate(MessageStatusProgressUpdate), "端末情報を取得しています…", idx, -1, -1, -1);
                var dataInfo = RouteInfoList[idx];
                // In a network, non-master nodes with route cost 0 are skipped without any query.
                if (!hitStandalone && dataInfo.routeCost == 0 && dataInfo.nodeType != RouteInfo.NodeType.Master)
                {
                    if (mBgwCommand.CancellationPending)
                        break;
                    continue;
                }
                // Cleared per node, so each node's error decision rests only on its own commands.
                retStr = "";
                Arp.PlcArpSetting(dataInfo.MacAddr);
                if (!cmdGetStatus.Execute(""))
                {
                    retStr = cmdGetStatus.GetErrorMessage(dataInfo.MacAddr);
                }
                else
                {
                    if (mBgwCommand.CancellationPending)
                        break;

                    dataInfo.SWver = cmdGetStatus.Response.MainVersion;

                    if (!cmdGetFlashParam.Execute(""))
                    {
                        retStr = cmdGetFlashParam.GetErrorMessage(dataInfo.MacAddr);
                    }
                    else
                    {
                        dataInfo.nodeName = cmdGetFlashParam.Response.TermName;

                        // The command chain stops at the first failure, except that the record
                        // query still runs after a GetConAppParam failure and may replace its
                        // text.
                        if (!cmdStartSearch.Execute())
                        {
                            retStr = cmdStartSearch.GetErrorMessage(dataInfo.MacAddr);
                        }
                        else
                        {
                            if (cmdStartSearch.Response.Result == 0)
                            { // ルートあり
                                var cmdGetEthlink = new GetEthlinkedPlc(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                                if (cmdGetEthlink.Execute())
                                {
                                    dataInfo.ether = GetEthlinkedPlcRes(cmdGetEthlink);
                                }
                                else
                                {
                                    retStr = cmdGetEthlink.GetErrorMessage(dataInfo.MacAddr);
                                }
                            }

                            if (String.IsNullOrEmpty(retStr))
                            {
                                var cmdGetConAppParam = new GetConAppParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                                if (cmdGetConAppParam.Execute(""))
                                {
                                    if (cmdGetConAppParam.GetEnabled())
                                    {
                                        dataInfo.IsConfigWhiteList = "○";
                                    }
                                }
                                else
                                {
                                    retStr = cmdGetConAppParam.GetErrorMessage(dataInfo.MacAddr);
                                }

                                var WhiteListMacAddrs = new List<string>();
                                var getConAppRecordParam = new GetConAppRecordParam(mDataIns.DstIP, mDataIns.DstPort, mDataIns.SrcPort);
                                getConAppRecordParam.Execute("");
                                // This poll has no cancellation check, so it always waits for the
                                // command to finish.
                                while (getConAppRecordParam.IsBusy())
                                    Thread.Sleep(50);
                                if (getConAppRecordParam.CommandErrorCode == Command.CommandError.Success)
                                {
                                    foreach (var res in getConAppRecordParam.ResponseList)
                                    {
                                        foreach (var item in res.PlcMacAddr)
                                        {
                                            // Empty and all-zero addresses are skipped; the rest
                                            // are stored uppercased as a comma-joined string.
                                            if (!String.IsNullOrEmpty(item.PlcMacAddr) && item.PlcMacAddr != "000000000000")
                                                WhiteListMacAddrs.Add(item.PlcMacAddr.ToUpper());
                                        }
                                    }
                                    dataInfo.WhiteListMacAddrs = string.Join(",", WhiteListMacAddrs);
                                }
                                else
                                {
                                    retStr = getConAppRecordParam.GetErrorMessage(dataInfo.MacAddr);
                                }
                            }
                        }
                    }
                }
                if (!String.IsNullOrEmpty(retStr))
                {
                    errMacAddr.Add(dataInfo.MacAddr);
                    // In a network the user chooses per error. Abort stops the loop, AllContinue
                    // turns later prompts off, and other answers go on. A standalone node gets a
                    // plain error box instead.
                    if (1 < nodeCount)
                    {
                        if (mBgwCommand.CancellationPending)
                            break;
                        if (allContinue)
                        {
                            var result = (MessageError.Result)Dispatcher.Invoke(new DelegateMessageErrorShow(MessageErrorShow), "エラー", retStr);
                            if (result == MessageError.Result.Abort)
                            {
                                isBreak = true;
                                break;
                            }
                            else if (result == MessageError.Result.AllContinue)
                            {
                                allContinue = false;
                            }
                        }
                    }
                    else
                        System.Windows.MessageBox.Show(retStr, "エラー", MessageBoxButton.OK, MessageBoxImage.Stop);
                }
                if (mBgwCommand.CancellationPending)
                    break;

            }

            // Lists every failed MAC in a warning for networks. The text is returned only after
            // Abort, so the caller's loop breaks only then. Example: two failed nodes with no
            // abort show the warning and return "". A standalone failure returns its error
            // unchanged, which also stops the caller.
            if (0 < errMacAddr.Count && 1 < nodeCount)
            {
                retStr = "コマンド送信を完了しました。\r\n正常にコマンドを送信できなかった端末：\r\n";
                foreach (var macaddr in errMacAddr)
                {
                    retStr += String.Format("{0}\r\n", macaddr);
                }
                System.Windows.MessageBox.Show(retStr, "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                if (!isBreak)
                    retStr = "";
            }

            return retStr;
        }

        /// <summary>
        /// Snapshots the current mDataIns.RouteInfoList into mNodeList. For each new node, copies
        /// address settings, name, version, Ethernet link and allow-list fields from the first
        /// snapshot node with the same MAC. Nodes with no match keep what they hold, and the same
        /// list instance is returned.
        /// </summary>
        private List<RouteInfo> BgwCommand_Update_DoWork_Part(List<RouteInfo> RouteInfoList)
        {
            mNodeList = new ObservableCollection<RouteInfo>(mDataIns.RouteInfoList);           //現在のデータはア-カイブしておく
            foreach (var item in RouteInfoList)
            {
                // Match is by exact, case-sensitive string equality of MacAddr, so both lists must
                // use the same letter case.
                var wkList = mNodeList.Where(x => x.MacAddr.Equals(item.MacAddr));
                if (wkList.Count() != 0)
                {
                    var oldInfo = wkList.ToList()[0];
                    item.IpAddr = oldInfo.IpAddr;
                    item.WebUiAddr = oldInfo.WebUiAddr;
                    item.SubnetMask = oldInfo.SubnetMask;
                    item.DefaultGateway = oldInfo.DefaultGateway;
                    item.IpMode = oldInfo.IpMode;
                    item.DispIpMode = oldInfo.DispIpMode;
                    item.nodeName = oldInfo.nodeName;
                    item.SWver = oldInfo.SWver;
                    item.ether = oldInfo.ether;
                    item.IsConfigWhiteList = oldInfo.IsConfigWhiteList;
                    item.WhiteListMacAddrs = oldInfo.WhiteListMacAddrs;
                }
            }
            return RouteInfoList;
        }
    }
}
