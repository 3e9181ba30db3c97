/*
 * Lists eight report column kinds; TreeColumn is zero and so the default value.
 */
namespace PRIVARA.Reporting
{
    internal enum ColumnType
    {
        TreeColumn,
        SimpleColumn,
        WeightedAvgColumn,
        FractionColumn,
        FormulaColumn,
        LimitColumn,
        EvolutionColumn,
        PartitionColumn
    }
}
