/*
 * Tracks a column's format string, entered in a text box, as an undoable command; consecutive
 * edits on one column can merge into a single command.
 */
using System;
using PRIVARA.Core;
using PRIVARA.GUI;

namespace PRIVARA.Reporting
{
    internal class ReportCommandFormatChanged : ReportCommand
    {
        readonly ReportingColumn column;
        readonly SetableTextBox textBox;
        readonly string oldFormat;
        readonly string newFormat;

        internal ReportCommandFormatChanged(ReportingColumn column, SetableTextBox textBox, string newFormat)
        {
            this.newFormat = newFormat;
            this.textBox = textBox;
            this.column = column;
            // Null when the column has no formatter yet.
            this.oldFormat = column.Formatter?.FormatString;
        }
        /// <summary>
        /// Merging a change from "0.00" to "0.0" with one from "0.0" to "0" gives a single change
        /// from "0.00" to "0", so one undo restores the format from before both.
        /// </summary>
        private ReportCommandFormatChanged(ReportCommandFormatChanged first, ReportCommandFormatChanged second)
        {
            ReportTabPage = first.ReportTabPage;
            this.column = first.column;
            this.textBox = first.textBox;
            this.oldFormat = first.oldFormat;
            this.newFormat = second.newFormat;
        }

        public override bool IsNoOperation() => column == null || string.Equals(oldFormat, newFormat);
        public override void Execute() => Set(newFormat);
        public override void Undo() => Set(oldFormat);
        /// <summary>
        /// Only a following format change on the same column instance merges; anything else returns
        /// null.
        /// </summary>
        public override ICommand Join(ICommand nextCommand)
        {
            if (nextCommand is ReportCommandFormatChanged next)
            {
                if (next.column == column)
                    return new ReportCommandFormatChanged(this, next);
            }
            return null;
        }
        /// <summary>
        /// Does nothing for a no-op, and only rewrites the text box when it shows a different
        /// value, before installing the new formatter.
        /// </summary>
        private void Set(string newValue)
        {
            if (!IsNoOperation())
            {
                if (!string.Equals(textBox.Text, newValue))
                    textBox.SetText(newValue);
                column.SetFormatter(ContentFormatter.GetContentFormatter(newValue), ReportTabPage.ReportTable);
            }
        }
    }
}
