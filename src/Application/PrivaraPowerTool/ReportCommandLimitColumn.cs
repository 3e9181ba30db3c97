/*
 * Swaps one limit column object for another across the configuration, the open wizard and the
 * report table, and swaps back on Undo; whether the two are equal is decided once by Equals.
 */
namespace PRIVARA.Reporting
{
    internal class ReportCommandLimitColumnChanged : ReportCommand
    {
        readonly LimitReportingColumn oldLimitColumn;
        readonly LimitReportingColumn newLimitColumn;
        readonly bool isNoOperation;

        internal ReportCommandLimitColumnChanged(LimitReportingColumn oldLimitColumn, LimitReportingColumn newLimitColumn)
        {
            this.oldLimitColumn = oldLimitColumn;
            this.newLimitColumn = newLimitColumn;
            isNoOperation = oldLimitColumn.Equals(newLimitColumn);
        }
        public override bool IsNoOperation() => isNoOperation;
        public override void Execute() => Replace(oldLimitColumn, newLimitColumn);
        public override void Undo() => Replace(newLimitColumn, oldLimitColumn);
        void Replace(LimitReportingColumn oldLimitColumn, LimitReportingColumn newLimitColumn)
        {
            ReportTabPage.CurrentConfig.ColumnCollection.Replace(oldLimitColumn, newLimitColumn);
            var wiz = ReportTabPage.WizardWindow;
            // With no wizard window open, only the configuration and the table change.
            if (wiz != null)
            {
                var panels = wiz.WizardColumns.Controls;
                for (int i = 0; i < panels.Count; i++)
                {
                    // Panels are matched to the old column by reference; only the first match is
                    // replaced.
                    if (panels[i] is WizardColumnPanel panel && ReferenceEquals(panel.ReportingColumn, oldLimitColumn))
                    {
                        var newpanel = new WizardColumnPanel(newLimitColumn, ReportTabPage);
                        // Controls.Add appends at the end, so SetChildIndex moves the new panel
                        // back to the slot of the removed one and keeps the wizard order.
                        panels.RemoveAt(i);
                        panels.Add(newpanel);
                        panels.SetChildIndex(newpanel, i);
                        break;
                    }
                }
            }
            ReportTabPage.ReportTable.Replace(oldLimitColumn, newLimitColumn);
        }
    }
}
