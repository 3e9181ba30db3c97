/*
 * Builds report data by running a configured set of report engines over every current database. It
 * runs them once for the reference date and once for each additional earlier date. Each date's
 * results are key-prefixed, filtered by an optional condition and merged into one builder per
 * database. When earlier dates exist, a nested status tracker compares trades across dates and
 * fills a trade-status column. The configuration is read from and written to XML. ProvideData is
 * the entry point, and FinishEngineWork then binds report columns to data indexes and applies
 * calculations and the reporting structure.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Config;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Reporting
{
    internal sealed class Engine
    {
        /// <summary>
        /// Earlier comparison dates, each given either as a tenor counted back from the reference
        /// date or as a fixed date; GetDateList resolves and orders them at report time.
        /// </summary>
        private readonly List<AdditionalPreviousDate> additionalDateList;
        /// <summary>
        /// Engines run in list order for each database and date; every pair must accept each other
        /// in EnginesAreCompatible, or ProvideData returns an empty result.
        /// </summary>
        private readonly List<IEngine> engineList;
        /// <summary>
        /// Optional trade filter read from a Condition element. XML may hold at most one, and it is
        /// applied after the trade engine runs, after key prefixing, and again after all
        /// calculations.
        /// </summary>
        private Expression? condition;

        /// <summary>
        /// Looks only at the engines, so an instance that holds only dates or a condition still
        /// counts as empty.
        /// </summary>
        internal bool IsEmpty => engineList.Count == 0;

        internal Engine()
        {
            additionalDateList = [];
            engineList = [];
            condition = null;
        }

        internal static Engine DefaultEngine()
        {
            Engine defaultEngine = new();
            defaultEngine.SetDefaultEngine();
            return defaultEngine;
        }

        /// <summary>
        /// Clear runs first and drops any dates and condition, so the result is exactly one
        /// TradeEngine with no comparison dates.
        /// </summary>
        internal void SetDefaultEngine()
        {
            Clear();
            engineList.Add(new TradeEngine());
        }

        internal void Add(IEngine engine)
        {
            engineList.Add(engine);
        }

        internal void Clear()
        {
            additionalDateList.Clear();
            engineList.Clear();
            condition = null;
        }

        /// <summary>
        /// Matching ignores surrounding whitespace and letter case, so " trade " yields a
        /// TradeEngine; an unknown name shows a message and returns null.
        /// </summary>
        internal static IEngine? Create(string name)
        {
            name = name.Trim().ToUpperInvariant();
            switch (name)
            {
                case "TRADE":
                    return new TradeEngine();
                case "IRSENSITIVITY":
                    return new InterestSensitivityEngine();
                case "CSSENSITIVITY":
                    return new CreditSpreadSensitivityEngine();
                case "NII":
                    return new NetInterestIncomeEngine();
                case "HGB":
                    return new HGBEngine();
                default:
                    PRIVARAApplication.Message("Invalid name for a report engine. Name was " + name);
                    return null;
            }
        }

        /// <summary>
        /// Replaces the whole configuration: the root must be named Engine, and Clear runs so
        /// nothing from an earlier load survives. Children may come in any order. Condition and
        /// AdditionalPreviousDate are recognized by name; every other element name goes to Create
        /// as an engine name, and that engine then reads its own element.
        /// </summary>
        internal void FromXML(XmlElement element)
        {
            if (element.Name != "Engine")
            {
                throw new ArgumentException(string.Format(PRIVARARes.ErrorXMLInvalidDocType, element.Name));
            }

            Clear();

            foreach (XmlElement child in element.ChildNodes)
            {
                switch (child.Name)
                {
                    case "Condition":
                        if (condition == null)
                        {
                            condition = new(child.InnerText);
                        }
                        else
                        {
                            // A second Condition is rejected rather than replacing the first.
                            throw new ArgumentException("XML Error: Duplicate condition in Engine specified!");
                        }
                        break;
                    case "AdditionalPreviousDate":
                        {
                            AdditionalPreviousDate apd = new();
                            apd.FromXML(child);
                            additionalDateList.Add(apd);
                            break;
                        }
                    default:
                        {
                            IEngine? eng = Create(child.Name);
                            eng.FromXML(child);
                            engineList.Add(eng);
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Writes the engines, then the condition, then the dates; FromXML accepts children in any
        /// order, so this layout reads back to the same configuration.
        /// </summary>
        internal void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("Engine");
            foreach (IEngine eng in engineList)
            {
                eng.ToXML(xmlBuilder);
            }
            if (condition != null)
            {
                xmlBuilder.WriteContent("Condition", condition.ToString());
            }
            foreach (AdditionalPreviousDate apd in additionalDateList)
            {
                apd.ToXML(xmlBuilder);
            }
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// For each database, index 0 of the date list (the reference date, empty prefix) is built
        /// first and becomes the base, and each later date is built separately, prefixed and
        /// unioned into it. The flag passed to UnionWith comes from TradeEngine.UsePrevDrilldown.
        /// The per-database results are merged with UnionWith(..., false) and completed by
        /// FinishEngineWork.
        /// </summary>
        internal ReportData ProvideData(ReportConfiguration reportConfiguration)
        {
            if (!EnginesAreCompatible())
            {
                PRIVARAApplication.Message(string.Format(PRIVARARes.IncompatibleReportEngines, reportConfiguration.Name));
                return new();
            }
            // Refreshes the custom display names before any engine produces keys or texts.
            StaticDataEnumExtension.UpdateCustomNames();
            bool drilldownTrades = false;

            // Never empty: index 0 is the current reference date with an empty prefix, followed by
            // the valid earlier dates, newest first.
            List<AdditionalPreviousDate> refDateList = AdditionalPreviousDate.GetDateList(additionalDateList);

            ReportDataBuilder builder = new();

            foreach (Databases.Database database in PRIVARAGlobalSettings.CurrentDatabases)
            {
                TradeStatusManager? tsm = null;
                // Stays the current reference date, which is the date the trade-status column is
                // registered for.
                Date refDate = refDateList[0].Date;

                ReportDataBuilder? currentBuilder = null;
                for (int k = 0; k < refDateList.Count; k++)
                {
                    AdditionalPreviousDate apd = refDateList[k];

                    // A fresh builder per date keeps each date's keys and trades apart until they
                    // are prefixed and merged.
                    ReportDataBuilder currentBuilder2 = new();

                    // iterate over all engines
                    foreach (IEngine eng in engineList)
                    {
                        if (eng is TradeEngine)
                        {
                            // If several TradeEngines are configured, the setting of the last one
                            // decides how earlier dates are unioned.
                            drilldownTrades = ((TradeEngine)eng).UsePrevDrilldown;
                            ((TradeEngine)eng).ProvideData(database, apd.Date, currentBuilder2);
                            // Filters the trades before any engine later in the list adds data for
                            // this date.
                            currentBuilder2.FilterTradesByCondition(condition);
                        }
                        else
                        {
                            eng.ProvideData(database, apd.Date, currentBuilder2);
                        }
                    }

                    // Keys for this date get its prefix, such as _<tenor>_AGO_ or DATE_1_, while
                    // index 0 gets none, so values from different dates sit side by side under
                    // distinct keys.
                    currentBuilder2.AddKeyPrefixForNonDrilldownKeys(apd.Prefix, apd.Date);
                    currentBuilder2.FilterTradesByCondition(condition);

                    // The reference date's builder becomes the base that all later dates are
                    // merged into.
                    if (k == 0)
                    {
                        currentBuilder = currentBuilder2;
                    }
                    else if (k == 1)  // compare with the first previous date
                    {
                        // The current trades are marked New first; the first earlier date then
                        // decides Continued, Increased, Decreased, Swapped, Matured or Canceled.
                        tsm = new(currentBuilder);
                        tsm.AddPreviousTrades(currentBuilder2);

                        currentBuilder.UnionWith(currentBuilder2, !drilldownTrades);
                    }
                    else // compare with ancient trades
                    {
                        // From the second earlier date on, only trades not seen yet are added, as
                        // Ancient.
                        tsm.AddAncientTrades(currentBuilder2);

                        currentBuilder.UnionWith(currentBuilder2, !drilldownTrades);
                    }
                }

                // Set only when at least one earlier date was processed, so a report without
                // earlier dates gets no trade-status column.
                if (tsm != null)
                {
                    // Registers a text column for the status at the reference date;
                    // PushTradeStatus then fills it for every trade of the merged builder.
                    int tradeStatusIndex = currentBuilder.Add(StaticDataEnum.TradeStatus.ToKey(), ContentType.Text, refDate, 7);
                    tsm.PushTradeStatus(currentBuilder, tradeStatusIndex);
                }

                if (builder == null)
                {
                    builder = currentBuilder;
                }
                else
                {
                    builder.UnionWith(currentBuilder, false);
                }
            }

            return FinishEngineWork(builder, reportConfiguration);
        }

        /// <summary>
        /// Checks each unordered pair in both directions, because CanWorkTogetherWith is asked of
        /// each engine separately. With zero or one engine there are no pairs, and the result is
        /// true.
        /// </summary>
        private bool EnginesAreCompatible()
        {
            for (int i = 0; i < engineList.Count; i++)
            {
                for (int j = i + 1; j < engineList.Count; j++)
                {
                    if (!engineList[i].CanWorkTogetherWith(engineList[j]))
                    {
                        return false;
                    }
                    if (!engineList[j].CanWorkTogetherWith(engineList[i]))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Binds each non-tree report column to a data index in the builder and adopts the content
        /// type the builder reports for its key. It then runs all calculations, filters trades by
        /// the condition once more, and shapes the data by the reporting structure before wrapping
        /// it in ReportData.
        /// </summary>
        private ReportData FinishEngineWork(ReportDataBuilder builder, ReportConfiguration reportConfiguration)
        {
            foreach (ReportingColumn rc in reportConfiguration.ColumnCollection)
            {
                if (rc.ColumnType != ColumnType.TreeColumn)
                {
                    rc.DataIndex = builder.Add(rc.Key, rc.ContentType);
                    rc.UpdateContentType(builder.GetContentType(rc.Key));
                }
            }
            builder.CalculateAll(reportConfiguration);
            builder.FilterTradesByCondition(condition);
            builder.ApplyReportingStructure(reportConfiguration.ReportingStructure);
            return new(builder);
        }

        /// <summary>
        /// Gives each trade a status by comparing the reference date's trades with those of the
        /// first earlier date, and marks trades found only at even earlier dates as Ancient. It is
        /// keyed by PRIVARA_ID and expects calls in date order: the constructor with the current
        /// trades, then AddPreviousTrades, then any AddAncientTrades, then PushTradeStatus.
        /// </summary>
        private class TradeStatusManager
        {
            /// <summary>
            /// Status per trade ID; each ID met at any processed date gets an entry.
            /// </summary>
            private readonly Dictionary<int, TradeStatus> dict;
            /// <summary>
            /// Quantity of each current trade, used to classify trades that also exist at the first
            /// earlier date.
            /// </summary>
            private readonly Dictionary<int, double> currentQuantityDict;
            /// <summary>
            /// Cutoff for deciding whether a vanished maturing trade has matured. It starts as the
            /// global reference date and is replaced by the current trades' own reference date when
            /// any trades exist.
            /// </summary>
            private Date refDate;

            internal TradeStatusManager(ReportDataBuilder currentTrades)
            {
                refDate = PRIVARAGlobalSettings.ReferenceDate;
                dict = new(currentTrades.TradeCount);
                currentQuantityDict = new(currentTrades.TradeCount);

                for (int k = 0; k < currentTrades.TradeCount; k++)
                {
                    Trade trade = currentTrades[k];
                    // TryAdd keeps the first trade of a repeated ID, and only that trade's
                    // quantity is recorded.
                    if (dict.TryAdd(trade.PRIVARA_ID, TradeStatus.New))
                    {
                        currentQuantityDict.Add(trade.PRIVARA_ID, trade.TradeStatusQuantity);
                    }
                }
                if (currentTrades.TradeCount > 0)
                {
                    refDate = currentTrades[0].ReferenceDate;
                }
            }

            internal void AddPreviousTrades(ReportDataBuilder previousTrades)
            {
                for (int k = 0; k < previousTrades.TradeCount; k++)
                {
                    Trade trade = previousTrades[k];
                    // The trade exists both now and before, so the change in quantity decides its
                    // status.
                    if (currentQuantityDict.TryGetValue(trade.PRIVARA_ID, out double currentQuantity))
                    {
                        dict[trade.PRIVARA_ID] = GetTradeStatusByQuantity(trade.TradeStatusQuantity, currentQuantity);
                    }
                    else if (!dict.ContainsKey(trade.PRIVARA_ID))
                    {
                        // The trade is gone now. A maturing trade whose maturity is on or before
                        // the current reference date counts as Matured, and so does any cash
                        // trade; anything else counts as Canceled. Only the first occurrence of an
                        // ID is classified.
                        if (trade is IMaturingTrade
                            && ((IMaturingTrade)trade).Maturity <= refDate)
                        {
                            dict.Add(trade.PRIVARA_ID, TradeStatus.Matured);
                        }
                        else if (trade is CashTrade)
                        {
                            dict.Add(trade.PRIVARA_ID, TradeStatus.Matured);
                        }
                        else
                        {
                            dict.Add(trade.PRIVARA_ID, TradeStatus.Canceled);
                        }
                    }
                }
                if (previousTrades.TradeCount > 0)
                {
                    refDate = previousTrades[0].ReferenceDate;
                }
            }

            /// <summary>
            /// Only IDs not yet known get Ancient, so statuses decided from the current and first
            /// earlier date are kept.
            /// </summary>
            internal void AddAncientTrades(ReportDataBuilder ancientTrades)
            {
                for (int k = 0; k < ancientTrades.TradeCount; k++)
                {
                    dict.TryAdd(ancientTrades[k].PRIVARA_ID, TradeStatus.Ancient);
                }
            }

            /// <summary>
            /// Writes a status text into the given column of every line item of each trade;
            /// UpdateCustomNames runs first so the texts follow the current naming.
            /// </summary>
            internal void PushTradeStatus(ReportDataBuilder data, int tradeStatusIndex)
            {
                StaticDataEnumExtension.UpdateCustomNames();
                UniqueString[] statusStringArr = [
                    StaticDataEnum.New.ToKey().ToUniqueName(),
                        StaticDataEnum.Continued.ToKey().ToUniqueName(),
                        StaticDataEnum.Increased.ToKey().ToUniqueName(),
                        StaticDataEnum.Decreased.ToKey().ToUniqueName(),
                        StaticDataEnum.Swapped.ToKey().ToUniqueName(),
                        StaticDataEnum.Canceled.ToKey().ToUniqueName(),
                        StaticDataEnum.Matured.ToKey().ToUniqueName(),
                        StaticDataEnum.Ancient.ToKey().ToUniqueName()];

                for (int k = 0; k < data.TradeCount; k++)
                {
                    // The numeric TradeStatus value indexes the array above, so its order, New
                    // through Ancient, has to follow the enum's numbering. A trade ID missing from
                    // dict would throw KeyNotFoundException.
                    int statusIndex = (int)dict[data[k].PRIVARA_ID];
                    foreach (DataLineItem lineItem in data.LineItems(k))
                    {
                        lineItem[tradeStatusIndex] = statusStringArr[statusIndex];
                    }
                }
            }

            /// <summary>
            /// NaN counts as zero. Then: equal gives Continued, rising from zero gives Increased,
            /// falling to zero gives Decreased, and a sign change gives Swapped; otherwise absolute
            /// size decides. For example, 100 to 60 is Decreased, -50 to 30 is Swapped, -100 to
            /// -150 is Increased, and NaN to 10 is Increased.
            /// </summary>
            private static TradeStatus GetTradeStatusByQuantity(double prevQuantity, double currentQuantity)
            {
                if (double.IsNaN(prevQuantity))
                {
                    prevQuantity = 0;
                }
                if (double.IsNaN(currentQuantity))
                {
                    currentQuantity = 0;
                }
                if (prevQuantity == currentQuantity)
                {
                    return TradeStatus.Continued;
                }
                if (prevQuantity == 0)
                {
                    return TradeStatus.Increased;
                }
                if (currentQuantity == 0)
                {
                    return TradeStatus.Decreased;
                }
                if (Math.Sign(prevQuantity) != Math.Sign(currentQuantity))
                {
                    return TradeStatus.Swapped;
                }
                if (Math.Abs(prevQuantity) > Math.Abs(currentQuantity))
                {
                    return TradeStatus.Decreased;
                }
                return TradeStatus.Increased;
            }
        }

        /// <summary>
        /// One comparison date from an AdditionalPreviousDate element, either a tenor counted back
        /// from the reference date or a fixed date. Prefix is put in front of that date's keys.
        /// </summary>
        private class AdditionalPreviousDate
        {
            internal Tenor Tenor
            {
                get;
                private set;
            }
            internal Calendar Calendar
            {
                get;
                private set;
            }
            internal Date Date
            {
                get;
                private set;
            }

            internal string Prefix
            {
                get;
                private set;
            }

            /// <summary>
            /// Kept as given so ToXML can write the calendar name back; it is empty when the
            /// element had no calendar attribute.
            /// </summary>
            private string? CalendarName;

            internal AdditionalPreviousDate()
            {
            }

            /// <summary>
            /// Used only for the reference-date entry that GetDateList puts first, with no tenor
            /// and an empty prefix.
            /// </summary>
            private AdditionalPreviousDate(Date date, string prefix)
            {
                Date = date;
                Prefix = prefix;
            }

            /// <summary>
            /// periodEnd defaults to true and is read from either periodEnd or period_end. A tenor
            /// takes precedence over a date, with a message if both are present; a missing or
            /// unparsable value of the chosen kind throws ArgumentException.
            /// </summary>
            internal void FromXML(XmlElement element)
            {
                bool isPeriodEnd = true;
                if (element.HasAttribute("periodEnd"))
                {
                    isPeriodEnd = bool.Parse(element.GetAttribute("periodEnd"));
                }
                else if (element.HasAttribute("period_end"))
                {
                    isPeriodEnd = bool.Parse(element.GetAttribute("period_end"));
                }

                Tenor = new();

                if (element.HasAttribute("tenor"))
                {
                    if (element.HasAttribute("date"))
                    {
                        PRIVARAApplication.Message("Date and Tenor specified for element AdditionalPreviousDate: The Date is ignored!");
                    }
                    string s = element.GetAttribute("tenor");
                    Tenor = Tenor.Parse(s, isPeriodEnd);
                    if (Tenor.IsNullOrEmpty())
                    {
                        throw new ArgumentException("Invalid specifier for a tenor! ", s);
                    }
                    // The sign of the count is dropped, so a negative and a positive count of the
                    // same unit give the same tenor; SetReferenceDate always subtracts it.
                    Tenor = new(Math.Abs(Tenor.Count), Tenor.Unit, isPeriodEnd);
                    Prefix = "_" + Tenor.ToString() + "_AGO_";
                }
                else if (element.HasAttribute("date"))
                {
                    Tenor = Tenor.NULL;
                    string s = element.GetAttribute("date");
                    Date = Parser.ParseDate(s);
                    if (Date.IsNull)
                    {
                        throw new ArgumentException("Invalid specifier for a date! ", s);
                    }
                    // The # is a placeholder that GetDateList numbers once the dates are sorted.
                    Prefix = "DATE_#_";
                }
                else
                {
                    throw new ArgumentException("Either tenor or date must be specified in AdditionalPreviousDate!");

                }

                // The calendar only matters for tenors, where SetReferenceDate steps back over its
                // holidays.
                if (element.HasAttribute("calendar"))
                {
                    CalendarName = element.GetAttribute("calendar");
                    Calendar = new(CalendarName);
                }
                else
                {
                    CalendarName = "";
                    Calendar = new();
                }
            }

            /// <summary>
            /// Mirrors FromXML: a fixed date writes only the date, and a tenor writes tenor and
            /// calendar. period_end=False is added only when needed, because FromXML defaults it to
            /// true.
            /// </summary>
            internal void ToXML(XMLBuilder xmlBuilder)
            {
                IndexedList<string, string> attributes = [];
                if (Tenor.IsNull)
                {
                    attributes.Add("date", Date.ToString());
                }
                else
                {
                    attributes.Add("tenor", Tenor.ToString());
                    attributes.Add("calendar", CalendarName);
                    if (!Tenor.EndOfPeriod)
                    {
                        attributes.Add("period_end", "False");
                    }
                }
                xmlBuilder.WriteEmptyTag("AdditionalPreviousDate", attributes);
            }

            /// <summary>
            /// Does nothing for fixed dates. For a tenor it subtracts the tenor from refDate, then
            /// moves to the end of month, quarter or year if the tenor asks for it, checked in that
            /// order. It then steps back one day at a time while the calendar reports a holiday,
            /// giving the last non-holiday on or before the snapped date.
            /// </summary>
            internal void SetReferenceDate(Date refDate)
            {
                if (!Tenor.IsNull)
                {
                    Date = refDate - Tenor;
                    if (Tenor.EndOfMonth)
                    {
                        Date = Date.EndOfMonth();
                    }
                    else if (Tenor.EndOfQuarter)
                    {
                        Date = Date.EndOfQuarter();
                    }
                    else if (Tenor.EndOfYear)
                    {
                        Date = Date.EndOfYear();
                    }
                    while (Calendar.IsHoliday(Date))
                    {
                        Date = Date.PreviousDay();
                    }
                }
            }

            /// <summary>
            /// Resolves every entry against the global reference date and returns the entries
            /// newest first, with the reference date itself inserted at index 0. Fixed dates that
            /// are null or not before the reference date are dropped, while tenor entries are
            /// always kept. Date and Prefix of the passed entries are changed in place.
            /// </summary>
            internal static List<AdditionalPreviousDate> GetDateList(List<AdditionalPreviousDate> additionalDateList)
            {
                List<AdditionalPreviousDate> includedList = [];
                foreach (AdditionalPreviousDate apd in additionalDateList)
                {
                    if (apd.Tenor.IsNull) // date instead of tenor given
                    {
                        if (!apd.Date.IsNull && apd.Date < PRIVARAGlobalSettings.ReferenceDate) // must be smaller than current reference date!
                        {
                            includedList.Add(apd);
                        }
                    }
                    else // a tenor was given
                    {
                        apd.SetReferenceDate(PRIVARAGlobalSettings.ReferenceDate);
                        includedList.Add(apd); // in this case tenor cannot be invalid, it would lead to empty tenor.
                    }
                }
                // Sorts by descending date, so after the insert below, index 1 is the nearest
                // earlier date, the one TradeStatusManager compares against.
                includedList.Sort((AdditionalPreviousDate a, AdditionalPreviousDate b) => { return b.Date.CompareTo(a.Date); });

                // Numbers the fixed dates in sorted order: with two of them, the later becomes
                // DATE_1_ and the earlier DATE_2_.
                int k = 0;
                foreach (AdditionalPreviousDate apd in includedList)
                {
                    if (apd.Prefix == "DATE_#_")
                    {
                        k++;
                        apd.Prefix = apd.Prefix.Replace("#", k.ToString());
                    }
                }

                includedList.Insert(0, new AdditionalPreviousDate(PRIVARAGlobalSettings.ReferenceDate, string.Empty));

                return includedList;
            }
        }
    }
}
