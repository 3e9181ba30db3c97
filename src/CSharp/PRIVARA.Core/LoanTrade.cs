/*
 * Represents a single-leg loan whose details come from three database tables: static data,
 * explicit cash flows and a call/put schedule. LoadDetails reads the static data first, fills the
 * leg from stored cash-flow rows, and generates periods backwards from maturity when no rows
 * exist. It then builds the call schedule from the leg's interest periods, so these steps must run
 * in this order. Valuation and risk methods delegate to the one TradeLeg, and Clone scales
 * notional, leg and schedule by a factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PRIVARA.Config;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
  internal class LoanTrade : Trade, ISingleCurrencyTrade, IInterestTrade, IMaturingTrade
  {
    //--------------------Properties -----------------
    #region Properties
    internal Double Notional { get; private set; }
    internal String Counterparty { get; private set; }
    internal Rating Rating { get; private set; }
    internal Calendar Calendar { get; private set; }
    internal DayCountConvention DayCount { get; private set; }
    internal Tenor PayTenor { get; private set; }
    internal Double Coupon { get; private set; }
    /// <summary>
    /// Zero marks a fixed-rate loan, and DetermineCashFlowFromStaticData tests for exactly this
    /// value to choose fixed periods. A floating loan whose FLOAT_FACTOR column is null gets 1.0.
    /// </summary>
    internal Double FloatFactor { get; private set; }
    internal Tenor FloatTenor { get; private set; }
    internal Double FloatSpread { get; private set; }
    /// <summary>
    /// Stays null for fixed loans, where it is never assigned, and when the CAP column is null,
    /// meaning no cap; Floor follows the same rule.
    /// </summary>
    internal Double? Cap { get; private set; }
    internal Double? Floor { get; private set; }
    public String Currency { get { return tradeLeg.Currency; } }
    public Date Maturity { get { return tradeLeg.Maturity; } }
    public override Double TradeStatusQuantity { get { return Notional; } }
    /// <summary>
    /// Yields the single tradeLeg on each enumeration, so callers always see exactly one leg.
    /// </summary>
    public IEnumerable<ITradeLeg> Legs { get { yield return tradeLeg; } }
    #endregion

    //The leg of the trade
    private TradeLeg tradeLeg;
    /// <summary>
    /// Null when BUS_LOAN_CS holds no rows for this trade; the copy constructor and Clone keep it
    /// null in that case.
    /// </summary>
    private CallPutSchedule callSchedule;

    internal LoanTrade() : base(TradeType.Loan) { }

    /// <summary>
    /// Builds a new TradeLeg and, when present, a new CallPutSchedule from the source's instead of
    /// sharing them.
    /// </summary>
    internal LoanTrade(LoanTrade other) : base(other)
    {
      Notional = other.Notional;
      Counterparty = other.Counterparty;
      Rating = other.Rating;
      Calendar = other.Calendar;
      DayCount = other.DayCount;
      PayTenor = other.PayTenor;
      Coupon = other.Coupon;
      FloatFactor = other.FloatFactor;
      FloatTenor = other.FloatTenor;
      FloatSpread = other.FloatSpread;
      Cap = other.Cap;
      Floor = other.Floor;
      tradeLeg = new TradeLeg(other.tradeLeg);
      callSchedule = other.callSchedule == null ? null : new CallPutSchedule(other.callSchedule);
    }


    internal override Trade Clone(double factor)
    {
      // Starts from a full copy, then the initializer replaces notional, leg and schedule with
      // versions multiplied by factor, so factor 0.5 turns a 10,000,000 notional into 5,000,000.
      // ScaleKeyFigues then scales the base-class figures.
      var other = new LoanTrade(this) { Notional = factor * Notional, tradeLeg = factor * tradeLeg, callSchedule = callSchedule == null ? null : factor * callSchedule };
      other.ScaleKeyFigues(factor);
      return other;
    }


    protected override void LoadDetails(Database db)
    {
      string currency;
      Date maturity;
      RollingConvention rollingConvention;

      // Fills Notional, Coupon, Calendar, DayCount and the floating terms, which both cash-flow
      // paths below read, and throws if the row is missing.
      LoadStaticData(db, out currency, out maturity, out rollingConvention);

      tradeLeg = new TradeLeg(currency);
      // Stored cash-flow rows take precedence; the schedule is generated from static data only
      // when BUS_LOAN_CF has no row for this DetailID.
      if (!LoadCashFlow(db, currency))
        DetermineCashFlowFromStaticData(currency, maturity);

      // Must follow the cash-flow step, because repeating call entries walk the interest periods
      // already added to tradeLeg.
      LoadCallShedule(db);
    }

    public override IEnumerator<ICashFlow> GetEnumerator()
    {
      return tradeLeg.GetEnumerator();
    }

    internal override double GetNPV(MarketDataContainer marketData)
    {
      // The trade argument is passed along, but MarketDataContainer.GetDiscountCurve does not use
      // it to pick the curve.
      var disountCurve = marketData.GetDiscountCurve(Currency, this);
      return tradeLeg.GetNPV(marketData, disountCurve);
    }

    public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
      return tradeLeg.GetDetailBPV(marketData, optionalTenorList);
    }
    
    /// <summary>
    /// Returns the tuple the leg computes against the currency's discount curve, the same curve
    /// GetNPV uses.
    /// </summary>
    public Tuple<Double, Double, Double, Double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
    {
      var disountCurve = marketData.GetDiscountCurve(Currency, null);
      return tradeLeg.GetNpvBpvDurationConvexity(marketData, disountCurve);
    }

    /// <summary>
    /// Explicit interface implementation with the same delegation as the public GetDetailBPV, so
    /// both give identical results.
    /// </summary>
    List<Tuple<string, Tenor, double>> IInterestTrade.GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
    {
      return tradeLeg.GetDetailBPV(marketData, optionalTenorList);
    }

    #region SQL Database IO
    /// <summary>
    /// Reads the single BUS_LOAN_SD row for DetailID. The out values are assigned only when a row
    /// exists, and otherwise the method throws, so callers never receive them unset.
    /// </summary>
    private void LoadStaticData(Database db, out String currency, out Date maturity, out RollingConvention rollingConvention)
    {
      String sql = "SELECT NAME, CURRENCY, NOTIONAL, MATURITY, COUNTERPARTY, RATING, CALENDAR, DAY_COUNT, EOM, ROLLING, COUPON, " +
        "PAYMENT_TENOR, IS_FIXED, FLOAT_FACTOR, FLOAT_TENOR, SPREAD, CAP, " +
        "FLOOR FROM BUS_LOAN_SD WHERE DETAIL_ID=@D";
      using (var cmd = db.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
        using (var reader = cmd.ExecuteReader())
        {
          if (reader.Read())
          {
            Name = reader.GetString(0);
            currency = reader.GetString(1);
            Notional = reader.GetDouble(2);
            maturity = reader.GetDate(3);
            Counterparty = reader.GetString(4);
            Rating = reader.GetRating(5);
            Calendar = new Calendar(reader.GetString(6));
            DayCount = DayCountConvention.CreateFromName(reader.GetString(7), Calendar);
            // A null EOM column counts as false; the flag is passed to both tenor parses.
            bool eom = !reader.IsNull(8) && reader.GetBool(8);
            rollingConvention = Parser.ParseEnum<RollingConvention>(reader.GetString(9));
            Coupon = reader.GetDouble(10);
            PayTenor = Tenor.Parse(reader.GetString(11), eom);
            // IS_FIXED true sets FloatFactor to the zero marker and leaves FloatTenor,
            // FloatSpread, Cap and Floor unassigned.
            if (reader.GetBool(12))  //If this is true (i.e. no float factor or spread or tenor, then we have a fixed loan)
              FloatFactor = 0.0;
            else
            {
              // A null factor means 1.0 and a null spread means 0.0.
              FloatFactor = reader.IsNull(13) ? 1.0 : reader.GetDouble(13);
              FloatTenor = Tenor.Parse(reader.GetString(14), eom);
              FloatSpread = reader.IsNull(15) ? 0.0 : reader.GetDouble(15);
              Cap = reader.IsNull(16) ? (double?)null : reader.GetDouble(16);
              Floor = reader.IsNull(17) ? (double?)null : reader.GetDouble(17);
            }
            return;
          }
        }
      }
      // Reached only when the reader has no row, since a found row returns from inside the using
      // blocks.
      throw new ArgumentException("No Loan details (DetailID=" + DetailID.ToString() + ") avaliable for " + this.ToString());
    }

    /// <summary>
    /// Returns false when there are no rows, so the caller generates flows instead. Returns true
    /// once a row is read, even if every row is skipped as an unknown type.
    /// </summary>
    private bool LoadCashFlow(Database db, String currency)
    {
      String sql = "SELECT CF_TYPE, NOTIONAL, FIXING_DATE, START_DATE, END_DATE, PAY_DATE, DAY_COUNT, IS_FIXED, COUPON, FLOAT_FACTOR, FLOAT_TENOR, SPREAD, CAP, FLOOR FROM BUS_LOAN_CF WHERE DETAIL_ID=@D";
      using (var cmd = db.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
        using (var reader = cmd.ExecuteReader())
        {
          if (!reader.Read())
            return false;
          do
          {
            ICashFlow flow = null;

            // Interest rows split on IS_FIXED. Fixed rows use START, END and PAY dates with
            // COUPON, while floating rows also take FIXING_DATE, factor, tenor, spread and
            // optional cap, floor and coupon.
            switch (Parser.ParseEnum<CashFlowType>(reader.GetString(0)))
            {
              case CashFlowType.Interest:
                if (reader.GetBool(7))
                {
                  flow = new InterestPeriod(
                    currency,
                    reader.GetDouble(1),
                    reader.GetDate(3),
                    reader.GetDate(4),
                    reader.GetDate(5),
                    reader.GetDouble(8),
                    DayCountConvention.CreateFromName(reader.GetString(6), Calendar)
                    );
                }
                else
                {
                  // The COUPON column is passed last and may be null for a floating period.
                  flow = new InterestPeriod(
                    currency,
                    reader.GetDouble(1),
                    reader.GetDate(2),
                    reader.GetDate(3),
                    reader.GetDate(4),
                    reader.GetDate(5),
                    DayCountConvention.CreateFromName(reader.GetString(6), Calendar),
                    reader.GetDouble(9),
                    Tenor.Parse(reader.GetString(10)),
                    reader.GetDouble(11),
                    reader.IsNull(12) ? (double?)null : reader.GetDouble(12),
                    reader.IsNull(13) ? (double?)null : reader.GetDouble(13),
                    reader.IsNull(8) ? (double?)null : reader.GetDouble(8));
                }
                break;
              case CashFlowType.Principal:
                // Principal rows use only PAY_DATE and NOTIONAL; the other columns are ignored.
                flow = new CashFlow(currency, CashFlowType.Principal, reader.GetDate(5), reader.GetDouble(1));
                break;
              default:
                // Unknown cash-flow types are reported and skipped, because flow stays null and
                // nothing is added.
                PRIVARAApplication.Message(String.Format(PRIVARARes.ErrorInvalidCFType, ToString()));
                break;
            }
            if (flow != null)
              tradeLeg.Add(flow);
          } while (reader.Read());
          return true;
        }
      }
    }
    #endregion
    /// <summary>
    /// Builds periods backwards from maturity: period n ends at maturity minus (n-1) tenors and
    /// starts at maturity minus n tenors, so every date is anchored to maturity rather than to the
    /// previous date. The loop stops after the first period paying on or before ReferenceDate,
    /// which is still added. Example: with a 6M tenor and a reference date 14 months before
    /// maturity M, periods end at M, M-6M, M-12M and M-18M, followed by a principal flow of
    /// Notional at M.
    /// </summary>
    private void DetermineCashFlowFromStaticData(String currency, Date maturity)
    {
      int count = 0;
      Date sDate;
      Date eDate = maturity;
      Date endDate;
      Date pDate;
      do
      {
        count++;
        endDate = eDate;
        // The pay date is the period end moved by zero business days on the day-count calendar.
        pDate = endDate.AddBusinessDays(0, DayCount.Calendar);
        eDate = maturity - count * PayTenor;
        // The fixing date is two business days before the period start.
        sDate = eDate.AddBusinessDays(-2, DayCount.Calendar);
        // Fixed loans, and floating periods whose fixing date is on or before ReferenceDate, get a
        // period at Coupon; later fixings get a floating period with the stored floating terms.
        if (FloatFactor == 0.0 || sDate <= ReferenceDate)
          tradeLeg.Add(new InterestPeriod(currency, Notional, eDate, endDate, pDate, Coupon, DayCount));
        else
          tradeLeg.Add(new InterestPeriod(currency, Notional, sDate, eDate, endDate, pDate, DayCount, FloatFactor, FloatTenor, FloatSpread, Cap, Floor,Coupon));
      } while(pDate>ReferenceDate && !PayTenor.IsNullOrEmpty());
      tradeLeg.Add(new CashFlow(currency, CashFlowType.Principal, maturity, Notional));
    }

    #region Loading callable schedule
    /// <summary>
    /// Clears any earlier schedule and leaves it null when BUS_LOAN_CS has no row. Each row adds
    /// one item, or, when EACH_FOLLOWING_COUPON_DATE is set, one item per interest period paying on
    /// or after EFFECTIVE_DATE.
    /// </summary>
    private void LoadCallShedule(Database db)
    {
      callSchedule = null;

      String sql = "SELECT IS_CALL, EFFECTIVE_DATE, EACH_FOLLOWING_COUPON_DATE, NOTICE_PERIOD_IN_DAYS FROM BUS_LOAN_CS WHERE DETAIL_ID=@D";
      using (var cmd = db.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
        using (var reader = cmd.ExecuteReader())
        {
          if (reader.Read())
          {
            callSchedule = new CallPutSchedule();
            do
            {
              var isCall = reader.GetBool(0);
              var from = reader.GetDate(1);
              var isRepeat = reader.GetBool(2);
              int days;
              // Notice days are taken as a magnitude, so -5 and 5 both mean five business days
              // before the date; null means zero.
              if (reader.IsNull(3))
                days = 0;
              else
                days = Math.Abs(reader.GetInt(3));
              if(isRepeat)
              {
                foreach(var cf in tradeLeg)
                {
                  var interest = cf as InterestPeriod;
                  if (interest != null && interest.PayDate >= from)
                  {
                    // With 5 notice days and pay date P, the exercise date is 5 business days
                    // before P on the day-count calendar; zero notice exercises on P itself. Every
                    // item uses the full Notional and factor 1.0.
                    Date exerciseDate = days == 0 ? interest.PayDate : interest.PayDate.SubBusinessDays(days, DayCount.Calendar);
                    callSchedule.Add(new CallPutItem(exerciseDate, interest.PayDate, Notional, isCall, 1.0));
                  }
                }
              }
              else
              {
                // A single item exercised the notice days before EFFECTIVE_DATE and settling on
                // EFFECTIVE_DATE itself.
                Date exerciseDate = days == 0 ? from : from.SubBusinessDays(days, DayCount.Calendar);
                callSchedule.Add(new CallPutItem(exerciseDate, from, Notional, isCall, 1.0));
              }
            } while (reader.Read());
          }
        }
      }
    }

    #endregion
  }
}
