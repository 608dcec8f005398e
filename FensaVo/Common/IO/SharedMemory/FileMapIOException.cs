/*
 * An IOException that can carry an integer error code. Only the int constructor stores that code;
 * the two message constructors leave it at 0. A non-zero code is appended to the message text.
 */
using System;
using System.IO;

namespace FensaVo.Common.IO.SharedMemory
{
    /// <summary>
    /// 共享内存管理可以产生的异常
    /// </summary>
    public class FileMapIOException : IOException
    {
        /// <summary>
        /// 本次异常对应的Win32返回值
        /// </summary>
        public int Win32ErrorCode { get { return m_win32Error; } }

        private int m_win32Error;


        /// <summary>
        /// When the code is 0, the base message is returned unchanged. A code of 5 with base text
        /// "X" gives "X (5)".
        /// </summary>
        public override string Message
        {
            get
            {
                if (Win32ErrorCode != 0)
                {
                    return base.Message + " (" + Win32ErrorCode + ")";
                }
                return base.Message;
            }
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="error">对应的Win32返回值</param>
        public FileMapIOException(int error)
        {
            m_win32Error = error;
        }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="message">异常信息</param>
        public FileMapIOException(string message) : base(message) { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="message">异常信息</param>
        /// <param name="innerException">异常</param>
        public FileMapIOException(string message, Exception innerException) : base(message, innerException) { }
    }
}
