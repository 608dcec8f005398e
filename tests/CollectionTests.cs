/*
 * Checks that MaxCountSortedList holds at most its capacity of keys in sorted order, keeping
 * either the largest or the smallest ones and refusing duplicates. It also checks that
 * SqlFieldGenerator builds update, select and insert column strings from a type's properties. Each
 * value stored in the list is its key as a decimal string, so reading values back shows the sorted
 * key order.
 */
using System.Collections.Generic;
using FensaVo.Base.Collection;
using FensaVo.Base.DB;
using Xunit;

namespace FensaVo.Tests
{
    public class CollectionTests
    {
        /// <summary>
        /// Each value is its key's decimal text, so parsing the values yields the keys in the
        /// list's own order.
        /// </summary>
        private static List<int> Keys(MaxCountSortedList<int, string> list)
        {
            var keys = new List<int>();
            list.ForEachValue(v => keys.Add(int.Parse(v)));
            return keys;
        }

        private static MaxCountSortedList<int, string> Filled(bool storeMax)
        {
            var list = new MaxCountSortedList<int, string>(3, storeMax);
            foreach (int k in new[] { 5, 1, 9 })
                Assert.True(list.Add(k, k.ToString()));
            return list;
        }

        [Fact]
        public void MaxCountSortedList_StoreMax_KeepsTheLargest()
        {
            var list = Filled(true);
            Assert.Equal(new[] { 1, 5, 9 }, Keys(list));
            // The full list holds {1,5,9} while keeping the largest keys. Adding 3 pushes out 1
            // because 3 exceeds the smallest kept key, giving {3,5,9}. Adding 2 is then below
            // every kept key and is refused, and 5 is a duplicate and is refused too.
            Assert.True(list.Add(3, "3"));
            Assert.Equal(new[] { 3, 5, 9 }, Keys(list));
            Assert.False(list.Add(2, "2"));
            Assert.False(list.Add(5, "5"));
            MaxCountSortedList<int, string>.RemovedItem<int, string> removed;
            Assert.True(list.Add(7, "7", out removed));
            Assert.True(removed.Removed);
            Assert.Equal(3, removed.Key);
            Assert.Equal("3", removed.Value);
            Assert.Equal(new[] { 5, 7, 9 }, Keys(list));
        }

        [Fact]
        public void MaxCountSortedList_StoreMin_KeepsTheSmallest()
        {
            var list = Filled(false);
            Assert.True(list.Add(3, "3"));
            Assert.Equal(new[] { 1, 3, 5 }, Keys(list));
            // The list holds {1,3,5} while keeping the smallest keys. 8 is larger than every kept
            // key and is refused, while 2 displaces 5, the largest, giving {1,2,3}.
            Assert.False(list.Add(8, "8"));
            MaxCountSortedList<int, string>.RemovedItem<int, string> removed;
            Assert.True(list.Add(2, "2", out removed));
            Assert.True(removed.Removed);
            Assert.Equal(5, removed.Key);
            Assert.Equal(new[] { 1, 2, 3 }, Keys(list));
            Assert.False(list.Add(4, "4", out removed));
            // Adding 4 is refused because 4 exceeds every kept key. Index 2 returns the value at
            // that sorted position, here the value of key 3.
            Assert.Equal("3", list[2]);
            Assert.False(list.Add(2, "2"));
        }

        [Fact]
        public void MaxCountSortedList_DuplicateBelowMaxCount_IsRefused()
        {
            foreach (bool storeMax in new[] { true, false })
            {
                var list = new MaxCountSortedList<int, string>(3, storeMax);
                Assert.True(list.Add(1, "1"));
                Assert.True(list.Add(5, "5"));
                Assert.False(list.Add(1, "x"));
                Assert.Equal(new[] { 1, 5 }, Keys(list));
            }
        }

        [Fact]
        public void MaxCountSortedList_BelowMaxCount_RemovedIsEmpty()
        {
            var list = new MaxCountSortedList<int, string>(3, false);
            MaxCountSortedList<int, string>.RemovedItem<int, string> removed;
            Assert.True(list.Add(4, "4", out removed));
            Assert.False(removed.Removed);
            Assert.Equal(1, list.Count);
        }

        public class Row
        {
            public int Id { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// A property carrying this attribute is expected to appear in none of the generated
            /// strings.
            /// </summary>
            [SqlFieldGeneratorIgnore]
            public string Computed { get; set; }
            public int Age { get; set; }
        }

        [Fact]
        public void SqlFieldGenerator_ListsColumns_SkippingExceptAndIgnored()
        {
            Assert.Equal("Id=@Id,Name=@Name,Age=@Age", SqlFieldGenerator.Update(typeof(Row)));
            // The excluded names match case-insensitively: "id" and "AGE" remove Id and Age.
            Assert.Equal("Name=@Name", SqlFieldGenerator.Update(typeof(Row), "id", "AGE"));
            Assert.Equal("Id,Name,Age", SqlFieldGenerator.Select(typeof(Row)));
            Assert.Equal("Id,Age", SqlFieldGenerator.Select(typeof(Row), "Name"));
            Assert.Equal("@Id,@Name,@Age", SqlFieldGenerator.Insert(typeof(Row)));
            Assert.Equal("@Name,@Age", SqlFieldGenerator.Insert(typeof(Row), "Id"));
        }
    }
}
