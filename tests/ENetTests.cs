/*
 * Runs the UDPPeer wrapper end to end over loopback. The nested Server class runs a listening peer
 * on its own thread. It logs connect, data and disconnect events as strings under a lock, and
 * answers every packet with "pong". Tests drive their client peer on the test thread, calling
 * Service in bounded loops until the server's log or a local flag shows the expected event. Both
 * sides use the Send helper, which fills a buffer taken from the sending peer and flushes at once.
 * The last test checks argument errors on a peer that has no host, and PopPacketBuffer with
 * recycling off.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using ENetNet;
using Xunit;

namespace FensaVo.Tests
{
    public class ENetTests
    {
        /// <summary>A server UDPPeer serviced on its own thread, recording its events.</summary>
        private sealed class Server : IDisposable
        {
            /// <summary>
            /// Every peer here uses the same SessionPassword, and the connect event reports it as
            /// its code. A client with another value never produces a connect, as
            /// WrongPassword_IsDropped shows.
            /// </summary>
            public readonly UDPPeer Peer = new UDPPeer(new UDPPeerConfig { SessionPassword = 4242 });
            public readonly List<string> Events = new List<string>();
            /// <summary>
            /// Set by the connect callback on the service thread. The data and disconnect callbacks
            /// compare against it, so their log entries record whether the sender is the peer that
            /// connected.
            /// </summary>
            public IntPtr Client;
            public readonly int Port = TestHelper.FreePort();
            /// <summary>
            /// Marked volatile so the service thread, which checks it between Service calls, sees
            /// the stop request made by Dispose.
            /// </summary>
            private volatile bool m_Stop;
            private readonly Thread m_Thread;

            public unsafe Server()
            {
                // These callbacks run on the service thread inside Peer.Service, so every write to
                // Events goes through Add and its lock.
                Peer.OnClientConnect = (s, code, peer) => { Client = peer; Add("connect " + code); };
                Peer.OnClientDataArrived = (s, peer, buf, size) =>
                {
                    // The entry is "data", then whether the sender is Client, then the payload
                    // decoded as UTF-8 from the unmanaged buffer using the given size, e.g. "data
                    // True ping 中".
                    Add("data " + (peer == Client) + " " + new string((sbyte*)buf, 0, size, Encoding.UTF8));
                    // The reply is sent from inside the callback, so it goes out on the same
                    // thread that services Peer.
                    Send(Peer, peer, "pong");
                };
                Peer.OnClientDisconnect = (s, peer, reason) => Add("disconnect " + (peer == Client));
                // Listen must succeed before the thread starts, because the loop only calls
                // Service.
                Assert.True(Peer.Listen(Port));
                // Each Service call waits at most 5 ms, so after m_Stop is set, Dispose waits
                // about that long for the loop to end.
                m_Thread = new Thread(() => { while (!m_Stop) Peer.Service(5); });
                m_Thread.Start();
            }

            private void Add(string e)
            {
                lock (Events) Events.Add(e);
            }

            /// <summary>Services the client until the server has seen the event.</summary>
            public void WaitFor(UDPPeer client, string e)
            {
                // Only the client is serviced here, since the server advances on its own thread.
                // ServiceUntil gives up after its bound, and the assert then reports the missing
                // event.
                ServiceUntil(client, () => { lock (Events) return Events.Contains(e); });
                lock (Events) Assert.Contains(e, Events);
            }

            public void Dispose()
            {
                // The thread is stopped and joined before Close, so Close never runs while Service
                // is still using the peer.
                m_Stop = true;
                m_Thread.Join();
                Peer.Close();
            }
        }

        /// <summary>
        /// The buffer comes from PopPacketBuffer, so the sending peer must have buffer recycling on
        /// and the text must fit in that buffer. Flush sends at once instead of waiting for the
        /// next Service call.
        /// </summary>
        private static unsafe void Send(UDPPeer from, IntPtr to, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text);
            byte* buf = (byte*)from.PopPacketBuffer();
            for (int i = 0; i < data.Length; i++)
                buf[i] = data[i];
            // Channel 1 is used here; the argument test shows that channel 2 is out of range.
            from.SendData(to, 1, buf, data.Length, ENetPacketType.RELIABLE);
            from.Flush();
        }

        private static void ServiceUntil(UDPPeer peer, Func<bool> done)
        {
            // The loop makes at most 300 calls of up to 10 ms each, about 3 s, so a lost event
            // fails the test instead of hanging it. The loop itself never fails, which is why
            // callers assert afterward.
            for (int i = 0; i < 300 && !done(); i++)
                peer.Service(10);
        }

        [Fact]
        public unsafe void ConnectExchangeAndDisconnect()
        {
            using (var server = new Server())
            using (var client = new UDPPeer(new UDPPeerConfig { SessionPassword = 4242 }))
            {
                var got = new List<string>();
                IntPtr handle = IntPtr.Zero;
                bool disconnected = false;
                // These callbacks run inside client.Service on the test thread, so got and
                // disconnected need no lock.
                client.OnServerDataArrived = (s, peer, buf, size) => got.Add((peer == handle) + " " + new string((sbyte*)buf, 0, size, Encoding.UTF8));
                client.OnDisconnect = (s, peer, reason) => disconnected = peer == handle;

                // Connect returns the peer handle at once. The handshake only completes while
                // WaitFor pumps client.Service.
                handle = client.Connect("127.0.0.1", server.Port, 3000);
                Assert.NotEqual(IntPtr.Zero, handle);
                server.WaitFor(client, "connect 4242");

                // The payload mixes ASCII with a multibyte character, so the size sent and decoded
                // must be a byte count, not a character count.
                Send(client, handle, "ping 中");
                server.WaitFor(client, "data True ping 中");
                ServiceUntil(client, () => got.Count > 0);
                Assert.Equal(new[] { "True pong" }, got);

                int port;
                // GetPeerIP writes the port through the pointer and returns the address as text;
                // both ends report loopback.
                Assert.Equal("127.0.0.1", UDPPeer.GetPeerIP(handle, &port));
                Assert.Equal(server.Port, port);
                Assert.Equal("127.0.0.1", UDPPeer.GetPeerIP(server.Client, &port));
                Assert.NotEqual(0, UDPPeer.GetPeerConnId(handle));
                // Both ends report the same non-zero connection id for this one connection.
                Assert.Equal(UDPPeer.GetPeerConnId(handle), UDPPeer.GetPeerConnId(server.Client));
                Assert.Equal(client.RoundTripTime, UDPPeer.GetRoundTripTime(handle));
                Assert.InRange(client.RoundTripTime, 0, 500);

                // The test waits first for the client's own OnDisconnect and then for the server's
                // disconnect event, which must name the same peer.
                client.Disconnect(handle, 0, false, false);
                ServiceUntil(client, () => disconnected);
                Assert.True(disconnected);
                server.WaitFor(client, "disconnect True");
            }
        }

        [Fact]
        public unsafe void WithoutRecycling_TheCallerKeepsItsBuffer()
        {
            using (var server = new Server())
            using (var client = new UDPPeer(new UDPPeerConfig { SessionPassword = 4242, RecyleBuffer = false }))
            {
                IntPtr handle = client.Connect("127.0.0.1", server.Port, 3000);
                server.WaitFor(client, "connect 4242");
                byte[] data = Encoding.UTF8.GetBytes("copy");
                fixed (byte* buf = data)
                    client.SendData(handle, 1, buf, data.Length, ENetPacketType.RELIABLE);
                // the buffer is the caller's again once SendData returns
                data[0] = (byte)'X';
                client.Flush();
                server.WaitFor(client, "data True copy");
            }
        }

        [Fact]
        public void WrongPassword_IsDropped()
        {
            using (var server = new Server())
            using (var client = new UDPPeer(new UDPPeerConfig { SessionPassword = 1 }))
            {
                bool disconnected = false;
                // With a mismatched password the client sees a disconnect, while the server logs
                // nothing, not even a connect.
                client.OnDisconnect = (s, peer, reason) => disconnected = true;
                client.Connect("127.0.0.1", server.Port, 3000);
                ServiceUntil(client, () => disconnected);
                Assert.True(disconnected);
                lock (server.Events) Assert.Empty(server.Events);
            }
        }

        [Fact]
        public unsafe void SendData_ChecksItsArguments_PopNeedsRecycleMode()
        {
            using (var peer = new UDPPeer(new UDPPeerConfig()))
            {
                byte* b = (byte*)Marshal.AllocHGlobal(1);
                var some = new IntPtr(1);
                // The checks cover, in order: a zero peer handle, channel 2, a null buffer, and a
                // size of 0.
                Assert.Throws<ArgumentNullException>(() => peer.SendData(IntPtr.Zero, 0, b, 1, ENetPacketType.RELIABLE));
                Assert.Throws<ArgumentOutOfRangeException>(() => peer.SendData(some, 2, b, 1, ENetPacketType.RELIABLE));
                Assert.Throws<ArgumentOutOfRangeException>(() => peer.SendData(some, 0, null, 1, ENetPacketType.RELIABLE));
                Assert.Throws<ArgumentOutOfRangeException>(() => peer.SendData(some, 0, b, 0, ENetPacketType.RELIABLE));
                // no host yet: nothing is sent
                peer.SendData(some, 0, b, 1, ENetPacketType.RELIABLE);
                Assert.Throws<ArgumentNullException>(() => peer.Disconnect(IntPtr.Zero, 0, true, true));
                Marshal.FreeHGlobal((IntPtr)b);
            }
            using (var plain = new UDPPeer(new UDPPeerConfig { RecyleBuffer = false }))
            {
                // Assert.Throws matches the exact type, so PopPacketBuffer must throw a plain
                // Exception here, not a subclass.
                Assert.Throws<Exception>(() => { plain.PopPacketBuffer(); });
            }
        }
    }
}
