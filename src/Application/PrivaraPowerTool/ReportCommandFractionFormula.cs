/*
 * Records a replacement of a fraction column's expression as an undoable command, with the no-op
 * decision made once when the command is built.
 */
using System;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandFractionFormulaChanged : ReportCommand
    {
        readonly Expression oldExpression;
        readonly Expression newExpression;
        readonly bool isNoOperation;
        readonly FractionReportingColumn fractionReportingColumn;
        /// <summary>
        /// Decides the no-op flag: the same reference, including both null, is no change; exactly
        /// one null is a change; otherwise equal ToString text is no change.
        /// </summary>
        ReportCommandFractionFormulaChanged(Expression a, Expression b)
        {
            if (ReferenceEquals(a, b))
                isNoOperation = true;
            else if (a == null || b == null)
                isNoOperation = false;
            else
                isNoOperation = string.Equals(a.ToString(), b.ToString());
        }
        internal ReportCommandFractionFormulaChanged(FractionReportingColumn fractionReportingColumn, Expression newExpression)
            : this(fractionReportingColumn.Expression, newExpression)
        {
            // The column and expressions are kept only when something changes, so a no-op command
            // holds no column reference.
            if (!isNoOperation)
            {
                this.oldExpression = fractionReportingColumn.Expression;
                this.fractionReportingColumn = fractionReportingColumn;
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
        /// Execute and Undo both route through here, so every applied state is followed by a
        /// recalculation of the column.
        /// </summary>
        private void Set(Expression expression)
        {
            fractionReportingColumn.Expression = expression;
            ReportTabPage.ReportTable.OnCalculationChanged(fractionReportingColumn);
        }
    }
}
