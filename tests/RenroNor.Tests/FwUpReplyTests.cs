using System;
using System.Linq;
using FwUp.command;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// Firmware update: Command's receive callback checks each node's reply through CmdBodyChk
    /// on the Command it holds, so the firmware commands' own check must be the one that runs.
    /// </summary>
    public class FwUpReplyTests
    {
        private static byte[] Reply(params int[] Fields)
        {
            return Fields.SelectMany(BitConverter.GetBytes).ToArray();
        }

        [Fact]
        public void FirmwareReplies_AreCheckedByTheFirmwareCommands()
        {
            Command[] commands = { new SetFwUpCmd("127.0.0.1", 1, 2), new SetFwUpExCmd("127.0.0.1", 1, 2) };
            foreach (Command command in commands)
            {
                // A reply whose 32-bit Result is not 0, even with a low byte of 0, or an empty
                // body, is refused and reported as a response error.
                foreach (byte[] reply in new[] { Reply(1, 0, 0), Reply(256, 0, 0), new byte[0] })
                {
                    command.CommandErrorCode = Command.CommandError.Success;
                    Assert.False(command.CmdBodyChk(reply));
                    Assert.Equal(Command.CommandError.ResponseError, command.CommandErrorCode);
                }
            }

            // The extended reply's ErrNo and FirmStatus are its second and third integers.
            SetFwUpExCmd extended = new SetFwUpExCmd("127.0.0.1", 1, 2);
            extended.CmdBodyChk(Reply(1, 5, 1));
            Assert.Equal(5, extended.Response.ErrNo);
            Assert.Equal(1, extended.Response.FirmStatus);
        }
    }
}
