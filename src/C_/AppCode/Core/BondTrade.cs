using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
   // Class representing a float rate bond trade.
   // Made to fit into the PRIVARA application framework
   // and providing all attempts made to trade classes
   class BondTrade : Trade, ISingleCurrencyTrade, IInterestTrade, IMaturingTrade, ISpreadTrade
   {
      /// <summary>Returns a the currency of the bond.</summary>
      public string Currency
      {
         get { return bondLeg.Currency; }
      }

      /// <summary>
      /// Status quantity is the face amount, not reduced by the pool factor.
      /// </summary>
      public override double TradeStatusQuantity => Notional;

      #region Private members
      private TradeLeg bondLeg;        // This is the bond leg (the underlaying cashflows)
      private CallPutSchedule callSchedule;  // Holds the call/put schedule (if any).
      #endregion

      #region Trade Members
      /// <summary>Returns the legs of the bond. In our case just the the bond cashflow</summary>
      public IEnumerable<ITradeLeg> Legs
      {
         get { yield return bondLeg; }
      }
      #endregion Trade Members

      /// <summary>A constant credit spread overlay added to the disounting for the cashflows of the bond.</summary>
      public double CreditSpread { get; set; }

      /// <summary>Returns the maturity day of the bond (which can differ from the dates of the cashflow components).</summary>
      public Date Maturity { get; private set; }

      /// <summary>Returns the total notional amount of the bond.</summary>
      internal double Notional { get; private set; }

      /// <summary>Returns the current pool factor.</summary>
      internal double Poolfactor { get; private set; }

      /// <summary>Returns the specification of how the pool factor should be updated.</summary>
      internal string PoolfactorSpecification { get; private set; }

      /// <summary>Returns the issuer of the bond (typically a State).</summary>
      internal string Issuer { get; private set; }

      /// <summary>Returns the rating of the issuer.</summary>
      internal Rating Rating { get; private set; }

      /// <summary>Returns the calender of the bond cashflows.</summary>
      internal Calendar Calendar { get; private set; }

      /// <summary>Returns the day count convention of the bond cashflows.</summary>
      internal DayCountConvention DayCount { get; private set; }

      /// <summary>Returns the payment tenor of the bond cashflows.</summary>
      internal Tenor PayTenor { get; private set; }

      /// <summary>Returns the coupon of the bond (for fix cashflows).</summary>
      internal double Coupon { get; private set; }

      /// <summary>Returns the multiplication factor of the interest bond cashflows.</summary>
      internal double FloatFactor { get; private set; }

      /// <summary>Returns the tenor of the floating rate underlying of the bond cashflows.</summary>
      internal Tenor FloatTenor { get; private set; }

      /// <summary>Returns a possible spread on top of floating rate underlying of the bond cashflows.</summary>
      internal double FloatSpread { get; private set; }

      /// <summary>Returns a possible cap of the bond cashflows.</summary>
      internal double? Cap { get; private set; }

      /// <summary>Returns a possible floor of the bond cashflows.</summary>
      internal double? Floor { get; private set; }

      #region Construction and copying
      /// <summary>Constructor, does nothing more than initialize the trade type.</summary>
      internal BondTrade() : base(TradeType.Bond)
      {
         // An unloaded bond is valued unscaled and without a spread overlay.
         Poolfactor = 1;
         CreditSpread = 0;
      }

      /// <summary>Constructor, creates a copy from another bond.</summary>
      /// <param name="other">The bond to copy.</param>
      internal BondTrade(BondTrade other)
         : base(other)
      {
         // The copy gets its own TradeLeg and schedule objects instead of sharing the other bond's
         // references.
         bondLeg = new TradeLeg(other.bondLeg);
         callSchedule = other.callSchedule == null ? null : new CallPutSchedule(other.callSchedule);
         Poolfactor = other.Poolfactor;
         CreditSpread = other.CreditSpread;
         Maturity = other.Maturity;
         Notional = other.Notional;
         PoolfactorSpecification = other.PoolfactorSpecification;
         Issuer = other.Issuer;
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
      }

      /// <summary>Returns a new bond where everything is multiplied by the factor</summary>
      /// <param name="factor">The multiplication factor.</param>
      /// <returns>A multiplied bond</returns>
      internal override Trade Clone(double factor)
      {
         // The pool factor is left as is, so the clone's effective size is factor * Notional *
         // Poolfactor.
         BondTrade result = new BondTrade(this) { Notional = factor * Notional, bondLeg = factor * bondLeg, callSchedule = callSchedule == null ? null : factor * callSchedule };
         result.ScaleKeyFigues(factor);
         return result;
      }
      #endregion Construction and copying

      // Here we load all bond details
      protected override void LoadDetails(Database db)
      {
         try
         {
            string currency;
            RollingConvention rollingConvention;
            // Static data must load first: currency, Notional, Calendar, Maturity and the float
            // fields feed both cashflow paths. Cashflows must exist before the call schedule,
            // which walks bondLeg.
            LoadStaticData(db, out currency, out rollingConvention);
            bondLeg = new TradeLeg(currency);
            if (!LoadCashFlow(db, currency))
            {
               DetermineCashFlowFromStaticData(currency, rollingConvention);
            }
            LoadCallShedule(db);
         }
         catch
         {
            // Every failure, including the missing-row exception from LoadStaticData, is replaced
            // by this one. The original exception is not kept.
            throw new ArgumentException("No Bond details (DetailID=" + DetailID + ") avaliable for " + ToString());
         }
      }

      /// <summary>Enumerates all cashflows of the bond, including the bond principal repayments.</summary>
      /// <returns>An IEnumerator over all bond cashflows</returns>
      public override IEnumerator<ICashFlow> GetEnumerator()
      {
         foreach (ICashFlow cf in bondLeg)
            yield return cf.Clone(Poolfactor);
      }

      /// <summary>Returns the NPB of the bond </summary>
      /// <param name="marketData">Market date to use for NPV calculation</param>
      /// <returns>The NPB</returns>
      internal override double GetNPV(MarketDataContainer marketData)
      {
         YieldCurve discount = marketData.GetDiscountCurve(Currency, this) + CreditSpread;
         // The credit spread is a constant shift of the discount curve. The pool factor scales the
         // final NPV, not the leg.
         return Poolfactor * bondLeg.GetNPV(marketData, discount);
      }

      /// <summary>Calculates the tenor specific bpv breakdown of the bond (forward market risk)</summary>
      /// <param name="marketData">Market date to use for bpv calculation</param>
      /// <param name="optionalTenorList">A list of tenosts to be used in case of ambiguity</param>
      /// <returns>A table with DF curve name, tenor and corresponding BPV.</returns>
      public List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
      {
         List<Tuple<string, Tenor, double>> result = bondLeg.GetDetailBPV(marketData, optionalTenorList);
         // Tuples are immutable, so scaled entries are rebuilt in place. With a pool factor of 1
         // the leg result is returned untouched.
         if (Poolfactor != 1)
         {
            for (int i = 0; i < result.Count; i++)
            {
               result[i] = new Tuple<string, Tenor, double>(result[i].Item1, result[i].Item2, Poolfactor * result[i].Item3);
            }
         }
         return result;
      }

      /// <summary>Returns the NPV, bpv, implicit duration and convexity of the bond </summary>
      /// <param name="marketData">Market date to use for calculation</param>
      /// <returns>A tuple with NPV, BPV, implicit duration and convexity</returns>
      public Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData)
      {
         YieldCurve discount = marketData.GetDiscountCurve(Currency) + CreditSpread;
         Tuple<double, double, double, double> result = bondLeg.GetNpvBpvDurationConvexity(marketData, discount);
         // Only NPV and BPV are multiplied by the pool factor. Duration and convexity are passed
         // through as the leg returns them.
         return new Tuple<double, double, double, double>(Poolfactor * result.Item1, Poolfactor * result.Item2, result.Item3, result.Item4);
      }

      /// <summary>
      /// Explicit interface version with the same scaling as the public GetDetailBPV. The two must
      /// be kept in step.
      /// </summary>
      List<Tuple<string, Tenor, double>> IInterestTrade.GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList)
      {
         List<Tuple<string, Tenor, double>> result = bondLeg.GetDetailBPV(marketData, optionalTenorList);
         if (Poolfactor != 1)
         {
            for (int i = 0; i < result.Count; i++)
            {
               result[i] = new Tuple<string, Tenor, double>(result[i].Item1, result[i].Item2, Poolfactor * result[i].Item3);
            }
         }
         return result;
      }

      /// <summary>Return the implied credit spread (zero spread) of the instrument given its dirty price (i.e. the spread incl. accrued interest).</summary>
      /// <param name="dirtyPrice">The dirty price.</param>
      /// <param name="marketData">The market data at hand.</param>
      /// <returns>The zero spread</returns>
      public double GetImpliedSpread(double dirtyPrice, MarketDataContainer marketData)
      {
         // We use the secant method to find the credit spread
         YieldCurve originalCurve = marketData.GetDiscountCurve(Currency, this);  // Get IR curve with

         double lastSpread = 0;
         double lastNPV = bondLeg.GetNPV(marketData, originalCurve);   // First guess as discount curve only
         // A zero NPV would leave the secant slope undefined. This path also resets CreditSpread
         // to 0, so the method always overwrites the stored spread.
         if (lastNPV == 0 || lastNPV == dirtyPrice) { CreditSpread = 0; return 0; }

         double currentSpread = 0.001;
         // The second secant point shifts the whole curve by 0.001.
         YieldCurve testCurve = originalCurve + currentSpread;                               // Curve with 1 bp
         double currentNPV = bondLeg.GetNPV(marketData, testCurve);

         // The price is quoted per unit of notional while the leg NPV is in amount, so it is
         // scaled here. The early exit above compares against the unscaled value.
         dirtyPrice = dirtyPrice * Notional;
         int count = 0;
         // iterate
         while (Math.Abs(lastNPV - currentNPV) > 1e-15 * Notional && Math.Abs(lastSpread - currentSpread) > 1e-15)
         {
            // Secant step: the inverse slope of NPV against spread. With spreads 0 and 0.001
            // giving NPVs 102 and 101.9 and a target of 101, this is -0.01, so the next spread is
            // 0.001 + 0.01 * 0.9 = 0.01.
            double newGuess = (lastSpread - currentSpread) / (lastNPV - currentNPV);
            lastNPV = currentNPV;
            lastSpread = currentSpread;
            currentSpread -= newGuess * (currentNPV - dirtyPrice);
            testCurve = originalCurve + currentSpread;
            currentNPV = bondLeg.GetNPV(marketData, testCurve);
            if (++count == 100)
            {
               PRIVARAApplication.Message(string.Format(PRIVARARes.WarningTooMuchImpliedCreditSpreadIterations, AssetID));
               break;
            }
         }
         CreditSpread = currentSpread;
         return CreditSpread;
      }

      /// <summary>Return the credit spread BPV</summary>
      /// <param name="marketData">The market data at hand.</param>
      /// <returns>The credit spread BPV</returns>
      public double GetSpreadBPV(MarketDataContainer marketData)
      {
         YieldCurve originalCurve = marketData.GetDiscountCurve(Currency) + CreditSpread;
         double originalNpv = bondLeg.GetNPV(marketData, originalCurve);
         // A 0.0001 parallel shift on top of the current credit spread. The result is the NPV
         // change for that shift, scaled by the pool factor.
         originalCurve += 0.0001;
         double shiftedNpv = bondLeg.GetNPV(marketData, originalCurve);
         return Poolfactor * (shiftedNpv - originalNpv);
      }

      #region Database IO method
      // Get needed static information
      private void LoadStaticData(Database db, out string currency, out RollingConvention rollingConvention)
      {
         const string sql = "SELECT NAME, CURRENCY, NOTIONAL, MATURITY, POOL_FACTOR, POOL_FACTOR_SPEC, ISSUER, RATING, CALENDAR, DAY_COUNT, EOM, ROLLING, COUPON, PAYMENT_TENOR, IS_FIXED, FLOAT_FACTOR, FLOAT_TENOR, SPREAD, CAP, FLOOR FROM BUS_BOND_SD WHERE DETAIL_ID=@D";
         using (Command findData = db.CreateCommand(sql))
         {
            findData.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
            using (DataReader reader = findData.ExecuteReader())
            {
               if (reader.Read())
               {
                  Name = reader.GetString(0);
                  currency = reader.GetString(1);
                  Notional = reader.GetDouble(2);
                  Maturity = reader.GetDate(3);
                  if (reader.IsNull(4)) Poolfactor = 1;
                  else Poolfactor = reader.GetDouble(4);
                  if (reader.IsNull(5)) PoolfactorSpecification = null;
                  else PoolfactorSpecification = reader.GetString(5);
                  Issuer = reader.GetString(6);
                  Rating = reader.GetRating(7);
                  Calendar = new Calendar(reader.GetString(8));
                  DayCount = DayCountConvention.CreateFromName(reader.GetString(9), Calendar);
                  bool eomConvention = reader.GetBool(10);
                  rollingConvention = Parser.ParseEnum<RollingConvention>(reader.GetString(11));
                  Coupon = reader.GetDouble(12);
                  PayTenor = Tenor.Parse(reader.GetString(13), eomConvention);
                  // A fixed bond is marked by FloatFactor 0, which the cashflow generator tests.
                  // FloatTenor, FloatSpread, Cap and Floor then keep their defaults.
                  if (reader.GetBool(14))
                  {
                     FloatFactor = 0;
                  }
                  else
                  {
                     // A missing float factor means 1 and a missing spread means 0. Missing caps
                     // and floors stay null, meaning none.
                     FloatFactor = reader.IsNull(15) ? 1 : reader.GetDouble(15);
                     FloatTenor = Tenor.Parse(reader.GetString(16), eomConvention);
                     FloatSpread = reader.IsNull(17) ? 0 : reader.GetDouble(17);
                     Cap = reader.IsNull(18) ? (double?)null : reader.GetDouble(18);
                     Floor = reader.IsNull(19) ? (double?)null : reader.GetDouble(19);
                  }
                  return;
               }
            }
         }
         // Reached only when no row matches DetailID. Only the first matching row is read.
         throw new ArgumentException("No Bond details (DetailID=" + DetailID + ") avaliable for " + ToString());
      }

      // Get needed cashflow from database
      private bool LoadCashFlow(Database db, string currency)
      {
         const string sql = "SELECT CF_TYPE, CF_AMOUNT, FIXING_DATE, START_DATE, END_DATE, PAY_DATE, DAY_COUNT, IS_FIXED, COUPON, FLOAT_FACTOR, FLOAT_TENOR, SPREAD, CAP, FLOOR FROM BUS_BOND_CF WHERE DETAIL_ID=@D";
         using (Command findData = db.CreateCommand(sql))
         {
            findData.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
            using (DataReader reader = findData.ExecuteReader())
            {
               if (!reader.Read())
               {
                  // No stored cashflows tells the caller to generate them from static data.
                  return false;
               }
               do
               {
                  ICashFlow cf = null;
                  switch (Parser.ParseEnum<CashFlowType>(reader.GetString(0)))
                  {
                     case CashFlowType.Interest:
                        if (reader.GetBool(7)) // if fix
                        {
                           // CF_AMOUNT is a fraction of Notional. Fixed periods take no fixing
                           // date and use COUPON as the rate.
                           cf = new InterestPeriod(currency, Notional * reader.GetDouble(1), reader.GetDate(3), reader.GetDate(4), reader.GetDate(5), reader.GetDouble(8), DayCountConvention.CreateFromName(reader.GetString(6), Calendar));
                        }
                        else  // floating
                        {
                           cf = new InterestPeriod(currency, Notional * reader.GetDouble(1),
                                       reader.GetDate(2), reader.GetDate(3), reader.GetDate(4), reader.GetDate(5),
                                       DayCountConvention.CreateFromName(reader.GetString(6), Calendar),
                                       reader.GetDouble(9), Tenor.Parse(reader.GetString(10)), reader.GetDouble(11),
                                       reader.IsNull(12) ? (double?)null : reader.GetDouble(12),
                                       reader.IsNull(13) ? (double?)null : reader.GetDouble(13), reader.IsNull(8) ? (double?)null : reader.GetDouble(8));
                        }
                        break;
                     case CashFlowType.Principal:
                        cf = new CashFlow(currency, CashFlowType.Principal, reader.GetDate(5), Notional * reader.GetDouble(1));
                        break;
                     default:
                        // Unknown cashflow types are reported and skipped. The remaining rows are
                        // still loaded.
                        PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorInvalidCFType, ToString()));
                        break;
                  }
                  if (cf != null)
                  {
                     bondLeg.Add(cf);
                  }
               } while (reader.Read());
               return true;
            }
         }
      }

      // Do to sufficient cashflow data in the database, then generate it from the static data
      private void DetermineCashFlowFromStaticData(string currency, RollingConvention rollingConvention)
      {
         int i = 0; // Period index
         Date end;
         Date payDate = Maturity;
         // Iterate until reference date
         do
         {
            i++; // Next period
            Date start = payDate;
            // The period end date moved to a business day, used as the pay date. The unrolled
            // start stays as the accrual end.
            Date unrolledStart = start.AddBusinessDays(0, Calendar); // in case start date is holday the recieved interest period will be wrong. This ensures the payDate is rolled correctly
            // Periods are built backwards from maturity. Period i runs from Maturity - i*PayTenor
            // to Maturity - (i-1)*PayTenor.
            payDate = Maturity - i * PayTenor;
            end = payDate.GetRolledDate(rollingConvention, Calendar);    // Compute rolled backward
            // Periods whose rolled start is already on or before the reference date are taken as
            // fixed at Coupon, as are all periods when FloatFactor is 0.
            if (FloatFactor == 0 || end <= ReferenceDate)  // fixed cashflow or already passed (use paydate for rolling)
            {
               bondLeg.Add(new InterestPeriod(currency, Notional, payDate, start, unrolledStart, Coupon, DayCount));
            }
            else  // float cashflow
            {
               bondLeg.Add(new InterestPeriod(currency, Notional, end, payDate, start, unrolledStart, DayCount,
                           FloatFactor, FloatTenor, FloatSpread, Cap, Floor, Coupon));
            }
         }
         while (payDate > ReferenceDate && !PayTenor.IsNullOrEmpty());     // Until on or after reference date (i.e. settlement date)
         // Add principal repayment
         bondLeg.Add(new CashFlow(currency, CashFlowType.Principal, Maturity, Notional));
      }

      // Get needed call schedule from database, if any
      private void LoadCallShedule(Database db)
      {
         // Reset so a bond without call/put rows has no schedule. Copying and cloning handle the
         // null.
         callSchedule = null;
         const string sql = "SELECT IS_CALL, EFFECTIVE_DATE, EACH_FOLLOWING_COUPON_DATE, NOTICE_PERIOD_IN_DAYS, REDEMPTION FROM BUS_BOND_CS WHERE DETAIL_ID=@D";
         using (Command findData = db.CreateCommand(sql))
         {
            findData.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
            using (DataReader reader = findData.ExecuteReader())
            {
               if (reader.Read())
               {
                  callSchedule = new CallPutSchedule();
                  do
                  {
                     bool isCall = reader.GetBool(0);
                     Date effDate = reader.GetDate(1);
                     bool eachFollowingCouponDate = reader.GetBool(2);
                     // A missing notice period means the notice date equals the exercise date.
                     // Negative values are taken as positive business-day counts.
                     int noticePeriod = reader.IsNull(3) ? 0 : Math.Abs(reader.GetInt(3));
                     double spread = reader.GetDouble(4);
                     // One item is added for every interest period paying on or after the
                     // effective date. This relies on bondLeg being filled already.
                     if (eachFollowingCouponDate)
                     {
                        foreach (ICashFlow cf in bondLeg)
                        {
                           InterestPeriod intPer = cf as InterestPeriod;
                           if (intPer != null && intPer.PayDate >= effDate)
                           {
                              Date em = noticePeriod == 0 ? intPer.PayDate : intPer.PayDate.SubBusinessDays(noticePeriod, Calendar);
                              // The exercise amount is the full Notional, without the pool factor.
                              callSchedule.Add(new CallPutItem(em, intPer.PayDate, Notional, isCall, spread));
                           }
                        }
                     }
                     else
                     {
                        Date em = noticePeriod == 0 ? effDate : effDate.SubBusinessDays(noticePeriod, Calendar);
                        callSchedule.Add(new CallPutItem(em, effDate, Notional, isCall, spread));
                     }
                  }
                  while (reader.Read());
               }
            }
         }
      }
      #endregion
   }
}
