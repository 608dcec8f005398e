/*
 * Writes and reads 16- and 32-bit integers on a stream as little-endian bytes, least significant
 * byte first. The write methods return the number of bytes they wrote.
 */
using System;
using System.IO;

namespace FensaVo.Common.IO.SharedMemory
{
    public static class Utility
    {
        public static int WriteUInt16(ushort data, Stream stream)
        {
            // 0x1234 is written as 0x34 and then 0x12.
            byte b0 = (byte)(data & 0xFF);
            byte b1 = (byte)((data & 0xFF00) >> 8);
            stream.WriteByte(b0);
            stream.WriteByte(b1);
            return 2;
        }

        public static ushort ReadUInt16(Stream stream)
        {
            byte b0 = (byte)stream.ReadByte();
            byte b1 = (byte)stream.ReadByte();
            ushort rtn = (ushort)((b1 << 8) + b0);
            return rtn;
        }

        public static int WriteInt32(Int32 data, Stream stream)
        {
            byte b0 = (byte)(data & 0xFF);
            byte b1 = (byte)((data & 0xFF00) >> 8);
            byte b2 = (byte)((data & 0xFF0000) >> 16);
            byte b3 = (byte)((data & 0xFF000000) >> 24);
            stream.WriteByte(b0);
            stream.WriteByte(b1);
            stream.WriteByte(b2);
            stream.WriteByte(b3);
            return 4;
        }

        public static Int32 ReadInt32(Stream stream)
        {
            byte b0 = (byte)stream.ReadByte();
            byte b1 = (byte)stream.ReadByte();
            byte b2 = (byte)stream.ReadByte();
            byte b3 = (byte)stream.ReadByte();
            // Rebuilds the four bytes in the order WriteInt32 wrote them, so a value written and
            // then read at the same position comes back unchanged.
            Int32 rtn = (Int32)((b3 << 24) + (b2 << 16) + (b1 << 8) + b0);
            return rtn;
        }
    }
    
}
