using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

using PRIVARA.Config;
using PRIVARA.Databases;

namespace PRIVARA.Core;

internal interface IXML
{
    /// <summary>
    /// Process parsers for each datatype here according to the given element
    /// Only clear existing information that is represented by XML 
    /// </summary>
    void FromXML(XmlElement element);

    /// <summary>
    /// Create XML tags for all fields and return this as a string
    /// </summary>
    void ToXML(XMLBuilder xmlBuilder);
}

internal interface ICashFlow
{
    /// <summary>
    /// Every cash flow carries its own currency. A trade leg also declares one through
    /// ISingleCurrencyTrade.
    /// </summary>
    string Currency { get; }

    CashFlowType FlowType { get; }

    Date FlowDate { get; }

    double FlowAmount { get; }

    /// <summary>
    /// Clones the cash flow with the factor multiplied to the amount.
    /// </summary>
    ICashFlow Clone(double factor);
}

internal interface ISingleCurrencyTrade
{
    string Currency { get; }
}

internal interface IMaturingTrade
{
    Date Maturity { get; }
}

internal interface IInterestTrade : IMaturingTrade
{
    internal Tuple<double, double, double, double> GetNpvBpvDurationConvexity(MarketDataContainer marketData);

    internal List<Tuple<string, Tenor, double>> GetDetailBPV(MarketDataContainer marketData, List<Tenor> optionalTenorList);

    /// <summary>
    /// Each leg is an ITradeLeg, which extends IInterestTrade, so a leg also has a Maturity,
    /// valuation methods and its own Legs.
    /// </summary>
    internal IEnumerable<ITradeLeg> Legs { get; }
}

/// <summary>
/// A leg of an interest trade: cash flows of one currency.
/// </summary>
internal interface ITradeLeg : IInterestTrade, ISingleCurrencyTrade, IEnumerable<ICashFlow>
{
}

internal interface ISpreadTrade
{
    double CreditSpread { get; set; }
    /// <summary>
    /// Calculates the constant credit spread that results in the given dirty price
    /// </summary>
    double GetImpliedSpread(double dirtyPrice, MarketDataContainer marketData);
    /// <summary>
    /// Calculates the change in dirty price if the credit spread was increased by one basis point.
    /// </summary>
    double GetSpreadBPV(MarketDataContainer marketData);
}

internal interface IExpression
{
    ExpressionType ReturnType { get; }

    object Evaluate(IExpressionValueProvider provider);

    /// <summary>
    /// Writes a (reparseable) textual description of the expression to the string builder
    /// </summary>
    void ToString(StringBuilder builder);

    /// <summary>
    /// Adds all required keys of this expression to the given hashSet
    /// </summary>
    void GetRequiredKeys(HashSet<Key> hashSet);
}

internal interface IExpressionValueProvider
{
    object GetExpressionValue(Key key);
}

internal interface IDTDElementNode
{
    internal DTDElement DTDElement { get; }

    internal void Reset();

    internal bool Next();

    internal IDTDElementNode ResetedClone();

    internal void InternalCheckAndOptimize(IDTDElementNode parent);
}

/// <summary>
/// Basic interface for content with respect to ContentClassEnum as well as a null state...<para/>
/// This interface is somehow tied to the definition of instances in Databases.ContentFactory.
/// Implementing further content classes may thus be tricky. <para/>
/// CompareTo should at least compare the expression value if possible.
/// </summary>
internal interface IContent : IComparable, IFormattable
{
    ContentType ContentType { get; }

    object ExpressionValue { get; }

    bool IsNull { get; }

    /// <summary>
    /// Datatype specific conversion to a double value
    /// </summary>
    double? ToDouble();

    /// <summary>
    /// Returns an object that is suitable for excel export.
    /// Must not return a valid object for item.IsNull.
    /// Must only return value types that are understood by Excel.
    /// As Excel does not understand enums or any other derived value type, we will only return
    /// native int values instead of enums or even a string.
    /// </summary>
    object ExcelValue();
}

internal interface IAggregation
{
    /// <summary>
    /// Result is an IContent, so a result without a value is reported through IsNull rather than
    /// null.
    /// </summary>
    IContent Result { get; }
    void Clear();
    void Add(IContent content);
    string ToString();
}

/// <summary>
/// Implements a specialized state space interface which does not add behavior but
/// allows specialized aggregations to signalize that no more aggregations are necessary
/// </summary>
internal interface IAggregationDone : IAggregation
{
    /// <summary>
    /// Lets a caller stop calling Add once true. IAggregationDone adds nothing else to
    /// IAggregation.
    /// </summary>
    bool Done { get; }
}

/// <summary>
/// Marks an aggregation whose partial results may be aggregated again (the results of the children of a node)
/// </summary>
internal interface IAssociativeAggregation : IAggregation
{
}
