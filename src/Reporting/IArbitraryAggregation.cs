/*
 * Exposes an internal, settable IAggregation from PRIVARA.Core that implementers read and replace.
 */
namespace PRIVARA.Reporting
{
    interface IArbitraryAggregation
    {
        internal PRIVARA.Core.IAggregation Aggregation { get; set; }
    }
}
