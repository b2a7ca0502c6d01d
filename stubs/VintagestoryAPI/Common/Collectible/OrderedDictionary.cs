// Stand-in for the game's API (Vintagestory.API.Datastructures): the insertion-ordered dictionary
// that holds a block's or item's variant states; a missing key reads as default (null).
using System.Collections;
using System.Collections.Generic;

namespace Vintagestory.API.Datastructures
{
    public class OrderedDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        readonly List<TKey> keys = new List<TKey>();
        readonly Dictionary<TKey, TValue> values = new Dictionary<TKey, TValue>();

        public int Count => keys.Count;

        public TValue this[TKey key]
        {
            get { return values.TryGetValue(key, out TValue v) ? v : default(TValue); }
            set { if (!values.ContainsKey(key)) keys.Add(key); values[key] = value; }
        }

        public void Add(TKey key, TValue value)
        {
            values.Add(key, value);
            keys.Add(key);
        }

        public bool ContainsKey(TKey key) => values.ContainsKey(key);

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
        {
            foreach (TKey k in keys) yield return new KeyValuePair<TKey, TValue>(k, values[k]);
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
