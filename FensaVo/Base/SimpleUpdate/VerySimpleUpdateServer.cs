/*
 * Serves a small HTTP self-update protocol from a version file and a download directory. Start
 * loads the version list through VerySimpleHelper.ReadVersion and sets a FileSystemWatcher so that
 * writes to the version file reload it. Setlog should come before Start, since Start and the
 * watcher handler log without checking for a null logger. ProcessUpdate reads the op query value:
 * getlist returns each listed name and MD5, while down or no op streams one file from the download
 * directory when the client's MD5 differs from the listed one. Load and the download lookup
 * serialize on one static lock.
 */
using System;
using System.Web;
using System.Security.Cryptography;
using System.IO;
using FensaVo.Base.Log;
using System.Collections.Generic;
using System.Text;

namespace FensaVo.Base.SimpleUpdate
{
    public class VerySimpleUpdateServer
    {
        private string m_VerFileName;
        /// <summary>
        /// 文件系统监视
        /// </summary>
        private FileSystemWatcher m_Watch;
        /// <summary>
        /// 日志记录器
        /// </summary>
        private IRQLog m_Log;
        /// <summary>
        /// 版本字符串（用于更新客户端判断）
        /// </summary>
        private string m_VerString;
        /// <summary>
        /// 版本信息文件
        /// </summary>
        public string VersionFile
        {
            get
            {
                return this.m_VerFileName;
            }
            set
            {
                this.m_VerFileName = value;
            }
        }
        /// <summary>
        /// 下载目录
        /// </summary>
        private string m_DownLoadDir;
        /// <summary>
        /// 下载目录
        /// </summary>
        public string DownloadDir
        {
            get
            {
                return this.m_DownLoadDir;
            }
            set
            {
                this.m_DownLoadDir = value;
            }
        }
        /// <summary>
        /// Replaced as a whole by Load rather than edited in place, and set to an empty list when
        /// the version file does not exist.
        /// </summary>
        private List<VersionInfo> m_Versions;
        /// <summary>
        /// 最新的版本信息
        /// </summary>
        public List<VersionInfo> NewVersions
        {
            get
            {
                return this.m_Versions;
            }
            set
            {
                this.m_Versions = value;
            }
        }
        /// <summary>
        /// Only stores the two paths; nothing is read or watched until Start runs.
        /// </summary>
        public VerySimpleUpdateServer(string verFile,string downloadDir)
        {
            this.VersionFile = verFile;
            this.DownloadDir = downloadDir;
        }
        public void Setlog(IRQLog log)
        {
            this.m_Log = log;
        }
        /// <summary>
        /// 版本文件发生变化后立即刷新
        /// </summary>
        private void m_Watch_Changed(object sender, FileSystemEventArgs e)
        {
            // The watcher reports every file with the version file's extension in that folder, so
            // only the exact path, compared without case, triggers a reload.
            if (e.FullPath.ToLower() == this.VersionFile.ToLower())
            {
                m_Log.Log("独立的文件更新服务版本文件" + VersionFile + "发生变化,自动刷新");
                // Waits one second after the change event before reading the file again.
                System.Threading.Thread.Sleep(1000);
                this.Load();
            }
        }
        public void Start()
        {
            m_Log.Log("开始 非常简单的支持多个Exe/dll文件更新服务器 ");
            //自动缓存[VerInfo]文件，当文件发生改变时，自动通告更新
            this.m_Watch = new FileSystemWatcher(Path.GetDirectoryName(VersionFile), "*" + Path.GetExtension(VersionFile));
            // Begin watching.
            m_Watch.EnableRaisingEvents = true;
            m_Watch.NotifyFilter = NotifyFilters.LastWrite;
            //是否同时监视子目录,如果要监视子目录,此处需要为true
            m_Watch.IncludeSubdirectories = false;
            //偷懒直接Changed和Create合二为一
            m_Watch.Created += new FileSystemEventHandler(m_Watch_Changed);
            m_Watch.Changed += new FileSystemEventHandler(m_Watch_Changed);
            // ProcessUpdate depends on this first Load, because NewVersions stays null until it
            // runs.
            this.Load();
        }
        /// <summary>
        /// Static, so every server instance in the process shares this one lock.
        /// </summary>
        private static object locker = new object();
        private void Load()
        {
            lock (locker)
            {
                if (System.IO.File.Exists(VersionFile))
                {
                    NewVersions = VerySimpleHelper.ReadVersion(this.VersionFile);
                }
                else
                {
                    this.NewVersions = new List<VersionInfo>();
                }
            }
        }


        /// <summary>
        /// The op query value picks the reply, and every reply reports its outcome in the
        /// IRQ_Result header; any op other than getlist, down or none gets no reply body or header
        /// here.
        /// </summary>
        public void ProcessUpdate(System.Web.HttpContext context)
        {
            var opType = context.Request.QueryString["op"];

            //供客户端Update请求，返回更新的文件列表
            if (opType == "getlist")
            {
                // Writes name,MD5 pairs with a trailing comma; for a.dll with abc and b.exe with
                // def the body is a.dll,abc,b.exe,def, and an empty list instead answers
                // UPDATE_MSG_NO with no body.
                if (NewVersions.Count > 0)
                {
                    var sw = new StringBuilder();
                    foreach (var st in NewVersions)
                    {
                        //返回两个值，文件名，md5
                        sw.Append(st.Name);
                        sw.Append(",");
                        sw.Append(st.MD5);
                        sw.Append(",");
                    }
                    context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_OK.ToString());
                    context.Response.Write(sw.ToString());
                    context.Response.Flush();
                }
                else
                {
                    context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_NO.ToString());
                    context.Response.Flush();
                }
            }
            //供客户端Update请求，需要传递参数Name
            else if (opType == null || opType == "down")
            {
                var fName = context.Request.QueryString["name"];
                var md5 = context.Request.QueryString["md5"];
                // A request passes here when either name or md5 is non-empty; only when both are
                // empty is the reply UPDATE_MSG_PARAM.
                if (!string.IsNullOrEmpty(fName) ||!string.IsNullOrEmpty(md5))
                {
                    try
                    {
                        var newFileName = string.Empty;
                        var verString = string.Empty;
                        var fileMD5 = string.Empty;
                        var downLoadOK = false;
                        lock (locker)
                        {
                            //看看下载的文件是否是最新的
                            foreach (var vf in NewVersions)
                            {
                                // A listed name counts as newer only when its MD5 differs from the
                                // client's: name=a.dll with md5=abc against a listed a.dll with
                                // abc leaves downLoadOK false and answers UPDATE_MSG_NO. A missing
                                // md5 never equals a listed MD5, so that file is sent.
                                if (vf.Name.Equals(fName, StringComparison.OrdinalIgnoreCase) && !vf.MD5.Equals(md5, StringComparison.OrdinalIgnoreCase))
                                {
                                    newFileName = vf.Name;
                                    verString = vf.Ver.ToString();
                                    fileMD5 = vf.MD5;
                                    downLoadOK = true;
                                    break;
                                }
                            }
                        }

                        if (downLoadOK)
                        {
                            // The file name comes from the version list, not from the query, so
                            // the path served is the listed name under DownloadDir.
                            var filePath = Path.Combine(DownloadDir, newFileName);
                            //这类请求实际包含一个应答式请求，比如File(md5,content)
                            //流式应答的头必须置于流内容之前，暂时以参数形式返回文件MD5
                            context.Response.AddHeader("IRQ_MD5", fileMD5);
                            context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_OK.ToString());
                            context.Response.ContentType = "application/octet-stream";
                            context.Response.ContentEncoding = Encoding.UTF8;
                            // The name is URL-encoded as UTF-8, so the header carries only ASCII
                            // characters.
                            context.Response.AddHeader("Content-Disposition", "attachment;filename=" + HttpUtility.UrlEncode(Path.GetFileName(filePath), Encoding.UTF8));
                            context.Response.TransmitFile(filePath);

                        }
                        else
                        {
                            context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_NO.ToString());
                            context.Response.Flush();
                        }
                    }
                    catch (Exception ee)
                    {
                        // Any exception in the lookup or the transmit is logged when a logger is
                        // set and answered as UPDATE_MSG_PARAM.
                        if (m_Log != null)
                        {
                            m_Log.Log("处理更新请求时发生了错误", ee);
                        }
                        context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_PARAM.ToString());
                        context.Response.Flush();

                    }
                }
                else
                {
                    context.Response.AddHeader("IRQ_Result", UpdateConst.UPDATE_MSG_PARAM.ToString());
                    context.Response.Flush();
                }
            }
        }
    }
}
