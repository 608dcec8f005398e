/*
 * Holds an empty hook that takes a packet direction, a byte pointer and an offset.
 */
using FensaVo.Network;

namespace FensaVo.Driver
{
    /// <summary>
    /// 协议帮助类
    /// </summary>
    internal unsafe static  class DebugHelp
    {
        internal static void Out(bool toserver, byte* buf, int offset)
        {
        }
    }
}
