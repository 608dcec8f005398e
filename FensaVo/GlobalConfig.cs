/*
 * Keeps process-wide settings in static fields and a case-insensitive key/value store, and moves
 * them to and from a plain text file or a SQL Server table. Callers store values with SetConfig
 * and read them with GetConfig, GetStrCfg or GetConfig<T>, all of which share the locker object
 * and the m_cfgs dictionary. Save writes Encoding, DevMode and DebugMode lines, then [object],
 * [int], [float] and [string] sections of "key = value" lines. Load clears the store and rebuilds
 * it from such a file, using the current section header to pick each value's type, while
 * LoadFromDB adds table rows as strings without clearing first.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;

namespace FensaVo
{
    /// <summary>
    /// 全局配置项
    /// </summary>
    public static class GlobalConfig
    {
        /// <summary>
        /// HTTP请求超时设置
        /// </summary>
        public static int HTTP_TIMEOUT = 5000;
        /// <summary>
        /// Save writes the settings file in this encoding and Load opens it with it; Load then
        /// replaces it with whatever the file's Encoding line names.
        /// </summary>
        public static Encoding TxtEncoding = Encoding.UTF8;
        /// <summary>
        /// 本地存储数据的位置
        /// </summary>
        public static string AppDataDirectory = string.Empty;
        /// <summary>
        /// 软件版本
        /// </summary>
        public static string Version = string.Empty;

        /// <summary>
        /// 文件版本
        /// </summary>
        public static string FileVersion = "1.5.2.8";

        #region -- 处理特殊文件 --
        /// <summary>
        /// 打开文件时，文件实际的版本
        /// </summary>
        private static string m_OpenFileVersion = string.Empty;
        #endregion

        /// <summary>
        /// Every read and write of m_cfgs, and Clear, run under this lock.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// Keys compare without regard to case, so "Width" and "width" name the same entry.
        /// </summary>
        private static Dictionary<string, object> m_cfgs = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, string> m_cfgs_str = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, int> m_cfgs_int = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private static Dictionary<string, float> m_cfgs_float = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// 开发者模式
        /// </summary>
        public static bool DevMode = false;

        /// <summary>
        /// 调试模式
        /// </summary>
        public static bool DebugMode = false;

        //开发模式下的保存文件的名字
        private static int m_DevInt = 0;
        public static int DevInt
        {
            get
            {
                return m_DevInt;
            }
            set
            {
                m_DevInt = value;
            }
        }

        public static void Save(string file)
        {
            // The lock covers the whole write, so SetConfig calls from other threads wait until
            // the file is finished and the dictionaries are not changed mid-enumeration.
            lock (locker)
            using (StreamWriter Stm = new StreamWriter(file, false, TxtEncoding))
            {
                //保存系统环境编码字符集
                Stm.WriteLine("Encoding = " + TxtEncoding.WebName);
                Stm.WriteLine("DevMode = " + DevMode.ToString());
                Stm.WriteLine("DebugMode = " + DebugMode.ToString());

                Stm.WriteLine("[object]");
                foreach (KeyValuePair<string, object> kp in m_cfgs)
                {
                    // int, float and string values go to their own sections below, so Load gives
                    // them back with their type. A null value is written as an empty one.
                    if (!(kp.Value is int || kp.Value is float || kp.Value is string))
                        Stm.WriteLine(kp.Key + " = " + kp.Value);
                }
                Stm.WriteLine("[int]");
                foreach (KeyValuePair<string, int> kp in m_cfgs_int)
                {
                    Stm.WriteLine(kp.Key + " = " + kp.Value.ToString());
                }
                // Int values held in m_cfgs follow the typed dictionary's entries; if a key sits
                // in both, two lines are written and Load keeps the later one, because SetConfig
                // overwrites.
                foreach (KeyValuePair<string, object> kp in m_cfgs.Where(p => p.Value is int))
                    Stm.WriteLine(kp.Key + " = " + kp.Value);
                Stm.WriteLine("[float]");
                foreach (KeyValuePair<string, float> kp in m_cfgs_float)
                {
                    Stm.WriteLine(kp.Key + " = " + kp.Value.ToString());
                }
                foreach (KeyValuePair<string, object> kp in m_cfgs.Where(p => p.Value is float))
                    Stm.WriteLine(kp.Key + " = " + kp.Value);
                Stm.WriteLine("[string]");
                foreach (KeyValuePair<string, string> kp in m_cfgs_str)
                {
                    Stm.WriteLine(kp.Key + " = " + kp.Value.ToString());
                }
                foreach (KeyValuePair<string, object> kp in m_cfgs.Where(p => p.Value is string))
                    Stm.WriteLine(kp.Key + " = " + kp.Value);
            }

        }
        public static void Load(string file)
        {
            // All entries are dropped before the file is read, so keys that the file does not
            // contain are gone after the load.
            Clear();
            // The file is read in TxtEncoding, the encoding Save writes; its Encoding line then
            // sets TxtEncoding for later saves and other text work.
            using (StreamReader Stm = new StreamReader(file, TxtEncoding))
            {
                // Lines before the first header, such as the Encoding, DevMode and DebugMode
                // lines, are read in object mode, but those three keys are matched by name before
                // the section type matters.
                ValueDataType vdt = ValueDataType._object;
                while (!Stm.EndOfStream)
                {
                    // Trimming lets indented headers and comment lines still match the exact
                    // comparisons below.
                    string line = Stm.ReadLine().Trim();
                    if (line.StartsWith("//") || string.IsNullOrEmpty(line))
                    {

                    }
                    else if (line == "[object]")
                    {
                        vdt = ValueDataType._object;
                    }
                    else if (line == "[int]")
                    {
                        vdt = ValueDataType._int;
                    }
                    else if (line == "[float]")
                    {
                        vdt = ValueDataType._float;
                    }
                    else if (line == "[string]")
                    {
                        vdt = ValueDataType._string;
                    }
                    else
                    {
                        // For "Width = 12" the key is "Width" and the value "12"; a line without
                        // "=" gives an empty key and value, and it is still stored under the empty
                        // key.
                        string key = GetConfigName(line);
                        string value = GetConfigValue(line);
                        if (key == "Encoding")
                        {
                            // Save writes the encoding's WebName, such as "utf-8", which
                            // Encoding.GetEncoding accepts back.
                            TxtEncoding = Encoding.GetEncoding(value);
                        }
                        else if (key == "DevMode")
                        {
                            // bool.Parse accepts the "True" and "False" text written by Save and
                            // throws on anything else, ending the load with the earlier keys
                            // already set.
                            DevMode = bool.Parse(value);
                        }
                        else if (key == "DebugMode")
                        {
                            DebugMode = bool.Parse(value);
                        }
                        else
                        {
                            switch (vdt)
                            {
                                case ValueDataType._object:
                                    // Save puts ints, floats and strings in their own sections,
                                    // so True or False here is a saved bool; other values are
                                    // read back as their ToString() text.
                                    bool b;
                                    if (bool.TryParse(value, out b))
                                        SetConfig<bool>(key, b);
                                    else
                                        SetConfig<string>(key, value);
                                    break;
                                case ValueDataType._int:
                                    // Every SetConfig<T> call in this switch stores into m_cfgs;
                                    // the int, float and string dictionaries are only ever cleared
                                    // and written out by Save, never filled here, so after a
                                    // reload all four sections end up in the object dictionary,
                                    // each value with its section's type.
                                    SetConfig<int>(key, int.Parse(value));
                                    break;
                                case ValueDataType._float:
                                    SetConfig<float>(key, float.Parse(value));
                                    break;
                                case ValueDataType._string:
                                    SetConfig<string>(key, value);
                                    break;

                            }
                        }

                    }



                }
            }
        }
        /// <summary>
        /// Reads name/value pairs from the Server_Sys_CfgInfo table into the store as strings;
        /// existing keys with the same name are overwritten, and other keys are kept.
        /// </summary>
        public static void LoadFromDB(string connCtr, string dbtype)
        {
            // The name is lower-cased, so "SqlServer" also matches; only "sqlserver" reads
            // anything, and the other listed names or unknown names leave the store unchanged.
            switch (dbtype.ToLower())
            {
                case "sqlite":
                    break;
                case "access":
                    break;
                case "sqlserver":
                    using (SqlConnection conn = new SqlConnection(connCtr))
                    {
                        conn.Open();
                        using (SqlCommand comm = conn.CreateCommand())
                        {
                            comm.CommandType = CommandType.Text;
                            comm.CommandText = "SELECT Cfg_Name,Cfg_Value FROM Server_Sys_CfgInfo";
                            // CloseConnection closes the connection as soon as the reader is
                            // disposed, ahead of the outer using.
                            using (SqlDataReader dr = comm.ExecuteReader(CommandBehavior.CloseConnection))
                            {
                                if (dr != null && dr.HasRows)
                                {
                                    while (dr.Read())
                                    {
                                        // Column 0 is the key and column 1 the value; a database
                                        // NULL becomes an empty string through ToString.
                                        SetConfig<string>(dr[0].ToString(), dr[1].ToString());
                                    }
                                }
                            }

                        }
                    }
                    break;
                case "oracle":
                    break;
                case "mysql":
                    break;
                case "pgsql":
                    break;
            }
        }


        /// <summary>
        /// Empties the object store and the three typed dictionaries under the lock; the static
        /// fields such as DevMode and TxtEncoding keep their values.
        /// </summary>
        public static void Clear()
        {
            lock (locker)
            {
                m_cfgs.Clear();
                m_cfgs_float.Clear();
                m_cfgs_int.Clear();
                m_cfgs_str.Clear();
            }
        }

        /// <summary>
        /// Splits at the first "=", so "a = b=c" gives the value "b=c"; for "Width = 12" the index
        /// is 6 and Substring(7, 3) gives " 12", which is trimmed to "12".
        /// </summary>
        private static string GetConfigValue(string str)
        {
            int Index = str.IndexOf("=");
            if (Index < 0)
            {
                return string.Empty;
            }
            int len = str.Length;
            return str.Substring(Index + 1, len - Index - 1).Trim();
        }
        /// <summary>
        /// Everything before the first "=", trimmed; any later "=" belongs to the value.
        /// </summary>
        private static string GetConfigName(string str)
        {
            int Index = str.IndexOf("=");
            if (Index < 0)
            {
                return string.Empty;
            }
            return str.Substring(0, Index).Trim();

        }

        internal class CfgInfo
        {
            /// <summary>
            /// 配置项名称Key
            /// </summary>
            internal string Key;
            /// <summary>
            /// 配置项值
            /// </summary>
            internal object Value;
            /// <summary>
            /// 配置项注释
            /// </summary>
            internal string Commet;
        }

        /// <summary>
        /// Marks which section header Load saw last and so how it parses the following values.
        /// </summary>
        enum ValueDataType
        {
            _object = 0,
            _int = 1,
            _float = 2,
            _string = 3,
        }
        /// <summary>
        /// 获得AppData下新的文件名
        /// </summary>
        public static string GetWithAppDataDir(string filename)
        {
            // Path.Combine returns filename unchanged when AppDataDirectory is empty or when
            // filename is itself a rooted path.
            return Path.Combine(AppDataDirectory, filename);
        }

        /// <summary>
        /// 打开的文件版本，主要是用于特殊情况
        /// 目前用于打开较早期的工艺设计文件
        /// </summary>
        public static string OpenFileVersion
        {
            get
            {
                return m_OpenFileVersion;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    m_OpenFileVersion = "1.4.2.0";
                }
                else
                {
                    m_OpenFileVersion = value;
                }
            }
        }
        /// <summary>
        /// Returns null both for a missing key and for a key stored with a null value.
        /// </summary>
        public static object GetConfig(string key)
        {
            object ret;
            lock (locker)
            {
                if (m_cfgs.TryGetValue(key, out ret))
                {
                    return ret;
                }
                return null;
            }
        }

        /// <summary>
        /// A missing key gives an empty string; a stored value that is not a string makes the cast
        /// throw InvalidCastException.
        /// </summary>
        public static string GetStrCfg(string key)
        {
            object ret;
            lock (locker)
            {
                if (m_cfgs.TryGetValue(key, out ret))
                {
                    return (string)ret;
                }
                return string.Empty;
            }
        }

        /// <summary>
        /// The cast unboxes, so T must match the stored type exactly: a value Load read from the
        /// [int] section reads as int, and asking for float or long throws.
        /// </summary>
        public static T GetConfig<T>(string key)
        {
            lock (locker)
            {
                // GetConfig takes the same lock again, which is allowed because C# locks are
                // re-entrant for the owning thread.
                var v = GetConfig(key);
                if (v == null)
                {
                    return default(T);
                }
                return (T)v;
            }
        }
        /// <summary>
        /// When the key is missing or null, the default is stored, so later reads return it and
        /// Save writes it to the file.
        /// </summary>
        public static T GetConfig<T>(string key, T defaultValue)
        {
            lock (locker)
            {
                var v = GetConfig(key);
                if (v == null)
                {
                    SetConfig<T>(key, defaultValue);
                    return defaultValue;
                }
                return (T)v;
            }
        }
        /// <summary>
        /// Adds the key or replaces its value; unlike the object overload it never updates DevMode,
        /// and a bool argument resolves to this generic overload.
        /// </summary>
        public static void SetConfig<T>(string key, T value)
        {
            lock (locker)
            {
                if (!m_cfgs.ContainsKey(key))
                {
                    m_cfgs.Add(key, value);
                }
                else
                {
                    m_cfgs[key] = value;
                }
            }
        }
        /// <summary>
        /// Called when the argument's static type is object; in that case C# prefers this
        /// non-generic overload over SetConfig&lt;T&gt;.
        /// </summary>
        public static void SetConfig(string key, object obj)
        {
            lock (locker)
            {
                if (!m_cfgs.ContainsKey(key))
                {
                    m_cfgs.Add(key, obj);
                }
                else
                {
                    m_cfgs[key] = obj;
                }
                // The == comparison is case-sensitive, unlike the dictionary key, so only the
                // exact key "cf_devmode" also sets DevMode, and a non-bool value there makes the
                // cast throw.
                if (key == "cf_devmode")
                {
                    DevMode = (bool)obj;
                }
            }
        }


    }
}
