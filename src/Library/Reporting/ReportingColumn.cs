/*
 * Inserts a column at a configuration index into the configuration, the report table and an open
 * wizard, and takes it out of all three on Undo.
 */
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandInsertColumn : ReportCommand
    {
        readonly int index;
        readonly ReportingColumn column;
        internal ReportCommandInsertColumn(int index, ReportingColumn column)
        {
            this.index = index;
            this.column = column;
        }
        /// <summary>
        /// An index of 0 or below, or a null column, makes both Execute and Undo do nothing.
        /// </summary>
        public override bool IsNoOperation() => index < 1 || column == null;
        public override void Execute()
        {
            if (!IsNoOperation())
            {
                ReportTabPage.CurrentConfig.ColumnCollection.Insert(index, column);
                ReportTabPage.ColumnOrderTracker.Enabled = false;
                ReportTabPage.ReportTable.Insert(index, column);
                ReportTabPage.ColumnOrderTracker.Enabled = true;
                var wiz = ReportTabPage.WizardWindow;
                if (wiz != null)
                {
                    var panel = new WizardColumnPanel(column, ReportTabPage);
                    wiz.WizardColumns.Controls.Add(panel);
                    // Controls.Add appends, so the panel is moved to index to match its position
                    // in the configuration.
                    wiz.WizardColumns.Controls.SetChildIndex(panel, index);
                    wiz.WizardColumns.SetSelectedIndex(index);
                }
            }
        }
        public override void Undo()
        {
            if(!IsNoOperation())
            {
                // Undo removes the column from the configuration by reference, but from the table
                // by finding the column whose DisplayIndex equals index.
                ReportTabPage.CurrentConfig.ColumnCollection.Remove(column);
                ReportTabPage.ColumnOrderTracker.Enabled = false;
                for (int i = 0; i < ReportTabPage.ReportTable.Columns.Count; i++)
                {
                    if (ReportTabPage.ReportTable.Columns[i].DisplayIndex == index)
                    {
                        ReportTabPage.ReportTable.Columns.RemoveAt(i);
                        break;
                    }
                }
                ReportTabPage.ColumnOrderTracker.Enabled = true;
                var wiz = ReportTabPage.WizardWindow;
                if (wiz != null)
                {
                    wiz.WizardColumns.Controls.RemoveAt(index);
                    // Selection moves to the panel before the removed one; index is at least 1
                    // here, so that index is never negative.
                    wiz.WizardColumns.SetSelectedIndex(index - 1);
                }
            }
        }
    }
}
