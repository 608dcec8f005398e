/*
 * Runs a message channel over TCP in one of two modes. As a server it accepts many clients and
 * relays each message it receives to all the other clients; as a client it connects to a single
 * server. Every message travels as a frame made of a 4-byte length prefix and the payload.
 * TcpCommClient rebuilds frames from received bytes and serialises sends, so only one BeginSend is
 * outstanding per socket. Payloads received on any connection are queued in m_RecvedMsgs and
 * pulled out by the GetMsg methods. A send or receive failure closes the socket and drops the
 * client from m_Clients.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net.Sockets;
using System.Net;
using FensaVo.Network;
using System.IO.Compression;

namespace FensaVo.Driver
{
    /// <summary>
    /// Tcp的指令通道
    /// </summary>
    class TcpComm:IComm
    {
        #region Field
        /// <summary>
        /// 用于tcp消息的标记
        /// </summary>
        const string TcpHead = "#@$Android&WP7_IRQTcpMsg$@#";
        /// <summary>
        /// 指令列表中最大的指令条数
        /// </summary>
        const int CmdsMaxCount = 100;

        /// <summary>
        /// 心跳检测时间
        /// </summary>
        const int HeartBeat = 30000;
        /// <summary>
        /// 心跳的指令
        /// </summary>
        const string HeartBeatCmd = "msg_heartbeat";
        /// <summary>
        /// 当类型为服务器端是对应的ID
        /// </summary>
        private int m_Id = 0;
        /// <summary>
        /// 服务器端的监听对象
        /// </summary>
        private TcpListener m_listener;
        /// <summary>
        /// 作为客户端时与服务器的连接
        /// </summary>
        private TcpCommClient m_client;
        /// <summary>
        /// 所有连接的客户端对象
        /// </summary>
        private List<TcpCommClient> m_Clients = new List<TcpCommClient>();
        /// <summary>
        /// 是否作为服务器端
        /// </summary>
        private bool m_IsServer = true;
        /// <summary>
        /// 收到的消息缓存
        /// </summary>
        private Queue<RecvedMsg> m_RecvedMsgs = new Queue<RecvedMsg>();
        /// <summary>
        /// 指令的缓存
        /// </summary>
        public Queue<string> Cmds = new Queue<string>();

        #endregion

        #region Constructor
        /// <summary>
        /// 公用构造方法
        /// </summary>
        public TcpComm()
        {
        }
        #endregion

        #region Event
        /// <summary>
        /// 有接收的消息发送给上层控件
        /// </summary>
        public event Action<string> serverCmdHandler;
        #endregion

        #region IComm Member
        /// <summary>
        /// 启动服务器端
        /// </summary>
        /// <param name="args">IP:端口</param>
        public int Start(string args)
        {
            // Only SocketException becomes a return code here. The argument checks below throw
            // their exceptions to the caller.
            try
            {
                if (string.IsNullOrEmpty(args))
                {
                    throw new ArgumentNullException("args", "args参数不能为空值。必须是IP:端口");
                }
                // Only the first two parts are used, so an input like "A:B:C" passes the count
                // check. IPv6 text containing colons fails the IP parse.
                var a = args.Split(new char[] { ':' });
                //IP:Port
                if (a.Length < 2)
                {
                    throw new ArgumentException("args参数必须是IP:端口", "args");
                }
                var ip_port = args.Split(new char[] { ':' });
                var ip = ip_port[0];
                int port = 0;
                // Check that the IP is of correct value...
                IPAddress ipAd = IPAddress.None;
                bool ok = System.Net.IPAddress.TryParse(ip, out ipAd);
                ok = ok && int.TryParse(ip_port[1], out port);
                if (!ok)
                    throw new ArgumentException("args参数必须是IP:端口", "args");

                // Binds to the parsed address and posts one accept. EndAccept posts the next
                // accept after each connection.
                m_listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Parse(ip), port);
                m_listener.Start();
                m_listener.BeginAcceptSocket(new AsyncCallback(EndAccept), null);
            }
            catch (SocketException ex)
            {
                // The SocketError value is returned as an int; 0 means the listener started.
                return (int)ex.SocketErrorCode;
            }
            return 0;
        }

        /// <summary>
        /// 连接TCP服务器
        /// </summary>
        /// <param name="args">IP:端口</param>
        public int Connect(string args)
        {
            // Unlike Start, every failure is caught here. Socket errors return their SocketError
            // code; anything else, including bad arguments, is printed and returns -2.
            try
            {
                if (string.IsNullOrEmpty(args))
                {
                    throw new ArgumentNullException("args", "args参数不能为空值。必须是IP:端口");
                }
                var a = args.Split(new char[] { ':' });
                //IP:Port
                if (a.Length < 2)
                {
                    throw new ArgumentException("args参数必须是IP:端口", "args");
                }
                var ip_port = args.Split(new char[] { ':' });
                var ip = ip_port[0];
                int port = 0;
                // Check that the IP is of correct value...
                IPAddress ipAd = IPAddress.None;
                bool ok = System.Net.IPAddress.TryParse(ip, out ipAd);
                ok = ok && int.TryParse(ip_port[1], out port);
                if (!ok)
                    throw new ArgumentException("args参数必须是IP:端口", "args");
                // Close leaves m_client set, so a second Connect on the same instance returns -2.
                if (m_client != null)
                {
                    throw new ArgumentException("m_Client已经与另一个端口相连", "m_Client");
                }

                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                try
                {
                    socket.Connect(ipAd, port);
                }
                catch
                {
                    // The socket is closed before rethrowing so a failed connect does not leave it
                    // open. The outer catch turns the error into a return code.
                    socket.Close();
                    throw;
                }
                // The server connection always gets id 1. Clearing m_IsServer makes Broadcast send
                // to the server and stops RecvMsg from relaying.
                m_client = new TcpCommClient(socket, 1);
                m_IsServer = false;
                m_client.SendError += new EventHandler(tc_SendError);
                // Starts the receive loop with the client as its state; EndReceive posts the next
                // receive after each chunk.
                m_client.TcpSocket.BeginReceive(m_client.RecvBuffer, 0, m_client.RecvBuffer.Length, SocketFlags.None, new AsyncCallback(EndReceive), m_client);
                return 0;
            }
            catch (SocketException ex)
            {
                return (int)ex.SocketErrorCode;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
                return -2;
            }
        }

        /// <summary>
        /// 关闭控制通道
        /// </summary>
        public void Close()
        {
            // Stopping the listener ends the accept loop. Closing the client sockets does not
            // clear m_Clients; each entry is removed when its receive callback fails.
            if (m_listener != null)
            {
                m_listener.Stop();
                lock (m_Clients)
                {
                    foreach (var tc in m_Clients.ToArray())
                    {
                        tc.TcpSocket.Close();
                    }
                }
            }
            if (m_client != null)
            {
                m_client.TcpSocket.Close();
            }
        }
        /// <summary>
        /// 控制通道的名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 对方附加的数据
        /// </summary>
        public object Tag { get; set; }
        #endregion

        #region Method
        /// <summary>
        /// 从收到的命令中获取一个并返回
        /// </summary>
        public string GetMsgAsString()
        {
            lock (m_RecvedMsgs)
            {
                // Returns the oldest message first. An empty queue gives string.Empty here, while
                // GetMsgAsBytes returns null in the same case.
                if (m_RecvedMsgs.Count <= 0)
                {
                    return string.Empty;
                }
                var msg = m_RecvedMsgs.Dequeue();
                // Decodes as UTF-8, the same encoding Broadcast(string) and SendTo(ICommClient,
                // string) use for sending.
                string cmd = Encoding.UTF8.GetString(msg.MsgData);
                return cmd;
            }
        }
        public byte[] GetMsgAsBytes()
        {
            lock (m_RecvedMsgs)
            {
                if (m_RecvedMsgs.Count <= 0)
                {
                    return null;
                }
                var msg = m_RecvedMsgs.Dequeue();
                return msg.MsgData;
            }
        }
        /// <summary>
        /// 获取缓存的命令中最后收到的一条命令，并将其从缓存中移除
        /// </summary>
        /// <returns>一条命令，如果缓存中没有命令则返回空串</returns>
        public string GetLastMsgAsString()
        {
            lock (m_RecvedMsgs)
            {
                // Dequeues every queued message and keeps only the last. With A, B and C queued, C
                // is returned and the queue ends empty.
                int count = m_RecvedMsgs.Count;
                if (count <= 0)
                {
                    return string.Empty;
                }
                else
                {
                    TcpComm.RecvedMsg msg = null;
                    for (; count != 0; count--)
                    {
                        msg = m_RecvedMsgs.Dequeue();
                    }
                    if (msg != null)
                    {
                        return Encoding.UTF8.GetString(msg.MsgData);
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
        }
        public byte[] GetLastMsgAsBytes()
        {
            lock (m_RecvedMsgs)
            {
                // Follows the same draining rule as GetLastMsgAsString but returns the raw
                // payload, or null when nothing is queued.
                int count = m_RecvedMsgs.Count;
                if (count <= 0)
                {
                    return null;
                }
                else
                {
                    TcpComm.RecvedMsg msg = null;
                    for (; count != 0; count--)
                    {
                        msg = m_RecvedMsgs.Dequeue();
                    }
                    if (msg != null)
                    {
                        return msg.MsgData;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// 获取所有的客户端
        /// </summary>
        public ICommClient[] GetClients()
        {
            lock (m_Clients)
            {
                // Returns a copy, so callers can iterate over it while other threads add or remove
                // clients.
                return m_Clients.ToArray();
            }
        }
        /// <summary>
        /// 获取一个客户端
        /// </summary>
        /// <param name="id">客户端的ID</param>
        public ICommClient GetClient(int id)
        {
            lock (m_Clients)
            {
                // Returns null when no client has that id.
                return m_Clients.Find(o => { return o.Id == id; });
            }
        }
        /// <summary>
        /// 移除一个客户端
        /// </summary>
        /// <param name="client">客户端</param>
        public void RemoveClient(ICommClient client)
        {
            lock (m_Clients)
            {
                // A client that is not a TcpCommClient becomes null here, so nothing is removed.
                m_Clients.Remove(client as TcpCommClient);
            }
        }
        /// <summary>
        /// 移除一个客户端
        /// </summary>
        /// <param name="id">客户端的ID</param>
        public void RemoveClient(int id)
        {
            lock (m_Clients)
            {
                for (int i = 0; i < m_Clients.Count; i++)
                {
                    if (m_Clients[i].Id == id)
                    {
                        m_Clients.RemoveAt(i);
                    }
                }
            }
        }
        #endregion

        #region Private
        /// <summary>
        /// 结束异步接收
        /// </summary>
        /// <param name="ir"></param>
        private void EndAccept(IAsyncResult ir)
        {
            Socket client = null;
            try
            {
                client = m_listener.EndAcceptSocket(ir);
                // Ids start at 1, rise by one for each accepted socket and are never reused.
                m_Id++;
                var tc = new TcpCommClient(client, m_Id);
                tc.SendError += new EventHandler(tc_SendError);

                // Added before the first receive, so a client that fails at once is removed for
                // good.
                lock (m_Clients)
                {
                    m_Clients.Add(tc);
                }
                tc.TcpSocket.BeginReceive(tc.RecvBuffer, 0, tc.RecvBuffer.Length, SocketFlags.None, new AsyncCallback(EndReceive), tc);
            }
            catch
            {
                if (client != null)
                {
                    try
                    {
                        // Errors from closing are ignored; a socket that failed during setup is
                        // simply discarded.
                        client.Close();
                    }
                    catch { }
                }
            }
            // One failed connection does not stop the server: the next accept is posted either way.
            // Only a stopped listener refuses it.
            try
            {
                m_listener.BeginAcceptSocket(new AsyncCallback(EndAccept), null);
            }
            catch { }
        }

        /// <summary>
        /// 向指定的客户端发送消息失败
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void tc_SendError(object sender, EventArgs e)
        {
            // Raised by TcpCommClient when a send fails. The socket is closed and the client
            // dropped, so Broadcast stops sending to it.
            TcpCommClient tc = sender as TcpCommClient;
            if (tc != null)
            {
                try
                {
                    tc.TcpSocket.Close();
                }
                catch { }
                lock (m_Clients)
                {
                    m_Clients.Remove(tc);
                }
            }
        }
        /// <summary>
        /// 结束异步接收数据
        /// </summary>
        /// <param name="ir"></param>
        private void EndReceive(IAsyncResult ir)
        {
            TcpCommClient tc = ir.AsyncState as TcpCommClient;
            try
            {
                // One receive can complete several messages, and each is queued in arrival order.
                // The next receive is posted only after they are handled, which keeps the byte
                // order intact.
                foreach (var buf in tc.EndRecv(ir))
                {
                    RecvMsg(tc,buf);
                }
                tc.TcpSocket.BeginReceive(tc.RecvBuffer, 0, tc.RecvBuffer.Length, SocketFlags.None, new AsyncCallback(EndReceive), tc);
            }
            catch //socket错误，关闭socket
            {
                try
                {
                    // Reached when the peer closes, on a socket error, or on an invalid length
                    // prefix from EndRecv. In client mode tc is m_client, which never enters
                    // m_Clients, so the removal has no effect there.
                    tc.TcpSocket.Close();
                }
                catch { }

                lock (m_Clients)
                {
                    m_Clients.Remove(tc);
                }
            }
        }
        /// <summary>
        /// 接收到一个命令保存到命令缓存中，对于服务器将其群发
        /// </summary>
        /// <param name="c">接收到命令的来源对象</param>
        /// <param name="msgData">命令</param>
        private void RecvMsg(ICommClient c, byte[] msgData)
        {
            lock (m_RecvedMsgs)
            {
                m_RecvedMsgs.Enqueue(new RecvedMsg(c, msgData));
            }
            if (m_IsServer)
            {
                // A server forwards a client's message to all the other clients, but never back to
                // the client that sent it.
                Broadcast(msgData, c);
            }
        }

        /// <summary>
        /// 向所有客户端发送消息
        /// </summary>
        /// <param name="msg">消息内容</param>
        public void Broadcast(string msg)
        {
            if (string.IsNullOrEmpty(msg))
            {
                return;
            }
            var buf = System.Text.Encoding.UTF8.GetBytes(msg);
            if (m_IsServer)
            {
                TcpCommClient[] tcs = null;
                lock (m_Clients)
                {
                    // Sending uses a snapshot, because tc_SendError removes clients under this
                    // lock and could otherwise change the list while it is being iterated.
                    tcs = m_Clients.ToArray();
                }
                foreach (var tc in tcs)
                {
                    tc.Send(buf);
                }
            }
            else
            {
                if (m_client != null)
                {
                    // In client mode the message goes only to the server; with no connection it is
                    // dropped.
                    m_client.Send(buf);
                }
            }
        }

        /// <summary>
        /// 向所有客户端发送消息
        /// </summary>
        /// <param name="msg">消息内容</param>
        public void Broadcast(byte[] msg)
        {
            if (msg == null)
            {
                return;
            }
            // Routes exactly like Broadcast(string) but skips encoding. An empty array passes the
            // null check, but TcpCommClient.Send ignores it.
            if (m_IsServer)
            {
                TcpCommClient[] tcs = null;
                lock (m_Clients)
                {
                    tcs = m_Clients.ToArray();
                }
                foreach (var tc in tcs)
                {
                    tc.Send(msg);
                }
            }
            else
            {
                if (m_client != null)
                {
                    m_client.Send(msg);
                }
            }
        }
        /// <summary>
        /// 向指定的客户端之外的其他客户端发送命令
        /// </summary>
        /// <param name="msg">命令</param>
        /// <param name="except">不发送的客户端</param>
        private void Broadcast(byte[] msg, ICommClient except)
        {
            if (msg == null)
            {
                return;
            }
            if (m_IsServer)
            {
                TcpCommClient[] tcs = null;
                lock (m_Clients)
                {
                    tcs = m_Clients.ToArray();
                }
                foreach (TcpCommClient tc in tcs)
                {
                    // Compares references, which leaves out the client the message came from.
                    if (tc != except)
                    {
                        tc.Send(msg);
                    }
                }
            }
            else
            {
                m_client.Send(msg);
            }
        }
        /// <summary>
        /// 向指定客户端发送消息
        /// </summary>
        /// <param name="target">客户端</param>
        /// <param name="msg">消息内容</param>
        public void SendTo(ICommClient target, string msg)
        {
            var tc = target as TcpCommClient;
            // Targets that are not TcpCommClient, and null or empty messages, are ignored without
            // any error.
            if (tc == null || string.IsNullOrEmpty(msg))
            {
                return;
            }
            var buf = System.Text.Encoding.UTF8.GetBytes(msg);
            tc.Send(buf);
        }
        /// <summary>
        /// 向指定客户端发送消息
        /// </summary>
        /// <param name="target">客户端</param>
        /// <param name="msg">消息内容</param>
        public void SendTo(ICommClient target, byte[] msg)
        {
            var tc = target as TcpCommClient;
            if (tc == null || msg == null )
            {
                return;
            }
            tc.Send(msg);
        }
        #endregion

        /// <summary>
        /// Wraps one socket. It buffers incoming bytes until whole length-prefixed frames are
        /// present, and it queues outgoing frames so they leave in order, one at a time.
        /// </summary>
        internal class TcpCommClient:ICommClient
        {
            #region Field
            /// <summary>
            /// 通信的Socket对象
            /// </summary>
            internal Socket TcpSocket;
            /// <summary>
            /// 接收数据的缓冲区
            /// </summary>
            internal byte[] RecvBuffer = new byte[1024];
            private int m_ReadPos = 0;
            /// <summary>
            /// 接收数据的缓冲Stream
            /// </summary>
            private MemoryStream RecvStream = new MemoryStream(1024);
            /// <summary>
            /// Holds received bytes across receives, so a frame split over several reads of up to
            /// 1024 bytes is rebuilt once all of its bytes have arrived.
            /// </summary>
            private ByteQueue RecvQueue = new ByteQueue(1024 * 512, true);
            private BinaryReader m_Reader = null;
            internal object Tag;
            /// <summary>
            /// Holds whole frames, prefix included, that are waiting while m_Sending is true.
            /// </summary>
            private Queue<byte[]> m_sendQueue = new Queue<byte[]>();
            /// <summary>
            /// 有一次发送尚未完成，新的消息进入队列等待
            /// </summary>
            private bool m_Sending = false;
            private int m_Id;
            #endregion

            #region Constructor
            internal TcpCommClient(Socket socket, int id) 
            {
                TcpSocket = socket;
                m_Id = id;
                m_Reader = new BinaryReader(RecvStream);
            }
            #endregion

            #region Event
            /// <summary>
            /// 通信对象出现异常
            /// </summary>
            internal event EventHandler SendError;
            #endregion

            #region ICommClient Member
            /// <summary>
            /// 对应的ID
            /// </summary>
            public int Id { get { return m_Id; } }
            #endregion

            #region Method
            /// <summary>
            /// 结束异步接收的方法
            /// </summary>
            /// <param name="ir"></param>
            internal List<byte[]> EndRecv(IAsyncResult ir)
            {
                var msgs = new List<byte[]>();
                // EndReceive returns 0 when the peer has shut the connection down. That case is
                // turned into a SocketException at the end of this method.
                var bytesRead = TcpSocket.EndReceive(ir);
                if (bytesRead > 0)
                {
                    if (RecvQueue.HaveSequnceSpace(bytesRead) >= 0)
                    {
                        RecvQueue.Write(RecvBuffer, 0, bytesRead);
                    }
                    const int headerSize = 4;
                    // 一次收到的数据可能含有多条完整的消息，全部取出
                    while (RecvQueue.Length >= headerSize)
                    {
                        // The prefix is only peeked, not consumed, so an incomplete frame stays
                        // whole in RecvQueue until the next receive.
                        var length = RecvQueue.PeekInt32(0);
                        if (length < 0)
                        {
                            // The thrown exception makes EndReceive close the connection.
                            throw new InvalidDataException("消息长度无效");
                        }

                        // The long cast stops length + 4 from overflowing for lengths near
                        // Int32.MaxValue. Example: 14 bytes buffered with prefix 10 yield one
                        // 10-byte message; with prefix 12, the loop stops and waits for more
                        // bytes.
                        if ((long)length + headerSize > RecvQueue.Length)
                        {
                            break;
                        }
                        RecvQueue.SkipBytes(headerSize);

                        var buf = RecvQueue.ReadBytes(length);
                        msgs.Add(buf);
                    }
                    // The list is empty when no frame has been completed yet.
                    return msgs;
                }
                // 对方已关闭连接
                throw new SocketException((int)SocketError.ConnectionReset);
            }
            internal void Send(byte[] buf)
            {
                // Empty payloads are never framed, so this method never sends a zero-length frame.
                if (buf == null || buf.Length < 1)
                {
                    return;
                }
                lock (m_sendQueue)
                {
                    // The frame is the 4-byte length from BitConverter, in machine byte order,
                    // followed by the payload. A 5-byte payload becomes a 9-byte frame.
                    var frame = new byte[buf.Length + 4];
                    var lengthPrefix = BitConverter.GetBytes(buf.Length);
                    Array.Copy(lengthPrefix, frame, lengthPrefix.Length);
                    Array.Copy(buf, 0, frame, 4, buf.Length);
                    // m_Sending is tested and set under m_sendQueue's lock, the same lock EndSend
                    // holds when it clears the flag. So at most one BeginSend is outstanding, and
                    // frames go out in the order Send was called.
                    if (!m_Sending)
                    {
                        m_Sending = true;
                        try
                        {
                            var ss = new SendState(frame, 0);
                            TcpSocket.BeginSend(frame, 0, frame.Length, SocketFlags.None, new AsyncCallback(EndSend), ss);
                        }
                        catch
                        {
                            // A failed BeginSend is reported through SendError; TcpComm then
                            // closes the socket and removes the client.
                            if (SendError != null)
                            {
                                SendError(this, EventArgs.Empty);
                            }
                        }
                    }
                    else
                    {
                        m_sendQueue.Enqueue(frame);
                    }
                }
            }

            private void EndSend(IAsyncResult ir)
            {
                var state = ir.AsyncState as SendState;
                try
                {
                    var len = TcpSocket.EndSend(ir);
                    if (state.Buffer.Length > state.Offset + len)
                    {
                        // A partial send resumes from the new offset. If 6 bytes of a 9-byte frame
                        // went out, the last 3 are sent next.
                        state.Offset += len;

                        TcpSocket.BeginSend(state.Buffer, state.Offset, state.Buffer.Length - state.Offset,
                            SocketFlags.None, new AsyncCallback(EndSend), state);
                    }
                    else
                    {
                        // Taking the next frame or clearing m_Sending happens under the lock Send
                        // uses. A frame queued at that same moment is therefore never left waiting
                        // with no send running.
                        lock (m_sendQueue)
                        {
                            if (m_sendQueue.Count > 0)
                            {
                                var buf = m_sendQueue.Dequeue();
                                var ss = new SendState(buf, 0);
                                TcpSocket.BeginSend(buf, 0, buf.Length, SocketFlags.None, new AsyncCallback(EndSend), ss);
                            }
                            else
                            {
                                m_Sending = false;
                            }
                        }
                    }
                }
                catch
                {
                    if (SendError != null)
                    {
                        SendError(this, EventArgs.Empty);
                    }
                }
            }
            #endregion



        }

        /// <summary>
        /// Tracks a frame being sent and how many of its bytes have already gone out. It is passed
        /// as the async state from one EndSend call to the next.
        /// </summary>
        internal class SendState
        {
            internal byte[] Buffer;
            internal int Offset;
            internal SendState(byte[] buf,int offset)
            {
                this.Buffer = buf;
                this.Offset = offset;
            }
        }

        /// <summary>
        /// Pairs a received payload with the connection it arrived on, as queued by RecvMsg.
        /// </summary>
        internal class RecvedMsg
        {
            internal ICommClient Client;
            internal byte[] MsgData;
            internal RecvedMsg(ICommClient client,byte[] buf)
            {
                Client = client;
                MsgData = buf;
            }
        }
    }
}
