// A server and a client UDPPeer on 127.0.0.1 exchange a few packets both ways, then disconnect.
// Usage: mono ENetExample.exe [PORT]
using System;
using System.Text;
using ENetNet;

namespace ENetExample
{
    class Program
    {
        /// <summary>
        /// Copies the UTF-8 text into a buffer taken from the sender's pool, sends it reliably on
        /// channel 0, then flushes the sender.
        /// </summary>
        static unsafe void Send(UDPPeer from, IntPtr to, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte* buf = (byte*)from.PopPacketBuffer();
            for (int i = 0; i < data.Length; i++)
                buf[i] = data[i];
            from.SendData(to, 0, buf, data.Length, ENetPacketType.RELIABLE);
            from.Flush();
        }

        static unsafe void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 7777;
            // Both peers use the same SessionPassword, because the server's Service disconnects
            // any connect whose data differs from its own.
            var config = new UDPPeerConfig { SessionPassword = 1234 };
            var server = new UDPPeer(config);
            var client = new UDPPeer(new UDPPeerConfig { SessionPassword = 1234 });
            IntPtr clientOnServer = IntPtr.Zero;
            bool closed = false;

            // The server callbacks run on serverThread inside server.Service; the lambdas share
            // clientOnServer and closed with Main.
            server.OnClientConnect = (s, code, peer) => { clientOnServer = peer; Console.WriteLine("server: client connected, code " + code); };
            server.OnClientDataArrived = (s, peer, buf, size) =>
            {
                // buf is valid only during the callback because Service destroys the packet
                // afterwards, so the text is copied into a string first.
                string text = new string((sbyte*)buf, 0, size, Encoding.UTF8);
                Console.WriteLine("server: got \"" + text + "\"");
                Send(server, peer, "echo " + text);
            };
            // Setting closed ends both the server thread's loop and the client's wait loop below.
            server.OnClientDisconnect = (s, peer, reason) => { closed = true; Console.WriteLine("server: client disconnected"); };
            client.OnServerDataArrived = (s, peer, buf, size) => Console.WriteLine("client: got \"" + new string((sbyte*)buf, 0, size, Encoding.UTF8) + "\"");
            client.OnDisconnect = (s, peer, reason) => Console.WriteLine("client: disconnected");

            if (!server.Listen(port))
            {
                Console.WriteLine("cannot listen on " + port);
                return;
            }
            Console.WriteLine("server: listening on " + port);
            // the server must answer while the client waits for its connect
            var serverThread = new System.Threading.Thread(() => { while (!closed) server.Service(10); });
            serverThread.Start();

            IntPtr serverPeer = client.Connect("127.0.0.1", port, 3000);
            if (serverPeer == IntPtr.Zero)
            {
                Console.WriteLine("client: connect failed");
                closed = true;
                return;
            }
            int serverPort;
            string ip = UDPPeer.GetPeerIP(serverPeer, &serverPort);
            Console.WriteLine("client: connected to " + ip + ":" + serverPort);
            for (int i = 1; i <= 3; i++)
            {
                Send(client, serverPeer, "hello " + i);
                // Each Service(200) waits up to 200 ms, giving the echo time to arrive before the
                // next message.
                client.Service(200);
            }
            client.Disconnect(serverPeer, 0, false, false);
            // Waits at most 50 × 20 ms = 1 s for the server to report the disconnect.
            for (int i = 0; i < 50 && !closed; i++)
                client.Service(20);
            // Join comes before Close so that no Service call is running on the server while its
            // host is destroyed.
            serverThread.Join();
            client.Close();
            server.Close();
        }
    }
}
