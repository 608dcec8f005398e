/*
 * Wraps the ASP.NET cache reached through an HttpContext behind ICacheStrategy. Get reads an entry
 * by key, and the two-key Get reads a Dictionary stored under the first key. The Set overloads
 * insert entries that either never expire by time or expire after a sliding span. Init and Close
 * do no work and return 0, and Enabled is always true.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Caching;

namespace FensaVo.Base.Cache
{
    public class HttpContextCache : ICacheStrategy
    {
        #region ICacheStrategy 成员

        /// <summary>
        /// Every call reads and writes through this context's Cache property, so it must not be
        /// null.
        /// </summary>
        private HttpContext m_Context;
        /// <summary>
        /// Guards only the lookup inside the dictionary, not the cache read before it.
        /// </summary>
        private object m_locker = new object();
        public HttpContextCache(HttpContext context)
        {
            m_Context = context;
        }

        public bool Enabled
        {
            get { return true; }
        }

        public int Init(params string[] args)
        {
            return 0;
        }

        public int Close(bool clear)
        {
            return 0;
        }
        public object Get(string key)
        {
            return m_Context.Cache.Get(key);
        }

        public object Get(string key, string key2)
        {
            // If the entry is missing or is not a Dictionary<string, object>, the method returns
            // null. If the dictionary exists but lacks key2, its indexer throws
            // KeyNotFoundException.
            Dictionary<string, object> dict = m_Context.Cache.Get(key) as Dictionary<string, object>;

            lock (m_locker)
            {
                if (dict != null)
                {
                    return dict[key2];
                }
            }

            return null;
        }

        public void Set(string key, object value)
        {
            // Cache.Insert replaces an existing entry under the same key. With no absolute time and
            // a zero sliding span, the item only leaves under memory pressure.
            m_Context.Cache.Insert(key,
                value,
                null,
                DateTime.MaxValue,
                System.Web.Caching.Cache.NoSlidingExpiration,
                System.Web.Caching.CacheItemPriority.Normal,
                null);
        }

        public void Set(string key, string key2, object value)
        {
            throw new NotImplementedException();
        }

        public void Remove(string key)
        {
            throw new NotImplementedException();
        }

        public void Clear()
        {
            throw new NotImplementedException();
        }


        public void Set(string key, object value, TimeSpan delAfter)
        {
            // Sliding expiry drops the entry once delAfter passes without a read, and each read
            // restarts that span.
            m_Context.Cache.Insert(key,
    value,
    null,
    System.Web.Caching.Cache.NoAbsoluteExpiration,
    delAfter,
    System.Web.Caching.CacheItemPriority.Normal,
    null);
        }

        public void Set(string key, string key2, object value, TimeSpan delAfter)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
