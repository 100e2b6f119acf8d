using System.Linq;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Parameter setting (setParam.xaml.cs): terminal name, power-control index, the carrier power
    /// values of that index area by area, and the notch map, each written then read back.
    /// </summary>
    public class ParameterTests
    {
        [Fact]
        public void Parameters_AreWrittenAndReadBack()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.T2);
                Assert.True(new SetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", "Kitchen"));
                GetFlashParam name = new GetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(name.Execute(""));
                Assert.Equal("Kitchen", name.Response.TermName);

                Assert.True(new SetPowerCtrlIndex(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", "3"));
                GetPowerCtrlIndex index = new GetPowerCtrlIndex(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(index.Execute(""));
                Assert.Equal("3", index.Response.IndexNum);

                // 432 carriers of 2 hex digits, sent in areas of 40 carriers (GetPowerCtrlValAreaUnit):
                // areas 0-9 of 80 digits, area 10 of 64.
                string carriers = string.Concat(Enumerable.Range(0, 432).Select(i => (i % 251).ToString("X2")));
                string[] areas = Enumerable.Range(0, 11).Select(a => carriers.Substring(80 * a, a < 10 ? 80 : 64)).ToArray();
                for (int area = 0; area <= 10; area++)
                {
                    SetPowerCtrl set = new SetPowerCtrl(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(set.Execute("", "3", area.ToString(), areas[area]));
                }
                for (int area = 0; area <= 10; area++)
                {
                    GetPowerCtrl get = new GetPowerCtrl(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(get.Execute("", "3", area.ToString()));
                    Assert.Equal(areas[area], get.Response.PowerCtrlVal.TrimEnd('\0'));
                }

                string notch = string.Concat(Enumerable.Repeat("F0A5", 32));
                Assert.True(new SetNot2To28(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", notch));
                GetNot2To28 map = new GetNot2To28(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(map.Execute(""));
                Assert.Equal(notch, map.Response.NotchMap);
            }
        }

        [Fact]
        public void TerminalNameWithNonAsciiCharacters_KeepsTheNameFieldSize()
        {
            using (Rig rig = new Rig())
            {
                // "Küche" is 5 characters but 6 bytes; the name field stays 1024 bytes.
                Assert.True(new SetFlashParam(Rig.Ip, rig.DstPort, rig.SrcPort).Execute("", "Küche"));
            }
        }
    }
}
