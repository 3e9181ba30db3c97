/*
 * Removes the column at a configuration index from the configuration, the report table and the
 * wizard, and puts the same column object back at that index on Undo.
 */
using System.Windows.Forms;

namespace PRIVARA.Reporting
{
    //Column Removal
    internal class ReportCommandRemoveColumn : ReportCommand
    {
        /// <summary>
        /// Read from the configuration on the first Execute only, then kept for every later Undo
        /// and redo.
        /// </summary>
        ReportingColumn deletedColumn;
        internal int IndexToDelete { get; }

        internal ReportCommandRemoveColumn(int indexToDelete)
        {
            IndexToDelete = indexToDelete;
            deletedColumn = null;
        }
        /// <summary>
        /// Index 0 and negative indices are never removed.
        /// </summary>
        public override bool IsNoOperation() => IndexToDelete < 1;
        public override void Execute()
        {
            if (!IsNoOperation())
            {
                if (deletedColumn == null)
                    deletedColumn = ReportTabPage.CurrentConfig.ColumnCollection[IndexToDelete];
                ReportTabPage.CurrentConfig.ColumnCollection.Remove(IndexToDelete);
                // The table column is found by its DisplayIndex matching the configuration index,
                // not by its position in Columns.
                for (int i = 0; i < ReportTabPage.ReportTable.Columns.Count; i++)
                {
                    if (ReportTabPage.ReportTable.Columns[i].DisplayIndex == IndexToDelete)
                    {
                        ReportTabPage.ReportTable.Columns.RemoveAt(i);
                        break;
                    }
                }
                var wiz = ReportTabPage.WizardWindow;
                if (wiz != null)
                {
                    wiz.WizardColumns.Controls.RemoveAt(IndexToDelete);
                    // After the removal, the selection moves to whatever panel now sits at that
                    // index.
                    wiz.WizardColumns.SetSelectedIndex(IndexToDelete);
                }
            }
        }
        public override void Undo()
        {
            if (!IsNoOperation())
            {
                // Configuration, table and wizard are restored in the same order Execute removed
                // them, each at IndexToDelete, using the column captured by an earlier Execute.
                ReportTabPage.CurrentConfig.ColumnCollection.Insert(IndexToDelete, deletedColumn);
                ReportTabPage.ColumnOrderTracker.Enabled = false;
                ReportTabPage.ReportTable.Insert(IndexToDelete, deletedColumn);
                ReportTabPage.ColumnOrderTracker.Enabled = true;
                var wiz = ReportTabPage.WizardWindow;
                if (wiz != null)
                {
                    var panel = new WizardColumnPanel(deletedColumn, ReportTabPage);
                    wiz.WizardColumns.Controls.Add(panel);
                    wiz.WizardColumns.Controls.SetChildIndex(panel, IndexToDelete);
                    wiz.WizardColumns.SetSelectedIndex(IndexToDelete);
                }
            }
        }
    }
}
