/*
 * Keeps cached values keyed by string (or by a generic key), each with a timestamp and a lifetime,
 * in an LRUDictionary whose linked list a timer walks to drop expired entries. Reads and writes
 * refresh an entry's timestamp, so an entry expires only after going unused for its lifetime.
 * Every access and each timer tick take the same lock object, because the timer fires on another
 * thread. The generic cache also raises Removed for each entry it expires and lets callers hold
 * the lock across several calls with BeginLock and EndLock.
 */
using FensaVo.Base.Collection;
using System;
using System.Collections.Generic;

namespace FensaVo.Base.Cache
{
    public class LRUCache : ICacheStrategy
    {
        /// <summary>
        /// TimeStamp is the time of the last write or read, and LiveTime is measured from it, so
        /// the entry expires once TimeStamp + LiveTime has passed.
        /// </summary>
        private class TimedValue
        {
            internal object Value;
            internal DateTime TimeStamp;
            internal TimeSpan LiveTime;
            internal TimedValue(DateTime timestamp, TimeSpan livetime, object value)
            {
                this.TimeStamp = timestamp;
                this.Value = value;
                this.LiveTime = livetime;
            }
        }
        private LRUDictionary<string, TimedValue> m_Dict = new LRUDictionary<string, TimedValue>();
        private object m_locker = new object();
        private TimeSpan m_LiveTime;
        private System.Timers.Timer m_Timer;
        /// <summary>
        /// The interval is the timer period in milliseconds. The timer starts here, so expiry
        /// checks begin as soon as the cache is built.
        /// </summary>
        public LRUCache(int interval, TimeSpan liveTime)
        {
            m_LiveTime = liveTime;
            m_Timer = new System.Timers.Timer(interval);
            m_Timer.Elapsed += m_Timer_Elapsed;
            m_Timer.Enabled = true;
            m_Timer.Start();
        }

        /// <summary>
        /// Timer ticks run on a thread-pool thread, so the walk and the removals happen under
        /// m_locker to keep them from overlapping Get and Set.
        /// </summary>
        private void m_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var nowTime = DateTime.Now;
            List<string> removeKeys = new List<string>(128);
            lock (m_locker)
            {
                // Entries carry their own lifetimes, so every entry is checked: one that has not
                // expired may sit ahead of one that has.
                for (var node = m_Dict.List.First; node != null; node = node.Next)
                {
                    // An entry stored at 10:00:00 with a 30 s lifetime is removed by the first
                    // tick at or after 10:00:30, unless a Get has moved its timestamp later.
                    if (nowTime - node.Value.Value.TimeStamp >= node.Value.Value.LiveTime)
                        removeKeys.Add(node.Value.Key);
                }
                // Keys are gathered first and removed afterwards, so the list is not changed while
                // it is being walked.
                foreach (var key in removeKeys)
                {
                    m_Dict.Remove(key);
                }
            }
        }

        public bool Enabled
        {
            get { return true; }
        }

        public int Init(params string[] args)
        {
            return 0;
        }

        /// <summary>
        /// The timer is stopped and disposed here, so no expiry happens afterwards even though Get
        /// and Set still work.
        /// </summary>
        public int Close(bool clear)
        {
            if (clear)
            {
                lock (m_locker)
                {
                    m_Dict.Clear();
                }
            }
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer.Dispose();
            }
            return 0;
        }

        /// <summary>
        /// Reading an entry resets its timestamp, which gives a sliding expiry. An entry with a 5 s
        /// lifetime read at 4 s lasts until about 9 s.
        /// </summary>
        public object Get(string key)
        {
            lock (m_locker)
            {
                TimedValue retObj;
                if (m_Dict.TryGetValue(key, out retObj))
                {
                    retObj.TimeStamp = DateTime.Now;
                    return retObj.Value;
                }
                return null;
            }
        }

        public object Get(string key, string key2)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// With TimeSpan.MaxValue as the lifetime, the elapsed time can never reach it, so entries
        /// stored this way are never expired by the timer. Replacing an entry builds a new
        /// TimedValue, which resets both its timestamp and its lifetime.
        /// </summary>
        public void Set(string key, object value)
        {
            lock (m_locker)
            {
                if (m_Dict.ContainsKey(key))
                    m_Dict[key] = new TimedValue(DateTime.Now, TimeSpan.MaxValue, value);
                else
                    m_Dict.Add(key, new TimedValue(DateTime.Now, TimeSpan.MaxValue, value));
            }
        }

        public void Set(string key, string key2, object value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The delAfter lifetime is counted from now. Overwriting a key replaces its previous
        /// lifetime with this one.
        /// </summary>
        public void Set(string key, object value, TimeSpan delAfter)
        {
            lock (m_locker)
            {
                if (m_Dict.ContainsKey(key))
                    m_Dict[key] = new TimedValue(DateTime.Now, delAfter, value);
                else
                    m_Dict.Add(key, new TimedValue(DateTime.Now, delAfter, value));
            }
        }

        public void Set(string key, string key2, object value, TimeSpan delAfter)
        {
            throw new NotImplementedException();
        }

        public void Remove(string key)
        {
            lock (m_locker)
            {
                m_Dict.Remove(key);
            }
        }

        public void Clear()
        {
            lock (m_locker)
            {
                m_Dict.Clear();
            }
        }
    }
    /// <summary>
    /// This is the typed version of the cache. New entries take the lifetime given to the
    /// constructor, and it adds Count, enumeration, an external lock and a Removed notification.
    /// </summary>
    public class LRUCache<TKey, TValue> : ICacheStrategy<TKey, TValue>
    {
        private class TimedValue<TValue1>
        {
            internal TValue1 Value;
            internal DateTime TimeStamp;
            internal TimeSpan LiveTime;
            internal TimedValue(DateTime timestamp, TimeSpan livetime, TValue1 value)
            {
                this.TimeStamp = timestamp;
                this.Value = value;
                this.LiveTime = livetime;
            }
        }
        private TimeSpan m_LiveTime;
        private System.Timers.Timer m_Timer;
        private object m_locker = new object();
        private LRUDictionary<TKey, TimedValue<TValue>> m_Dict = new LRUDictionary<TKey, TimedValue<TValue>>();
        /// <summary>
        /// liveTime becomes the lifetime of every key first added through Set. AutoReset keeps the
        /// timer firing every interval instead of only once.
        /// </summary>
        public LRUCache(int interval, TimeSpan liveTime)
        {
            m_LiveTime = liveTime;
            m_Timer = new System.Timers.Timer(interval);
            m_Timer.Elapsed += m_Timer_Elapsed;
            m_Timer.Enabled = true;
            m_Timer.AutoReset = true;
            m_Timer.Start();
        }
        public int Count
        {
            get
            {
                lock (m_locker)
                {
                    return m_Dict.List.Count;
                }
            }
        }

        /// <summary>
        /// Each expired entry's value is read before it is removed, so that Removed can report the
        /// key together with its last value.
        /// </summary>
        private void m_Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            var nowTime = DateTime.Now;
            List<TKey> removeKeys = new List<TKey>(128);
            lock (m_locker)
            {
                for (var node = m_Dict.List.First; node != null; node = node.Next)
                {
                    // The scan stops at the first entry that has not expired. Entries after it are
                    // left until a later tick finds them first in the list.
                    if ((nowTime - node.Value.Value.TimeStamp >= node.Value.Value.LiveTime))
                        removeKeys.Add(node.Value.Key);
                    else
                        break;
                }
                foreach (var key in removeKeys)
                {
                    var removed = m_Dict[key];
                    m_Dict.Remove(key);
                    // Handlers run on the timer thread while m_locker is held, so other cache
                    // calls wait until they return.
                    m_Removed?.Invoke(new KeyValuePair<TKey, TValue>(key, removed.Value));
                }
            }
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
            if (clear)
            {
                lock (m_locker)
                {
                    m_Dict.Clear();
                }
            }
            if (m_Timer != null)
            {
                m_Timer.Stop();
                m_Timer.Dispose();
            }
            return 0;
        }

        public TValue Get(TKey key)
        {
            lock (m_locker)
            {
                TimedValue<TValue> retObj;
                if (m_Dict.TryGetValue(key, out retObj))
                {
                    retObj.TimeStamp = DateTime.Now;
                    return retObj.Value;
                }
                return default(TValue);
            }
        }

        public TValue Get(TKey key, TKey key2)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// An existing key keeps its original LiveTime, and only its value and timestamp change. A
        /// new key gets the constructor's lifetime.
        /// </summary>
        public void Set(TKey key, TValue value)
        {
            lock (m_locker)
            {
                if (m_Dict.ContainsKey(key))
                {
                    var item = m_Dict[key];
                    item.TimeStamp = DateTime.Now;
                    item.Value = value;
                }
                else
                    m_Dict.Add(key, new TimedValue<TValue>(DateTime.Now, m_LiveTime, value));
            }
        }

        public void Set(TKey key, TKey key2, TValue value)
        {
            throw new NotImplementedException();
        }

        public void Set(TKey key, TValue value, TimeSpan delAfter)
        {
            throw new NotImplementedException();
        }

        public void Set(TKey key, TKey key2, TValue value, TimeSpan delAfter)
        {
            throw new NotImplementedException();
        }

        public void Remove(TKey key)
        {
            lock (m_locker)
            {
                m_Dict.Remove(key);
            }
        }

        public void Clear()
        {
            lock (m_locker)
            {
                m_Dict.Clear();
            }
        }

        /// <summary>
        /// The lock is taken on the first MoveNext and held until enumeration finishes or the
        /// enumerator is disposed, so callers should complete or dispose it, as foreach does.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetItems()
        {
            lock (m_locker)
            {
                foreach (KeyValuePair<TKey, TimedValue<TValue>> item in m_Dict.List)
                    yield return new KeyValuePair<TKey, TValue>(item.Key, item.Value.Value);
            }
        }

        /// <summary>
        /// A null action does nothing. Otherwise the action is called once per entry in list order,
        /// with the lock held for the whole walk.
        /// </summary>
        public void ForEach(Action<KeyValuePair<TKey, TValue>> action)
        {
            if (action == null) return;
            lock (m_locker)
            {
                var node = m_Dict.List.First;
                while (node != null)
                {
                    action(new KeyValuePair<TKey, TValue>(node.Value.Key, node.Value.Value.Value));
                    node = node.Next;
                }
            }
        }

        /// <summary>
        /// Exposes the cache's own lock so a caller can group several calls into one step. Because
        /// Monitor is reentrant, the cache's methods still work inside. This overload returns false
        /// if the lock is not acquired within ms milliseconds.
        /// </summary>
        public bool BeginLock(int ms)
        {
            return System.Threading.Monitor.TryEnter(m_locker, ms);
        }

        public void BeginLock()
        {
            System.Threading.Monitor.Enter(m_locker);
        }

        /// <summary>
        /// Call this only after a successful BeginLock on the same thread, because Monitor.Exit
        /// throws otherwise.
        /// </summary>
        public void EndLock()
        {
            System.Threading.Monitor.Exit(m_locker);
        }

        private Action<KeyValuePair<TKey, TValue>> m_Removed;
        /// <summary>
        /// Removed is raised only by timer expiry, never by Remove, Clear or Close. The
        /// Synchronized accessors lock the cache instance itself, not m_locker.
        /// </summary>
        public event Action<KeyValuePair<TKey, TValue>> Removed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { m_Removed += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { m_Removed -= value; }
        }
    }
}
