/*
 * Interns non-empty strings: FindOrAdd returns the stored instance for any text already seen, so
 * equality between instances can be a reference check. A static hash table of node chains is
 * shared by all instances. Each chain is sorted by hash code and then by string comparison, so a
 * lookup can stop as soon as it passes the insertion point. The table doubles once its count
 * passes a limit, and each chain is split in place. Comparison for callers ignores case.
 */
using PRIVARA.Databases;

#nullable disable

namespace PRIVARA.Core;

internal sealed class UniqueString : IComparable<UniqueString>, IContent, IComparable, IFormattable
{
    private static UniqueStringNode[] Array;
    private static int Count;
    private static int MaxCount;
    private static int MASK;

    private readonly int hash;
    private readonly string s;

    public ContentType ContentType => ContentType.Text;
    public bool IsNull => false;

    public object ExpressionValue => s;

    static UniqueString()
    {
        Count = 0;
        Array = new UniqueStringNode[1024];
        MASK = 1023;
        MaxCount = 768;
    }

    internal static UniqueString New(string s)
    {
        // Null and empty text map to null, not to an instance.
        if (string.IsNullOrEmpty(s))
            return null;
        return FindOrAdd(s.GetHashCode(), s);
    }

    private UniqueString(int hash, string s)
    {
        this.hash = hash;
        this.s = s;
    }

    public override string ToString() => s;
    public string ToString(string format, IFormatProvider formatProvider) => s;
    public double? ToDouble() => null;


    public object ExcelValue()
    {
        return s;
    }

    public override int GetHashCode() => hash;

    public override bool Equals(object obj)
    {
        // A plain string is equal when its content matches; any other object is equal only if it
        // is this same instance.
        if (obj is string web)
            return s.Equals(web);
        return this == obj;
    }

    public static bool operator ==(UniqueString a, UniqueString b) => ReferenceEquals(a, b);
    public static bool operator !=(UniqueString a, UniqueString b) => !ReferenceEquals(a, b);

    public int CompareTo(UniqueString other)
    {
        if (this == other) return 0;
        // A null other sorts after this instance.
        if (other == null) return -1;
        return string.Compare(s, other.s, StringComparison.InvariantCultureIgnoreCase);
    }

    public int CompareTo(object o)
    {
        if (this == o) return 0;
        if (o == null) return -1;
        return string.Compare(s, o.ToString(), StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Orders by hash code first, then by the string's own CompareTo. This is the chain order
    /// FindOrAdd relies on, not the case-insensitive order that callers see.
    /// </summary>
    private int CompareTo(int hash, string s)
    {
        if (this.hash < hash) return -1;
        if (this.hash > hash) return 1;
        return this.s.CompareTo(s);
    }

    private static UniqueString FindOrAdd(int hash, string s)
    {
        int index = hash & MASK;
        UniqueStringNode previous = null;
        UniqueStringNode current = Array[index];
        while (current != null)
        {
            int comp = current.UniqueString.CompareTo(hash, s);
            // A larger node means the text is absent and belongs before current, with previous
            // marking the insertion point.
            if (comp > 0) break;
            if (comp == 0) return current.UniqueString;
            previous = current;
            current = current.NextNode;
        }
        var us = new UniqueString(hash, s);
        if (previous == null)
            Array[index] = new UniqueStringNode(us, current);
        else
            previous.NextNode = new UniqueStringNode(us, previous.NextNode);

        // Count is tested before it is incremented, so with the starting limit of 768 the table
        // doubles on the 770th new string, and the limit moves to 1536.
        if (Count++ > MaxCount) Enlarge();
        return us;
    }

    private sealed class UniqueStringNode
    {
        internal UniqueString UniqueString;
        internal UniqueStringNode NextNode;

        internal UniqueStringNode(UniqueString us, UniqueStringNode next)
        {
            UniqueString = us;
            NextNode = next;
        }
    }

    private static void Enlarge()
    {
        int length = Array.Length;
        var newArray = new UniqueStringNode[length << 1];
        System.Array.Copy(Array, newArray, length);
        Array = newArray;
        MASK = MASK << 1 | 1;
        MaxCount <<= 1;
        // After doubling, a node whose hash has the old length's bit set belongs at index |
        // length; with length 1024, a hash of 1535 moves from bucket 511 to bucket 1535.
        for (int index = 0; index < length; index++)
        {
            int index2 = index | length;
            UniqueStringNode newNode = null;
            UniqueStringNode prev = null;
            UniqueStringNode node = Array[index];
            while (node != null)
            {
                // Moved nodes are unlinked from the old chain, and copies are appended at the tail
                // of the new chain, so both chains stay sorted. prev does not advance when a node
                // is removed.
                if ((node.UniqueString.hash & length) == length)
                {
                    if (newNode == null)
                    {
                        newNode = new UniqueStringNode(node.UniqueString, null);
                        if (prev == null)
                            node = Array[index] = node.NextNode;
                        else
                            node = prev.NextNode = node.NextNode;
                        Array[index2] = newNode;
                    }
                    else
                    {
                        newNode.NextNode = new UniqueStringNode(node.UniqueString, null);
                        node = node.NextNode;
                        if (prev == null)
                            Array[index] = node;
                        else
                            prev.NextNode = node;
                        newNode = newNode.NextNode;
                    }
                }
                else
                {
                    prev = node;
                    node = node.NextNode;
                }
            }
        }
    }
}
