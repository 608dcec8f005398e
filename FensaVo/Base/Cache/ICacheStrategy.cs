/*
 * Two cache contracts of the same shape, one with string keys and object values and one generic.
 * Both have Init taking string arguments and returning an int, Close with an optional clear, Get
 * and Set by one key or a two-part key, and Set with a TimeSpan after which the entry is removed.
 * CacheExpireCallback receives an expired key and its value.
 */
using System;

namespace FensaVo.Base.Cache
{
    /// <summary>
    /// 缓存策略
    /// </summary>
    public interface ICacheStrategy
    {
        bool Enabled { get; }
        int Init(params string[] args);
        int Close(bool clear);
        object Get(string key);
        object Get(string key, string key2);
        void Set(string key, object value);
        void Set(string key, string key2, object value);
        void Set(string key, object value, TimeSpan delAfter);
        void Set(string key, string key2, object value, TimeSpan delAfter);
        void Remove(string key);
        void Clear();
    }

    /// <summary>
    /// 泛型缓存策略
    /// </summary>
    public interface ICacheStrategy<TKey, TValue>
    {
        bool Enabled { get; }
        int Init(params string[] args);
        int Close(bool clear);
        TValue Get(TKey key);
        TValue Get(TKey key, TKey key2);
        void Set(TKey key, TValue value);
        void Set(TKey key, TKey key2, TValue value);
        void Set(TKey key, TValue value, TimeSpan delAfter);
        void Set(TKey key, TKey key2, TValue value, TimeSpan delAfter);
        void Remove(TKey key);
        void Clear();
    }

    /// <summary>
    /// 缓存过期时的回调
    /// </summary>
    public delegate void CacheExpireCallback(string key, object value);
}
