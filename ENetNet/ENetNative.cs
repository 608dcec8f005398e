/*
 * Binds the native ENet library through P/Invoke and drives it for UDPPeer. Mirrored structs let
 * the code read peer, packet and event fields straight from ENet's memory. Initialize starts the
 * library once per process, and Listen or Connect creates the host that Service then polls.
 * Service turns ENet events into callbacks and frees each received packet after its callback;
 * Close tears the host down once and releases pooled buffers. All methods share m_Host and
 * m_Client, and whether m_Client is null tells whether this instance acts as a server or as a
 * client.
 */
using System;
using System.Runtime.InteropServices;

namespace ENetNet
{
    /// <summary>
    /// ENet 1.3 的 ENetPeer，从结构开头到 roundTripTime（与 enet.h 一致）
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _ENetPeer
    {
        /// <summary>
        /// Fields must keep the native order and sizes: the private ones exist only to place the
        /// public ones at their C offsets, and removing or resizing any of them shifts every field
        /// after it. Only the leading part of the peer is declared, so use this struct only through
        /// pointers into ENet's memory and never allocate or copy it.
        /// </summary>
        IntPtr dispatchNext;
        IntPtr dispatchPrevious;
        IntPtr host;
        ushort outgoingPeerID;
        public ushort IncomingPeerID;
        public int ConnectID;
        byte outgoingSessionID;
        byte incomingSessionID;
        public uint Address;
        public ushort Port;
        IntPtr data;
        public uint State;
        IntPtr channels;
        nuint channelCount;
        public int IncomingBandwidth;
        public int OutgoingBandwidth;
        // incomingBandwidthThrottleEpoch .. highestRoundTripTimeVariance
        fixed uint statistics[28];
        public int RoundTripTime;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _ENetPacket
    {
        /// <summary>
        /// nuint matches the native size_t of referenceCount and dataLength in both 32- and 64-bit
        /// processes.
        /// </summary>
        public nuint referenceCount;
        public uint flags;
        public byte* data;
        public nuint dataLength;
        public void* freeCallback;
        public void* userData;
    }

    /// <summary>
    /// ENetHost 只通过指针使用
    /// </summary>
    internal struct _ENetHost
    {
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct _ENetAddress
    {
        public uint host;
        public ushort port;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal unsafe struct _ENetEvent
    {
        public ENetEventType type;
        public _ENetPeer* peer;
        public byte channelID;
        public uint data;
        /// <summary>
        /// packet is set only for RECEIVE events, and ENet leaves it to the caller to destroy,
        /// which Service and Connect do.
        /// </summary>
        public _ENetPacket* packet;
    }

    internal enum ENetPeerState : uint
    {
        DISCONNECTED = 0,
        CONNECTING = 1,
        ACKNOWLEDGING_CONNECT = 2,
        CONNECTION_PENDING = 3,
        CONNECTION_SUCCEEDED = 4,
        CONNECTED = 5,
        DISCONNECT_LATER = 6,
        DISCONNECTING = 7,
        ACKNOWLEDGING_DISCONNECT = 8,
        ZOMBIE = 9
    }

    /// <summary>
    /// UDPPeer 的 ENet 部分：主机的创建、连接、事件处理与关闭
    /// </summary>
    public partial class UDPPeer
    {
        const string ENET = "enet";

        [DllImport("libc")]
        static extern unsafe void* malloc(nuint size);
        [DllImport("libc")]
        static extern unsafe void free(void* p);

        [DllImport(ENET)]
        static extern int enet_initialize();
        [DllImport(ENET)]
        static extern unsafe int enet_address_set_host(_ENetAddress* address, string hostName);
        [DllImport(ENET)]
        static extern unsafe _ENetHost* enet_host_create(_ENetAddress* address, nuint peerCount, nuint channelLimit, uint incomingBandwidth, uint outgoingBandwidth);
        [DllImport(ENET)]
        static extern unsafe void enet_host_destroy(_ENetHost* host);
        [DllImport(ENET)]
        static extern unsafe _ENetPeer* enet_host_connect(_ENetHost* host, _ENetAddress* address, nuint channelCount, uint data);
        [DllImport(ENET)]
        static extern unsafe int enet_host_service(_ENetHost* host, _ENetEvent* ev, uint timeout);
        [DllImport(ENET)]
        static extern unsafe void enet_host_flush(_ENetHost* host);
        [DllImport(ENET)]
        static extern unsafe _ENetPacket* enet_packet_create(void* data, nuint dataLength, uint flags);
        [DllImport(ENET)]
        static extern unsafe void enet_packet_destroy(_ENetPacket* packet);
        [DllImport(ENET)]
        static extern unsafe int enet_peer_send(_ENetPeer* peer, byte channelID, _ENetPacket* packet);
        [DllImport(ENET)]
        static extern unsafe void enet_peer_reset(_ENetPeer* peer);
        [DllImport(ENET)]
        static extern unsafe void enet_peer_disconnect_now(_ENetPeer* peer, uint data);
        [DllImport(ENET)]
        static extern unsafe void enet_peer_disconnect_later(_ENetPeer* peer, uint data);

        /// <summary>
        /// s_InitLocker guards s_Initialized so that concurrent UDPPeer instances call
        /// enet_initialize only once. A failed call leaves the flag false, so the next Initialize
        /// tries again.
        /// </summary>
        static readonly object s_InitLocker = new object();
        static bool s_Initialized;

        static void Initialize()
        {
            lock (s_InitLocker)
            {
                if (!s_Initialized)
                {
                    if (enet_initialize() != 0)
                        throw new Exception("enet_initialize失败");
                    s_Initialized = true;
                }
            }
        }

        /// <summary>
        /// 作为服务器在 port 上监听，最多 Config.MaxClient 个客户端
        /// </summary>
        public unsafe bool Listen(int port)
        {
            Initialize();
            _ENetAddress address;
            // host 0 is ENet's any-address, so the server accepts on every local interface.
            address.host = 0;
            address.port = (ushort)port;
            // MaxClient bounds the peer slots; if creation fails, m_Host stays null and Listen
            // returns false.
            m_Host = enet_host_create(&address, (nuint)m_config.MaxClient, (nuint)m_config.ChannelCount, (uint)m_config.DownBindWidth, (uint)m_config.UpBindWidth);
            return m_Host != null;
        }

        /// <summary>
        /// 作为客户端连接服务器，password 作为连接数据交给服务器核对。
        /// 在 timeout 毫秒内连上时返回服务器 peer 的句柄，否则返回 IntPtr.Zero
        /// </summary>
        public unsafe IntPtr Connect(string ip, int port, int timeout, int password)
        {
            Initialize();
            // A host left by an earlier Connect or Listen is reused; otherwise a one-peer host is
            // created without a fixed local address.
            if (m_Host == null)
            {
                m_Host = enet_host_create(null, 1, (nuint)m_config.ChannelCount, (uint)m_config.DownBindWidth, (uint)m_config.UpBindWidth);
                if (m_Host == null)
                    return IntPtr.Zero;
            }
            _ENetAddress address;
            // The port is set after resolving because enet_address_set_host fills only host; a
            // nonzero result means the name could not be resolved.
            if (enet_address_set_host(&address, ip) != 0)
                return IntPtr.Zero;
            address.port = (ushort)port;
            // password travels as the connect data, which the server's Service compares with
            // SessionPassword.
            _ENetPeer* peer = enet_host_connect(m_Host, &address, (nuint)m_config.ChannelCount, (uint)password);
            if (peer == null)
                return IntPtr.Zero;

            _ENetEvent ev;
            // The wait is recomputed after each event: with timeout 3000 and an unrelated event
            // after 1200 ms, the next call waits about 1800 ms. A zero return from
            // enet_host_service (nothing arrived in the wait) or a negative one ends the loop.
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            int left = timeout;
            while (left >= 0 && enet_host_service(m_Host, &ev, (uint)left) > 0)
            {
                if (ev.type == ENetEventType.CONNECT && ev.peer == peer)
                {
                    m_Client = peer;
                    return new IntPtr(peer);
                }
                if (ev.type == ENetEventType.RECEIVE)
                    enet_packet_destroy(ev.packet);
                left = (int)(end - DateTime.Now).TotalMilliseconds;
            }
            // Resetting frees the peer slot without notifying the server, so a later Connect on
            // the same one-peer host has a slot again.
            enet_peer_reset(peer);
            return IntPtr.Zero;
        }

        /// <summary>
        /// 处理主机的网络事件并调用相应的回调：最多等待 timeout 毫秒，然后处理完已到的事件。
        /// 返回处理的事件数，出错时返回 -1
        /// </summary>
        public unsafe int Service(int timeout)
        {
            if (m_Host == null)
                return 0;
            _ENetEvent ev;
            int count = 0;
            int rc;
            // Only the first call waits up to timeout; later calls pass 0 and so only drain events
            // already queued. For example, Service(10) with three ready events handles all three
            // and returns 3. A negative result discards the count and returns -1.
            while ((rc = enet_host_service(m_Host, &ev, count == 0 ? (uint)timeout : 0)) > 0)
            {
                count++;
                IntPtr peer = new IntPtr(ev.peer);
                switch (ev.type)
                {
                    case ENetEventType.CONNECT:
                        // 密码不对的客户端直接断开
                        if ((int)ev.data != m_config.SessionPassword)
                        {
                            // A rejected peer never enters m_Clients, so its later disconnect
                            // raises no OnClientDisconnect.
                            enet_peer_disconnect_now(ev.peer, 0);
                            break;
                        }
                        // keyed by the peer's slot: ENet resets connectID before the disconnect event
                        m_Clients[ev.peer->IncomingPeerID] = true;
                        if (OnClientConnect != null)
                            OnClientConnect(this, (int)ev.data, peer);
                        break;
                    case ENetEventType.RECEIVE:
                        try
                        {
                            // m_Client is set only on the client side, so a non-null value means
                            // the data came from the server. The buffer given to the handler is
                            // destroyed in finally, so handlers must copy whatever they keep.
                            DataArrivedHandle handler = m_Client != null ? OnServerDataArrived : OnClientDataArrived;
                            if (handler != null)
                                handler(this, peer, ev.packet->data, (int)ev.packet->dataLength);
                        }
                        finally
                        {
                            enet_packet_destroy(ev.packet);
                        }
                        break;
                    case ENetEventType.DISCONNECT:
                        // On a client, only the server peer's disconnect clears m_Client and
                        // raises OnDisconnect; on a server, only peers accepted in CONNECT raise
                        // OnClientDisconnect.
                        if (m_Client != null)
                        {
                            if (ev.peer == m_Client)
                            {
                                m_Client = null;
                                if (OnDisconnect != null)
                                    OnDisconnect(this, peer, (int)ev.data);
                            }
                        }
                        else if (m_Clients.Remove(ev.peer->IncomingPeerID))
                        {
                            if (OnClientDisconnect != null)
                                OnClientDisconnect(this, peer, (int)ev.data);
                        }
                        break;
                }
            }
            return rc < 0 ? -1 : count;
        }

        /// <summary>
        /// 断开连接，销毁主机，释放数据缓冲区。只执行一次
        /// </summary>
        public unsafe void Close()
        {
            if (m_Closed)
                return;
            m_Closed = true;
            if (m_Host != null)
            {
                // The client disconnects at once so the server is told before the host is
                // destroyed; the flush sends anything still queued.
                if (m_Client != null)
                {
                    enet_peer_disconnect_now(m_Client, 0);
                    m_Client = null;
                }
                enet_host_flush(m_Host);
                enet_host_destroy(m_Host);
                m_Host = null;
            }
            if (m_PacketBuf != null)
            {
                while (m_PacketBuf.Count > 0)
                    free(m_PacketBuf.Pop().ToPointer());
            }
            // ENet calls the free callback no more once the host is gone
            if (m_FreePktBufCb.IsAllocated)
                m_FreePktBufCb.Free();
        }
    }
}
