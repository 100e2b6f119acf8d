using System.Collections.Generic;
using System.Linq;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// The white-list jobs: the master's list (WhiteList.xaml.cs), a terminal pinned to its master
    /// (TrmWhiteList.xaml.cs) and the delete (WhiteListDelete.xaml.cs). Each unlocks with the
    /// empty-password probe, writes the records, then the switch, and locks again.
    /// </summary>
    public class WhiteListTests
    {
        [Fact]
        public void MasterWhiteList_WritesTheRecordsAndTurnsTheListOn()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.Master);
                Write(rig, new List<string> { Rig.T1, Rig.T2, Rig.T3 });

                GetConAppParam conApp = new GetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(conApp.Execute(""));
                Assert.True(conApp.GetEnabled());
                Assert.Equal(new[] { Rig.T1, Rig.T2, Rig.T3 }, Records(rig));
            }
        }

        [Fact]
        public void MasterWhiteList_LongerThanOneFragment_WritesEveryRecord()
        {
            using (Rig rig = new Rig())
            {
                // 240 records: a fragment of 238 flagged as not the last, then the last 2.
                List<string> macs = Enumerable.Range(0, 240).Select(i => "0200000C" + i.ToString("X4")).ToList();
                rig.Point(Rig.Master);
                Write(rig, macs);

                Assert.Equal(macs, Records(rig));
            }
        }

        [Fact]
        public void TerminalWhiteList_PinsTheTerminalToItsMaster()
        {
            using (Rig rig = new Rig())
            {
                // TrmWhiteList sends the master as the terminal's one record, then the switch in
                // its master form; it reads back the first record as the master to connect to.
                rig.Point(Rig.T1);
                Write(rig, new List<string> { Rig.Master });

                Assert.Equal(new[] { Rig.Master }, Records(rig));
                GetConAppParam conApp = new GetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(conApp.Execute(""));
                Assert.Equal(2, conApp.Response.NodeType);
                Assert.True(conApp.GetEnabled());
            }
        }

        [Fact]
        public void WhiteListDelete_TurnsTheListOffAndEmptiesIt()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.Master);
                Write(rig, new List<string> { Rig.T1 });

                SetConAppParam off = new SetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(off.Execute("", false, ""));
                SetConAppRecordParam empty = new SetConAppRecordParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                empty.Execute("", new List<string>());
                Rig.WaitWhile(empty.IsBusy);
                Assert.Equal(Command.CommandError.Success, empty.CommandErrorCode);

                GetConAppParam conApp = new GetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(conApp.Execute(""));
                Assert.False(conApp.GetEnabled());
                Assert.Empty(Records(rig));
            }
        }

        /// <summary>
        /// The write as the dialogs do it: Unlock probe, records, switch on, Lock.
        /// </summary>
        private static void Write(Rig rig, List<string> Macs)
        {
            UnlockMhpConappCmd probe = new UnlockMhpConappCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
            Assert.True(probe.Execute("", ""));
            Assert.Equal(0, probe.Response.Result);

            SetConAppRecordParam records = new SetConAppRecordParam(Rig.Ip, rig.DstPort, rig.SrcPort);
            records.Execute("", Macs);
            Rig.WaitWhile(records.IsBusy);
            Assert.Equal(Command.CommandError.Success, records.CommandErrorCode);

            SetConAppParam on = new SetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
            Assert.True(on.Execute("", true, ""));
            LockMhpConappCmd lockCmd = new LockMhpConappCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
            Assert.True(lockCmd.Execute(""));
        }

        /// <summary>
        /// The stored records, read page by page as the dialogs read them.
        /// </summary>
        private static List<string> Records(Rig rig)
        {
            GetConAppRecordParam read = new GetConAppRecordParam(Rig.Ip, rig.DstPort, rig.SrcPort);
            read.Execute("");
            Rig.WaitWhile(read.IsBusy);
            Assert.Equal(Command.CommandError.Success, read.CommandErrorCode);
            return read.ResponseList.SelectMany(r => r.PlcMacAddr).Select(m => m.PlcMacAddr.ToUpper()).ToList();
        }
    }
}
