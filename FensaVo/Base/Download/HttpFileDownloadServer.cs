/*
 * Streams a file to an HTTP client with asynchronous reads and writes, and supports resumed
 * downloads through the Range and If-Match headers. ProcessRequest sets a per-chunk pause from how
 * many downloads are running. It then sends headers for a full (200) or partial (206) reply,
 * starts reading the file and blocks on m_Wait. Each finished read starts a write of the same
 * buffer, and each finished write starts the next read. This goes on until the file ends, the
 * client disconnects or an error occurs, and each of these exits sets m_Wait. An instance serves
 * one request, since ProcessRequest closes its wait handle.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using FensaVo.Base.Log;
using FensaVo.Base.Utility;
using System.Web.UI;

namespace FensaVo.Base.Download
{
    public class HttpFileDownloadServer
    {
        /// <summary>
        /// Signalled when the transfer ends for any reason. ProcessRequest waits on it, so every
        /// path that stops the read/write chain must set it or the request thread stays blocked.
        /// </summary>
        private AutoResetEvent m_Wait = new AutoResetEvent(false);

        /// <summary>
        /// Set true only when a read returns 0 bytes, meaning the whole file was written out.
        /// </summary>
        private bool m_Success = false;
        private bool m_Counted = false;
        /// <summary>
        /// These static fields are shared by all instances. A request that sets LIMITSPEED and
        /// SLEEP changes the pause every running transfer uses on its next chunk.
        /// </summary>
        static int LIMITSPEED = 1024 * 256;
        static int SLEEP = 0;
        static int InDownloadCount = 0;
        /// <summary>
        /// Thresholds on InDownloadCount: below 10 there is no pause, from 10 to 19 the target is
        /// 256 KB/s, and from 20 up it is 128 KB/s.
        /// </summary>
        static readonly int NOLIMIT = 10;
        static readonly int LIMIT256 = 20;

        static readonly int m_BufSize = 1024 * 32;

        private byte[] m_Buf = new byte[m_BufSize];

        internal class StateObject
        {
            internal HttpContext Http;
            /// <summary>
            /// Holds the open file Stream, which the callbacks cast back with "as Stream".
            /// </summary>
            internal object Context;
            internal int Offset;
            internal byte[] Buf;

            internal StateObject(HttpContext http, object context, byte[] buf)
            {
                Http = http;
                Context = context;
                Buf = buf;
            }
        }

        public bool ProcessRequest(HttpContext context, string file)
        {
            if (InDownloadCount < NOLIMIT)
            {
                SLEEP = 0;
            }
            else if (InDownloadCount < LIMIT256)
            {
                LIMITSPEED = 256 * 1024;
                // The pause per chunk makes one 32 KB buffer per interval match the target. Here
                // that is 1000 × 32768 / 262144 = 125 ms, and 250 ms at 128 KB/s below.
                SLEEP = (int)Math.Ceiling(1000.0 * m_BufSize / LIMITSPEED);
            }
            else
            {
                LIMITSPEED = 128 * 1024;
                SLEEP = (int)Math.Ceiling(1000.0 * m_BufSize / LIMITSPEED);
            }

            try
            {
                string range = context.Request.Headers["Range"];

                if (string.IsNullOrEmpty(range))
                {
                    FirstDownloadRequest(context, file);
                }
                else
                {
                    ContinueDownloadRequest(context, file);
                }

                // The transfer runs on the asynchronous I/O callbacks, so this thread waits here
                // until a callback or an error path sets the event.
                m_Wait.WaitOne();
            }
            finally
            {
                m_Wait.Close();
                
                // The count only rises once the file stream is open, so only a request that counted
                // itself in takes itself out.
                if (m_Counted)
                {
                    Interlocked.Decrement(ref InDownloadCount);
                }
            }

            return m_Success;
        }
        private void ContinueDownloadRequest(HttpContext context, string file)
        {
            string range = context.Request.Headers["Range"];
            string ifMatch = context.Request.Headers["If-Match"];

            // A resume is honoured only when both headers are present and If-Match equals the
            // current ETag, ignoring case. Otherwise the whole file is sent with status 200, so a
            // changed file is never resumed from an old offset.
            if (string.IsNullOrEmpty(range) ||
                string.IsNullOrEmpty(ifMatch) ||
                GetETag(file).ToLower() != ifMatch.ToLower())
            {
                FirstDownloadRequest(context, file);
                return;
            }

            long startPos = GetRange(range);

            ContinueSendFile(context, file, startPos);

        }
        private void ContinueSendFile(HttpContext context, string file, long startPos)
        {
            try
            {
                context.Response.Clear();

                FileInfo file_info = new FileInfo(file);
                long size = file_info.Length;
                if (startPos < 0)
                {
                    // "bytes=-500" asks for the last 500 bytes.
                    startPos = Math.Max(0, size + startPos);
                }

                context.Response.StatusCode = 206;
                context.Response.ContentType = "application/octet-stream";
                // This is the length of the tail from startPos to the end; for example, size 1000
                // with startPos 200 gives 800.
                context.Response.AddHeader("Content-Length", (size - startPos).ToString());

                context.Response.AddHeader("Accept-Ranges", "bytes");
                context.Response.AddHeader("ETag", GetETag(file));
                context.Response.AddHeader("Content-Range", CreateContentRange(size, startPos));

                SendFile(context, file, startPos);
            }
            catch
            {
                m_Wait.Set();
            }
        }
        private void SendFile(HttpContext context, string file, long startPos)
        {
            try
            {
                // Opened for asynchronous I/O with a chunk-sized buffer. FileShare.Read lets other
                // downloads read the same file at the same time.
                FileStream file_stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, m_BufSize, true);

                SendFile(context, file_stream, startPos);
            }
            catch
            {
                m_Wait.Set();
            }
        }
        private void SendFile(HttpContext context, Stream stream, long startPos)
        {
            // The count rises before the read starts, and m_Counted records this so the finally
            // block in ProcessRequest decrements exactly once for this request.
            Interlocked.Increment(ref InDownloadCount);
            m_Counted = true;
            
            try
            {
                stream.Position = startPos;

                byte[] buf = new byte[m_BufSize];

                stream.BeginRead(buf, 0, m_BufSize, new AsyncCallback(EndReadFile), new StateObject(context, stream, buf));
            }
            catch
            {
                stream.Close();
                m_Wait.Set();
            }
        }
        private string CreateContentRange(long size, long startPos)
        {
            // The last byte index is size - 1, so size 1000 with startPos 200 gives "bytes
            // 200-999/1000".
            return "bytes " + startPos.ToString() + "-" + (size - 1).ToString() + "/" + size.ToString();
        }

        private long GetRange(string range)
        {
            // Trims trailing dashes and drops the six characters of "bytes=". So "bytes=500-"
            // yields 500 and "bytes=-500" yields -500. A value with an end bound such as
            // "bytes=100-200" leaves "100-200", which fails to parse, so 0 is returned and sending
            // starts at byte 0.
            string fromString = range.TrimEnd(new char[] { '-' }).Substring(6);
            long fromPosition = 0;

            long.TryParse(fromString, out fromPosition);

            return fromPosition;
        }
        private string GetETag(string file)
        {
            if (!File.Exists(file))
            {
                return string.Empty;
            }

            try
            {
                // Combines the file name with its last-write time to the millisecond, so rewriting
                // the file changes the tag and earlier partial downloads no longer match If-Match.
                // A missing file or any error gives an empty tag.
                string tagSource = Path.GetFileName(file)
                    + new FileInfo(file).LastWriteTime.ToString("yyyyMMddHHmmssfff");

                return IRQ_Utility.BytesToHexString(IRQ_Utility.GetStringMD5(tagSource));
            }
            catch (Exception)
            {
                IRQLog.AppLog.Log("获取ETag发生错误.文件:" + file);
                return string.Empty;
            }
        }
        private void FirstDownloadRequest(HttpContext context, string file)
        {
            try
            {

                FileInfo file_info = new FileInfo(file);

                long size = file_info.Length;

                context.Response.StatusCode = 200;
                context.Response.ContentType = "application/octet-stream";

                context.Response.AddHeader("Accept-Ranges", "bytes");
                context.Response.AddHeader("ETag", GetETag(file));

                context.Response.AddHeader("Content-Length", size.ToString());
                context.Response.AddHeader("Content-disposition", "attachment;filename=" + Path.GetFileName(file));

                SendFile(context, file, 0);
            }
            catch
            {
                m_Wait.Set();
            }
        }
        private void FirstDownloadRequest(HttpContext context, Stream stream)
        {

        }

        private void EndReadFile(IAsyncResult ir)
        {
            StateObject state = ir.AsyncState as StateObject;

            if (state == null)
            {
                return;
            }

            try
            {
                int cb = (state.Context as Stream).EndRead(ir);

                // The pause comes after each read and before its write, which holds the rate to
                // about one buffer per SLEEP milliseconds.
                if (SLEEP > 0)
                {
                    System.Threading.Thread.Sleep(SLEEP);
                }
                // A disconnected client ends the transfer as unsuccessful, and the chunk just read
                // is not written.
                if (!state.Http.Response.IsClientConnected)
                {
                    (state.Context as Stream).Close();

                    m_Success = false;
                    m_Wait.Set();
                    return;
                }
                // Zero bytes read means end of file, and this is the only place m_Success becomes
                // true.
                if (cb == 0)
                {
                    (state.Context as Stream).Close();

                    m_Success = true;
                    m_Wait.Set();
                    return;
                }

                state.Http.Response.OutputStream.BeginWrite(state.Buf, 0, cb, new AsyncCallback(EndWriteOutputStream), state);
            }
            catch
            {
                try
                {
                    state.Http.Response.Close();
                    (state.Context as Stream).Close();
                }
                catch { }

                m_Wait.Set();
            }
        }
        private void EndWriteOutputStream(IAsyncResult ir)
        {
            StateObject state = ir.AsyncState as StateObject;

            try
            {
                state.Http.Response.OutputStream.EndWrite(ir);
                // Flush sends each chunk to the client before the next read begins.
                state.Http.Response.Flush();

                // Each round gets a fresh buffer and StateObject, so the buffer just written is
                // not shared with the next pending read.
                byte[] buf = new byte[m_BufSize];

                (state.Context as Stream).BeginRead(buf, 0, m_BufSize, new AsyncCallback(EndReadFile), new StateObject(state.Http, state.Context, buf));
            }
            catch
            {
                try
                {
                    state.Http.Response.Close();
                    (state.Context as Stream).Close();
                }
                catch { }

                m_Wait.Set();
            }
        }
    }
}
