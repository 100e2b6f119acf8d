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
        [Fact]
        public void FirmwareReplies_AreCheckedByTheFirmwareCommands()
        {
            Command[] commands = { new SetFwUpCmd("127.0.0.1", 1, 2), new SetFwUpExCmd("127.0.0.1", 1, 2) };
            foreach (Command command in commands)
            {
                // A reply whose Result is not 0 is refused and reported as a response error.
                Assert.False(command.CmdBodyChk(new byte[] { 1, 0, 0 }));
                Assert.Equal(Command.CommandError.ResponseError, command.CommandErrorCode);
            }
        }
    }
}
