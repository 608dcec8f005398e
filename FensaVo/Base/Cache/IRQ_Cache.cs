/*
 * Keeps an in-memory key/value cache whose entries either never expire or expire after a relative
 * or absolute time, with an optional callback on expiry. Each instance starts a 10 ms timer in its
 * constructor. On each tick the handler scans the dictionary, collects the keys whose time has run
 * out, removes them and invokes their callbacks. All reads, writes and the scan share one lock
 * object, so they run one at a time. Global hands out one lazily created shared instance, and
 * Dispose clears the entries and stops the timer.
 */
using System;
using System.Collections.Generic;
using System.Timers;
namespace FensaVo.Base.Cache
{
    /// <summary>
    /// 软件缓存
    /// </summary>
    public class IRQ_Cache:IDisposable
    {
        System.Timers.Timer m_Timer = null;
        /// <summary>
        /// The timer runs from construction on, so every new instance, not only Global, polls on
        /// its own 10 ms timer until Dispose.
        /// </summary>
        public IRQ_Cache()
        {
            m_Timer = new System.Timers.Timer();
            m_Timer.Enabled = true;
            m_Timer.Interval = 10;
            m_Timer.Elapsed += new System.Timers.ElapsedEventHandler(m_Timer_Elapsed);
            m_Timer.Start();
        }


        private static IRQ_Cache m_instence = null;
        private static object globalLocker = new object();
        /// <summary>
        /// 单例模式下，保持常驻内存的全局缓存
        /// </summary>
        public static IRQ_Cache Global
        {
            get
            {
                // Locking around the null check keeps two threads from each creating an instance
                // on first access.
                lock (globalLocker)
                {
                    if (m_instence == null)
                    {
                        m_instence = new IRQ_Cache();
                    }
                    return m_instence;
                }
            }
        }
        /// <summary>
        /// 缓存对象类
        /// </summary>
        class CacheObject
        {
            internal object Value;
            internal CacheDepcy DepcyType;
            internal TimeSpan ExpireAfter;
            internal DateTime ExpireAt;
            internal DateTime CachedAt;
            internal string[] WatchFiles;
            internal string WatchDBTable;
            internal CacheExpireCallback ExpireCallback;
        }
        enum CacheDepcy
        { 
            /// <summary>
            /// 无依赖关系，不过期
            /// </summary>
            None,
            /// <summary>
            /// 相对时间依赖，如10秒后
            /// </summary>
            RelTime,
            /// <summary>
            /// 绝对时间依赖，如某时间点后
            /// </summary>
            AbsTime,
            /// <summary>
            /// 文件依赖，文件一变化就失效
            /// </summary>
            File,
            /// <summary>
            /// 数据库表依赖，数据库表中数据一变化就失效
            /// </summary>
            DBTable
        }
        Dictionary<string, CacheObject> m_Cache = new Dictionary<string, CacheObject>();
        Dictionary<string, bool> m_CacheUpdate = new Dictionary<string, bool>();
        object locker = new object();

        /// <summary>
        /// Elapsed runs on thread-pool threads and can overlap if a scan takes longer than 10 ms;
        /// taking locker makes overlapping ticks run one after another. Only AbsTime and RelTime
        /// entries are checked here, so any other entry stays until Remove or Clear.
        /// </summary>
        private void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (locker)
            {
                // Keys are gathered first and removed in a second loop because removing from a
                // Dictionary while enumerating it throws InvalidOperationException.
                List<string> delete = new List<string>();
                foreach(KeyValuePair<string,CacheObject> kv in m_Cache)
                {
                    CacheObject co = kv.Value;
                    switch (co.DepcyType)
                    { 
                        case CacheDepcy.AbsTime:
                            TimeSpan ts1 = co.ExpireAt - DateTime.Now;
                            // An absolute entry goes once less than 500 ms remain, so up to half a
                            // second early: with ExpireAt at 12:00:00.000, a tick at 11:59:59.600
                            // leaves 400 ms and removes it; a time already past gives a negative
                            // span and is removed too.
                            if (ts1 < new TimeSpan(0, 0, 0, 0, 500))
                            {
                                delete.Add(kv.Key);
                            }
                            break;
                        case CacheDepcy.RelTime:
                            TimeSpan ts2 = DateTime.Now - co.CachedAt;
                            // Strictly greater, so with an ExpireAfter of 10 s the entry is
                            // removed on the first tick after 10 s have passed since CachedAt.
                            if (ts2 > co.ExpireAfter)
                            {
                                delete.Add(kv.Key);
                            }
                            break;
                    }
                }
                foreach (string s in delete)
                {
                    CacheObject co = m_Cache[s];
                    m_Cache.Remove(s);
                    if (co.ExpireCallback != null)
                    {
                        // The callback runs on the timer thread while the lock is held, so other
                        // callers wait until it returns. The entry is already gone, so the
                        // callback may add a fresh value under the same key.
                        co.ExpireCallback(s, co.Value);
                    }
                }
            }
            
        }
        
        /// <summary>
        /// 添加不过期的缓存
        /// </summary>
        public void AddCache(string key,object value)
        {
            CacheObject co = new CacheObject();
            co.Value = value;
            co.DepcyType = CacheDepcy.None;
            
            lock (locker)
            {
                // Dictionary.Add throws ArgumentException if the key is already present and
                // ArgumentNullException for a null key; check with IsKeyUsed or call Remove before
                // adding again.
                m_Cache.Add(key, co);
            }
        }
        public bool IsKeyUsed(string key)
        {
            lock (locker)
            {
                return m_Cache.ContainsKey(key);
            }
        }
        /// <summary>
        /// 添加在指定时间段后过期的缓存
        /// </summary>
        public void AddCache(string key,object value,TimeSpan expireAfter,CacheExpireCallback expireCallback)
        {
            CacheObject co = new CacheObject();
            co.Value = value;
            co.DepcyType = CacheDepcy.RelTime;
            co.ExpireAfter = expireAfter;
            co.ExpireCallback = expireCallback;
            // CachedAt is stamped before the lock is taken, so any wait for the lock counts toward
            // ExpireAfter.
            co.CachedAt = DateTime.Now;
            lock (locker)
            {
                m_Cache.Add(key, co);
            }
        }
        /// <summary>
        /// 设置某个key的cache
        /// </summary>
        public void AddCache(string key, object value,DateTime expireAt, CacheExpireCallback expireCallback)
        {
            CacheObject co = new CacheObject();
            co.Value = value;
            co.DepcyType = CacheDepcy.AbsTime;
            co.ExpireAt = expireAt;
            co.ExpireCallback = expireCallback;
            lock (locker)
            {
                m_Cache.Add(key, co);
            }
        }
        /// <summary>
        /// 获取某key中的缓存
        /// </summary>
        public object GetCache(string key)
        {
            lock (locker)
            {
                CacheObject co = null;
                if (m_Cache.TryGetValue(key, out co))
                {
                    return co.Value;
                }
                // A missing key and a key stored with a null value both give null.
                return null;
            }
        }
        public void Remove(string key)
        {
            lock (locker)
            {
                // Removing a missing key does nothing, and no expiry callback is called here.
                m_Cache.Remove(key);
            }
        }
        /// <summary>
        /// 清除缓存
        /// </summary>
        public void Clear()
        {
            lock (locker)
            {
                m_Cache.Clear();
            }
        }

        public void Dispose()
        {
            // Entries are cleared before the timer stops, and cleared entries get no expiry
            // callback.
            this.Clear();
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer.Dispose();
            }
        }
    }
}
