/*
 * Holds the cash flows of one trade leg in a single currency, with TradeLeg keeping a growing list
 * and OneInterestPeriodTradeLeg holding one interest period plus an optional principal flow. Both
 * value themselves by discounting each flow, with floating interest periods priced off the forward
 * curve for their tenor, and derive BPV, duration and convexity by revaluing under parallel curve
 * shifts of plus and minus 1e-4. TradeLeg can also synthesize principal flows from the notional
 * chain of its interest periods, through the nested DateNotionalContainer, on a copy made by
 * Clone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace PRIVARA.Core;

/// <summary>
/// A collection of cashflows (with the same currency!).
/// </summary>
internal class TradeLeg : ITradeLeg
{
    /// <summary>
    /// Flows in insertion order; Add, AddNotionalFlows and the clone paths are the only writers.
    /// </summary>
    private readonly List<ICashFlow> cashFlowList;

    #region Properties

    public string Currency { get; }

    /// <summary>
    /// Latest non-null flow date seen by Add; it stays at its initial value while the leg is empty.
    /// </summary>
    public Date Maturity { get; private set; }

    /// <summary>
    /// A single leg reports only itself, so callers can treat single and composite legs the same
    /// way.
    /// </summary>
    public IEnumerable<ITradeLeg> Legs
    {
        get
        {
            yield return this;
        }
    }
    #endregion
    /// <summary>
    /// Constructs a Cashflow(container)
    /// </summary>
    /// <param name="currency">The currency of the cashflow</param>
    public TradeLeg(string currency)
    {
        cashFlowList = new List<ICashFlow>();
        Currency = currency;
        // Starts null so that the first added flow sets the maturity in Add.
        Maturity = new Date();
    }

    /// <summary>
    /// CLone constructor, so Clone can be defined.
    /// </summary>
    public TradeLeg(TradeLeg other)
    {

        Currency = other.Currency;
        // New list holding the same flow objects, so later Add or Clear calls on either leg leave
        // the other list unchanged.
        cashFlowList = new List<ICashFlow>(other.cashFlowList);
        Maturity = other.Maturity;
    }

    /// <summary>
    /// Deletes all cashflows from the cashflowSet.
    /// </summary>
    public void Clear()
    {
        cashFlowList.Clear();
    }

    /// <summary>
    /// Builds a leg whose flows are each flow's own Clone(factor), keeping the currency and
    /// maturity.
    /// </summary>
    public TradeLeg Clone(double factor)
    {
        TradeLeg retObj = new TradeLeg(Currency);
        // A zero factor gives an empty leg whose maturity is still the null date from the
        // constructor, not this leg's maturity.
        if (factor == 0)
            return retObj;

        retObj.cashFlowList.EnsureCapacity(this.cashFlowList.Count);

        foreach (ICashFlow flow in cashFlowList)
            retObj.cashFlowList.Add(flow.Clone(factor));
        // Maturity is copied rather than rebuilt through Add, so it matches the source even when
        // flow clones are added directly to the list.
        retObj.Maturity = Maturity;
        return retObj;
    }

    /// <summary>
    /// Copies the leg and, if asked, appends the synthesized principal flows to the copy only,
    /// leaving this leg's flow list as it was.
    /// </summary>
    public TradeLeg Clone(bool addNotionalFlows, Date referenceDate)
    {
       TradeLeg retObj = new TradeLeg(this);
        if (addNotionalFlows)
            retObj.AddNotionalFlows(referenceDate);
        return retObj;
    }
    #region Operators

    /// <summary>
    /// Adds a cashflow to the leg and extends the maturity if the flow is later.
    /// </summary>
    /// 
    /// <param name="cashFlow">A cashFlow object to be added to the container</param>
    internal void Add(ICashFlow cashFlow)
    {
        cashFlowList.Add(cashFlow); 
        // A null maturity is replaced by any flow date; after that only a later non-null date
        // moves it forward.
        if (Maturity.IsNull)
            Maturity = cashFlow.FlowDate;
        else if (!cashFlow.FlowDate.IsNull && cashFlow.FlowDate>Maturity)
            Maturity = cashFlow.FlowDate;
    }

    #endregion


    #region Main Functionality (GetNPV, Derivatives)

    /// <summary>
    /// Discounts all stored cashflows and sums them, converted into the reporting currency.
    /// </summary>
    /// <param name="marketData">Market data with the discount and forward curves</param>
    /// <returns>The NPV of the series</returns>
    internal double GetNPV(MarketDataContainer marketData)
    {
        // Uses the leg currency's discount curve; the result is in the reporting currency.
        return GetNPV(marketData, marketData.GetDiscountCurve(Currency));
    }

    /// <summary>
    /// Fixed interest periods and plain flows are valued as amount times the discount factor at
    /// their flow date; floating periods price themselves from the forward curve for this currency
    /// and their tenor.
    /// </summary>
    internal double GetNPV(MarketDataContainer marketData, YieldCurve discountCurve)
    {        
        double npv = 0;
        foreach (ICashFlow flow in cashFlowList)
        {
            if (flow is InterestPeriod iFlow)
            {
                if (iFlow.IsFixed)
                {
                    npv += iFlow.FlowAmount * discountCurve.GetNPV(iFlow.FlowDate);
                }
                else
                {
                    npv += iFlow.GetNPV(marketData.GetForwardCurve(Currency, iFlow.Tenor), discountCurve);
                }
            }
            else
                npv += flow.FlowAmount * discountCurve.GetNPV(flow.FlowDate);
                    
        }

        // Sums in the leg currency first, so a single conversion is applied to the total.
        return marketData.ConvertIntoReportingCurrency(Currency, npv);
    }
    /// <summary>
    /// Calculates the NPV with the discount and forward curves shifted by the given zero rate shift.
    /// </summary>
    /// <param name="marketData">Market data with the forward curves</param>
    /// <param name="discountCurveOriginal">Unshifted discount yield curve</param>
    /// <param name="zeroRateShift">Shift added to the curves</param>
    /// <returns>The NPV with the shifted curves.</returns>
    internal double GetNPV(MarketDataContainer marketData, YieldCurve discountCurveOriginal, double zeroRateShift)
    {
        double npv = 0.0;
        // The same parallel shift is applied to the discount curve here and to each forward curve
        // below, so both move together.
        YieldCurve D = discountCurveOriginal + zeroRateShift;
        foreach (ICashFlow flow in cashFlowList)
        {
            if (flow is InterestPeriod iFlow)
            {
                if (iFlow.IsFixed)
                {
                    npv += iFlow.FlowAmount * D.GetNPV(iFlow.FlowDate);
                }
                else
                {
                    // The forward curve is looked up and shifted separately for each floating
                    // period, because periods can have different tenors.
                    YieldCurve F = marketData.GetForwardCurve(Currency, iFlow.Tenor) + zeroRateShift;

                    npv += iFlow.GetNPV(F, D);
                }
            }
            else
                npv += flow.FlowAmount * D.GetNPV(flow.FlowDate);
        }
        return marketData.ConvertIntoReportingCurrency(Currency, npv);
    }
    #endregion

    #region IEnumerable

    public IEnumerator<ICashFlow> GetEnumerator() => cashFlowList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
 
    #endregion

    #region ICalculable
    /// <summary>
    /// Uses the leg currency's discount curve.
    /// </summary>
    public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
    {
        return GetNpvBpvDurationConvexity(marketData, marketData.GetDiscountCurve(Currency));
    }

    /// <summary>
    /// Revalues at plus and minus 1e-4 (10E-5) around the base NPV. Example: npv 100, up 99.95,
    /// down 100.06 give bpv -0.055, cvnx 0.01, duration 0.00055 and convexity 0.0001.
    /// </summary>
    public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData, YieldCurve discountCurve)
    {

        double npv = GetNPV(marketData, discountCurve);
        double upNPV = GetNPV(marketData, discountCurve, 10E-5);
        double downNPV = GetNPV(marketData, discountCurve, -10E-5);
        // Central difference: half the spread between the up and down values.
        double bpv = 0.5 * (upNPV - downNPV);
        double cvnx = upNPV + downNPV - 2.0 * npv;
        // Both ratios divide by npv, so a zero NPV yields an infinite or NaN duration and
        // convexity.
        double duration = -bpv / npv;
        double convexity = cvnx / npv;
        return new Tuple<double, double, double, double>(npv, bpv, duration, convexity);
    }

    public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
        throw new NotImplementedException("TradeLeg : GetDetailBPV");
    }

    #endregion

    #region Operators and functions of Simulation and Tranch bought/sold
    /// <summary>
    /// Both operand orders scale through Clone(factor).
    /// </summary>
    public static TradeLeg operator *(double factor, TradeLeg t) => t.Clone(factor);

    public static TradeLeg operator *(TradeLeg t, double factor) => t.Clone(factor);

    
#endregion
    /// <summary>
    /// Turns the notional chain of the interest periods into principal flows. Example with
    /// reference date before the start: one period of notional 100 starting after the reference
    /// date gives entries [start:0, pay:100], so flows of -100 at start and 100 at pay.
    /// </summary>
    private void AddNotionalFlows(Date referenceDate)
    {
        List<InterestPeriod> iList = new List<InterestPeriod>(cashFlowList.Count);
        DateNotionalContainer dNot;
        foreach (ICashFlow flow in cashFlowList)
        {
            if (flow is InterestPeriod iFlow)
                iList.Add(iFlow);
        }

        // Without interest periods there is no notional chain, so nothing is added.
        if (iList.Count == 0)
            return;

        // DateNotionalContainer.Add requires increasing dates, so the periods are ordered by pay
        // date first.
        SpanSort.Sort(iList, (a, b) => a.PayDate.CompareTo(b.PayDate));

        // One slot for the opening start date plus one per period; equal dates merge, so fewer may
        // be used.
        dNot = new DateNotionalContainer(iList.Count + 1);

        // A period starting after the reference date opens with zero notional, so the first step
        // produces the initial outflow; otherwise the opening notional equals the first period's.
        dNot.Add(iList[0].StartDate, iList[0].StartDate > referenceDate ? 0.0 : iList[0].Notional);

        foreach (var iFlow in iList)
        {
            dNot.Add(iFlow.PayDate, iFlow.Notional);
        }

        // Existing principal flows reduce the notional from their date onward, so only the
        // remaining difference is synthesized and amortization is not counted twice.
        foreach (ICashFlow flow in cashFlowList)
        {
            if (flow is CashFlow cFlow && cFlow.FlowType == CashFlowType.Principal)
                dNot.ImpactFrom(cFlow.FlowDate, -cFlow.FlowAmount);
        }

        // New flows are appended directly to the list, so Maturity is not updated by them.
        foreach (var notCFlow in dNot.CreateNotionalFlows(Currency))
            cashFlowList.Add(notCFlow);
    }

    /// <summary>
    /// Helping class. Is used to handle notional chain where partial amortization flows happens at dates where the notional chain changes.
    /// </summary>
    private sealed class DateNotionalContainer
    {
        /// <summary>
        /// Parallel arrays: dateArray holds strictly increasing dates and doubArray the notional in
        /// force at the same index, with Count slots used.
        /// </summary>
        private readonly Date[] dateArray;

        private readonly double[] doubArray;

        internal int Count { get; private set; }

        /// <summary>
        /// Capacity is fixed; Add writes without a bounds check beyond the array itself.
        /// </summary>
        internal DateNotionalContainer(int maxCapacity)
        {
            dateArray = new Date[maxCapacity];
            doubArray = new double[maxCapacity];
            Count = 0;
        }

        internal void Add(Date d, double x)
        {
            // The first entry is stored whatever its date.
            if (Count == 0)
            {
                dateArray[0] = d;
                doubArray[0] = x;
                Count++;
                return;
            }
            else if (dateArray[Count - 1] == d)
            {
                // A repeated date adds to the last notional instead of making a new slot.
                doubArray[Count - 1] += x;
                return;
            }
            else if (dateArray[Count - 1] < d)
            {
                dateArray[Count] = d;
                doubArray[Count] = x;
                Count++;
                return;
            }
            else
                throw new ArgumentException("Internal error: expected adding in increasing order!");
        }

        /// <summary>
        /// Adds impact to the entry at firstDate and every later one. If the date is absent,
        /// BinarySearch returns the complement of the insertion point, so the change starts at the
        /// next later date.
        /// </summary>
        internal void ImpactFrom(Date firstDate, double impact)
        {
            int indx = Array.BinarySearch(dateArray, 0, Count, firstDate);
            if (indx < 0)
                indx = ~indx;
            while (indx < Count)
            {
                doubArray[indx] += impact;
                ++indx;
            }
        }

        /// <summary>
        /// Each drop in notional between neighbouring entries becomes a principal flow dated at the
        /// earlier entry. The notional still open at the last date is repaid there.
        /// </summary>
        internal List<CashFlow> CreateNotionalFlows(string currency)
        {
            var res = new List<CashFlow>(Count);
            double tempD;
            for (int i = 1; i < Count; i++)
            {
                tempD = doubArray[i - 1] - doubArray[i];
                // Differences of half a cent or less are treated as rounding and produce no flow.
                if (Math.Abs(tempD) > 0.005)
                {
                    res.Add(new CashFlow(currency, CashFlowType.Principal, dateArray[i - 1], tempD));
                }
            }
            // Reads index Count - 1, so at least one entry must have been added, as
            // AddNotionalFlows ensures.
            tempD = doubArray[Count - 1];
            if (Math.Abs(tempD) > 0.005)
            {
                res.Add(new CashFlow(currency, CashFlowType.Principal, dateArray[Count - 1], tempD));
            }
            return res;
        }
    }
}

/// <summary>
/// A trade leg of a single interest period, optionally with a capital flow paid at the end of the period.
/// </summary>
internal class OneInterestPeriodTradeLeg : ITradeLeg
{
    private readonly InterestPeriod InterestPeriod;
    /// <summary>
    /// Null unless the constructor was asked for a capital flow.
    /// </summary>
    private readonly CashFlow? CapitalFlow;
    #region Properties

    public string Currency { get; }

    /// <summary>
    /// The leg ends with its only interest period.
    /// </summary>
    public Date Maturity => InterestPeriod.FlowDate;

    public IEnumerable<ITradeLeg> Legs
    {
        get
        {
            yield return this;
        }
    }

    #endregion
    /// <summary>
    /// Constructs a leg of one interest period, with a capital flow of the period's notional if requested.
    /// </summary>
    /// <param name="currency">The currency of the cashflow</param>
    internal OneInterestPeriodTradeLeg(string currency, InterestPeriod interestPeriod, bool capitalFlow)
    {
        Currency = currency;
        this.InterestPeriod = interestPeriod;
        // The capital flow repays the full period notional on the period's flow date.
        if (capitalFlow)
            CapitalFlow = new(currency, CashFlowType.Principal, interestPeriod.FlowDate, interestPeriod.Notional);
    }


    /// <summary>
    /// type safe IEnumerable: the interest period, then the capital flow if there is one.
    /// </summary>
    public IEnumerator<ICashFlow> GetEnumerator()
    {
        // The interest period is yielded first, then the capital flow when present.
        yield return InterestPeriod;
        if (CapitalFlow != null)
            yield return CapitalFlow;
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    #region ICalculable
    /// <summary>
    /// Prices the single period directly rather than through a flow list; the capital flow is
    /// discounted on the period's flow date.
    /// </summary>
    public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
    {
        YieldCurve F = marketData.GetForwardCurve(Currency, InterestPeriod.Tenor);
        YieldCurve D = marketData.GetDiscountCurve(Currency);
        // A missing capital flow counts as zero, so the same formulas serve both shapes.
        double capital = CapitalFlow?.FlowAmount ?? 0.0;
        double npv = InterestPeriod.GetNPV(F, D) + capital * D.GetNPV(InterestPeriod.FlowDate);
        // Forward and discount curves are shifted together by plus or minus 1e-4, matching
        // TradeLeg's shifted GetNPV.
        double upNPV = InterestPeriod.GetNPV(F+10E-5, D + 10E-5) + capital * (D + 10E-5).GetNPV(InterestPeriod.FlowDate);
        double downNPV = InterestPeriod.GetNPV(F - 10E-5, D - 10E-5) + capital * (D - 10E-5).GetNPV(InterestPeriod.FlowDate);
        double bpv = 0.5*(upNPV - downNPV);
        double cvnx = (upNPV + downNPV - 2.0 * npv);
        double duration = -bpv / npv;
        double convexity = cvnx / npv;
        return new Tuple<double, double, double, double>(npv, bpv, duration, convexity);
    }

    public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
        throw new NotImplementedException("OnePeriodTradeLeg : GetDetailBPV");
    }
    #endregion

}
