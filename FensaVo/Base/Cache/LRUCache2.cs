/*
 * Keeps key/value pairs in a locked LRUDictionary, each stamped with the time it was set and with
 * a live time taken from the constructor, while a repeating timer drops entries that have outlived
 * it. The sweep walks the dictionary's list from its first node, stops at the first entry still
 * alive, removes the expired ones and raises Removed for each. Get refreshes an entry's time
 * stamp, Set replaces the entry with a new stamp, and every read or write takes the same lock as
 * the sweep. Close stops and disposes the timer, which ends the sweeps.
 */
using System;
using System.Collections.Generic;

using FensaVo.Base.Collection;
using System.Timers;
using System.Threading;

namespace FensaVo.Base.Cache
{
    public class LRUCache2<TKey, TValue> : ICacheStrategy<TKey, TValue>
    {
        /// <summary>
        /// Per-entry wrapper; Get resets TimeStamp, so an entry expires LiveTime after its last Set
        /// or Get rather than after it was first added.
        /// </summary>
        private class TimedValue<TValue1>
        {
            internal TValue1 Value;
            internal DateTime TimeStamp;
            
            internal TimeSpan LiveTime;
            internal TimedValue(DateTime timestamp, TimeSpan livetime, TValue1 value)
            {
                TimeStamp = timestamp;
                Value = value;
                LiveTime = livetime;
            }
        }
        /// <summary>
        /// Live time given to each wrapper that Set creates.
        /// </summary>
        private TimeSpan m_LiveTime;
        private System.Timers.Timer m_Timer;

        /// <summary>
        /// Guards m_Dict for the public members, the timer sweep and callers of BeginLock/EndLock.
        /// </summary>
        private object m_locker=new object();
        private LRUDictionary<TKey, TimedValue<TValue>> m_Dict = new LRUDictionary<TKey, TimedValue<TValue>>();
        
        /// <summary>
        /// interval is the sweep period in milliseconds and must be positive for
        /// System.Timers.Timer; the timer starts at once, so a sweep can run before anything is
        /// added.
        /// </summary>
        public LRUCache2(int interval,TimeSpan liveTime)
        {
            m_LiveTime = liveTime;
            m_Timer = new System.Timers.Timer(interval);
            m_Timer.Elapsed += new ElapsedEventHandler(m_Timer_Elapsed);
            m_Timer.Enabled = true;
            m_Timer.AutoReset = true;
            m_Timer.Start();
        }

        /// <summary>
        /// Runs on a thread pool thread each interval; for example, with a live time of 5 minutes
        /// an entry stamped 10:00:00 is removed by any sweep at 10:05:00 or later, since the test
        /// uses &gt;=.
        /// </summary>
        void m_Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            var now = DateTime.Now;

            List<TKey> needDel = new List<TKey>(128);
            lock (m_locker)
            {
                // The walk ends at the first live entry, so an expired entry behind it stays until
                // a later sweep reaches it.
                for (var m = m_Dict.List.First; m != null; m=m.Next)
                {
                    if (now - m.Value.Value.TimeStamp >= m.Value.Value.LiveTime)
                    {
                        needDel.Add(m.Value.Key);
                        
                    }
                    else 
                    {
                        break;
                    }
                }
                // Keys are removed only after the walk, so the list is not changed while its nodes
                // are being followed.
                foreach (var key in needDel)
                {
                    var value=m_Dict[key];
                    m_Dict.Remove(key);
                    // Handlers run while m_locker is held, so a blocking handler holds up every
                    // other cache call; only this sweep raises Removed, not Remove, Clear or
                    // Close.
                    m_Removed?.Invoke(new KeyValuePair<TKey,TValue>(key,value.Value));
                }
            }

        }

        public int Count
        {
            get 
            {
                lock (m_locker)
                {
                    // Counts the nodes in the dictionary's list, including expired ones no sweep
                    // has reached yet.
                    return this.m_Dict.List.Count;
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
        /// With clear false the entries stay in memory, but no sweep removes them any more.
        /// </summary>
        public int Close(bool clear)
        {
            if (clear)
            {
                lock (m_locker)
                {
                    this.m_Dict.Clear();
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
        /// A missing key gives default(TValue), which cannot be told apart from a stored default
        /// value.
        /// </summary>
        public TValue Get(TKey key)
        {
            lock (m_locker)
            {
                TimedValue<TValue> value;
                if (this.m_Dict.TryGetValue(key, out value))
                {
                    value.TimeStamp = DateTime.Now;
                    return value.Value;
                }
                else
                {
                    return default(TValue);
                }
            }
        }
        public TValue Get(TKey key, TKey key2)
        {
            throw new NotSupportedException();
        }
        public void Set(TKey key, TValue value)
        {
            lock (m_locker)
            {
                // Both branches store a new wrapper, so the entry's stamp and live time start
                // over.
                if (m_Dict.ContainsKey(key))
                {
                    m_Dict[key] = new TimedValue<TValue>(DateTime.Now, m_LiveTime, value);
                }
                else
                {
                    m_Dict.Add(key, new TimedValue<TValue>(DateTime.Now, m_LiveTime, value));
                }
            }
        }
        public void Set(TKey key, TKey key2, TValue value)
        {
            throw new NotSupportedException();
        }
        public void Set(TKey key, TValue value, TimeSpan delAfter)
        {
            throw new NotSupportedException();
        }

        public void Set(TKey key, TKey key2, TValue value, TimeSpan delAfter)
        {
            throw new NotSupportedException();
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
        /// As an iterator it takes the lock on the first MoveNext and holds it until the
        /// enumeration ends or is disposed, so the sweep and all other calls wait meanwhile.
        /// </summary>
        public IEnumerable<KeyValuePair<TKey, TValue>> GetItems()
        {
            lock (m_locker)
            {
                foreach (var item in m_Dict.List)
                {
                    yield return new KeyValuePair<TKey, TValue>(item.Key,item.Value .Value );
                }

            }
        }

        /// <summary>
        /// A null action returns silently; otherwise the action runs under the lock once per node,
        /// first to last.
        /// </summary>
        public void ForEach(Action<KeyValuePair<TKey, TValue>> action)
        {
            if (action == null)
            { 
                return;
            }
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

        private Action<KeyValuePair<TKey, TValue>> m_Removed;
        /// <summary>
        /// The Synchronized accessors lock on this instance, not on m_locker.
        /// </summary>
        public event Action<KeyValuePair<TKey, TValue>> Removed
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            add { m_Removed += value; }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            remove { m_Removed -= value; }
        }
        /// <param name="ms">毫秒</param>
        public bool BeginLock(int ms)
        {
            // Takes the same monitor as every cache call, so a caller can hold it across several
            // calls; Monitor is reentrant on one thread, and on false nothing is held, so EndLock
            // must not follow.
            return Monitor.TryEnter(m_locker, ms);
        }

        public void BeginLock()
        {
            Monitor.Enter(m_locker);
        }

        public void EndLock()
        {
            // Must run on the thread that took the lock, once for each successful BeginLock.
            Monitor.Exit(m_locker);
        }
    }
}
