/*
 * Keeps at most MaxCount key/value pairs sorted by key. When an insert goes past the limit,
 * StoreMax decides whether the smallest or the largest key is dropped. Both Add overloads,
 * ForEachValue and Clear take the same lock around the inner SortedList, and the out overload also
 * reports the evicted pair through RemovedItem. Keys are never duplicated: a key already present
 * is refused, not overwritten.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FensaVo.Base.Collection
{
    /// <summary>
    /// 个数有限制的 SortedList,线程安全的
    /// </summary>
    public class MaxCountSortedList<T, V> where T : IComparable<T>
    {
        /// <summary>
        /// SortedList keeps Keys in ascending order, so index 0 is always the smallest key and
        /// index Count - 1 the largest, which the eviction steps rely on.
        /// </summary>
        SortedList<T, V> m_List = new SortedList<T, V>();

        /// <summary>
        /// With storeMax true the largest keys are kept and eviction takes index 0; with false the
        /// smallest are kept and eviction takes the last index. The parameterless constructor gives
        /// a limit of 10 that keeps the largest keys.
        /// </summary>
        public MaxCountSortedList(int maxCount, bool storeMax)
        {
            this.MaxCount = maxCount;
            this.StoreMax = storeMax;
        }

        public MaxCountSortedList(int maxCount)
            : this(maxCount, true)
        {
        }

        public MaxCountSortedList()
            : this(10)
        {
        }

        /// <summary>
        /// Reads by position in ascending key order, so this[0] is the value of the smallest stored
        /// key.
        /// </summary>
        public V this[int index]
        {
            get
            {
                if (index >= this.Count)
                {
                    throw new IndexOutOfRangeException();
                }
                return this.m_List[this.m_List.Keys[index]];
            }
        }
        /// <summary>
        /// 最大的记录数量
        /// </summary>
        public int MaxCount { get; set; }
        /// <summary>
        /// 若超出记录数量的限制，是否保留较大的记录
        /// </summary>
        public bool StoreMax { get; set; }

        public int Count
        {
            get
            {
                return m_List.Count;
            }
        }

        /// <summary>
        /// Visits values in ascending key order while holding the lock, so Add and Clear from other
        /// threads wait until the action has run on every value; a null action does nothing.
        /// </summary>
        public void ForEachValue(Action<V> action)
        {
            if (action == null)
            {
                return;
            }
            lock (locker)
            {
                foreach (var value in this.m_List.Values)
                {
                    action(value);
                }
            }
        }
        /// <summary>
        /// 添加记录
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public bool Add(T key, V value)
        {
            // Returns true only when the pair was stored; a null key is refused before the lock is
            // taken.
            if (key == null)
            {
                return false;
            }

            int currentCount;
            lock (locker)
            {
                // currentCount is the size before the insert; after an insert the list holds
                // currentCount + 1 entries, and that decides whether one must be evicted.
                currentCount = this.m_List.Count;

                // Below MaxCount any new key is inserted; a key that is already present falls
                // through and is refused as on a full list.
                if (currentCount < this.MaxCount && !this.m_List.ContainsKey(key))//没有达到数量
                {
                    this.m_List.Add(key, value);
                    return true;
                }

                // With MaxCount 3 and keys {1,3,5}, adding 4 passes 1 < 4, the list becomes
                // {1,3,4,5}, and RemoveAt(0) drops 1 to leave {3,4,5}; adding 0 fails the
                // comparison and returns false.
                if (this.StoreMax) //保留大记录
                {
                    if (this.m_List.Keys[0].CompareTo(key) < 0)//加大
                    {
                        if (!this.m_List.ContainsKey(key))//排除相同项
                        {
                            this.m_List.Add(key, value);
                            //删除小记录
                            if (currentCount + 1 > this.MaxCount)
                            {
                                this.m_List.RemoveAt(0);
                            }

                            return true;
                        }
                    }
                    // A key no larger than the current minimum, or one already present, is refused.
                    return false;
                }
                else //保留小聚录
                {
                    // Keys[currentCount - 1] is the largest key, the one removed after the insert.
                    if (m_List.Keys[currentCount - 1].CompareTo(key) > 0 && !this.m_List.ContainsKey(key))
                    {
                        this.m_List.Add(key, value);
                        //删除大记录
                        if (currentCount + 1 > this.MaxCount)
                        {
                            // After the insert index currentCount holds the largest key; with
                            // MaxCount 3 and keys {1,3,5}, adding 2 gives {1,2,3,5} and removes 5.
                            this.m_List.RemoveAt(currentCount);
                        }

                        return true;
                    }

                    return false;
                }
            }
        }

        /// <summary>
        /// 添加记录，并返回已经被删除的记录
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="removed"></param>
        /// <returns></returns>
        public bool Add(T key, V value, out RemovedItem<T,V> removed)
        {
            // removed stays null whenever false is returned; a stored pair with no eviction gets a
            // RemovedItem whose Removed is false and whose Key and Value are defaults, so callers
            // test Removed first.
            removed = null;
            if (key == null)
            {
                return false;
            }

            int currentCount;
            lock (locker)
            {
                currentCount = this.m_List.Count;

                if (currentCount < this.MaxCount && !this.m_List.ContainsKey(key))//没有达到数量
                {
                    this.m_List.Add(key, value);
                    removed = new RemovedItem<T, V>(default(T), default(V), false);
                    return true;
                }

                if (this.StoreMax) //保留大记录
                {
                    if (this.m_List.Keys[0].CompareTo(key) < 0)//加大
                    {
                        if (!this.m_List.ContainsKey(key))//排除相同项
                        {
                            this.m_List.Add(key, value);
                            //删除小记录 
                            if(currentCount + 1 > this.MaxCount)
                            { 
                               // The smallest pair is captured before RemoveAt(0) drops it, so the
                               // caller gets the evicted key and value.
                               removed= new RemovedItem<T, V>(this.m_List.Keys[0],this.m_List.Values[0],true);
                               this.m_List.RemoveAt(0);
                               
                            }

                            return true; 
                        }
                    }
                    return false;
                }
                else //保留小聚录
                {
                    if (m_List.Keys[currentCount - 1].CompareTo(key) > 0 && !this.m_List.ContainsKey(key))
                    {
                        this.m_List.Add(key, value);
                        //删除大记录
                        
                        if (currentCount + 1 > this.MaxCount)
                        { 
                            // Captured before removal, as in the StoreMax branch, so the evicted
                            // largest pair reaches the caller.
                            removed = new RemovedItem<T, V>(this.m_List.Keys[currentCount], this.m_List.Values[currentCount], true);
                            this.m_List.RemoveAt(currentCount);
                        }

                        return true;
                    }

                    return false;
                }
            }

        }
        public void Clear()
        {
            lock (locker)
            {
                this.m_List.Clear();
            }
        }
        /// <summary>
        /// Single lock object shared by ForEachValue, both Add overloads and Clear.
        /// </summary>
        object locker = new object();

        /// <summary>
        /// Result of the out Add overload; Key and Value hold a real pair only when Removed is
        /// true.
        /// </summary>
        public class RemovedItem<T2, T3>
        {
            public bool Removed{get;private set;}
            public T2 Key{ get; private set; }
            public T3 Value{get; private set;}

            public RemovedItem(T2 key,T3 value,bool removed)
            {
               this.Key=key;
               this.Value=value;
               this.Removed=removed;
            }
        }
    }
}
