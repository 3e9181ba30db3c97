/*
 * Holds one calendar day both as year, month and day fields and as a serial day counter.
 * Constructors keep the two in step: either the counter is computed from the fields
 * (GetOleAutomationDate), or the fields are recovered from a counter by a year search. Equality,
 * ordering, hashing and date subtraction read only the counter. Day and month-end navigation edits
 * the fields directly and carries the counter along. Business-day stepping and rolling repeatedly
 * ask a Calendar's IsHoliday. Tenor arithmetic works on a zero-based month index and clamps the
 * day to the target month's length.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
	/// <summary>Archive date of one day (year, month, day) without timestamp.</summary>
	/// <remarks>This date object uses internally an integer.
	/// It represents in fact the number of days since 30/12/1899 (european excel) as integer.
	/// The value 1 represents the 31.12.1899, the value 2 the 1.1.1900, and so on.
	/// A day of zero represents the null value.
	/// Two dates are compared through their day counter.
	/// </remarks>
	readonly struct Date: IComparable<Date>, ICloneable, IContent, IComparable, IFormattable
	{
	#region Constants

		/// <summary>Ole date of 31/12/1999.</summary>
		const int OLEAutomationDate2000 = 36525;

	#endregion

		readonly byte day;
		readonly byte month;
		readonly short year;
		/// <summary>
		/// Must match day, month and year; the private four-argument constructor stores whatever
		/// counter its caller passes, so callers compute it from the old counter, for example by
		/// adding or subtracting day offsets.
		/// </summary>
		readonly int oleAutomationDate;

		public int Day => day;
		public int Month => month;
		public int Year => year;
		public int Quarter => (month - 1) / 3 + 1;
		/// <summary>
		/// Counter 1 maps to index 0, which is Sunday in System.DayOfWeek; for example, 36526 gives
		/// (36525 % 7) = 6, Saturday, for 2000-01-01.
		/// </summary>
		public System.DayOfWeek DayOfWeek => (DayOfWeek)((oleAutomationDate - 1) % 7);
		public int ExcelDate => oleAutomationDate;
		public bool IsNull => day == 0;
		public ContentType ContentType => ContentType.Date;
		public object? ExpressionValue => day == 0 ? null : (object)oleAutomationDate;

		/// <summary>
		/// Indexed by month number, so entry 0 is a placeholder; February's 28 is replaced by 29 in
		/// LastDayOfMonth for leap years.
		/// </summary>
		private static readonly byte[] lastDay = { 0, 31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31 };
		/// <summary>
		/// Days before the first of each month, indexed by month number; entry 13 is the year
		/// length, which the counter constructor reads when its month guess overshoots in December.
		/// </summary>
		private static readonly int[] daysToMonth = {0, 0, 31, 59, 90, 120, 151, 181, 212, 243, 273, 304, 334, 365};
		private static readonly int[] daysToMonthLeapYear = {0, 0, 31, 60, 91, 121, 152, 182, 213, 244, 274, 305, 335, 366};

	#region Constructors

		public Date()
		{
			day = 0;
			month = 0;
			year = 0;
			oleAutomationDate = 0;
		}


		public Date(DateTime dateTime)
		{
			day = (byte)dateTime.Day;
			month = (byte)dateTime.Month;
			year = (short)dateTime.Year;
			// Flooring the fractional OLE value drops the time of day, so every time on one day
			// yields the same counter.
			oleAutomationDate = (int)Math.Floor(dateTime.ToOADate());
		}


		/// <summary>
		/// Recovers the year, month and day from a serial counter by working relative to 2000, so
		/// that the Gregorian rule can be applied to offset years.
		/// </summary>
		public Date(int excelDate)
		{
			oleAutomationDate = excelDate;
			int daysToProceed = oleAutomationDate - OLEAutomationDate2000;
			// Rough year offset by 365-day years; the loops below correct it by whole years.
			short proceedYear = (short)(daysToProceed < 0 ? daysToProceed / 365 - 1 : daysToProceed / 365);
			// proceedDays is the offset of 31 December before year 2000+proceedYear, so day 1 of
			// that year is proceedDays+1.
			int proceedDays = 365 * proceedYear + LeapYearCount(proceedYear);
			bool leapYear = IsLeapYear(proceedYear);
			// move until correct year
			if (daysToProceed <= proceedDays)
			{
				// If the target lies on or before that 31 December, the search steps back a year
				// at a time; otherwise it steps forward until the target fits inside the year.
				do
				{
					proceedDays -= (leapYear = IsLeapYear(--proceedYear)) ? 366 : 365;
				} while (daysToProceed < proceedDays);
			}
			else
				while (daysToProceed > proceedDays + (leapYear ? 366 : 365))
				{
					proceedDays += (leapYear ? 366 : 365);
					leapYear = IsLeapYear(++proceedYear);
				}
			year = (short)(proceedYear + 2000);
			// remainingDays is the 1-based day of the year.
			int remainingDays = daysToProceed - proceedDays;
			// Guess the month assuming 29-day months, then step back once if the table shows that
			// month starts at or after the target; for example, day 365 of a common year guesses
			// 13, corrects to 12 and yields 31 December.
			month = (byte)(remainingDays / 29 + 1);
			// correct month
			if (leapYear)
			{
				// Example: leap-year day 60 guesses month 3; daysToMonthLeapYear[3] is 60, so the
				// month becomes 2 and the day 60 - 31 = 29.
				if (daysToMonthLeapYear[month] >= remainingDays)
					--month;
				day = (byte)(remainingDays - daysToMonthLeapYear[month]);
			}
			else
			{
				if (daysToMonth[month] >= remainingDays)
					--month;
				day = (byte)(remainingDays - daysToMonth[month]);
			}
		}

		private Date(short year, byte month, byte day)
		{
			// A struct constructor must assign every field before calling an instance method such
			// as GetOleAutomationDate.
			oleAutomationDate = 0;
			this.day = day;
			this.month = month;
			this.year = year;
			this.oleAutomationDate = GetOleAutomationDate();
		}

		private Date(short year, byte month, byte day, int oleAutomationDate)
		{
			this.day = day;
			this.month = month;
			this.year = year;
			this.oleAutomationDate = oleAutomationDate;
		}

		private Date(Date other)
		{
			this = other;
		}

		public Date(int y, int m, int d)
		{
			oleAutomationDate = 0;
			this.day = (byte)d;
			this.month = (byte)m;
			this.year = (short)y;
			// The month range is checked first, so LastDayOfMonth never indexes lastDay outside
			// 1..12; invalid input such as 2023-02-29 produces the null date instead of throwing.
			if (month < 1 || month > 12 || day < 1 || day > LastDayOfMonth(year, month))
			{
				day = 0;
				month = 0;
				year = 0;
				oleAutomationDate = 0;
			}
			else
				oleAutomationDate = GetOleAutomationDate();
		}

		public Date(string s)
		{
			this = Parse(s);
		}

	#endregion

		public static Date Parse(string s) { return Parser.ParseDate(s); }

		public static Date FromExcel(int excelDate) { return new Date(excelDate); }

		/// <summary>
		/// Computes Easter as r days after 22 March, carrying the counter alongside the fields.
		/// Example for 2024: a=0, b=1, m=10, d=4, n=5 and the correction term is 0, so r=9 and the
		/// result is 31 March.
		/// </summary>
		public static Date EasterOfYear(int year)
		{
			byte month = 3;
			byte day = 22;
			int offset = (new Date((short)year, month, day)).oleAutomationDate;
			int a = year % 4;
			int b = year % 7;
			int m = year % 19;
			int d = (19*m + 24) % 30;
			int n = (2*a + 4*b + 6*d + 5) % 7;
			int easter = (m + 11*d + 22*n)/451;
			int r = d + n - 7*easter;
			offset += r;
			day += (byte)r;
			// Sums past 31 spill into April; an April 26 result is moved back one week to April
			// 19, and the counter is adjusted by the same 7 days.
			if (day > 31)
			{
				day -= 31;
				++month;
				if (day == 26)
				{
					day = 19;
					offset -= 7;
				}
			}
			return new Date((short)year, month, day, offset);
		}

		public static Date AdventOfYear(int year)
		{
			Date advent = new Date(year, 12, 24);
			// Subtracting 24 December's weekday index lands on a Sunday, and 21 more days go back
			// three further weeks; for 2023, 24 December is a Sunday, so the result is 3 December.
			int offset = 21 + (int)advent.DayOfWeek;
			advent -= offset;
			return advent;
		}

		public static Date WeekdayOfMonth(int year, int month, DayOfWeek dayOfWeek, int ordinal)
		{
			// Only ordinals from 1 to 4 counted from the start, or -1 to -4 counted from the end,
			// are accepted; anything else returns the null date.
			if ((ordinal == 0) || (ordinal > 4) || (ordinal < -4)) return new Date();
			if (ordinal > 0)
			{
				Date firstDayOfMonth = new Date(year, month, 1);
				// Negative differences wrap into the following week. Example: the 2nd Tuesday when
				// the 1st is a Thursday gives 2-4 = -2, then -2 + 14 = 12, so the result is the
				// 13th.
				int diff = (int)dayOfWeek - (int)firstDayOfMonth.DayOfWeek;
				if (diff < 0)
					diff += ordinal*7;
				else
					diff += (ordinal - 1)*7;
				return (firstDayOfMonth + diff);
			}
			else
			{
				Date endOfMonth = EndOfMonth(year, month);
				// A positive difference means the weekday falls after the last day's weekday, so a
				// week is taken off. Example: the last Friday when the 31st is a Wednesday gives
				// 5-3 = 2, then 2 - 7 = -5, so the result is the 26th.
				int diff = (int)dayOfWeek - (int)endOfMonth.DayOfWeek;
				if (diff > 0)
					diff += ordinal*7;
				else
					diff += (ordinal + 1)*7;
				return (endOfMonth + diff);
			}
		}

		public static Date Today()
		{
			DateTime now = DateTime.Now;
			// Uses the local machine clock and time zone.
			return new Date((short)now.Year, (byte)now.Month, (byte)now.Day);
		}


		/// <summary>
		/// Only the sign is meaningful; the result is the difference in days.
		/// </summary>
		public int CompareTo(Date other) { return oleAutomationDate - other.oleAutomationDate; }


		public int CompareTo(object? other)
		{
			// A null argument ranks equal to a null date and above any other date.
			if (other == null) return IsNull ? 0 : -1;
			if (other is Date date) return oleAutomationDate - date.oleAutomationDate;
			if (other is DateTime time) return oleAutomationDate - (int)time.ToOADate();
			if (other is ContentDateTime content) return oleAutomationDate - (int)content.Value.ToOADate();
			// For other content kinds, ordering falls back to comparing the content types, so
			// mixed values group by type.
			if (other is IContent iContent) return ContentType.CompareTo(iContent.ContentType);
			throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
		}

		public override int GetHashCode() { return oleAutomationDate; }

        public override bool Equals(object? obj)
		{
			if (obj is Date)
			{
				Date d = (Date)obj;
				return oleAutomationDate == d.oleAutomationDate;
			}
			return false;
		}

		public override string ToString()
		{
			return day == 0 ? "" : (string.Format("{0:D4}-{1:D2}-{2:D2}", year, month, day));
		}

		public string ToString(string? format) 
		{
			if (day == 0) return "";
			if (format == null) return string.Format("{0:D4}-{1:D2}-{2:D2}", year, month, day);
			DateTime datetime = new DateTime(year, month, day);
			return datetime.ToString(format);
		}

		public string ToString(string? format, IFormatProvider? formatProvider)
		{
			if (day == 0) return "";
			DateTime datetime = new DateTime(year, month, day);
			// A null format uses the provider's short date pattern.
			return datetime.ToString(format ?? "d", formatProvider);
		}

		public DateTime ToDateTime() { return DateTime.FromOADate(oleAutomationDate); }

		public object Clone() { return new Date(this); }

		public static bool operator ==(Date d1, Date d2) { return d1.oleAutomationDate == d2.oleAutomationDate; }

		public static bool operator !=(Date d1, Date d2) { return d1.oleAutomationDate != d2.oleAutomationDate; }

		public static bool operator <(Date d1, Date d2) { return d1.oleAutomationDate < d2.oleAutomationDate; }

		public static bool operator >(Date d1, Date d2) { return d1.oleAutomationDate > d2.oleAutomationDate; }
		
		public static bool operator <=(Date d1, Date d2) { return d1.oleAutomationDate <= d2.oleAutomationDate; }

		public static bool operator >=(Date d1, Date d2) { return d1.oleAutomationDate >= d2.oleAutomationDate; }

		public static double operator -(Date d1, Date d2) { return d1.oleAutomationDate - d2.oleAutomationDate; }

		/// <summary>
		/// Steps the fields directly instead of using the counter constructor's year search; day 1
		/// rolls back to the last day of the previous month, or to 31 December of the previous
		/// year.
		/// </summary>
		public Date PreviousDay()
		{
			int proceedDays = oleAutomationDate - 1;
			byte proceedDay = (byte)(day - 1);
			byte proceedMonth = month;
			short proceedYear = year;
			if (proceedDay == 0)
			{
				--proceedMonth;
				if (proceedMonth == 0)
				{
					--proceedYear;
					proceedMonth = 12;
					proceedDay = 31;
				}
				else
					proceedDay = LastDayOfMonth(proceedYear, proceedMonth);
			}
			return new Date(proceedYear, proceedMonth, proceedDay, proceedDays);
		}

		public Date NextDay()
		{
			int proceedDays = oleAutomationDate + 1;
			byte proceedDay = (byte)(day + 1);
			byte proceedMonth = month;
			short proceedYear = year;
			// Testing against 28 first skips the month-length lookup for most days.
			if (proceedDay > 28 && proceedDay > LastDayOfMonth(proceedYear, proceedMonth))
			{
				++proceedMonth;
				proceedDay = 1;
				if (proceedMonth == 13)
				{
					proceedMonth = 1;
					++proceedYear;
				}
			}
			return new Date(proceedYear, proceedMonth, proceedDay, proceedDays);
		}

		public Date EndOfMonth()
		{
			byte endOfMonth = LastDayOfMonth(year, month);
			if (endOfMonth == day) return this;
			// The counter moves by the same number of days as the day field.
			return new Date(year, month, endOfMonth, oleAutomationDate + endOfMonth - day);
		}

		public Date EndOfQuarter()
		{
			byte q = (byte)((month - 1)/3 + 1);
			// q & 2 is set for quarters 2 and 3, whose last months, June and September, end on the
			// 30th; March and December end on the 31st.
			return new Date(year, (byte)(3*q), ((q & 2) == 2) ? (byte)30 : (byte)31);
		}

		public Date EndOfYear() { return day == 31 && month == 12 ? this : new Date(year, (byte)12, (byte)31); }

		public Date EndOfPreviousMonth()
		{
			if (month > 1)
			{
				byte previousMonth = (byte)(month - 1);
				// Subtracting the day of the month from the counter lands on the last day of the
				// previous month; for example, 15 March minus 15 gives the last day of February.
				return new Date(year, previousMonth, LastDayOfMonth(year, previousMonth), oleAutomationDate - day);
			}
			return new Date((short)(year - 1), 12, 31, oleAutomationDate - day);
		}

		public Date EndOfPreviousQuarter()
		{
			// Walks back month ends until a quarter-end month is reached: from 10 May it goes to
			// 30 April and then 31 March, and from 15 March it goes through February and January
			// to 31 December.
			Date previousMonth = EndOfPreviousMonth();
			while ((previousMonth.month % 3) != 0) previousMonth = previousMonth.EndOfPreviousMonth();
			return previousMonth;
		}

		/// <summary>
		/// GetOleOfYear is the 1-based day of the year, so subtracting it gives 31 December of the
		/// previous year.
		/// </summary>
		public Date EndOfPreviousYear() { return new Date((short)(year - 1), 12, 31, oleAutomationDate - GetOleOfYear()); }

		public Date NextBusinessDay(Calendar calendar)
		{
			Date newDate = NextDay();
			while (calendar.IsHoliday(newDate)) newDate = newDate.NextDay();
			return newDate;
		}

		public Date AddBusinessDays(int count, Calendar calendar)
		{
			// Negative counts are handed to the opposite direction.
			if (count < 0) return SubBusinessDays(-count, calendar);
			if (count == 0)
			{
				// A count of zero returns this date if it is a business day; otherwise it is
				// treated as one step, giving the next business day.
				if (!calendar.IsHoliday(this)) return this;
				count = 1;
			}
			Date newDate = this;
			while (count > 0)
			{
				newDate = newDate.NextDay();
				while (calendar.IsHoliday(newDate)) newDate = newDate.NextDay();
				--count;
			}
			return newDate;
		}

		public Date SubBusinessDays(int count, Calendar calendar)
		{
			if (count < 0) return AddBusinessDays(-count, calendar);
			if (count == 0)
			{
				if (!calendar.IsHoliday(this)) return this;
				count = 1;
			}
			Date newDate = this;
			while (count > 0)
			{
				newDate = newDate.PreviousDay();
				while (calendar.IsHoliday(newDate)) newDate = newDate.PreviousDay();
				--count;
			}
			return newDate;
		}

		public Date GetRolledDate(RollingConvention rollingConvention, Calendar calendar)
		{
			Date newDate = this;
			switch (rollingConvention)
			{
				case RollingConvention.None:
					break;
				case RollingConvention.F: // following
					while (calendar.IsHoliday(newDate)) { newDate = newDate.NextDay(); }
					break;
				case RollingConvention.P: // previous
					while (calendar.IsHoliday(newDate)) { newDate = newDate.PreviousDay(); }
					break;
				case RollingConvention.MF: // modified following
					// Modified following: roll forward only while staying in the original month;
					// if that crosses into the next month, restart from the day before this date
					// and roll backward instead.
					while (calendar.IsHoliday(newDate) && newDate.month == month) { newDate = newDate.NextDay(); }
					if (newDate.month != month)
					{
						newDate = PreviousDay();
						while (calendar.IsHoliday(newDate)) { newDate = newDate.PreviousDay(); }
					}
					break;
				case RollingConvention.MP: // modified preceeding
					// Modified preceding mirrors this: roll back within the month, and if that
					// leaves the month, roll forward from the day after this date.
					while (calendar.IsHoliday(newDate) && newDate.month == month) { newDate = newDate.PreviousDay(); }
					if (newDate.month != month)
					{
						newDate = NextDay();
						while (calendar.IsHoliday(newDate)) { newDate = newDate.NextDay(); }
					}
					break;
				default:
					throw new SwitchException(typeof(RollingConvention), rollingConvention.ToString());
			}
			return newDate;
		}

		/// <summary>
		/// Goes through the counter constructor, so the fields are rebuilt from the shifted
		/// counter.
		/// </summary>
		public static Date operator -(Date d, int days) { return new Date(d.oleAutomationDate - days); }

		public static Date operator +(Date d, int days) { return new Date(d.oleAutomationDate + days); }

		public static Date operator +(Date d, Tenor t)
		{
			switch (t.Unit)
			{
				case Tenor.TenorUnit.Null:
					return d;
				case Tenor.TenorUnit.Day:
					return d + t.Count;
				case Tenor.TenorUnit.Week:
					return d + 7*t.Count;
				case Tenor.TenorUnit.Month:
				{
					// dm is a zero-based month index offset from the start of d's year. Example:
					// 31 January 2024 plus 1M gives dm=1, so February 2024; since 31 >= 29, the
					// result is 29 February.
					int dm = d.month - 1 + t.Count;
					short y = (short)(d.year + Div12(dm));
					byte m = (byte)(1 + Mod12(dm));
					byte last = LastDayOfMonth(y, m);
					// With the EndOfMonth flag, a month-end start stays at month end: 29 February
					// 2024 plus 1M gives 31 March instead of 29 March.
					if ((t.EndOfMonth && d.IsEndOfMonth()) || d.day >= last) return new Date(y, m, last);
					return new Date(y, m, d.day);
				}
				case Tenor.TenorUnit.Quarter:
				{
					int dm = d.month - 1 + 3*t.Count;
					short y = (short)(d.year + Div12(dm));
					byte m = (byte)(1 + Mod12(dm));
					byte last = LastDayOfMonth(y, m);
					if ((t.EndOfMonth && d.IsEndOfMonth()) || d.day >= last) return new Date(y, m, last);
					return new Date(y, m, d.day);
				}
				case Tenor.TenorUnit.Year:
				{
					if (t.EndOfMonth && d.IsEndOfMonth())
					{
						short year = (short)(d.year + t.Count);
						return new Date(year, d.month, LastDayOfMonth(year, d.month));
					}
					short yyyy = (short)(d.year + t.Count);
					// 29 February shifted to a common year becomes 28 February.
					if (d.month == 2 && d.day > 28) return new Date(yyyy, d.month, LastDayOfMonth(yyyy, d.month));
					return new Date(yyyy, d.month, d.day);
				}
				default:
					throw new SwitchException(typeof(Tenor.TenorUnit), t.Unit.ToString());
			}
		}

		public static Date operator -(Date d, Tenor t)
		{
			switch (t.Unit)
			{
				case Tenor.TenorUnit.Null:
					return d;
				case Tenor.TenorUnit.Day:
					return d - t.Count;
				case Tenor.TenorUnit.Week:
					return d - 7*t.Count;
				case Tenor.TenorUnit.Month:
				{
					// Negative indexes wrap through Div12 and Mod12: January minus 1M gives dm=-1,
					// which is December of the previous year.
					int dm = d.month - 1 - t.Count;
					short y = (short)(d.year + Div12(dm));
					byte m = (byte)(1 + Mod12(dm));
					byte last = LastDayOfMonth(y, m);
					if ((t.EndOfMonth && d.IsEndOfMonth()) || d.day >= last) return new Date(y, m, last);
					return new Date(y, m, d.day);
				}
				case Tenor.TenorUnit.Quarter:
				{
					int dm = d.month - 1 - 3*t.Count;
					short y = (short)(d.year + Div12(dm));
					byte m = (byte)(1 + Mod12(dm));
					byte last = LastDayOfMonth(y, m);
					if ((t.EndOfMonth && d.IsEndOfMonth()) || d.day >= last) return new Date(y, m, last);
					return new Date(y, m, d.day);
				}
				case Tenor.TenorUnit.Year:
				{
					if (t.EndOfMonth && d.IsEndOfMonth())
					{
						short year = (short)(d.year - t.Count);
						return new Date(year, d.month, LastDayOfMonth(year, d.month));
					}
					short yyyy = (short)(d.year - t.Count);
					if (d.month == 2 && d.day > 28) return new Date(yyyy, d.month, LastDayOfMonth(yyyy, d.month));
					return new Date(yyyy, d.month, d.day);
				}
				default:
					throw new SwitchException(typeof(Tenor.TenorUnit), t.Unit.ToString());
			}
		}

		private static int Mod12(int n)
		{
			// C# % keeps the dividend's sign, so negative remainders are shifted into 0..11; for
			// example, -1 becomes 11.
			int i = (n%12);
			if (i < 0) return 12 + i;
			return i;
		}

		/// <summary>
		/// Floor division: -1 and -12 give -1, and -13 gives -2, which keeps it consistent with
		/// Mod12.
		/// </summary>
		private static int Div12(int n) { return n < 0 ? (n + 1)/12 - 1 : n/12; }

		public bool IsEndOfMonth(Calendar calendar)
		{
			Debug.Assert(calendar != null);
			return calendar.IsEndOfMonth(this);
		}

		public bool IsEndOfMonth() { return day == LastDayOfMonth(year, month); }

		public static Date EndOfMonth(int year, int month) { return new Date(year, month, (int)LastDayOfMonth((short)year, (byte)month)); }

		/// <summary>
		/// When the counters are equal, d2 is returned; Max behaves the same way.
		/// </summary>
		public static Date Min(Date d1, Date d2) { return (d1.oleAutomationDate < d2.oleAutomationDate) ? d1 : d2; }

		public static Date Max(Date d1, Date d2) { return (d1.oleAutomationDate > d2.oleAutomationDate) ? d1 : d2; }

		/// <summary>
		/// Also called with year offsets from 2000; because 2000 is divisible by 400, an offset is
		/// a leap offset exactly when the real year is a leap year.
		/// </summary>
		private static bool IsLeapYear(short year)
		{
			if ((year%4) != 0) return false;
			if ((year%100) != 0) return true;
			return (year%400) == 0;
		}

		private static byte LastDayOfMonth(short year, byte month)
		{
			if (month == 2 && IsLeapYear(year)) return 29; // leap year exception
			return lastDay[month];
		}
		
		private int GetOleAutomationDate()
		{
			// Example: 2001-01-01 gives 36525 + 365 + 1 + 0 + 1 = 36892, where the extra 1 counts
			// the leap year 2000.
			int y = year - 2000;
			if (IsLeapYear(year))
				return OLEAutomationDate2000 + 365*y + LeapYearCount(y) + daysToMonthLeapYear[month] + day;
			return OLEAutomationDate2000 + 365*y + LeapYearCount(y) + daysToMonth[month] + day;
		}

		private int GetOleOfYear()
		{
			if (IsLeapYear(year)) return daysToMonthLeapYear[month] + day;
			return daysToMonth[month] + day;
		}

		/// <summary>
		/// For y &gt;= 0, counts the leap years among offsets 0..y-1, adding offset 0 and removing
		/// y itself if it is a leap year; for y &lt; 0, returns minus the leap years in
		/// 2000+y..1999, so -4 gives -1 for 1996.
		/// </summary>
		private static int LeapYearCount(int y)
		{
			if (y < 0)
			{
				int l = y/4;
				l -= y/100;
				l += y/400;
				return l;
			}
			else
			{
				int l = y/4;
				l -= y/100;
				l += y/400;
				return IsLeapYear((short)y) ? l : l + 1;
			}
		}

		/// <summary>Excel compatible value for Excel cell value.</summary>
		public object? ExcelValue()
		{
			return IsNull ? null : ((object)ExcelDate);
		}

		public double? ToDouble()
		{
			return IsNull ? (double?)null : ((double)ExcelDate);
		}
	}
}
