/*
 * Launches an external updater for a set of already downloaded versions, which it describes in an
 * XML manifest. ExecUpdate writes the manifest from the update list, the target version id and the
 * programs to run afterwards. It then starts the updater with the manifest path and optional user
 * data, and can wait for it to finish. The updater's exit code is reported through
 * SimpleUpdateExited, and the current process keeps running. ExecFilesAfterUpdate must be set to a
 * non-null collection before ExecUpdate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using FensaVo.Base.Log;
using System.Runtime.InteropServices;
using System.Collections.Specialized;

namespace FensaVo.Base.SimpleUpdate
{
    /// <summary>
    /// Carries the updater's exit code, which is reported as 0 when the event sender is not a
    /// Process.
    /// </summary>
    public class SimpleUpdateExitedEventArgs : EventArgs
    {
        public int ExitCode;

        public SimpleUpdateExitedEventArgs(int exitCode)
        {
            this.ExitCode = exitCode;
        }
    }

    public class SimpleUpdateClient2
    {
        readonly static public String UPDATERESULTFILE = "updateResult.dat";
        /// <summary>
        /// 下次启动执行的程序
        /// </summary>
        public NameValueCollection ExecFilesAfterUpdate { get; set; }
        public string UpdateTemp { get; set; }
        public string UpdateExe { get; set; }
        /// <summary>
        /// This is static and reassigned by every constructor, so all instances use the manifest
        /// path of the most recently constructed one.
        /// </summary>
        public static string UPDATEMANIFESTFILE;
        public event EventHandler<SimpleUpdateExitedEventArgs> SimpleUpdateExited;
        private IRQLog m_Log;
        ICollection<UpdateInfo> m_Updates;
        private string m_MaxVerId = string.Empty;
        /// <summary>
        /// 初始化客户端。目录什么的必须先设置好。
        /// </summary>
        /// <param name="updates">需要更新的版本</param>
        /// <param name="maxVerId">更新到的版本号</param>
        /// <param name="updateTemp">更新包临时存储的目录</param>
        /// <param name="updateExe">进行升级复制的可执行文件</param>
        public SimpleUpdateClient2(ICollection<UpdateInfo> updates, string maxVerId, string updateTemp, string updateExe)
        {
            m_Updates = updates;
            m_MaxVerId = maxVerId;
            this.UpdateTemp = updateTemp;
            this.UpdateExe = updateExe;
            if (!Directory.Exists(updateTemp))
            {
                Directory.CreateDirectory(updateTemp);
            }

            // The manifest always sits in the update temp directory under the name manifest.xml.
            UPDATEMANIFESTFILE = Path.Combine(UpdateTemp, "manifest.xml");
        }

        public void Setlog(IRQLog log)
        {
            m_Log = log;
        }

        private string m_UserData = String.Empty;
        private string m_userDataFile = String.Empty;

        public void SetUserData(string userdata)
        {
            // A result file left in the working directory from an earlier run is removed first. A
            // failed delete is logged and rethrown, and the user data stays unchanged.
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
        public bool ExecUpdate(bool waitFinish)
        {
            // The manifest path is always quoted. When user data is set, it follows after
            // /userdata, also in quotes.
            string exargs = "/S /manifest \"{0}\"";

            if (String.IsNullOrEmpty(m_UserData))
            {
                exargs = String.Format(exargs, UPDATEMANIFESTFILE);
            }
            else
            {
                exargs = "/S /manifest \"{0}\" /userdata \"{1}\"";
                exargs = String.Format(exargs, UPDATEMANIFESTFILE, m_UserData);
            }

            // The manifest is written before the updater starts, so the file exists when the
            // updater launches.
            CreateUpdateManifest();

            //开始调用启动程序进行更新
            if (m_Log != null)
                m_Log.Log("调用更新程序执行更新.参数：" + exargs);

            ProcessStartInfo ps = new ProcessStartInfo(this.UpdateExe, exargs);
            ps.WorkingDirectory = Path.GetDirectoryName(UpdateExe);
            Process process = Process.Start(ps);
            // EnableRaisingEvents must be true for the Exited event to fire.
            process.EnableRaisingEvents = true;
            process.Exited += new EventHandler(SimpleUpdate_Exited);

            // With waitFinish the call blocks until the updater exits. Otherwise it returns at
            // once, and the exit is reported only through SimpleUpdateExited.
            if (waitFinish)
                process.WaitForExit();

            // 刷新日志
            IRQLog.AppLog.Frush();
            return true;
        }
        private void SimpleUpdate_Exited(object sender, EventArgs e)
        {
            // The exit code is read only when someone has subscribed.
            if (SimpleUpdateExited != null)
            {
                Process p = sender as Process;
                int exitcode = 0;
                if (p != null)
                {
                    exitcode = p.ExitCode;
                }

                SimpleUpdateExited(this, new SimpleUpdateExitedEventArgs(exitcode));
            }
        }
        private void CreateUpdateManifest()
        {
            // The target version id comes from maxVerId. Each update that has at least one version
            // becomes a version entry listing the download path of each of its files.
            UpdateManifest manifest = new UpdateManifest();
            manifest.UpdateToVersionId = this.m_MaxVerId;
            UpdateManifest.VersionToUpdate versionObj;
            UpdateManifest.FileInfo fileInfoObj;

            foreach (UpdateInfo item in m_Updates)
            {
                // Updates without versions are left out of the manifest.
                if (item.Versions.Count <= 0)
                    continue;

                versionObj = new UpdateManifest.VersionToUpdate();
                versionObj.VersionId = item.VersionId.ToString();
                foreach (VersionInfo fileItem in item.Versions)
                {
                    fileInfoObj = new UpdateManifest.FileInfo();
                    // The path comes from UpdateHelper.GetDownloadFileName, given the version
                    // entry and the temp directory.
                    fileInfoObj.File = UpdateHelper.GetDownloadFileName(fileItem, this.UpdateTemp);
                    versionObj.Files.Add(fileInfoObj);
                }

                manifest.ToUpdates.Add(versionObj);
            }

            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            int i;
            // Each key is a file name relative to the application base directory, and its value is
            // the argument string. For example, key "app.exe" with value "/restart" becomes
            // <base>\app.exe run with /restart.
            if (this.ExecFilesAfterUpdate.Count > 0)
            {
                for (i = 0; i < this.ExecFilesAfterUpdate.Count; i++)
                {
                    fileInfoObj = new UpdateManifest.FileInfo();
                    fileInfoObj.File = Path.Combine(currentDir, this.ExecFilesAfterUpdate.GetKey(i));
                    fileInfoObj.Arg = this.ExecFilesAfterUpdate[i];
                    manifest.AfterUpdateToRun.Add(fileInfoObj);
                }
            }

            //写出文件
            manifest.ToFile(SimpleUpdateClient2.UPDATEMANIFESTFILE);
        }

        #region 文件排序
        /// <summary>
        /// Uses the same ordering as SimpleUpdateClient.SortFileByVersion. It keeps names whose
        /// last '_'-separated part is a Version, groups them by the full-path text before that
        /// part, and orders by version within each group.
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
        /// Returns null when the part after the last '_' of the extension-less name is not two to
        /// four dot-separated numbers.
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
        /// f must contain a '_', which holds for names that passed CheckUpdateFileNameFormat.
        /// </summary>
        private static string GetFileNameWithoutVersion(string f)
        {
            int i = f.LastIndexOf('_');
            return f.Substring(0, i);
        }
        #endregion
    }
}
