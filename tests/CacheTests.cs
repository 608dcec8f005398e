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
        /// <summary>Waits until the list holds count items, or five seconds.</summary>
        private static void WaitFor<T>(List<T> list, int count)
        {
            for (int i = 0; i < 100; i++)
            {
                lock (list)
                    if (list.Count >= count)
                        return;
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void LRUCache2_EntriesExpireInUseOrder_AndGetRefreshes()
        {
            var cache = new LRUCache2<string, int>(50, TimeSpan.FromMilliseconds(600));
            var removed = new List<KeyValuePair<string, int>>();
            cache.Removed += kv => { lock (removed) removed.Add(kv); };
            cache.Set("a", 1);
            cache.Set("b", 2);
            Assert.Equal(new[] { "a", "b" }, cache.GetItems().Select(kv => kv.Key));
            Thread.Sleep(200);
            Assert.Equal(1, cache.Get("a"));
            Assert.Equal(new[] { "b", "a" }, cache.GetItems().Select(kv => kv.Key));
            WaitFor(removed, 2);
            lock (removed)
                Assert.Equal(new[] { new KeyValuePair<string, int>("b", 2), new KeyValuePair<string, int>("a", 1) }, removed);
            Assert.Equal(0, cache.Count);
            cache.Close(true);
        }
    }
}
