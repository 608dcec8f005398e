/*
 * Downloads update packages from a list of URLs into a temporary directory, then launches an
 * external updater on them and ends the current process. Download saves each URL under its last
 * path segment, either blocking or asynchronously, and reports through OnDownloadComplete and
 * OnDownError. ExecUpdate picks the packages named update_<flag>_<version>.exe, orders them by
 * version and passes them, with optional user data, on the updater's command line. SetUpdateTarget
 * must be called before Download, and the packages must be on disk when ExecUpdate runs.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using FensaVo.Base.Log;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Threading;

namespace FensaVo.Base.SimpleUpdate
{
    /// <summary>
    /// 应用程序供应方启动升级的客户端
    /// </summary>
    public class SimpleUpdateClient
    {
        /// <summary>
        /// The name is relative, so it resolves against the current working directory. When user
        /// data is set, it is passed to the updater with /ufile.
        /// </summary>
        readonly static public string UPDATERESULTFILE = "updateResult.dat";
        private String m_UpdateFlagName;
        private String m_UpdateTemp;
        private String m_UpdateExe;
        private string[] m_UpdateUrls;
        private IRQLog m_Log;

        public event EventHandler OnDownloadComplete;
        public event Action<Exception> OnDownError;
        /// <summary>
        /// 应用程序更新的临时目录
        /// </summary>
        public String UpdateTemp
        {
            get { return m_UpdateTemp; }
            set { m_UpdateTemp = value; }
        }

        /// <summary>
        /// 升级程序的文件名
        /// </summary>
        public String UpdateExe
        {
            get { return m_UpdateExe; }
            set
            {
                m_UpdateExe = value;
            }
        }

        /// <summary>
        /// 程序更新包的名称
        /// </summary>
        public String UpdateFlagName
        {
            get { return m_UpdateFlagName; }
        }

        /// <summary>
        /// 初始化客户端。目录什么的必须先设置好。
        /// </summary>
        /// <param name="updateFlagName">更新包名称,如"hll"</param>
        /// <param name="updateTemp">更新包临时存储的目录,这个目录会清空。</param>
        /// <param name="updateexe">进行升级复制的可执行文件</param>
        public SimpleUpdateClient(String updateFlagName, String updateTemp, String updateexe)
        {
            m_UpdateFlagName = updateFlagName;
            UpdateTemp = updateTemp;
            UpdateExe = updateexe;
            // The directory is created here so downloads can write into it straight away.
            if (!Directory.Exists(updateTemp))
            {
                Directory.CreateDirectory(updateTemp);
            }
        }
        /// <summary>
        /// 设置客户端的下载更新地址
        /// </summary>
        /// <param name="updateurls"></param>
        public void SetUpdateTarget(String[] updateurls)
        {
            m_UpdateUrls = new String[updateurls.Length];
            // The URLs are copied, so later changes to the caller's array do not affect downloads.
            updateurls.CopyTo(m_UpdateUrls, 0);
        }

        public void Setlog(IRQLog log)
        {
            m_Log = log;
        }

        /// <summary>
        /// 下载更新包
        /// </summary>
        public void Download(bool sync)
        {
            // The counter is reset on every call, and asynchronous completions count up against
            // it.
            m_DownloadCount = 0;
            //检查下载地址的合法性
            foreach (string updateurl in m_UpdateUrls)
            {
                WebClient wc = new WebClient();
                int lindex = updateurl.LastIndexOf('/');
                string fn = updateurl.Substring(lindex + 1, updateurl.Length - lindex - 1);
                fn = Path.Combine(UpdateTemp, fn);
                if (sync)
                {
                    // In blocking mode a failed download throws out of Download, and OnDownError
                    // is not raised.
                    wc.DownloadFile(updateurl, fn);
                }
                else
                {
                    //异步下载
                    wc.DownloadFileCompleted += new AsyncCompletedEventHandler(wc_DownloadFileCompleted);

                    Uri furi;
                    // Only absolute URLs are started. Others are reported through OnDownError and
                    // never downloaded, so the completion count for this call cannot reach the URL
                    // total.
                    if (Uri.TryCreate(updateurl, UriKind.Absolute, out furi))
                    {

                        wc.DownloadFileAsync(furi, fn, fn);
                    }
                    else
                    {
                        if (this.OnDownError != null)
                        {
                            this.OnDownError(new Exception("错误的下载地址" + updateurl));
                        }
                    }
                }
            }

            // In blocking mode completion is raised once, after every file has been fetched. In
            // asynchronous mode it is raised from wc_DownloadFileCompleted.
            if (sync)
            {
                if (this.OnDownloadComplete != null)
                {
                    this.OnDownloadComplete(this, EventArgs.Empty);
                }
            }
        }
        int m_DownloadCount = 0;
        void wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            if (!e.Cancelled && e.Error == null)
            {
                // Callbacks can arrive on different threads, so the count is incremented
                // atomically. Completion fires only when every URL has succeeded, e.g. on the
                // third success when there are 3 URLs. A failed or cancelled download is not
                // counted, so completion is then never raised for that round.
                if (Interlocked.Increment(ref m_DownloadCount) == m_UpdateUrls.Length)
                {
                    if (this.OnDownloadComplete != null)
                        this.OnDownloadComplete(this, EventArgs.Empty);
                }
            }
            else
            {
                // A cancellation without an error raises neither event.
                if (e.Error != null)
                {
                    if (this.OnDownError != null)
                        this.OnDownError(e.Error);
                }
            }
        }
        private string m_UserData = String.Empty;
        private string m_userDataFile = String.Empty;

        public void SetUserData(string userdata)
        {
            // A result file left from an earlier run is removed first. If the delete fails, the
            // error is logged and rethrown and the user data stays unchanged.
            if (File.Exists(UPDATERESULTFILE))
            {
                try
                {
                    File.Delete(UPDATERESULTFILE);
                }
                catch (Exception e)
                {
                    if (m_Log != null)
                        m_Log.Log("删除" + UPDATERESULTFILE + "失败!", e);
                    throw;
                }
            }
            m_UserData = userdata;
        }

        /// <summary>
        /// 开始更新
        /// </summary>
        /// <returns></returns>
        public bool ExecUpdate()
        {
            //升级路径 和 升级文件。
            return ExecUpdateExe(UpdateTemp, UpdateExe);
        }

        private bool ExecUpdateExe(String updatePath, String updatexe)
        {
            string exargs = String.Empty;

            // The user-data form adds /ufile with the result file name and /udata with the quoted
            // data. Both forms end with the package list and the path of the running executable.
            if (String.IsNullOrEmpty(m_UserData))
            {
                exargs = "/s /updatefiles {0} /exefiles {1}";
            }
            else
            {
                exargs = "/s  /ufile {0} /udata \"{1}\" /updatefiles {2} /exefiles {3}";
            }

            string allupdatexe = string.Empty;

            // Only packages for this flag are picked up, e.g. flag "hll" matches
            // update_hll_1.2.exe. If there are none, the updater is not started and false is
            // returned.
            string[] updatefiles = Directory.GetFiles(updatePath, "update_" + UpdateFlagName + "_*.exe");

            if (updatefiles.Length <= 0)
                return false;

            //对更新文件进行排序
            updatefiles = SortFileByVersion(updatefiles, true);

            // The sort drops names whose suffix is not a version. The rest are joined in ascending
            // version order, e.g. "…update_hll_1.9.exe,…update_hll_1.10.exe", because versions
            // compare numerically rather than as text.
            allupdatexe = String.Join(",", updatefiles);

            if (String.IsNullOrEmpty(m_UserData))
            {
                exargs = String.Format(exargs, "\"" + allupdatexe + "\"", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
            }
            else
            {
                exargs = String.Format(exargs, UPDATERESULTFILE, m_UserData, "\"" + allupdatexe + "\"", "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
            }

            //开始调用启动程序进行更新
            //退出所有应用程序运行
            if (m_Log != null)
                m_Log.Log("调用更新程序执行更新.参数：" + exargs);

            // The working directory comes from the UpdateExe property, which equals updatexe when
            // the call comes through ExecUpdate.
            Process.Start(new ProcessStartInfo(updatexe, exargs) { WorkingDirectory = Path.GetDirectoryName(UpdateExe) });

            //关闭日志
            IRQLog.AppLog.Frush();
            // The application log is flushed and closed and the current process is killed right
            // after the updater starts, so callers do not regain control on this path.
            IRQLog.AppLog.Close();
            Process.GetCurrentProcess().Kill();


            return true;
        }

        #region 文件排序
        /// <summary>
        /// Keeps only names whose last '_'-separated part parses as a Version. It then orders them
        /// by the text before that last '_' and, for equal text, by version. adsc true gives
        /// ascending order and false gives descending.
        /// </summary>
        public static string[] SortFileByVersion(string[] files, bool adsc)
        {
            List<string> flist = new List<string>();
            foreach (string f in files)
            {
                if (CheckUpdateFileNameFormat(f))
                {
                    flist.Add(f);
                }
            }

            flist.Sort(
                delegate(string f, string f2)
                {
                    // The prefix is cut from the full path, so files in different directories fall
                    // into different groups.
                    string pre1 = GetFileNameWithoutVersion(f);
                    string pre2 = GetFileNameWithoutVersion(f2);

                    if (pre1 == pre2)
                    {
                        Version ver = GetVersionFromFileName(f);
                        Version ver2 = GetVersionFromFileName(f2);
                        if (adsc)
                        {
                            return ver.CompareTo(ver2);
                        }
                        else
                        {
                            return ver2.CompareTo(ver);
                        }
                    }
                    else
                    {
                        if (adsc)
                        {
                            return pre1.CompareTo(pre2);
                        }
                        else
                        {
                            return pre2.CompareTo(pre1);
                        }
                    }
                });
            return flist.ToArray();
        }

        public static bool CheckUpdateFileNameFormat(string f)
        {
            return GetVersionFromFileName(f) != null;
        }
        
        /// <summary>
        /// The text after the last '_' of the extension-less file name must hold two to four
        /// dot-separated numbers, e.g. "update_hll_1.2.0" gives 1.2.0. Anything unparsable, such as
        /// "update_hll_beta", gives null.
        /// </summary>
        public static Version GetVersionFromFileName(string f)
        {
            string fname = Path.GetFileNameWithoutExtension(f);
            try
            {
                string strversion = fname.Substring(fname.LastIndexOf('_') + 1, fname.Length - fname.LastIndexOf('_') - 1);
                try
                {
                    return new Version(strversion);
                }
                catch
                {
                    return null;
                }
            }
            catch
            {

                return null;
            }

        }

        /// <summary>
        /// f must contain a '_'; callers only pass names that passed the version check.
        /// </summary>
        private static string GetFileNameWithoutVersion(string f)
        {
            int i = f.LastIndexOf('_');
            return f.Substring(0, i);
        }
        #endregion
    }
}
