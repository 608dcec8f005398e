/*
 * Tests the robot driver at three levels. Two tests start external programs. One runs a host on a
 * free port with the ladder-climbing program connected to it, and checks the program's exit code
 * and the host's final report. The other runs the program alone and checks its connect error. The
 * CommandResponse tests parse replies from a pinned buffer with a shared offset that advances.
 * They also parse from a network stream, including replies split across reads and longer than one
 * read, built with the Reply and StringArg helpers. A last test sends fifty messages through
 * TcpComm and checks their order and that a closed client is dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using FensaVo.Driver;
using Xunit;

namespace FensaVo.Tests
{
    public class RobotDriverTests
    {
        [Fact]
        public void RobotClimbLadder_DrivesTheHostToItsFinalPose()
        {
            int port = TestHelper.FreePort();
            using (var host = TestHelper.StartExe("RobotHost.exe", port.ToString()))
            {
                // The host prints a line starting with "listening". Reading that line first keeps
                // the program from being started before the host has printed it.
                Assert.StartsWith("listening", host.StandardOutput.ReadLine());
                using (var program = TestHelper.StartExe("RobotClimbLadder.exe", "127.0.0.1 robot1 " + port))
                {
                    // Reading output to the end keeps the child from blocking on a full pipe;
                    // WaitForExit then bounds the wait at 60 s.
                    program.StandardOutput.ReadToEnd();
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                }
                // The host's output is read after the program has ended. The host must exit within
                // 10 s, and its report must hold every listed final value.
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(10000));
                Assert.Contains("hello robot1", output);
                Assert.Contains("joints 91=10 92=30 93=-80 94=-55 95=55 96=-10 97=-30 98=80 99=55 100=-55 101=-70 102=150 104=70 105=-110", output);
                Assert.Contains("motors 1=0 2=0", output);
                Assert.Contains("time 119000 ms", output);
                Assert.Contains("requests 225", output);
            }
        }

        [Fact]
        public void RobotClimbLadder_NoHost_ExitsWithConnectError()
        {
            using (var program = TestHelper.StartExe("RobotClimbLadder.exe", "127.0.0.1 robot1 " + TestHelper.FreePort()))
            {
                // With nothing listening on the port, the program prints "ERR_Connect" and exits
                // with that DriverError value as its code.
                Assert.Equal("ERR_Connect", program.StandardOutput.ReadLine());
                Assert.True(program.WaitForExit(20000));
                Assert.Equal((int)DriverError.ERR_Connect, program.ExitCode);
            }
        }

        [Fact]
        public unsafe void GetResponse_Ack_CarriesCommandId_RefusedAckFails()
        {
            // Every parsing test calls BufferPool.Init first, with the same arguments.
            BufferPool.Init(4, 1024);
            // The buffer holds two replies back to back, so the first parse must leave offset at
            // the start of the second.
            byte[] data = { 0x0F, 0x27, 3, 0, 0, 0x01, 0x04, 0x0F, 0x27, 1, 0, 1 };
            fixed (byte* p = data)
            {
                int offset = 0;
                var ack = CommandResponse.GetResponse(p, ref offset);
                Assert.Equal(9999, ack.CmdID);
                Assert.True(ack.Success);
                Assert.Equal((ushort)1025, ack.Arg);
                var refused = CommandResponse.GetResponse(p, ref offset);
                Assert.Equal(9999, refused.CmdID);
                Assert.False(refused.Success);
            }
        }
        /// <summary>
        /// Builds a reply as a 2-byte command id, then a 2-byte argument length, then the argument
        /// bytes, with both numbers in the machine's byte order from BitConverter. Reply(3, a
        /// 4-byte int) gives 8 bytes.
        /// </summary>
        private static byte[] Reply(ushort cmd, byte[] args)
        {
            var data = new byte[4 + args.Length];
            BitConverter.GetBytes(cmd).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)args.Length).CopyTo(data, 2);
            args.CopyTo(data, 4);
            return data;
        }

        /// <summary>
        /// Builds a string argument as its UTF-8 byte count in 2 bytes, then the bytes; "abc" gives
        /// 5 bytes.
        /// </summary>
        private static byte[] StringArg(string s)
        {
            byte[] str = Encoding.UTF8.GetBytes(s);
            var arg = new byte[2 + str.Length];
            BitConverter.GetBytes((ushort)str.Length).CopyTo(arg, 0);
            str.CopyTo(arg, 2);
            return arg;
        }

        [Fact]
        public void GetResponse_FromNetworkStream_IntAndStringReplies()
        {
            BufferPool.Init(4, 1024);
            // Port 0 lets the system pick a free port, which is then read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                {
                    var host = server.GetStream();
                    byte[] dist = Reply(3, BitConverter.GetBytes(1234));
                    host.Write(dist, 0, dist.Length);
                    // A new stream object is passed on each call. The split-read case below only
                    // passes if bytes read past the end of one reply are kept for the next call.
                    var cr = CommandResponse.GetResponse(client.GetStream());
                    Assert.Equal(3, cr.CmdID);
                    Assert.Equal(1234, cr.Arg);

                    byte[] str = Reply(103, StringArg("梯子 ok"));
                    host.Write(str, 0, str.Length);
                    cr = CommandResponse.GetResponse(client.GetStream());
                    Assert.Equal(103, cr.CmdID);
                    Assert.Equal("梯子 ok", cr.Arg);

                    // one read holds a reply and the start of the next, whose rest comes later
                    byte[] two = Reply(3, BitConverter.GetBytes(5));
                    byte[] next = Reply(3, BitConverter.GetBytes(6));
                    host.Write(two, 0, two.Length);
                    // Only the first 6 of the second reply's 8 bytes are sent. The pause lets them
                    // arrive with the first reply, so one read can hold both.
                    host.Write(next, 0, 6);
                    Thread.Sleep(100);
                    Assert.Equal(5, CommandResponse.GetResponse(client.GetStream()).Arg);
                    host.Write(next, 6, next.Length - 6);
                    Assert.Equal(6, CommandResponse.GetResponse(client.GetStream()).Arg);

                    // a reply without parameters
                    byte[] hello = Reply(9998, new byte[0]);
                    host.Write(hello, 0, hello.Length);
                    Assert.Equal(9998, CommandResponse.GetResponse(client.GetStream()).CmdID);

                    // a reply longer than one read
                    string text = new string('梯', 300);
                    byte[] big = Reply(103, StringArg(text));
                    host.Write(big, 0, big.Length);
                    // The loop calls GetResponse again while it gives CmdID 0, which is what it
                    // returns until the whole reply is in.
                    do
                    {
                        cr = CommandResponse.GetResponse(client.GetStream());
                    } while (cr.CmdID == 0);
                    Assert.Equal(text, cr.Arg);
                }
            }
            listener.Stop();
        }

        [Fact]
        public void TcpComm_MessagesSentInARowAllArrive_AClosedClientLeaves()
        {
            var server = new TcpComm();
            int port = TestHelper.FreePort();
            // Start and Connect return 0 on success, and the address is given as "host:port".
            Assert.Equal(0, server.Start("127.0.0.1:" + port));
            var client = new TcpComm();
            Assert.Equal(0, client.Connect("127.0.0.1:" + port));
            // Waits up to about 5 s, 100 polls of 50 ms, for the server to list the accepted
            // client before anything is sent.
            for (int i = 0; i < 100 && server.GetClients().Length == 0; i++)
                Thread.Sleep(50);
            // sent back to back: they queue behind the send in flight and arrive several to a read
            for (int i = 0; i < 50; i++)
                client.Broadcast("msg " + i);
            var got = new List<string>();
            for (int i = 0; i < 200 && got.Count < 50; i++)
            {
                // GetMsgAsString gives "" when no message is waiting. The loop then sleeps and
                // tries again, at most 200 times.
                string msg = server.GetMsgAsString();
                if (msg == "")
                    Thread.Sleep(25);
                else
                    got.Add(msg);
            }
            // Each Broadcast must arrive as its own message and in send order, even when several
            // arrive in one read.
            Assert.Equal(Enumerable.Range(0, 50).Select(i => "msg " + i), got);

            client.Close();
            // The server drops the closed client on its own, and this loop waits up to about 5 s
            // for that.
            for (int i = 0; i < 100 && server.GetClients().Length > 0; i++)
                Thread.Sleep(50);
            Assert.Empty(server.GetClients());
            server.Close();
        }

        [Fact]
        public unsafe void GetResponse_FromBuffer_IntAndStringReplies()
        {
            BufferPool.Init(4, 1024);
            byte[] a = Reply(3, BitConverter.GetBytes(-7));
            byte[] b = Reply(103, StringArg("abc"));
            byte[] data = new byte[a.Length + b.Length];
            a.CopyTo(data, 0);
            b.CopyTo(data, a.Length);
            fixed (byte* p = data)
            {
                int offset = 0;
                // Replies are read from consecutive positions. After both, offset equals the whole
                // buffer: 8 bytes for the int reply plus 9 for the "abc" reply is 17.
                var cr = CommandResponse.GetResponse(p, ref offset);
                Assert.Equal(3, cr.CmdID);
                Assert.Equal(-7, cr.Arg);
                cr = CommandResponse.GetResponse(p, ref offset);
                Assert.Equal(103, cr.CmdID);
                Assert.Equal("abc", cr.Arg);
                Assert.Equal(data.Length, offset);
            }
        }
    }
}
