using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Reset and initialise (PLCTool_v3.xaml.cs): the far terminals first, the master last, each
    /// pointed at in turn; initialise brings back the values a modem started with.
    /// </summary>
    public class ResetInitTests
    {
        [Fact]
        public void Reset_RestartsEveryModemFarthestFirst()
        {
            using (Rig rig = new Rig())
            {
                ResetSys reset = new ResetSys(Rig.Ip, rig.DstPort, rig.SrcPort);
                foreach (string mac in new[] { Rig.T3, Rig.T1, Rig.T2, Rig.Master })
                {
                    rig.Point(mac);
                    Assert.True(reset.Execute(""), mac);
                    Assert.Equal(0, reset.Response.Result);
                }
            }
        }

        [Fact]
        public void Initialise_BringsBackTheStartingValues()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.T1);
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
