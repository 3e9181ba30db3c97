/*
 * Gives the main form a tab where SQL typed by the user runs against the primary database on a
 * background thread. The result appears as a read-only grid or a yellow no-data label, with status
 * and error text below. The toolbar sends commands through HandleCommand and asks IsEnabled for
 * each button's state, and every change of state calls UpdateToolStrip so the buttons follow. The
 * sqlThread field is the shared state: StartSQL sets it, and SQLThreadDone or StopSQL clears it.
 * The worker reads the whole result first, then hands each UI change to the UI thread with Invoke.
 * A shown grid can be exported to a spreadsheet or a CSV file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Office;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using DataGridView = System.Windows.Forms.DataGridView;

namespace PRIVARA.GUI;

[DesignerCategory("")]
class QueryTabPage : TabPage, IToolStripReceiver {
    /// <summary>
    /// TopLevelControl is null until the tab sits in a form, so this property is null too, and
    /// ToolStrip copes with that through the null-conditional.
    /// </summary>
    public PRIVARAMainForm PRIVARAMainForm { get { return (PRIVARAMainForm)TopLevelControl; } }
    public ToolStrip ToolStrip { get { return PRIVARAMainForm?.ToolStrip; } }

    public TabControl TabControl { get { return (TabControl)Parent; } }

    readonly BorderLayout borderLayout;
    readonly TextBox sqlBox;
    readonly DataGridView dataGridView;
    readonly PRIVARAForms.Label noDataLabel;
    readonly TextBox messageBox;

    Thread sqlThread;

    public QueryTabPage() {
        Text = "SQL";

        noDataLabel = new PRIVARAForms.Label() { Text = PRIVARARes.NoDataToDisplay, AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill, BackColor = Color.Yellow };

        sqlBox = new TextBox() { WordWrap = true, Multiline = true, Dock = DockStyle.Fill, Font = PRIVARAGlobalSettings.ConsoleFont, ScrollBars = ScrollBars.Vertical };
        // Refreshing the toolbar on each edit keeps Start disabled while the box is empty.
        sqlBox.TextChanged += new EventHandler(SQLChanged);

        messageBox = new TextBox() { WordWrap = true, Multiline = true, Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        dataGridView = new DataGridView() {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            AllowUserToOrderColumns = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
        };
        // Header text stays on one line, and the auto-size height mode sizes the header row to
        // that one line.
        dataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;

        borderLayout = new BorderLayout();
        // The SQL box goes on the north edge and the read-only message box on the south edge, with
        // the no-data label in the centre until a query fills the grid.
        borderLayout.SetNorth(sqlBox, 0.3f, true);
        borderLayout.SetSouth(messageBox, 0.2f, true);
        borderLayout.SetCenter(noDataLabel);

        Controls.Add(borderLayout);
    }

    void SQLChanged(object sender, EventArgs eventArgs) {
        PRIVARAMainForm.UpdateToolStrip(this);
    }

    void ClearMessage() {
        messageBox.Clear();
        // Assigning BackColor, even to its own value, lets a read-only WinForms TextBox show the
        // ForeColor set below instead of greyed text.
        messageBox.BackColor = messageBox.BackColor;
        messageBox.ForeColor = Color.Black;
    }

    void WriteMessage(Color color, string message) {
        // Each message goes on its own line after any text already there.
        if(!string.IsNullOrEmpty(messageBox.Text)) messageBox.Text += Environment.NewLine;
        messageBox.Text += message;
        // Black text keeps the current colour, so an earlier red error stays red when a later
        // normal message is added.
        if(color != Color.Black) {
            messageBox.BackColor = messageBox.BackColor;
            messageBox.ForeColor = color;
        }
    }

    /// <summary>
    /// Must run on the UI thread; the worker reaches it through Invoke once every row has been
    /// read.
    /// </summary>
    internal void FillDataGridView(string[] header, List<object[]> data) {
        SuspendLayout();

        // The centre is emptied before the grid is rebuilt, and BeginInit/EndInit batch the column
        // and cell changes.
        borderLayout.ClearCenter();
        ((ISupportInitialize)dataGridView).BeginInit();
        dataGridView.Rows.Clear();
        dataGridView.Columns.Clear();

        for(int j = 0; j < header.Length; j++) dataGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = header[j] });

        // RowCount creates all rows at once, and the loop then fills cells by column and row
        // index; with 3 headers and 2 rows it writes cells [0..2, 0] and then [0..2, 1].
        dataGridView.RowCount = data.Count;
        int i = 0;
        foreach(object[] row in data) {
            for(int j = 0; j < row.Length; j++) dataGridView[j, i].Value = row[j];
            i++;
        }

        ((ISupportInitialize)dataGridView).EndInit();
        borderLayout.SetCenter(dataGridView);

        ResumeLayout();

        PRIVARAMainForm.UpdateToolStrip(this);
    }

    public void HandleCommand(ToolStripCommandEnum command) {
        switch(command) {
            case ToolStripCommandEnum.Start:
                StartSQL(sqlBox.Text);
                break;
            case ToolStripCommandEnum.Stop:
                StopSQL();
                break;
            case ToolStripCommandEnum.Excel:
                // The grid has a parent only once FillDataGridView has placed it in the centre, so
                // export does nothing while the no-data label is shown or the result is empty.
                if(dataGridView.Parent == null) return;
                if(dataGridView.RowCount == 0) return;
                using(ISpreadsheet spreadsheet = PRIVARAGlobalSettings.GetSpreadsheetObject()) {
                    // The file name carries a year_month_day_hour_minute_second stamp, so each
                    // export gets a new file.
                    spreadsheet.CreateNew(PRIVARAGlobalSettings.GetFilename(DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_SQLQuery.xlsx"), "SQLQuery");
                    spreadsheet.Export(dataGridView);
                    spreadsheet.AutoFitColumns();
                    // The workbook opens only if saving succeeded.
                    if (spreadsheet.Save()) spreadsheet.Show();
                }
                break;
            case ToolStripCommandEnum.Export:
                if(dataGridView.Parent == null) return;
                SaveFileDialog saveFileDialog = new SaveFileDialog() { OverwritePrompt = true };
                saveFileDialog.Filter = "csv files (*.csv)|*.csv|text files (*.txt)|*.txt|All files(*.*)|*";
                saveFileDialog.FilterIndex = 0;
                saveFileDialog.DefaultExt = "csv";
                if(saveFileDialog.ShowDialog() == DialogResult.OK) {
                    try {
                        // FileMode.Create replaces an existing file; the dialog has already asked
                        // the user before overwriting.
                        using(CSVFile csvFile = new CSVFile(saveFileDialog.FileName, FileMode.Create)) {
                            csvFile.Export(dataGridView);
                        }
                    } catch(Exception ex) {
                        PRIVARAApplication.Message(ex);
                    }
                }
                break;
            case ToolStripCommandEnum.Help:
                switch(PRIVARAGlobalSettings.PrimaryDatabase.Type) {
                    case DatabaseType.SQLServer: StartWebBrowser(@"https://learn.microsoft.com/en-us/sql/t-sql/queries"); break;
                    case DatabaseType.SQLite: StartWebBrowser(@"https://www.sqlite.org/lang.html"); break;
                    // Database types without a help page end in a SwitchException.
                    default: throw new SwitchException(typeof(DatabaseType), PRIVARAGlobalSettings.PrimaryDatabase.Type.ToString());
                }
                break;
        }
    }

    public bool IsEnabled(ToolStripCommandEnum command) {
        switch(command) {
            // Start needs no live worker and some SQL; Stop needs a live worker.
            case ToolStripCommandEnum.Start: return (sqlThread == null || !sqlThread.IsAlive) && !string.IsNullOrEmpty(sqlBox.Text);
            case ToolStripCommandEnum.Stop: return sqlThread != null && sqlThread.IsAlive;
            case ToolStripCommandEnum.Excel: return dataGridView.Parent != null;
            case ToolStripCommandEnum.Export: return dataGridView.Parent != null;
            case ToolStripCommandEnum.Help: return true;
        }
        return false;
    }

    public bool IsVisible(ToolStripCommandEnum command) {
        return true;
    }

    void StartSQL(string sqlstatement) {
        try {
            ClearMessage();
            // Only one query runs at a time, so a second Start while a worker is alive returns
            // here.
            if(sqlThread != null && sqlThread.IsAlive) return;
            sqlThread = new Thread(StartSQLOtherThread);
            sqlThread.Start(sqlstatement);
        } catch(Exception ex) {
            WriteMessage(Color.DarkRed, ex.Message);
        } finally {
            PRIVARAMainForm.UpdateToolStrip(this);
        }
    }

    void StartSQLOtherThread(object sqlStatement) {
        try {
            // Empty SQL returns at once, but the finally block still runs SQLThreadDone so the
            // toolbar resets.
            if(sqlStatement == null || string.IsNullOrEmpty(sqlStatement.ToString())) return;
            using(Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sqlStatement.ToString())) {
                if(command.IsNonQuery()) {
                    int count = command.ExecuteNonQuery();
                    Invoke(new Action(() => borderLayout.SetCenter(noDataLabel)));
                    // A negative count gives "no error." rather than a record count.
                    string message = count < 0 ? "no error." : count.ToString() + " records effected.";
                    Invoke(new Action(() => WriteMessage(Color.Black, message)));
                } else {
                    using(DataReader reader = command.ExecuteReader()) {
                        if(reader.HasRows) {
                            int fieldCount = reader.FieldCount;
                            string[] header = new string[fieldCount];
                            for(int i = 0; i < fieldCount; i++) header[i] = reader.GetName(i);
                            List<object[]> dataList = new List<object[]>();
                            // All rows are copied into arrays here, off the UI thread, because
                            // controls may only be touched through Invoke.
                            while(reader.Read()) {
                                object[] data = new object[fieldCount];
                                for(int i = 0; i < fieldCount; i++) data[i] = reader.Get(i);
                                dataList.Add(data);
                            }
                            // The message is written before the grid is filled, so the count shows
                            // even while the grid is being built.
                            string message = dataList.Count.ToString() + " records selected.";
                            Invoke(new Action(() => WriteMessage(Color.Black, message)));
                            Invoke(new Action(() => FillDataGridView(header, dataList)));
                        } else {
                            Invoke(new Action(() => borderLayout.SetCenter(noDataLabel)));
                            Invoke(new Action(() => WriteMessage(Color.Black, "no records selected.")));
                        }
                    }
                }
            }
        } catch(Exception ex) {
            // Error and cleanup paths use InvokeIfAlive, because the tab may have been closed
            // while the query ran.
            InvokeIfAlive(new Action(() => WriteMessage(Color.DarkRed, ex.Message)));
        } finally {
            InvokeIfAlive(new Action(SQLThreadDone));
        }
    }

    void InvokeIfAlive(Action action) {
        try {
            // The handle can go away between the check and the call, so exceptions from disposal
            // or a missing handle are ignored.
            if(!IsDisposed && IsHandleCreated) Invoke(action);
        } catch(ObjectDisposedException) {
        } catch(InvalidOperationException) {
        }
    }

    void SQLThreadDone() {
        // Runs on the UI thread through InvokeIfAlive; clearing the field turns Start back on and
        // Stop off.
        sqlThread = null;
        PRIVARAMainForm.UpdateToolStrip(this);
    }

    void StopSQL() {
        if(sqlThread != null) {
            try {
                if(sqlThread.IsAlive) {
                    // Interrupt raises ThreadInterruptedException in the worker only when it
                    // blocks in a wait, sleep or join, and the 100 ms pause gives it time to end
                    // before IsAlive is checked.
                    sqlThread.Interrupt();
                    Thread.Sleep(100);
                }
            } catch(Exception ex) {
                WriteMessage(Color.Red, ex.Message);
            } finally {
                // A worker still running keeps the field set, and SQLThreadDone clears it when the
                // worker finishes.
                if(!sqlThread.IsAlive)
                    sqlThread = null;
                PRIVARAMainForm.UpdateToolStrip(this);
            }
        }
    }

    void StartWebBrowser(string webAddress) {
        try {
            // UseShellExecute hands the address to the shell, which opens it in the default
            // browser; failures go to the message box.
            Process.Start(new ProcessStartInfo() { UseShellExecute = true, FileName = webAddress });
        } catch(Exception ex) {
            WriteMessage(Color.DarkRed, ex.Message);
        }
    }
}
