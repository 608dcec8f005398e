/*
 * Downloads a batch of files over HTTP one at a time, each step chained through asynchronous
 * callbacks. BeginDownload stores the queue and the caller's callbacks in fields and starts the
 * first item. DownAFile issues the request, and GetResponseCallback checks the announced length
 * and takes the response stream. SaveStream and SaveStreamCallback then alternate, reading 8 KB
 * chunks and appending them to the local file. When a file's byte count matches, the next item is
 * dequeued; an error reports through onError and stops the chain, and Cancel sets a flag each step
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Threading;

namespace FensaVo.Base.Download
{
    //读取信息 
    public class DownloadInfo
    {
        //文件名
        public string Name;
        //下载地址
        public string Url;
        //本地路径
        public string LocalPath;

        
        //接收数据流
        internal Stream Stream;

        //已读取的字节
        public int ReadBytes;
        //总共多少字节
        public int TotalBytes;

        /// <summary>
        /// Carried along for the caller; the download code never reads it.
        /// </summary>
        public object UserTag;

        /// <summary>
        /// Reused for every read of this item, so each chunk is at most 8192 bytes.
        /// </summary>
        internal byte[] Buffer = new byte[1024 * 8];//每次读取大小 

        public DownloadInfo(string name, string url, string localPath)
        {
            this.Name = name;
            this.Url = url;
            this.LocalPath = localPath;
        }

        public override string ToString()
        {
            return string.Format("Name:{0} Url:{1} LocalPath:{2} TotalBytes:{3} ReadBytes:{4}",
                Name, Url, LocalPath, TotalBytes, ReadBytes);
        }
    }

    public class DownloadException : Exception
    {
        public DownloadInfo DownloadInfo;
        public DownloadException(DownloadInfo di, string msg, Exception inner)
            : base(msg, inner)
        {
            this.DownloadInfo = di;
        }
    }

    public class HttpDownload
    {
        object locker = new object();

        /// <summary>
        /// Set by Cancel and cleared only by BeginDownload; a cancelled download closes its stream
        /// without calling any completion or error callback.
        /// </summary>
        bool m_Cancel = false;

        /// <summary>
        /// Holds only the current request, since one file is downloaded at a time;
        /// GetResponseCallback ends the response through this field.
        /// </summary>
        HttpWebRequest m_Client;
        Queue<DownloadInfo> m_Downs;

        Action<DownloadInfo> m_onDown;
        Action<DownloadInfo> m_OnOneComplete;
        Action<bool> m_OnAllComplete;
        Action<Exception> m_OnError;
        /// <summary>
        /// Replaces the queue and callbacks of any earlier batch; an empty array starts nothing and
        /// allComplete is not called.
        /// </summary>
        public void BeginDownload(DownloadInfo[]downInfos, Action<DownloadInfo> onDown,
            Action<DownloadInfo> OnOneComplete, //下载完一个触发
            Action<bool> allComplete,  //全部完成后触发 
            Action<Exception> onError
            )
        {
            m_Cancel = false;
            m_Downs = new Queue<DownloadInfo>(downInfos);

            m_onDown = onDown;
            m_OnOneComplete = OnOneComplete;
            m_OnAllComplete = allComplete;
            m_OnError= onError;
            
            if (m_Downs.Count > 0)
            {
                DownAFile(m_Downs.Dequeue());
            }
        }

        public void Cancel()
        {
            m_Cancel = true;
        }
        void DownAFile(DownloadInfo di)
        {
            if (m_Cancel) return;

            // Deleted first because SaveStreamCallback opens the file in append mode; a leftover
            // file would otherwise keep its old bytes ahead of the new ones.
            if (File.Exists(di.LocalPath))
            {
                File.Delete(di.LocalPath);
            }
            try
            {
                m_Client = HttpWebRequest.Create(di.Url) as HttpWebRequest;
                // A null Proxy sends the request directly instead of through the system proxy
                // settings.
                m_Client.Proxy = null;
                m_Client.Timeout = 10000;
                m_Client.BeginGetResponse(new AsyncCallback(GetResponseCallback), di);
            }
            catch (Exception err)
            {
                // A failure here reports through onError, and no later queued item is started.
                if (m_OnError != null)
                {
                    m_OnError(new DownloadException(di, di.ToString() + "\n" + err.Message, err));
                }
            }
        }

        //终于获取到返回：
        private void GetResponseCallback(IAsyncResult ir)
        {
            try
            {
                var rsp = m_Client.EndGetResponse(ir);
                if (m_Cancel)
                {
                    rsp.Close();
                    return;
                }

                if (rsp != null)
                {
                    var di = ir.AsyncState as DownloadInfo; 
                    // ContentLength is -1 when the server sends no length, so that case is also
                    // rejected by the < 100 check.
                    di.TotalBytes = (int)rsp.ContentLength;

                    if (di.TotalBytes < 100)
                    {
                        rsp.Close();
                        throw new WebException("文件不存在或者长度不对");
                    }

                    di.Stream = rsp.GetResponseStream();//这个只能读取一次 

                    SaveStream(di);
                }
            }
            catch (WebException err)
            {
                var di = ir.AsyncState as DownloadInfo;
                if (m_OnError != null)
                {
                    m_OnError(new DownloadException(di,
                        di.ToString()+"\n"+ err.Message, err));
                }
            }
        }

        void SaveStream(DownloadInfo di)
        {
            if (m_Cancel)
            {
                try
                {
                    di.Stream.Close();
                }
                catch (Exception) { }
                return;
            }
            try
            {
                di.Stream.BeginRead(di.Buffer, 0, di.Buffer.Length, new AsyncCallback(SaveStreamCallback), di);
            }
            catch (Exception err)
            {
                try
                {
                    di.Stream.Close();
                }
                catch (Exception) { }
                if (m_OnError != null)
                {
                    m_OnError(new DownloadException(di,
                        di.ToString()+"\n"+ err.Message, err));
                }
            }
        }
        void SaveStreamCallback(IAsyncResult ir)
        {
            var di = ir.AsyncState as DownloadInfo;
            if (m_Cancel)
            {
                try
                {
                    di.Stream.Close();
                }
                catch (Exception) { }
                return;
            }

            try
            {
                // EndRead returns 0 at end of stream; if that happens before TotalBytes is
                // reached, the body came short and the download fails.
                int dataLength = di.Stream.EndRead(ir);
                if (dataLength == 0)
                {
                    throw new EndOfStreamException("连接在收完之前已关闭");
                }

                di.ReadBytes += dataLength;

                // The file is reopened for each chunk and closed right after, so the data is on
                // disk when onDown reports ReadBytes. With TotalBytes 20000 and full reads, chunks
                // of 8192, 8192 and 3616 bring ReadBytes to 20000.
                using (FileStream writeFileStream = new FileStream(di.LocalPath, FileMode.Append, FileAccess.Write))
                {
                    writeFileStream.Write(di.Buffer, 0, dataLength);
                }

                if (m_onDown != null)
                {
                    m_onDown(di);
                }

                // Completion is detected only by an exact match with the announced length; a
                // longer body never finishes.
                if (di.ReadBytes == di.TotalBytes)
                {
                    // The one-file callback runs before the next request starts; allComplete(true)
                    // fires only after the last queued item, and the next DownAFile call is made
                    // from this callback's thread.
                    lock (locker)
                    {
                        if (m_OnOneComplete != null)
                        {
                            m_OnOneComplete(di);
                        }

                        di.Stream.Close();

                        if (m_Downs.Count == 0)
                        {
                            di.Stream.Close();
                            if (m_OnAllComplete != null)
                            {
                                m_OnAllComplete(true);
                            }
                        }
                        else
                        {
                            DownAFile(m_Downs.Dequeue());
                        }
                    }
                    return;
                }
                // Not complete yet: start the next read, whose callback returns to this method.
                SaveStream(di);
            }
            catch (Exception err)
            {
                // Any failure, including a short body, closes the stream and ends the chain;
                // remaining queued items are not started.
                try
                {
                    di.Stream.Close();
                }
                catch (Exception) { }
                if (m_OnError != null)
                {
                    m_OnError(new DownloadException(di,
                        di.ToString() + "\n" + err.Message, err));
                }
            }
        }
    }
}
