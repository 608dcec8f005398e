using System.Collections.Generic;
using System.IO;

namespace FensaVo.Driver
{
    class BufferPool
    {
        static object locker = new object();
        static object locker2 = new object();
        static Stack<MemoryStream> m_buf;
        static Stack<byte[]> m_buf2;
        static Stack<CommandResponse> m_buf3;
        static int m_size = 0;
        /// <summary>
        /// 初始化Buffer
        /// </summary>
        public static void Init(int count, int size)
        {
            m_buf = new Stack<MemoryStream>(count);
            m_buf2 = new Stack<byte[]>(count);
            m_buf3 = new Stack<CommandResponse>(count);
            m_size = size;
            for (int i = 0; i < count; i++)
            {
                m_buf.Push(new MemoryStream(size));
                m_buf2.Push(new byte[size]);
                m_buf3.Push(new CommandResponse());
            }
        }

        public static MemoryStream Get()
        {
            lock (locker)
            {
                if (m_buf.Count <= 0)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        m_buf.Push(new MemoryStream(m_size));
                    }
                }
                return m_buf.Pop();
            }
        }

        public static CommandResponse GetBufed()
        {
            lock (locker)
            {
                if (m_buf3.Count <= 0)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        m_buf3.Push(new CommandResponse());
                    }
                }
                return m_buf3.Pop();
            }
        }

        public static void Release(MemoryStream ms)
        {
            lock (locker)
            {
                ms.Position = 0;
                m_buf.Push(ms);
            }
        }

        public static void Release(byte[] buf)
        {
            lock (locker)
            {
                m_buf2.Push(buf);
            }
        }

        public static void Release(CommandResponse cmd)
        {
            lock (locker)
            {
                m_buf3.Push(cmd);
            }
        }

        public static byte[] GetBytes()
        {
            lock (locker)
            {
                if (m_buf2.Count <= 0)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        m_buf2.Push(new byte[m_size]);
                    }
                }
                return m_buf2.Pop();
            }
        }
    }
}
