/*
 * Captures a change to an evolution column's expression, weight, FromToday flag and By key so it
 * can be applied and undone. Old values are read from the column at construction; Execute and Undo
 * each write a full set back and then request one recalculation.
 */
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandEvolutionColumnChanged : ReportCommand
    {
        readonly EvolutionReportingColumn evolutionColumn;
        readonly Expression newExpression;
        readonly Expression oldExpression;

        readonly Expression newWeight;
        readonly Expression oldWeight; 

        readonly bool newFromToday;
        readonly bool oldFromToday;

        readonly Key newBy;
        readonly Key oldBy;
        readonly bool isNoOperation;


        /// <summary>
        /// A null by keeps the column's current key, so callers can change the other settings
        /// without touching it.
        /// </summary>
        internal ReportCommandEvolutionColumnChanged(EvolutionReportingColumn evolutionColumn, Expression expression, Expression weight, bool fromToday, Key by)
        {
            this.evolutionColumn = evolutionColumn;
            this.newExpression = expression;
            this.newWeight = weight;
            this.newFromToday = fromToday;
            oldExpression = evolutionColumn.Expression;
            oldWeight = evolutionColumn.Weight;
            oldFromToday = evolutionColumn.FromToday;
            oldBy = evolutionColumn.By;
            newBy = by ?? oldBy;
            // Expressions are compared by ToString text, with two nulls counting as equal; a
            // change in any of the four values makes the command effective.
            isNoOperation = newExpression?.ToString() == oldExpression?.ToString()
                          && newWeight?.ToString() == oldWeight?.ToString()
                          && newFromToday == oldFromToday
                          && newBy == oldBy;
        }

        public override bool IsNoOperation() => isNoOperation;
        public override void Execute()
        {
            if (!isNoOperation)
                Set(newExpression, newWeight, newFromToday, newBy);
        }

        public override void Undo()
        {
            if (!isNoOperation)
                Set(oldExpression, oldWeight, oldFromToday, oldBy);
        }

        /// <summary>
        /// All four properties are set before OnCalculationChanged, so the table recalculates with
        /// the final values.
        /// </summary>
        private void Set(Expression expression, Expression Weight, bool fromToday, Key by)
        {
            evolutionColumn.Expression = expression;
            evolutionColumn.Weight = Weight;
            evolutionColumn.FromToday = fromToday;
            evolutionColumn.By = by;
            ReportTabPage.ReportTable.OnCalculationChanged(evolutionColumn);
        }
    }
}
