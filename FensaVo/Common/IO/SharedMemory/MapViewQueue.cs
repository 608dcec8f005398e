/*
 * Keeps a queue of IRQ_Request records inside a stream and stores all of its state in an 18-byte
 * header, so any MapViewQueue built over the same bytes sees the same queue. The header has an
 * initialised marker at byte 0, then four little-endian Int32 values (size, head, write index,
 * read index) at bytes 1, 5, 9 and 13, and a wrap flag at byte 17; records start at byte 18.
 * Enqueue writes at the write index and wraps back to byte 18 when a record would pass the size,
 * saving where the older data ends in head. Dequeue reads at the read index and follows that wrap
 * once it reaches head. Every header accessor saves and restores the stream position, so it can
 * run between record reads and writes.
 */
using System.IO;

namespace FensaVo.Common.IO.SharedMemory
{
    /// <summary>
    /// 共享内存中的队列
    /// </summary>
    public class MapViewQueue
    {
        #region Field
        private Stream m_Stream;
        private int m_SizePostion = 1;
        private int m_HeadPosition = 5;
        private int m_WritePostion = 9;
        private int m_ReadPosition = 13;
        private int m_NeedReadFromHeadPostion = 17;
        #endregion

        #region Constructor
        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="stream">流</param>
        /// <param name="size">队列可使用的存储大小</param>
        public MapViewQueue(Stream stream, int size)
        {
            m_Stream = stream;
            // A stream whose current byte is 1 counts as already set up. Its header is left
            // untouched and the position is restored.
            var pos = m_Stream.Position;
            byte inited = (byte)(stream.ReadByte());
            if (inited == 1)
            {
                stream.Position = pos;
                return;
            }

            // Fresh layout: marker 1, the given size, head 0, write and read indexes both at 18
            // (an empty queue), and the wrap flag cleared.
            stream.Position = 0;
            stream.WriteByte(1);
            Utility.WriteInt32(size, stream);
            Utility.WriteInt32(0, stream);
            Utility.WriteInt32(m_NeedReadFromHeadPostion + 1, stream);
            Utility.WriteInt32(m_NeedReadFromHeadPostion + 1, stream);
            stream.WriteByte(0);
        }
        #endregion

        #region Method

        /// <summary>
        /// 读取下一个可用命令
        /// </summary>
        /// <returns>可用命令</returns>
        public IRQ_Request Dequeue()
        {
            // 写入已绕回开头：读完绕回前的数据（到 Head）后再从开头读
            if (NeedReadFromHead && GetReadIndex() == GetHead())
            {
                SetReadIndex(m_NeedReadFromHeadPostion + 1);
                // Clearing the flag lets Enqueue wrap again, because Enqueue only wraps while the
                // flag is 0.
                NeedReadFromHead = false;
            }
            var readIndex = GetReadIndex();
            // A read index at or past the size returns default(IRQ_Request), just as an empty
            // queue does when the read and write indexes are equal.
            if (readIndex >= GetSize())
            {
                return default(IRQ_Request);
            }

            var writeIndex = GetWriteIndex();
            if (readIndex == writeIndex)
            {
                return default(IRQ_Request);
            }

            m_Stream.Position = readIndex;
            // The IRQ_Request constructor consumes the record from the stream, so the position
            // after it is the start of the next record.
            var irq = new IRQ_Request(m_Stream);
            SetReadIndex((int)m_Stream.Position);
            return irq;
        }

        /// <summary>
        /// 添加一个命令到队列中
        /// </summary>
        /// <param name="irq">命令</param>
        public void Enqueue(IRQ_Request irq)
        {
            var writeIndex = GetWriteIndex();
            // Wraps at most once per cycle. For example, size 1000, write index 990 and Length 10
            // give 1002 > 1000, so head becomes 990 and writing restarts at 18.
            if (writeIndex + irq.Length + 2 > GetSize() && !NeedReadFromHead)
            {
                NeedReadFromHead = true;
                // 记下绕回前数据的结尾，读取到这里才跳回开头
                SetHead(writeIndex);
                SetWriteIndex(m_NeedReadFromHeadPostion + 1);
                writeIndex = m_NeedReadFromHeadPostion + 1;
            }
            // 绕回后写入位置在读取位置之前，不能覆盖还没读的命令
            if (NeedReadFromHead && writeIndex + irq.Length >= GetReadIndex())
            {
                // After a wrap with the read index at 60, a record of Length 42 written at 18
                // gives 60 >= 60 and is refused. This keeps writes from reaching unread records.
                throw new FileMapIOException("队列已满");
            }

            m_Stream.Position = writeIndex;
            irq.WriteToStream(m_Stream);
            // The position after WriteToStream becomes the next write index, the same rule Dequeue
            // follows for reading.
            SetWriteIndex((int)m_Stream.Position);
        }
        #endregion


        #region Method
        /// <summary>
        /// Zeroes the bytes from begin up to, but not including, end, then puts the position back.
        /// Nothing is written when end &lt;= begin.
        /// </summary>
        internal void ClearRegion(int begin, int end)
        {
            var pos = m_Stream.Position;
            m_Stream.Position = begin;
            for (var i = begin; i < end; i++)
            {
                m_Stream.WriteByte(0);
            }
            m_Stream.Position = pos;
        }

        /// <summary>
        /// 获取队列可用空间大小
        /// </summary>
        internal int GetSize()
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_SizePostion;
            int size = Utility.ReadInt32(m_Stream);
            m_Stream.Position = pos;
            return size;
        }
        /// <summary>
        /// 设置队列可用大小
        /// </summary>
        /// <param name="size">可用大小</param>
        internal void SetSize(int size)
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_SizePostion;
            Utility.WriteInt32(size, m_Stream);
            m_Stream.Position = pos;
        }

        /// <summary>
        /// 获取可读数据的起始位置
        /// </summary>
        internal int GetHead()
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_HeadPosition;
            int head = Utility.ReadInt32(m_Stream);
            m_Stream.Position = pos;
            return head;
        }
        /// <summary>
        /// 设置可读数据的起始位置
        /// </summary>
        /// <param name="head">可读数据的起始位置</param>
        internal void SetHead(int head)
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_HeadPosition;
            Utility.WriteInt32(head, m_Stream);
            m_Stream.Position = pos;
        }

        /// <summary>
        /// 获取写入队列位置
        /// </summary>
        internal int GetWriteIndex()
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_WritePostion;
            int last = Utility.ReadInt32(m_Stream);
            m_Stream.Position = pos;
            return last;
        }
        /// <summary>
        /// 设置写入队列位置
        /// </summary>
        /// <param name="last">写入队列位置</param>
        internal void SetWriteIndex(int last)
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_WritePostion;
            Utility.WriteInt32(last, m_Stream);
            m_Stream.Position = pos;
        }

        /// <summary>
        /// 获取读取位置
        /// </summary>
        internal int GetReadIndex()
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_ReadPosition;
            int readindex = Utility.ReadInt32(m_Stream);
            m_Stream.Position = pos;
            return readindex;
        }
        /// <summary>
        /// 设置读取位置
        /// </summary>
        /// <param name="readindex">读取位置</param>
        internal void SetReadIndex(int readindex)
        {
            var pos = (int)m_Stream.Position;
            m_Stream.Position = m_ReadPosition;
            Utility.WriteInt32(readindex, m_Stream);
            m_Stream.Position = pos;
        }

        /// <summary>
        /// The wrap flag is one byte at offset 17. Any non-zero byte reads as true, and the setter
        /// writes 1 or 0.
        /// </summary>
        internal bool NeedReadFromHead
        {
            get
            {
                var pos = (int)m_Stream.Position;
                m_Stream.Position = m_NeedReadFromHeadPostion;
                bool b = m_Stream.ReadByte()!=0;
                m_Stream.Position = pos;
                return b;
            }
            set
            {
                var pos = (int)m_Stream.Position;
                m_Stream.Position = m_NeedReadFromHeadPostion;
                m_Stream.WriteByte((byte)(value?1:0));
                m_Stream.Position = pos;
            }
        }

        #endregion
    }
}
