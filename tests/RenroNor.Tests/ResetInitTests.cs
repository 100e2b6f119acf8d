/*
 * Checks two ways of undoing a modem's state. After ResetSys, the master's earlier Ethernet-link
 * search result is gone. After InitialDefaultWithReset, T1's changed name and power-control index
 * read back as the values it started with.
 */
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Reset and initialise (PLCTool_v3.xaml.cs): reset restarts the modem pointed at; initialise
    /// brings back the values a modem started with.
    /// </summary>
    public class ResetInitTests
    {
        [Fact]
        public void Reset_RestartsTheModemPointedAt()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.Master);
                // The search runs first, so the list starts non-empty and the later empty read can
                // only come from the reset.
                Assert.True(new StartSearchEthlinkedPlc(Rig.Ip, rig.DstPort, rig.SrcPort).Execute());
                GetEthlinkedPlc ether = new GetEthlinkedPlc(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(ether.Execute());
                Assert.NotEmpty(ether.Response.MacAddr);

                ResetSys reset = new ResetSys(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(reset.Execute(""));
                Assert.Equal(0, reset.Response.Result);

                // The restarted modem has forgotten the search it made before.
                Assert.True(ether.Execute());
                // The same GetEthlinkedPlc is run again with no new search, so its Response is the
                // list after the reset.
                Assert.Empty(ether.Response.MacAddr);
            }
        }

        [Fact]
        public void Initialise_BringsBackTheStartingValues()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.T1);
                // Both values are moved away from the starting ones, "Hall" and index 0, so that
                // reading them back shows the initialise took effect.
                Assert.True(new SetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", "Renamed"));
                Assert.True(new SetPowerCtrlIndex(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", "5"));

                // SendInitializeCommand: mode 0 (all), local, with the 10 s wait.
                InitialDefaultWithReset init = new InitialDefaultWithReset(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(init.Execute("", 0x00));

                GetFlashParam name = new GetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(name.Execute(""));
                Assert.Equal("Hall", name.Response.TermName);
                GetPowerCtrlIndex index = new GetPowerCtrlIndex(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(index.Execute(""));
                Assert.Equal("0", index.Response.IndexNum);
            }
        }
    }
}
