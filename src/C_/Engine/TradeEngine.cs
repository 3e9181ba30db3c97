/*
 * Turns the trades stored in a database for a reference date into report rows. FromXML reads a
 * drilldown flag and a list of maturity tenors, and ToXML writes them back in the same attribute
 * form. ProvideData loads the trades, tags each one with a maturity bucket when tenors are
 * configured, then hands the list to Initialize, which registers every column with the
 * ReportDataBuilder and fills one DataLineItem per trade. The nested MaturityBucketConverter maps
 * a maturity date to the first bucket date on or after it. Until FromXML runs, no buckets are
 * configured and the flag is false.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Text;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    internal class TradeEngine : IEngine
    {
        /// <summary>
        /// Maturity tenors from the maturity_buckets attribute, kept in attribute order; when
        /// empty, ProvideData builds no converter and no bucket column is registered.
        /// </summary>
        private readonly List<Tenor> bucketList;
        /// <summary>
        /// Chooses the date buckets are measured from in ProvideData, and whether Initialize adds
        /// bit 4 to the options of the trade and bucket keys.
        /// </summary>
        internal bool UsePrevDrilldown { get; private set; }

        internal TradeEngine()
        {
            bucketList = new List<Tenor>();
            UsePrevDrilldown = false;
        }

        /// <summary>
        /// Restores the constructor state so FromXML never keeps settings from an earlier call.
        /// </summary>
        private void Clear()
        {
            bucketList.Clear();
            UsePrevDrilldown = false;
        }

        /// <summary>
        /// Imposes no restriction: returns true for every engine passed in.
        /// </summary>
        public bool CanWorkTogetherWith(IEngine engine)
        {
            return true;
        }

        public void ProvideData(Database db, Date referenceDate, ReportDataBuilder builder)
        {
            List<Trade> tradeList = new List<Trade>();
            // Stays null when no tenors are configured, which tells both the loop below and
            // Initialize to skip bucketing.
            MaturityBucketConverter? maturityBucketConverter = null;
            if (bucketList.Count > 0)
            {
                // With the flag set, buckets start at this report's reference date; otherwise at
                // the global reference date, so the same maturity can fall into different buckets
                // between the two modes.
                maturityBucketConverter = new MaturityBucketConverter(UsePrevDrilldown ? referenceDate : PRIVARAGlobalSettings.ReferenceDate, bucketList);
            }
            tradeList.AddRange(Trade.GetTrades(db, referenceDate));
            // Every trade gets its bucket before Initialize builds the columns and rows from the
            // same list.
            if (maturityBucketConverter != null)
            {
                foreach (Trade trade in tradeList)
                {
                    maturityBucketConverter.Apply(trade);
                }
            }
            Initialize(builder, tradeList, UsePrevDrilldown, maturityBucketConverter);
        }

        /// <summary>
        /// Replaces the whole configuration from one element; attributes that are absent leave the
        /// defaults set by Clear.
        /// </summary>
        public void FromXML(XmlElement element)
        {
            Clear();
            // A missing or unparsable value such as "yes" leaves the flag false.
            if (element.HasAttribute("use_prev_drilldown"))
            {
                if (bool.TryParse(element.GetAttribute("use_prev_drilldown"), out bool isPrev))
                {
                    UsePrevDrilldown = isPrev;
                }
            }
            bucketList.Clear();
            // Splits the attribute into tokens that start at a digit and end at the next letter,
            // so separators of any kind are skipped.
            if (element.HasAttribute("maturity_buckets"))
            {
                string buckets = element.GetAttribute("maturity_buckets");
                int i = 0;
                while (i < buckets.Length)
                {
                    // Skips anything before the next digit; if none is left the loop ends.
                    while ((i < buckets.Length) && !char.IsAsciiDigit(buckets[i]))
                    {
                        i++;
                    }
                    if (i >= buckets.Length)
                    {
                        break;
                    }
                    // Example "3M 1Y": i=0 at '3', j stops at 'M' (1), the increment makes j=2,
                    // giving "3M"; the next pass skips the space, i=3, and yields "1Y".
                    int j = i + 1;
                    while ((j < buckets.Length) && !char.IsLetter(buckets[j]))
                    {
                        j++;
                    }
                    // Moves past the letter so it is included in the token; when digits run to the
                    // end with no letter, j overshoots by one and is clamped back.
                    j++;
                    if (j > buckets.Length)
                    {
                        j = buckets.Length;
                    }
                    Tenor tenor = Parser.ParseTenor(buckets.Substring(i, j - i), 0);
                    // Tokens the parser cannot turn into a tenor are dropped silently rather than
                    // failing the load.
                    if (!tenor.IsNullOrEmpty())
                    {
                        bucketList.Add(tenor);
                    }
                    i = j;
                }
            }
        }

        /// <summary>
        /// Writes an empty Trade element whose attributes FromXML can read back; default settings
        /// produce no attributes.
        /// </summary>
        public void ToXML(XMLBuilder xmlBuilder)
        {
            IndexedList<string, string> attributeList = new IndexedList<string, string>();
            // Only a true flag is written, since an absent attribute already reads back as false.
            if (UsePrevDrilldown)
            {
                attributeList.Add("use_prev_drilldown", "True");
            }
            if (bucketList.Count > 0)
            {
                StringBuilder sb = new StringBuilder();
                foreach (Tenor tenor in bucketList)
                {
                    // Tenors are joined by spaces, which the FromXML scanner treats as separators.
                    sb.Append(tenor).Append(' ');
                }
                // Removes the trailing space; safe only because this branch runs with at least one
                // tenor.
                sb.Length -= 1;
                attributeList.Add("maturity_buckets", sb.ToString());
            }
            xmlBuilder.WriteStartTag("Trade", attributeList);
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Registers columns with the builder first, keeping the id each Add returns, then fills
        /// one line item per trade using those ids as slot indexes.
        /// </summary>
        private static void Initialize(ReportDataBuilder builder, List<Trade> tradeList, bool usePrevDrilldown, MaturityBucketConverter? maturityBucketConverter)
        {
            // Options start at 3 and become 7 when the flag is off; they apply only to the
            // trade-supplied keys and the bucket key, while the fixed columns below use constant
            // options.
            int options = 3;
            if (!usePrevDrilldown)
            {
                options |= 4;
            }
            foreach (Trade trade in tradeList)
            {
                foreach (KeyValuePair<Key, ContentType> pair in trade.GetKeyContentTypeEnumeration())
                {
                    builder.Add(pair.Key, pair.Value, options);
                }
            }
            if (maturityBucketConverter != null)
            {
                // The bucket column's breakdown lists the converter's tenors in date order,
                // including the Tenor.NULL entry for the base date.
                builder.Add(MaturityBucketConverter.Key, ContentType.Tenor, options);
                foreach (Tenor tenor in maturityBucketConverter.TenorList)
                {
                    builder.AppendBreakdown(MaturityBucketConverter.Key, tenor);
                }
            }
            int reference_date_id = builder.Add(StaticDataEnum.ReferenceDate.ToKey(), ContentType.Date, 3);
            int amount_id = builder.Add(StaticDataEnum.Notional.ToKey(), ContentType.Double, 2);
            int rating_id = builder.Add(StaticDataEnum.Rating.ToKey(), ContentType.Rating, 2);
            int short_rating_id = builder.Add(StaticDataEnum.LetterRating.ToKey(), ContentType.Rating, 2);
            int crdit_quality_step_id = builder.Add(StaticDataEnum.CreditQualityStep.ToKey(), ContentType.Int, 2);
            int grade_id = builder.Add(StaticDataEnum.HY_IG.ToKey(), ContentType.Text, 2);
            int maturity_id = builder.Add(StaticDataEnum.Maturity.ToKey(), ContentType.Date, 2);
            int issuer_id = builder.Add(StaticDataEnum.Issuer.ToKey(), ContentType.Text, 7);
            int counterparty_id = builder.Add(StaticDataEnum.Counterparty.ToKey(), ContentType.Text, 7);
            int issuer_counterparty_id = builder.Add(StaticDataEnum.CreditRiskEntity.ToKey(), ContentType.Text, 7);
            int currency_id = builder.Add(StaticDataEnum.Currency.ToKey(), ContentType.Text, 7);
            int trade_id = builder.Add(StaticDataEnum.Trade_ID.ToKey(), ContentType.Text, 7);
            int asset_id = builder.Add(StaticDataEnum.Asset_ID.ToKey(), ContentType.Text, 7);
            int portfolio_id = builder.Add(StaticDataEnum.Portfolio_ID.ToKey(), ContentType.Text, 7);
            int fund_id = builder.Add(StaticDataEnum.Fund_ID.ToKey(), ContentType.Text, 7);
            int system_id = builder.Add(StaticDataEnum.System_ID.ToKey(), ContentType.Text, 7);
            int entity_id = builder.Add(StaticDataEnum.Entity.ToKey(), ContentType.Text, 7);
            int name_id = builder.Add(StaticDataEnum.Name.ToKey(), ContentType.Text, 7);
            int type_id = builder.Add(StaticDataEnum.TradeType.ToKey(), ContentType.Text, 7);
            int is_payer_id = builder.Add(StaticDataEnum.IsPayer.ToKey(), ContentType.Boolean, 7);
            int rate_id = builder.Add(StaticDataEnum.Coupon.ToKey(), ContentType.Double, 2);
            int fix_coupon_id = builder.Add(StaticDataEnum.FixCoupon.ToKey(), ContentType.Double, 2);
            int float_fixing_id = builder.Add(StaticDataEnum.FloatCurrentFixing.ToKey(), ContentType.Double, 2);
            int quantity_id = builder.Add(StaticDataEnum.Quantity.ToKey(), ContentType.Double, 2);
            int privara_id = builder.Add(StaticDataEnum.PRIVARA_ID.ToKey(), ContentType.Int, 2);
            int trade_date_id = builder.Add(StaticDataEnum.TRADE_DATE_ID.ToKey(), ContentType.AutoIndex, 2);
            int detail_id = builder.Add(StaticDataEnum.TRADE_DETAIL_ID.ToKey(), ContentType.AutoIndex, 2);

            foreach (Trade trade in tradeList)
            {
                // The line item is sized from the builder's current capacity, after all fixed
                // columns are registered.
                DataLineItem lineItem = new DataLineItem(builder.LineItemCapacity, trade);
                foreach (KeyValuePair<Key, IContent> dictionaryPair in trade.GetContentDictionaryInSingleCurrencyCase())
                {
                    // Adding a key that is already registered is expected to return its existing
                    // id; only non-negative ids are written into the row.
                    int id = builder.Add(dictionaryPair.Key, dictionaryPair.Value.ContentType, 2);
                    if (id >= 0)
                    {
                        lineItem[id] = dictionaryPair.Value;
                    }
                }
                // Fields shared by every trade type are filled before the type-specific ones.
                lineItem[reference_date_id] = trade.ReferenceDate;
                lineItem[trade_id] = UniqueString.New(trade.TradeID);
                lineItem[asset_id] = UniqueString.New(trade.AssetID);
                lineItem[portfolio_id] = UniqueString.New(trade.PortfolioID);
                lineItem[fund_id] = UniqueString.New(trade.FundID);
                lineItem[system_id] = UniqueString.New(trade.SystemID);
                lineItem[entity_id] = UniqueString.New(trade.EntityID);
                lineItem[type_id] = UniqueString.New(trade.TradeType.ToString());
                lineItem[privara_id] = new ContentInt(trade.PRIVARA_ID);
                lineItem[trade_date_id] = new ContentLong(trade.TradeDateID);
                lineItem[detail_id] = new ContentLong(trade.DetailID);
                // Each case fills its fields only when the runtime class matches the TradeType; a
                // mismatch or an unlisted type leaves just the shared fields.
                switch (trade.TradeType)
                {
                    case TradeType.Cash:
                        if (trade is CashTrade c)
                        {
                            lineItem[amount_id] = new ContentDouble(c.Amount);
                            lineItem[currency_id] = UniqueString.New(c.Currency);
                            // Cash has no maturity of its own, so it is shown as due on the next
                            // business day after the reference date.
                            lineItem[maturity_id] = trade.ReferenceDate.NextBusinessDay(PRIVARAGlobalSettings.Calendar);
                        }
                        break;
                    case TradeType.CashFlow:
                        if (trade is CashFlowTrade cf)
                        {
                            lineItem[amount_id] = new ContentDouble(cf.Amount);
                            lineItem[currency_id] = UniqueString.New(cf.Currency);
                            // A cash flow already due on or before the reference date is moved to
                            // the next business day, so no row shows a past maturity.
                            if (cf.Maturity <= trade.ReferenceDate)
                            {
                                lineItem[maturity_id] = trade.ReferenceDate.NextBusinessDay(PRIVARAGlobalSettings.Calendar);
                            }
                            else
                            {
                                lineItem[maturity_id] = cf.Maturity;
                            }
                        }
                        break;
                    case TradeType.CashAccount:
                        if (trade is CashAccountTrade ca)
                        {
                            lineItem[amount_id] = new ContentDouble(ca.Amount);
                            lineItem[currency_id] = UniqueString.New(ca.Currency);
                            lineItem[maturity_id] = trade.ReferenceDate.NextBusinessDay(PRIVARAGlobalSettings.Calendar);
                            lineItem[rate_id] = new ContentDouble(ca.Rate);
                        }
                        break;
                    case TradeType.MoneyMarket:
                        if (trade is MoneyMarketTrade mm)
                        {
                            lineItem[amount_id] = new ContentDouble(mm.Notional);
                            lineItem[currency_id] = UniqueString.New(mm.Currency);
                            lineItem[maturity_id] = mm.Maturity;
                            lineItem[rate_id] = new ContentDouble(mm.Rate);
                        }
                        break;
                    case TradeType.Loan:
                        if (trade is LoanTrade loan)
                        {
                            lineItem[amount_id] = new ContentDouble(loan.Notional);
                            lineItem[currency_id] = UniqueString.New(loan.Currency);
                            lineItem[counterparty_id] = UniqueString.New(loan.Counterparty);
                            // The combined credit-risk entity column holds the counterparty for
                            // loans and swaps and the issuer for bonds.
                            lineItem[issuer_counterparty_id] = UniqueString.New(loan.Counterparty);
                            lineItem[maturity_id] = loan.Maturity;
                            lineItem[rating_id] = loan.Rating;
                            lineItem[short_rating_id] = loan.Rating.AsLetterRating();
                            lineItem[crdit_quality_step_id] = ContentFactory.Create(loan.Rating.GetCreditQualityStep());
                            // The grade column is a two-value split: "IG" when the rating is
                            // investment grade, otherwise "HY".
                            lineItem[grade_id] = UniqueString.New(loan.Rating.IsInvestmentGrade() ? "IG" : "HY");
                            lineItem[rate_id] = new ContentDouble(loan.Coupon);
                        }
                        break;
                    case TradeType.Bond:
                        if (trade is BondTrade bond)
                        {
                            lineItem[name_id] = UniqueString.New(bond.Name);
                            lineItem[amount_id] = new ContentDouble(bond.Notional);
                            lineItem[currency_id] = UniqueString.New(bond.Currency);
                            lineItem[issuer_id] = UniqueString.New(bond.Issuer);
                            lineItem[issuer_counterparty_id] = UniqueString.New(bond.Issuer);
                            lineItem[maturity_id] = bond.Maturity;
                            lineItem[rating_id] = bond.Rating;
                            lineItem[short_rating_id] = bond.Rating.AsLetterRating();
                            lineItem[crdit_quality_step_id] = ContentFactory.Create(bond.Rating.GetCreditQualityStep());
                            lineItem[grade_id] = UniqueString.New(bond.Rating.IsInvestmentGrade() ? "IG" : "HY");
                            lineItem[rate_id] = new ContentDouble(bond.Coupon);
                        }
                        break;
                    case TradeType.Swap:
                        if (trade is SwapTrade swap)
                        {
                            lineItem[amount_id] = new ContentDouble(swap.Notional);
                            lineItem[currency_id] = UniqueString.New(swap.Currency);
                            lineItem[counterparty_id] = UniqueString.New(swap.Counterparty);
                            lineItem[issuer_counterparty_id] = UniqueString.New(swap.Counterparty);
                            lineItem[maturity_id] = swap.Maturity;
                            lineItem[rating_id] = swap.Rating;
                            lineItem[short_rating_id] = swap.Rating.AsLetterRating();
                            lineItem[crdit_quality_step_id] = ContentFactory.Create(swap.Rating.GetCreditQualityStep());
                            lineItem[grade_id] = UniqueString.New(swap.Rating.IsInvestmentGrade() ? "IG" : "HY");
                            // Shared boolean instances are used instead of allocating a new
                            // content per row.
                            lineItem[is_payer_id] = swap.IsPayer ? ContentBoolean.TRUE : ContentBoolean.FALSE;
                            lineItem[fix_coupon_id] = new ContentDouble(swap.FixCoupon);
                            lineItem[float_fixing_id] = new ContentDouble(swap.FloatCurrentFixing);
                        }
                        break;
                    case TradeType.Equity:
                        if (trade is EquityTrade eq)
                        {
                            lineItem[name_id] = UniqueString.New(eq.Name);
                            lineItem[quantity_id] = new ContentDouble(eq.Quantity);
                        }
                        break;
                    case TradeType.FundShare:
                        if (trade is FundShareTrade fund)
                        {
                            lineItem[name_id] = UniqueString.New(fund.Name);
                            lineItem[quantity_id] = new ContentDouble(fund.Quantity);
                        }
                        break;
                }
                // Name falls back to the trade ID, then to the asset ID, for types that set no
                // name or set an empty one.
                if ((lineItem[name_id] == null) || lineItem[name_id].IsNull)
                {
                    lineItem[name_id] = lineItem[trade_id];
                    if ((lineItem[name_id] == null) || lineItem[name_id].IsNull)
                    {
                        lineItem[name_id] = lineItem[asset_id];
                    }
                }
                // The row is handed over only after every slot, including the name fallback, is
                // filled.
                builder.Append(trade, lineItem);
            }
        }

        /// <summary>
        /// Holds parallel arrays of bucket end dates and their tenors, sorted by date, so a
        /// maturity can be placed by binary search.
        /// </summary>
        private class MaturityBucketConverter
        {
            private static readonly Key maturityBucket = StaticDataEnum.MaturityBucket.ToKey();
            private readonly Date[] dateList;
            private readonly Tenor[] tenorList;

            internal ImmutableList<Tenor> TenorList => tenorList.ToImmutableList();
            internal static Key Key => maturityBucket;

            internal MaturityBucketConverter(Date refDate, List<Tenor> bucketList)
            {
                // The base date is added first with Tenor.NULL, so maturities on or before it get
                // the null bucket when all tenors point forward.
                IndexedList<Date, Tenor> tempList = new IndexedList<Date, Tenor>(bucketList.Count + 1);
                tempList.Add(refDate, Tenor.NULL);
                foreach (Tenor tenor in bucketList)
                {
                    Date date = refDate + tenor;
                    // When two tenors land on the same date, the first one listed keeps the slot
                    // and later ones are ignored.
                    if (!tempList.Contains(date))
                    {
                        tempList.Add(date, tenor);
                    }
                }
                // Sorting makes the arrays ascending by date whatever order the attribute used,
                // which BinarySearch requires.
                tempList.Sort(static (a, b) => a.Key.CompareTo(b.Key));
                int size = tempList.Count;
                dateList = new Date[size];
                tenorList = new Tenor[size];
                for (int i = 0; i < size; i++)
                {
                    dateList[i] = tempList.GetKey(i);
                    tenorList[i] = tempList.GetValue(i);
                }
            }

            /// <summary>
            /// Adds the maturity bucket to the trade's dictionary; every trade gets one, with or
            /// without a maturity.
            /// </summary>
            internal void Apply(Trade trade)
            {
                if (trade is IMaturingTrade withDateTrade && !withDateTrade.Maturity.IsNull)
                {
                    // Example with buckets 1M and 1Y: dates are base, base+1M, base+1Y; a maturity
                    // at base+3M is not found and ~index gives 2, so the trade lands in 1Y.
                    int index = Array.BinarySearch(dateList, withDateTrade.Maturity);
                    if (index < 0)
                    {
                        // The complement is the first date later than the maturity, that is the
                        // first bucket end that still covers it.
                        index = ~index;
                        if (index < tenorList.Length)
                        {
                            trade.AddDictionary(maturityBucket, tenorList[index]);
                            return;
                        }
                        // Maturities beyond the last bucket date, such as base+2Y in the example
                        // above, are kept in the longest bucket rather than dropped.
                        trade.AddDictionary(maturityBucket, tenorList[^1]);
                        return;
                    }
                    trade.AddDictionary(maturityBucket, tenorList[index]);
                    return;
                }
                // Cash and cash accounts without a maturity go into the first bucket after the
                // base date; this index needs at least two distinct dates in the arrays.
                if ((trade.TradeType == TradeType.Cash) || (trade.TradeType == TradeType.CashAccount))
                {
                    trade.AddDictionary(maturityBucket, tenorList[1]);
                    return;
                }
                // Any other trade without a usable maturity falls into the longest bucket.
                trade.AddDictionary(maturityBucket, tenorList[^1]);
            }
        }
    }
}
