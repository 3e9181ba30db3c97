/*
 * Models a money-market trade held as one InterestPeriod loaded from BUS_MONEYMARKET. Enumeration
 * turns it into cash flows: an initial principal outflow only when the period starts after
 * ReferenceDate, then the interest flow, then the principal repayment at the pay date. GetNPV
 * values the repayment plus interest directly, while the risk methods rebuild the enumerated flows
 * into a temporary TradeLeg.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIVARA.Config;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
  internal class MoneyMarketTrade : Trade, ISingleCurrencyTrade, IInterestTrade, IMaturingTrade
  {
    #region Properties 

    private InterestPeriod interestPeriod;

    public String Currency{ get {return interestPeriod.Currency;} }
    public double Notional { get { return interestPeriod.Notional;} }
    public Date Maturity { get { return interestPeriod.PayDate; } }
    internal double Rate { get { return interestPeriod.Coupon; } }
    public override Double TradeStatusQuantity { get { return interestPeriod.Notional; } }
    /// <summary>
    /// Builds a new leg around the shared interestPeriod on every enumeration.
    /// </summary>
    public IEnumerable<ITradeLeg> Legs { get { yield return new OneInterestPeriodTradeLeg(Currency, interestPeriod, true);} }

    #endregion

    #region Construction

    public MoneyMarketTrade() : base(TradeType.MoneyMarket) { }

    public MoneyMarketTrade(MoneyMarketTrade other) : base(other)
    {
      // Constructs a new InterestPeriod from the source's, which Clone relies on when it scales
      // the copy's notional.
      this.interestPeriod = new InterestPeriod(other.interestPeriod);
    }
    
    #endregion

    #region Database IO methods
    protected override void LoadDetails(Database db)
    {
      String sql = "SELECT NAME, CURRENCY, NOTIONAL, START_DATE, END_DATE, PAY_DATE, RATE, DAY_COUNT, CALENDAR FROM BUS_MONEYMARKET WHERE DETAIL_ID=@D";
      using (var cmd = db.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
        using (var reader = cmd.ExecuteReader())
        {
          if (reader.Read())
          {
            Name = reader.GetString(0);
            Calendar calendar = new Calendar(reader.GetString(8));
            DayCountConvention dayCount = DayCountConvention.CreateFromName(reader.GetString(7),calendar);
            // A null PAY_DATE falls back to END_DATE moved by zero business days on the trade's
            // calendar.
            interestPeriod = new InterestPeriod(reader.GetString(1), reader.GetDouble(2), reader.GetDate(3), reader.GetDate(4), reader.IsNull(5) ? reader.GetDate(4).AddBusinessDays(0, calendar) : reader.GetDate(5),reader.GetDouble(6), dayCount);
          }
          else
            throw new ArgumentException("No details for money market trade (DetailID=" + DetailID.ToString() + ") avaliable for " + this.ToString()); 
        }
      }
    }

    public override IEnumerator<ICashFlow> GetEnumerator()
    {
      // A period starting on or before ReferenceDate has no initial outflow. A forward-starting
      // 1,000,000 trade yields -1,000,000 at the start date and +1,000,000 at the pay date.
      if (interestPeriod.StartDate > ReferenceDate)
        yield return new CashFlow(interestPeriod.Currency, CashFlowType.Principal, interestPeriod.StartDate, -interestPeriod.Notional);
      yield return interestPeriod;
      yield return new CashFlow(interestPeriod.Currency, CashFlowType.Principal, interestPeriod.PayDate, interestPeriod.Notional);
    }
    #endregion

    #region Cloning
    internal override Trade Clone(double factor)
    {
      var other = new MoneyMarketTrade(this);
      // Scales only the copy's period, so factor 0.5 turns a 1,000,000 notional into 500,000.
      other.interestPeriod.Notional *= factor;
      other.ScaleKeyFigues(factor);
      return other;
    }
    #endregion

    #region Valuation
    internal override double GetNPV(MarketDataContainer marketData)
    {
      // Sets the forward curve on this trade's own period for its tenor before FlowAmount is read;
      // a null tenor sets a null curve.
      interestPeriod.SetForwardCurve(marketData.GetForwardCurve(Currency, interestPeriod.Tenor));
      // Notional plus interest, discounted from FlowDate and then converted: 1,000,000 plus 12,500
      // at a discount factor of 0.99 gives 1,002,375 before FX.
      double result = interestPeriod.Notional + interestPeriod.FlowAmount;
      result *= marketData.GetDiscountCurve(Currency, this).GetNPV(this.interestPeriod.FlowDate);
      return marketData.ConvertIntoReportingCurrency(Currency,result);
    }

    public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
    {
      //we got two CFs in this trade: interest period CF and notioanl repayment CF. Just convert them for TradeLeg:
      TradeLeg tradeLeg = new TradeLeg(Currency);
      // Enumerates this trade, so a forward-starting trade also includes its initial outflow.
      foreach (ICashFlow cf in this)
        tradeLeg.Add(cf);
      // Uses the TradeLeg overload that takes no explicit discount curve.
      return tradeLeg.GetNpvBpvDurationConvexity(marketData);
    }

    public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
      //we got two CFs in this trade: interest period CF and notioanl repayment CF. Just convert them for TradeLeg:
      TradeLeg tradeLeg = new TradeLeg(Currency);
      // Rebuilds the flows the same way as GetNpvBpvDurationConvexity.
      foreach (ICashFlow cf in this)
        tradeLeg.Add(cf);
      return tradeLeg.GetDetailBPV(marketData, optionalTenorList);
    }

    #endregion
  }
}
