/*
 * Replays the two monitor windows' request sequences on a Rig of four modems and checks what each
 * modem reports. The CINR test covers both link directions and repoints the rig before each
 * request, because a request goes to the modem pointed at. The PHY rate, channel estimate, CINR
 * map and PAM value come from the sending modem, and the AGC comes from the receiving one. The
 * noise test reads two modems' command levels and spectrum buffers, then compares the two spectra.
 */
using System;
using System.Collections.Generic;
using System.Text;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// The monitors: one sweep of the CINR monitor between two modems (CinrMonitor.xaml.cs,
    /// remote requests through the modem pointed at), and the noise monitor's level check and FFT
    /// register sequence on two modems (NoiseMonitoring.xaml.cs).
    /// </summary>
    public class MonitorTests
    {
        [Fact]
        public void CinrMonitor_ReadsPhyRateCinrThresholdsAgcAndPamOfBothDirections()
        {
            using (Rig rig = new Rig())
            {
                // Base station the master, counterpart T1; one entry per direction as the sweep
                // fills SymmetricalDataArray. Expected values are T1's link and each modem's own.
                var directions = new[]
                {
                    new { Mac = Rig.Master, Dst = Rig.T1, Rate = 85, Agc = 30 },
                    new { Mac = Rig.T1, Dst = Rig.Master, Rate = 90, Agc = 42 },
                };
                foreach (var d in directions)
                {
                    rig.Point(d.Mac);
                    GetCePhyRate phy = new GetCePhyRate(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(phy.Execute(d.Dst, d.Mac));
                    // The PHY rate is divided by 1024 and cast to int, so any reading from 85·1024
                    // up to 86·1024−1 counts as 85.
                    Assert.Equal(d.Rate, (int)(phy.Response.Phyrate / 1024));

                    StartChannelEstimate estimate = new StartChannelEstimate(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(estimate.Execute(d.Dst, d.Mac));
                    GetCinrmap2to28 cinr = new GetCinrmap2to28(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(cinr.Execute());
                    // Each CINR value is a fraction of 65535, turned into dB as −10·log10(c/65535)
                    // and rounded; for example, c = 655 gives about 20.0, so every carrier must
                    // come out at 20.
                    Assert.All(cinr.Response.Cinr, c => Assert.Equal(20, (int)Math.Round(-10 * Math.Log10(c / 65535f), 0)));

                    // The AGC is read on the receiving modem, with the sender's MAC passed in. The
                    // rig is therefore pointed at the destination here and back at the sender for
                    // the PAM read.
                    rig.Point(d.Dst);
                    GetAgcInfo agc = new GetAgcInfo(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(agc.Execute(d.Mac));
                    Assert.Equal(d.Agc, agc.Response.AgcResult);

                    rig.Point(d.Mac);
                    SystemCmd pam = new SystemCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(pam.Execute(string.Empty, "uf_pam get"));
                    // Only the reply's first two ASCII characters are parsed, as hex; "3F" gives
                    // 63.
                    Assert.Equal(0x3F, Convert.ToInt32(Encoding.ASCII.GetString(pam.Response.CmdString, 0, 2), 16));
                }

                // The threshold table is read once, from the master, after the loop; only rows 0
                // and 11 are checked.
                rig.Point(Rig.Master);
                GetCepThreshInfo thresh = new GetCepThreshInfo(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.True(thresh.Execute());
                Assert.Equal(new byte[] { 12, 20, 28, 36, 44, 52 }, thresh.Response.Thresh[0]);
                Assert.Equal(new byte[] { 17, 25, 33, 41, 49, 57 }, thresh.Response.Thresh[11]);
            }
        }

        [Fact]
        public void NoiseMonitor_ChecksTheCommandLevelThenReadsEachModemsAgcAndSpectrum()
        {
            using (Rig rig = new Rig())
            {
                // Each modem's spectrum is kept so the two can be compared once the loop ends.
                List<uint[]> spectra = new List<uint[]>();
                foreach (var m in new[] { new { Mac = Rig.Master, Agc = 30 }, new { Mac = Rig.T1, Agc = 42 } })
                {
                    rig.Point(m.Mac);
                    SystemCmd level = new SystemCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(level.Execute("", "ux_cmdlvl get"));
                    // NUL padding is stripped before int.Parse, which would otherwise fail; the
                    // level must be 3 or more.
                    Assert.True(int.Parse(Encoding.ASCII.GetString(level.Response.CmdString).Replace("\0", "")) >= 3);

                    // NoiseMonitoring's sequence: the buffer's address, mode 0x210, FFT on, the AGC,
                    // then 256 blocks of 1024 bytes from the buffer.
                    ReadMem read = new ReadMem(Rig.Ip, rig.DstPort, rig.SrcPort);
                    WriteMem write = new WriteMem(Rig.Ip, rig.DstPort, rig.SrcPort);
                    Assert.True(read.Execute("", 0x50010794, 4, 4));
                    // The first word read holds the buffer's base address, which is the start of
                    // every block read below.
                    int address = BitConverter.ToInt32(read.Response.Data, 0);
                    Assert.True(write.Execute("", 0x50010798, 4, 4, BitConverter.GetBytes(0x210)));
                    Assert.True(write.Execute("", 0x50010790, 4, 4, BitConverter.GetBytes(0x2)));
                    Assert.True(read.Execute("", 0x5001078C, 4, 4));
                    Assert.Equal(m.Agc, BitConverter.ToInt32(read.Response.Data, 0));

                    uint[] spectrum = new uint[65536];
                    for (int j = 0; j < 256; j++)
                    {
                        // Block j is read from address + 1024·j and lands at byte 1024·j of the
                        // uint array, since BlockCopy counts bytes. The 256 blocks give 262144
                        // bytes, which is the array's 65536 four-byte words.
                        Assert.True(read.Execute("", address + 1024 * j, 1024, 4));
                        Buffer.BlockCopy(read.Response.Data, 0, spectrum, 1024 * j, 1024);
                    }
                    // At least one non-zero word shows the buffer held data.
                    Assert.Contains(spectrum, w => w != 0);
                    spectra.Add(spectrum);
                }
                // The arrays are compared element by element, so the two modems' spectra must
                // differ in at least one word.
                Assert.NotEqual(spectra[0], spectra[1]);
            }
        }
    }
}
