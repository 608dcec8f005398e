/*
 * Receives one uploaded file over HTTP, checks its content against an MD5 digest given in the
 * query string, and hands it back in memory. On each failure it writes an XML result element, a
 * 400 status or both to the response and returns null. On success it writes an ok result and
 * returns an UploadInfo whose stream the caller then owns.
 */
using System;
using System.Web;
using System.IO;

namespace FensaVo.Base.Download
{
    public class HttpUploadServer
    {
        public UploadInfo RecvUploadFile(HttpContext context) 
        {
            // Exactly six query parameters are required. Any other count is rejected with an error
            // element, and the status code is left as it was.
            if (context.Request.QueryString.Count != 6)
            {
                context.Response.Write("<result err='错误的参数'/>") ;
                return null;
            }
            string md5value = context.Request.QueryString["md5"];
            if (string.IsNullOrEmpty(md5value))
            {                
                context.Response.StatusCode = 400;
                return null;
            }

            //上传目标路径
            String targetpath = context.Server.MapPath("~\\app_data");

            // Only the first posted file is used; any others are ignored.
            System.Web.HttpPostedFile uploaded = context.Request.Files.Count > 0 ? context.Request.Files[0] : null;
            if (uploaded == null)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("<result err='没有文件数据'/>");
                return null;
            }

            MemoryStream ms = new MemoryStream(1024);
            byte[] data = new byte[uploaded.ContentLength];
            int readc = 0;
            try
            {
                // The body is read into a buffer sized from ContentLength and then copied into the
                // memory stream, which is rewound so hashing starts at byte 0.
                readc = uploaded.InputStream.Read(data, 0, data.Length);
            }
            catch
            {
                if (ms != null)
                    ms.Close();
                throw;
            }
            ms.Write(data, 0, readc);
            ms.Position = 0;

            //计算MD5
            System.Security.Cryptography.MD5 md5Server = System.Security.Cryptography.MD5.Create();

            //计算MD5值
            byte[] hash = md5Server.ComputeHash(ms);

            //然后把hash转换为字符串
            String md5serverstr = BitConverter.ToString(hash);

            // BitConverter.ToString gives dash-separated hex pairs, e.g. "0A-1B-…", so the md5
            // parameter must use that form; case is ignored on both sides. Hashing leaves the
            // stream at its end, so it is rewound below before the caller reads it.
            if (md5serverstr.ToLower() == md5value.ToLower())
            {
                //然后还要返回文件
                ms.Position = 0;
                UploadInfo fileinfo = new UploadInfo();
                fileinfo.FileName = uploaded.FileName;
                fileinfo.FileStream = ms;
                
                context.Response.Write("<result err='ok'/>");
                return fileinfo;
            }
            else
            {
                context.Response.Write("<result err='文件内容损坏'/>");
                //错误标记
                context.Response.StatusCode = 400;
                // The stream is closed on a mismatch because no caller receives it.
                ms.Close();
                return null;
            }
        }
        public class UploadInfo
        {
            public String FileName;
            public Stream FileStream;
        }
    }
}
