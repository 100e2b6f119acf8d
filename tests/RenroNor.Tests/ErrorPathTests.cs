using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using RenroNor.command;
using Xunit;

namespace RenroNor.Tests
{
    /// <summary>
    /// What every job rests on when a modem fails it: no answer at all, and an answer the framing
    /// rejects, each with the message the jobs show (Command.GetErrorMessage); replies whose body
    /// is shorter or longer than the command reads.
    /// </summary>
    public class ErrorPathTests
    {
        [Fact]
        public void NoModemAnswering_IsTimeOutError()
        {
            using (Rig rig = new Rig())
            {
                // The ARP entry points at a modem that is not there: nothing answers for 5 s.
                const string Gone = "02000000B0FF";
                rig.Point(Gone);
                GetStatus status = new GetStatus(Rig.Ip, rig.DstPort, rig.SrcPort);

                Assert.False(status.Execute(""));
                Assert.Equal(Command.CommandError.TimeOutError, status.CommandErrorCode);
                Assert.Equal("端末[" + Gone + "]からの応答がありませんでした。", status.GetErrorMessage(Gone));
            }
        }

        [Fact]
        public async Task PaddedReply_IsResponseError()
        {
            using (UdpClient fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, Rig.FreePort())))
            {
                // A GetStatus reply whose 124-byte body is followed by 4 bytes of padding.
                byte[] reply = Reply(0xA142, new byte[124]);
                Array.Resize(ref reply, reply.Length + 4);
                Task answer = Answer(fake, reply);
                int port = ((IPEndPoint)fake.Client.LocalEndPoint).Port;
                GetStatus status = new GetStatus(Rig.Ip, port, Rig.FreePort());

                Assert.False(status.Execute(""));
                await answer;
                Assert.Equal(Command.CommandError.ResponseError, status.CommandErrorCode);
                Assert.Equal("端末[" + Rig.Master + "]からの正常な応答を受信できませんでした。", status.GetErrorMessage(Rig.Master));
            }
        }

        [Fact]
        public async Task PagedReadRepliesShorterThanTheirHeader_AreResponseError()
        {
            using (UdpClient fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, Rig.FreePort())))
            {
                int port = ((IPEndPoint)fake.Client.LocalEndPoint).Port;
                // A GetRouteInfo page whose body ends inside its 12-byte header.
                Task answer = Answer(fake, Reply(0xCF12, new byte[4]));
                GetRouteInfo route = new GetRouteInfo(Rig.Ip, port, Rig.FreePort());
                route.Execute("");
                Rig.WaitWhile(route.IsBusy);
                await answer;
                // A white-list read refused with its head only: CommandType 10, CommandParam 01,
                // Result 1, NodeType 1.
                answer = Answer(fake, Reply(0xCF52, new byte[] { 0x10, 0x01, 0x01, 0x01 }));
                GetConAppRecordParam read = new GetConAppRecordParam(Rig.Ip, port, Rig.FreePort());
                read.Execute("");
                Rig.WaitWhile(read.IsBusy);
                await answer;

                Assert.Equal(Command.CommandError.ResponseError, route.CommandErrorCode);
                Assert.Equal(Command.CommandError.ResponseError, read.CommandErrorCode);
            }
        }

        [Fact]
        public async Task CinrMapOfMoreThan432Values_KeepsThe432Carriers()
        {
            using (UdpClient fake = new UdpClient(new IPEndPoint(IPAddress.Loopback, Rig.FreePort())))
            {
                // Result, 3 reserved bytes, then 462 values of 100.
                byte[] body = new byte[4 + 2 * 462];
                for (int i = 4; i < body.Length; i += 2)
                {
                    body[i] = 100;
                }
                Task answer = Answer(fake, Reply(0xA632, body));
                GetCinrmap2to28 cinr = new GetCinrmap2to28(Rig.Ip, ((IPEndPoint)fake.Client.LocalEndPoint).Port, Rig.FreePort());

                Assert.True(cinr.Execute());
                await answer;
                Assert.Equal(432, cinr.Response.Cinr.Length);
                Assert.All(cinr.Response.Cinr, c => Assert.Equal(100, c));
            }
        }

        /// <summary>
        /// Answers the next request to the fake modem with one reply.
        /// </summary>
        private static Task Answer(UdpClient Fake, byte[] Reply)
        {
            Fake.Client.ReceiveTimeout = 5000;
            return Task.Run(() =>
            {
                IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                Fake.Receive(ref from);
                Fake.Send(Reply, Reply.Length, from);
            });
        }

        /// <summary>
        /// A well-formed local reply frame (PROTOCOL: data header, command header 0xF002, body).
        /// </summary>
        private static byte[] Reply(ushort Vendor, byte[] Body)
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            w.Write((ushort)0);
            w.Write(0xAAAAAAAAu);
            w.Write(0xAAFFAAFFu);
            w.Write((byte)3);
            w.Write((byte)0);
            w.Write((ushort)(16 + Body.Length));
            w.Write((ushort)0xF002);
            w.Write((ushort)0);
            w.Write((uint)(8 + Body.Length));
            w.Write(0x0B506017u);
            w.Write(Vendor);
            w.Write((ushort)0);
            w.Write(Body);
            return ms.ToArray();
        }
    }
}
