/*
 * Models a cash account holding one balance in one currency that pays its balance plus one period
 * of interest on the next pay date. NextPayDate works out that date from ReferenceDate and
 * PayTenor, and Maturity, Legs, the cash flows, the NPV and the sensitivities all recompute it on
 * each call. LoadDetails fills the fields from one database row, and the copy constructor carries
 * them into clones. Interest always covers one full PayTenor period ending on the pay date, at the
 * simple rate Rate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;


namespace PRIVARA.Core
{

    /// <summary>
    /// CashAccount trade type - Cash account with just one balance per currency.
    /// </summary>
    [SuppressMessage("Style", "IDE0060:Remove unused parameter", Justification = "Required when implementing interface.")]
    internal class CashAccountTrade : Trade, ISingleCurrencyTrade, IInterestTrade, IMaturingTrade
    {

        public string Currency { get; set; }

        public double Amount { get; set; }

        public double Rate { get; set; }

        public override double TradeStatusQuantity => Amount;

        public DayCountConvention DayCount { get; set; }

        public PRIVARA.Core.Calendar Calendar { get; set; }

        public Tenor PayTenor { get; set; }


        /// <summary>
        /// Computed again on every read, so it moves whenever ReferenceDate changes.
        /// </summary>
        public Date Maturity => NextPayDate();


        public IEnumerable<ITradeLeg> Legs
        {
            get
            {
                // The interest period starts at ReferenceDate, and both later date arguments are
                // the next pay date.
                Date start = NextPayDate();
                yield return new OneInterestPeriodTradeLeg(
                    Currency,
                    new InterestPeriod(Currency, Amount, ReferenceDate, start, start, Rate, DayCount),
                    true);
            }
        }


        internal CashAccountTrade() : base(TradeType.CashAccount) { }


        internal CashAccountTrade(CashAccountTrade other) : base(other)
        {
            Currency = other.Currency;
            Amount = other.Amount;
            Rate = other.Rate;
            DayCount = other.DayCount;
            Calendar = other.Calendar;
            PayTenor = other.PayTenor;
        }


        internal override Trade Clone(double factor)
        {
            // Only Amount is scaled; Rate, the day count and the tenor stay as they are, and
            // ScaleKeyFigues gets the same factor.
            CashAccountTrade res = new(this)
            {
                Amount = (Amount * factor)
            };
            res.ScaleKeyFigues(factor);
            return res;
        }


        protected override void LoadDetails(PRIVARA.Databases.Database db)
        {
            string comStr = "SELECT NAME, CURRENCY, AMOUNT, RATE, DAY_COUNT, CALENDAR, PAY_TENOR "
                          + "FROM BUS_CASHACCOUNT WHERE DETAIL_ID=@D";
            using (PRIVARA.Databases.Command com = db.CreateCommand(comStr))
            {
                com.CreateAndAddParameter(PRIVARA.Databases.ContentType.Int, "@D").Set(DetailID);
                using PRIVARA.Databases.DataReader rdr = com.ExecuteReader();
                if (rdr.Read())
                {
                    Name = rdr.GetString(0);
                    Currency = rdr.GetString(1);
                    Amount = rdr.GetDouble(2);
                    Rate = rdr.GetDouble(3);
                    // The calendar is read before the day count because the day count is built
                    // from it; a null column gives a default Calendar.
                    Calendar = rdr.IsNull(5) ? new Calendar() : new Calendar(rdr.GetString(5));
                    DayCount = DayCountConvention.CreateFromName(rdr.GetString(4), Calendar);
                    // A null pay tenor falls back to one year, so the pay date becomes 31 December
                    // of the reference year.
                    PayTenor = rdr.IsNull(6) ? new Tenor(1, Tenor.TenorUnit.Year) : Parser.ParseTenor(rdr.GetString(6));
                }
                else
                {
                    // Only the first row is used, and a missing row is an error.
                    throw new ArgumentException("No trade details for CashAccount (DetailID=" + DetailID
                        + ") avaliable for " + ToString());
                }
            }
        }


        public override IEnumerator<ICashFlow> GetEnumerator()
        {
            Date payDate = NextPayDate();
            // Principal equals the original balance.
            yield return new CashFlow(Currency, CashFlowType.Principal, payDate, Amount);
            // Interest accrues on the principal for the preceding pay period.
            double interest = Amount * Rate * DayCount.YearFraction(payDate - PayTenor, payDate);
            yield return new CashFlow(Currency, CashFlowType.Interest, payDate, interest);
        }


        internal override double GetNPV(MarketDataContainer marketData)
        {
            return GetNPV(NextPayDate(), marketData.GetDiscountCurve(Currency, this), marketData);
        }


        /// <summary>
        /// Shared by GetNPV and GetDetailBPV so that bumped curves can be passed in; for the
        /// example above the balance rolls forward to 1020 before discounting and conversion.
        /// </summary>
        private double GetNPV(Date payDate, YieldCurve discountCurve, MarketDataContainer marketData)
        {
            // Balance rolled forward to the pay date, including accrued interest.
            double accreuedAmount = Amount * (1.0d + Rate * DayCount.YearFraction(payDate - PayTenor, payDate));
            // Discounted using the disoount curve.
            accreuedAmount *= discountCurve.GetPV(payDate);
            return marketData.ConvertIntoReportingCurrency(Currency, accreuedAmount);
        }


        public System.Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
        {
            Date payDate = NextPayDate();
            double accreuedAmount = Amount * (1.0d + Rate * DayCount.YearFraction(payDate - PayTenor, payDate));
            YieldCurve curve = marketData.GetDiscountCurve(Currency, this);
            double rate = curve.GetZeroRate(payDate);
            double mat = curve.TimeToDate(payDate);
            // Discounts continuously at the curve's zero rate. BPV is the value change for a 1bp
            // rise in that rate: with r=0.03 and t=1, df is about 0.97045, dfPlus about 0.97036,
            // and for 1020 the BPV is about -0.099. The tuple holds NPV, BPV, the time to the pay
            // date and a convexity of zero.
            double df = System.Math.Exp(-rate * mat);
            double dfPlus = df * System.Math.Exp(-0.0001 * mat);
            return new System.Tuple<double, double, double, double>(
                accreuedAmount * df, accreuedAmount * (dfPlus - df), mat, 0.0);
        }


        public List<System.Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor>? optionalTenorList)
        {
            List<System.Tuple<string, Tenor, double>> res = [];
            YieldCurve curve = marketData.GetDiscountCurve(Currency, this)!;
            Date payDate = NextPayDate();
            if (optionalTenorList == null || optionalTenorList.Count == 0)
            {
                // With no tenors given, the curve's own tenor list is used.
                optionalTenorList = curve.GetTenorList();
            }
            double value0 = GetNPV(payDate, curve, marketData);
            double[] values = new double[optionalTenorList.Count];
            int lastIndex = optionalTenorList.Count - 1;
            // Every tenor except the last is valued on a copy of the curve with a zero spread
            // added at that tenor; the last is valued on the whole curve shifted up by 1bp.
            for (int i = 0; i < lastIndex; i++)
            {
                Tenor t = optionalTenorList[i];
                YieldCurve bumpedCurve = new(curve);
                bumpedCurve.AddZeroSpread(0.0001, t);
                values[i] = GetNPV(payDate, bumpedCurve, marketData);
            }
            values[lastIndex] = GetNPV(payDate, curve + 0.0001, marketData);
            // Turn cumulative values into bucket contributions
            for (int i = lastIndex; i > 0; i--)
            {
                values[i] -= values[i - 1];
            }
            values[0] -= value0;
            for (int i = 0; i < optionalTenorList.Count; i++)
            {
                res.Add(new System.Tuple<string, Tenor, double>(curve.Name, optionalTenorList[i], values[i]));
            }
            return res;
        }



        private Date NextPayDate()
        {
            switch (PayTenor.Unit)
            {
                case Tenor.TenorUnit.Null:
                    return ReferenceDate.NextBusinessDay(Calendar);
                case Tenor.TenorUnit.Day:
                case Tenor.TenorUnit.Week:
                    return ReferenceDate + PayTenor;
                // Rounds up to the next month that is a multiple of the tenor count, then takes
                // its month end: May with 3M gives 5%3=2, a shift of 1, so 30 June. June gives a
                // shift of 0, which is the end of June itself.
                case Tenor.TenorUnit.Month:
                    int monthShift = ReferenceDate.Month % PayTenor.Count;
                    if (monthShift > 0)
                    {
                        monthShift = PayTenor.Count - monthShift;
                    }
                    // The clamp keeps the month within the same year, so November with 5M (shift
                    // 4, month 15) becomes 31 December.
                    return Date.EndOfMonth(ReferenceDate.Year, Math.Clamp(ReferenceDate.Month + monthShift, 1, 12));
                case Tenor.TenorUnit.Quarter:
                    // Like the month case, but with a step of three months per count: May with 1Q
                    // rounds up to June.
                    int quarterShift = ReferenceDate.Month % (3 * PayTenor.Count);
                    if (quarterShift > 0)
                    {
                        quarterShift = 3 * PayTenor.Count - quarterShift;
                    }
                    return Date.EndOfMonth(ReferenceDate.Year, Math.Clamp(ReferenceDate.Month + quarterShift, 1, 12));
                case Tenor.TenorUnit.Year:
                    return new Date(ReferenceDate.Year, 12, 31);
                default:
                    throw new SwitchException(typeof(Tenor.TenorUnit), PayTenor.Unit.ToString());
            }
        }


    }
}
