/*
 * An insertion-ordered set of non-null Keys with O(1) lookup of position through a Key-to-index
 * dictionary. Only Clear removes anything, so indexes from Add and IndexOf stay valid until Clear.
 * Equality is order-sensitive and element-wise.
 */
using System.Collections;

namespace PRIVARA.Core;
internal class KeyContainer : IEnumerable<Key> {

    private readonly Dictionary<Key, int> dict;
    private readonly List<Key> list;

    internal int Count => dict.Count;
    internal Key this[int index] => list[index];
    internal KeyContainer() { list = []; dict = []; }
    internal KeyContainer(KeyContainer other) { list = new(other.list); dict = new(other.dict); }

    internal void Clear() { list.Clear(); dict.Clear(); }

    /// <summary>
    /// Both null checks test the same key; a null key gives false before the dictionary is reached.
    /// </summary>
    internal bool Contains(Key key) => key is not null && key is not null && dict.ContainsKey(key);

    internal bool Add(Key key) {
        if (key is null || dict.ContainsKey(key)) return false;
        dict.Add(key, list.Count);
        list.Add(key);
        return true;
    }

    internal int IndexOf(Key key) {
        if (key is null) return -1;
        if (dict.TryGetValue(key, out int index)) return index;
        return -1;
    }

    public override bool Equals(object obj) {
        // KeyContainer has no == overload, so this is a reference check.
        if (this == obj) return true;
        if (obj is KeyContainer kc) {
            if (list.Count != kc.list.Count) return false;
            for (int i = 0; i < list.Count; i++) {
                if (list[i] != kc.list[i]) return false;
            }
            return true;
        }
        return false;
    }

    public override int GetHashCode() {
        int hashCode = 0;
        // XOR ignores order, which is still consistent with Equals because equal sequences give
        // equal results. An empty container hashes to 0.
        foreach (Key key in list) hashCode ^= key.GetHashCode();
        return hashCode;
    }

    public IEnumerator<Key> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
}
