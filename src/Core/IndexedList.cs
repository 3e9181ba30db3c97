/*
 * An ordered list of key/value pairs plus a dictionary from each key to its list position, giving
 * lookup by index and by key. The invariant is dict[list[i].Key] == i for every i. Each operation
 * that shifts positions (Remove, Insert, Move, Sort) rewrites the dictionary entries for the
 * positions that moved. The shared Empty instance makes Add, Replace, AddOrReplace and the indexer
 * setter throw.
 */
using System.Collections;
using System.Collections.Generic;

namespace PRIVARA.Core;
public sealed class IndexedList<K, V> : IEnumerable<KeyValuePair<K, V>> {
    private readonly List<KeyValuePair<K, V>> list;
    private readonly Dictionary<K, int> dict;

    /// <summary>
    /// Static, so there is one shared instance for each closed K,V pair; the mutators listed above
    /// compare against it by reference.
    /// </summary>
    public static readonly IndexedList<K, V> Empty = new(0);

    public IndexedList(int initialCapacity) {
        list = new(initialCapacity);
        dict = new(initialCapacity);
    }

    public IndexedList() : this(8) { }

    /// <summary>
    /// Copies both structures element by element; values that are reference types stay shared with
    /// the source.
    /// </summary>
    public IndexedList(IndexedList<K, V> other) {
        list = new(other.list);
        dict = new(other.dict);
    }

    public int Count => list.Count;
    public V this[int index] {
        get => list[index].Value;
        // The throw expression runs before any assignment, so Empty is left unchanged.
        set => list[index] = this == Empty
                ? throw new InvalidOperationException("Empty IndexList is readonly!")
                : (new KeyValuePair<K, V>(list[index].Key, value));

    }
    public IEnumerator<KeyValuePair<K, V>> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    public IEnumerable<V> Values {
        get { for (int i = 0; i < list.Count; i++) yield return list[i].Value; }
    }
    public IEnumerable<K> Keys {
        get { for (int i = 0; i < list.Count; i++) yield return list[i].Key; }
    }
    /// <summary>
    /// Lazy: the predicate runs during enumeration, and changing the list meanwhile makes the List
    /// enumerator throw.
    /// </summary>
    internal IEnumerable<K> GetKeys(Predicate<V> valuePredicate) {
        foreach (var item in list) {
            if (valuePredicate(item.Value)) yield return item.Key;
        }
    }

    public bool Contains(K key) => dict.ContainsKey(key);

    public bool Add(K key, V value) {
        if (this == Empty) throw new InvalidOperationException("Empty is readonly!");
        // A duplicate key returns false and leaves the stored value as it was.
        if (dict.ContainsKey(key)) return false;
        dict.Add(key, list.Count);
        list.Add(new KeyValuePair<K, V>(key, value));
        return true;
    }

    public bool Add(K key, V value, out int indexForKey) {
        if (this == Empty) throw new InvalidOperationException("Empty is readonly!");
        // On a duplicate, indexForKey receives the position of the existing entry.
        if (dict.TryGetValue(key, out indexForKey)) return false;
        indexForKey = list.Count;
        dict.Add(key, indexForKey);
        list.Add(new KeyValuePair<K, V>(key, value));
        return true;
    }

    public bool Replace(K key, V value) {
        if (this == Empty) throw new InvalidOperationException("Empty is readonly!");
        if (dict.TryGetValue(key, out var index)) {
            list[index] = new(key, value);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Keeps the key and its position, so the dictionary needs no update.
    /// </summary>
    public void ReplaceAt(int index, V value) => list[index] = new(list[index].Key, value);

    public void AddOrReplace(K key, V value) {
        if (this == Empty) throw new InvalidOperationException("Empty is readonly!");
        if (dict.TryGetValue(key, out var index)) list[index] = new(key, value);
        else {
            dict.Add(key, list.Count);
            list.Add(new KeyValuePair<K, V>(key, value));
        }
    }

    public void Sort(Comparison<KeyValuePair<K, V>> comparison) {
        // Sorting moves entries, so the whole dictionary is rebuilt from the new order.
        SpanSort.Sort(list, comparison);
        dict.Clear();
        for (int i = 0; i < list.Count; i++) {
            dict.Add(list[i].Key, i);
        }
    }

    public int GetIndex(K key) {
        // Dictionary lookups throw on a null key, so null is reported as absent instead.
        if (key == null) return -1;
        if (dict.TryGetValue(key, out var i)) return i;
        return -1;
    }
    public K GetKey(int index) => list[index].Key;

    public V GetValue(int index) => list[index].Value;

    public V GetValueFor(K key) {
        // A missing key gives default(V), which cannot be told apart from a stored default value;
        // TryGetValue can.
        if (dict.TryGetValue(key, out var index)) return list[index].Value;
        return default;
    }

    public bool TryGetValue(K key, out V value) {
        if (dict.TryGetValue(key, out var index)) {
            value = list[index].Value;
            return true;
        }
        value = default;
        return false;
    }

    public bool TryGetValue(K key, out V value, out int index) {
        if (dict.TryGetValue(key, out index)) {
            value = list[index].Value;
            return true;
        }
        value = default;
        index = -1;
        return false;
    }

    public bool Remove(int index) {
        if (index < 0 || index >= list.Count) return false;
        dict.Remove(list[index].Key);
        list.RemoveAt(index);
        // Every entry after the removed one moves down by one. Removing index 1 from A,B,C,D
        // leaves C at 1 and D at 2, and both mappings are rewritten.
        for (; index < list.Count; index++) {
            dict[list[index].Key] = index;
        }
        return true;
    }

    public bool Remove(K key) {
        if (dict.TryGetValue(key, out int index)) {
            dict.Remove(key);
            list.RemoveAt(index);
            for (; index < list.Count; index++) {
                dict[list[index].Key] = index;
            }
            return true;
        }
        return false;
    }

    public void Clear() {
        list.Clear();
        dict.Clear();
    }

    public void Move(int fromIndex, int toIndex) {
        // Moving from 1 to 3 in A,B,C,D gives A,C,D,B, and mappings 1..3 are rewritten. Equal
        // indexes do nothing, and indexes are not range-checked.
        if (fromIndex < toIndex) {
            var temp = list[fromIndex];
            for (int i = fromIndex; i < toIndex; i++) list[i] = list[i + 1];
            list[toIndex] = temp;
            for (int i = fromIndex; i <= toIndex; i++) dict[list[i].Key] = i;
        } else if (fromIndex > toIndex) {
            var temp = list[fromIndex];
            for (int i = fromIndex; i > toIndex; i--) list[i] = list[i - 1];
            list[toIndex] = temp;
            for (int i = toIndex; i <= fromIndex; i++) dict[list[i].Key] = i;
        }
    }

    public bool Insert(int index, K key, V value) {
        // index == Count is allowed and appends.
        if (index < 0 || index > list.Count) return false;
        if (dict.ContainsKey(key)) return false;
        dict.Add(key, index);
        list.Insert(index, new KeyValuePair<K, V>(key, value));
        // Entries after the insertion point moved up by one, so their mappings are refreshed.
        for (int i = index + 1; i < list.Count; i++) {
            dict[list[i].Key] = i;
        }
        return true;
    }

    public void ReplaceAt(int index, K key, V value) {
        if (index < 0 || index >= list.Count) throw new IndexOutOfRangeException();
        // The old key's mapping is dropped first, so reusing the same key works. A new key already
        // held at another index makes dict.Add throw ArgumentException.
        dict.Remove(list[index].Key);
        dict.Add(key, index);
        list[index] = new KeyValuePair<K, V>(key, value);
    }
}
