/*
 * Shows or hides a column as an undoable command, keeping the checkbox and the report table in
 * step.
 */
namespace PRIVARA.Reporting
{
    internal class ReportCommandChangeVisible : ReportCommand
    {
        readonly ReportingColumn column;
        readonly System.Windows.Forms.CheckBox checkBox;
        readonly bool isVisible;

        internal ReportCommandChangeVisible(ReportingColumn column, System.Windows.Forms.CheckBox checkBox, bool isVisible)
        {
            this.isVisible = isVisible;
            this.checkBox = checkBox;
            this.column = column;
        }

        public override void Execute() => Set(isVisible);
        public override bool IsNoOperation() => column == null;
        /// <summary>
        /// Undo assumes the previous state was the opposite of isVisible.
        /// </summary>
        public override void Undo() => Set(!isVisible);

        private void Set(bool newValue)
        {
            if (!IsNoOperation())
            {
                column.IsVisible = newValue;
                // The checkbox is only written when it differs; the table then refreshes
                // visibility from the column flags.
                if (checkBox.Checked != newValue)
                    checkBox.Checked = newValue;
                ReportTabPage.ReportTable.UpdateColumnVisibility();
            }
        }
    }
}
