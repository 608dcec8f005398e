/*
 * Declares kernel32 entry points, called directly through P/Invoke, for opening a file, creating
 * or opening a named file mapping, mapping, flushing and unmapping views, and closing handles.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace FensaVo.Common.IO.SharedMemory
{
    internal class Win32MapApis
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFile
        (String lpFileName, Int32 dwDesiredAccess, Int32 dwShareMode, IntPtr lpSecurityAttributes, Int32
        dwCreationDisposition, Int32 dwFlagsAndAttributes, IntPtr hTemplateFile);
        [DllImport("kernel32", SetLastError = true,  CharSet = CharSet.Auto)]
        public static extern IntPtr CreateFileMapping
        (IntPtr hFile, IntPtr lpAttributes, Int32 flProtect, Int32 dwMaximumSizeLow, Int32 dwMaximumSizeHigh,String lpName);
        /// <summary>
        /// Writes the dirty pages of a mapped view back to disk; a byte count of zero flushes to
        /// the end of the view.
        /// </summary>
        [DllImport("kernel32", SetLastError=true)]
        public static extern Boolean FlushViewOfFile (IntPtr lpBaseAddress, Int32 dwNumBytesToFlush);
        /// <summary>
        /// Returns the view's base address, or zero on failure; the byte count is pointer-sized,
        /// and zero maps to the end of the mapping.
        /// </summary>
        [DllImport("kernel32", SetLastError=true)]
        public static extern IntPtr MapViewOfFile
        (IntPtr hFileMappingObject, Int32 dwDesiredAccess, Int32 dwFileOffsetHigh,Int32 dwFileOffsetLow, IntPtr dwNumBytesToMap);
        [DllImport("kernel32",  SetLastError = true, CharSet = CharSet.Auto)]
        public static extern IntPtr OpenFileMapping (Int32 dwDesiredAccess, Boolean bInheritHandle,String lpName);
        [DllImport("kernel32", SetLastError=true)]
        public static extern Boolean UnmapViewOfFile (IntPtr lpBaseAddress);
        /// <summary>
        /// Closes the handles returned by CreateFile, CreateFileMapping and OpenFileMapping.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr handle);
        [DllImport("kernel32.dll")]
        public static extern UInt32 GetLastError();

    }

   
}
