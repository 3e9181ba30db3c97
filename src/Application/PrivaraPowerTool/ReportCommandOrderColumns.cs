/*
 * Moves a column from one position to another in the configuration and mirrors the move in the
 * report table and wizard; Undo moves it back with the indices reversed, e.g. from 5 to 2 after a
 * move from 2 to 5.
 */
using System.Windows.Forms;

namespace PRIVARA.Reporting
{
    internal class ReportCommandOrderColumns : ReportCommand
    {
        /// <summary>
        /// The view that already moved the column itself is skipped on the first Execute; clearing
        /// it afterwards makes Undo and redo update every view.
        /// </summary>
        object InitialCaller;
        internal int FromIndex { get; }
        internal int ToIndex { get; }

        public ReportCommandOrderColumns(int fromIndex, int toIndex, object initialCaller)
        {
            FromIndex = fromIndex;
            ToIndex = toIndex;
            InitialCaller = initialCaller;
        }
        public override void Execute()
        {
            if (FromIndex != ToIndex)
            {
                Swap(FromIndex, ToIndex);
                InitialCaller = null;
            }
        }
        public override bool IsNoOperation() => FromIndex == ToIndex;
        public override void Undo()
        {
            if (FromIndex != ToIndex)
                Swap(ToIndex, FromIndex);
        }
        void Swap(int i, int j)
        {
            ReportTabPage.CurrentConfig.ColumnCollection.MoveColumn(i, j);
            if (ReportTabPage.ReportTable != InitialCaller)
                ReportTabPage.ReportTable.OrderColumnsAsConfigured();
            if (ReportTabPage.WizardWindow != null && ReportTabPage.WizardWindow != InitialCaller)
            {
                var panels = ReportTabPage.WizardWindow.WizardColumns.Controls;
                if (panels != null)
                {
                    panels.SetChildIndex(panels[i], j);
                    ReportTabPage.WizardWindow.WizardColumns.SetSelectedIndex(j);
                }
            }
        }
    }
}
