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
        readonly bool isNoOperation;


        internal ReportCommandEvolutionColumnChanged(EvolutionReportingColumn evolutionColumn, Expression expression, Expression weight, bool fromToday)
        {
            this.evolutionColumn = evolutionColumn;
            this.newExpression = expression;
            this.newWeight = weight;
            this.newFromToday = fromToday;
            oldExpression = evolutionColumn.Expression;
            oldWeight = evolutionColumn.Weight;
            oldFromToday = evolutionColumn.FromToday;
            isNoOperation = newExpression?.ToString() == oldExpression?.ToString()
                          && newWeight?.ToString() == oldWeight?.ToString()
                          && newFromToday == oldFromToday;
        }

        public override bool IsNoOperation() => isNoOperation;
        public override void Execute()
        {
            if (!isNoOperation)
                Set(newExpression, newWeight, newFromToday);
        }

        public override void Undo()
        {
            if (!isNoOperation)
                Set(oldExpression, oldWeight, oldFromToday);
        }

        private void Set(Expression expression, Expression Weight, bool fromToday)
        {
            evolutionColumn.Expression = expression;
            evolutionColumn.Weight = Weight;
            evolutionColumn.FromToday = fromToday;
            ReportTabPage.ReportTable.OnCalculationChanged(evolutionColumn);
        }
    }
}
