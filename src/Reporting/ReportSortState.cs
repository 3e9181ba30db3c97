/*
 * Tracks which grid column a report is sorted by, in which direction, and whether only leaf rows
 * are sorted. SetSortedColumn follows header-click toggling: the same column flips direction, and
 * a new column starts ascending. IsReverseOf recognises two states that differ only in direction.
 */
using System.Windows.Forms;

namespace PRIVARA.Reporting
{
    internal sealed class SortState
    {
        // Sorting is not reversible, and will generate a new forward entry in the recovery file.
        internal DataGridViewColumn SortedColumn { get; private set; }
        internal SortOrder SortOrder { get; private set; }
        internal bool LeafOnly { get; private set; }
        /// <summary>
        /// Treated as unsorted when either the order is None or no column is set.
        /// </summary>
        internal bool IsNull => SortOrder == SortOrder.None || SortedColumn is null;
        /// <summary>
        /// -1 when there is no column or the column's Tag is not a ReportingColumn.
        /// </summary>
        internal int NodeIndex => (SortedColumn?.Tag as ReportingColumn)?.NodeIndex ?? -1;

// Konstruktorer
        internal SortState()
        {
            SortedColumn = null;
            SortOrder = SortOrder.None;
            LeafOnly = false;
        }

        internal SortState(SortState other)
        {
            SortedColumn = other.SortedColumn;
            SortOrder = other.SortOrder;
            LeafOnly = other.LeafOnly;
        }

        private SortState(DataGridViewColumn sortedColumn, SortOrder sortOrder, bool leafOnly)
        {
            SortedColumn = sortedColumn;
            SortOrder = sortOrder;
            LeafOnly = leafOnly;
        }

// Andra metoder

        internal bool IsReverseOf(SortState other)
        {
            // special case: the same column is clicked again, toggling between asc/desc. No recovery entry shall be written for none.
            return ReferenceEquals(SortedColumn, other.SortedColumn) &&
                LeafOnly == other.LeafOnly &&
                SortOrder != SortOrder.None &&
                other.SortOrder != SortOrder.None &&
                SortOrder != other.SortOrder &&
                SortedColumn.SortMode != DataGridViewColumnSortMode.NotSortable;
        }

        internal void SetSortedColumn(DataGridViewColumn sortedColumn, bool leafOnly)
        {
            // Columns are compared by reference. Clicking the same column twice gives Ascending,
            // then Descending, then Ascending.
            bool changed = !ReferenceEquals(SortedColumn, sortedColumn);
            if (!changed)
                SortOrder = Reverse(SortOrder);
            else
            {
                SortedColumn = sortedColumn;
                SortOrder = SortOrder.Ascending;
            }
            // LeafOnly is replaced even when only the direction toggles.
            LeafOnly = leafOnly;
        }

        private static SortOrder Reverse(SortOrder sortOrder)
        {
            switch (sortOrder)
            {
                case SortOrder.Ascending:
                    return SortOrder.Descending;
                case SortOrder.Descending:
                    return SortOrder.Ascending;
                default:
                    return SortOrder.None;
            }
        }
    }
}
