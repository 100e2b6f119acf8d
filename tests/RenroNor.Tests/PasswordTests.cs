using System.Text;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Password setting (passwordwindow.xaml.cs, MainWindow's password check): the Unlock probe
    /// tells whether a password is set, "ux_lv0pwd set" registers one, Lock holds the white list
    /// until the password unlocks it, "ux_lv0pwd clear" deletes it.
    /// </summary>
    public class PasswordTests
    {
        /// <summary>The current password register mode sends (passwordwindow.xaml.cs).</summary>
        private const string NoPassword = "0000000000";
        private const string Password = "Secret-2024";

        [Fact]
        public void Password_RegisterLockUnlockAndDelete()
        {
            using (Rig rig = new Rig())
            {
                rig.Point(Rig.T2);
                Assert.Equal(0, Unlock(rig, ""));

                // Register: log in with the register-mode password, lock, then set.
                Assert.Equal(0, Unlock(rig, NoPassword));
                Assert.True(new LockMhpConappCmd(Rig.Ip, rig.DstPort, rig.SrcPort).Execute(""));
                Assert.Contains("OK!", Text(rig, "ux_lv0pwd set " + NoPassword + " " + Password));
                Assert.Equal(1, Unlock(rig, ""));

                // Locked with a password, the white list cannot be written until unlocked.
                SetConAppParam write = new SetConAppParam(Rig.Ip, rig.DstPort, rig.SrcPort);
                Assert.False(write.Execute("", true, ""));
                Assert.Equal(Command.CommandError.ResponseError, write.CommandErrorCode);
                Assert.Equal(0, Unlock(rig, Password));
                Assert.True(write.Execute("", true, ""));

                // Delete.
                Assert.True(new LockMhpConappCmd(Rig.Ip, rig.DstPort, rig.SrcPort).Execute(""));
                Assert.DoesNotContain("ERROR", Text(rig, "ux_lv0pwd clear " + Password));
                Assert.Equal(0, Unlock(rig, ""));
            }
        }

        /// <summary>
        /// Unlock with a password ("" is the probe); its Result: 0 accepted or no password, 1 not.
        /// </summary>
        private static int Unlock(Rig rig, string Given)
        {
            UnlockMhpConappCmd unlock = new UnlockMhpConappCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
            Assert.True(unlock.Execute("", Given));
            return unlock.Response.Result;
        }

        /// <summary>
        /// A SystemCmd's reply text, NULs removed, as the password window reads it.
        /// </summary>
        private static string Text(Rig rig, string Line)
        {
            SystemCmd cmd = new SystemCmd(Rig.Ip, rig.DstPort, rig.SrcPort);
            Assert.True(cmd.Execute("", Line));
            return Encoding.ASCII.GetString(cmd.Response.CmdString).Replace("\0", "");
        }
    }
}
