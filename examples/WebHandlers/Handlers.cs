/*
 * Four ASP.NET handlers over App_Data: updates served by one shared update server, resumable file
 * downloads, uploads saved to disk, and a key/value write or read in the request's cache.
 */
using System.IO;
using System.Web;
using FensaVo.Base.Cache;
using FensaVo.Base.Download;
using FensaVo.Base.Log;
using FensaVo.Base.SimpleUpdate;

namespace FensaVo.WebExample
{
    /// <summary>update.ashx: the update service over App_Data/versions.xml and App_Data/files.</summary>
    public class UpdateHandler : IHttpHandler
    {
        private static readonly object locker = new object();
        private static VerySimpleUpdateServer m_Server;

        public bool IsReusable
        {
            // One instance may serve many requests, since the state it holds is static.
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // The lock makes exactly one request build, log-wire and start the server. m_Server is
            // assigned only after Start, so no thread ever sees a half-built server, and every
            // thread passes the lock before reading it.
            lock (locker)
            {
                if (m_Server == null)
                {
                    var log = new IRQLog();
                    log.Start(context.Server.MapPath("~/App_Data/update.log"));
                    var server = new VerySimpleUpdateServer(context.Server.MapPath("~/App_Data/versions.xml"), context.Server.MapPath("~/App_Data/files"));
                    server.Setlog(log);
                    server.Start();
                    m_Server = server;
                }
            }
            m_Server.ProcessUpdate(context);
        }
    }

    /// <summary>download.ashx?name=F: App_Data/files/F, resumable.</summary>
    public class DownloadHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            string name = Path.GetFileName(context.Request.QueryString["name"] ?? "");
            new HttpFileDownloadServer().ProcessRequest(context, Path.Combine(context.Server.MapPath("~/App_Data/files"), name));
        }
    }

    /// <summary>upload.ashx: a md5-checked upload, saved to App_Data/uploads.</summary>
    public class UploadHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var info = new HttpUploadServer().RecvUploadFile(context);
            if (info == null)
                return;
            string dir = context.Server.MapPath("~/App_Data/uploads");
            Directory.CreateDirectory(dir);
            // Only the file-name part of the client's name is used, and File.Create overwrites an
            // earlier upload with the same name.
            using (var file = File.Create(Path.Combine(dir, Path.GetFileName(info.FileName))))
            {
                info.FileStream.CopyTo(file);
            }
        }
    }

    /// <summary>cache.ashx?key=K[&amp;value=V]: sets or reads a value in the ASP.NET cache.</summary>
    public class CacheHandler : IHttpHandler
    {
        public bool IsReusable
        {
            get { return false; }
        }

        public void ProcessRequest(HttpContext context)
        {
            var cache = new HttpContextCache(context);
            string key = context.Request.QueryString["key"];
            string value = context.Request.QueryString["value"];
            // A value parameter, even an empty one, means write. Without it the stored value is
            // written out, and a null or non-string result writes nothing.
            if (value != null)
                cache.Set(key, value);
            else
                context.Response.Write(cache.Get(key) as string);
        }
    }
}
