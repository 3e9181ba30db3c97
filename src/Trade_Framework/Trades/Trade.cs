/*
 * Base trade that carries identifiers, a content dictionary for drilldown and other keyed
 * contents, and per-currency numeric figures, with subclasses supplying the cash flows, detail
 * loading, cloning and NPV. GetTrades reads each trade row for a reference date, builds the
 * subclass through CreateTrade, fills the identifiers, adds the drilldown JSON either inline or
 * via a lookup, calls LoadDetails and then attaches figures. Figures with a currency go into
 * currencyFigureDict and others into contentDictionary; scaling, prefixing and the content
 * enumerations all walk both stores.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PRIVARA.Core;

using PRIVARA.Databases;
using PRIVARA.Properties;

/// <summary>
/// Uniformized buisness trade object. It is mainly a container of scalar (like face value, maturity which can have a dirrent naming in distinct trading applications), 
/// but it is extensable, so other instruments with, e.g. OTC keys can be processed (the requirement is that the other keys should be a scalar).
/// </summary>
internal abstract class Trade : IEnumerable<ICashFlow>
{
    /// <summary>
    /// The dictionary of those contents which should be suitable for drilldown. GetDrilldownDictionary and SetDrillDownDictionary use this.
    /// </summary>
    private readonly Dictionary<Key, IContent> contentDictionary;

    /// <summary>
    /// Maps a trimmed, upper-case currency code to that currency's figures by key.
    /// </summary>
    private readonly Dictionary<string, Dictionary<Key, double>> currencyFigureDict;

    #region Properties

    /// <summary>
    /// Starts with 1, 0 is reserved for no trade, but holder entityId.
    /// </summary>
    public int PRIVARA_ID { get; private set; }

    public string? EntityID { get; private set; }

    public string? SystemID { get; private set; }

    public string? FundID { get; private set; }

    public string? PortfolioID { get; private set; }

    public string? AssetID { get; private set; }

    public string? TradeID { get; private set; }

    public string? Name { get; protected set; }

    public TradeType TradeType { get; }

    /// <summary>
    /// The week in which the trade is booked
    /// </summary>
    public long TradeDateID { get; private set; }

    /// <summary>
    /// The detail_id which was used for selection
    /// if the detail is based on the trade_date_id then DetailID==TradeDateID
    /// </summary>
    public long DetailID { get; private set; }

    /// <summary>
    /// Reference date which was used to select the trade.
    /// </summary>
    public Date ReferenceDate { get; private set; }

    #endregion

    #region Constructors

    /// <summary>
    /// Identifiers start at -1 and the reference date comes from the global settings; GetTrades
    /// overwrites them for loaded trades.
    /// </summary>
    protected Trade([System.Runtime.CompilerServices.CallerMemberName] string caller = "")
    {
        PRIVARA_ID = -1;
        TradeDateID = -1;
        DetailID = -1;
        TradeType = TradeType.Unknown;
        contentDictionary = new Dictionary<Key, IContent>();

        currencyFigureDict = new Dictionary<string, Dictionary<Key, double>>();
        ReferenceDate = PRIVARAGlobalSettings.ReferenceDate;
    }

    /// <summary>
    /// Leaves the identifiers at their default and does not assign ReferenceDate.
    /// </summary>
    protected Trade(TradeType tradeType)
    {
        this.TradeType = tradeType;
        contentDictionary = new Dictionary<Key, IContent>();
        currencyFigureDict = new Dictionary<string, Dictionary<Key, double>>();
    }

    /// <summary>
    /// copy constructor withouth enumerables, they are built later ad hoc.
    /// </summary>
    /// <param name="other"></param>
    protected Trade(Trade other)
    {
        // Shallow copy: a new dictionary holding the same content objects.
        contentDictionary = new Dictionary<Key, IContent>(other.contentDictionary);

        // Inner figure dictionaries are copied one by one, so scaling a clone's figures leaves the
        // source trade's numbers unchanged.
        currencyFigureDict = new Dictionary<string, Dictionary<Key, double>>();
        foreach (var s in other.currencyFigureDict)
        {
            var allocatedCurrencyDict = new Dictionary<Key, double>();
            currencyFigureDict.Add(s.Key, allocatedCurrencyDict);
            foreach (var c in s.Value)
                allocatedCurrencyDict.Add(c.Key, c.Value);
        }

        EntityID = other.EntityID;
        SystemID = other.SystemID;
        FundID = other.FundID;
        PortfolioID = other.PortfolioID;
        AssetID = other.AssetID;
        TradeID = other.TradeID;
        TradeType = other.TradeType;

        PRIVARA_ID = other.PRIVARA_ID;
        TradeDateID = other.TradeDateID;
        DetailID = other.DetailID;
        ReferenceDate = other.ReferenceDate;
        Name = other.Name;
    }

    #endregion

    #region Operators and functions of Simulation and Tranch bought/sold

    /// <summary>
    /// Multiplies every currency figure by factor; contentDictionary, including figures stored
    /// without currency, is not scaled. A factor of exactly 1 skips the loop.
    /// </summary>
    protected void ScaleKeyFigues(double factor)
    {
        if (factor == 1.0)
            return;

        foreach (var currencyFigureDictItem in currencyFigureDict)
        {
            Dictionary<Key, double> currencyDict = currencyFigureDictItem.Value;
            foreach (var key in currencyDict)
                currencyDict[key.Key] *= factor;
        }
    }
    #endregion

    #region Description

    /// <summary>
    /// Joins the non-empty identifiers with " | ", for example "P1 | A1 | T1 | Name"; Name is added
    /// only when it differs from both AssetID and TradeID.
    /// </summary>
    public override string ToString()
    {
        StringBuilder str = new StringBuilder();
        str.Append(PortfolioID);
        if (!string.IsNullOrEmpty(AssetID))
            str.Append(" | ").Append(AssetID);
        if (!string.IsNullOrEmpty(TradeID))
            str.Append(" | ").Append(TradeID);
        if (!string.IsNullOrEmpty(Name) && (Name != AssetID) && (Name != TradeID))
            str.Append(" | ").Append(Name);

        return str.ToString();
    }

    #endregion

    #region Content

    /// <summary>
    /// Renames, for example, key NPV to a new key made from prefix and the key's string form. Only
    /// contents unsuitable for drilldown get the prefix, but every currency figure does.
    /// </summary>
    internal void AddPrefixToNonDrilldownContent(string prefix)
    {
        // Keys are collected first because the dictionary cannot be changed while it is
        // enumerated.
        var allKeys = new Key[contentDictionary.Count];
        int indx = 0;
        foreach (var key in contentDictionary)
            if (!key.Value.GetContentType().IsSuitableForDrilldown())
                allKeys[indx++] = key.Key;
        for (int i = 0; i < indx; i++)
        {
            contentDictionary.Remove(allKeys[i], out var content);
            contentDictionary[Key.New(prefix + allKeys[i].ToString())] = content;
        }

        // ToList snapshots the currency codes, since each inner dictionary is replaced during the
        // loop.
        foreach (var currencyKey in currencyFigureDict.Keys.ToList())
        {
            var currecyFigureDict = currencyFigureDict[currencyKey];
            currencyFigureDict[currencyKey] = currecyFigureDict.ToDictionary(p => Key.New(prefix + p.Key.ToString()) , p => p.Value);
        }
    }

    /// <inheritdoc cref="ICashFlowFrame.GetContentDictionaryInSingleCurrencyCase"/>
    internal IEnumerable<KeyValuePair<Key, IContent>> GetContentDictionaryInSingleCurrencyCase()
    {
        foreach (var d in contentDictionary)
            yield return d;
        foreach (var s in currencyFigureDict)
            foreach (var kvp in s.Value)
                yield return new KeyValuePair<Key, IContent>(kvp.Key, new ContentDouble(kvp.Value));
    }

    /// <summary>
    /// Same order as GetContentDictionaryInSingleCurrencyCase, with every currency figure typed as
    /// Double.
    /// </summary>
    internal IEnumerable<KeyValuePair<Key, ContentType>> GetKeyContentTypeEnumeration()
    {
        foreach (var d in contentDictionary)
            yield return new KeyValuePair<Key, ContentType>(d.Key, d.Value.ContentType);
        foreach (var s in currencyFigureDict)
            foreach (var kvp in s.Value)
                yield return new KeyValuePair<Key, ContentType>(kvp.Key, ContentType.Double);
    }

    /// <summary>
    /// Because GetNPV should not return any key frame diagnostics.
    /// </summary>
    internal Dictionary<Key, IContent> GetDrilldownDictionary()
    {
        // Returns a new dictionary with only contents suitable for drilldown; currency figures are
        // left out.
        Dictionary<Key, IContent> retDict = new Dictionary<Key, IContent>();
        foreach (var d in contentDictionary)
        {
            if (d.Value.ContentType.IsSuitableForDrilldown())
                retDict.Add(d.Key, d.Value);
        }
        return retDict;
    }

    /// <summary>
    /// Uses the indexer, so existing keys are overwritten instead of throwing.
    /// </summary>
    internal void SetDrillDownDictionary(Dictionary<Key, IContent> dict)
    {
        foreach (var d in dict)
        {
            contentDictionary[d.Key] = d.Value;
        }
    }
    #endregion

    #region Static - load from DB & operator *

    /// <summary>
    /// Both operand orders delegate to the subclass's Clone.
    /// </summary>
    public static Trade operator *(double factor, Trade t) => t.Clone(factor);

    public static Trade operator *(Trade t, double factor) => t.Clone(factor);

    /// <summary>
    /// Loads the trades of the reference date from the database, together with their drilldown contents and figures.
    /// </summary>
    public static List<Trade> GetTrades(Databases.Database db, Date referenceDate)
    {
        List<Trade> tradeList = new List<Trade>();
        string sql_command =
                @"SELECT 
                            TRADE_TYPE, T.PRIVARA_ID, SYSTEM_ID, FUND_ID, PORTFOLIO_ID, ASSET_ID, TRADE_ID, TRADE_DATE_ID,
                            COALESCE(TRADE_DETAIL_ID, TRADE_DATE_ID) AS DETAIL_ID,  
                            DRILLDOWN, 
                            DD_ID
                        FROM BUS_TRADE T
                        INNER JOIN BUS_TRADE_ID I on I.PRIVARA_ID = T.PRIVARA_ID
                        WHERE T.DATE=@D";
        string sql_figure_command =
            @"SELECT NAME, CURRENCY, VALUE FROM BUS_TRADE_FIGURE WHERE TRADE_DATE_ID=@ID";

        string sql_dd_command =
            @"SELECT DRILLDOWN FROM BUS_DRILLDOWN WHERE DD_ID=@DD";


        using (Command command = db.CreateCommand(sql_command))
        {
            Parameter d = command.CreateAndAddParameter(ContentType.Date, "@D");
            d.Set(referenceDate);

            using (DataReader dataReader = command.ExecuteReader())
            {
                using (Command figureCommand = db.CreateCommand(sql_figure_command))
                {
                    Parameter tradeDateId = figureCommand.CreateAndAddParameter(ContentType.AutoIndex, "@ID");
                    using (Command drilldownCommand = db.CreateCommand(sql_dd_command))
                    {
                        Parameter dd = drilldownCommand.CreateAndAddParameter(ContentType.AutoIndex, "@DD");
                        while (dataReader.Read())
                        {
                            try
                            {
                                var t = CreateTrade(Parser.ParseEnum<TradeType>(dataReader.GetString(0)));
                                t.ReferenceDate = referenceDate;
                                // The entity is named from the database object's string form.
                                t.EntityID = db.ToString();

                                t.PRIVARA_ID = dataReader.GetInt(1);
                                t.SystemID = dataReader.GetString(2);
                                t.FundID = dataReader.GetString(3);
                                t.PortfolioID = dataReader.GetString(4);
                                t.AssetID = dataReader.GetString(5);
                                t.TradeID = dataReader.GetString(6);
                                t.TradeDateID = dataReader.GetLong(7);
                                t.DetailID = dataReader.GetLong(8);

                                // Inline drilldown JSON is used when present; otherwise DD_ID is
                                // looked up and only the first matching row is read.
                                if (dataReader.IsNull(9))     // DRILLDOWN
                                {
                                    if (!dataReader.IsNull(10))     // DD_ID
                                    {
                                        dd.Set(dataReader.GetLong(10));
                                        using (DataReader ddReader = drilldownCommand.ExecuteReader())
                                        {
                                            if (ddReader.Read())
                                                t.AddDictionary(ddReader.GetString(0));
                                        }
                                    }
                                }
                                else
                                {
                                    t.AddDictionary(dataReader.GetString(9));
                                }
                                // Details load before figures, so figures are added after anything
                                // LoadDetails puts in the dictionaries.
                                t.LoadDetails(db);

                                tradeDateId.Set(t.TradeDateID);

                                using (DataReader r = figureCommand.ExecuteReader())
                                {
                                    while (r.Read())
                                        t.AddFigure(r.GetString(0), r.GetString(1), r.GetDouble(2));
                                    // A trade is added only after its figures are read, so a
                                    // failing row leaves no half-built trade in the list.
                                    tradeList.Add(t);
                                }
                            }
                            catch (Exception ex)
                            {
                                PRIVARAApplication.Message($"{referenceDate} : " + ex.Message);
                            }
                        }
                        return tradeList;
                    }
                }
            }
        }
    }


    /// <summary>
    /// Copy a trade (with no NPV)
    /// </summary>
    internal abstract Trade Clone(double factor);

    public static Dictionary<int, Trade> GetTrades(Date firstDate, Date referenceDate)
    {
        throw new NotImplementedException("GetTrades for P&L is not implemented!");
    }

    #endregion

    #region Static - Figure currency handling

    /// <summary>
    /// Maps each trade type to its subclass. Unknown raises ArgumentException, several types raise
    /// NotImplementedException, and unlisted values raise SwitchException.
    /// </summary>
    private static Trade CreateTrade(TradeType tradeType)
    {
        switch (tradeType)
        {
            case TradeType.Unknown:
                throw new System.ArgumentException(PRIVARARes.ErrorUnknownTradeType);
            case TradeType.Cash:
                return new CashTrade();
            case TradeType.CashFlow:
                return new CashFlowTrade();
            case TradeType.CashAccount:
                return new CashAccountTrade();

            case TradeType.MoneyMarket:
                return new MoneyMarketTrade();
            case TradeType.Loan:
                return new LoanTrade();
            case TradeType.CDS:
                throw new NotImplementedException("TradeType CDS is not implemented yet!");
            case TradeType.Repo:
                throw new NotImplementedException("TradeType Repo is not implemented yet!");

            case TradeType.Bond:
                return new BondTrade();

            case TradeType.Swap:
                return new SwapTrade();
            case TradeType.CapFloor:
                throw new NotImplementedException("TradeType CapFloor is not implemented yet!");
            case TradeType.Swaption:
                throw new NotImplementedException("TradeType Swaption is not implemented yet!");
            case TradeType.FRA:
                throw new NotImplementedException("TradeType FRA is not implemented yet!");

            case TradeType.Equity:
                return new EquityTrade();
            case TradeType.FundShare:
                return new FundShareTrade();
            case TradeType.FXSpot:
                throw new NotImplementedException("TradeType FXSpot is not implemented yet!");
            case TradeType.FXSwap:
                throw new NotImplementedException("TradeType FXSwap is not implemented yet!");

            case TradeType.Fund:
                throw new NotImplementedException("TradeType Fund is not implemented yet!");

            default:
                throw new SwitchException(typeof(TradeType), tradeType.ToString());
        }
    }

    #endregion

    #region Dictionary
    /// <summary>
    /// Null or null-valued contents are dropped silently; a duplicate key throws from
    /// Dictionary.Add.
    /// </summary>
    internal void AddDictionary(Key key, IContent content)
    {
        if (content == null || content.IsNull)
            return;
        contentDictionary.Add(key, content);
    }

    /// <summary>
    /// Adds json serialized string of a dictionary into the the common dictionary
    /// </summary>
    private void AddDictionary(string jsonString)
    {
        // Each parsed pair goes through AddDictionary, so null contents are skipped there too.
        foreach (var kvp in new DrillDownDictionary(jsonString))
        {
            AddDictionary(kvp.Key, kvp.Value);
        }
    }

    /// <summary>
    /// A currency that is empty, or empty after trimming, stores the figure as plain double
    /// content; otherwise, for example, " eur " becomes "EUR". A second figure with the same key in
    /// one currency throws.
    /// </summary>
    internal void AddFigure(string figureKey, string currency, double figureValue)
    {
        Key key = Key.New(figureKey);
        if (string.IsNullOrEmpty(currency))
        {
            AddDictionary(key, new ContentDouble(figureValue));
            return; ;
        }

        currency = currency.Trim().ToUpperInvariant();

        if (string.IsNullOrEmpty(currency))
        {
            AddDictionary(key, new ContentDouble(figureValue));
            return; ;
        }

        if (currencyFigureDict.TryGetValue(currency, out Dictionary<Key, double>? dictionary))
        {
            dictionary.Add(key, figureValue);
        }
        else
        {
            // The first figure of a currency creates its inner dictionary.
            dictionary = new Dictionary<Key, double>();
            dictionary.Add(key, figureValue);
            currencyFigureDict.Add(currency, dictionary);
        }
    }
    #endregion
    public abstract IEnumerator<ICashFlow> GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    /// <summary>
    /// Called by GetTrades after identifiers and drilldown content are set.
    /// </summary>
    protected abstract void LoadDetails(Database db);

    internal abstract double GetNPV(MarketDataContainer marketData);

    public abstract double TradeStatusQuantity { get; }
}
