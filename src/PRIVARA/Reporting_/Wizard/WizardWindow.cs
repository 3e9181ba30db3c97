/*
 * Places the field list (Control1) and the scrollable column list (Control2) in one split view and
 * routes keyboard and menu actions to the column list. Bare Up and Down keys move the selection
 * through SetSelectedIndex. MoveUp and MoveDown reorder through ReportCommandOrderColumns and
 * never move a column into or out of slot 0.
 */
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.GUI;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting;

[DesignerCategory("")]
internal sealed class WizardWindow : SplitLayout, ICommandKeyReceiver
{
    internal ReportTabPage ReportTabPage { get; }

    internal WizardFields WizardFields { get; }

    internal WizardColumns WizardColumns { get; }

    internal WizardWindow(ReportTabPage reportTabPage, ReportData reportData, ColumnCollection currentConfigCollection) :
        base(Orientation.Vertical)
    {
        this.ReportTabPage = reportTabPage;
        SuspendLayout();
        WizardFields = new WizardFields(reportTabPage, reportData);
        WizardColumns = new WizardColumns(reportTabPage, currentConfigCollection);
        Control1 = WizardFields;
        Control2 = new ScrollLayout(WizardColumns);
        Enabled = true;
        Dock = DockStyle.Fill;
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        ResumeLayout();
    }

    public override System.Drawing.Size GetPreferredSize(System.Drawing.Size proposedSize)
    {
        var size1 = System.Drawing.Size.Empty;
        var size2 = System.Drawing.Size.Empty;
        // Adds the widths only of children that are ScrollLayouts, plus SplitWidth; the height is
        // passed through unchanged.
        if (Control1 is ScrollLayout layout1)
            size1 = layout1.GetPreferredSize(proposedSize);
        if (Control2 is ScrollLayout layout2)
            size2 = layout2.GetPreferredSize(proposedSize);
        return new Size(size1.Width + size2.Width + SplitWidth, proposedSize.Height);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Takes focus before the base mouse handling runs.
        Focus();
        base.OnMouseDown(e);
    }

    public bool ProcessCommandKey(Keys keyData)
    {
        // True only when no modifier bits are set, so Shift+Up or Ctrl+Down fall through and
        // return false.
        if ((keyData & Keys.KeyCode) == keyData)
        {
            var index = WizardColumns?.CurrentIndex ?? -1;
            if (index != -1)
            {
                switch (keyData)
                {
                    case Keys.Up:
                        WizardColumns!.SetSelectedIndex(index - 1);
                        return true;
                    case Keys.Down:
                        WizardColumns!.SetSelectedIndex(index + 1);
                        return true;
                }
            }
        }
        return false;
    }

    internal void MoveUp()
    {
        var index = WizardColumns?.CurrentIndex ?? -1;
        // Index 1 cannot move up because slot 0 is fixed.
        if (index > 1)
        {
            ReportTabPage.Execute(new ReportCommandOrderColumns(index, index - 1, null));
        }
    }

    internal void MoveDown()
    {
        var index = WizardColumns?.CurrentIndex ?? -1;
        // Needs a column after the current one and never moves slot 0.
        if (index > 0 && index < ReportTabPage.CurrentConfig!.ColumnCollection.Count - 1)
        {
            ReportTabPage.Execute(new ReportCommandOrderColumns(index, index + 1, null));
        }
    }

    internal void Delete()
    {
        WizardColumns!.DeleteCurrentPanel();
    }
}
