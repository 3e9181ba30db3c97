/*
 * Shows one WizardColumnPanel per report column, stacked vertically in collection order, and turns
 * user actions into report commands. Dropping a field Key inserts a cloned column, dropping a
 * panel reorders it, and the context menu adds a new typed column; each change goes through
 * ReportTabPage.Execute rather than touching the panels directly. CurrentIndex is the shared
 * cursor: SetSelectedIndex moves it, and insert, paste and delete all act relative to it. Slot 0
 * is protected, because drops that resolve below index 1 are ignored and deletion needs an index
 * above 0.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.GUI;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting;

/// <summary>
/// Panels are added in the same order as ColumnCollection, so a child index equals a column index;
/// DeleteCurrentPanel reads Controls and ColumnCollection at the same CurrentIndex on that basis.
/// </summary>
[DesignerCategory("")]
internal class WizardColumns : BarLayout
{
    private const int KEY_STATE_SHIFT = 4;

    /// <summary>
    /// Changed only by SetSelectedIndex. New columns are inserted at CurrentIndex + 1 and pasted
    /// ones at CurrentIndex.
    /// </summary>
    internal int CurrentIndex { get; private set; }

    internal ReportTabPage ReportTabPage { get; }

    internal ColumnCollection ColumnCollection { get; }

    internal WizardColumns(ReportTabPage reportTabPage, ColumnCollection collection) : base(Orientation.Vertical, ControlAlignment.Streched, ControlAlignment.Near)
    {
        this.ReportTabPage = reportTabPage;
        this.ColumnCollection = collection;
        SuspendLayout();
        Dock = DockStyle.Fill;
        CurrentIndex = 0;
        BackColor = System.Drawing.Color.White;
        TabStop = true;
        // Scales 20 logical pixels by DPI with integer math, e.g. 20 * 144 / 96 = 30 at 144 DPI.
        Margin = new Padding(20 * TRCGUI.DeviceDpi / 96);
        Padding = new Padding(5 * TRCGUI.DeviceDpi / 96);
        AllowDrop = true;
        foreach (ReportingColumn column in collection)
        {
            var columnPanel = new WizardColumnPanel(column, ReportTabPage);
            Controls.Add(columnPanel);
            // The panel for the tree column starts out selected.
            if (column.ColumnType == ColumnType.TreeColumn)
                columnPanel.OnSelect(this, EventArgs.Empty);
        }
        ResumeLayout();
    }

    /// <summary>
    /// Panels are accepted as a move and Keys as a copy; masking with AllowedEffect gives None when
    /// the source doesn't offer that effect.
    /// </summary>
    protected override void OnDragEnter(DragEventArgs dragEvent)
    {
        base.OnDragEnter(dragEvent);
        if (dragEvent.Data.GetDataPresent(typeof(WizardColumnPanel)))
        {
            dragEvent.Effect = DragDropEffects.Move & dragEvent.AllowedEffect;
        }
        else if (dragEvent.Data.GetDataPresent(typeof(Key)))
        {
            dragEvent.Effect = DragDropEffects.Copy & dragEvent.AllowedEffect;
        }
        else
        {
            dragEvent.Effect = DragDropEffects.None;
            return;
        }
    }

    protected override void OnDragDrop(DragEventArgs dragEvent)
    {
        base.OnDragDrop(dragEvent);
        // Matches FieldPanel drags, which offer only Copy; a source offering several effects fails
        // this exact comparison.
        if (dragEvent.AllowedEffect == DragDropEffects.Copy && dragEvent.Data.GetData(typeof(Key)) is Key key)
        {
            var localPoint = this.PointToClient(new System.Drawing.Point(dragEvent.X, dragEvent.Y));
            var columnIndex = GetColumnIndex(localPoint.Y);
            // Below 1 means the drop landed above the bottom of the first panel, which would place
            // something before slot 0.
            if (columnIndex < 1)
            {
                return;
            }
            // Only a SimpleReportingColumn clone is inserted; any other result ends the drop
            // without change.
            if (ReportTabPage.ReportData.CloneColumnForReporting(key) is SimpleReportingColumn clone)
            {
                clone.IsVisible = true;
                ReportTabPage.Execute(new ReportCommandInsertColumn(columnIndex, clone));
            }
            return;
        }
        if (dragEvent.AllowedEffect == DragDropEffects.Move && dragEvent.Data.GetData(typeof(WizardColumnPanel)) is WizardColumnPanel columnPanel)
        {
            var localPoint = this.PointToClient(new System.Drawing.Point(dragEvent.X, dragEvent.Y));
            var columnIndex = GetColumnIndex(localPoint.Y);
            if (columnIndex < 1)
            {
                return;
            }
            var currentIndex = this.Controls.GetChildIndex(columnPanel);
            // The insert slot counts the dragged panel itself, so moving forward needs one less:
            // panel 2 dropped at slot 5 ends at index 4 once it is taken out.
            if (columnIndex > currentIndex)
                columnIndex--;
            ReportTabPage.Execute(new ReportCommandOrderColumns(currentIndex, columnIndex, null));
            return;
        }
        dragEvent.Effect = DragDropEffects.None;
    }

    /// <summary>
    /// Returns the first child whose bottom edge lies below yPixel, or Controls.Count past the last
    /// one. With bottoms 30, 60 and 90, y = 45 gives 1 and y = 100 gives 3; with no children it
    /// gives 0.
    /// </summary>
    internal int GetColumnIndex(int yPixel)
    {
        for (int i = 0; i < Controls.Count; i++)
        {
            if (yPixel < Controls[i].Bottom)
                return i;
        }
        return Controls.Count;
    }

    internal void SetSelectedIndex(int selectedIndex)
    {
        if (Controls.Count == 0)
        {
            return;
        }
        // Out-of-range requests are clamped, so Up on row 0 or Down on the last row keeps the ends
        // selected.
        if (selectedIndex < 0)
        {
            selectedIndex = 0;
        }
        if (selectedIndex >= Controls.Count)
        {
            selectedIndex = Controls.Count - 1;
        }
        if (Controls[selectedIndex] is WizardColumnPanel columnPanel)
        {
            if (!columnPanel.IsSelected)
            {
                columnPanel.OnSelect(this, EventArgs.Empty);
            }
            // CurrentIndex moves only when the child at that slot is a WizardColumnPanel.
            this.CurrentIndex = selectedIndex;
        }
    }

    internal void NewColumn(System.Drawing.Point position)
    {
        // The click position is kept in Tag so that both menu handlers can place the name dialog
        // there.
        var contextMenu = new ContextMenuStrip
        {
            Tag = position,
            ShowCheckMargin = false,
            ShowImageMargin = false,
            ShowItemToolTips = false,
            Font = PRIVARAGlobalSettings.Font
        };
        contextMenu.SuspendLayout();
        contextMenu.ItemClicked += OnNewColumnContextMenuItemClicked;
        contextMenu.KeyPress += OnNewColumnContextMenuKeyPressed;

        int count = 1;
        foreach (var val in Enum.GetValues<ColumnType>())
        {
            // Types up to one past TreeColumn in enum order are left out of the menu.
            if (val <= ColumnType.TreeColumn + 1)
                continue;
            contextMenu.Items.Add(new ToolStripMenuItem
            {
                Tag = val,
                Text = count < 11 ? count.ToString()[^1] + " - " + val : val.ToString()
            });
            count++;
        }
        contextMenu.ResumeLayout();
        contextMenu.Show(position);
    }

    private void OnNewColumnContextMenuKeyPressed(object sender, KeyPressEventArgs e)
    {
        if (sender is ContextMenuStrip contextMenu && char.IsDigit(e.KeyChar))
        {
            var keyValue = (int)char.GetNumericValue(e.KeyChar);
            // Maps the typed digit to a menu position that matches the prefixes: '1' gives 0, '9'
            // gives 8 and '0' gives 9.
            keyValue = keyValue == 0 ? 9 : keyValue - 1;
            if (keyValue < contextMenu.Items.Count)
            {
                if (contextMenu.Items[keyValue].Tag is ColumnType columnType)
                {
                    if (contextMenu.Tag is System.Drawing.Point position)
                    {
                        CreateNewColumn(columnType, position);
                    }
                }
            }
        }
    }

    private void OnNewColumnContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs
        e)
    {
        if (sender is ContextMenuStrip contextMenu)
        {
            if (contextMenu.Tag is System.Drawing.Point position)
            {
                if (e.ClickedItem.Tag is ColumnType columnType)
                {
                    CreateNewColumn(columnType, position);
                }
            }
        }
    }

    private void CreateNewColumn(ColumnType type, System.Drawing.Point position)
    {
        var inputField = new InputBox(Properties.PRIVARARes.PleaseEnterColumnName)
        {
            StartPosition = FormStartPosition.Manual,
            Location = position
        };
        if (inputField.ShowDialog() == DialogResult.OK)
        {
            // An empty answer falls back to the type's name.
            string name = inputField.ToString()!;
            if (string.IsNullOrEmpty(name))
            {
                name = type.ToString();
            }
            var key = Key.New(name);
            var count = 0;
            // Appends a counter until the key is free, e.g. "Total", then "Total1", then "Total2".
            while (ReportTabPage.ReportData.ContainsKey(key))
            {
                count++;
                key = Key.New(name + count.ToString());
            }
            ReportingColumn? newColumn = ReportingColumn.Create(type);
            newColumn.IsVisible = true;
            newColumn.SetKey(key);
            // Adds the data slot to ReportData before the insert command, so the column already
            // holds its DataIndex when it is inserted.
            newColumn.DataIndex = ReportTabPage.ReportData.Add(key, newColumn.ContentType);
            ReportTabPage.Execute(new ReportCommandInsertColumn(CurrentIndex + 1, newColumn));
        }
    }

    internal void DeleteCurrentPanel()
    {
        if (CurrentIndex > 0)
        {
            var test = true;
            var key = ColumnCollection[CurrentIndex].Key;
            // Scans the required keys of every column, the current one included, and stops at the
            // first match.
            for (int i = 0; i < ColumnCollection.Count; i++)
            {
                var requiredKeys = ColumnCollection[i].GetRequiredKeys();

                if (requiredKeys != null && requiredKeys.Contains(key))
                {
                    test = false;
                    break;
                }
            }
            if (test)
            {
                ReportTabPage.Execute(new ReportCommandRemoveColumn(CurrentIndex));
            }
            else
            {
                // A key that is still referenced is not removed; the column is hidden instead, and
                // only if it is currently visible.
                MessageBox.Show(Properties.PRIVARARes.ColumnIsUsedInFormulaAndSetToInvisible, "caption", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (ColumnCollection[CurrentIndex].IsVisible)
                {
                    if (Controls[CurrentIndex] is WizardColumnPanel columnPanel)
                    {
                        // The panel's check box is passed along with the column so the command can
                        // update both.
                        ReportTabPage.Execute(new ReportCommandChangeVisible(ColumnCollection[CurrentIndex], columnPanel.VisibleCheckBox, false));
                    }
                }
            }
        }
    }

    internal void Paste()
    {
        try
        {
            var data = Clipboard.GetText().Trim();
            // Only text starting with '<' is parsed as an XML column; its data index and content
            // type are then looked up by the column's key.
            if (!string.IsNullOrEmpty(data) && data.StartsWith('<'))
            {
                var column = ReportingColumn.CreateFrom(XMLFile.Parse(data));
                column.DataIndex = ReportTabPage.ReportData.GetDataIndex(column.Key);
                column.UpdateContentType(ReportTabPage.ReportData.GetContentType(column.Key));
                ReportTabPage.Execute(new ReportCommandInsertColumn(CurrentIndex, column));
            }
        }
        catch (Exception)
        {

        }
    }
}
