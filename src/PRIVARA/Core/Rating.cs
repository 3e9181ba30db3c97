/*
 * Wraps a credit rating as one byte, from 0 (not rated) to 23 (AAA), ordered by rising quality.
 * Parallel tables map that byte to a display name, a credit quality step and its plain letter
 * rating. Equality, hashing and ordering all use the byte. Strings are parsed through
 * Parser.GetRatingID and rendered back through the name table.
 */
using System;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
    internal readonly struct Rating : IComparable<Rating>, IContent, IComparable, IFormattable
    {
        internal const byte NOT_RATED = 0;
        internal const byte D = 1;
        internal const byte SD = 2;
        internal const byte C = 3;
        internal const byte CC = 4;
        internal const byte CCC3 = 5;
        internal const byte CCC = 6;
        internal const byte CCC1 = 7;
        internal const byte B3 = 8;
        internal const byte B = 9;
        internal const byte B1 = 10;
        internal const byte BB3 = 11;
        internal const byte BB = 12;
        internal const byte BB1 = 13;
        internal const byte BBB3 = 14;
        internal const byte BBB = 15;
        internal const byte BBB1 = 16;
        internal const byte A3 = 17;
        internal const byte A = 18;
        internal const byte A1 = 19;
        internal const byte AA3 = 20;
        internal const byte AA = 21;
        internal const byte AA1 = 22;
        internal const byte AAA = 23;

        private static readonly string[] RATING_NAME = new string[]{
            "N/R", "D", "SD", "C", "CC", "CCC-",
            "CCC", "CCC+", "B-", "B", "B+", "BB-",
            "BB", "BB+", "BBB-", "BBB", "BBB+", "A-",
            "A", "A+", "AA-", "AA", "AA+", "AAA"
            };
        /// <summary>
        /// Credit quality step per rating value: AA- and above give 1, the A range 2, the BBB range
        /// 3, the BB range 4, the B range 5, and CCC+ down to not rated give 6.
        /// </summary>
        private static readonly int[] CQS = new int[] { 6, 6, 6, 6, 6, 6, 6, 6, 5, 5, 5, 4, 4, 4, 3, 3, 3, 2, 2, 2, 1, 1, 1, 1 };
        /// <summary>
        /// Maps each value to its unnotched letter, e.g. BBB1 (16) to BBB (15) and SD (2) to D; not
        /// rated stays not rated.
        /// </summary>
        private static readonly byte[] LR = new byte[] { NOT_RATED, D, D, C, CC, CCC, CCC, CCC,
            B, B, B, BB, BB, BB, BBB, BBB, BBB, A, A, A, AA, AA, AA, AAA };
        private readonly byte rating;

        public byte Value => rating;
        public object ExpressionValue => ToString();
        public bool IsNull => rating == NOT_RATED;
        public ContentType ContentType => ContentType.Rating;

        #region Constructor(s)
        public Rating()
        {
            rating = NOT_RATED;
        }

        /// <summary>
        /// There is no range check: values above 23 make ToString, ExcelValue and the table methods
        /// throw IndexOutOfRangeException.
        /// </summary>
        internal Rating(byte value)
        {
            rating = value;
        }

        public Rating(string s)
        {
            rating = (byte)Parser.GetRatingID(s);
        }
        #endregion

        public override string ToString()
        {
            return IsNull ? null : RATING_NAME[rating];
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return ToString();
        }

        public object ExcelValue()
        {
            return IsNull ? null : RATING_NAME[rating];
        }


        /// <summary>
        /// Returns the raw value, so an unrated value gives 0 rather than null.
        /// </summary>
        public double? ToDouble()
        {
            return rating;
        }

        #region Comparing methods
        public static bool operator ==(Rating r1, Rating r2) => r1.Equals(r2);

        public static bool operator !=(Rating r1, Rating r2) => !r1.Equals(r2);

        public override bool Equals(object obj)
        {
            // A null argument counts as equal to an unrated value, in line with CompareTo treating
            // null as an unrated value.
            if (obj == null)
                return rating == NOT_RATED;
            if (obj is Rating)
            {
                Rating rt = (Rating)obj;
                return rating == rt.rating;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return rating;
        }
        #endregion

        #region IComparable<IObject> implementation
        /// <summary>
        /// Subtracts this value from the other, so better ratings sort first: A (18) against BBB
        /// (15) gives 15 - 18 = -3.
        /// </summary>
        public int CompareTo(Rating other)
        {
            return other.rating - rating;
        }

        public int CompareTo(object other)
        {
            if (other is Rating)
            {
                Rating obj = (Rating)other;
                return obj.rating - rating;
            }
            // Content of a different kind is ordered by comparing the two ContentType values.
            if (other is IContent)
                return ContentType.CompareTo(((IContent)other).ContentType);
            if (other == null)    // Always at the end
                return rating == NOT_RATED ? 0 : -1;
            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }
        #endregion

        /// <summary>
        /// True from BBB- upward, where the step is 3 or less; BB+ (step 4) and not rated (step 6)
        /// give false.
        /// </summary>
        public bool IsInvestmentGrade()
        {
            return CQS[rating] < 4;
        }

        public int GetCreditQualityStep()
        {
            return CQS[rating];
        }

        public Rating AsLetterRating()
        {
            return new Rating(LR[rating]);
        }
    }
}
