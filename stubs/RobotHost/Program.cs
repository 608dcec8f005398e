// Stand-in for the robot simulator host (not the simulator itself): it serves one control program
// on 127.0.0.1:PORT, acks the hello (9998) and every request, keeps each motor's speed, each
// joint's angle and a simulated clock that Sleep and SetMotors advance, prints one line per
// request, and prints the final state when the program disconnects.
// Usage: mono RobotHost.exe PORT
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RobotHost
{
    class Program
    {
        const ushort Hello = 9998, Ack = 9999;
        const ushort SetMotor = 1024, SetMotors = 1025, StopAllMotor = 1028, Sleep = 1031;

        static int Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine("listening on " + listener.LocalEndpoint);
            var joints = new SortedDictionary<int, int>();
            var motors = new SortedDictionary<int, int>();
            long time = 0;
            int requests = 0;
            using (var client = listener.AcceptTcpClient())
            using (var stream = client.GetStream())
            {
                var reader = new BinaryReader(stream);
                while (true)
                {
                    ushort cmd;
                    byte[] data;
                    try
                    {
                        cmd = reader.ReadUInt16();
                        data = reader.ReadBytes(reader.ReadUInt16());
                    }
                    catch (EndOfStreamException)
                    {
                        break;
                    }
                    catch (IOException)
                    {
                        break;
                    }
                    var a = Enumerable.Range(0, data.Length / 4).Select(i => BitConverter.ToInt32(data, i * 4)).ToArray();
                    bool ok = true;
                    switch (cmd)
                    {
                        case Hello:
                            Console.WriteLine("hello " + Encoding.UTF8.GetString(data));
                            break;
                        case SetMotor:
                            motors[a[0]] = a[1];
                            Console.WriteLine("t={0} motor {1}={2}", time, a[0], a[1]);
                            break;
                        case StopAllMotor:
                            foreach (var id in motors.Keys.ToList())
                                motors[id] = 0;
                            Console.WriteLine("t={0} stop all motors", time);
                            break;
                        case Sleep:
                            time += a[0];
                            Console.WriteLine("t={0} slept {1}", time, a[0]);
                            break;
                        case SetMotors:
                            time += a[0];
                            for (int i = 0; i < a[1]; i++)
                                joints[a[2 + 2 * i]] = a[3 + 2 * i];
                            Console.WriteLine("t={0} joints {1}", time, string.Join(" ", Enumerable.Range(0, a[1]).Select(i => a[2 + 2 * i] + "=" + a[3 + 2 * i])));
                            break;
                        default:
                            ok = false;
                            Console.WriteLine("t={0} unknown command {1}", time, cmd);
                            break;
                    }
                    if (cmd != Hello)
                        requests++;
                    // ack: 9999, length 3, code (0 = done), the request's command id
                    var ack = new byte[7];
                    BitConverter.GetBytes(Ack).CopyTo(ack, 0);
                    BitConverter.GetBytes((ushort)3).CopyTo(ack, 2);
                    ack[4] = (byte)(ok ? 0 : 1);
                    BitConverter.GetBytes(cmd).CopyTo(ack, 5);
                    stream.Write(ack, 0, ack.Length);
                }
            }
            Console.WriteLine("joints " + string.Join(" ", joints.Select(kv => kv.Key + "=" + kv.Value)));
            Console.WriteLine("motors " + string.Join(" ", motors.Select(kv => kv.Key + "=" + kv.Value)));
            Console.WriteLine("time " + time + " ms");
            Console.WriteLine("requests " + requests);
            return 0;
        }
    }
}
