/*
 * Walks one modem through the reads of the all-update job, in that job's order: status, flash
 * parameters, the Ethernet-link search and its result, then the white list's enable flag and
 * records. The plain commands report success from Execute, while GetConAppRecordParam is polled
 * through Rig.WaitWhile before its error code and pages are read.
 */
using System.Linq;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// All update (MainWindow.3 BgwCommand_Update_DoWork_All): for each modem, pointed at in turn,
    /// its version and join state, name, Ethernet-linked modems and white list.
    /// </summary>
    public class AllUpdateTests
    {
        [Fact]
        public void AllUpdate_ReadsVersionNameEthernetLinksAndWhiteList()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.Master);
                GetStatus status = new GetStatus(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(status.Execute(""));
                Assert.Equal("4.1.20-M", status.Response.MainVersion);
                Assert.Equal(1, status.Response.AuthMode);

                GetFlashParam flash = new GetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(flash.Execute(""));
                Assert.Equal("Office", flash.Response.TermName);

                // StartSearchEthlinkedPlc runs before GetEthlinkedPlc because the list read next
                // comes from that search; ResetInitTests shows the list empty once the modem
                // forgets it.
                StartSearchEthlinkedPlc search = new StartSearchEthlinkedPlc(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(search.Execute());
                Assert.Equal(0, search.Response.Result);
                GetEthlinkedPlc ether = new GetEthlinkedPlc(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(ether.Execute());
                // The MACs are sorted before joining, so the check does not depend on the order
                // the modem lists them in.
                Assert.Equal("02000000C000,02000000C001", string.Join(",", ether.Response.MacAddr.OrderBy(m => m)));

                GetConAppParam conApp = new GetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(conApp.Execute(""));
                Assert.False(conApp.GetEnabled());
                GetConAppRecordParam records = new GetConAppRecordParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                // This paged read's outcome is taken from CommandErrorCode after the wait, not
                // from Execute.
                records.Execute("");
                Rig.WaitWhile(records.IsBusy);
                Assert.Equal(Command.CommandError.Success, records.CommandErrorCode);
                // SelectMany flattens every page's PlcMacAddr, so the list is empty only if no
                // page holds an entry.
                Assert.Empty(records.ResponseList.SelectMany(r => r.PlcMacAddr));
            }
        }
    }
}
