/*
 * One accrual period that pays its interest on PayDate as an ICashFlow. The fixed constructor sets
 * Coupon directly. The floating constructor stores Factor, Spread, Cap and Floor, and uses
 * lastCoupon (or 0) as the starting Coupon. SetForwardCurve replaces a floating Coupon with Factor
 * times the curve's rate for the period plus Spread, held between Floor and Cap. GetNPV calls it
 * before discounting, so pricing changes the object's state.
 */
using PRIVARA.Core;

namespace PRIVARA.Core;
internal class InterestPeriod : Period, ICashFlow {
    public Date FixingDate { get; private set; }
    public string Currency { get; private set; }
    internal double Notional { get; set; }
    internal double Factor { get; private set; }
    internal Tenor Tenor { get; private set; }
    internal double Spread { get; private set; }
    internal double Coupon { get; private set; }
    internal bool IsFixed { get; private set; }
    internal double? Cap { get; private set; }
    internal double? Floor { get; private set; }
    public CashFlowType FlowType => CashFlowType.Interest;
    public Date FlowDate => PayDate;
    /// <summary>
    /// For example, 1,000,000 notional * 0.5 year fraction * 0.03 coupon = 15,000.
    /// </summary>
    public double FlowAmount => Notional * YearFraction * Coupon;

    public InterestPeriod(string currency, double notional, Date startDate, Date endDate, Date payDate,
                           double fixedRate, DayCountConvention dcc) : base(startDate, endDate, payDate, dcc) {
        Currency = currency; Notional = notional; IsFixed = true; Coupon = fixedRate;
    }

    public InterestPeriod(string currency, double notional, Date fixingDate, Date startDate, Date endDate,
                            Date payDate, DayCountConvention dcc, double factor, Tenor tenor,
                            double spread, double? cap, double? floor, double? lastCoupon)
        : base(startDate, endDate, payDate, dcc) {
        Currency = currency; Notional = notional; FixingDate = fixingDate; IsFixed = false;
        Coupon = lastCoupon ?? default; Factor = factor; Tenor = tenor; Spread = spread;
        Cap = cap; Floor = floor;
    }

    public InterestPeriod(InterestPeriod other) : base(other) {
        FixingDate = other.FixingDate; Currency = other.Currency; Notional = other.Notional; IsFixed = other.IsFixed;
        Coupon = other.Coupon; Factor = other.Factor; Tenor = other.Tenor; Spread = other.Spread;
        Cap = other.Cap; Floor = other.Floor;
    }
    /// <summary>
    /// Works on a copy, so the original keeps its notional; a factor of 0.5 halves the clone's
    /// FlowAmount.
    /// </summary>
    public ICashFlow Clone(double factor) { var cl = new InterestPeriod(this); cl.Notional *= factor; return cl; }

    public double GetNPV(YieldCurve forwardCurve, YieldCurve discountCurve) {
        SetForwardCurve(forwardCurve);
        // Reads FlowAmount only after SetForwardCurve, so a floating period is priced with the
        // coupon from this forwardCurve.
        return FlowAmount * discountCurve.GetNPV(FlowDate);
    }

    public void SetForwardCurve(YieldCurve forwardCurve) {
        // Fixed periods, or a null curve, keep their current Coupon.
        if (!IsFixed && forwardCurve != null) {
            var libor = forwardCurve.GetLibor(StartDate, EndDate, YearFraction);
            Coupon = Clamp((Factor * libor + Spread), Floor, Cap);
        }
    }

    /// <summary>
    /// Floor is tested before cap. With floor 0.02 and cap 0.05, a coupon of 0.01 gives 0.02 and
    /// 0.07 gives 0.05.
    /// </summary>
    private static double Clamp(double coupon, double? floor, double? cap) {
        if (floor.HasValue && coupon < floor.Value) return floor.Value;
        if (cap.HasValue && coupon > cap.Value) return cap.Value;
        return coupon;
    }
}
