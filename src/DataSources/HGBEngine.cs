/*
 * Adds per-currency HGB columns to each trade's report rows by combining figures stored for the
 * reference date with defaults derived from the trade type. ProvideData registers thirteen columns
 * and loads the stored rows through LoadHGBData. For each trade it merges those rows with
 * GetDefaultHGB's defaults via JoinDictionaries, where stored fields win and HGBValues.Join fills
 * only the gaps. Each resulting currency entry fills one line item: the trade's first existing
 * item for the first entry, and a clone from NetInterestIncomeEngine.CreateCloneLineItem for each
 * further entry. The engine has no fields, so its XML form is an empty tag.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting {
    internal class HGBEngine : IEngine {
        internal HGBEngine() {
        }

        /// <summary>
        /// Returns true only for TradeEngine, InterestSensitivityEngine,
        /// CreditSpreadSensitivityEngine and NetInterestIncomeEngine instances; every other engine,
        /// another HGBEngine included, gets false.
        /// </summary>
        public bool CanWorkTogetherWith(IEngine engine) {
            if(engine is TradeEngine) {
                return true;
            }
            if(engine is InterestSensitivityEngine) {
                return true;
            }
            if(engine is CreditSpreadSensitivityEngine) {
                return true;
            }
            if(engine is NetInterestIncomeEngine) {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The class has no fields, so there is nothing to restore from the element.
        /// </summary>
        public void FromXML(XmlElement element) { }

        public void ToXML(XMLBuilder xmlBuilder) {
            xmlBuilder.WriteEmptyTag("HGB");
        }

        public void ProvideData(Database db, Date referenceDate, ReportDataBuilder builder) {
            Key HGBCurrencyKey = StaticDataEnum.HGBCurrency.ToKey();
            Key HGBCategoryKey = StaticDataEnum.HGBCategory.ToKey();
            Key HGBCategorySemanticsKey = StaticDataEnum.HGBCustomCategory.ToKey();
            Key HGBAktivPassivKey = StaticDataEnum.HGBAktivPassiv.ToKey();
            Key HGBBookQuoteKey = StaticDataEnum.HGBBuchkurs.ToKey();
            Key HGBBookValueKey = StaticDataEnum.HGBBuchwert.ToKey();
            Key HGBPresentQuoteKey = StaticDataEnum.HGBBarkurs.ToKey();
            Key HGBPresentValueKey = StaticDataEnum.HGBBarwert.ToKey();
            Key HGBAccrualKey = StaticDataEnum.HGBStückzins.ToKey();
            Key HGBPurchaseQuoteKey = StaticDataEnum.HGBKaufkurs.ToKey();
            Key HGBPurchaseValueKey = StaticDataEnum.HGBKaufwert.ToKey();
            Key HGBPastInterestKey = StaticDataEnum.HGBZinszahlungen.ToKey();
            Key HGBPastValueKey = StaticDataEnum.HGBKurszahlungen.ToKey();

            // Columns are registered before any data is loaded, so all thirteen exist even when no
            // trade gets HGB rows; each returned index addresses that field in every line item.
            // The index named for semantics receives the HGBAktivPassiv value, and the index named
            // for text is registered under the custom-category key and receives the raw category
            // string.
            int currencyColumnIndex = builder.Add(HGBCurrencyKey, ContentType.Text, referenceDate, KeyInfo.SIMPLE);
            int categoryColumnIndex = builder.Add(HGBCategoryKey, ContentType.Text, referenceDate, KeyInfo.SIMPLE);
            int categorySemanticsColumnIndex = builder.Add(HGBAktivPassivKey, ContentType.Text, referenceDate, KeyInfo.SIMPLE);
            int categoryTextColumnIndex = builder.Add(HGBCategorySemanticsKey, ContentType.Text, referenceDate, KeyInfo.SIMPLE);
            int bookQuoteColumnIndex = builder.Add(HGBBookQuoteKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int bookValueColumnIndex = builder.Add(HGBBookValueKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int presentQuoteColumnIndex = builder.Add(HGBPresentQuoteKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int presentValueColumnIndex = builder.Add(HGBPresentValueKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int accrualColumnIndex = builder.Add(HGBAccrualKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int purchaseQuoteColumnIndex = builder.Add(HGBPurchaseQuoteKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int purchaseValueColumnIndex = builder.Add(HGBPurchaseValueKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int pastInterestColumnIndex = builder.Add(HGBPastInterestKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);
            int pastValueColumnIndex = builder.Add(HGBPastValueKey, ContentType.Double, referenceDate, KeyInfo.SIMPLE);

            // Keyed by PRIVARA_ID, then by currency; trades with no stored rows are simply absent.
            Dictionary<int, Dictionary<string, HGBValues>> HGBData = LoadHGBData(db, referenceDate);

            for(int tradeIndex=0; tradeIndex < builder.TradeCount; tradeIndex++) {
                Trade trade = builder[tradeIndex];
                // Null for trade types that have no defaults.
                Dictionary<string, HGBValues> hgbValues = GetDefaultHGB(trade);
                // When stored rows exist they become the result, and the defaults only fill their
                // null fields or add currencies they lack; the dictionary held in HGBData is
                // changed in place. Example: a stored EUR entry with BOOK_VALUE 80 and no
                // PRESENT_VALUE, joined with cash defaults of 100 for both, keeps 80 and takes
                // PRESENT_VALUE 100.
                if(HGBData.TryGetValue(trade.PRIVARA_ID, out Dictionary<string, HGBValues> customHGBValues)) {
                    JoinDictionaries(customHGBValues, hgbValues);
                    hgbValues = customHGBValues;
                }
                // A trade with neither defaults nor stored rows gets no HGB cells at all.
                if(hgbValues != null && hgbValues.Count > 0) {
                    int rowCount = 0;
                    DataLineItem lineItem = builder.LineItems(tradeIndex)[0];
                    foreach(var entry in hgbValues) {
                        rowCount++;
                        // The first entry reuses the trade's existing line item; each later entry
                        // gets a new clone that is appended to the trade, so a trade with EUR and
                        // USD entries ends with two rows. The clone is copied from the first line
                        // item after the first entry was written into it, so a cell of a copied
                        // content type that a later entry leaves unset can still show the first
                        // entry's value.
                        if(rowCount > 1) {
                            lineItem = NetInterestIncomeEngine.CreateCloneLineItem(builder, tradeIndex, trade);
                            builder.Append(tradeIndex, lineItem);
                        }
                        lineItem[currencyColumnIndex] = UniqueString.New(entry.Key);
                        HGBValues values = entry.Value;
                        // The parsed category drives both the category cell and the HGBAktivPassiv
                        // cell, while the raw string goes to its own text cell only when it is
                        // non-empty.
                        HGBCategory category = HGBCategory.Parse(values.Category);
                        lineItem[categoryColumnIndex] = category;
                        lineItem[categorySemanticsColumnIndex] = new HGBAktivPassiv(category);
                        if(!string.IsNullOrEmpty(values.Category)) {
                            lineItem[categoryTextColumnIndex] = UniqueString.New(values.Category);
                        }
                        // A null figure leaves its cell unset instead of writing zero, so unknown
                        // figures stay empty in the report.
                        if(values.BOOK_QUOTE != null)                lineItem[bookQuoteColumnIndex] = values.BOOK_QUOTE;
                        if(values.BOOK_VALUE != null)                lineItem[bookValueColumnIndex] = values.BOOK_VALUE;
                        if(values.PRESENT_QUOTE != null)             lineItem[presentQuoteColumnIndex] = values.PRESENT_QUOTE;
                        if(values.PRESENT_VALUE != null)             lineItem[presentValueColumnIndex] = values.PRESENT_VALUE;
                        if(values.ACCRUAL != null)                   lineItem[accrualColumnIndex] = values.ACCRUAL;
                        if(values.PURCHASE_QUOTE != null)            lineItem[purchaseQuoteColumnIndex] = values.PURCHASE_QUOTE;
                        if(values.PURCHASE_VALUE != null)             lineItem[purchaseValueColumnIndex] = values.PURCHASE_VALUE;
                        if(values.PAST_INTEREST != null)             lineItem[pastInterestColumnIndex] = values.PAST_INTEREST;
                        if(values.PAST_VALUE != null)                lineItem[pastValueColumnIndex] = values.PAST_VALUE;

                    }
                }
            }
        }
        /// <summary>
        /// Reads the stored HGB rows of all trades dated on date and groups them by PRIVARA_ID and
        /// then by currency. The loop relies on the ORDER BY: rows of one ID must be contiguous,
        /// because a new inner dictionary is opened each time the ID changes and Dictionary.Add
        /// throws for an ID seen before. A repeated currency for one ID throws the same way. With
        /// no rows an empty dictionary is returned.
        /// </summary>
        static Dictionary<int, Dictionary<string, HGBValues>> LoadHGBData(Database db, Date date) {
            Dictionary<int, Dictionary<string, HGBValues>> results = new Dictionary<int, Dictionary<string, HGBValues>>();

            using(Command command = db.CreateCommand(
                @"SELECT 
                    T.PRIVARA_ID, H.HGB_CURRENCY, H.HGB_CATEGORY, 
                    H.HGB_BOOK_QUOTE, H.HGB_BOOK_VALUE,H.HGB_PRESENT_QUOTE, H.HGB_PRESENT_VALUE, H.HGB_ACCRUAL,
                    H.HGB_PURCHASE_QUOTE, H.HGB_PURCHASE_VALUE, H.HGB_PAST_INTEREST, H.HGB_PAST_VALUE
                FROM BUS_HGB_FIGURE H
                INNER JOIN BUS_TRADE T ON T.TRADE_DATE_ID=H.TRADE_DATE_ID 
                WHERE T.DATE = @D
                ORDER BY T.PRIVARA_ID, H.HGB_CURRENCY"
            )) {
                command.CreateAndAddParameter(ContentType.Date, "@D").Set(date);

                using(DataReader reader = command.ExecuteReader()) {
                    // The first row is read here to seed raa_id and its dictionary; the do-while
                    // then processes that row before reading the next one.
                    if(reader != null && reader.Read()) {
                        int raa_id = reader.GetInt(0);
                        Dictionary<string, HGBValues> values = new Dictionary<string, HGBValues>();
                        results.Add(raa_id, values);
                        do {
                            if(raa_id != reader.GetInt(0)) {
                                raa_id = reader.GetInt(0);
                                values = new Dictionary<string, HGBValues>();
                                results.Add(raa_id, values);
                            }

                            // Columns 3 to 11 map in order onto the nine numeric fields, and
                            // column 2 is the category text; whatever GetContentDouble returns is
                            // stored as is, and a null there can later be filled by a default.
                            HGBValues hgbValue = new HGBValues() {
                                Category = reader.GetString(2),
                                BOOK_QUOTE = reader.GetContentDouble(3),
                                BOOK_VALUE = reader.GetContentDouble(4),
                                PRESENT_QUOTE = reader.GetContentDouble(5),
                                PRESENT_VALUE = reader.GetContentDouble(6),
                                ACCRUAL = reader.GetContentDouble(7),
                                PURCHASE_QUOTE = reader.GetContentDouble(8),
                                PURCHASE_VALUE = reader.GetContentDouble(9),
                                PAST_INTEREST = reader.GetContentDouble(10),
                                PAST_VALUE = reader.GetContentDouble(11),
                            };
                            // Column 1 is the currency, used as the inner key.
                            values.Add(reader.GetString(1), hgbValue);

                        } while(reader.Read());
                    }

                    return results;
                } // using
            } // using
        }

        /// <summary>
        /// Adds the values of dict2 to the values of dict1 if absent.
        /// </summary>
        static void JoinDictionaries(Dictionary<string, HGBValues> dict1, Dictionary<string, HGBValues> dict2) {
            // Entries present in both dictionaries take their missing fields from dict2 through
            // HGBValues.Join; entries only in dict2 are added by reference, so both dictionaries
            // share that HGBValues instance. A null dict2 leaves dict1 unchanged.
            if(dict2 == null) {
                return;
            }

            foreach(var pair in dict2) {
                if(dict1.TryGetValue(pair.Key, out HGBValues values)) {
                    values.Join(pair.Value);
                } else {
                    dict1.Add(pair.Key, pair.Value);
                }
            }
        }

        /// <summary>
        /// Builds default HGB entries from the trade alone, keyed by currency, or returns null for
        /// types without defaults. The currency is the trade's own for an ISingleCurrencyTrade and
        /// the empty string otherwise, so such trades get one entry under an empty key. Any trade
        /// type not listed throws SwitchException.
        /// </summary>
        static Dictionary<string, HGBValues> GetDefaultHGB(Trade trade) {
            string currency = string.Empty;

            if(trade is ISingleCurrencyTrade singleCurrencyTrade) { 
                currency = singleCurrencyTrade.Currency; 
            }
            
            switch(trade.TradeType) {
                case TradeType.Unknown:
                    return null;
                case TradeType.CDS:
                case TradeType.Repo:
                case TradeType.Swap:
                case TradeType.CapFloor:
                case TradeType.Swaption:
                    // Derivative types get a category and a book value of zero, with every other
                    // figure left null.
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForDerivat() },
                    };
                case TradeType.Equity:
                case TradeType.FundShare:
                case TradeType.Fund:
                    return null;
                case TradeType.FXSpot:
                    return null;
                case TradeType.FXSwap:
                    return null;
                case TradeType.FRA:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForDerivat() },
                    };
                // Cash-like types use their Amount or Notional as both book and present value, and
                // the sign picks the category. Example: an amount of -500 yields the
                // negative-amount category with both values at -500.
                case TradeType.Cash:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((CashTrade)trade).Amount) },
                    };
                case TradeType.CashFlow:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((CashFlowTrade)trade).Amount) },
                    };
                case TradeType.CashAccount:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((CashAccountTrade)trade).Amount) },
                    };
                case TradeType.MoneyMarket:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((MoneyMarketTrade)trade).Notional) },
                    };
                case TradeType.Loan:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((LoanTrade)trade).Notional) },
                    };
                case TradeType.Bond:
                    return new Dictionary<string, HGBValues> {
                        { currency, HGBValues.ForCash(((BondTrade)trade).Notional) },
                    };
                default:
                    throw new SwitchException(typeof(TradeType), trade.TradeType.ToString());
            }
        }

        /// <summary>
        /// Holds one currency's HGB figures; a null property means the figure is unknown, which
        /// Join treats as fillable and ProvideData leaves unwritten.
        /// </summary>
        class HGBValues {
            internal string      Category        { get; set; }
            internal ContentDouble BOOK_QUOTE      { get; set; }
            internal ContentDouble BOOK_VALUE      { get; set; }
            internal ContentDouble PRESENT_QUOTE   { get; set; }
            internal ContentDouble PRESENT_VALUE   { get; set; }
            internal ContentDouble ACCRUAL         { get; set; }
            internal ContentDouble PURCHASE_QUOTE  { get; set; }
            internal ContentDouble PURCHASE_VALUE  { get; set; }
            internal ContentDouble PAST_INTEREST   { get; set; }
            internal ContentDouble PAST_VALUE      { get; set; }

            internal static HGBValues ForDerivat() {
                return new HGBValues() {
                    Category = "Anlagevermögen",
                    BOOK_VALUE = new ContentDouble(0),
                };
            }

            /// <summary>
            /// Zero counts as non-negative and gets the same category as positive amounts.
            /// </summary>
            internal static HGBValues ForCash(double amount) {
                return new HGBValues() {
                    Category = amount >= 0 ? "Anlagevermögen" : "Kundeneinlagen",
                    BOOK_VALUE = new ContentDouble(amount),
                    PRESENT_VALUE = new ContentDouble(amount),
                };
            }

            /// <summary>
            /// Fills up missing values of this instance with the values from valuesToJoin.
            /// </summary>
            internal void Join(HGBValues valuesToJoin) {
                // Category counts as missing when empty as well as when null, whereas each numeric
                // field is replaced only when null; fields already set are never overwritten.
                if(string.IsNullOrEmpty(Category)) {
                    Category = valuesToJoin.Category;
                }

                if(BOOK_QUOTE     == null) BOOK_QUOTE     = valuesToJoin.BOOK_QUOTE;
                if(BOOK_VALUE     == null) BOOK_VALUE     = valuesToJoin.BOOK_VALUE;
                if(PRESENT_QUOTE  == null) PRESENT_QUOTE  = valuesToJoin.PRESENT_QUOTE;
                if(PRESENT_VALUE  == null) PRESENT_VALUE  = valuesToJoin.PRESENT_VALUE;
                if(ACCRUAL        == null) ACCRUAL        = valuesToJoin.ACCRUAL;
                if(PURCHASE_QUOTE == null) PURCHASE_QUOTE = valuesToJoin.PURCHASE_QUOTE;
                if(PURCHASE_VALUE == null) PURCHASE_VALUE = valuesToJoin.PURCHASE_VALUE;
                if(PAST_INTEREST  == null) PAST_INTEREST  = valuesToJoin.PAST_INTEREST;
                if(PAST_VALUE     == null) PAST_VALUE     = valuesToJoin.PAST_VALUE;
            }
        }
    }
}
