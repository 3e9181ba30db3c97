/*
 * Represents a time period as a count and a unit (day, week, month, quarter, year), plus a flag
 * byte that marks overnight-style tenors and end-of-period rolling. Ordering, equality and hashing
 * all go through CompareValue, an approximate day count, so tenors in different units compare
 * directly and 1y equals 12m. Parsing is handed to Parser.ParseTenor. ToString yields text such as
 * "3m", or O/N, T/N and S/N when those flags are set.
 */
using System;

namespace PRIVARA.Core
{
    internal readonly struct Tenor : IComparable<Tenor>, IContent, IComparable, IFormattable
    {
        /// <summary>
        /// The byte value of each unit indexes LETTER and SIZE_OF_UNIT, so a new unit needs an
        /// entry at the same position in both arrays.
        /// </summary>
        public enum TenorUnit : byte
        {
            Null,
            Day,
            Week,
            Month,
            Quarter,
            Year
        }

        /// <summary>
        /// Bit values for the flags byte: the three low bits select the O/N, T/N and S/N text
        /// forms, and the three high bits mark end-of-month, end-of-quarter and end-of-year.
        /// </summary>
        public const byte FLAG_O_N = 1;
        public const byte FLAG_T_N = 2;
        public const byte FLAG_S_N = 4;
        public const byte FLAG_END_OF_MONTH = 32;
        public const byte FLAG_END_OF_QUARTER = 64;
        public const byte FLAG_END_OF_YEAR = 128;

        private static readonly string[] LETTER = ["", "d", "w", "m", "q", "y"];
        private static readonly int[] SIZE_OF_UNIT = [0, 1, 7, 30, 90, 360];

        public static readonly Tenor NULL = new(0, TenorUnit.Null);

        private readonly byte flags;

        public bool EndOfMonth => (flags & FLAG_END_OF_MONTH) == FLAG_END_OF_MONTH;
        public bool EndOfQuarter => (flags & FLAG_END_OF_QUARTER) == FLAG_END_OF_QUARTER;
        public bool EndOfYear => (flags & FLAG_END_OF_YEAR) == FLAG_END_OF_YEAR;
        /// <summary>
        /// True if any one of the three end-of-period bits is set.
        /// </summary>
        public bool EndOfPeriod => (flags & (FLAG_END_OF_YEAR | FLAG_END_OF_QUARTER | FLAG_END_OF_MONTH)) > 0;

        /// <summary>
        /// For example, 2q gives 2 * 90 = 180, the same as 6m, so the two compare and hash as
        /// equal; the Null unit always gives 0.
        /// </summary>
        private int CompareValue => Count * SIZE_OF_UNIT[(byte)Unit];

        public int Count { get; }
        public TenorUnit Unit { get; }
        public bool IsNull => Unit == TenorUnit.Null;

        public Databases.ContentType ContentType => Databases.ContentType.Tenor;
        public object ExpressionValue => IsNull ? null : ToString();

        public Tenor() : this(0, TenorUnit.Null)
        {
        }

        public Tenor(int count, TenorUnit tenorUnit)
        {
            this.flags = 0;
            this.Count = count;
            this.Unit = tenorUnit;
        }

        /// <summary>
        /// Only the low eight bits of flag are kept by the byte cast.
        /// </summary>
        public Tenor(int count, TenorUnit tenorUnit, int flag)
        {
            this.flags = (byte)flag;
            this.Count = count;
            this.Unit = tenorUnit;
        }

        /// <summary>
        /// endOfPeriod sets the flag matching the unit; for Day, Week and Null it has no effect and
        /// flags stays 0.
        /// </summary>
        public Tenor(int count, TenorUnit tenorUnit, bool endOfPeriod)
        {
            this.flags = 0;
            if (endOfPeriod)
            {
                switch (tenorUnit)
                {
                    case TenorUnit.Month: this.flags = FLAG_END_OF_MONTH; break;
                    case TenorUnit.Quarter: this.flags = FLAG_END_OF_QUARTER; break;
                    case TenorUnit.Year: this.flags = FLAG_END_OF_YEAR; break;
                }
            }
            this.Count = count;
            this.Unit = tenorUnit;
        }

        public static Tenor Parse(string s)
        {
            return Parser.ParseTenor(s, 0);
        }

        public static Tenor Parse(string s, bool eom)
        {
            return Parser.ParseTenor(s, eom ? FLAG_END_OF_MONTH : 0);
        }

        /// <summary>
        /// True for the null tenor and also for zero-length tenors such as 0d.
        /// </summary>
        public bool IsNullOrEmpty()
        {
            return Unit == 0 || Count == 0;
        }

        public int CompareTo(Tenor other)
        {
            return CompareValue.CompareTo(other.CompareValue);
        }

        public int CompareTo(object obj)
        {
            if (obj == null)
                return -1;
            return obj is Tenor tenor ? CompareValue.CompareTo(tenor.CompareValue) : CompareValue;
        }

        /// <summary>
        /// End-of-period flags do not change the text; among the O/N, T/N and S/N bits, O/N takes
        /// precedence over T/N, and T/N over S/N.
        /// </summary>
        public override string ToString()
        {
            if (this.Unit == TenorUnit.Null)
                return "";
            if (this.flags != 0)
            {
                if ((this.flags & FLAG_O_N) == FLAG_O_N)
                    return "O/N";
                if ((this.flags & FLAG_T_N) == FLAG_T_N)
                    return "T/N";
                if ((this.flags & FLAG_S_N) == FLAG_S_N)
                    return "S/N";
            }

            // For example, Count 3 and Unit Month give "3m".
            return this.Count + LETTER[(byte)this.Unit];
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return ToString();
        }

        public object ExcelValue()
        {
            return this.ToString();
        }

        public double? ToDouble()
        {
            // Gives the approximate day count, so 1y yields 360; the null tenor yields null rather
            // than 0.
            return IsNull ? null : CompareValue;
        }

        public override int GetHashCode()
        {
            // Uses the same key as Equals, which keeps the two consistent for tenors that are
            // equal across units.
            return CompareValue;
        }

        public override bool Equals(object obj)
        {
            // Flags are ignored, so an end-of-month 1m equals a plain 1m and also equals 30d.
            return obj is Tenor tenor && tenor.CompareValue == this.CompareValue;
        }

        /// <summary>
        /// Days are counted over 365 here and months as twelfths, unlike CompareValue; for example,
        /// 90d gives about 0.2466 while 3m gives 0.25.
        /// </summary>
        public double YearFraction()
        {
            switch (Unit)
            {
                case TenorUnit.Null: return 0;
                case TenorUnit.Day: return this.Count / 365.0;
                case TenorUnit.Week: return 7.0 * this.Count / 365.0;
                case TenorUnit.Month: return this.Count / 12.0;
                case TenorUnit.Quarter: return 0.25 * this.Count;
                case TenorUnit.Year: return this.Count;
                default: throw new SwitchException(typeof(TenorUnit), this.Unit.ToString());
            }
        }

        /// <summary>
        /// The remainder is taken in approximate days and rebuilt in months when it divides by 30;
        /// for example, 1y % 5m gives 360 % 150 = 60, which becomes 2m, while 45d % 1m gives 15d.
        /// </summary>
        public static Tenor operator %(Tenor t1, Tenor t2)
        {
            int dur = t1.CompareValue % t2.CompareValue;
            return dur == 0 ? new Tenor() : (dur % 30 == 0 ? new Tenor(dur / 30, TenorUnit.Month) : new Tenor(dur, TenorUnit.Day));
        }

        /// <summary>
        /// Only the end-of-month flag carries over, so 2 * (1m EOM) stays end-of-month, while the
        /// end-of-quarter, end-of-year and O/N-style flags are dropped.
        /// </summary>
        public static Tenor operator *(Tenor t, int n)
        {
            return new Tenor(n * t.Count, t.Unit, t.flags & FLAG_END_OF_MONTH);
        }

        public static Tenor operator *(int n, Tenor t)
        {
            return new Tenor(n * t.Count, t.Unit, t.flags & FLAG_END_OF_MONTH);
        }

        public static bool operator ==(Tenor t1, Tenor t2)
        {
            return t1.CompareValue == t2.CompareValue;
        }

        public static bool operator !=(Tenor t1, Tenor t2)
        {
            return t1.CompareValue != t2.CompareValue;
        }
    }
}
