/*
 * Compiles SQL LIKE-style patterns into case-insensitive string predicates: '_' and '?' match any
 * one character, '%' and '*' any run, '#' a digit or a literal '#', and a leading '!' negates. The
 * public Compile normalises the pattern and picks a matcher by the pattern's shape, from plain
 * comparison up to a dynamic-programming matcher for several stars. Patterns are uppercased once
 * at compile time. Each string overload of Matches uppercases its input and passes it to the span
 * overload, which expects text that is already uppercased.
 */
using System;

namespace PRIVARA.Core
{
    internal static class Pattern
    {
        private interface IMatcher
        {
            bool Matches(string s);

            bool Matches(ReadOnlySpan<char> s);
        }

        public delegate bool Matcher(string s);

        /// <summary>
        /// Null or empty patterns give a predicate that accepts every string.
        /// </summary>
        public static Matcher Compile(string patternString)
        {
            if (String.IsNullOrEmpty(patternString))
                return new Matcher(s => true);
            // Example: "AB_%" becomes "AB?*". A single Replace pass turns "***" into "**", which
            // the multi-star matcher still treats like one star.
            patternString = patternString.Replace('_', '?').Replace('%', '*').Replace("**", "*");
            ReadOnlySpan<char> patternSpan = patternString;
            // A pattern of just "!" leaves an empty rest, which compiles to IsEmpty, so the
            // negated predicate accepts every non-empty string.
            if (patternSpan[0] == '!')
            {
                var m = Compile(patternSpan.Slice(1));
                return new Matcher(s => !m.Matches(s));
            }
            // The method group binds to the string overload of Matches, since the Matcher delegate
            // takes a string.
            return new Matcher(Compile(patternSpan).Matches);
        }

        /// <summary>
        /// A blank escape string falls back to the plain overload; otherwise its first non-blank
        /// character is passed on.
        /// </summary>
        public static Matcher Compile(string patternString, string escapeString)
        {
            return String.IsNullOrWhiteSpace(escapeString) ? Compile(patternString) : Compile(patternString, escapeString.Trim()[0]);
        }

        private static Matcher Compile(string patternString, char escapeChar)
        {
            return Compile(patternString);
        }

        /// <summary>
        /// Chooses by shape: a blank pattern gives IsEmpty, no star with '?' or '#' gives
        /// LikeNoStar, no star and no wildcards gives Equal, exactly one star gives
        /// SingleStarMatcher, and more stars give the dynamic-programming matcher. A pattern of
        /// only spaces therefore matches only empty input.
        /// </summary>
        private static IMatcher Compile(ReadOnlySpan<char> patternString)
        {
            if (patternString.IsWhiteSpace())
                return new IsEmpty();
            var starPos = patternString.IndexOf('*');
            if (starPos < 0)
            {
                if (patternString.IndexOfAny('?', '#') >= 0)
                    return new LikeNoStar(patternString);
                return new Equal(patternString);
            }
            var lastStarPos = patternString.LastIndexOf('*');
            if (starPos == lastStarPos)
                return new SingleStarMatcher(patternString.Slice(0, starPos), patternString.Slice(starPos + 1));
            // Not using ignore case matcher; convert to upper and use a regular DP matcher
            return new DynamicProgrammingMatcher(patternString);
        }

        #region Class IsEmpty
        private class IsEmpty : IMatcher
        {
            public bool Matches(string s)
            {
                // Null counts as empty here.
                return String.IsNullOrEmpty(s);
            }

            public bool Matches(ReadOnlySpan<char> s)
            {
                return s.Length == 0;
            }
        }
        #endregion

        #region Class Match
        private class Equal : IMatcher
        {
            private readonly string pattern;

            internal Equal(ReadOnlySpan<char> patternSpan)
            {
                pattern = patternSpan.ToString().ToUpperInvariant();
            }

            public bool Matches(string s)
            {
                // The length test runs before uppercasing, so a string of the wrong length is
                // rejected without building an uppercase copy.
                if (s.Length != pattern.Length) return false;
                return Matches(s.ToUpperInvariant().AsSpan());
            }

            public bool Matches(ReadOnlySpan<char> s)
            {
                if (s.Length != pattern.Length)
                    return false;
                for (int i = 0; i < pattern.Length; i++)
                    if (pattern[i] != s[i])
                        return false;
                return true;
            }
        }
        #endregion

        #region Class LikeNoStar
        private class LikeNoStar : IMatcher
        {
            private readonly string pattern;
            private readonly bool[] any;
            private readonly bool[] digit;

            /// <summary>
            /// Wildcard positions are precomputed into any and digit, so Matches only has to read
            /// these flags in its single pass.
            /// </summary>
            internal LikeNoStar(ReadOnlySpan<char> patternSpan)
            {
                pattern = patternSpan.ToString().ToUpperInvariant();
                any = new bool[pattern.Length];
                digit = new bool[pattern.Length];

                for (int i = 0; i < pattern.Length; i++)
                {
                    if (pattern[i] == '?') any[i] = true;
                    if (pattern[i] == '#') digit[i] = true;
                }
            }

            public bool Matches(string s)
            {
                if (s.Length != pattern.Length) return false;
                return Matches(s.ToUpperInvariant().AsSpan());
            }

            public bool Matches(ReadOnlySpan<char> s)
            {
                if (s.Length != pattern.Length)
                    return false;
                for (int i = 0; i < pattern.Length; i++)
                {
                    // '?' positions accept anything, and '#' positions accept a Char.IsDigit digit
                    // (non-ASCII ones too) or a literal '#'. All other positions need the same
                    // uppercased character. Example: "A#?" matches "a7x" and "A#X" but not "AB1".
                    if (!any[i])
                    {
                        if (digit[i])
                        {
                            if (!Char.IsDigit(s[i]) && s[i] != '#')
                                return false;
                        }
                        else if (pattern[i] != s[i])
                            return false;
                    }
                }
                return true;
            }
        }
        #endregion

        #region Class SingleStarMatcher
        private class SingleStarMatcher : IMatcher
        {
            private readonly int minLength;
            private readonly int startLength;
            private readonly int endLength;
            private readonly IMatcher startMatcher;
            private readonly IMatcher endMatcher;

            /// <summary>
            /// minLength keeps prefix and suffix from overlapping: "AB*C" needs at least 3
            /// characters, so "ABC" matches with an empty star and "AC" is rejected before slicing.
            /// The star-free parts compile recursively to Equal, LikeNoStar or IsEmpty.
            /// </summary>
            internal SingleStarMatcher(ReadOnlySpan<char> startString, ReadOnlySpan<char> endString)
            {
                startLength = startString.Length;
                endLength = endString.Length;
                minLength = startString.Length + endString.Length;
                startMatcher = startString.Length > 0 ? Compile(startString) : null;
                endMatcher = endString.Length > 0 ? Compile(endString) : null;
            }

            public bool Matches(string s)
            {
                // A null input matches only when prefix and suffix are both empty, as for the bare
                // pattern "*".
                if (s == null) return minLength == 0;
                if (s.Length < minLength) return false;
                return Matches(s.ToUpperInvariant().AsSpan());
            }

            public bool Matches(ReadOnlySpan<char> s)
            {
                if (s.Length < minLength)
                    return false;
                // Prefix and suffix are checked against fixed-length slices at each end of the
                // span, which the string overload has already uppercased.
                if (startMatcher != null && !startMatcher.Matches(s.Slice(0, startLength)))
                    return false;
                if (endMatcher != null && !endMatcher.Matches(s.Slice(s.Length - endLength)))
                    return false;
                return true;
            }
        }
        #endregion

        #region Class DynamicProgrammingMatcher
        private class DynamicProgrammingMatcher : IMatcher
        {
            private enum TokenType : byte
            {
                Star,
                Any,
                Digit,
                ExactChar
            }

            private readonly string pattern;
            /// <summary>
            /// Count of non-star tokens, which is the shortest input length that can match.
            /// </summary>
            private readonly int minLength;
            private readonly TokenType[] type;
            /// <summary>
            /// Row for zero consumed characters: init[i] is true when the first i pattern tokens
            /// are all stars.
            /// </summary>
            private readonly bool[] init;
            /// <summary>
            /// last and curr are scratch rows that every call reuses and swaps while it runs.
            /// </summary>
            private bool[] last;
            private bool[] curr;

            internal DynamicProgrammingMatcher(ReadOnlySpan<char> patternSpan)
            {
                pattern = patternSpan.ToString().ToUpperInvariant();
                init = new bool[pattern.Length + 1];
                last = new bool[pattern.Length + 1];
                curr = new bool[pattern.Length + 1];
                type = new TokenType[pattern.Length];
                minLength = 0;
                for (int i = 0; i < pattern.Length; i++)
                {
                    switch (pattern[i])
                    {
                        case '*':
                            type[i] = TokenType.Star;
                            break;

                        case '?':
                            type[i] = TokenType.Any;
                            minLength++;
                            break;

                        case '#':
                            type[i] = TokenType.Digit;
                            minLength++;
                            break;

                        default:
                            type[i] = TokenType.ExactChar;
                            minLength++;
                            break;
                    }
                }
                init[0] = true;
                for (int i = 0; i < pattern.Length && type[i] == TokenType.Star; i++)
                    init[i + 1] = true;    // Star can match no data
            }

            public bool Matches(string s)
            {
                if (s.Length < minLength) return false;
                return Matches(s.ToUpperInvariant().AsSpan());
            }

            public bool Matches(ReadOnlySpan<char> s)
            {
                if (s.Length < minLength)
                    return false;
                // Each call starts from a fresh copy of init, because the scratch rows still hold
                // the values from the previous call.
                Array.Copy(init, last, init.Length);
                // Empty input matches only an all-star pattern; the minLength test has already
                // rejected any other pattern.
                if (s.Length == 0)
                    return init[init.Length - 1];
                curr[0] = true;
                // For the string: for (i < 0..pattern.length), j(0..matchString.length),
                // last[i] means the first i characters in pattern matches the first j
                // character in matchString. cur[i] means the first i characters in pattern
                // matches the first j+1 character in matchString
                for (int j = 0; ; )
                {
                    // used records whether any non-empty pattern prefix still matches the text
                    // consumed so far. Once none does, no later character can revive a match, so
                    // the loop stops early.
                    bool used = false;
                    for (int i = 0; i < pattern.Length; used |= curr[i + 1], i++)
                    {
                        // A star either absorbs the current character (last[i+1]) or matches
                        // nothing (curr[i]). The other tokens consume exactly one character and
                        // also need last[i].
                        curr[i + 1] = type[i] switch
                        {
                            TokenType.Star => curr[i] || last[i + 1],
                            TokenType.Any => last[i],
                            TokenType.Digit => last[i] && (Char.IsDigit(s[j]) || s[j] == '#'),
                            TokenType.ExactChar => last[i] && s[j] == pattern[i],
                            _ => curr[i + 1]
                        };
                    }
                    if (!used)
                        return false;
                    // Example: for "A*B*" against "AXB", the third row ends with curr[4] true, so
                    // the match succeeds. Against "AXC" the B cell never turns true and the final
                    // row ends false.
                    if (++j == s.Length)
                        return curr[curr.Length - 1];
                    // switch lines, set curr[0] to false, and keep iterating
                    curr[0] = false;
                    (last, curr) = (curr, last);
                }
            }
        }
        #endregion
    }
}
