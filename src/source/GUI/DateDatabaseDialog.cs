/*
 * A dialog for choosing the reference date and which databases are primary and readable. The date
 * picker starts at the global reference date, and the grid lists the entries from the global
 * database info. Because the grid is read-only, checkbox values change only through Cell_Click,
 * which keeps at most one primary row and keeps that row readable. After the dialog closes,
 * callers read ReferenceDate and GetDatabaseInfo.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using DataGridView = PRIVARA.PRIVARAForms.DataGridView;

namespace PRIVARA.GUI;

[DesignerCategory("")]
class DateDatabaseDialog : Form
{
    /// <summary>
    /// One grid row: entity name, primary and read-access flags, and connection text.
    /// </summary>
    internal class Info
    {
        internal string? Entity;
        internal bool IsPrimary;
        internal bool IsReading;
        internal string? Connection;
    }

    /// <summary>
    /// Built from the picker's current value each time it is read.
    /// </summary>
    public Core.Date ReferenceDate => new (dateTimePicker!.Value);

    public DateDatabaseDialog()
    {
        SuspendLayout();

        TRCGUI.Initialize(this);
        ClientSize = new Size(500, 300);
        // Without a control box the dialog closes through OK, Cancel, Enter or Escape, and each
        // button's DialogResult becomes the form's result.
        ControlBox = false;
        Text = PRIVARARes.DateAndDatabase;

        borderLayout = new BorderLayout();

        northPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Streched, ControlAlignment.Center)
        {
            Dock = DockStyle.Fill
        };

        dateTimePicker = new DateTimePicker()
        {
            Format = DateTimePickerFormat.Long,
            Value = PRIVARAGlobalSettings.ReferenceDate.ToDateTime()
        };
        northPanel.Controls.Add(dateTimePicker);

        southPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Streched, ControlAlignment.Center)
        {
            Dock = DockStyle.Fill
        };

        Button okButton = new ()
        {
            Text = PRIVARARes.OK,
            DialogResult = DialogResult.OK
        };
        AcceptButton = okButton;

        Button cancelButton = new ()
        {
            Text = PRIVARARes.Cancel,
            DialogResult = DialogResult.Cancel
        };
        CancelButton = cancelButton;

        TRCGUI.SetUniquePreferredSize(okButton, cancelButton);

        southPanel.Controls.Add(okButton);
        southPanel.Controls.Add(cancelButton);
        // Marks OK as the default button so that it is drawn as one.
        AcceptButton.NotifyDefault(true);

        dataGridView = new DataGridView()
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };

        dataGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.Entity });
        dataGridView.Columns.Add(new DataGridViewCheckBoxColumn() { HeaderText = PRIVARARes.PrimaryDatabase });
        dataGridView.Columns.Add(new DataGridViewCheckBoxColumn() { HeaderText = PRIVARARes.ReadAccessDatabase });
        dataGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.Connection });

        foreach (Info info in PRIVARAGlobalSettings.GetDatabaseInfo())
        {
            int i = dataGridView.RowCount++;
            dataGridView[0, i].Value = info.Entity;
            dataGridView[1, i].Value = info.IsPrimary;
            dataGridView[2, i].Value = info.IsReading;
            dataGridView[3, i].Value = info.Connection;
        }

        dataGridView.CellClick += Cell_Click;

        borderLayout.SetNorth(northPanel, 4 * Font.Height);
        borderLayout.SetCenter(dataGridView);
        borderLayout.SetSouth(southPanel, 4 * Font.Height);
        Controls.Add(borderLayout);

        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Column 1 acts like a radio button: every primary flag is cleared, then the clicked row
    /// becomes primary and also readable. Column 2 toggles read access, except that the primary row
    /// stays readable; for example, clicking read access on the primary row leaves it true. Clicks
    /// on other columns are ignored.
    /// </summary>
    private void Cell_Click(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0)
        {
            // not a data cell
            return;
        }

        switch (e.ColumnIndex)
        {
            case 1:
                // reset primary
                for (int i = 0; i < dataGridView.RowCount; ++i)
                {
                    dataGridView[1, i].Value = false;
                }

                dataGridView[1, e.RowIndex].Value = true;
                dataGridView[2, e.RowIndex].Value = true;

                break;

            case 2:
                // The casts need both checkbox cells to hold a bool, which every row is given when
                // the grid is filled.
                bool value = (bool)dataGridView[2, e.RowIndex].Value;
                value = !value;
                if ((bool)dataGridView[1, e.RowIndex].Value)
                {
                    value = true;
                }

                dataGridView[2, e.RowIndex].Value = value;
                break;
        }
    }

    /// <summary>
    /// Returns one Info per row in grid order, including the flag changes made in Cell_Click.
    /// </summary>
    internal List<Info> GetDatabaseInfo()
    {
        List<Info> info = new (dataGridView.RowCount);
        for (int i = 0; i < dataGridView.RowCount; ++i)
        {
            Info value = new ()
            {
                Entity = dataGridView[0, i].Value.ToString(),
                IsPrimary = (bool)dataGridView[1, i].Value,
                IsReading = (bool)dataGridView[2, i].Value,
                Connection = dataGridView[3, i].Value.ToString()
            };
            info.Add(value);
        }

        return info;
    }

    private readonly BorderLayout borderLayout;
    private readonly BarLayout northPanel;
    private readonly BarLayout southPanel;

    private readonly DataGridView dataGridView;
    private readonly DateTimePicker dateTimePicker;
}
