/*
 * Declares one internal member that takes a parent ReportNode and ReportData and returns nothing.
 */
namespace PRIVARA.Reporting
{
    interface IAggregateByParent
    {
        internal void AggregateByParent(ReportNode parent, ReportData data);
    }
}
