/*
 * Undoable command that sorts the report tree by one column. The constructor records the table's
 * current root and sort state, and derives the new state from the chosen column and the leaf-only
 * flag. The first Execute sorts the result of oldRoot.CloneTree() rather than oldRoot itself and
 * caches it. Every Execute then installs that tree and the new state in the table, and Undo
 * reinstalls the recorded root and state. If the derived state is null, nothing is touched.
 */
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.GUI;

namespace PRIVARA.Reporting
{
    internal class ReportCommandSort : ReportCommand
    {
        private ReportNode newRoot;
        private readonly ReportNode oldRoot;
        private readonly SortState oldSortState;
        private readonly SortState newSortState;

        public ReportCommandSort(ReportTable reportTable, DataGridViewColumn sortCol, bool leafOnly)
        {
            oldRoot = reportTable.Root;
            oldSortState = new SortState(reportTable.SortState);
            newSortState = new SortState(oldSortState);
            newSortState.SetSortedColumn(sortCol, leafOnly);
        }

        public override void Execute()
        {
            if (!IsNoOperation())
            {
                if (newRoot == null)
                {
                    newRoot = oldRoot.CloneTree();
                    // Ascending order sorts directly. LeafOnly limits the sort to the leaves,
                    // otherwise the whole tree is sorted.
                    if (newSortState.SortOrder == SortOrder.Ascending)
                    {
                        if (newSortState.LeafOnly)
                            newRoot.SortLeafs(newSortState.NodeIndex);
                        else
                            newRoot.SortTree(newSortState.NodeIndex);
                    }
                    else
                    {
                        // Descending order is produced by wrapping the ascending sort in two
                        // reversals. The last reversal turns the ascending result into descending
                        // order.
                        if (newSortState.LeafOnly)
                        {
                            newRoot.ReverseLeafs();
                            newRoot.SortLeafs(newSortState.NodeIndex);
                            newRoot.ReverseLeafs();
                        }
                        else
                        {
                            newRoot.ReverseTree();
                            newRoot.SortTree(newSortState.NodeIndex);
                            newRoot.ReverseTree();
                        }
                    }
                }
                ReportTabPage.ReportTable.SetSortState(newSortState);
                ReportTabPage.ReportTable.SetReportRoot(newRoot);
            }
        }

        public override bool IsNoOperation()
        {
            // When the derived sort state is null, both Execute and Undo leave the table's root
            // and sort state unchanged.
            return newSortState.IsNull;
        }

        public override void Undo()
        {
            if (!IsNoOperation())
            {
                ReportTabPage.ReportTable.SetSortState(oldSortState);
                ReportTabPage.ReportTable.SetReportRoot(oldRoot);
            }
        }
    }
}
