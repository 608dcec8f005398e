/*
 * Drives a robot host over one static TCP connection shared by all calls. Init connects with a
 * 5-second limit and sends a hello carrying the robot name. After that, each public command packs
 * its int arguments into a request and blocks until the host acknowledges it. Init must run first,
 * since every command writes to the stream it opens; any failure in Init ends the process with the
 * error's number as exit code.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using FensaVo.Common.IO.SharedMemory;

namespace FensaVo.Driver
{
    /// <summary>
    /// 机器人控制程序的基类：通过 TCP 向主机（仿真器）发送指令，每条指令等待主机的应答。
    /// 指令格式：ushort 指令号，ushort 参数长度，参数（小端）。
    /// </summary>
    public class RobotDriver
    {
        private const ushort Hello = 9998;
        private const int ConnectTimeOut = 5000;
        private static TcpClient m_Client;
        private static NetworkStream m_Stream;

        /// <summary>
        /// 连接主机并以机器人名称握手；失败时打印错误并以错误号退出。
        /// </summary>
        public static void Init(string hostIp, string robotName, int port)
        {
            BufferPool.Init(16, 1024);
            m_Client = new TcpClient();
            try
            {
                IAsyncResult ar = m_Client.BeginConnect(hostIp, port, null, null);
                // WaitOne returns false when the connect is not done within ConnectTimeOut. Exit
                // ends the process, so EndConnect runs only after completion or a thrown
                // SocketException.
                if (!ar.AsyncWaitHandle.WaitOne(ConnectTimeOut))
                    Exit(DriverError.Err_ConnectTimeOut);
                m_Client.EndConnect(ar);
            }
            catch (SocketException)
            {
                Exit(DriverError.ERR_Connect);
            }
            m_Stream = m_Client.GetStream();
            if (!Send(Hello, Encoding.UTF8.GetBytes(robotName)))
                Exit(DriverError.ERR_Hand);
        }

        public static void SetMotor(int id, int speed)
        {
            Send(IRQ_Ctl_Commands.SetMotor, id, speed);
        }

        public static void StopAllMotor()
        {
            Send(IRQ_Ctl_Commands.StopAllMotor);
        }

        /// <summary>
        /// 主机在经过 ms 毫秒仿真时间后应答
        /// </summary>
        public static void Sleep(int ms)
        {
            Send(IRQ_Ctl_Commands.Sleep, ms);
        }

        /// <summary>
        /// 在 time 毫秒仿真时间内把各关节转到指定角度：SetJointsSimTime(time, joint, angle, joint, angle, ...)
        /// </summary>
        public static void SetJointsSimTime(int time, params int[] jointAngles)
        {
            int[] args = new int[jointAngles.Length + 2];
            args[0] = time;
            // SetJointsSimTime(500, 1, 90, 2, 45) sends 500, 2, 1, 90, 2, 45: the time, the pair
            // count, then the pairs.
            args[1] = jointAngles.Length / 2;
            jointAngles.CopyTo(args, 2);
            Send(IRQ_Ctl_Commands.SetMotors, args);
        }

        private static bool Send(ushort cmd, params int[] args)
        {
            var data = new MemoryStream(args.Length * 4);
            foreach (int arg in args)
                Utility.WriteInt32(arg, data);
            return Send(cmd, data.ToArray());
        }

        /// <summary>
        /// 发送一条指令并等待应答（9999，0，指令号）
        /// </summary>
        private static bool Send(ushort cmd, byte[] args)
        {
            var ms = new MemoryStream(4 + args.Length);
            new IRQ_Request(cmd, args).WriteToStream(ms);
            // GetBuffer can be longer than what was written, so only ms.Length bytes are sent.
            m_Stream.Write(ms.GetBuffer(), 0, (int)ms.Length);

            CommandResponse cr;
            do
            {
                cr = CommandResponse.GetResponse(m_Stream);
            } while (cr.CmdID != 9999);
            return cr.Success && cr.Arg is ushort && (ushort)cr.Arg == cmd;
        }

        private static void Exit(DriverError error)
        {
            Console.WriteLine(error);
            Environment.Exit((int)error);
        }
    }
}
