using System.Collections.Generic;
using System.Linq;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Network update (MainWindow.3 BgwCommand_Update_DoWork): the route table read from the
    /// master page by page, then each terminal's own link read from that terminal.
    /// </summary>
    public class NetworkUpdateTests
    {
        [Fact]
        public void NetworkUpdate_PagesEveryTerminalFromTheMasterThenReadsEachTerminalsLink()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.Master);
                GetRouteInfo route = new GetRouteInfo(Rig.Ip, rig.DstPort, rig.SrcPort);
                route.Execute("");
                Rig.WaitWhile(route.IsBusy);

                Assert.Equal(Command.CommandError.Success, route.CommandErrorCode);
                Assert.Equal(1, route.ResponseList[0].NodeType);
                List<GetRouteInfo.RESPONSE.ENTRY> entries = route.ResponseList.SelectMany(r => r.Entry).ToList();
                Assert.Equal(new[] { Rig.T1, Rig.T2, Rig.T3 }, entries.Select(e => e.NodeID.ToUpper()));
                GetRouteInfo.RESPONSE.ENTRY far = entries[2];
                Assert.Equal(50, far.RouteCost);
                Assert.Equal(2, far.hop);
                Assert.Equal(Rig.T1, Assert.Single(far.hopNode).hopNodeID.ToUpper());

                // BgwCommand_Update_DoWork_GetRouteInfoTerm: a terminal, pointed at, answers one
                // entry, its route to the master, with the PHY rates of its own link.
                rig.Point(Rig.T3);
                GetRouteInfo own = new GetRouteInfo(Rig.Ip, rig.DstPort, rig.SrcPort);
                own.Execute("");
                Rig.WaitWhile(own.IsBusy);

                Assert.Equal(Command.CommandError.Success, own.CommandErrorCode);
                GetRouteInfo.RESPONSE page = Assert.Single(own.ResponseList);
                Assert.Equal(2, page.NodeType);
                GetRouteInfo.RESPONSE.ENTRY link = page.Entry[0];
                Assert.Equal(Rig.Master, link.NodeID.ToUpper());
                Assert.Equal(45, link.LinkCostSend);
                Assert.Equal(40, link.LinkCostReceive);
                Assert.Equal(Rig.T1, Assert.Single(link.hopNode).hopNodeID.ToUpper());
            }
        }
    }
}
