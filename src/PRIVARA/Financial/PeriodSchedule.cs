using System.Collections;
using System.Collections.Generic;

namespace PRIVARA.Core
{
    /// <summary>
    /// This class represents a list of dates, where start and end dates of each period are clearly defined
    /// </summary>
    internal class PeriodSchedule : IEnumerable<Period>
    {
        private readonly List<Period> list;

        /// <summary>
        /// The constructor always adds a final period, so the list is never empty. Maturity
        /// includes any pay delay.
        /// </summary>
        internal Date Maturity => list[list.Count - 1].PayDate;

        /// <summary>
        /// The constructor creates a schedule which is dependent on the arguments provided, and the whether or not the 
        /// tenor is a multiple of the frequency. 
        /// If the tenor is not a multiple of the frequency, we add an extra Period, with a maturity date which consists
        /// of the tenor shortened by the remainder of the tenor modulo the frequency
        /// </summary>
        internal PeriodSchedule(Date refDate, int spot, Tenor frequency, Tenor maturity, Calendar calendar,
            RollingConvention adjustment, DayCountConvention dcc, int payDelay)
        {
            list = new List<Period>();
            Date refDateSpotted = refDate.AddBusinessDays(spot, calendar);    // Compute spot date
            Date rolledMaturity = (refDateSpotted + maturity).GetRolledDate(adjustment, calendar);
            // A non-zero remainder becomes a short first period. E.g. 18M at 12M frequency: spot
            // to 6M, then 6M to 18M.
            Tenor remainder = maturity % frequency;
            Date rolledDate = refDateSpotted;
            Date nextDate;
            Period period;

            if (!remainder.IsNull)
            {
                rolledDate = (refDateSpotted + remainder).GetRolledDate(adjustment, calendar);
                period = new Period(refDateSpotted, rolledDate, dcc);
                list.Add(period);
            }
            // Each date is built from the unrolled spot date plus offsets, not from the previous
            // rolled date, so adjustments do not accumulate. The loop stops at the first date not
            // strictly before the rolled maturity.
            for (int i = 1; (nextDate = (refDateSpotted + remainder + i * frequency).GetRolledDate(adjustment, calendar)) < rolledMaturity; i++)
            {
                period = new Period(rolledDate, nextDate, dcc);
                rolledDate = nextDate;
                list.Add(period);
            }
            // The last period always ends exactly at the rolled maturity.
            period = new Period(rolledDate, rolledMaturity, dcc);
            list.Add(period);
            // Applied after every period exists. Zero or negative delays leave pay dates equal to
            // end dates.
            if (payDelay > 0)
            {
                foreach (Period p in list)
                    p.SetPayDelay(payDelay, calendar);
            }
        }

        internal double GetAnnuity(YieldCurve discountCurve)
        {
            double sum = 0.0;
            foreach (Period adp in list)
                sum += adp.GetAnnuity(discountCurve);
            return sum;
        }

        internal double GetFloatNPV(YieldCurve forwardCurve, YieldCurve discountCurve)
        {
            double sum = 0.0;
            foreach (Period adp in list)
                sum += adp.GetFloatNPV(forwardCurve, discountCurve);
            return sum;
        }

        public IEnumerator<Period> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        /// <summary>
        /// This method is designed to convert a regular PeriodSchedule into an overnight index one
        /// </summary>
        internal void ConvertToOvernightIndexSchedule(Calendar calendar, DayCountConvention dcc)
        {
            // Splits each period into business-day sub-periods that keep the original pay date.
            // NextBusinessDay must return a later date, or the loop never ends.
            List<Period> temp = new List<Period>(list);
            list.Clear();
            foreach (Period p in temp)
            {
                Date startDate = p.StartDate;
                Date targetDate;
                while (startDate < p.EndDate)
                {
                    targetDate = startDate.NextBusinessDay(calendar);
                    // Clipping makes the last sub-period end exactly on the period's end date.
                    if (targetDate > p.EndDate)
                        targetDate = p.EndDate;
                    // Uses the dcc argument, not the convention of the period being split.
                    Period newPeriod = new Period(startDate, targetDate, p.PayDate, dcc);
                    list.Add(newPeriod);
                    startDate = targetDate;
                }
            }
        }
    }
}
