/*
 * Records a replacement of a formula column's expression so it can be applied and reverted,
 * deciding at construction whether the new expression differs from the current one.
 */
using System;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandFormulaChanged : ReportCommand
    {
        readonly Expression oldExpression;
        readonly Expression newExpression;
        readonly bool isNoOperation;
        readonly FormulaReportingColumn formulaReportingColumn;
        /// <summary>
        /// Two nulls or one shared instance mean no change, exactly one null means a change,
        /// otherwise the expressions' ToString texts decide.
        /// </summary>
        ReportCommandFormulaChanged(Expression a, Expression b)
        {
            if (ReferenceEquals(a, b))
                isNoOperation = true;
            else if (a == null || b == null)
                isNoOperation = false;
            else
                isNoOperation = string.Equals(a.ToString(), b.ToString());
        }
        internal ReportCommandFormulaChanged(FormulaReportingColumn formulaReportingColumn, Expression newExpression)
            : this(formulaReportingColumn.Formula, newExpression)
        {
            // For a no-op the fields stay null; Execute and Undo check the flag before using them.
            if (!isNoOperation)
            {
                this.oldExpression = formulaReportingColumn.Formula;
                this.formulaReportingColumn = formulaReportingColumn;
                this.newExpression = newExpression;
            }
        }
        public override bool IsNoOperation() => isNoOperation;
        public override void Execute()
        {
            if (!isNoOperation)
                Set(newExpression);
        }

        public override void Undo()
        {
            if (!IsNoOperation())
                Set(oldExpression);
        }
        /// <summary>
        /// The table recalculates the column right after the formula is assigned.
        /// </summary>
        private void Set(Expression expression)
        {
            formulaReportingColumn.Formula = expression;
            ReportTabPage.ReportTable.OnCalculationChanged(formulaReportingColumn);
        }
    }
}
