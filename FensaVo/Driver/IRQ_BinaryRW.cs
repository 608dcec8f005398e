/*
 * Helpers that decode fixed-size values from a stream or from a raw buffer. The buffer variants
 * share a ref offset, so a caller reads fields back to back and each call moves the offset past
 * what it read. Floats and 64-bit values are built from 32-bit reads, and the length-prefixed
 * readers take their byte count from the data itself.
 */
using System.IO;
using System.Text;
using FensaVo.Common.IO.SharedMemory;

namespace FensaVo.Driver
{
    /// <summary>
    /// 小端读取：从流，或从 byte* 按 offset 读取并前移 offset
    /// </summary>
    internal static unsafe class IRQ_BinaryRW
    {
        #region Stream
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked. A non-positive count before
        /// len bytes means the stream ended and raises EndOfStreamException. A len of 0 gives an
        /// empty array; a negative len throws when the array is allocated.
        /// </summary>
        private static byte[] ReadExact(Stream stream, int len)
        {
            byte[] data = new byte[len];
            int read = 0;
            while (read < len)
            {
                int n = stream.Read(data, read, len - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return data;
        }

        internal static ushort ReadUShort(Stream stream)
        {
            return Utility.ReadUInt16(stream);
        }

        internal static int ReadInt32(Stream stream)
        {
            return Utility.ReadInt32(stream);
        }

        internal static float ReadFloat(Stream stream)
        {
            int v = ReadInt32(stream);
            // Reinterprets the 32-bit pattern as an IEEE float, so 0x3F800000 gives 1.0f.
            return *(float*)&v;
        }

        internal static long ReadLong64(Stream stream)
        {
            uint low = (uint)ReadInt32(stream);
            long high = ReadInt32(stream);
            // The low word comes first. Its uint cast stops sign extension, so low 0xFFFFFFFF and
            // high 1 give 0x1FFFFFFFF.
            return (high << 32) | low;
        }

        internal static byte[] ReadBytes4(Stream stream)
        {
            return ReadExact(stream, ReadInt32(stream));
        }

        internal static string ReadString(Stream stream, int len, Encoding encoding)
        {
            return encoding.GetString(ReadExact(stream, len));
        }
        #endregion

        #region byte*
        internal static ushort ReadUShort(byte* buf, ref int offset)
        {
            // Assembled least significant byte first, whatever the machine's byte order; the
            // caller must ensure buf holds two bytes at offset.
            ushort v = (ushort)(buf[offset] | (buf[offset + 1] << 8));
            offset += 2;
            return v;
        }

        internal static int ReadInt32(byte* buf, ref int offset)
        {
            int v = buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24);
            offset += 4;
            return v;
        }

        internal static float ReadFloat(byte* buf, ref int offset)
        {
            int v = ReadInt32(buf, ref offset);
            return *(float*)&v;
        }

        internal static long ReadLong64(byte* buf, ref int offset)
        {
            uint low = (uint)ReadInt32(buf, ref offset);
            long high = ReadInt32(buf, ref offset);
            return (high << 32) | low;
        }

        internal static byte[] ReadBytes(byte* buf, ref int offset, int len)
        {
            byte[] data = new byte[len];
            for (int i = 0; i < len; i++)
                data[i] = buf[offset + i];
            offset += len;
            return data;
        }

        internal static string ReadString2(byte* buf, ref int offset, Encoding encoding)
        {
            // Arguments are evaluated left to right, so the ushort length is read and offset
            // advanced before ReadBytes runs; a string thus takes 2 plus its byte count.
            return encoding.GetString(ReadBytes(buf, ref offset, ReadUShort(buf, ref offset)));
        }
        #endregion
    }
}
