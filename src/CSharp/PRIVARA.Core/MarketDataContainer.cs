/*
 * Holds a snapshot of market data for one reference date and reporting currency. It contains yield
 * curves chosen by a curve-assignment configuration, EUR-based FX rates, and equity and fund-share
 * quotes, all loaded from the database in the constructor. Trades then ask it for forward and
 * discount curves by currency and tenor, and for prices and amounts converted into the reporting
 * currency. The maps are filled only by the constructor's loaders.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIVARA.Config;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
  internal sealed class MarketDataContainer
  {
    internal Date ReferenceDate { get; private set;}
    internal String ReportingCurrency { get; }

    //Dictionary that contains FX rates.
    private readonly FXPairDictionary<double> FXRates;
      
    //Dictionary contains forward curve for different currencies and tenors  
    private readonly CurrencyTenorDictionary<YieldCurve> ForwardCurveDictionary;
    //Dictionary contains discount curve for different currencies and tenors  
    private readonly CurrencyTenorDictionary<YieldCurve> DiscountCurveDictionary;
    private readonly Dictionary<String, Tuple<String, Double>> EquityQuoteDictionary;
    private readonly Dictionary<String, Tuple<String, Double>> FundShareQuoteDictionary;

    private readonly CurrencyTenorDictionary<CapFloorVola> CapFloorVolaDictionary; //Actually not implemented yet!!!
    private readonly CurrencyTenorDictionary<SwaptionVola> SwaptionVolaDictionary; //Actually not implemented yet!!!
    private readonly FXPairDictionary<FXVola> FXVolaDictionary; //Actually not implemented yet!!!
    private readonly Dictionary<String, EquityVola> EquityVolaDictionary; //Actually not implemented yet!!!

    /// <summary>
    /// Takes the reference date from PRIVARAGlobalSettings.
    /// </summary>
    internal MarketDataContainer(CurveAssignmentConfig curveAssignmentConfig, String currency): this(curveAssignmentConfig, PRIVARAGlobalSettings.ReferenceDate,currency)
    { }

    internal MarketDataContainer(CurveAssignmentConfig curveAssignmentConfig, Date refDate, String currency)
    {
      // ReferenceDate must be set before the loaders run, because each of them selects data for
      // this date.
      ReferenceDate = refDate;
      ReportingCurrency = currency;

      FXRates = new FXPairDictionary<double>();
      // Only EUR-to-currency rates are loaded, so the dictionary is given 1.0 for a currency
      // against itself and the reciprocal for a reversed pair.
      FXRates.Identity = 1.0;
      FXRates.Inverse = (double x) => 1.0 / x;
      ForwardCurveDictionary = new CurrencyTenorDictionary<YieldCurve>();
      DiscountCurveDictionary = new CurrencyTenorDictionary<YieldCurve>();
      EquityQuoteDictionary = new Dictionary<String, Tuple<String, double>>();
      FundShareQuoteDictionary = new Dictionary<String, Tuple<String, double>>();

      // Each loader fills its own map, so their relative order does not matter.
      LoadYieldCurves(curveAssignmentConfig);
      LoadFXRates();
      LoadEquityQuotes();
      LoadFundShareQuotes();
    }

    #region Moving forward, updating and all that
    /// <summary>
    /// Instead of constructing a new instance of the MarketDataContainer, we can use this method to move the MarketDataContainer to a different
    /// date.
    /// CURRENTLY: DISCOUNT RATE LOOKUP IS BY DATE OR TENORS. 
    /// </summary>
    /// <param name="newReferenceDate"></param>
    internal void MoveForward(Date newReferenceDate)
    {
      throw new NotImplementedException("MarketDataContainer.MoveForward is not implemented yet");
    }

    #endregion

    #region Yield curves
    internal YieldCurve GetForwardCurve(String currency, Tenor tenor)
    {
      // A null tenor returns null without a lookup; otherwise the currency-and-tenor key is
      // resolved by the CurrencyTenorDictionary.
      if (tenor.IsNull)
        return null; 
      return ForwardCurveDictionary[currency, tenor];
    }

    /// <summary>
    /// The trade argument is unused, and the lookup always uses the currency with a
    /// default-constructed Tenor. LoadYieldCurves stores discount curves only for assignments with
    /// a null tenor.
    /// </summary>
    internal YieldCurve GetDiscountCurve(String currency, Trade trade = null)
    {
      return DiscountCurveDictionary[currency, new Tenor()];
    }
    #endregion

    #region FX and quote conversion of risk
    /// <summary>
    /// The same currency returns the amount unchanged; otherwise the amount is multiplied by the
    /// currency-to-reporting rate, so 100 USD at a rate of 0.9 gives 90.
    /// </summary>
    internal double ConvertIntoReportingCurrency(String currency, double amount)
    {
      if (currency == this.ReportingCurrency)
        return amount;
      else 
        return amount * FXRates[currency, this.ReportingCurrency];
    }
    #endregion

    #region Retreiving quotes
    /// <summary>
    /// Get the price in reporting currency of a specific equity asset id
    /// </summary>
    /// <param name="AssetID"></param>
    /// <returns></returns>
    internal double GetEquityPrice(String AssetID)
    {
      // A found quote is converted from its own currency. A missing quote is reported and priced
      // at 0.0, so a zero result can mean either a zero price or no quote.
      Tuple<String, double> quote;
      if (EquityQuoteDictionary.TryGetValue(AssetID, out quote))
        return ConvertIntoReportingCurrency(quote.Item1,quote.Item2);
      PRIVARAApplication.Message(String.Format(PRIVARARes.WarningNoQuote, AssetID));
      return 0.0;
    }

    /// <summary>
    /// Get the price in reporting currency of a specific fund share id
    /// </summary>
    /// <param name="AssetID"></param>
    /// <returns></returns>
    internal double GetFundSharePrice(String AssetID)
    {
      // Same rule as GetEquityPrice, applied to the fund-share quotes.
      Tuple<String, double> quote;
      if (FundShareQuoteDictionary.TryGetValue(AssetID, out quote))
        return ConvertIntoReportingCurrency(quote.Item1, quote.Item2);
      PRIVARAApplication.Message(String.Format(PRIVARARes.WarningNoQuote, AssetID));
      return 0.0;
    }
    #endregion

    #region Vola services
    internal CapFloorVola GetCapFloorVola(string currency, Tenor tenor)
    {
      return null; // temporarily
    }

    internal SwaptionVola GetSwaptionVola(string currency, Tenor tenor)
    {
      return null; // temporarily
    }

    internal FXVola GetFXVola(string currency1, string currency2)
    {
      return null; // temporarily
    }

    internal EquityVola GetEquityVola(string assetId)
    {
      return null; // temporarily
    }
    #endregion

    #region Database IO and associated methods

    /// <summary>
    /// Each assignment is a tuple of currency, tenor and curve name. Names from both configs are
    /// merged in a set, so a curve used for both forward and discount is loaded once and the same
    /// YieldCurve instance goes into both maps.
    /// </summary>
    private void LoadYieldCurves(CurveAssignmentConfig curveAssignmentConfig)
    {
      // the yield curves getting read only once and the result is shared with discount and forward curve

      HashSet<string> curveNameSet = new HashSet<string>();

      foreach (var tuple in curveAssignmentConfig.ForwardCurveDictionary)
        curveNameSet.Add(tuple.Item3);

      foreach (var tuple in curveAssignmentConfig.DiscountCurveDictionary)
        curveNameSet.Add(tuple.Item3);

      var yieldCurves = new Dictionary<String, YieldCurve>();

      foreach (String curveName in curveNameSet)
        yieldCurves.Add(curveName, YieldCurve.LoadYieldCurve(curveName, ReferenceDate));

      //Inheritance: add forward curves 

      foreach (Tuple<String, Tenor, String> tuple in curveAssignmentConfig.ForwardCurveDictionary)
      {
        // A null tenor registers the curve as the currency-level entry; otherwise it is keyed by
        // currency and tenor.
        if(tuple.Item2.IsNull)
          ForwardCurveDictionary.Add(tuple.Item1, yieldCurves[tuple.Item3]);
        else
          ForwardCurveDictionary.Add(tuple.Item1, tuple.Item2, yieldCurves[tuple.Item3]);
      }

      //Inheritance: add discount curves

      foreach (Tuple<String, Tenor, String> tuple in curveAssignmentConfig.DiscountCurveDictionary)
      {
        // Discount assignments that carry a tenor are skipped, so only currency-level discount
        // curves exist.
        if (tuple.Item2.IsNull) // this is a valid curve
          DiscountCurveDictionary.Add(tuple.Item1, yieldCurves[tuple.Item3]);
      }
    }

    private void LoadFXRates()
    {
      // Each row is a rate from EUR to CURRENCY on the reference date; a currency without a row on
      // that date gets no rate.
      String sql = "SELECT CURRENCY, RATE FROM MD_FX_EUR WHERE DATE=@D";
      using (var cmd = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Date, "@D").Set(ReferenceDate);
        using (var reader = cmd.ExecuteReader())
        {
          while (reader.Read())
            FXRates.Add("EUR", reader.GetString(0), reader.GetDouble(1));
        }
      }
    }

    private void LoadEquityQuotes()
    {
      String sql = "SELECT ASSET_ID, CURRENCY, RATE FROM MD_EQ_QUOTE WHERE DATE=@D";
      using (var cmd = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Date, "@D").Set(ReferenceDate);
        using (var reader = cmd.ExecuteReader())
        {
          // Dictionary.Add throws if an ASSET_ID appears twice for the date; each entry keeps the
          // quote currency next to the rate for later conversion.
          while (reader.Read())
            EquityQuoteDictionary.Add(reader.GetString(0),new Tuple<string,double>( reader.GetString(1), reader.GetDouble(2)));
        }
      }
    }

    private void LoadFundShareQuotes()
    {
      String sql = "SELECT ASSET_ID, CURRENCY, RATE FROM MD_FS_QUOTE WHERE DATE=@D";
      using (var cmd = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql))
      {
        cmd.CreateAndAddParameter(ContentType.Date, "@D").Set(ReferenceDate);
        using (var reader = cmd.ExecuteReader())
        {
          // Same layout and duplicate rule as the equity quotes, read from MD_FS_QUOTE.
          while (reader.Read())
            FundShareQuoteDictionary.Add(reader.GetString(0), new Tuple<string, double>(reader.GetString(1), reader.GetDouble(2)));
        }
      }
    }

    #endregion

  }
}
