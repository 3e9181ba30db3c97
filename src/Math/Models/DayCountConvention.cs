/*
 * Builds a day-count convention object from a name such as "ACT/360" and attaches a Calendar to
 * it. Each of the four subclasses computes a day count, a year fraction and an accrual fraction
 * for a period. The ACT conventions use the difference of the dates' serial counters. The 30/360
 * variants instead combine day, month and year differences using 30-day months and 360-day years.
 */
using System;
using System.Diagnostics;

namespace PRIVARA.Core
{
    /// <summary>Convention of calculating day counts that is used in swaps.</summary>
	internal abstract class DayCountConvention
	{
        /// <summary>
        /// Set by CreateFromName; the day counts here compute from the dates alone.
        /// </summary>
        internal Calendar Calendar { get; set; }

        internal static DayCountConvention CreateFromName(string name, Calendar calendar)
        {
            Debug.Assert(name != null);
            DayCountConvention result = CreateFromName(name);
            result.Calendar = calendar;
            return result;
        }

        private static DayCountConvention CreateFromName(string name)
        {
            Debug.Assert(name != null);
            // Normalises "30/360" to "30_360" and then to "_30_360", because enum member names
            // cannot begin with a digit.
            name = name.Replace('/', '_').ToUpperInvariant().Trim();
            if (char.IsDigit(name[0])) name = "_" + name;
            // On failure a message is reported, and type keeps the default value that TryParse
            // assigns, so the switch still runs on it.
            if (!Enum.TryParse(name, out DayCountConventionEnum type)) PRIVARAApplication.Message(Properties.PRIVARARes.ErrorUnknownDCC+name);
            switch (type)
            {
                case DayCountConventionEnum.ACT_365:
                    return new DayCountConvention_ACT_365();
                case DayCountConventionEnum.ACT_360:
                    return new DayCountConvention_ACT_360();
                case DayCountConventionEnum._30_360:
                    // Plain "30/360" maps to the US variant.
                    return new DayCountConvention_30U_360();
                case DayCountConventionEnum._30E_360:
                    return new DayCountConvention_30E_360();
                default:
                    throw new SwitchException(typeof(DayCountConventionEnum), type.ToString());
            }
        }

        internal abstract int DaysBetween(Date startPeriod, Date endPeriod);

        internal abstract double YearFraction(Date startPeriod, Date endPeriod);

        internal abstract double AccrualFraction(Date startPeriod, Date endPeriod);
    }

	internal class DayCountConvention_ACT_365:DayCountConvention
	{
		internal DayCountConvention_ACT_365() {}

		internal override int DaysBetween(Date startPeriod, Date endPeriod)
		{
			// Actual calendar days: for example, 2024-01-01 to 2024-07-01 gives 182, and the
			// fractions are 182/365.
			return endPeriod.ExcelDate - startPeriod.ExcelDate;
		}

		internal override double YearFraction(Date startPeriod, Date endPeriod)
		{
			return ((endPeriod.ExcelDate - startPeriod.ExcelDate)/365.0);
		}

		internal override double AccrualFraction(Date startPeriod, Date endPeriod)
		{
			return ((endPeriod.ExcelDate - startPeriod.ExcelDate)/365.0);
		}

        public override string ToString()
        {
            return "ACT/365";
        }
    }

	internal class DayCountConvention_ACT_360:DayCountConvention
	{
		internal DayCountConvention_ACT_360() {}

		internal override int DaysBetween(Date startPeriod, Date endPeriod)
		{
			return (endPeriod.ExcelDate - startPeriod.ExcelDate);
		}

		internal override double YearFraction(Date startPeriod, Date endPeriod)
		{
			return ((endPeriod.ExcelDate - startPeriod.ExcelDate)/360.0);
		}

		internal override double AccrualFraction(Date startPeriod, Date endPeriod)
		{
			return ((endPeriod.ExcelDate - startPeriod.ExcelDate)/360.0);
		}

        public override string ToString()
        {
            return "ACT/360";
        }

    }
	
	internal class DayCountConvention_30U_360:DayCountConvention
	{
		internal DayCountConvention_30U_360() {}

		internal override int DaysBetween(Date startPeriod, Date endPeriod)
		{
			int result;
			// When both dates are month ends, the day part is 0, so 29 February 2024 to 31 March
			// 2024 gives 30.
			if (startPeriod.IsEndOfMonth() && endPeriod.IsEndOfMonth())
				result = 0;
			else
			{
				result = endPeriod.Day - startPeriod.Day;
				// A start day of 31 counts as 30, and an end day of 31 counts as 30 when the start
				// is 30 or 31. Example: 31 January to 15 March gives 15 - 31 + 1 + 60 = 45.
				if (endPeriod.Day == 31 && startPeriod.Day > 29)
					--result;
				if (startPeriod.Day == 31)
					++result;
			}
			result += 30*(endPeriod.Month - startPeriod.Month);
			result += 360*(endPeriod.Year - startPeriod.Year);
			return result;
		}

		internal override double YearFraction(Date startPeriod, Date endPeriod)
		{
			return (DaysBetween(startPeriod, endPeriod)/360.0);
		}

		internal override double AccrualFraction(Date startPeriod, Date endPeriod)
		{
			// A month-end end date counts as day 30, and a month-end start date counts as day 30
			// too, so February end to March 31 accrues 30/360.
			if (endPeriod.IsEndOfMonth())
				return (((startPeriod.IsEndOfMonth() ? 0 : (30 - startPeriod.Day))
				         + 30*(endPeriod.Month - startPeriod.Month)
				         + 360*(endPeriod.Year - startPeriod.Year))/360.0);
			else
				return (((endPeriod.Day - (startPeriod.IsEndOfMonth() ? 30 : startPeriod.Day))
				         + 30*(endPeriod.Month - startPeriod.Month)
				         + 360*(endPeriod.Year - startPeriod.Year))/360.0);
		}

        public override string ToString()
        {
            return "30/360";
        }
    }
	
	internal class DayCountConvention_30E_360:DayCountConvention
	{
		internal DayCountConvention_30E_360() {}

		internal override int DaysBetween(Date startPeriod, Date endPeriod)
		{
			// Day numbers are capped at 30 on both ends. Example: 28 February 2023 to 31 March
			// 2023 gives 30 - 28 + 30 = 32.
			return (Math.Min(30, endPeriod.Day) - Math.Min(30, startPeriod.Day)
			        + 30*(endPeriod.Month - startPeriod.Month)
			        + 360*(endPeriod.Year - startPeriod.Year));
		}

		internal override double YearFraction(Date startPeriod, Date endPeriod)
		{
			return (DaysBetween(startPeriod, endPeriod)/360.0);
		}

		internal override double AccrualFraction(Date startPeriod, Date endPeriod)
		{
			// Unlike DaysBetween, month ends are treated as day 30 here, so 28 February 2023 to 31
			// March 2023 accrues 30/360 instead of 32/360.
			if (endPeriod.IsEndOfMonth())
				return (((startPeriod.IsEndOfMonth() ? 0 : (30 - startPeriod.Day))
				         + 30*(endPeriod.Month - startPeriod.Month)
				         + 360*(endPeriod.Year - startPeriod.Year))/360.0);
			else
				return (((endPeriod.Day - (startPeriod.IsEndOfMonth() ? 30 : startPeriod.Day))
				         + 30*(endPeriod.Month - startPeriod.Month)
				         + 360*(endPeriod.Year - startPeriod.Year))/360.0);
		}

        public override string ToString()
        {
            return "30E/360";
        }
    }
}
