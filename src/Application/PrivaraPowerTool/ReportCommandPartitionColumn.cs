/*
 * Replaces a partition column object with another everywhere it is shown, and back again on Undo;
 * the configuration, wizard panels and report table are updated in that order.
 */
namespace PRIVARA.Reporting
{
    internal class ReportCommandPartitionColumnChanged : ReportCommand
    {
        readonly PartitionColumn oldPartitionColumn;
        readonly PartitionColumn newPartitionColumn;
        readonly bool isNoOperation;

        internal ReportCommandPartitionColumnChanged(PartitionColumn oldPartitionColumn, PartitionColumn newPartitionColumn)
        {
            this.oldPartitionColumn = oldPartitionColumn;
            this.newPartitionColumn = newPartitionColumn;
            // Decided once, by the columns' Equals.
            isNoOperation = oldPartitionColumn.Equals(newPartitionColumn);
        }
        public override bool IsNoOperation() => isNoOperation;
        public override void Execute() => Replace(oldPartitionColumn, newPartitionColumn);
        public override void Undo() => Replace(newPartitionColumn, oldPartitionColumn);
        
        void Replace(PartitionColumn oldPartitionColumn, PartitionColumn newPartitionColumn)
        {
            ReportTabPage.CurrentConfig.ColumnCollection.Replace(oldPartitionColumn, newPartitionColumn);
            var wiz = ReportTabPage.WizardWindow;
            if (wiz != null)
            {
                var panels = wiz.WizardColumns.Controls;
                // Walks the wizard panels to find the one bound to the old column by reference; if
                // none matches, the wizard is left as it is.
                for (int i = 0; i < panels.Count; i++)
                {
                    if (panels[i] is WizardColumnPanel panel && ReferenceEquals(panel.ReportingColumn, oldPartitionColumn))
                    {
                        var newpanel = new WizardColumnPanel(newPartitionColumn, ReportTabPage);
                        // The replacement panel is appended and then moved to index i, so it takes
                        // the removed panel's position.
                        panels.RemoveAt(i);
                        panels.Add(newpanel);
                        panels.SetChildIndex(newpanel, i);
                        break;
                    }
                }
            }
            ReportTabPage.ReportTable.Replace(oldPartitionColumn, newPartitionColumn);
        }
    }
}
