/*
 * Sorts spans and lists in place, interns strings under integer IDs, and loads, generates and
 * values a swap with a fixed and a floating leg. SpanSort sends spans of up to eight elements to
 * hand-written small sorts and longer ones to a randomized quicksort. That quicksort falls back to
 * a merge sort when its depth budget runs out, the stable entry points use the merge sort alone,
 * and all of them share one static random state. StringContainer keeps a dictionary and a list in
 * step so strings and IDs map both ways. SwapTrade fills itself from database rows in a fixed
 * order: static data, then stored or generated cash flows, then the call schedule. It values
 * itself as the sum of its two legs and uses SpanSort to order per-tenor sensitivities.
 */
using System.Runtime.InteropServices;
using PRIVARA.Properties;

namespace PRIVARA.Core;

public static partial class SpanSort
{
    /// <summary>
    /// The mask keeps the generator state within 31 bits, so the state stays non-negative and the
    /// modulo in NextRandom never yields a negative offset.
    /// </summary>
    private const int RANDOM_MASK = int.MaxValue;
    private const long RANDOM_MULT = 69621;
    /// <summary>
    /// The seed comes from the tick counter with the low bit forced to 1. An odd state times the
    /// odd multiplier stays odd under the mask, so the state never reaches zero. This one value is
    /// shared by every sort call.
    /// </summary>
    private static int random = Environment.TickCount | 1;

    /// <summary>
    /// Sorts the list's backing array in place through CollectionsMarshal.AsSpan, so the list must
    /// not be added to or removed from while the sort runs.
    /// </summary>
    public static void Sort<T>(List<T> list) where T : IComparable<T>
        => Sort(CollectionsMarshal.AsSpan(list));

    public static void Sort<T>(Span<T> span) where T : IComparable<T>
    {
        // Spans of up to eight elements go straight to the fixed-size routines. Longer ones go to
        // QSort with a depth budget of floor(log2 n); for example, 100 elements give a budget of 6
        // before QSort switches to MergeSort.
        if (span.Length < 9)
            UpToEightSort(span);
        else
            QSort(span, (int)Math.Log(span.Length, 2));
    }

    public static void Sort<T>(List<T> list, Comparison<T> compare)
        => Sort(CollectionsMarshal.AsSpan(list), compare);

    /// <summary>
    /// This overload does the same dispatch with a caller-supplied comparison. It does not keep
    /// equal elements in their original order.
    /// </summary>
    public static void Sort<T>(Span<T> span, Comparison<T> compare)
    {
        if (span.Length < 9)
            UpToEightSort(span, compare);
        else
            QSort(span, (int)Math.Log(span.Length, 2), compare);
    }

    /// <summary>
    /// This is the extension form of the stable sort; stability comes from sorting only through
    /// MergeSort and the small sorts it calls.
    /// </summary>
    public static void StableSort<T>(this List<T> list) where T : IComparable<T>
        => StableSort(CollectionsMarshal.AsSpan(list));

    public static void StableSort<T>(Span<T> span) where T : IComparable<T>
    {
        // A span of length 0 or 1 is already sorted, so MergeSort is not entered.
        if (span.Length > 1)
            MergeSort(span);
    }

    public static void StableSort<T>(this List<T> list, Comparison<T> compare)
        => StableSort(CollectionsMarshal.AsSpan(list), compare);

    public static void StableSort<T>(Span<T> span, Comparison<T> compare)
    {
        if (span.Length > 1)
            MergeSort(span, compare);
    }

    /// <summary>
    /// Quicksort with a depth budget; short pieces go to UpToEightSort, and an exhausted budget
    /// hands the piece to MergeSort.
    /// </summary>
    static void QSort<T>(Span<T> span, int logCount, Comparison<T> compare)
    {
        if (span.Length < 9)
        {
            UpToEightSort(span, compare);
            return;
        }

        // The post-decrement tests the budget before reducing it. With a start value of 3,
        // partitions run at 3, 2, 1 and 0, so four levels run before the fifth call falls back to
        // MergeSort.
        if (logCount-- < 0)
        {
            MergeSort(span, compare);
            return;
        }

        // Spans of 9 to 63 elements pick the pivot as the median of three values; longer spans use
        // the median of five samples.
        if (span.Length < 64)
        {
            var last = span.Length - 1;
            // NextRandom(1, last) returns an index in [1, last), so the middle sample never
            // coincides with either end.
            var mid = NextRandom(1, last);
            bool swapped = false;
            // These compares sort span[0], span[mid] and span[last] among themselves. The third
            // compare is only needed when one of the first two swapped.
            if (compare(span[0], span[mid]) > 0)
            {
                SwapNoCheck(span, 0, mid);
                swapped = true;
            }
            if (compare(span[mid], span[last]) > 0)
            {
                SwapNoCheck(span, mid, last);
                swapped = true;
            }
            if (swapped && compare(span[0], span[mid]) > 0)
                SwapNoCheck(span, 0, mid);

            // The median moves to index 1 as the pivot. span[0] is now no greater and span[last]
            // no smaller than the pivot, so they stop the inner scans at the ends, and scanning
            // starts at 2 and last-1.
            Swap(span, 1, mid);
            var first = 2;
            last--;
            var pivot = span[1];

            // Both scans stop on elements equal to the pivot, and those elements get swapped,
            // which keeps the two parts balanced when many keys are equal.
            while (first <= last)
            {
                while (compare(pivot, span[first]) > 0)
                    first++;
                while (compare(pivot, span[last]) < 0)
                    last--;

                if (first < last)
                {
                    SwapNoCheck(span, first, last);
                    first++;
                    last--;
                }
                else
                {
                    break;
                }
            }

            // The pivot moves from index 1 to index last, between the part sorted by the first
            // recursive call and the part from first onward.
            Swap(span, 1, last);

            // A part of fewer than two elements is already sorted, so no call is made for it.
            if (last > 1)
                QSort(span.Slice(0, last), logCount, compare);

            if (span.Length - first > 1)
                QSort(span[first..], logCount, compare);
        }
        else
        {
            // Five samples are gathered into indices 0..4: the first element, a random index in
            // [1, mid), mid, a random index in [mid+1, end) and the last element. FiveSort then
            // leaves their median at index 2.
            var mid = span.Length / 2;
            var end = span.Length - 1;
            Swap(span, 1, NextRandom(1, mid));
            Swap(span, 2, mid);
            Swap(span, 3, NextRandom(mid + 1, end));
            Swap(span, 4, end);
            FiveSort(span, compare);

            var pivot = span[2];
            // The two largest samples move to the last two slots, and end shrinks by two. Together
            // with the two smallest at indices 0 and 1, they stop the scans, so partitioning
            // covers index 3 up to end.
            SwapNoCheck(span, 4, end--);
            SwapNoCheck(span, 3, end--);

            var first = 3;
            while (first <= end)
            {
                while (compare(pivot, span[first]) > 0)
                    first++;
                while (compare(pivot, span[end]) < 0)
                    end--;

                if (first < end)
                {
                    Swap(span, first, end);
                    first++;
                    end--;
                }
                else
                {
                    break;
                }
            }

            // The pivot moves from index 2 to end, between the part that recurses from index 0 and
            // the part from first onward.
            Swap(span, 2, end);

            if (end > 2)
                QSort(span.Slice(0, end), logCount, compare);

            if (span.Length - first > 2)
                QSort(span[first..], logCount, compare);
        }
    }

    /// <summary>
    /// Lengths 7 and 8 sort the first six elements and then insert the remaining ones one by one.
    /// Lengths 0 and 1 fall to the default branch and are left unchanged.
    /// </summary>
    static void UpToEightSort<T>(Span<T> span, Comparison<T> compare)
    {
        switch (span.Length)
        {
            case 8:
                SixSort(span, compare);
                BinaryInsert(span, compare, 6);
                BinaryInsert(span, compare, 7);
                break;
            case 7:
                SixSort(span, compare);
                BinaryInsert(span, compare, 6);
                break;
            case 6:
                SixSort(span, compare);
                break;
            case 5:
                FiveSort(span, compare);
                break;
            case 4:
                FourSort(span, compare);
                break;
            case 3:
                ThreeSort(span, compare);
                break;
            case 2:
                if (compare(span[0], span[1]) > 0)
                    SwapNoCheck(span, 0, 1);
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Inserts span[indexToInsert] into the sorted prefix before it using three bisection probes,
    /// then shifts the larger elements up one slot. For index 7 the probes test 3, then 1 or 5,
    /// then one of 0, 2, 4 or 6, which pins the slot. A value equal to existing ones lands after
    /// them, because only a strictly greater element lowers the upper bound.
    /// </summary>
    static void BinaryInsert<T>(Span<T> span, int indexToInsert) where T : IComparable<T>
    {
        int from = 0, to = indexToInsert;
        var m = (from + to) / 2;
        var value = span[indexToInsert];
        if (span[m].CompareTo(value) > 0)
            to = m;
        else
            from = m;

        m = (from + to) / 2;
        if (span[m].CompareTo(value) > 0)
            to = m;
        else
            from = m;

        m = (from + to) / 2;
        if (span[m].CompareTo(value) > 0)
            to = m;

        while (indexToInsert > to)
        {
            span[indexToInsert] = span[indexToInsert - 1];
            indexToInsert--;
        }
        span[to] = value;
    }

    /// <summary>
    /// This is the same three-probe insertion with the caller's comparison; UpToEightSort calls it
    /// for indices 6 and 7 only.
    /// </summary>
    static void BinaryInsert<T>(Span<T> span, Comparison<T> compare, int indexToInsert)
    {
        int from = 0, to = indexToInsert;
        var m = (from + to) / 2;
        var value = span[indexToInsert];
        if (compare(span[m], value) > 0)
            to = m;
        else
            from = m;

        m = (from + to) / 2;
        if (compare(span[m], value) > 0)
            to = m;
        else
            from = m;

        m = (from + to) / 2;
        if (compare(span[m], value) > 0)
            to = m;

        while (indexToInsert > to)
        {
            span[indexToInsert] = span[indexToInsert - 1];
            indexToInsert--;
        }
        span[to] = value;
    }

    /// <summary>
    /// The IComparable overloads wrap CompareTo in a static lambda and reuse the comparison-based
    /// code paths.
    /// </summary>
    static void QSort<T>(Span<T> span, int logCount) where T : IComparable<T>
        => QSort(span, logCount, static (a, b) => a.CompareTo(b));

    static void UpToEightSort<T>(Span<T> span) where T : IComparable<T>
        => UpToEightSort(span, static (a, b) => a.CompareTo(b));

    static void MergeSort<T>(Span<T> span) where T : IComparable<T>
        => MergeSort(span, static (a, b) => a.CompareTo(b));

    static void FiveSort<T>(Span<T> span) where T : IComparable<T>
        => FiveSort(span, static (a, b) => a.CompareTo(b));

    /// <summary>
    /// Sorts the first five elements, then compares span[5] with the median span[2] first. If
    /// span[2] is larger, the value belongs in 0..2 and indices 2..4 shift up; otherwise it belongs
    /// in 3..5 and only 3 and 4 may shift. This adds at most three comparisons.
    /// </summary>
    static void SixSort<T>(Span<T> span) where T : IComparable<T>
    {
        FiveSort(span);
        var value = span[5];
        if (span[2].CompareTo(value) > 0)
        {
            span[5] = span[4];
            span[4] = span[3];
            span[3] = span[2];
            if (span[1].CompareTo(value) > 0)
            {
                span[2] = span[1];
                if (span[0].CompareTo(value) > 0)
                {
                    span[1] = span[0];
                    span[0] = value;
                }
                else
                {
                    span[1] = value;
                }
            }
            else
            {
                span[2] = value;
            }
        }
        else
        {
            if (span[4].CompareTo(value) > 0)
            {
                span[5] = span[4];
                if (span[3].CompareTo(value) > 0)
                {
                    span[4] = span[3];
                    span[3] = value;
                }
                else
                {
                    span[4] = value;
                }
            }
        }
    }


    /// <summary>
    /// Works like the IComparable version, but compares through the caller's comparison.
    /// </summary>
    static void SixSort<T>(Span<T> span, Comparison<T> compare)
    {
        FiveSort(span, compare);
        var value = span[5];
        if (compare(span[2], value) > 0)
        {
            span[5] = span[4];
            span[4] = span[3];
            span[3] = span[2];
            if (compare(span[1], value) > 0)
            {
                span[2] = span[1];
                if (compare(span[0], value) > 0)
                {
                    span[1] = span[0];
                    span[0] = value;
                }
                else
                {
                    span[1] = value;
                }
            }
            else
            {
                span[2] = value;
            }
        }
        else
        {
            if (compare(span[4], value) > 0)
            {
                span[5] = span[4];
                if (compare(span[3], value) > 0)
                {
                    span[4] = span[3];
                    span[3] = value;
                }
                else
                {
                    span[4] = value;
                }
            }
        }
    }

    /// <summary>
    /// Sorts exactly five elements with at most seven comparisons. After the first three steps,
    /// span[0] ≤ span[1], span[2] ≤ span[3] and span[0] ≤ span[2].
    /// </summary>
    static void FiveSort<T>(Span<T> span, Comparison<T> compare)
    {
        if (compare(span[0], span[1]) > 0)
            SwapNoCheck(span, 0, 1);
        if (compare(span[2], span[3]) > 0)
            SwapNoCheck(span, 2, 3);

        if (compare(span[0], span[2]) > 0)
        {
            SwapNoCheck(span, 0, 2);
            SwapNoCheck(span, 1, 3);
        }

        // Moving the partner of the smallest element to index 4 leaves a sorted chain at indices
        // 0, 2 and 3, and puts the fifth element at index 1 for insertion into that chain.
        SwapNoCheck(span, 1, 4);

        // These two branches insert index 1 into the chain, after which indices 0..3 are sorted.
        if (compare(span[1], span[2]) > 0)
        {
            SwapNoCheck(span, 1, 2);
            if (compare(span[2], span[3]) > 0)
                SwapNoCheck(span, 2, 3);
        }
        else
        {
            if (compare(span[0], span[1]) > 0)
                SwapNoCheck(span, 0, 1);
        }

        // Index 4 holds an element known to be no smaller than whatever ended up at index 0, so
        // its insertion compares only against indices 2, 3 and 1, never index 0.
        if (compare(span[2], span[4]) > 0)
        {
            (span[2], span[3], span[4]) = (span[4], span[2], span[3]);
            if (compare(span[1], span[2]) > 0)
                SwapNoCheck(span, 1, 2);
        }
        else if (compare(span[3], span[4]) > 0)
        {
            SwapNoCheck(span, 3, 4);
        }
    }

    /// <summary>
    /// Top-down merge sort that keeps equal elements in order. Pieces of fewer than five elements
    /// are sorted directly, and lengths 0 and 1 are left as they are.
    /// </summary>
    static void MergeSort<T>(Span<T> span, Comparison<T> compare)
    {
        if (span.Length < 5)
        {
            switch (span.Length)
            {
                case 2:
                    if (compare(span[0], span[1]) <= 0) break;
                    SwapNoCheck(span, 0, 1); break;
                case 3: ThreeSort(span, compare); break;
                case 4: FourSort(span, compare); break;
                default: break;
            }
        }
        else
        {
            var mid = span.Length / 2;
            var span1 = span[..mid];
            var span2 = span[mid..];
            MergeSort(span1, compare);
            MergeSort(span2, compare);

            // If the last element of the left half is no greater than the first of the right half,
            // the halves are already in order, and both the merge and its temporary array are
            // skipped.
            if (compare(span[mid - 1], span[mid]) > 0)
            {
                // Each merge allocates a new array of the full span length, then copies the merged
                // result back over the span.
                Span<T> tempSpan = new T[span.Length];
                MergeInto(span1, span2, tempSpan, compare);
                tempSpan.CopyTo(span);
            }
        }
    }

    /// <summary>
    /// Merges two sorted spans into resultSpan, which must hold span1.Length + span2.Length
    /// elements. Ties take span1 first, since span1 wins on &lt;= and span2 only on &lt;, which
    /// keeps equal elements in order. The first loop reads span2[first2], so span2 must be
    /// non-empty while span1 has elements; MergeSort's halves always have at least two elements
    /// each.
    /// </summary>
    static void MergeInto<T>(Span<T> span1, Span<T> span2, Span<T> resultSpan, Comparison<T> compare)
    {
        int first1 = 0, first2 = 0, resultIndex = 0;
        while (first1 < span1.Length)
        {
            while (first1 < span1.Length && compare(span1[first1], span2[first2]) <= 0)
                resultSpan[resultIndex++] = span1[first1++];

            if (first1 == span1.Length)
                break;

            while (first2 < span2.Length && compare(span2[first2], span1[first1]) < 0)
                resultSpan[resultIndex++] = span2[first2++];

            if (first2 == span2.Length)
                break;
        }

        // One input is exhausted by now; these loops copy whatever remains of the other input.
        while (first1 < span1.Length)
            resultSpan[resultIndex++] = span1[first1++];

        while (first2 < span2.Length)
            resultSpan[resultIndex++] = span2[first2++];
    }

    /// <summary>
    /// One bubble pass runs over indices 0..2. If it swapped, one more compare of 0 and 1 completes
    /// that triple; otherwise the triple was already sorted. The old fourth value is then inserted
    /// by shifting larger elements right. For example, 3,1,2,0 becomes 1,2,3 after the pass, and 0
    /// then shifts everything up to give 0,1,2,3.
    /// </summary>
    static void FourSort<T>(Span<T> span, Comparison<T> compare)
    {
        var swapped = false;
        if (compare(span[0], span[1]) > 0)
        {
            swapped = true;
            SwapNoCheck(span, 0, 1);
        }
        if (compare(span[1], span[2]) > 0)
        {
            swapped = true;
            SwapNoCheck(span, 1, 2);
        }

        // val4 is saved because the shifts below overwrite index 3.
        var val4 = span[3];
        if (swapped)
        {
            if (compare(span[0], span[1]) > 0)
                SwapNoCheck(span, 0, 1);

            if (compare(span[1], val4) <= 0)
            {
                if (compare(span[2], val4) > 0)
                {
                    span[3] = span[2];
                    span[2] = val4;
                }
                return;
            }
            span[3] = span[2];
            span[2] = span[1];
            if (compare(span[0], val4) <= 0)
            {
                span[1] = val4;
                return;
            }
            span[1] = span[0];
            span[0] = val4;
            return;
        }
        // In the no-swap case the first three were already ordered, so the insertion compares
        // downward starting at index 2.
        if (compare(span[2], val4) <= 0)
        {
            return;
        }
        span[3] = span[2];
        if (compare(span[1], val4) <= 0)
        {
            span[2] = val4;
            return;
        }
        span[2] = span[1];
        if (compare(span[0], val4) <= 0)
        {
            span[1] = val4;
            return;
        }
        span[1] = span[0];
        span[0] = val4;
    }

    /// <summary>
    /// Two adjacent compare-and-swaps bring the largest value to index 2. The final compare of 0
    /// and 1 is only needed if one of them moved something.
    /// </summary>
    static void ThreeSort<T>(Span<T> span, Comparison<T> compare)
    {
        var swapped = false;
        if (compare(span[0], span[1]) > 0)
        {
            swapped = true;
            SwapNoCheck(span, 0, 1);
        }
        if (compare(span[1], span[2]) > 0)
        {
            swapped = true;
            SwapNoCheck(span, 1, 2);
        }
        if (swapped && compare(span[0], span[1]) > 0)
            SwapNoCheck(span, 0, 1);
    }

    /// <summary>
    /// This version skips the exchange when i equals j; QSort uses it where a random or computed
    /// index can equal the target.
    /// </summary>
    static void Swap<T>(Span<T> span, int i, int j)
    {
        if (i != j)
            (span[j], span[i]) = (span[i], span[j]);
    }

    static void SwapNoCheck<T>(Span<T> span, int i, int j)
        => (span[j], span[i]) = (span[i], span[j]);

    /// <summary>
    /// Multiplies the shared state by 69621, masks it to 31 bits and stores it back, then returns
    /// the remainder modulo lessThan. A lessThan of zero throws DivideByZeroException.
    /// </summary>
    static int NextRandom(int lessThan)
        => (random = (int)(((RANDOM_MULT * random) & RANDOM_MASK) >> 0)) % lessThan;

    /// <summary>
    /// Returns a value in [minValue, lessThan).
    /// </summary>
    static int NextRandom(int minValue, int lessThan)
        => minValue + NextRandom(lessThan - minValue);
}

/// <summary>
/// Each distinct string gets an ID equal to its index in list. Index 0 holds null, so null always
/// maps to ID 0 and real IDs start at 1. dict maps string to ID and list maps ID back, so both must
/// change together.
/// </summary>
internal sealed class StringContainer : System.Collections.Generic.IEnumerable<string>
{
    internal readonly Dictionary<string, int> dict;
    internal readonly List<string> list;

    /// <summary>
    /// Counts the dictionary, so the reserved null slot in list is not included.
    /// </summary>
    internal int Count => dict.Count;

    public StringContainer(int initialCapacity)
    {
        // One extra slot of capacity leaves room for the null placeholder.
        list = new(initialCapacity + 1) { null! };
        dict = new(initialCapacity);
    }

    internal StringContainer()
    {
        list = [null!];
        dict = [];
    }

    /// <summary>
    /// Both collections are copied, so later additions to either container do not show in the
    /// other.
    /// </summary>
    internal StringContainer(StringContainer other)
    {
        list = [.. other.list];
        dict = new(other.dict);
    }

    /// <summary>
    /// The null placeholder is added back so that ID 0 stays reserved after clearing.
    /// </summary>
    internal void Clear()
    {
        list.Clear();
        list.Add(null!);
        dict.Clear();
    }

    /// <summary>
    /// null counts as contained, because it always has ID 0.
    /// </summary>
    internal bool Contains(string? s)
        => s == null || dict.ContainsKey(s);

    /// <summary>
    /// Returns false for null and for duplicates. Otherwise the new ID is list.Count taken before
    /// the add.
    /// </summary>
    internal bool Add(string? s)
    {
        if (s == null)
            return false;

        if (dict.ContainsKey(s))
            return false;

        dict.Add(s, list.Count);
        list.Add(s);
        return true;
    }

    /// <summary>
    /// After the add, dict.Count equals the new ID, because list holds one more entry than dict.
    /// For example, with "a" at 1, adding "b" stores 2 and returns dict.Count = 2.
    /// </summary>
    internal int AddAndGetID(string? s)
    {
        if (s == null)
            return 0;

        if (dict.TryGetValue(s, out var id))
            return id;

        dict.Add(s, list.Count);
        list.Add(s);
        return dict.Count;
    }

    /// <summary>
    /// Returns 0 for null, the ID of a known string, and -1 for a string never added.
    /// </summary>
    internal int GetID(string? s)
    {
        if (s == null)
            return 0;

        if (dict.TryGetValue(s, out var id))
            return id;

        return -1;
    }

    /// <summary>
    /// ID 0 yields null. An ID beyond the list throws ArgumentOutOfRangeException from the List
    /// indexer.
    /// </summary>
    internal string GetString(int id)
        => list[id];

    /// <summary>
    /// Copies the strings in ID order and leaves out the placeholder.
    /// </summary>
    internal IReadOnlyList<string> ToList()
        => list.GetRange(1, list.Count - 1).AsReadOnly();

    public IEnumerator<string> GetEnumerator()
        => list.GetRange(1, list.Count - 1).GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        => GetEnumerator();

    /// <summary>
    /// Two containers are equal when they hold the same strings under the same IDs. The same
    /// strings added in a different order compare as unequal.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is StringContainer other)
        {
            if (list.Count != other.list.Count)
                return false;
            for (var i = 1; i < list.Count; ++i)
                if (list[i] != other.list[i])
                    return false;

            return true;
        }

        return false;
    }

    /// <summary>
    /// Each string's hash is weighted by its ID, so the order of the strings affects the result, as
    /// it does in Equals.
    /// </summary>
    public override int GetHashCode()
    {
        var result = list.Count;
        for (var i = 1; i < list.Count; ++i)
            if (list[i] != null)
                result += i * list[i].GetHashCode();

        return result;
    }
}

/// <summary>
/// The vola structure for a specific option.
/// </summary>
internal class SwaptionVola
{
    internal SwaptionVola()
    {
        throw new NotImplementedException("SwaptionVola is not implemented!");
    }
}

/// <summary>
/// A receiver or payer swap with a payment consisting
/// of a fixed and a variable leg
/// </summary>
internal class SwapTrade : Trade, IInterestTrade, IMaturingTrade, ISingleCurrencyTrade
{
    #region Properties

    /// <summary>
    /// The receiver leg holds the positive-notional cash flows read from the database; generation
    /// fills it using +Notional.
    /// </summary>
    private TradeLeg receiverLeg;
    /// <summary>
    /// The payer leg holds the negative-notional cash flows; generation fills it using -Notional.
    /// </summary>
    private TradeLeg payerLeg;
    /// <summary>
    /// This stays null when the call schedule table has no rows for the trade.
    /// </summary>
    private CallPutSchedule? callSchedule;

    /// <summary>
    /// LoadDetails creates both legs with the same currency, so the receiver leg's currency stands
    /// for the whole trade.
    /// </summary>
    public string Currency => receiverLeg.Currency;

    /// <summary>
    /// The trade matures at the later of the two legs' maturities.
    /// </summary>
    public Date Maturity => Date.Max(receiverLeg.Maturity, payerLeg.Maturity);

    /// <summary>
    /// Notional amount of the swap
    /// </summary>
    internal double Notional { get; private set; }

    /// <summary>
    /// The current fixing of the variable leg
    /// </summary>
    internal double FloatCurrentFixing { get; private set; }

    /// <summary>
    /// When cash flows are generated, true makes the payer leg fixed and the receiver leg floating;
    /// false reverses this.
    /// </summary>
    internal bool IsPayer { get; private set; }

    internal string Counterparty { get; private set; }

    internal Rating Rating { get; private set; }

    internal Calendar Calendar { get; private set; }

    /// <summary>
    /// The fixed coupon of the fix leg
    /// </summary>
    internal double FixCoupon { get; private set; }

    /// <summary>
    /// The daycount convention of the fix leg 
    /// </summary>
    internal DayCountConvention FixDayCount { get; private set; }

    /// <summary>
    /// Tenor of the fix leg coupon periods
    /// </summary>
    internal Tenor FixTenor { get; private set; }

    /// <summary>
    /// The leverage of the variable leg
    /// </summary>
    internal double FloatFactor { get; private set; }

    /// <summary>
    /// The tenor of the floating rate
    /// </summary>
    internal Tenor FloatTenor { get; private set; }

    /// <summary>
    /// The daycount convention of the variable leg 
    /// </summary>
    internal DayCountConvention FloatDayCount { get; private set; }

    /// <summary>
    /// The margin of the variable leg
    /// </summary>
    internal double FloatSpread { get; private set; }

    /// <summary>
    /// The cap of the variable leg
    /// </summary>
    internal double? Cap { get; private set; }

    /// <summary>
    /// The floor of the variable leg
    /// </summary>
    internal double? Floor { get; private set; }

    /// <summary>
    /// Steps run in a fixed order. Static data supplies currency, tenors and conventions, then both
    /// legs are created before any cash flow is added, and the call schedule is read last.
    /// </summary>
    protected override void LoadDetails(Databases.Database db)
    {
        try
        {
            LoadStaticData(db, out var currency, out var maturity, out var rollingConvention);

            receiverLeg = new(currency);
            payerLeg = new(currency);

            // Stored cash flows take precedence. Generation from static data only runs when no
            // cash flow rows exist for this DetailID.
            if (!LoadCashFlow(db, currency))
                DetermineCashFlowFromStaticData(currency, maturity, rollingConvention);

            // This must follow the cash flow step, because each-coupon entries are derived from
            // the leg's interest periods.
            LoadCallShedule(db);
        }
        catch
        {
            // Any failure from the steps above, including a missing static row, surfaces as this
            // ArgumentException, and the inner exception is not attached.
            throw new ArgumentException($"No details for swap (DetailID={DetailID}) avaliable for {ToString()}");
        }
    }

    /// <summary>
    /// Only the first matching row is read, with columns taken by position. The out values go to
    /// leg creation and cash flow generation.
    /// </summary>
    private void LoadStaticData(Databases.Database db, out string currency, out Date maturity, out RollingConvention rollingConvention)
    {
        var query = "SELECT NAME, CURRENCY, NOTIONAL, MATURITY, IS_PAYER, COUNTERPARTY, RATING, CALENDAR, EOM, ROLLING, FIX_COUPON, FIX_DAY_COUNT, FIX_TENOR, FLOAT_FACTOR, FLOAT_TENOR, FLOAT_DAY_COUNT, FLOAT_SPREAD, FLOAT_CURRENT_FIXING, CAP, FLOOR FROM BUS_SWAP_SD WHERE DETAIL_ID=@D";
        using var cmd = db.CreateCommand(query);
        cmd.CreateAndAddParameter(Databases.ContentType.Int, "@D").Set(DetailID);
        using var reader = cmd.ExecuteReader();

        if (reader.Read())
        {
            Name = reader.GetString(0);
            currency = reader.GetString(1);
            Notional = reader.GetDouble(2);
            maturity = reader.GetDate(3);
            IsPayer = reader.GetBool(4);
            Counterparty = reader.GetString(5);
            Rating = new(reader.GetString(6));
            // Calendar is set before the day count conventions are built, because both are created
            // with it.
            Calendar = new Calendar(reader.GetString(7));
            // A null EOM column reads as false; the flag is passed to both tenor parses.
            var eom = !reader.IsNull(8) && reader.GetBool(8);
            rollingConvention = Parser.ParseEnum<RollingConvention>(reader.GetString(9));

            // Null defaults apply: coupon 1.0, leverage 1.0, spread 0, current fixing 0, and no
            // cap or floor.
            FixCoupon = reader.IsNull(10) ? 1.0 : reader.GetDouble(10);
            FixDayCount = DayCountConvention.CreateFromName(reader.GetString(11), Calendar);
            FixTenor = Tenor.Parse(reader.GetString(12), eom);

            FloatFactor = reader.IsNull(13) ? 1.0 : reader.GetDouble(13);
            FloatTenor = Tenor.Parse(reader.GetString(14), eom);
            FloatDayCount = DayCountConvention.CreateFromName(reader.GetString(15), Calendar);
            FloatSpread = reader.IsNull(16) ? 0.0 : reader.GetDouble(16);
            FloatCurrentFixing = reader.IsNull(17) ? 0.0 : reader.GetDouble(17);

            Cap = reader.IsNull(18) ? null : reader.GetDouble(18);
            Floor = reader.IsNull(19) ? null : reader.GetDouble(19);
            return;
        }

        throw new ArgumentException($"No Swap details (DetailID={DetailID}) avaliable for {ToString()}");
    }

    /// <summary>
    /// Returns false only when the table has no rows for the trade. Otherwise each row becomes at
    /// most one cash flow, placed on a leg by its sign.
    /// </summary>
    private bool LoadCashFlow(Databases.Database db, string currency)
    {
        var query = "SELECT CF_TYPE, NOTIONAL, FIXING_DATE, START_DATE, END_DATE, PAY_DATE, DAY_COUNT, IS_FIXED, COUPON, FLOAT_FACTOR, FLOAT_TENOR, SPREAD, CAP, FLOOR FROM BUS_SWAP_CF WHERE DETAIL_ID=@D";
        using var cmd = db.CreateCommand(query);
        cmd.CreateAndAddParameter(Databases.ContentType.Int, "@D").Set(DetailID);
        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
            return false;

        do
        {
            ICashFlow? cf = null;
            var notional = reader.GetDouble(1);
            var cfType = Parser.ParseEnum<CashFlowType>(reader.GetString(0));
            switch (cfType)
            {
                case CashFlowType.Interest:

                    // Rows with IS_FIXED set use COUPON as their fixed rate. Floating rows also
                    // read FIXING_DATE, FLOAT_FACTOR, FLOAT_TENOR and SPREAD, and pass CAP, FLOOR
                    // and COUPON as optional values.
                    if (reader.GetBool(7))
                        cf = new InterestPeriod(currency, notional, reader.GetDate(3), reader.GetDate(4), reader.GetDate(5), reader.GetDouble(8), DayCountConvention.CreateFromName(reader.GetString(6), Calendar));
                    else
                        cf = new InterestPeriod(currency, notional, reader.GetDate(2), reader.GetDate(3), reader.GetDate(4), reader.GetDate(5), DayCountConvention.CreateFromName(reader.GetString(6), Calendar), reader.GetDouble(9), Tenor.Parse(reader.GetString(10)), reader.GetDouble(11), reader.IsNull(12) ? null : reader.GetDouble(12), reader.IsNull(13) ? null : reader.GetDouble(13), reader.IsNull(8) ? null : reader.GetDouble(8));

                    break;

                case CashFlowType.Redemption:
                case CashFlowType.Fee:
                    cf = new CashFlow(currency, cfType, reader.GetDate(5), notional);
                    break;
                // Rows of any other type are reported through a message and skipped, and loading
                // continues with the next row.
                default:
                    PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorInvalidCFType, ToString()));
                    break;
            }

            if (cf != null)
            {
                // Positive notionals go to the receiver leg and negative ones to the payer leg; a
                // row with zero notional is dropped.
                if (notional > 0)
                    receiverLeg.Add(cf);
                else if (notional < 0)
                    payerLeg.Add(cf);
            }
        }
        while (reader.Read());

        return true;
    }

    /// <summary>
    /// IsPayer decides which leg is fixed, and the payer leg receives the negated notional.
    /// </summary>
    private void DetermineCashFlowFromStaticData(string currency, Date maturity, RollingConvention rollingConvention)
    {
        DetermineCashFlowForLeg(payerLeg, IsPayer, -Notional, currency, maturity, rollingConvention);
        DetermineCashFlowForLeg(receiverLeg, !IsPayer, Notional, currency, maturity, rollingConvention);
    }

    /// <summary>
    /// Builds periods backward from maturity, one tenor at a time. With tenor T, the first pass
    /// covers maturity-T to maturity, the next maturity-2T to maturity-T, and so on.
    /// </summary>
    private void DetermineCashFlowForLeg(TradeLeg leg, bool isFixed, double notional, string currency, Date maturity, RollingConvention rollingConvention)
    {
        var couponNo = 0;
        Date payDate, startDate, endDate = maturity;

        var tenor = isFixed ? FixTenor : FloatTenor;
        var daycount = isFixed ? FixDayCount : FloatDayCount;

        // The loop runs until it has added a period whose pay date is on or before ReferenceDate,
        // so that period is included. An empty tenor stops it after one period.
        do
        {
            couponNo++;
            // startDate takes the boundary computed in the previous pass, which is maturity on the
            // first pass, and is the later date of this period.
            endDate = startDate = endDate;
            // Payment falls on the later boundary, passed through AddBusinessDays with zero days
            // on Calendar.
            payDate = startDate.AddBusinessDays(0, Calendar);
            endDate = maturity - couponNo * tenor;
            // The fixing date is the earlier boundary rolled with the trade's rolling convention.
            var fixingDate = endDate.GetRolledDate(rollingConvention, Calendar);

            // The constructors receive endDate before startDate, so each period runs from the
            // earlier boundary to the later one. Float periods whose fixing is already on or
            // before ReferenceDate are booked as fixed at FloatCurrentFixing.
            if (isFixed)
                leg.Add(new InterestPeriod(currency, notional, endDate, startDate, payDate, FixCoupon, daycount));
            else if (fixingDate <= ReferenceDate)
                leg.Add(new InterestPeriod(currency, notional, endDate, startDate, payDate, FloatCurrentFixing, daycount));
            else
                leg.Add(new InterestPeriod(currency, notional, fixingDate, endDate, startDate, payDate, daycount,
                                           FloatFactor, FloatTenor, FloatSpread, Cap, Floor, FloatCurrentFixing));
        }
        while (payDate > ReferenceDate && !tenor.IsNullOrEmpty());
    }

    /// <summary>
    /// Rebuilds the call schedule. It stays null without rows; otherwise every row adds one or more
    /// exercise items.
    /// </summary>
    private void LoadCallShedule(Databases.Database db)
    {
        callSchedule = null;
        var query = "SELECT IS_LONG, EFFECTIVE_DATE, EACH_FOLLOWING_COUPON_DATE, NOTICE_PERIOD_IN_DAYS FROM BUS_SWAP_CS WHERE DETAIL_ID=@D";
        using var cmd = db.CreateCommand(query);
        cmd.CreateAndAddParameter(Databases.ContentType.Int, "@D").Set(DetailID);
        using var reader = cmd.ExecuteReader();

        if (!reader.Read())
            return;

        callSchedule = new CallPutSchedule();

        do
        {
            // IsPayer picks the leg, which is the fixed leg when cash flows were generated.
            var leg = IsPayer ? payerLeg : receiverLeg;
            var isLong = reader.GetBool(0);
            var effectiveDate = reader.GetDate(1);
            var eachCoupon = reader.GetBool(2);
            // The sign of the notice period is dropped, and a null or zero period puts the notice
            // on the exercise date itself.
            var noticePeriod = reader.IsNull(3) ? 0 : Math.Abs(reader.GetInt(3));

            // An each-coupon row adds one item per interest period paying on or after the
            // effective date, with notice counted back in business days on Calendar.
            if (eachCoupon)
            {
                foreach (var cf in leg)
                {
                    if (cf is InterestPeriod ip && ip.PayDate >= effectiveDate)
                    {
                        var noticeDate = noticePeriod == 0 ? ip.PayDate : ip.PayDate.SubBusinessDays(noticePeriod, Calendar);
                        callSchedule.Add(new CallPutItem(noticeDate, ip.PayDate, isLong));
                    }
                }
            }
            else
            {
                var noticeDate = noticePeriod == 0 ? effectiveDate : effectiveDate.SubBusinessDays(noticePeriod, Calendar);
                callSchedule.Add(new CallPutItem(noticeDate, effectiveDate, isLong));
            }
        }
        while (reader.Read());
    }

    public override double TradeStatusQuantity => Notional;

    /// <summary>
    /// Yields the receiver leg first, then the payer leg.
    /// </summary>
    public System.Collections.Generic.IEnumerable<ITradeLeg> Legs
    {
        get
        {
            yield return receiverLeg;
            yield return payerLeg;
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Creates a default swap object
    /// </summary>
    internal SwapTrade() : base(TradeType.Swap)
    {
    }

    /// <summary>
    /// Creates a copy of a swap object
    /// </summary>
    /// <param name="other">The swap to be copied</param>
    internal SwapTrade(SwapTrade other) : base(other)
    {
        // The legs and call schedule are rebuilt through their own constructors; the remaining
        // members are assigned directly.
        receiverLeg = new(other.receiverLeg);
        payerLeg = new(other.payerLeg);
        callSchedule = other.callSchedule == null ? null : new(other.callSchedule);
        Notional = other.Notional;
        FloatCurrentFixing = other.FloatCurrentFixing;
        IsPayer = other.IsPayer;
        Counterparty = other.Counterparty;
        Rating = other.Rating;
        Calendar = other.Calendar;
        FixCoupon = other.FixCoupon;
        FixDayCount = other.FixDayCount;
        FixTenor = other.FixTenor;
        FloatFactor = other.FloatFactor;
        FloatTenor = other.FloatTenor;
        FloatDayCount = other.FloatDayCount;
        FloatSpread = other.FloatSpread;
        Cap = other.Cap;
        Floor = other.Floor;
    }

    /// <summary>
    /// Returns a swap with the amounts composed by an individual sub-position
    /// </summary>
    /// <param name="factor">The subposition</param>
    /// <returns>The detailed swap</returns>
    internal override Trade Clone(double factor)
    {
        // The copy's legs, call schedule, notional and key figures are scaled by factor. Coupon,
        // spread, leverage, cap and floor are left as they are.
        var t = new SwapTrade(this);
        t.receiverLeg *= factor;
        t.payerLeg *= factor;
        t.callSchedule = t.callSchedule == null ? null : t.callSchedule * factor;
        t.Notional *= factor;
        t.ScaleKeyFigues(factor);
        return t;
    }

    /// <summary>
    /// Returns the receiver leg's cash flows first, then the payer leg's.
    /// </summary>
    public override IEnumerator<ICashFlow> GetEnumerator()
    {
        foreach (var cf in receiverLeg)
            yield return cf;
        foreach (var cf in payerLeg)
            yield return cf;
    }

    internal override double GetNPV(MarketDataContainer marketData)
    {
        // Payer leg cash flows carry negative notionals, so adding both legs nets receiving
        // against paying.
        return receiverLeg.GetNPV(marketData) + payerLeg.GetNPV(marketData);
    }

    public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
    {
        var leg1 = receiverLeg.Clone(true, marketData.ReferenceDate);
        var leg2 = payerLeg.Clone(true, marketData.ReferenceDate);

        var ret1 = leg1.GetNpvBpvDurationConvexity(marketData);
        var ret2 = leg2.GetNpvBpvDurationConvexity(marketData);

        // Each of the four figures is the sum of the two legs' values.
        return new(ret1.Item1 + ret2.Item1, ret1.Item2 + ret2.Item2, ret1.Item3 + ret2.Item3, ret1.Item4 + ret2.Item4);
    }

    /// <summary>
    /// Combines both legs' per-tenor sensitivities, sorts them by name and then by tenor, and
    /// merges entries with the same name and tenor.
    /// </summary>
    public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
        var ret = receiverLeg.GetDetailBPV(marketData, optionalTenorList);
        ret.AddRange(payerLeg.GetDetailBPV(marketData, optionalTenorList));
        SpanSort.Sort(ret, (l, r) =>
        {
            var c = l.Item1.CompareTo(r.Item1);
            if (c != 0)
                return c;
            return l.Item2.CompareTo(r.Item2);
        });

        // Sorting puts equal keys next to each other, so one pass folds each duplicate into its
        // predecessor. For example, (X, 1Y, 2.0) followed by (X, 1Y, -0.5) becomes one entry (X,
        // 1Y, 1.5).
        var i = 1;
        while (i < ret.Count)
        {
            if (ret[i].Item2 == ret[i - 1].Item2 && ret[i].Item1 == ret[i - 1].Item1)
            {
                ret[i - 1] = new(ret[i].Item1, ret[i].Item2, ret[i - 1].Item3 + ret[i].Item3);
                ret.RemoveAt(i);
            }
            else
            {
                i++;
            }
        }

        return ret;
    }

    #endregion
}

/// <summary>
/// An exception thrown, when a switch-case statement has 
/// no branch for an enum value
/// </summary>
internal class SwitchException : Exception
{
    /// <summary>
    /// Fills the SwitchException resource text with the type name and the name of the element that
    /// had no branch.
    /// </summary>
    internal SwitchException(Type type, string elementName)
    : base(string.Format(PRIVARARes.SwitchException, type.ToString(), elementName))
    {
    }
}
