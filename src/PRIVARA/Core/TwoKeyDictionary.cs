/*
 * Stores value tuples under a pair of keys and indexes each tuple twice. One chain lives in
 * hashTable1, bucketed by the first key's hash, and one in hashTable2, bucketed by the second
 * key's hash; both nodes hold the same tuple object. Pair lookups, copying and enumeration walk
 * only hashTable1, and GetAllBySecondKey is the only reader of hashTable2. Both tables double
 * together once the count reaches three quarters of their size. Remove throws, so entries go away
 * only through Clear.
 */
using System.Collections;

namespace PRIVARA.Core;

internal class TwoKeyDictionary<K1, K2, V> : IEnumerable<Tuple<K1, K2, V>>, IReadOnlyCollection<Tuple<K1, K2, V>>, ICollection<Tuple<K1, K2, V>>
{
    private LinkedListNode[] hashTable1;
    private LinkedListNode[] hashTable2;
    /// <summary>
    /// N counts stored tuples. MASK is the table length minus one, and hash &amp; MASK picks a
    /// bucket that stays non-negative even for negative hash codes. CAPACITY is the count at which
    /// the next Add doubles both tables (768 for 1024 slots).
    /// </summary>
    private int N;
    private int MASK;
    private int CAPACITY;

    public bool IsReadOnly => false;

    public int Count => N;

    public TwoKeyDictionary()
    {
        MASK = 1023;
        CAPACITY = 768;
        N = 0;
        hashTable1 = new LinkedListNode[1024];
        hashTable2 = new LinkedListNode[1024];
    }

    public bool Add(K1 key1, K2 key2, V value)
    {
        return Add(key1, key2, new Tuple<K1, K2, V>(key1, key2, value));
    }

    public void Add(Tuple<K1, K2, V> tuple)
    {
        Add(tuple.Item1, tuple.Item2, tuple);
    }

    public void Clear()
    {
        N = 0;
        Array.Clear(hashTable1, 0, hashTable1.Length);
        Array.Clear(hashTable2, 0, hashTable2.Length);
    }

    public bool Contains(Tuple<K1, K2, V> tuple)
    {
        return Contains(tuple.Item1, tuple.Item2);
    }

    public bool Contains(K1 key1, K2 key2)
    {
        // A pair is found by scanning only the first key's bucket and matching both keys; a null
        // reference-type key1 throws from GetHashCode.
        for (LinkedListNode node = hashTable1[key1.GetHashCode() & MASK]; node != null; node = node.Next)
            if (node.Equals(key1, key2))
                return true;
        return false;
    }

    public void CopyTo(Tuple<K1, K2, V>[] array, int startIndex)
    {
        // Throws unless all N tuples fit from startIndex on; tuples are copied in hashTable1
        // bucket order, not insertion order.
        if (startIndex < 0 || array.Length < startIndex + N)
            throw new IndexOutOfRangeException();
        for (int i = 0; i < hashTable1.Length; i++)
            for (LinkedListNode node = hashTable1[i]; node != null; node = node.Next)
                array[startIndex++] = node.Tuple;
    }

    public bool Remove(Tuple<K1, K2, V> tuple)
    {
        throw new NotSupportedException("Remove is invalid for TwoKeyDictionary!");
    }

    public IEnumerator<Tuple<K1, K2, V>> GetEnumerator()
    {
        for (int i = 0; i < hashTable1.Length; i++)
            for (LinkedListNode node = hashTable1[i]; node != null; node = node.Next)
                yield return node.Tuple;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public bool TryGetValue(K1 key1, K2 key2, out V value)
    {
        LinkedListNode node = hashTable1[key1.GetHashCode() & MASK];
        while (node != null)
        {
            if (node.Equals(key1, key2))
            {
                value = node.Tuple.Item3;
                return true;
            }
            node = node.Next;
        }
        value = default(V);
        return false;
    }

    public IEnumerator<Tuple<K1, K2, V>> GetAllByFirstKey(K1 key1)
    {
        LinkedListNode node = hashTable1[key1.GetHashCode() & MASK];
        while (node != null)
        {
            // A bucket also holds keys that collide under the mask, so each node's first key is
            // compared before it is yielded.
            if (node.Tuple.Item1.Equals(key1))
                yield return node.Tuple;
            node = node.Next;
        }
    }

    public IEnumerator<Tuple<K1, K2, V>> GetAllBySecondKey(K2 key2)
    {
        LinkedListNode node = hashTable2[key2.GetHashCode() & MASK];
        while (node != null)
        {
            if (node.Tuple.Item2.Equals(key2))
                yield return node.Tuple;
            node = node.Next;
        }
    }

    /// <summary>
    /// Every stored pair sits in both of its buckets, so if either bucket is empty the pair cannot
    /// be present and the duplicate scan is skipped. A duplicate pair returns false and is not
    /// stored; the public tuple overload discards that result.
    /// </summary>
    private bool Add(K1 key1, K2 key2, Tuple<K1, K2, V> tuple)
    {
        // Growth happens before the indexes are computed, so the new tuple lands in the enlarged
        // tables; with the starting values the 769th Add doubles them to 2048 slots.
        if (N == CAPACITY) Enlarge();
        int index1 = key1.GetHashCode() & MASK;
        int index2 = key2.GetHashCode() & MASK;
        LinkedListNode node1 = hashTable1[index1];
        LinkedListNode node2 = hashTable2[index2];
        if (node1 != null && node2 != null) 
        {
            for (LinkedListNode node = node1; node != null; node = node.Next)
                if (node.Equals(key1, key2))
                    return false;
        }
        // New nodes are pushed at the head of each chain, so a bucket lists its newest tuple
        // first.
        hashTable1[index1] = new LinkedListNode(tuple, hashTable1[index1]);
        hashTable2[index2] = new LinkedListNode(tuple, hashTable2[index2]);
        N++;
        return true;
    }

    private class LinkedListNode
    {
        internal Tuple<K1, K2, V> Tuple { get; set; }


        internal LinkedListNode Next { get; set; }

        internal LinkedListNode(Tuple<K1, K2, V> tuple, LinkedListNode next)
        {
            Tuple = tuple;
            Next = next;
        }

        internal bool Equals(K1 key1, K2 key2)
        {
            return Tuple.Item1.Equals(key1) && Tuple.Item2.Equals(key2);
        }
    }

    private void Enlarge()
    {
        // MASK gains one more low bit (1023 becomes 2047) and CAPACITY doubles with it, keeping
        // the three-quarters limit.
        this.MASK = this.MASK << 1 | 1;
        this.CAPACITY <<= 1;
        hashTable1 = Enlarge(hashTable1, MASK, n => n.Tuple.Item1.GetHashCode());
        hashTable2 = Enlarge(hashTable2, MASK, n => n.Tuple.Item2.GetHashCode());
    }

    /// <summary>
    /// Rehashes into a new array of MASK + 1 slots, copying each tuple into a new node; head
    /// insertion reverses the order of nodes that share a new bucket.
    /// </summary>
    private static LinkedListNode[] Enlarge(LinkedListNode[] hashTable, int MASK, Func<LinkedListNode, int> HashCode)
    {
        LinkedListNode[] newHash = new LinkedListNode[MASK + 1];
        for (int i = 0; i < hashTable.Length; i++)
        {
            for (LinkedListNode node = hashTable[i]; node != null; node = node.Next)
            {
                int index = HashCode(node) & MASK;
                newHash[index] = new LinkedListNode(node.Tuple, newHash[index]);
            }
        }
        return newHash;
    }

}
