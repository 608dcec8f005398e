using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using FensaVo.Base.Cache;
using Xunit;

namespace FensaVo.Tests
{
    public class CacheTests
    {
        [Fact]
        public void LRUCache2_EntryExpiresAfterLiveTime_AndGetRefreshesIt()
        {
            var cache = new LRUCache2<string, int>(50, TimeSpan.FromMilliseconds(400));
            var removed = new List<KeyValuePair<string, int>>();
            cache.Removed += kv => { lock (removed) removed.Add(kv); };
            cache.Set("a", 1);
            cache.Set("b", 2);
            Assert.Equal(new[] { "a", "b" }, cache.GetItems().Select(kv => kv.Key));
            Thread.Sleep(250);
            Assert.Equal(1, cache.Get("a"));
            Assert.Equal(new[] { "b", "a" }, cache.GetItems().Select(kv => kv.Key));
            Thread.Sleep(300);
            Assert.Equal(0, cache.Get("b"));
            Assert.Equal(1, cache.Get("a"));
            lock (removed) Assert.Equal(new[] { new KeyValuePair<string, int>("b", 2) }, removed);
            cache.Close(true);
        }
    }
}
