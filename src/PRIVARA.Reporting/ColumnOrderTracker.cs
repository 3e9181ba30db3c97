/*
 * Watches a DataGridView and turns its display index changes into a single event that gives the
 * from and to positions of a moved column. It keeps the last display order seen, refreshed
 * whenever a column is added or removed. Each time a display index changes, it compares that
 * snapshot with the grid's current order. With Enabled off, the snapshot is still updated but no
 * event is raised.
 */
using System.Windows.Forms;

namespace PRIVARA.Reporting
{
    class ColumnOrderChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Display positions of the moved column before and after the move.
        /// </summary>
        internal int FromIndex;
        internal int ToIndex;

        internal ColumnOrderChangedEventArgs(int from, int to)
        {
            FromIndex = from;
            ToIndex = to;
        }
    }
    [System.Runtime.Versioning.SupportedOSPlatform("windows6.1")]
    internal class ColumnOrderTracker
    {
        private int[] oldDisplayIndex;
        private int[] newDisplayIndex;
        private int[] incDec;

        internal event EventHandler<ColumnOrderChangedEventArgs>? ColumnOrderChanged;

        internal bool Enabled { get; set; }

        internal ColumnOrderTracker(DataGridView dataGridView)
        {
            dataGridView.ColumnAdded += OnRefresh;
            dataGridView.ColumnRemoved += OnRefresh;
            dataGridView.ColumnDisplayIndexChanged += OnDisplayIndexChanged;

            Enabled = true;
            Refresh(dataGridView);
        }

        private void Refresh(DataGridView dataGridView)
        {
            int columnCount = dataGridView.Columns.Count;
            oldDisplayIndex = new int[columnCount];
            incDec = new int[columnCount];
            for (int i = 0; i < columnCount; i++)
            {
                oldDisplayIndex[i] = dataGridView.Columns[i].DisplayIndex;
            }
            newDisplayIndex = (int[])oldDisplayIndex.Clone();
        }

        private void OnRefresh(object? sender, DataGridViewColumnEventArgs e)
        {
            if (sender is DataGridView dataGridView)
            {   
                Refresh(dataGridView);
            }
        }

        private void OnDisplayIndexChanged(object? sender, DataGridViewColumnEventArgs e)
        {
            // read the display index of every column: Mono raises this event for the moved column only
            DataGridViewColumnCollection columns = e.Column.DataGridView.Columns;
            // incDec counts how many columns claim each display position. While a move is half
            // applied, two columns share a position, so the change is ignored until every position
            // is held exactly once.
            Array.Clear(incDec, 0, incDec.Length);
            for (int i = 0; i < columns.Count; i++)
            {
                newDisplayIndex[i] = columns[i].DisplayIndex;
                incDec[newDisplayIndex[i]]++;
            }
            if (Array.TrueForAll(incDec, count => count == 1))
            {
                if (Enabled)
                {
                    // reverseMap maps a column's old position to its new position. Moving the
                    // first of four columns to position 2 gives new indexes [2,0,1,3], and
                    // reverseMap is also [2,0,1,3].
                    int[] reverseMap = new int[oldDisplayIndex.Length];
                    for (int i = 0; i < oldDisplayIndex.Length; ++i)
                    {
                        reverseMap[oldDisplayIndex[i]] = newDisplayIndex[i];
                    }
                    Array.Copy(newDisplayIndex, oldDisplayIndex, newDisplayIndex.Length);
                    // startIndex is the first position that changed, and endIndex is the last one
                    // in the run of changed positions that follows it; in the example these are 0
                    // and 2.
                    int startIndex = 0;
                    while (startIndex < reverseMap.Length && reverseMap[startIndex] == startIndex)
                    {
                        startIndex++;
                    }
                    if (startIndex == reverseMap.Length)
                    {
                        return;
                    }
                    int endIndex = startIndex;
                    while (endIndex < reverseMap.Length && reverseMap[endIndex] != endIndex)
                    {
                        endIndex++;
                    }
                    --endIndex;
                    // If the column at startIndex went to endIndex, it moved right, and the event
                    // is (0, 2) in the example. Otherwise the column at endIndex moved left to
                    // startIndex.
                    if (reverseMap[startIndex] == endIndex)
                    {
                        ColumnOrderChanged!.Invoke(this, new(startIndex, endIndex));
                    }
                    else
                    {
                        ColumnOrderChanged!.Invoke(this, new(endIndex, startIndex));
                    }
                }
                else
                {
                    Array.Copy(newDisplayIndex, oldDisplayIndex, newDisplayIndex.Length);
                }
            }
        }
    }
}
