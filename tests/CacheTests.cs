/*
 * Exercises the timed caches from outside: entries are set, time passes through sleeps, and the
 * tests check which entries remain, in what order they are listed, and the order in which removal
 * callbacks fire. Callbacks arrive on timer threads, so each collecting list is locked both when
 * it is filled and when it is read. WaitFor polls such a list instead of sleeping a fixed time.
 * Every test closes or disposes its cache at the end.
 */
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
        static CacheTests()
        {
            // the caches sweep on timer threads, which must not wait behind the other tests
            ThreadPool.SetMinThreads(32, 32);
        }

        /// <summary>Waits until the list holds count items, or five seconds.</summary>
        private static void WaitFor<T>(List<T> list, int count)
        {
            // The loop polls 100 times at 50 ms each. It returns quietly on timeout, so a slow
            // expiry surfaces as the caller's next assertion failing.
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
            // The Get at 200 ms is expected to move "a" behind "b" and to restart its 600 ms span.
            // "b" should then leave first, near 600 ms, and "a" near 800 ms, which gives the
            // expected removal order b, a.
            Thread.Sleep(200);
            Assert.Equal(1, cache.Get("a"));
            Assert.Equal(new[] { "b", "a" }, cache.GetItems().Select(kv => kv.Key));
            WaitFor(removed, 2);
            lock (removed)
                Assert.Equal(new[] { new KeyValuePair<string, int>("b", 2), new KeyValuePair<string, int>("a", 1) }, removed);
            Assert.Equal(0, cache.Count);
            cache.Close(true);
        }
        [Fact]
        public void LRUCache_EntryExpires_RemoveAndClose()
        {
            var cache = new LRUCache(50, TimeSpan.FromMilliseconds(600));
            // an entry that never expires, ahead of the ones that do
            cache.Set("k", "K");
            // The (object) cast selects the overload that takes a TimeSpan. After 1500 ms both 400
            // ms entries are expected gone, while "c", set like "k" without a span, is expected to
            // remain.
            cache.Set("a", (object)"A", TimeSpan.FromMilliseconds(400));
            cache.Set("b", (object)"B", TimeSpan.FromMilliseconds(400));
            cache.Set("c", "C");
            Thread.Sleep(1500);
            Assert.Null(cache.Get("a"));
            Assert.Null(cache.Get("b"));
            Assert.Equal("C", cache.Get("c"));
            Assert.Equal("K", cache.Get("k"));
            cache.Remove("c");
            Assert.Null(cache.Get("c"));
            // The value stored just before Close(true) must not be readable afterwards.
            cache.Set("a", "A");
            cache.Close(true);
            Assert.Null(cache.Get("a"));
        }

        [Fact]
        public void LRUCacheGeneric_RemovedFires_ForEachInUseOrder()
        {
            var cache = new LRUCache<int, string>(50, TimeSpan.FromMilliseconds(500));
            var removed = new List<KeyValuePair<int, string>>();
            cache.Removed += kv => { lock (removed) removed.Add(kv); };
            cache.Set(1, "one");
            cache.Set(2, "two");
            cache.Set(3, "three");
            // Reading key 1 is expected to move it to the end of the use order, so both ForEach
            // and GetItems list 2, 3, 1.
            Assert.Equal("one", cache.Get(1));
            var order = new List<int>();
            cache.ForEach(kv => order.Add(kv.Key));
            Assert.Equal(new[] { 2, 3, 1 }, order);
            Assert.Equal(new[] { 2, 3, 1 }, cache.GetItems().Select(kv => kv.Key));
            // The expected removals hold only 2 and 1, so an explicit Remove is expected not to
            // raise Removed.
            cache.Remove(3);
            Assert.Equal(2, cache.Count);
            WaitFor(removed, 2);
            lock (removed)
                Assert.Equal(new[] { new KeyValuePair<int, string>(2, "two"), new KeyValuePair<int, string>(1, "one") }, removed);
            cache.Close(true);
        }

        [Fact]
        public void IRQ_Cache_RelativeAndAbsoluteEntriesLeaveWithCallback()
        {
            using (var cache = new IRQ_Cache())
            {
                var expired = new List<string>();
                CacheExpireCallback cb = (key, value) => { lock (expired) expired.Add(key + "=" + value); };
                cache.AddCache("rel", 1, TimeSpan.FromMilliseconds(100), cb);
                // "rel" expires near 100 ms and "abs" near 1500 ms, inside WaitFor's five seconds,
                // hence the order rel then abs. "keep" has no expiry and must survive.
                cache.AddCache("abs", 2, DateTime.Now.AddMilliseconds(1500), cb);
                cache.AddCache("keep", 3);
                Assert.True(cache.IsKeyUsed("rel"));
                WaitFor(expired, 2);
                lock (expired) Assert.Equal(new[] { "rel=1", "abs=2" }, expired);
                Assert.False(cache.IsKeyUsed("rel"));
                Assert.Null(cache.GetCache("abs"));
                Assert.Equal(3, cache.GetCache("keep"));
                cache.Remove("keep");
                Assert.False(cache.IsKeyUsed("keep"));
                cache.AddCache("x", 4);
                cache.Clear();
                Assert.Null(cache.GetCache("x"));

                // the expiry callback may put a fresh value under the same key
                var renewed = new List<string>();
                // The callback re-adds the key with no expiry. The extra 200 ms sleep checks that
                // it fires only once and that the new value 6 stays.
                cache.AddCache("again", 5, TimeSpan.FromMilliseconds(50), (key, value) => { lock (renewed) renewed.Add(key); cache.AddCache(key, 6); });
                WaitFor(renewed, 1);
                Thread.Sleep(200);
                lock (renewed) Assert.Single(renewed);
                Assert.Equal(6, cache.GetCache("again"));
            }
        }
    }
}
