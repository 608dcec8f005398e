/*
 * Builds comma-separated SQL fragments from a type's public properties and caches them per type,
 * operation and exclusion list. Update gives "A=@A,B=@B", Select gives "A,B" and Insert gives
 * "@A,@B". Each method skips names in the exclusion list, matched without regard to case, and any
 * property marked with SqlFieldGeneratorIgnoreAttribute. The fragments come out in the order
 * GetProperties returns the properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace FensaVo.Base.DB
{
    public class SqlFieldGenerator
    {
        /// <summary>
        /// One cache for all three operations; the "$update$", "$select$" or "$insert$" tag in the
        /// key keeps their entries apart.
        /// </summary>
        private static Dictionary<string, string> m_sqlString = new Dictionary<string, string>();
        public static string Update(Type t, params string[] except)
        {
            string key;
            string ss;
            // The key joins the exclusions as given, so ("Id") and ("id") get separate entries
            // that hold the same text.
            if (except == null)
                key = t.FullName + "$update$" + "null";
            else
                key = t.FullName + "$update$" + string.Join(",", except);
            lock (m_sqlString)
            {
                if (m_sqlString.TryGetValue(key, out ss))
                {
                    return ss;
                }
            }
            StringBuilder sb = new StringBuilder();
            PropertyInfo[] ps = t.GetProperties();
            foreach (PropertyInfo p in ps)
            {
                // The exclusions are matched without regard to case, unlike the key.
                if (except != null && Array.Exists(except, x => x.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) || HasIgnoreAttr(p))
                    continue;
                sb.Append(p.Name + "=@" + p.Name);
                sb.Append(",");
            }
            // Drops the trailing comma. If every property was skipped the builder is empty, and
            // Remove(-1, 1) throws.
            sb.Remove(sb.Length - 1, 1);
            ss = sb.ToString();
            lock (m_sqlString)
            {
                // The lookup and the store use separate locks, so two threads may both build the
                // text; only the first result is kept.
                if (!m_sqlString.ContainsKey(key))
                {
                    m_sqlString.Add(key, ss);
                }
            }
            return ss;
        }
        public static string Update(Type t)
        {
            // Passing null makes except a null array, so the key ends in "null".
            return Update(t, null);
        }
        public static string Select(Type t, params string[] except)
        {
            string key;
            string ss;
            if (except == null)
                key = t.FullName + "$select$" + "null";
            else
                key = t.FullName + "$select$" + string.Join(",", except);
            lock (m_sqlString)
            {
                if (m_sqlString.TryGetValue(key, out ss))
                {
                    return ss;
                }
            }
            StringBuilder sb = new StringBuilder();
            PropertyInfo[] ps = t.GetProperties();
            foreach (PropertyInfo p in ps)
            {
                if (except != null && Array.Exists(except, x => x.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) || HasIgnoreAttr(p))
                    continue;
                // Column names only, for a select list.
                sb.Append(p.Name);
                sb.Append(",");
            }
            sb.Remove(sb.Length - 1, 1);
            ss = sb.ToString();
            lock (m_sqlString)
            {
                if (!m_sqlString.ContainsKey(key))
                {
                    m_sqlString.Add(key, ss);
                }
            }
            return ss;
        }
        public static string Select(Type t)
        {
            return Select(t, null);
        }
        public static string Insert(Type t, params string[] except)
        {
            string key;
            string ss;
            if (except == null)
                key = t.FullName + "$insert$" + "null";
            else
                key = t.FullName + "$insert$" + string.Join(",", except);
            lock (m_sqlString)
            {
                if (m_sqlString.TryGetValue(key, out ss))
                {
                    return ss;
                }
            }
            StringBuilder sb = new StringBuilder();
            PropertyInfo[] ps = t.GetProperties();
            foreach (PropertyInfo p in ps)
            {
                if (except != null && Array.Exists(except, x => x.Equals(p.Name, StringComparison.OrdinalIgnoreCase)) || HasIgnoreAttr(p))
                    continue;
                // Parameter names only, for a VALUES list.
                sb.Append("@" + p.Name);
                sb.Append(",");
            }
            sb.Remove(sb.Length - 1, 1);
            ss = sb.ToString();
            lock (m_sqlString)
            {
                if (!m_sqlString.ContainsKey(key))
                {
                    m_sqlString.Add(key, ss);
                }
            }
            return ss;
        }
        public static string Insert(Type t)
        {
            return Insert(t, null);
        }
        private static bool HasIgnoreAttr(PropertyInfo p)
        {
            object[] atts = p.GetCustomAttributes(true);
            foreach(var o in atts)
            {
                // Needs the exact type, so an attribute that derives from
                // SqlFieldGeneratorIgnoreAttribute does not count.
                if (o.GetType() == typeof(SqlFieldGeneratorIgnoreAttribute))
                    return true;
            }
            return false;
        }
    }
}
