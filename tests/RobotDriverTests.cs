using System;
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
    }
}
