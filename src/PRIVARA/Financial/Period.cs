/*
 * Holds one accrual period: start, end and pay dates, plus a day-count convention and the year
 * fraction it yields between start and end. Constructors take the dates directly or derive them
 * from a reference date, a business-day spot lag, one or two tenors, a rolling convention and a
 * pay delay. GetAnnuity and GetFloatNPV weight the period by the discount curve taken at the pay
 * date.
 */
namespace PRIVARA.Core
{
    /// <summary>
    /// This class represents a Period, and is useful when computing swap prices or deposit rates.
    /// </summary>
    internal class Period
    {
        public DayCountConvention DayCountConvention { get; private set; }
        public double YearFraction { get; private set; }
        public Date StartDate { get; private set; }
        public Date EndDate { get; private set; }
        public Date PayDate { get; private set; }

        #region Constructors

        /// <summary>
        /// The copy constructor 
        /// </summary>
        public Period(Period other)
        {
            DayCountConvention = other.DayCountConvention;
            YearFraction = other.YearFraction;
            StartDate = other.StartDate;
            EndDate = other.EndDate;
            PayDate = other.PayDate;
        }

        /// <summary>
        /// The pay date defaults to the end date.
        /// </summary>
        public Period(Date startDate, Date endDate, DayCountConvention dcc)
        {
            StartDate = startDate;
            EndDate = endDate;
            PayDate = endDate;
            DayCountConvention = dcc;
            // YearFraction depends only on the start and end dates and is fixed here; later
            // pay-date changes leave it unchanged.
            YearFraction = dcc.YearFraction(startDate, endDate);
        }

        public Period(Date startDate, Date endDate, Date payDate, DayCountConvention dcc)
        {
            StartDate = startDate;
            EndDate = endDate;
            PayDate = payDate;
            DayCountConvention = dcc;
            YearFraction = dcc.YearFraction(startDate, endDate);
        }

        /// <summary>
        /// The start date is the reference date moved by spot business days. The end date is start
        /// plus tenor, then rolled. The pay date is the rolled end plus payDelay business days.
        /// </summary>
        public Period(Date refDate, int spot, Tenor tenor, Calendar calendar, RollingConvention rollingConvention,
            DayCountConvention dcc, int payDelay)
        {
            StartDate = refDate.AddBusinessDays(spot, calendar);
            EndDate = StartDate + tenor;
            EndDate = EndDate.GetRolledDate(rollingConvention, calendar);
            PayDate = EndDate.AddBusinessDays(payDelay, calendar);
            DayCountConvention = dcc;
            YearFraction = dcc.YearFraction(StartDate, EndDate);
        }

        /// <summary>
        /// Both tenors count from the same spot date and are rolled separately, so the period runs,
        /// for example, from three to six months after spot.
        /// </summary>
        public Period(Date refDate, int spot, Tenor tenor1, Tenor tenor2, Calendar calendar,
            RollingConvention rollingConvention, DayCountConvention dcc, int payDelay)
        {
            Date spotDate = refDate.AddBusinessDays(spot, calendar);
            StartDate = spotDate + tenor1;
            StartDate = StartDate.GetRolledDate(rollingConvention, calendar);
            EndDate = spotDate + tenor2;
            EndDate = EndDate.GetRolledDate(rollingConvention, calendar);
            PayDate = EndDate.AddBusinessDays(payDelay, calendar);
            DayCountConvention = dcc;
            YearFraction = dcc.YearFraction(StartDate, EndDate);
        }
        #endregion

        /// <summary>
        /// Discounting uses the pay date while the forward value spans start to end, so a pay delay
        /// changes only the discount factor.
        /// </summary>
        public double GetFloatNPV(YieldCurve forwardCurve, YieldCurve discountCurve)
        {
            return discountCurve.GetPV(PayDate) * forwardCurve.GetLibor(StartDate, EndDate, 1.0);
        }

        /// <summary>
        /// Accrual weight: the year fraction times the discount curve's GetPV at the pay date.
        /// </summary>
        public double GetAnnuity(YieldCurve discountCurve)
        {
            return YearFraction * discountCurve.GetPV(PayDate);
        }

        /// <summary>
        /// Method used for recomputing the PayDay
        /// </summary>
        public void SetPayDelay(int payDelay, Calendar calendar)
        {
            // Only PayDate changes; the start date, end date and YearFraction stay as built.
            PayDate = EndDate.AddBusinessDays(payDelay, calendar);
        }
    }
}
