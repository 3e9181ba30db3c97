/*
 * Records a switch of a column's aggregation, picked in a combo box, so it can be applied and
 * reverted: the old aggregation comes from the column and the new one from the combo text, both
 * captured when the command is built.
 */
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandAggregationChanged : ReportCommand
    {
        readonly ReportingColumn column;
        readonly ComboBox aggCombo;
        readonly IAggregation oldAgg;
        readonly IAggregation newAgg;
        /// <summary>
        /// Columns without IArbitraryAggregation leave both aggregations null, which makes the
        /// command a no-op; otherwise the combo needs a selected item.
        /// </summary>
        internal ReportCommandAggregationChanged(ReportingColumn column, ComboBox aggCombo)
        {
            this.column = column;
            this.aggCombo = aggCombo;
            oldAgg = newAgg = null;
            if (column is IArbitraryAggregation arb)
            {
                oldAgg = arb.Aggregation;
                newAgg = AggregationFactory.Create(aggCombo.SelectedItem.ToString());
            }
        }
        public override bool IsNoOperation()
        {
            if (ReferenceEquals(oldAgg, newAgg))
                return true;
            if (oldAgg == null || newAgg == null)
                return true;
            // Aggregations of the same class count as equal, so a change only registers when the
            // class differs.
            if (oldAgg.GetType() == newAgg.GetType())
                return true;
            return false;
        }
        public override void Execute()
        {
            if (!IsNoOperation())
                Set(newAgg);
        }
        public override void Undo()
        {
            if (!IsNoOperation())
                Set(oldAgg);
        }
        private void Set(IAggregation newOne)
        {
            if (column is IArbitraryAggregation arb)
            {
                arb.Aggregation = newOne;
                aggCombo.SelectedItem = newOne.ToString();
                ReportTabPage.ReportTable.OnCalculationChanged(column);
            }
        }
    }
}
