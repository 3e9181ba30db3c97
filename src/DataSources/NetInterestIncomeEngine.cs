/*
 * Adds net interest income rows to each trade, labelled by year and, depending on the grid, by
 * quarter and month, with currency, notional, rate and interest. For interest trades, each leg's
 * interest periods go through an NIIResultContainer that aggregates them into per-period results,
 * and each result becomes a cloned line item. Interest cash-flow trades get one row at maturity
 * with their amount as interest. EnsureBreakdowns registers every period label from the reference
 * date up to Horizon, which SetHorizon derives from a tenor. The grid and tenor round-trip through
 * ToXML and FromXML.
 */
using System;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting {
    internal class NetInterestIncomeEngine : IEngine {
        /// <summary>
        /// Kept next to Horizon so that ToXML can write the tenor rather than the derived date.
        /// </summary>
        private Tenor horizonTenor;

        internal Date Horizon { 
            get; 
            private set; 
        }

        internal NIIGridEnum NIIGrid {
            get;
            set;
        }

        

        /// <summary>
        /// Defaults are a monthly grid and a ten-year horizon.
        /// </summary>
        internal NetInterestIncomeEngine() {
            NIIGrid = NIIGridEnum.Monthly;
            horizonTenor = DefaultHorizonTenor;
            SetHorizon(horizonTenor);
        }

        /// <summary>
        /// A null tenor is ignored and keeps the previous horizon. Otherwise Horizon is 31 December
        /// of the year reached by adding the tenor to the global reference date. Example: a
        /// reference date in March of year Y plus ten years gives 31 December of Y+10.
        /// </summary>
        internal void SetHorizon(Tenor tenor) {
            if(tenor.IsNull) {
                return;
            }

            horizonTenor = tenor;
            Date date1 = PRIVARAGlobalSettings.ReferenceDate + tenor;
            Horizon = new Date(date1.Year, 12, 31);
        }

        public bool CanWorkTogetherWith(IEngine engine) {
            return true;
        }

        public void ProvideData(Database db, Date referenceDate, ReportDataBuilder builder) {
            // Horizon comes from the global reference date, while the start of the container and
            // of the breakdowns uses the referenceDate passed in here.
            NIIResultContainer container = new NIIResultContainer(NIIGrid, null, referenceDate, Horizon);

            // With no trades, no columns or breakdowns are added.
            if(builder.TradeCount == 0) {
                return;
            }

            int yearColIdx = builder.Add(StaticDataEnum.NII_Year.ToKey(), ContentType.Text, KeyInfo.SIMPLE);
            // An index of -1 marks a column that was not registered for the current grid, and the
            // loops below skip those cells.
            int quarterColIdx = -1, monthColIdx = -1;
            if(NIIGrid != NIIGridEnum.Annually) {
                quarterColIdx = builder.Add(StaticDataEnum.NII_Quarter.ToKey(), ContentType.Text, KeyInfo.SIMPLE);
            }
            if(NIIGrid == NIIGridEnum.Monthly) {
                monthColIdx = builder.Add(StaticDataEnum.NII_Month.ToKey(), ContentType.Text, KeyInfo.SIMPLE);
            }
            int ccyColIdx = builder.Add(StaticDataEnum.NII_Currency.ToKey(), ContentType.Text, KeyInfo.SIMPLE);
            int notColIdx = builder.Add(StaticDataEnum.NII_Notional.ToKey(), ContentType.Double, KeyInfo.SIMPLE);
            int rateColIdx = builder.Add(StaticDataEnum.NII_Rate.ToKey(), ContentType.Double, KeyInfo.SIMPLE);
            int intColIdx = builder.Add(StaticDataEnum.NII_Interest.ToKey(), ContentType.Double, KeyInfo.SIMPLE);

            EnsureBreakdowns(referenceDate, builder);

            for(int tradeIndex = 0; tradeIndex < builder.TradeCount; tradeIndex++) {
                Trade trade = builder[tradeIndex];

                if(trade is IInterestTrade interestTrade) {
                    // Serves as a template holding only the trade's non-numeric cells; it is
                    // copied for each result and never appended itself.
                    DataLineItem lineItem = CreateCloneLineItem(builder, tradeIndex, trade);

                    foreach(ITradeLeg leg in interestTrade.Legs) {
                        // The container is shared across all legs and trades, so it is cleared
                        // with each leg's currency before that leg's interest periods are added
                        // and aggregated.
                        container.Clear(leg.Currency);

                        foreach(ICashFlow cashflow in leg) {
                            if(cashflow is InterestPeriod ip) {
                                container.Add(ip);
                            }
                        }

                        container.AggregateResults();

                        foreach(NIIResult results in container) {
                            DataLineItem currentLineItem = new DataLineItem(lineItem);

                            if(monthColIdx != -1) {
                                // The label is the year followed by a month suffix. Example: an
                                // EndDate in May 2031 gives "2031/05" and the quarter label "2031
                                // Q2".
                                currentLineItem[monthColIdx] = UniqueString.New($"{results.EndDate.Year}{TWO_DIGIT[results.EndDate.Month]}");
                            }

                            if(quarterColIdx != -1) {
                                currentLineItem[quarterColIdx] = UniqueString.New(string.Concat(results.EndDate.Year, QUARTER[results.EndDate.Month]));
                            }

                            currentLineItem[yearColIdx] = UniqueString.New(results.EndDate.Year.ToString());
                            currentLineItem[ccyColIdx] = UniqueString.New(leg.Currency);
                            currentLineItem[notColIdx] = new ContentDouble(results.Notional);
                            currentLineItem[rateColIdx] = new ContentDouble(results.Rate);
                            currentLineItem[intColIdx] = new ContentDouble(results.Interest);

                            builder.Append(tradeIndex, currentLineItem);
                        } // foreach
                    } // foreach
                } else if (trade is CashFlowTrade cashFlowTrade && cashFlowTrade.CashFlowType == CashFlowType.Interest) {
                    // An interest cash flow gives one row at its maturity, with its amount as
                    // interest and the notional and rate cells left unset.
                    DataLineItem currentLineItem = CreateCloneLineItem(builder, tradeIndex, trade);

                    if(monthColIdx != -1) {
                        currentLineItem[monthColIdx] = UniqueString.New($"{cashFlowTrade.Maturity.Year}{TWO_DIGIT[cashFlowTrade.Maturity.Month]}");
                    }

                    if(quarterColIdx != -1) {
                        currentLineItem[quarterColIdx] = UniqueString.New(string.Concat(cashFlowTrade.Maturity.Year, QUARTER[cashFlowTrade.Maturity.Month]));
                    }

                    currentLineItem[yearColIdx] = UniqueString.New(cashFlowTrade.Maturity.Year.ToString());
                    currentLineItem[ccyColIdx] = UniqueString.New(cashFlowTrade.Currency);
                    currentLineItem[intColIdx] = new ContentDouble(cashFlowTrade.Amount);

                    builder.Append(tradeIndex, currentLineItem);
                }
            } // foreach(trade)
        }

        public void FromXML(XmlElement element) {
            // Settings are reset to defaults first, so an attribute missing from the element does
            // not keep a value from an earlier load.
            SetHorizon(DefaultHorizonTenor);

            if(element.HasAttribute("horizon")) {
                Tenor horizonTenorLocal = Tenor.Parse(element.GetAttribute("horizon"));
                SetHorizon(horizonTenorLocal);
            }

            NIIGrid = NIIGridEnum.Monthly;
            if(element.HasAttribute("grid")) {
                // Enum.Parse throws for a grid name that is not a member of NIIGridEnum.
                NIIGrid = Enum.Parse<NIIGridEnum>(element.GetAttribute("grid"));
            }
        }
        public void ToXML(XMLBuilder xmlBuilder) {
            // Writes the tenor, not the derived Horizon date, so a later FromXML recomputes the
            // horizon from the global reference date in force at that time.
            xmlBuilder.WriteEmptyTag("NII", 
                "horizon", horizonTenor.ToString(), 
                "grid", NIIGrid.ToString()
            );
        }

        /// <summary>
        /// Builds a new line item for the trade that copies only the non-null cells of the Boolean,
        /// Int, Date, Text, Tenor and Rating content types from the trade's first line item. Other
        /// cells such as doubles are skipped, so a clone never repeats the source row's figures.
        /// HGBEngine also uses this for its extra currency rows.
        /// </summary>
        internal static DataLineItem CreateCloneLineItem(ReportDataBuilder builder, int index, Trade trade) {
            DataLineItem sourceLi = builder.LineItems(index)[0];
            DataLineItem li = new DataLineItem(builder.LineItemCapacity, trade);

            for(int j = 0; j < builder.ColumnCount; j++) {
                if(sourceLi[j] == null) {
                    continue;
                }
                switch(sourceLi[j].ContentType) { 
                    case ContentType.Boolean:
                    case ContentType.Int:
                    case ContentType.Date:
                    case ContentType.Text:
                    case ContentType.Tenor:
                    case ContentType.Rating:
                        li[j] = sourceLi[j]; 
                        break;
                    default: 
                        continue; 
                }
            }

            return li;
        }

        /// <summary>
        /// Steps from a start derived from the day after referenceDate by one grid period up to and
        /// including Horizon, registering the labels of each step. The monthly grid registers
        /// month, quarter and year labels, the quarterly grid quarter and year, and the annual grid
        /// only the year. An unknown grid throws SwitchException.
        /// </summary>
        void EnsureBreakdowns(Date referenceDate, ReportDataBuilder builder) {
            switch(NIIGrid) {
                case NIIGridEnum.Monthly: {
                    Date startDate = referenceDate.NextDay().EndOfPreviousMonth();
                    Tenor delta = new Tenor(1, Tenor.TenorUnit.Month, 32);
                    
                    while(startDate <= Horizon) {
                        builder.AppendBreakdown(StaticDataEnum.NII_Month.ToKey(), UniqueString.New($"{startDate.Year}{TWO_DIGIT[startDate.Month]}"));
                        builder.AppendBreakdown(StaticDataEnum.NII_Quarter.ToKey(), UniqueString.New(string.Concat(startDate.Year, QUARTER[startDate.Month])));
                        builder.AppendBreakdown(StaticDataEnum.NII_Year.ToKey(), UniqueString.New(startDate.Year.ToString()));
                        startDate += delta;
                    }
                    break; 
                }
                    
                case NIIGridEnum.Quarterly: {
                    Date startDate = referenceDate.NextDay().EndOfPreviousQuarter();
                    Tenor delta = new Tenor(1, Tenor.TenorUnit.Quarter, 32);

                    while(startDate <= Horizon) {
                        builder.AppendBreakdown(StaticDataEnum.NII_Quarter.ToKey(), UniqueString.New(string.Concat(startDate.Year, QUARTER[startDate.Month])));
                        builder.AppendBreakdown(StaticDataEnum.NII_Year.ToKey(), UniqueString.New(startDate.Year.ToString()));
                        startDate += delta;
                    }
                    break; 
                }
                    
                case NIIGridEnum.Annually: {
                    Date startDate = referenceDate.NextDay().EndOfPreviousYear();
                    Tenor delta = new Tenor(1, Tenor.TenorUnit.Year, 32);

                    while(startDate <= Horizon) {
                        builder.AppendBreakdown(StaticDataEnum.NII_Year.ToKey(), UniqueString.New(startDate.Year.ToString()));
                        startDate += delta;
                    }
                    break; 
                }
                    
                default: 
                    throw new SwitchException(typeof(NIIGridEnum), NIIGrid.ToString());
            } // switch
        }

        static readonly Tenor DefaultHorizonTenor = new Tenor(10, Tenor.TenorUnit.Year);
        /// <summary>
        /// Both arrays are indexed by month number 1 to 12, with index 0 unused. Example: month 11
        /// maps to "/11" and " Q4".
        /// </summary>
        static readonly string[] TWO_DIGIT = ["", "/01", "/02", "/03", "/04", "/05", "/06", "/07", "/08", "/09", "/10", "/11", "/12"];
        static readonly string[] QUARTER = ["", " Q1", " Q1", " Q1", " Q2", " Q2", " Q2", " Q3", " Q3", " Q3", " Q4", " Q4", " Q4"];
    }
} // namespace
