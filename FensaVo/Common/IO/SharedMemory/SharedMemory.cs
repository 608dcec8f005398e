/*
 * Access-right and page-protection flag values for mapping shared memory. MapProtection is a Flags
 * enum, so section attributes can be combined with a page protection.
 */
using Microsoft.Win32.SafeHandles;
using System;

namespace FensaVo.Common.IO.SharedMemory
{
	public enum MapAccess
	{
		FileMapCopy = 0x0001,
		FileMapWrite = 0x0002,
		FileMapRead = 0x0004,
		FileMapAllAccess = 0x001f
	}
	[Flags]
	public enum MapProtection : int
	{
		PageNone = 0x0,
		PageReadOnly = 0x02,
		PageReadWrite = 0x04,
		PageWriteCopy = 0x08,
		SecImage = 0x1000000,
		SecReserve = 0x4000000,
		SecCommit = 0x8000000,
		SecNoCache = 0x10000000,
	}
}
