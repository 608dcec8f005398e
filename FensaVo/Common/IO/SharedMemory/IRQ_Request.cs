/*
 * One command record read from or written to a stream: a 16-bit command id, a 16-bit argument
 * length, then the argument bytes, using Utility's 16-bit helpers.
 */
using System.IO;

namespace FensaVo.Common.IO.SharedMemory
{
    /// <summary>
    /// 共享内存中的一条命令：命令号、参数长度、参数
    /// </summary>
    public struct IRQ_Request
    {
        public ushort CmdID;
        public byte[] Args;

        public IRQ_Request(ushort cmdId, byte[] args)
        {
            CmdID = cmdId;
            Args = args ?? new byte[0];
        }

        public IRQ_Request(Stream stream)
        {
            CmdID = Utility.ReadUInt16(stream);
            Args = new byte[Utility.ReadUInt16(stream)];
            stream.Read(Args, 0, Args.Length);
        }

        public int Length
        {
            // Four header bytes plus the arguments, so a 10-byte Args gives 14.
            get { return 4 + (Args == null ? 0 : Args.Length); }
        }

        public void WriteToStream(Stream stream)
        {
            Utility.WriteUInt16(CmdID, stream);
            Utility.WriteUInt16((ushort)Args.Length, stream);
            stream.Write(Args, 0, Args.Length);
        }
    }
}
