/*
 * Spreads interest periods' cash flows over a date grid from a reference date to a horizon,
 * producing one result entry for each bucket a period overlaps. Clear sets the currency and
 * empties the results, so it comes before Add. Add then slices each period and attaches forward
 * curves to floating ones, and AggregateResults merges entries that share a bucket end date.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using PRIVARA.Core;
namespace PRIVARA.Reporting
{
    class NIIResultContainer : IEnumerable<NIIResult>
    {
        readonly MarketDataContainer marketDataContainer;
        readonly List<NIIResult> list;
        /// <summary>
        /// Grid[0] is the reference date and the last entry is the horizon; bucket i covers
        /// Grid[i-1] up to Grid[i].
        /// </summary>
        readonly Date[] Grid;
        readonly Date Horizon;
        int periodCount;
        internal string Currency { get; private set; }

        internal NIIResultContainer(NIIGridEnum grid, MarketDataContainer marketDataContainer, Date refDate, Date horizon)
        {
            Horizon = horizon;
            this.marketDataContainer = marketDataContainer;
            list = new List<NIIResult>();

            List<Date> dates = new List<Date>();
            Tenor tenorShift;
            Date endDate;
            switch (grid)
            {
                case NIIGridEnum.Monthly:
                    tenorShift = new Tenor(1, Tenor.TenorUnit.Month, Tenor.FLAG_END_OF_MONTH);
                    // Stepping one tenor from here lands on the first period end on or after the
                    // reference date.
                    endDate = refDate.EndOfPreviousMonth();
                    break;
                case NIIGridEnum.Quarterly:
                    tenorShift = new Tenor(1, Tenor.TenorUnit.Quarter, Tenor.FLAG_END_OF_MONTH);
                    endDate = refDate.EndOfPreviousQuarter();
                    break;
                case NIIGridEnum.Annually:
                    tenorShift = new Tenor(1, Tenor.TenorUnit.Year, Tenor.FLAG_END_OF_MONTH);
                    endDate = refDate.EndOfPreviousYear();
                    break;
                default: throw new SwitchException(typeof(NIIGridEnum), grid.ToString());
            }
            dates.Add(refDate);
            Date endDate1 = endDate + tenorShift;
            // That first period end is skipped when it equals the reference date or passes the
            // horizon.
            if (endDate1 != refDate && endDate1 <= horizon)
                dates.Add(endDate1);

            endDate1 += tenorShift;
            while (endDate1 < horizon)
            {
                dates.Add(endDate1);
                endDate1 += tenorShift;
            }
            dates.Add(horizon);
            Grid = new Date[dates.Count];
            dates.CopyTo(Grid);
        }
        internal void Clear(string currency)
        {
            Currency = currency;
            list.Clear();
            periodCount = 0;
        }
        internal void Add(InterestPeriod interestPeriod)
        {
            // Zero-length periods and periods entirely outside the grid are ignored and not
            // counted.
            if (interestPeriod.StartDate == interestPeriod.EndDate)
                return;
            if (interestPeriod.EndDate <= Grid[0] || interestPeriod.StartDate >= Horizon)
                return;
            // With no market data container, the forward curve set is null.
            if (!interestPeriod.IsFixed)
                interestPeriod.SetForwardCurve(marketDataContainer?.GetForwardCurve(Currency, interestPeriod.Tenor));
            periodCount++;
            int it = FirstIndex(interestPeriod.StartDate);
            if (interestPeriod.EndDate <= Grid[it] && interestPeriod.StartDate >= Grid[it - 1])
                Add(interestPeriod, interestPeriod.FlowAmount, it);
            else
            {
                // Otherwise the flow is spread in proportion to accrual: e.g. a flow of 100 with
                // year fraction 1.0 that starts 0.25 before Grid[it], reaches accrual 0.5 at the
                // next boundary and ends in the bucket after that yields 25, 25 and 50.
                double fraction = 0.0;
                double flowAmount = interestPeriod.FlowAmount;
                if (Grid[it-1] < interestPeriod.StartDate)
                {
                    fraction = interestPeriod.DayCountConvention.YearFraction(interestPeriod.StartDate, Grid[it]);
                    Add(interestPeriod, flowAmount * fraction / interestPeriod.YearFraction, it++);
                }
                else if (interestPeriod.StartDate < Grid[it - 1])
                    fraction = interestPeriod.DayCountConvention.YearFraction(interestPeriod.StartDate, Grid[it - 1]);

                // Each grid date before the period end closes a fully covered bucket, booked with
                // the accrual gained since the previous boundary.
                while (it < Grid.Length && Grid[it] < interestPeriod.EndDate)
                {
                    double f = interestPeriod.DayCountConvention.AccrualFraction(interestPeriod.StartDate, Grid[it]);
                    flowAmount = interestPeriod.FlowAmount * (f - fraction) / interestPeriod.YearFraction;
                    AddFull(interestPeriod, flowAmount, it);
                    fraction = f;
                    it++;
                }

                // The bucket holding the end date gets the remainder; when the period runs past
                // the horizon, it reaches Grid.Length and the remainder is dropped.
                if (it < Grid.Length && interestPeriod.EndDate <= Grid[it])
                {
                    flowAmount = interestPeriod.FlowAmount * (1.0 - fraction / interestPeriod.YearFraction);
                    Add(interestPeriod, flowAmount, it);
                }
            }
        }
        void AddFull(InterestPeriod interestPeriod, double interestAmount, int gridIndex)
            =>list.Add(new NIIResult(interestPeriod.Notional, interestAmount, interestPeriod.Coupon, Grid[gridIndex], 1.0));
        /// <summary>
        /// Partly covered bucket: the notional is scaled by the overlap's share of the bucket's
        /// accrual, e.g. an overlap of 0.1 in a 0.25 bucket gives 0.4, which is also stored as the
        /// weight.
        /// </summary>
        void Add(InterestPeriod interestPeriod, double interestAmount, int gridIndex)
        {
            double numerator = interestPeriod.DayCountConvention.AccrualFraction(Date.Max(Grid[gridIndex - 1], interestPeriod.StartDate), Date.Min(Grid[gridIndex], interestPeriod.EndDate));
            numerator /=interestPeriod.DayCountConvention.AccrualFraction(Grid[gridIndex - 1], Grid[gridIndex]); ;
            list.Add(new NIIResult(interestPeriod.Notional * numerator, interestAmount, interestPeriod.Coupon, Grid[gridIndex], numerator));
        }
        /// <summary>
        /// Returns the i with Grid[i-1] &lt;= d &lt; Grid[i], or 1 for any date before Grid[1]; it
        /// guesses i by linear interpolation of Excel serial dates over the grid span, then steps
        /// up or down.
        /// </summary>
        int FirstIndex(Date d)
        {
            if (d < Grid[1])
                return 1;         
            int i = Grid.Length * (d.ExcelDate - Grid[0].ExcelDate) / (Horizon.ExcelDate - Grid[0].ExcelDate);
            if (i < 1) i = 1;
            else if (i >= Grid.Length) i = Grid.Length;
            if (d >= Grid[i])
            {
                do
                    ++i;
                while (d >= Grid[i]);
            }
            else if (d < Grid[i - 1])
            {
                do
                    --i;
                while (d < Grid[i - 1]);
            }
            return i;
        }
        public IEnumerator<NIIResult> GetEnumerator() => list.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();

        internal void AggregateResults()
        {
            // A single period books at most one entry per grid date, so there is nothing to merge.
            if (periodCount <= 1)
                return;
            SpanSort.Sort(list, (a, b) => a.EndDate.CompareTo(b.EndDate));
            // Each run of equal end dates is joined into its first entry and the rest are nulled,
            // then all nulls are removed in one pass below.
            for (int i = 0; i < list.Count - 1; )
            {
                Date endDate = list[i].EndDate;   
                int j = i + 1;
                for (; j < list.Count && list[j].EndDate == endDate; j++)
                {
                    list[i].Join(list[j]);
                    list[j] = null;
                }
                i = j;
            }
            list.RemoveAll(a => a == null);
        }
    }
}
