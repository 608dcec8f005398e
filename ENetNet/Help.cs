using System;

namespace ENetNet
{
    /// <summary>
    /// 客户端连接时的回调类型
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="synCode">[IN] 连接时提供的数据</param>
    /// <param name="peerHandle">[IN] Client peer 对象的句柄</param>
    public delegate void ClientConnectHandle(object sender, int synCode,  IntPtr peerHandle);

    /// <summary>
    /// 数据到达的回调类型
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="peerHandle">[IN] Client peer 对象的句柄</param>
    /// <param name="buf">[IN] 指向数据缓冲区</param>
    /// <param name="bufSize">[IN] 缓冲区大小</param>
    public unsafe delegate void DataArrivedHandle(object sender, IntPtr peerHandle ,byte* buf, int bufSize);

    /// <summary>
    /// 连接断开时的回调类型
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="peerHandle">[IN] Client peer 对象的句柄</param>
    /// <param name="reason">[IN] 断开原因</param>
    public delegate void DisconnectHandle(object sender, IntPtr peerHandle, int reason);

    /// <summary>
    /// 数据包类型
    /// </summary>
    public enum ENetPacketType
    {
        /// <summary>
        /// These equal ENet's packet flag bits, reliable 1 and unsequenced 2, and SendData passes
        /// them straight through as flags, with 4 ORed in in recycle mode.
        /// </summary>
        RELIABLE = 0x0001,
        UNSEQUENCED = 0x0002
    }

    /// <summary>
    /// 事件类型
    /// </summary>
    public enum ENetEventType
    {
         /// <summary>
         /// These equal ENet's event type numbers, with NONE taking 0 implicitly.
         /// </summary>
         NONE,
         CONNECT = 1, 
         DISCONNECT = 2, 
         RECEIVE = 3
    }

} // end of namespace
