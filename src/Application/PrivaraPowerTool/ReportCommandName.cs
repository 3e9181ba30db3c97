/*
 * Renames a column as an undoable command, taking the old name from the column and the new name
 * from the text box's current text when the command is built.
 */
using System;
using PRIVARA.Core;
using PRIVARA.GUI;

namespace PRIVARA.Reporting
{
    internal class ReportCommandNameChanged : ReportCommand
    {
        readonly string oldName;
        readonly string newName;
        readonly SetableTextBox textBox;
        readonly ReportingColumn column;

        internal ReportCommandNameChanged(ReportingColumn column, SetableTextBox textBox)
        {
            this.oldName = column.ToString();
            this.newName = textBox.Text;
            this.textBox = textBox;
            this.column = column;
        }
        /// <summary>
        /// Case-sensitive comparison; any difference, even in case alone, counts as a rename.
        /// </summary>
        public override bool IsNoOperation() => oldName.Equals(newName);
        public override void Execute() => SetName(newName);
        public override void Undo() => SetName(oldName);

        private void SetName(string name)
        {
            textBox.SetText(name);

            // A tree column's name is shown as the table's root text; other columns rename their
            // key and the first grid column whose Tag is the column, with date variables in the
            // header resolved from that key's date.
            if (column.ColumnType == ColumnType.TreeColumn)
                ReportTabPage.ReportTable.SetRootText(name);
            else
            {
                column.Key.SetName(name);
                foreach (System.Windows.Forms.DataGridViewColumn DGColumn in ReportTabPage.ReportTable.Columns)
                {
                    if (DGColumn.Tag == column)
                    {
                        DGColumn.HeaderText = name.ReplaceDateVariables(ReportTabPage.ReportTable.data.GetDate(column.Key));
                        break;
                    }
                }
            }
        }
    }
}
