/*
 * Constants for a shared-memory layout: offsets, string-state flag bits and sizes. Several members
 * share one value, such as 0 and 16.
 */
namespace FensaVo.Driver
{
	internal enum WriteCmdStrShowType : ushort
	{
		MainHandOffset = 0,
		StrFlagOffset = 16,
		StrFlagNone = 0,//本端无读写字符操作
		StrFlagInWriting = 0x0001,//写状态
		StrFlagInReading = 0x0002,//读状态
		StrFlagReadEnd = 0x0004,//读完毕
		StrFlagWriteEnd = 0x0008,//写完毕
		CmdStr = 0x0010,
		PrintStr = 0x0020,
		CmdStrLen = 4 * 1024,
		MemorySize = 32 * 1024,
	}
}
