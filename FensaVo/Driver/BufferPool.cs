/*
 * Keeps static stacks of reusable MemoryStream objects, byte arrays and CommandResponse objects,
 * so callers can borrow and return them instead of allocating each time. Init must run first,
 * because it creates the stacks and fixes the buffer size. Each Get method then pops an item under
 * the shared lock, adding 16 new items first if its stack is empty. Each Release pushes an item
 * back.
 */
using System.Collections.Generic;
using System.IO;

namespace FensaVo.Driver
{
    class BufferPool
    {
        static object locker = new object();
        static Stack<MemoryStream> m_Streams;
        static Stack<byte[]> m_ByteArrays;
        static Stack<CommandResponse> m_Responses;
        static int m_size = 0;
        /// <summary>
        /// 初始化Buffer
        /// </summary>
        public static void Init(int count, int size)
        {
            // Replaces all three stacks, so any items pooled before are dropped.
            m_Streams = new Stack<MemoryStream>(count);
            m_ByteArrays = new Stack<byte[]>(count);
            m_Responses = new Stack<CommandResponse>(count);
            m_size = size;
            for (int i = 0; i < count; i++)
            {
                m_Streams.Push(new MemoryStream(size));
                m_ByteArrays.Push(new byte[size]);
                m_Responses.Push(new CommandResponse());
            }
        }

        public static MemoryStream Get()
        {
            lock (locker)
            {
                if (m_Streams.Count <= 0)
                {
                    // Growth happens in fixed steps of 16 streams, each created with capacity
                    // m_size, so the Pop below never finds an empty stack.
                    for (int i = 0; i < 16; i++)
                    {
                        m_Streams.Push(new MemoryStream(m_size));
                    }
                }
                return m_Streams.Pop();
            }
        }

        public static CommandResponse GetCommandResponse()
        {
            lock (locker)
            {
                if (m_Responses.Count <= 0)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        m_Responses.Push(new CommandResponse());
                    }
                }
                return m_Responses.Pop();
            }
        }

        public static void Release(MemoryStream ms)
        {
            lock (locker)
            {
                // Only the position is rewound; the length and contents stay, so the next borrower
                // may get bytes left by the previous user.
                ms.Position = 0;
                m_Streams.Push(ms);
            }
        }

        public static void Release(byte[] buf)
        {
            lock (locker)
            {
                // The array is pushed back without any check on its size or on duplicates, and is
                // later handed out again as it is.
                m_ByteArrays.Push(buf);
            }
        }

        public static void Release(CommandResponse cmd)
        {
            lock (locker)
            {
                m_Responses.Push(cmd);
            }
        }

        public static byte[] GetBytes()
        {
            lock (locker)
            {
                if (m_ByteArrays.Count <= 0)
                {
                    for (int i = 0; i < 16; i++)
                    {
                        m_ByteArrays.Push(new byte[m_size]);
                    }
                }
                return m_ByteArrays.Pop();
            }
        }
    }
}
