/*
 * Gives the tests three helpers: an unused loopback port number, a program from the output folder
 * started under mono with its standard output readable, and a new empty temporary directory. None
 * of them clean up afterwards, so callers stop processes and delete directories themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace FensaVo.Tests
{
    static class TestHelper
    {
        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port. The listener is stopped at
            // once so the caller can bind that number itself.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts a program of the test's output folder under mono, its output redirected.</summary>
        public static Process StartExe(string exe, string args)
        {
            var psi = new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + " " + args)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            return Process.Start(psi);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fensavo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
