/*
 * Pairs a dictionary from key to linked-list node, giving hashed lookup, with List, which holds
 * the entries in order of use. TryGetValue and the getter move the found node to the end, Add
 * appends, and Remove unlinks. The first node of List is thus the least recently used entry; the
 * class itself never evicts entries or caps its size.
 */
using System.Collections.Generic;

namespace FensaVo.Base.Collection
{
    /// <summary>
    /// 按使用顺序排列的字典：List 从最久未用到最近使用。
    /// </summary>
    public class LRUDictionary<TKey, TValue>
    {
        private Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>> m_Dict = new Dictionary<TKey, LinkedListNode<KeyValuePair<TKey, TValue>>>();

        public LinkedList<KeyValuePair<TKey, TValue>> List { get; } = new LinkedList<KeyValuePair<TKey, TValue>>();

        public bool ContainsKey(TKey key)
        {
            return m_Dict.ContainsKey(key);
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (m_Dict.TryGetValue(key, out node))
            {
                // The same node is moved rather than recreated; ContainsKey does not count as a
                // use.
                List.Remove(node);
                List.AddLast(node);
                value = node.Value.Value;
                return true;
            }
            value = default(TValue);
            return false;
        }

        public TValue this[TKey key]
        {
            get
            {
                TValue value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException();
                return value;
            }
            set
            {
                // Assignment counts as a use: removing and then re-adding moves an existing key to
                // the end, and the same path adds a new key.
                Remove(key);
                Add(key, value);
            }
        }

        public void Add(TKey key, TValue value)
        {
            m_Dict.Add(key, List.AddLast(new KeyValuePair<TKey, TValue>(key, value)));
        }

        public bool Remove(TKey key)
        {
            LinkedListNode<KeyValuePair<TKey, TValue>> node;
            if (!m_Dict.TryGetValue(key, out node))
                return false;
            m_Dict.Remove(key);
            List.Remove(node);
            return true;
        }

        public void Clear()
        {
            m_Dict.Clear();
            List.Clear();
        }
    }
}
