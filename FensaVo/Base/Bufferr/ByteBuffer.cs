/*
 * Hands out fixed 4096-byte slices of one pinned 4 MB array, split into 1024 slots. The free slots
 * sit on a stack of slot numbers that one lock guards. Get pops a slot and blocks while none is
 * free. Free pushes the slot back, working it out from the segment's offset, and wakes one waiting
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.InteropServices;

namespace FensaVo.Base.Bufferr
{
    public static class ByteBuffer
    {
        private static byte[] m_Buffer;
        private static Stack<int> m_Index;
        private static readonly int SIZE;
        private static object locker = new object();
        private static GCHandle m_handle;
        /// <summary>
        /// Slots are pushed 0 to 1023, so the stack is last in, first out and the first Get returns
        /// slot 1023.
        /// </summary>
        static ByteBuffer()
        {
            SIZE = 4096;
            m_Buffer = new byte[SIZE * 1024];
            m_Index = new Stack<int>();
            for (int i = 0; i < 1024; i++)
            {
                m_Index.Push(i);
            }
            m_handle = GCHandle.Alloc(m_Buffer, GCHandleType.Pinned);
        }
        public static ArraySegment<byte> Get()
        {
            int index = 0;
            lock (locker)
            {
                // An empty stack waits on the lock itself, which lets it go until Free pushes a
                // slot back and pulses.
                while (m_Index.Count == 0)
                {
                    Monitor.Wait(locker);
                }
                index = m_Index.Pop();
            }
            // Slot 5 gives offset 5 × 4096 = 20480, with a count of 4096.
            return new ArraySegment<byte>(m_Buffer, index * SIZE, SIZE);
        }
        public static void Free(ArraySegment<byte> buf)
        {
            lock (locker)
            {
                // The slot comes only from the offset, so offset 8192 returns slot 2; the count is
                // not read.
                m_Index.Push(buf.Offset / SIZE);
                Monitor.Pulse(locker);
            }
        }
        public static void Dispose()
        {
            // Releases the pin on the shared array; Get and Free do not check it.
            m_handle.Free();
        }
    }

}
