/*
 * Yield curves for the global reference date are built from the interest-rate quotes stored for
 * that date, optionally replacing that date's stored curve rows in the database. Curves are built
 * in repeated passes, because a curve can only be bootstrapped once the discount and basis curves
 * it names already exist. Within a curve, instruments are sorted by maturity, and each one appends
 * a node whose long-end zero rate is solved by secant iteration until the instrument's NPV is
 * zero. The curve map, data point list, reference date and warning text are fields reset at the
 * start of each run, so one instance should not run two bootstraps at once.
 */
using System;
using System.Collections.Generic;
using PRIVARA.Config;

namespace PRIVARA.Core
{
    internal class BootstrappingIRCurve
    {
        public bool SaveResultsToDB { get; set; }
        /// <summary>
        /// Distinct warnings from the last run, joined by newlines.
        /// </summary>
        public string Message { get; private set; }

        private readonly Dictionary<string, YieldCurve> IRCurves;
        private readonly List<IRDataPoint> IRDataPoints;
        /// <summary>
        /// Set at the start of PerformIRBootstrapping and read by the quote loader, the instrument
        /// constructors and the database writes, so those helpers depend on it being set first.
        /// </summary>
        private Date refDate;
        /// <summary>
        /// Calibrate uses this tolerance for both the NPV change and the rate-level change.
        /// </summary>
        private const double EPS = 1e-15;

        public BootstrappingIRCurve()
        {
            Message = "";
            IRCurves = new Dictionary<string, YieldCurve>();
            IRDataPoints = new List<IRDataPoint>();
        }

        public Dictionary<string, YieldCurve> PerformIRBootstrapping()
        {
            var currencySet = new Dictionary<string, string>();
            var calendarSet = new Dictionary<string, Calendar>();
            refDate = PRIVARAGlobalSettings.ReferenceDate;
            IRCurves.Clear();
            IRDataPoints.Clear();
            Message = "";

            var configs = YieldCurveConfiguration.GetCurrentConfigurations();

            Dictionary<string, double> quotes = LoadIRQuotes();

            // Dictionary.Add throws if two configurations share a name. Each curve gets its own
            // calendar; an empty or unknown calendar name gives a calendar with no holidays.
            foreach (var config in configs)
            {
                currencySet.Add(config.Name, config.Currency);
                if (!calendarSet.ContainsKey(config.Name))
                {
                    calendarSet.Add(config.Name, new Calendar(config.Calendar));
                }
            }

            // Each pass builds every configuration whose named dependencies already exist. For
            // example, if curve A discounts on B and A is listed first, the first pass skips A and
            // builds B, and the second pass builds A. A pass that builds nothing means a cycle or
            // a missing dependency, and the run throws.
            while (configs.Count > 0)
            {
                bool did = false;
                // The index advances only when nothing is removed, because RemoveAt shifts the
                // next configuration into slot i.
                for (int i = 0; i < configs.Count;)
                {
                    YieldCurve discountCurve = null;
                    YieldCurve basisCurve = null;
                    bool done = true;
                    if (!string.IsNullOrEmpty(configs[i].DiscountCurve))
                    {
                        done = IRCurves.TryGetValue(configs[i].DiscountCurve, out discountCurve);
                        // A currency mismatch only warns; the curve is still built.
                        if (done && currencySet[configs[i].DiscountCurve] != currencySet[configs[i].Name])
                        {
                            Warning(string.Format(Properties.PRIVARARes.WarningCurrenciesDoNotMatch, configs[i].Name, configs[i].DiscountCurve));
                        }
                    }

                    if (!string.IsNullOrEmpty(configs[i].BasisCurve))
                    {
                        // Combining the result with done keeps a missing discount curve from being
                        // masked when the basis curve is found.
                        done = IRCurves.TryGetValue(configs[i].BasisCurve, out basisCurve) && done;
                        if (done && currencySet[configs[i].BasisCurve] != currencySet[configs[i].Name])
                        {
                            Warning(string.Format(Properties.PRIVARARes.WarningCurrenciesDoNotMatch, configs[i].Name, configs[i].BasisCurve));
                        }
                    }

                    if (done)
                    {
                        // Bootstrapping on a holiday produces only a warning.
                        if (calendarSet[configs[i].Name].IsHoliday(refDate))
                        {
                            Warning(string.Format(Properties.PRIVARARes.WarningBootstrapHoliday, configs[i].Name));
                        }
                        var curve = PerformBootstrappingSingleIRCurve(configs[i], quotes, discountCurve, basisCurve, calendarSet[configs[i].Name]);
                        // An empty curve, for example one whose quotes are all missing, is still
                        // stored so that curves depending on it can proceed.
                        if (curve.Count == 0)
                        {
                            Warning(string.Format(Properties.PRIVARARes.WarningBootstrapCurveEmpty, configs[i].Name));
                        }
                        IRCurves.Add(configs[i].Name, curve);
                        did = true;
                        configs.RemoveAt(i);
                    }
                    else
                    {
                        i++;
                    }

                }

                if (!did)
                {
                    for (int i = 0; i < configs.Count; i++)
                    {
                        PRIVARAApplication.Message("Bootstrap error for curve :" + configs[i].Name);
                    }

                    throw new ArgumentException(Properties.PRIVARARes.ErrorBootstrapCircle);
                }

            }
            if (SaveResultsToDB)
            {
                WriteIRResultsToDB(PRIVARAGlobalSettings.PrimaryDatabase);
            }
            return IRCurves;
        }


        /// <summary>
        /// Every message goes to the application at once, but it is appended to Message only if
        /// that exact text is not already part of it.
        /// </summary>
        private void Warning(string s)
        {
            PRIVARAApplication.Message(s);
            if (string.IsNullOrEmpty(Message))
            {
                Message = s;
            }
            else
            {
                if (!Message.Contains(s))
                {
                    Message += Environment.NewLine + s;
                }
            }
        }

        /// <summary>
        /// Returns all quotes for the reference date keyed by quote ID; Dictionary.Add throws on a
        /// duplicate ID.
        /// </summary>
        private Dictionary<string, double> LoadIRQuotes()
        {
            var result = new Dictionary<string, double>();
            string sql = "SELECT QUOTE_ID, RATE FROM MD_IR_QUOTE WHERE DATE=@D";

            using (var cmd = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql))
            {
                cmd.CreateAndAddParameter(PRIVARA.Databases.ContentType.Date, "@D").Set(refDate);
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        result.Add(dr.GetString(0), dr.GetDouble(1));
                    }
                    return result;
                }
            }
        }


        /// <summary>
        /// One row of output per calibrated instrument, written to the database when
        /// SaveResultsToDB is set.
        /// </summary>
        private class IRDataPoint
        {
            public string curveName;
            public Date maturity;
            public double zeroRate;
            public double pv;
            public string currency;
            public Tenor tenor;
            public string quoteID;
        }

        /// <summary>
        /// The old rows for the date are deleted and the new ones inserted in one transaction; any
        /// exception rolls back and is rethrown, so the table keeps either the old rows or the full
        /// new set. With no data points, the deletion alone is committed.
        /// </summary>
        private void WriteIRResultsToDB(PRIVARA.Databases.Database db)
        {
            try
            {
                db.BeginTransaction();

                DeleteOldValuesFromIRTable(db);

                if (IRDataPoints == null || IRDataPoints.Count == 0)
                {
                    db.Commit();
                    return;
                }
                string sql = "INSERT INTO MD_IR_CURVE(DATE,CURVE_NAME,MATURITY, ZERO_RATE, PV, CURRENCY, TENOR, QUOTE_ID) " +
                    "VALUES (@R,@N,@M,@Z,@P,@C,@T,@Q)";
                // Parameters are created once, and only their values change per row before each
                // execution.
                using (var update = db.CreateCommand(sql))
                {
                    update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Date, "@R").Set(refDate);
                    var nParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Text, "@N");
                    var mParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Date, "@M");
                    var zParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Double, "@Z");
                    var pParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Double, "@P");
                    var cParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Text, "@C");
                    var tParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Tenor, "@T");
                    var qParam = update.CreateAndAddParameter(PRIVARA.Databases.ContentType.Text, "@Q");

                    foreach (var item in IRDataPoints)
                    {
                        nParam.Set(item.curveName);
                        mParam.Set(item.maturity);
                        zParam.Set(item.zeroRate);
                        pParam.Set(item.pv);
                        cParam.Set(item.currency);
                        tParam.Set(item.tenor);
                        qParam.Set(item.quoteID);
                        update.ExecuteNonQuery();
                    }
                    db.Commit();
                }
            }
            catch (Exception)
            {
                db.Rollback();
                throw;
            }

        }

        private void DeleteOldValuesFromIRTable(PRIVARA.Databases.Database db)
        {
            string sql = "DELETE FROM MD_IR_CURVE WHERE DATE=@D";
            using (var cmd = db.CreateCommand(sql))
            {
                cmd.CreateAndAddParameter(PRIVARA.Databases.ContentType.Date, "@D").Set(refDate);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Quotes missing from the map are skipped with a warning. Sorting by maturity matters
        /// because each calibration moves the long end of the curve, so earlier nodes must be fixed
        /// before later ones; two instruments with the same maturity day would compete for one node
        /// and are rejected.
        /// </summary>
        private YieldCurve PerformBootstrappingSingleIRCurve(YieldCurveConfiguration configuration, Dictionary<string, double> quotes, YieldCurve discountCurve, YieldCurve basisCurve, Calendar calendar)
        {
            var instruments = new List<IInstrumentForStripping>();
            foreach (var configItem in configuration.List)
            {
                double quote;
                if (quotes.TryGetValue(configItem.QuoteID, out quote))
                {
                    var supportedInstrument = GetStrippingInstrument(configItem, calendar);

                    supportedInstrument.Quote = quote;
                    supportedInstrument.QuoteID = configItem.QuoteID;
                    instruments.Add(supportedInstrument);
                }
                else
                {
                    Warning(string.Format(Properties.PRIVARARes.WarningMissingMarketData, configItem.QuoteID));
                }
            }

            instruments.Sort((a, b) => a.Maturity.CompareTo(b.Maturity));
            for (int i = 1; i < instruments.Count; i++)
            {
                if (instruments[i - 1].Maturity.ExcelDate == instruments[i].Maturity.ExcelDate)
                {
                    throw new ArgumentException(string.Format(Properties.PRIVARARes.ErrorIRCurveIdenticalMaturity, configuration.Name));
                }
            }

            var yc = new YieldCurve(refDate, instruments.Count);
            for (int i = 0; i < instruments.Count; i++)
            {
                // Curves are attached before Calibrate because a basis swap derives its internal
                // quote here from the basis curve. The curve being built is passed as the forward
                // curve, and instruments use it for discounting too when no discount curve is
                // configured.
                instruments[i].SetYieldCurves(yc, discountCurve, basisCurve);
                var dataPoint = new IRDataPoint
                {
                    curveName = configuration.Name,
                    maturity = instruments[i].Maturity,
                    currency = configuration.Currency,
                    tenor = instruments[i].Tenor,
                    quoteID = instruments[i].QuoteID
                };
                // Calibrate leaves the solved rate in LongTermZeroRate, which is read right after.
                Calibrate(yc, instruments[i]);
                dataPoint.zeroRate = yc.LongTermZeroRate;
                // This is the discount factor at the maturity date, e.g. a zero rate of 0.02 and a
                // time of 2 give exp(-0.04), about 0.9608.
                dataPoint.pv = Math.Exp(-dataPoint.zeroRate * yc.TimeToDate(dataPoint.maturity));
                IRDataPoints.Add(dataPoint);

            }
            return yc;
        }

        /// <summary>
        /// Maps the configured type to its stripping class; any other type throws.
        /// </summary>
        private IInstrumentForStripping GetStrippingInstrument(YieldCurveConfigItem configItem, Calendar calendar)
        {
            switch (configItem.Type)
            {
                case YieldCurveInstrumentTypeEnum.Loan: return new LoanStripping(configItem, refDate, calendar);
                case YieldCurveInstrumentTypeEnum.FRA: return new FRAStripping(configItem, refDate, calendar);
                case YieldCurveInstrumentTypeEnum.Swap: return new SwapStripping(configItem, refDate, calendar);
                case YieldCurveInstrumentTypeEnum.IndexSwap: return new IndexSwapStripping(configItem, refDate, calendar);
                case YieldCurveInstrumentTypeEnum.BasisSwap: return new BasisSwapStripping(configItem, refDate, calendar);
                default: throw new SwitchException(typeof(YieldCurveInstrumentTypeEnum), configItem.Type.ToString());
            }
        }

        private interface IInstrumentForStripping
        {
            string QuoteID { get; set; }
            Tenor Tenor { get; set; }
            double Quote { get; set; }
            Date Maturity { get; }
            void SetYieldCurves(YieldCurve forwardCurve, YieldCurve discountCurve, YieldCurve basisCurve);

            double GetNPV();
        }

        /// <summary>
        /// A single period from spot over the main tenor. Its NPV is zero when the quote equals the
        /// float value divided by the annuity.
        /// </summary>
        private class LoanStripping : IInstrumentForStripping
        {
            private YieldCurve DiscountCurve;
            private YieldCurve ForwardCurve;
            private readonly Period period;
            public string QuoteID { get; set; }
            public Tenor Tenor {get;set;}
            public double Quote { get; set; }
            public Date Maturity => period.PayDate;

            public LoanStripping(YieldCurveConfigItem configItem, Date refDate, Calendar calendar)
            {
                Tenor = configItem.MainTenor;
                period = new Period(refDate, configItem.Spot, configItem.MainTenor, calendar, configItem.Adjustment,
                    configItem.FixDayCountConvention, configItem.PayDelay);
            }

            public void SetYieldCurves(YieldCurve forwardCurve, YieldCurve discountCurve, YieldCurve basisCurve)
            {
                ForwardCurve = forwardCurve;
                // With no separate discount curve, the curve being bootstrapped also discounts.
                DiscountCurve = discountCurve ?? forwardCurve;
            }

            public double GetNPV()
            {
                return period.GetFloatNPV(ForwardCurve, DiscountCurve) - Quote * period.GetAnnuity(DiscountCurve);
            }
        }

        /// <summary>
        /// Same pricing as the loan, but the period starts after the first FRA tenor instead of at
        /// spot.
        /// </summary>
        private class FRAStripping : IInstrumentForStripping
        {
            private YieldCurve DiscountCurve;
            private YieldCurve ForwardCurve;
            private readonly Period period;
            public string QuoteID { get; set; }
            public Tenor Tenor { get; set; }
            public double Quote { get; set; }
            public Date Maturity => period.PayDate;

            public FRAStripping(YieldCurveConfigItem configItem, Date refDate, Calendar calendar)
            {
                Tenor = configItem.MainTenor;
                period = new Period(refDate, configItem.Spot, configItem.FirstFraTenor, configItem.MainTenor, calendar, configItem.Adjustment,
                    configItem.FixDayCountConvention, configItem.PayDelay);
            }

            public void SetYieldCurves(YieldCurve forwardCurve, YieldCurve discountCurve, YieldCurve basisCurve)
            {
                ForwardCurve = forwardCurve;
                DiscountCurve = discountCurve ?? forwardCurve;
            }

            public double GetNPV()
            {
                return period.GetFloatNPV(ForwardCurve, DiscountCurve) - Quote * period.GetAnnuity(DiscountCurve);
            }
        }

        private class SwapStripping : IInstrumentForStripping
        {
            private YieldCurve DiscountCurve;
            private YieldCurve ForwardCurve;
            private readonly PeriodSchedule fixSchedule;
            /// <summary>
            /// Protected so that the overnight-index subclass can convert it after construction.
            /// </summary>
            protected readonly PeriodSchedule floatSchedule;
            public string QuoteID { get; set; }
            public Tenor Tenor { get; set; }
            public double Quote { get; set; }
            public Date Maturity => fixSchedule.Maturity;

            public SwapStripping(YieldCurveConfigItem configItem, Date refDate, Calendar calendar) : this(configItem, configItem.FloatTenor, refDate, calendar)
            {
            }

            public SwapStripping(YieldCurveConfigItem configItem, Tenor floatTenor, Date refDate, Calendar calendar)
            {
                Tenor = configItem.MainTenor;
                fixSchedule = new PeriodSchedule(refDate, configItem.Spot, configItem.FixTenor, configItem.MainTenor, calendar,
                    configItem.Adjustment, configItem.FixDayCountConvention, configItem.PayDelay);
                floatSchedule = new PeriodSchedule(refDate, configItem.Spot, floatTenor, configItem.MainTenor, calendar,
                    configItem.Adjustment, configItem.FloatDayCountConvention, configItem.PayDelay);
            }

            public void SetYieldCurves(YieldCurve forwardCurve, YieldCurve discountCurve, YieldCurve basisCurve)
            {
                ForwardCurve = forwardCurve;
                DiscountCurve = discountCurve ?? forwardCurve;
            }

            /// <summary>
            /// The fixed leg at the quoted rate minus the float leg. GetFairStrike returns the
            /// fixed rate that makes this zero.
            /// </summary>
            public double GetNPV()
            {
                return (Quote * fixSchedule.GetAnnuity(DiscountCurve) + -floatSchedule.GetFloatNPV(ForwardCurve, DiscountCurve));
            }

            public double GetFairStrike()
            {
                return floatSchedule.GetFloatNPV(ForwardCurve, DiscountCurve) / fixSchedule.GetAnnuity(DiscountCurve);
            }
        }

        private class IndexSwapStripping : SwapStripping
        {
            public IndexSwapStripping(YieldCurveConfigItem configItem, Date refDate, Calendar calendar) : base(configItem, refDate, calendar)
            {
                // Runs after the base constructor has built the float schedule with the normal
                // float tenor, then switches it to an overnight index schedule.
                floatSchedule.ConvertToOvernightIndexSchedule(calendar, configItem.FloatDayCountConvention);
            }
        }

        /// <summary>
        /// Calibrates against a reference swap whose float leg uses the basis tenor on the basis
        /// curve. The swap on the float tenor, priced on the curve being built, must match the
        /// reference fair rate plus or minus the quoted spread.
        /// </summary>
        private class BasisSwapStripping : IInstrumentForStripping
        {
            readonly SwapStripping basisReference;
            readonly SwapStripping basisCurrent;
            readonly double quotationSign;
            public double Quote { get; set; }
            public string QuoteID { get; set; }
            public Tenor Tenor { get; set; }
            public Date Maturity => basisReference.Maturity;

            public BasisSwapStripping(YieldCurveConfigItem configItem, Date refDate, Calendar calendar)
            {
                Tenor = configItem.MainTenor;
                basisReference = new SwapStripping(configItem, configItem.BasisTenor, refDate, calendar);
                basisCurrent = new SwapStripping(configItem, refDate, calendar);
                // +1 when the float tenor is longer than the basis tenor and -1 when shorter;
                // equal tenors are rejected. For example, a reference fair rate of 2.00% with a
                // quote of 0.10% and sign +1 sets the current swap's quote to 2.10%.
                quotationSign = Math.Sign(configItem.FloatTenor.CompareTo(configItem.BasisTenor));
                if (quotationSign == 0)
                {
                    throw new ArgumentException(Properties.PRIVARARes.ErrorBootstrapInvalidBasisCurveTenor);                    
                }
            }

            public void SetYieldCurves(YieldCurve forwardCurve, YieldCurve discountCurve, YieldCurve basisCurve)
            {
                basisCurrent.SetYieldCurves(forwardCurve, discountCurve, null); // Needed to compute fair strike
                basisReference.SetYieldCurves(basisCurve, discountCurve, null);
                // This depends on Quote already being set, which happens before SetYieldCurves is
                // called during bootstrapping.
                basisCurrent.Quote = basisReference.GetFairStrike() + quotationSign * Quote;
            }

            public double GetNPV()
            {
                return basisCurrent.GetNPV();
            }
        }


        /// <summary>
        /// Secant search on the curve's long-end zero rate, starting from the quote and the quote
        /// plus 0.001, e.g. 0.02 and 0.021 for a 2% quote. Append adds the maturity node at the
        /// higher level, and both levels are then priced.
        /// </summary>
        private void Calibrate(YieldCurve yc, IInstrumentForStripping instrument)
        {
            double level1 = instrument.Quote + 0.001;
            double level0 = instrument.Quote;

            yc.Append(instrument.Maturity, level1, instrument.Tenor);
            double value1 = instrument.GetNPV();
            yc.LongTermZeroRate = level0;
            double value0 = instrument.GetNPV();

            int counter = 0;
            // If the two starting NPVs are already equal, the loop never runs and the rate stays
            // at the quote.
            while (Math.Abs(value1 - value0) > EPS && Math.Abs(level1 - level0) > EPS)
            {
                double slope = (level1 - level0) / (value1 - value0);
                value1 = value0;
                level1 = level0;
                // Secant step: move the level by the NPV divided by the slope estimated from the
                // last two points.
                level0 -= slope * value0;
                yc.LongTermZeroRate = level0;
                value0 = instrument.GetNPV();

                counter++;
                //-- Error handling
                if (counter == 100)
                {
                    Warning(Properties.PRIVARARes.WarningTooMuchBootstrapIterations);
                    return;
                }
            }
        }

    }
}
