using System;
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
                Assert.StartsWith("listening", host.StandardOutput.ReadLine());
                using (var program = TestHelper.StartExe("RobotClimbLadder.exe", "127.0.0.1 robot1 " + port))
                {
                    program.StandardOutput.ReadToEnd();
                    Assert.True(program.WaitForExit(60000));
                    Assert.Equal(0, program.ExitCode);
                }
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
                Assert.Equal("ERR_Connect", program.StandardOutput.ReadLine());
                Assert.True(program.WaitForExit(20000));
                Assert.Equal((int)DriverError.ERR_Connect, program.ExitCode);
            }
        }

        [Fact]
        public unsafe void GetResponse_Ack_CarriesCommandId_RefusedAckFails()
        {
            BufferPool.Init(4, 1024);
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
        private static byte[] Reply(ushort cmd, byte[] args)
        {
            var data = new byte[4 + args.Length];
            BitConverter.GetBytes(cmd).CopyTo(data, 0);
            BitConverter.GetBytes((ushort)args.Length).CopyTo(data, 2);
            args.CopyTo(data, 4);
            return data;
        }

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
                    var cr = CommandResponse.GetResponse(client.GetStream());
                    Assert.Equal(3, cr.CmdID);
                    Assert.Equal(1234, cr.Arg);

                    byte[] str = Reply(103, StringArg("梯子 ok"));
                    host.Write(str, 0, str.Length);
                    cr = CommandResponse.GetResponse(client.GetStream());
                    Assert.Equal(103, cr.CmdID);
                    Assert.Equal("梯子 ok", cr.Arg);
                }
            }
            listener.Stop();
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
