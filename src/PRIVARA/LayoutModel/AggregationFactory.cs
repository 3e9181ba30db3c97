/*
 * Turns a textual aggregation specifier into an object that folds a stream of IContent values into
 * one result, and also holds the aggregation kinds and a two-way dictionary. Create reads the
 * leading name from the specifier, upper-cases it and picks a kind. Empty or unknown input falls
 * back to the shared no-op aggregation. Each aggregation keeps its running state in fields: Clear
 * resets it, Add feeds one value, and Result reads the current outcome. Kinds that implement
 * IAggregationDone also report through Done when further input can no longer change the result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    public static class AggregationFactory
    {
        /// <summary>
        /// One shared instance serves every request for the no-op kind, because it keeps no state.
        /// Every other kind is created fresh on each call, since it accumulates values in its
        /// fields.
        /// </summary>
        internal static readonly AggregationNone AggregationNone = new AggregationNone();

        /// <summary>
        /// Only the first name in the specifier decides the kind, and anything after it is ignored.
        /// For example "sum" is read as "SUM" and yields AggregationSum, "no" or "None" yield the
        /// shared no-op instance, and an unmatched name such as "MEDIAN" is reported through
        /// PRIVARAApplication.Message and then also yields the no-op instance.
        /// </summary>
        internal static IAggregation Create(string s)
        {
            // Null or empty specifiers return before tokenizing, so no message is raised for them.
            if (string.IsNullOrEmpty(s))
                return AggregationNone;

            Tokenizer tok = new Tokenizer(s);
            string name = tok.GetName();

            switch (name)
            {
                case "NO":
                case "NONE":
                    return AggregationNone;
                case "SUM":
                    return new AggregationSum();
                case "COUNT":
                    return new AggregationCount();
                case "AVG":
                    return new AggregationAvg();
                case "MIN":
                    return new AggregationMin();
                case "MAX":
                    return new AggregationMax();
                case "FORMULA":
                    return new AggregationFormula();
                case "FIRST":
                    return new AggregationFirst();
                case "LAST":
                    return new AggregationLast();
                case "UNIQUE":
                    return new AggregationUnique();
            }

            PRIVARAApplication.Message("Invalid aggregation specifier " + name + " using no aggregation!");
            return AggregationNone;
        }

        /// <summary>
        /// Declared as a ref struct because it stores a ReadOnlySpan over the specifier, which only
        /// a ref struct may hold as a field. pos moves forward as names are read.
        /// </summary>
        private ref struct Tokenizer
        {
            private int pos;
            private readonly ReadOnlySpan<char> span;
            internal Tokenizer(string s)
            {
                pos = 0;
                span = s.AsSpan();
            }

            /// <summary>
            /// Skips characters that CharHelper does not count as name letters, then takes the
            /// following run of name letters. The run is upper-cased with the invariant culture, so
            /// matching in Create ignores case and locale, and pos is left just past the name. If
            /// no name letter is found, the result is an empty string, which matches no case in
            /// Create.
            /// </summary>
            internal string GetName()
            {
                while (pos < span.Length && !CharHelper.IsNameLetter(span[pos]))
                    pos++;

                int end = pos;
                while (end < span.Length && CharHelper.IsNameLetter(span[end]))
                    end++;

                string name = span[pos..end].ToString().ToUpperInvariant();
                pos = end;
                return name;
            }
        }
    }

    /// <summary>
    /// Placeholder kind that yields no result. Add throws InvalidOperationException, so this kind
    /// must never be fed values.
    /// </summary>
    internal class AggregationFormula : IAssociativeAggregation
    { 
        public IContent? Result => null;

        public void Clear() 
        {
        }

        public void Add(IContent? content)
        {
            throw new InvalidOperationException("Never call add of AggregationFormula!");
        }

        public override string ToString()
        {
            return "Formula";
        }
    }

    /// <summary>
    /// Ignores every Add, keeps Result at null, and reports Done as true from the start.
    /// </summary>
    internal class AggregationNone : IAssociativeAggregation, IAggregationDone
    {
        public IContent? Result => null;

        public bool Done => true;

        public void Clear()
        {
        }

        public void Add(IContent? content)
        {
        }

        public override string ToString()
        {
            return "None";
        }
    }

    /// <summary>
    /// Folds dictionary contents into one running dictionary. Each non-null value that is a
    /// DrillDownDictionary, or text wrapped in braces that is parsed into one, is merged in; any
    /// other value is skipped.
    /// </summary>
    internal class AggregationDictionary : IAggregation
    {
        /// <summary>
        /// Passed to every UnionWith call and kept between Add calls, so whatever UnionWith records
        /// here carries over until Clear empties it.
        /// </summary>
        private readonly HashSet<Key> keysToDelete = new HashSet<Key>();
        private DrillDownDictionary? ddd = null;

        public IContent? Result => ddd;

        public void Clear()
        {
            ddd = null;
            keysToDelete.Clear();
        }

        public void Add(IContent? content)
        {
            if (content == null || content.IsNull)
                return;

            DrillDownDictionary? dict = null;
            if (content.ContentType == ContentType.Dictionary)
                dict = content as DrillDownDictionary;
            else if (content.ContentType == ContentType.Text)
            {
                string s = content.ToString().Trim();
                if (s.StartsWith('{') && s.EndsWith('}'))
                    dict = new DrillDownDictionary(s);
            }

            if (dict != null)
            {
                // The first dictionary seeds the accumulator through the DrillDownDictionary
                // constructor, and later ones are merged with UnionWith. Result hands out this
                // accumulator object itself.
                if (ddd == null)
                    ddd = new DrillDownDictionary(dict);
                else
                    ddd.UnionWith(dict, keysToDelete);
            }
        }

        public override string ToString()
        {
            return "Dictionary";
        }
    }

    /// <summary>
    /// Reports the one value seen while every non-null input is equal, and null once two differing
    /// values have appeared.
    /// </summary>
    internal class AggregationUnique : IAggregationDone
    {
        private IContent? obj = null;
        /// <summary>
        /// 0 means nothing seen yet, 1 means obj holds the single value seen, and 2 means a
        /// differing value appeared. For example, Add(A) then Add(A) leaves status 1 with Result A.
        /// A following Add(B) moves it to 2, clears obj and makes Done true; later Adds fall
        /// through the switch with no effect.
        /// </summary>
        private int status = 0;

        public IContent? Result => obj;

        public bool Done => status == 2;

        public void Clear()
        {
            status = 0;
            obj = null;
        }

        public void Add(IContent? content)
        {
            if (content == null)
                return;

            switch (status)
            {
                case 0:
                    obj = content;
                    status = 1;
                    break;
                case 1:
                    if (!obj.Equals(content))
                    {
                        status = 2;
                        obj = null;
                    }
                    break;
            }
        }

        public override string ToString()
        {
            return "Unique";
        }
    }

    internal class AggregationSum : IAssociativeAggregation
    {
        private double sum = 0D;
        private bool hasResult = false;

        public IContent? Result
        {
            get
            {
                // hasResult keeps a run with no numeric input at null rather than reporting 0.
                if (hasResult && !double.IsNaN(sum))
                    return new ContentDouble(sum);

                return null;
            }
        }

        public void Clear()
        {
            sum = 0D;
            hasResult = false;
        }

        public void Add(IContent? content)
        {
            if (content?.ToDouble() is double d)
            {
                // A numeric Rating value turns the sum into NaN. Because NaN plus any number stays
                // NaN, Result returns null until Clear. For example, 2 and 3 give 5; a rating then
                // makes it NaN, and a later 4 leaves it NaN.
                if (content.ContentType == ContentType.Rating)
                    sum = double.NaN; 
                else
                {
                    hasResult = true;
                    sum += d;
                }
            }
        }

        public override string ToString()
        {
            return "Sum";
        }
    }

    internal class AggregationCount : IAggregation
    {
        private int count = 0;

        /// <summary>
        /// Every Add call is counted, null contents included, and Result is never null: an empty
        /// run reports 0.
        /// </summary>
        public IContent Result => new ContentInt(count);

        public void Clear()
        {
            count = 0;
        }

        public void Add(IContent? content)
        {
            count += 1;
        }

        public override string ToString()
        {
            return "Count";
        }
    }

    internal class AggregationAvg : IAggregation
    {
        private int count = 0;
        private double sum = 0D;

        public IContent? Result
        {
            get
            {
                // Only numeric non-rating values are counted. For example, 2 and 4 give sum 6 and
                // count 2, so Result is 3. With nothing counted, the result is null rather than a
                // division by zero.
                return count > 0 ? new ContentDouble(sum / count) : null;
            }
        }

        public void Clear()
        {
            sum = 0D;
            count = 0;
        }

        public void Add(IContent? content)
        {
            if (content?.ToDouble() is double d)
            {
                if (content.ContentType != ContentType.Rating)
                {
                    sum += d;
                    count += 1;
                }
            }
        }

        public override string ToString()
        {
            return "Avg";
        }
    }

    /// <summary>
    /// Minimum over numeric inputs, with NaN values skipped.
    /// </summary>
    internal class AggregationMin : IAssociativeAggregation
    {
        private double? min = null;
        /// <summary>
        /// Taken from the first value accepted and reused when Result builds its content. A later,
        /// smaller value of another type is therefore still reported in the first value's type.
        /// Clear resets it to Double.
        /// </summary>
        private ContentType contentType = ContentType.Double;

        public IContent? Result
        {
            get
            {
                if (min == null)
                    return null;

                return ContentFactory.Create(min.Value, contentType);
            }
        }

        public void Clear()
        {
            min = null;
            contentType = ContentType.Double;
        }

        public void Add(IContent? content)
        {
            if (content?.ToDouble() is double d)
            {
                if (!double.IsNaN(d))
                {
                    if (min != null)
                    {
                        if (d < min)
                            min = d;
                    }
                    else
                    {
                        min = d;
                        contentType = content.ContentType;
                    }
                }
            }
        }

        public override string ToString()
        {
            return "Min";
        }
    }

    /// <summary>
    /// Works like AggregationMin with the comparison reversed; the result's content type also comes
    /// from the first value accepted.
    /// </summary>
    internal class AggregationMax : IAssociativeAggregation
    {
        private double? max = null;
        private ContentType contentType = ContentType.Double;

        public IContent? Result
        {
            get
            {
                if (max == null)
                    return null;

                return ContentFactory.Create(max.Value, contentType);
            }
        }

        public void Clear()
        {
            max = null;
            contentType = ContentType.Double;
        }

        public void Add(IContent? content)
        {
            if (content?.ToDouble() is double d)
            {
                if (!double.IsNaN(d))
                {
                    if (max != null)
                    {
                        if (d > max)
                            max = d;
                    }
                    else
                    {
                        max = d;
                        contentType = content.ContentType;
                    }
                }
            }
        }

        public override string ToString()
        {
            return "Max";
        }
    }

    internal class AggregationFirst : IAggregationDone
    {
        public bool Done => Result != null;

        public IContent? Result { get; private set; } = null;

        public void Clear()
        {
            Result = null;
        }

        public void Add(IContent? content)
        {
            // Only a null Result is replaced, so a null content leaves it null and the first
            // non-null content sticks. Done turns true at that point.
            if (Result == null)
                Result = content;
        }

        public override string ToString()
        {
            return "First";
        }
    }

    internal class AggregationLast : IAggregation
    {
        public IContent? Result { get; private set; } = null;

        public void Clear()
        {
            Result = null;
        }

        public void Add(IContent? content)
        {
            // Null contents are ignored, so Result is the last non-null value added.
            if (content != null)
                Result = content;
        }

        public override string ToString()
        {
            return "Last";
        }
    }

    /// <summary>
    /// Keeps two dictionaries in step so a pair can be looked up from either side. Keys and values
    /// must both be unique, because Dictionary.Add throws ArgumentException on a duplicate key in
    /// either map.
    /// </summary>
    internal sealed class BijectiveDictionary<K1, K2> : IEnumerable<KeyValuePair<K1, K2>>
    {
        private readonly Dictionary<K1, K2> dict1;
        private readonly Dictionary<K2, K1> dict2;

        internal BijectiveDictionary()
        {
            this.dict1 = new Dictionary<K1, K2>();
            this.dict2 = new Dictionary<K2, K1>();
        }

        internal BijectiveDictionary(IEnumerable<KeyValuePair<K1, K2>> enumerable) : this()
        {
            foreach (var item in enumerable)
                this.Add(item.Key, item.Value);
        }

        internal void Add(K1 key, K2 value)
        {
            this.dict1.Add(key, value);
            this.dict2.Add(value, key);
        }

        /// <summary>
        /// Same insertion with the arguments in reverse order, so a caller holding the K2 side
        /// first can add without swapping.
        /// </summary>
        internal void Add(K2 key, K1 value)
        {
            this.dict1.Add(value, key);
            this.dict2.Add(key, value);
        }

        /// <summary>
        /// Enumerates the forward map only, yielding K1 to K2 pairs.
        /// </summary>
        public IEnumerator<KeyValuePair<K1, K2>> GetEnumerator()
        {
            return this.dict1.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() 
        {
            return this.dict1.GetEnumerator();
        }

        /// <summary>
        /// Reverse lookup. A missing key yields default(K1) instead of throwing, so use TryGetFirst
        /// when the default could also be a real value.
        /// </summary>
        public K1 GetFirst(K2 second)
        {
            return this.dict2.GetValueOrDefault(second);
        }

        public K2 GetSecond(K1 first)
        {
            return this.dict1.GetValueOrDefault(first);
        }

        /// <summary>
        /// The Try forms report absence through the bool instead of through a default value.
        /// </summary>
        public bool TryGetFirst(K2 second, out K1 first)
        {
            return this.dict2.TryGetValue(second, out first);
        }

        public bool TryGetSecond(K1 first, out K2 second)
        {
            return this.dict1.TryGetValue(first, out second);
        }
    }
}
