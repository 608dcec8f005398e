/*
 * Holds bytes in one contiguous buffer that is read from the front and appended at the back, with
 * typed writers and length-prefixed string and byte readers. Positions are relative to
 * m_internalOffset inside InternalBuffer, and m_Length stays equal to the write position minus the
 * read position. Every append goes through HaveSequnceSpace, which returns an absolute address.
 * When the tail is too short it compacts unread bytes to the front, and it returns -1 rather than
 * growing; Resize grows explicitly. Reads advance the read position, and CheckEmpty rewinds both
 * positions once they meet. Owned buffers stay pinned for BufferPtr.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace FensaVo.Network
{
    public class ByteQueue
    {
        /// <summary>
        /// Scratch array of 255 bytes, created lazily by EnsureBuffer, that the fixed-size readers
        /// and ReadString1 decode from; each read overwrites it.
        /// </summary>
        private byte[] m_buffer;
        /// <summary>
        /// Start of this queue's region inside InternalBuffer; it is nonzero only through the
        /// wrapping constructor, and Resize sets it back to 0.
        /// </summary>
        private int m_internalOffset;
        private bool m_externalBuffer;
        /// <summary>
        /// Read and write positions are relative to m_internalOffset; the unread data is the range
        /// between them.
        /// </summary>
        private int m_ReadPosition;
        private int m_WritePosition;
        private int m_Tail;
        public int BufferSize;
        public int MaxUse;
        /// <summary>
        /// Bytes added to BufferSize by each Resize call.
        /// </summary>
        public int ResizeCapacity = 4096;
        public bool Dbg_GetPacket = true;
        public byte[] InternalBuffer;
        /// <summary>
        /// Address of the pinned owned buffer; it stays zero for a wrapped external buffer, and
        /// Resize replaces it.
        /// </summary>
        public IntPtr BufferPtr;
        private GCHandle m_GCHandle;

        /// <summary>
        /// Count of unread bytes, kept equal to the write position minus the read position.
        /// </summary>
        private int m_Length;
        public int ResizeCount;
        private int m_DbgEmptyCount = 0;
        private int m_DbgPrevReadOffset;
        private int m_DbgPrevWriteOffset;

        /// <summary>
        /// Allocates and pins a buffer of the given size so that BufferPtr keeps a fixed address
        /// for native code.
        /// </summary>
        public ByteQueue(int size, bool fake)
        {
            InternalBuffer = new byte[size];
            this.BufferSize = size;
            m_GCHandle = GCHandle.Alloc(this.InternalBuffer, GCHandleType.Pinned);
            BufferPtr = m_GCHandle.AddrOfPinnedObject();
        }

        /// <summary>
        /// Wraps size bytes of a caller's array starting at offset, without pinning or copying, so
        /// BufferPtr stays zero and Resize does nothing.
        /// </summary>
        public ByteQueue(byte[] buf, int offset, int size, bool fake)
        {
            InternalBuffer = buf;
            this.BufferSize = size;
            m_internalOffset = offset;
            this.m_externalBuffer = true;
        }
        /// <summary>
        /// Releases the pin; suppressing finalization keeps the finalizer from repeating the same
        /// check.
        /// </summary>
        public void Dispose()
        {
            if (m_GCHandle.IsAllocated)
                m_GCHandle.Free();
            GC.SuppressFinalize(this);
        }
        ~ByteQueue()
        {
            if (m_GCHandle.IsAllocated)
                m_GCHandle.Free();
        }
        public int ReadPosition
        {
            get
            {
                return m_ReadPosition;
            }
        }

        public int WritePosition
        {
            get
            {
                return m_WritePosition;
            }
        }

        /// <summary>
        /// Absolute index into InternalBuffer where the next write would land, for callers that
        /// write into the array directly.
        /// </summary>
        public int WritePosition_Abs
        {
            get
            {
                return m_WritePosition + m_internalOffset;
            }
        }

        public int Length
        {
            get { return m_Length; }
        }

        /// <summary>
        /// Returns the absolute index where size contiguous bytes can be written, or -1. The tail
        /// test is strict, so with BufferSize 16 and write position 12, a 4-byte write falls
        /// through to compaction. Example: with read 10, write 14, length 4 and size 4, 18 is not
        /// below 16, but the free space of 12 exceeds 4. The 4 unread bytes therefore move to the
        /// front, read becomes 0, write becomes 4, and m_internalOffset+4 is returned. The buffer
        /// is never grown here.
        /// </summary>
        public int HaveSequnceSpace(int size)
        {
            // An empty queue is rewound first, so a write as large as the buffer allows can start
            // at the front.
            CheckEmpty();
            if (m_WritePosition + size < BufferSize)
                return m_WritePosition + m_internalOffset;
            if (BufferSize - m_Length > size)
            {
                System.Diagnostics.Trace.Assert(m_Length == m_WritePosition - m_ReadPosition);
                // Compaction shifts the unread bytes, so absolute addresses or Relpace offsets
                // taken earlier no longer point at the same data.
                Buffer.BlockCopy(InternalBuffer, m_ReadPosition + m_internalOffset, InternalBuffer, m_internalOffset, m_Length);
                m_ReadPosition = 0;
                m_WritePosition = m_Length;
                return m_WritePosition + m_internalOffset;
            }
            return -1;
        }

        public bool WillFull(int size)
        {
            return HaveSequnceSpace(size) < 0;
        }

        /// <summary>
        /// Moves size bytes into target's contiguous space and returns size. It returns 0, with
        /// nothing consumed, when target has no room, and throws if this queue holds fewer than
        /// size bytes.
        /// </summary>
        public int CopyTo(ByteQueue target, int size)
        {
            if (Length < size)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经为不够" + size.ToString());
            int writeAddr = target.HaveSequnceSpace(size);
            if (writeAddr < 0)
                return 0;
            Buffer.BlockCopy(InternalBuffer, m_ReadPosition + m_internalOffset, target.InternalBuffer, writeAddr, size);
            // Commits the bytes copied at the absolute address into target's write position and
            // length.
            target.WriteDataInOutSide(writeAddr, size);
            m_ReadPosition += size;
            m_Length -= size;
            CheckEmpty();
            return size;
        }

        /// <summary>
        /// 重置
        /// </summary>
        public void Reset()
        {
            // Clears only the positions, counters and length; BufferSize, the buffer contents and
            // any pin are kept.
            m_ReadPosition = 0;
            m_WritePosition = 0;
            ResizeCount = 0;
            m_Tail = 0;
            m_Length = 0;
        }

        /// <summary>
        /// Grows an owned buffer by ResizeCapacity, for example from 8192 to 12288 with the
        /// default, copying only the unread bytes to index 0; wrapped buffers are left unchanged.
        /// </summary>
        public void Resize()
        {
            if (m_externalBuffer)
                return;
            int newSize = BufferSize + ResizeCapacity;
            byte[] newBuf = new byte[newSize];
            Buffer.BlockCopy(InternalBuffer, m_ReadPosition + m_internalOffset, newBuf, 0, m_Length);
            m_Tail = 0;
            m_internalOffset = 0;
            m_ReadPosition = 0;
            m_WritePosition = m_Length;
            BufferSize = newSize;
            // The old pin is freed before the new array is pinned, so BufferPtr changes and
            // earlier copies of it no longer point at this queue's data.
            m_GCHandle.Free();
            this.InternalBuffer = newBuf;
            m_GCHandle = GCHandle.Alloc(this.InternalBuffer, GCHandleType.Pinned);
            BufferPtr = m_GCHandle.AddrOfPinnedObject();
            ResizeCount++;
        }

        /// <summary>
        /// Appends size bytes from value starting at offset; when HaveSequnceSpace finds no room it
        /// returns false and writes nothing.
        /// </summary>
        public bool Write(byte[] value, int offset, int size)
        {
            if (value == null)
                throw new ArgumentNullException("value");
            int writeAddr = HaveSequnceSpace(size);
            if (writeAddr < 0)
                return false;
            Buffer.BlockCopy(value, offset
                , InternalBuffer, writeAddr, size);
            m_WritePosition += size;
            m_Length += size;
            return true;
        }

        public unsafe bool Write(byte* value, int size)
        {
            if (value == (byte*)0)
                throw new ArgumentNullException("data");
            int writeAddr = HaveSequnceSpace(size);
            if (writeAddr < 0)
                return false;
            Marshal.Copy(new IntPtr(value), InternalBuffer, writeAddr, size);
            m_WritePosition += size;
            m_Length += size;
            return true;
        }
        /// <summary>
        /// Stores the value through a pointer, so the bytes land in machine byte order, the same
        /// order BitConverter uses in the Read and Peek methods.
        /// </summary>
        public unsafe bool Write(long value)
        {
            int needsize = sizeof(long);
            int writeAddr = HaveSequnceSpace(needsize);
            if (writeAddr < 0)
                return false;
            fixed (byte* data = &InternalBuffer[writeAddr])
            {
                *(long*)data = value;
            }
            m_WritePosition += needsize;
            m_Length += needsize;
            return true;
        }

        public unsafe bool Write(int value)
        {
            int needsize = sizeof(int);
            int writeAddr = HaveSequnceSpace(needsize);
            if (writeAddr < 0)
                return false;
            fixed (byte* data = &InternalBuffer[writeAddr])
            {
                *(int*)data = value;
            }
            m_WritePosition += needsize;
            m_Length += needsize;
            return true;
        }

        /// <summary>
        /// Overwrites 4 bytes at offset, measured from the region start rather than the read
        /// position, and leaves positions and length unchanged because the write position is
        /// restored before returning.
        /// </summary>
        public unsafe bool Relpace(int value, int offset)
        {
            int oldWrite = m_WritePosition;
            m_WritePosition = offset;
            int writeAddr = m_internalOffset + offset;
            fixed (byte* data = &InternalBuffer[writeAddr])
            {
                *(int*)data = value;
            }
            m_WritePosition = oldWrite;
            return true;
        }

        /// <summary>
        /// Works like the int overload but stores the 2-byte bit pattern of the value.
        /// </summary>
        public unsafe bool Relpace(ushort value, int offset)
        {
            int oldWrite = m_WritePosition;
            m_WritePosition = offset;
            int writeAddr = m_internalOffset + offset;
            fixed (byte* data = &InternalBuffer[writeAddr])
            {
                *(short*)data = (short)value;
            }
            m_WritePosition = oldWrite;
            return true;
        }

        public unsafe bool Write(short value)
        {
            int needsize = sizeof(short);
            int writeAddr = HaveSequnceSpace(needsize);
            if (writeAddr < 0)
                return false;
            fixed (byte* data = &InternalBuffer[writeAddr])
            {
                *(short*)data = value;
            }
            m_WritePosition += needsize;
            m_Length += needsize;
            return true;
        }

        public bool Write(ushort value)
        {
            return Write((short)value);
        }

        /// <summary>
        /// Writes the float's raw 4-byte bit pattern through the int overload, and ReadFloat
        /// decodes it back.
        /// </summary>
        public unsafe bool Write(float value)
        {
            return Write(*(int*)&value);
        }

        /// <summary>
        /// Writes 1 or 0; ReadBool treats only 1 as true.
        /// </summary>
        public bool Write(bool value)
        {
            return Write((byte)(value ? 1 : 0));
        }

        public bool Write(byte value)
        {
            int needsize = sizeof(byte);
            int writeAddr = HaveSequnceSpace(needsize);
            if (writeAddr < 0)
                return false;

            InternalBuffer[writeAddr] = value;
            m_WritePosition += needsize;
            m_Length += needsize;
            return true;
        }

        /// <summary>
        /// Appends the UTF-8 bytes with no length prefix, so the reader must know the length in
        /// advance; null or empty strings throw.
        /// </summary>
        public bool Write(String value)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");
            byte[] buf = Encoding.UTF8.GetBytes(value);
            return Write(buf, 0, buf.Length);
        }

        public bool Write(String value, Encoding encoding)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");
            byte[] buf = encoding.GetBytes(value);
            return Write(buf, 0, buf.Length);
        }

        public bool WriteString1(String value)
        {
            return WriteString1(value, Encoding.UTF8);
        }
        public bool WriteString2(String value)
        {
            return WriteString2(value, Encoding.UTF8);
        }

        /// <summary>
        /// Writes a one-byte length and then the encoded bytes; the length is cast to byte, so only
        /// strings of up to 255 bytes round-trip through ReadString1. The &amp;&amp; skips the body
        /// when the prefix does not fit.
        /// </summary>
        public bool WriteString1(String value, Encoding encoding)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");
            byte[] buf = encoding.GetBytes(value);
            return Write((byte)buf.Length) && Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Works like WriteString1 but with a two-byte length prefix in machine byte order,
        /// matching ReadString2.
        /// </summary>
        public bool WriteString2(String value, Encoding encoding)
        {
            if (String.IsNullOrEmpty(value))
                throw new ArgumentNullException("value");
            byte[] buf = encoding.GetBytes(value);
            return Write((ushort)buf.Length) && Write(buf, 0, buf.Length);
        }

        /// <summary>
        /// Commits size bytes written into InternalBuffer by other code. m_Tail is only ever set to
        /// 0 in this class, so the write position becomes size, which assumes the data was written
        /// from the region start.
        /// </summary>
        public void WriteDataInOutSide(int size)
        {
            if (m_Tail == 0)
                m_WritePosition = size;
            else
                m_WritePosition += size;
            m_Length += size;
        }

        /// <summary>
        /// Converts an absolute address from HaveSequnceSpace back to a relative position just past
        /// the new bytes, and adds them to the length.
        /// </summary>
        public void WriteDataInOutSide(int writeAddr, int size)
        {
            m_WritePosition = writeAddr - m_internalOffset + size;
            m_Length += size;
        }

        /// <summary>
        /// Copies up to size bytes and returns the count, for example 3 when only 3 are queued and
        /// 5 are asked for; returns 0 on an empty queue.
        /// </summary>
        public int ReadBytes(byte[] buf, int offset, int size)
        {
            if (m_Length == 0)
                return 0;
            int readsize = size;
            if (m_Length < size)
                readsize = m_Length;
            Buffer.BlockCopy(InternalBuffer, m_ReadPosition + m_internalOffset, buf, offset, readsize);
            m_ReadPosition += readsize;
            m_Length -= readsize;
            CheckEmpty();
            return readsize;
        }

        /// <summary>
        /// Copies size bytes starting srcOffset past the read position without consuming them. It
        /// throws ArgumentException when srcOffset+size exceeds Length and returns 0 on an empty
        /// queue.
        /// </summary>
        public int PeekBytes(int srcOffset, byte[] buf, int offset, int size)
        {
            if (m_Length == 0)
                return 0;
            int readsize = size;
            if (m_Length < size + srcOffset)
                throw new ArgumentException("当前尺寸不够.Len:" + m_Length.ToString() + " srcoffset:" + srcOffset.ToString() + " size:" + size.ToString());
            System.Buffer.BlockCopy(InternalBuffer, m_ReadPosition + srcOffset + m_internalOffset, buf, offset, readsize);
            return readsize;
        }

        /// <summary>
        /// Once everything written has been read, rewinds both positions to 0 so the next write
        /// uses the buffer from its start.
        /// </summary>
        private void CheckEmpty()
        {
            if (m_ReadPosition == m_WritePosition)
            {
                {
                    m_ReadPosition = 0;
                    m_WritePosition = 0;
                    this.m_Length = 0;
                    m_DbgEmptyCount++;
                }
            }
        }

        /// <summary>
        /// Reads a one-byte length and then that many bytes, which always fit the 255-byte scratch
        /// buffer; if fewer bytes are queued, the shorter string is returned.
        /// </summary>
        public string ReadString1(Encoding encoding)
        {
            byte length = ReadByte();
            if (length == 0)
                return String.Empty;
            EnsureBuffer();
            int readSize = ReadBytes(this.m_buffer, 0, length);
            if (readSize > 0)
            {
                return encoding.GetString(m_buffer, 0, readSize);
            }
            return String.Empty;
        }


        private void EnsureBuffer()
        {
            if (m_buffer == null)
                m_buffer = new byte[255];
        }

        /// <summary>
        /// Reads a two-byte length and decodes that many bytes into a fresh array, because the
        /// length can exceed the scratch buffer.
        /// </summary>
        public string ReadString2(Encoding encoding)
        {
            ushort length = ReadUShort();
            if (length == 0)
                return String.Empty;
            byte[] buf = new byte[length];
            int readSize = ReadBytes(buf, 0, length);
            if (readSize > 0)
            {
                return encoding.GetString(buf, 0, readSize);
            }
            return String.Empty;
        }

        /// <summary>
        /// Throws on an empty queue, so a queued byte is always copied before the scratch buffer is
        /// read.
        /// </summary>
        public byte ReadByte()
        {
            if (Length == 0)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经为0");
            EnsureBuffer();
            int readSize = ReadBytes(m_buffer, 0, 1);
            if (readSize > 0)
                return m_buffer[0];
            return 0;
        }

        public bool ReadBool()
        {
            if (ReadByte() == 1)
                return true;
            return false;
        }

        /// <summary>
        /// Returns null for a zero length or an empty queue. When fewer than len bytes are queued,
        /// the array still has len elements and its unfilled end stays zero.
        /// </summary>
        public byte[] ReadBytes(int len)
        {
            if (len == 0)
                return null;
            if (Length == 0)
                return null;
            byte[] result = new byte[len];
            ReadBytes(result, 0, len);
            return result;
        }

        public byte[] ReadBytes1()
        {
            byte length = ReadByte();
            return ReadBytes(length);
        }

        /// <summary>
        /// Checks only that buf has room for the prefixed length; the copy takes whatever is
        /// queued, up to that length.
        /// </summary>
        public void ReadBytes1(byte[] buf, int offset)
        {
            byte length = ReadByte();
            if (buf.Length < offset + length)
                throw new ArgumentOutOfRangeException(String.Format("ReadBytes1 total:{0} offset:{1} len:{2}", buf.Length, offset, length));
            ReadBytes(buf, offset, length);
        }

        public byte[] ReadBytes2()
        {
            ushort length = ReadUShort();
            return ReadBytes(length);
        }

        /// <summary>
        /// Unlike the one-byte variant, this also throws when the queue holds fewer bytes than the
        /// two-byte length, after the length itself has been consumed.
        /// </summary>
        public void ReadBytes2(byte[] buf, int offset)
        {
            ushort length = ReadUShort();
            if (buf.Length < offset + length)
                throw new ArgumentOutOfRangeException(String.Format("ReadBytes1 total:{0} offset:{1} len:{2}", buf.Length, offset, length));
            if (m_Length < length)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经不够" + length.ToString());
            ReadBytes(buf, offset, length);
        }

        /// <summary>
        /// The length check guarantees a full 2-byte read, and BitConverter decodes it in machine
        /// order as Write(short) stored it; the other fixed-size readers follow the same pattern.
        /// </summary>
        public unsafe ushort ReadUShort()
        {
            if (Length < sizeof(ushort))
                throw new ArgumentOutOfRangeException("byteQueue的长度已经不够" + sizeof(ushort).ToString());
            EnsureBuffer();
            int readSize = ReadBytes(m_buffer, 0, sizeof(ushort));

            if (readSize > 0)
                return BitConverter.ToUInt16(m_buffer, 0);
            return 0;
        }

        public unsafe float ReadFloat()
        {
            if (Length < sizeof(float))
                throw new ArgumentOutOfRangeException("byteQueue的长度已经不够" + sizeof(float).ToString());
            EnsureBuffer();
            int readSize = ReadBytes(m_buffer, 0, sizeof(float));

            if (readSize > 0)
                return BitConverter.ToSingle(m_buffer, 0);
            return 0;
        }

        public unsafe Int32 ReadInt32()
        {
            if (Length < sizeof(Int32))
                throw new ArgumentOutOfRangeException("byteQueue的长度已经不够" + sizeof(Int32).ToString());
            EnsureBuffer();
            int readSize = ReadBytes(m_buffer, 0, sizeof(Int32));

            if (readSize > 0)
                return BitConverter.ToInt32(m_buffer, 0);
            return 0;
        }

        public long ReadLong64()
        {
            if (Length < sizeof(long))
                throw new ArgumentOutOfRangeException("byteQueue的长度已经不够" + sizeof(long).ToString());
            EnsureBuffer();
            int readSize = ReadBytes(m_buffer, 0, sizeof(long));

            if (readSize > 0)
                return BitConverter.ToInt64(m_buffer, 0);
            return 0;
        }

        /// <summary>
        /// 随机查看内容, 以便studpacket
        /// </summary>
        /// <returns></returns>
        public unsafe ushort PeekUshort(int peekOffset)
        {
            // peekOffset counts from the read position; PeekBytes throws when peekOffset plus 2
            // exceeds Length, for example with Length 3 and peekOffset 2.
            if (Length == 0)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经为0");
            EnsureBuffer();
            int readSize = PeekBytes(peekOffset, m_buffer, 0, sizeof(ushort));

            if (readSize > 0)
                return BitConverter.ToUInt16(m_buffer, 0);
            return 0;
        }
        public unsafe float PeekFloat(int peekOffset)
        {
            // Unlike the other Peek methods, this one throws a plain Exception when the queue is
            // empty.
            if (Length == 0)
                throw new Exception("byteQueue的长度已经为0");
            EnsureBuffer();
            int readSize = PeekBytes(peekOffset, m_buffer, 0, sizeof(float));

            if (readSize > 0)
                return BitConverter.ToSingle(m_buffer, 0);
            return 0;
        }

        /// <summary>
        /// Example: with Length 6, PeekInt32(2) reads bytes 2 to 5 past the read position, while
        /// PeekInt32(4) throws because 8 exceeds 6.
        /// </summary>
        public unsafe Int32 PeekInt32(int peekOffset)
        {
            if (Length == 0)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经为0");
            EnsureBuffer();
            int readSize = PeekBytes(peekOffset, m_buffer, 0, sizeof(Int32));

            if (readSize > 0)
                return BitConverter.ToInt32(m_buffer, 0);
            return 0;
        }

        public long PeekLong64(int peekOffset)
        {
            if (Length == 0)
                throw new ArgumentOutOfRangeException("byteQueue的长度已经为0");
            EnsureBuffer();
            int readSize = PeekBytes(peekOffset, m_buffer, 0, sizeof(long));

            if (readSize > 0)
                return BitConverter.ToInt64(m_buffer, 0);
            return 0;
        }

        /// <summary>
        /// 跳掉指定数量的数据
        /// </summary>
        public void SkipBytes(int bytes)
        {
            // Skipping more than is queued throws; skipping exactly Length empties the queue and
            // rewinds it.
            if (m_Length < bytes)
                throw new ArgumentOutOfRangeException("byteQueue的长度比参数:" + bytes.ToString() + "小");
            m_ReadPosition += bytes;
            m_Length -= bytes;
            CheckEmpty();
        }

        public void ReadCryptBytes(int needLen, ref byte[] cryptBuf, int cryptBufOffset)
        {
        }

        /// <summary>
        /// Diagnostic summary of the address, size, positions, tail and length.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ByteQueue Addr:{0} Size:{1} Read:{2} Write:{3} Tail:{4} Len:{5}"
                , BufferPtr.ToString(), BufferSize, m_ReadPosition, m_WritePosition
                , m_Tail, m_Length);
        }
    }
}
