/*
 * Wraps a native ENet host and peer behind a managed UDPPeer that sends data and disconnects or
 * queries peers through raw pointers. UDPPeerConfig sets limits and buffer policy before the
 * UDPPeer constructor runs. In recycle mode the object keeps a stack of fixed-size native buffers.
 * A caller pops a buffer with PopPacketBuffer, fills it and hands it to SendData, and ENet's free
 * callback pushes it back when the packet is destroyed. Peer handles are IntPtr values cast
 * straight to _ENetPeer pointers, so they must point at live peers of this host.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;

namespace ENetNet
{
    /// <summary>
    /// UDPPeer配置
    /// </summary>
    public class UDPPeerConfig
    {

        /// <summary>
        /// 连接的密码
        /// 连接过来的UDPPeer客户端，必须拥有相同的密码
        /// </summary>
        public int SessionPassword;

        /// <summary>
        /// 支持的最大客户端数量(即最大连接数)
        /// 
        /// </summary>
        public int MaxClient;

        /// <summary>
        /// 通道数
        /// </summary>
        public int ChannelCount;

        /// <summary>
        /// 最大的包大小,单位:字节
        /// </summary>
        public int PacketMaxSize;

        /// <summary>
        /// 最大的缓冲区数量
        /// </summary>
        public int MaxPacketBufferCount;

        /// <summary>
        /// 下载带宽.单位:字节/秒 默认值 57600bit=7200byte
        /// </summary>
        public int DownBindWidth;

        /// <summary>
        /// 上传带宽.单位:字节/秒 默认值 14400bit=1800byte
        /// </summary>
        public int UpBindWidth;

        /// <summary>
        /// 是否循环使用数据缓冲区
        /// 如果配置为true: 数据包在使用完后，应用层必须调UDPPeer的PushPacketBuffer
        /// 如果配置为false,系统会自动释放数据包空间.
        /// </summary>
        public bool RecyleBuffer;

        /// <summary>
        /// Default values: no session password, 32 clients, 2 channels, 1024-byte packets and
        /// recycle mode on; the bandwidth fields divide bit rates by 8 to get bytes.
        /// </summary>
        public UDPPeerConfig()
        {
            this.SessionPassword = 0;
            this.DownBindWidth = 57600 / 8;
            this.UpBindWidth = 14400 / 8;
            this.MaxClient = 32;
            this.ChannelCount = 2;
            this.PacketMaxSize = 1024;
            this.RecyleBuffer = true;
        }

    } // end of class UDPPeerConfig

    // 数据包销毁时的回调
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal unsafe delegate void FreePacketBufCallback(_ENetPacket* packet);

    /// <summary>
    /// UDPPeer对象
    /// </summary>
    public partial class UDPPeer : IDisposable
    {

        /////////////////////////////////////////////////////
        // 类成员  ^
        /////////////////////////////////////////////////////
        unsafe _ENetHost* m_Host;
        /// <summary>
        /// The peer this object connected to as a client; the RoundTripTime, InSpeed and OutSpeed
        /// properties read it, and SendData uses it when given IntPtr.Zero.
        /// </summary>
        unsafe _ENetPeer* m_Client;

        Dictionary<int, bool> m_Clients;  // 存储连接过来的客户端
        UDPPeerConfig m_config;

        /// <summary>
        /// Only created in recycle mode, so PopPacketBuffer and PushPacketBuffer depend on
        /// RecyleBuffer being true.
        /// </summary>
        private Stack<IntPtr> m_PacketBuf;  // 使用栈式管理
        bool m_Closed;

        public UDPPeerConfig Config
        {
            get { return this.m_config; }
        }

        /// <summary>
        /// Runs from native code through m_FreeCB when ENet destroys a packet created in recycle
        /// mode; it returns the packet's data pointer to the pool instead of freeing it.
        /// </summary>
        unsafe void FreePacketBuf(_ENetPacket* p)
        {
            
            p->freeCallback = null;

            // 把数据空间放回m_PacketBuf,以便再次使用
            // Under no-allocate the packet does not own its data, so the buffer outlives the
            // packet and goes back on the stack for PopPacketBuffer.
            m_PacketBuf.Push(new IntPtr(p->data));

        }

        GCHandle m_FreePktBufCb; // 为了保证gc不回收代理而定义
        /// <summary>
        /// The native function pointer for the kept delegate, stored into each packet's
        /// freeCallback by SendData; it stays valid only while m_FreePktBufCb holds the delegate.
        /// </summary>
        IntPtr m_FreeCB;
        ////////////////////////////////////////////
        // 构造函数
        ////////////////////////////////////////////
        public unsafe UDPPeer(UDPPeerConfig config)
        {
            if (config == null)
            {
                throw new ArgumentNullException("config");
            }

            m_Clients = new Dictionary<int, bool>();

            this.m_config = config;

            // Buffers and the free callback are set up only in recycle mode; otherwise ENet copies
            // and frees packet data itself.
            if (m_config.RecyleBuffer)
            {
                // 初始化数据接收缓冲区
                m_PacketBuf = new Stack<IntPtr>();

                // Pre-fills the pool with MaxClient buffers of PacketMaxSize bytes each, so with
                // the defaults 32 buffers of 1024 bytes.
                for (int i = 0; i < config.MaxClient; ++i)
                {
                    m_PacketBuf.Push(new IntPtr(malloc((uint)config.PacketMaxSize)));

                }

                FreePacketBufCallback fb = new FreePacketBufCallback(FreePacketBuf);
                m_FreePktBufCb = GCHandle.Alloc(fb);
                this.m_FreeCB = Marshal.GetFunctionPointerForDelegate(fb);

            } // endif m_config.RecyleBuffer

            this.m_Closed = false;

        }

        //////////////////////////////////////////////
        // Member Field Method
        //////////////////////////////////////////////
        void DisposeManaged()
        {
            this.Close();
        }

        //////////////////////////////////////
        // Public
        //////////////////////////////////////

        public int RoundTripTime
        {
            // Each of these three properties returns 0 when no client peer is set, so 0 can mean
            // either no connection or a real zero reading.
            get
            {
                unsafe
                {
                    if (m_Client != null)
                    {
                        return m_Client->RoundTripTime;
                    }
                }
                return 0;
            }
        }

        public int InSpeed
        {
            get
            {
                unsafe
                {
                    if (m_Client != null)
                    {
                        return m_Client->IncomingBandwidth;
                    }
                }
                return 0;
            }
        }

        public int OutSpeed
        {
            get
            {
                unsafe
                {
                    if (m_Client != null)
                    {
                        return m_Client->OutgoingBandwidth;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Uses the SessionPassword from the config, so both sides must be configured with the same
        /// value to connect.
        /// </summary>
        public IntPtr Connect(string ip, int port, int timeout)
        {
            return Connect(ip, port, timeout, m_config.SessionPassword);
        }



        /////////////////////////////////////////
        // 使用队列管理的数据包操作
        /////////////////////////////////////////

        /// <summary>
        /// 获取一个数据缓冲区(此缓冲区的内存由C语言管理)
        /// 如果队列里没有空闲数据缓冲区，则自动扩张。
        /// </summary>
        /// <returns>缓冲区的地址</returns>
        public unsafe void* PopPacketBuffer()
        {

            // Pool calls are only valid in recycle mode; in the other mode this throws.
            if (m_config.RecyleBuffer == false)
            {
                Debug.Assert(m_config.RecyleBuffer == false, "不是循环使用缓存模式,即UDPPeerConfig.RecyleBuffer==false");
                throw new Exception("不是循环使用缓存模式,即UDPPeerConfig.RecyleBuffer==false");
            }

            // 队列里的数据包不够
            if (m_PacketBuf.Count <= 0)
            {
                // When the pool is empty it grows by another MaxClient buffers and then pops one;
                // with MaxClient 32 that leaves 31 spare. With MaxClient 0 nothing is added, and
                // Pop on the empty stack throws InvalidOperationException.
                for (int i = 0; i < m_config.MaxClient; ++i)
                {
                    m_PacketBuf.Push(new IntPtr(malloc((uint)m_config.PacketMaxSize)));

                }
            }

            return m_PacketBuf.Pop().ToPointer();
        }

        public unsafe void PushPacketBuffer(void* buf)
        {
            // Accepts any pointer without checking its size or origin, so only buffers of
            // PacketMaxSize bytes from PopPacketBuffer belong here.
            m_PacketBuf.Push((IntPtr)buf);
        }

        public unsafe void SendData(IntPtr peer, int channel, void* buf, int size, ENetPacketType type)
        {
            // IntPtr.Zero means send to the connected client peer; it is rejected only when no
            // such peer exists.
            if (peer == IntPtr.Zero)
            {
                if (m_Client == null)
                {
                throw new ArgumentNullException("peer");
                }
            }

            // The channel must fall in 0..ChannelCount-1; it is then cast to byte, so the value is
            // also limited to what ENet's channel field holds.
            if (channel < 0 || channel >= m_config.ChannelCount)
            {
                throw new ArgumentOutOfRangeException("channel", "必须在Config配置的ChannelCount范围内");
            }

            if (buf == null)
            {
                throw new ArgumentOutOfRangeException("buf", "无效的数据");
            }

            if (size <= 0)
            {
                throw new ArgumentOutOfRangeException("size", "没有数据");
            }

            // With no host the call returns quietly without creating a packet, so in recycle mode
            // the buffer is not taken and stays with the caller.
            if (m_Host == null)
            {
                return;
            }

            // 创建ENET数据包
            _ENetPacket* packet = enet_packet_create(buf,  (uint)size, (uint)type | (m_config.RecyleBuffer ? 4u : 0u));
            // In recycle mode the packet is created with flag 4, ENet's no-allocate flag, so it
            // points at buf instead of copying it, and the free callback pushes buf into the pool
            // when ENet destroys the packet. So buf must be a PacketMaxSize buffer from
            // PopPacketBuffer, and the caller must not free or reuse it after this call. Otherwise
            // ENet copies buf and frees its copy itself, and buf stays the caller's.
            if (m_config.RecyleBuffer)
            {
                packet->freeCallback = m_FreeCB.ToPointer();
            }

            // 发送数据
            if (peer == IntPtr.Zero)
            {
                enet_peer_send(m_Client, (byte)channel, packet);
            }
            else
            {
                enet_peer_send((_ENetPeer*)peer.ToPointer(), (byte)channel, packet);
            }

        }

        /// <summary>
        /// 推送数据到相应的对方（立即发送)
        /// </summary>
        public unsafe void Flush()
        {
            // Sends queued packets now rather than waiting for the next host service call; it does
            // nothing without a host.
            if (m_Host != null)
            {
                enet_host_flush(m_Host);
            }
        }

        /// <summary>
        /// 断开和UDPPeer对象的连接
        /// </summary>
        /// <param name="peer">[IN] UDPPeer对象</param>
        /// <param name="reason">[IN] 底层未处理reason</param>
        /// <param name="now">[IN] 是否立即关闭</param>
        /// <param name="wait">[IN] 未断开时是否重置连接</param>
        public unsafe void Disconnect(IntPtr peer, int reason, bool now, bool wait)
        {
            if (peer == IntPtr.Zero)
            {
                throw new ArgumentNullException("peer");
            }

            _ENetPeer* node = (_ENetPeer*)peer.ToPointer();
            // The now path drops the peer at once, while the later path lets queued outgoing
            // packets go out first.
            if (now)
            {
                enet_peer_disconnect_now(node, (uint)reason);
            }
            else
            {
                enet_peer_disconnect_later(node, (uint)reason);
            }

            // With wait set, a peer still not in the DISCONNECTED state is reset, dropping it
            // locally without further handshake.
            if (wait)
            {
                if (node->State != (uint)ENetPeerState.DISCONNECTED)
                {
                    enet_peer_reset(node);
                }
                node = null;
            }
        }

        public static unsafe string GetPeerIP(IntPtr peerHandle, int* port)
        {
            if (peerHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException("peerHandle");
            }

            // The port is written through the caller's pointer, which must not be null; the
            // address field is passed to IPAddress to build the dotted text form.
            _ENetPeer* node = (_ENetPeer*)peerHandle.ToPointer();
            *port = node->Port;
            return new IPAddress(node->Address).ToString();
        }

        /// <summary>
        /// 获取连接的对象ID
        /// </summary>
        /// <param name="peerHandle">UDPPeer对象</param>
        /// <returns>ID</returns>
        public static unsafe int GetPeerConnId(IntPtr peerHandle)
        {
            if (peerHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException("peerHandle");
            }

            // Returns the ENet connection ID stored on the peer, read straight from the native
            // struct.
            _ENetPeer* node = (_ENetPeer*)peerHandle.ToPointer();
            return node->ConnectID;
        }

        /// <summary>
        ///  获取peer的RoundTripTime
        /// </summary>
        /// <param name="peerHandle"></param>
        /// <returns></returns>
        public static unsafe int GetRoundTripTime(IntPtr peerHandle)
        {
            if (peerHandle == IntPtr.Zero)
            {
                throw new ArgumentNullException("peerHandle");
            }

            // 获取连接对象的属性
            _ENetPeer* node = (_ENetPeer*)peerHandle.ToPointer();
            return node->RoundTripTime;
        }

        #region IDisposable Members

        /// <summary>
        /// Only the disposing path does any work, and it closes the host through DisposeManaged.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
	      if (disposing)
	      {
            //清理托管对象
            DisposeManaged();
	      }
        }

        public void Dispose()
        {
            Dispose(true);
            // Suppresses finalization because Dispose(true) has already done the cleanup.
            GC.SuppressFinalize(this);
        }

        #endregion

        /// <summary>
        /// These are public delegate fields rather than events, so callers assign them directly;
        /// their signatures are declared alongside ENetPacketType.
        /// </summary>
        public ClientConnectHandle OnClientConnect;
        public DataArrivedHandle OnClientDataArrived;
        public DataArrivedHandle OnServerDataArrived;
        public DisconnectHandle OnClientDisconnect;
        public DisconnectHandle OnDisconnect;

    } // end of class UDPPeer
}
