/*
 * Data types of a simple file updater. VersionInfo names one file with its version string and MD5
 * value, and UpdateInfo groups such files under a numeric version id. UpdateManifest lists
 * versions with their files, plus files to run afterwards, and ToFile writes it as XML.
 * UpdateHelper places downloads in a per-version folder, and VerySimpleHelper reads a version file
 * back with XmlSerializer.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace FensaVo.Base.SimpleUpdate
{
    /// <summary>
    /// 一个更新文件的版本信息
    /// </summary>
    public class VersionInfo
    {
        public string Name { get; set; }
        public string Ver { get; set; }
        public string MD5 { get; set; }
    }

    /// <summary>
    /// 一个版本要更新的文件
    /// </summary>
    public class UpdateInfo
    {
        public int VersionId { get; set; }
        /// <summary>
        /// Lists start empty rather than null, so callers can add to them right away; XmlSerializer
        /// needs these public get/set properties.
        /// </summary>
        public List<VersionInfo> Versions { get; set; } = new List<VersionInfo>();
    }

    /// <summary>
    /// 更新服务返回的 IRQ_Result
    /// </summary>
    public static class UpdateConst
    {
        public const int UPDATE_MSG_OK = 0;
        public const int UPDATE_MSG_NO = 1;
        public const int UPDATE_MSG_PARAM = 2;
    }

    /// <summary>
    /// 交给更新程序的清单
    /// </summary>
    public class UpdateManifest
    {
        public class FileInfo
        {
            public string File { get; set; }
            public string Arg { get; set; }
        }

        public class VersionToUpdate
        {
            public string VersionId { get; set; }
            public List<FileInfo> Files { get; set; } = new List<FileInfo>();
        }

        public string UpdateToVersionId { get; set; }
        public List<VersionToUpdate> ToUpdates { get; set; } = new List<VersionToUpdate>();
        public List<FileInfo> AfterUpdateToRun { get; set; } = new List<FileInfo>();

        public void ToFile(string path)
        {
            // File.Create overwrites an existing file at path.
            using (var fs = File.Create(path))
            {
                new XmlSerializer(typeof(UpdateManifest)).Serialize(fs, this);
            }
        }
    }

    public static class UpdateHelper
    {
        /// <summary>
        /// 版本文件下载到 updateTemp 下以版本号分开的目录中
        /// </summary>
        public static string GetDownloadFileName(VersionInfo info, string updateTemp)
        {
            // With updateTemp "tmp", Ver "1.2" and Name "a.dll" this gives tmp/1.2/a.dll; a null
            // Ver becomes empty, giving tmp/a.dll. A null Name makes Path.Combine throw.
            return Path.Combine(updateTemp, info.Ver ?? string.Empty, info.Name);
        }
    }

    public static class VerySimpleHelper
    {
        /// <summary>
        /// 读取版本文件（XmlSerializer 写出的 List&lt;VersionInfo&gt;）
        /// </summary>
        public static List<VersionInfo> ReadVersion(string versionFile)
        {
            using (var fs = File.OpenRead(versionFile))
            {
                // The root element must be the one XmlSerializer uses for List<VersionInfo>
                // (ArrayOfVersionInfo); other XML makes Deserialize throw
                // InvalidOperationException.
                return (List<VersionInfo>)new XmlSerializer(typeof(List<VersionInfo>)).Deserialize(fs);
            }
        }
    }
}
