/*
 * Records a change to a weighted-average column's expression and weight so it can be applied and
 * reverted; old values are read from the column at construction, and each application writes both
 * together.
 */
using System;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandWeightedAverageFormulasChanged : ReportCommand
    {
        readonly Expression oldExpression;
        readonly Expression newExpression;
        readonly Expression oldWeight;
        readonly Expression newWeight;
        readonly bool isNoOperation;
        readonly WeightedAvgReportingColumn weightedAvgReportingColumn;

        internal ReportCommandWeightedAverageFormulasChanged(WeightedAvgReportingColumn weightedAvgReportingColumn, Expression newExpression, Expression newWeight)
        {
            this.weightedAvgReportingColumn = weightedAvgReportingColumn;
            this.newExpression = newExpression;
            this.newWeight = newWeight;
            oldExpression = weightedAvgReportingColumn.Expression;
            oldWeight = weightedAvgReportingColumn.Weight;
            // Expressions are compared with ==, then checked for exactly one null, then compared
            // by ToString text.
            if (oldExpression == newExpression)
                isNoOperation = true;
            else if (oldExpression == null || newExpression == null)
                isNoOperation = false;
            else
                isNoOperation = string.Equals(oldExpression.ToString(), newExpression.ToString());

            // Weights are only checked when the expressions match, so the command is a no-op only
            // if both agree; e.g. unchanged expression text with weight text going from w to v
            // makes it a change.
            if (isNoOperation && oldWeight != newWeight)
            {
                if (oldWeight == null || newWeight == null)
                    isNoOperation = false;
                else
                    isNoOperation = string.Equals(oldWeight.ToString(), newWeight.ToString());
            }
        }
        public override bool IsNoOperation() => isNoOperation;
        public override void Execute()
        {
            if (!isNoOperation)
                Set(newExpression, newWeight);
        }

        public override void Undo()
        {
            if (!IsNoOperation())
                Set(oldExpression, oldWeight);
        }
        /// <summary>
        /// Both properties are assigned before the single recalculation request.
        /// </summary>
        private void Set(Expression expression, Expression weight)
        {
            weightedAvgReportingColumn.Expression = expression;
            weightedAvgReportingColumn.Weight = weight;
            ReportTabPage.ReportTable.OnCalculationChanged(weightedAvgReportingColumn);
        }
    }
}
