/*
 * Shows the structure and content of the primary database on one tab page. Once the table grid's
 * handle exists, the table configurations returned by the database are sorted by name and listed,
 * each with an icon that shows whether a matching application configuration exists. Selecting a
 * row fills the column grid and the index tree from the stored configuration. Clicking the row's
 * button cell reads all rows of that table into the bottom grid. The main form's tool strip calls
 * IsEnabled and HandleCommand to export to a spreadsheet or CSV file and to reload the list;
 * tableConfigurationList, keyed by table name, is the state shared by all these steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Office;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;
using DataGridView = PRIVARA.PRIVARAForms.DataGridView;
using Icon = PRIVARA.PRIVARAForms.Icon;

namespace PRIVARA.GUI;

[DesignerCategory("")]
internal class DatabaseOverviewTabPage : TabPage, IToolStripReceiver
{
    /// <summary>
    /// The explicit cast yields null while the page has no top-level control, and throws
    /// InvalidCastException if that control is another form type.
    /// </summary>
    public PRIVARAMainForm? PRIVARAMainForm => (PRIVARAMainForm?)TopLevelControl;

    public ToolStrip? ToolStrip => PRIVARAMainForm?.ToolStrip;

    /// <summary>
    /// Same cast rule: null without a parent, InvalidCastException for a parent that is not a
    /// TabControl.
    /// </summary>
    public TabControl? TabControl => (TabControl?)Parent;

    public DatabaseOverviewTabPage()
    {
        SuspendLayout();

        borderLayout = new BorderLayout();

        // Table list: a single full-row selection drives SelectTable, and column 2 holds the
        // button cell that loads the table's data.
        tableGridView = new PRIVARAForms.DataGridView()
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };
        tableGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.LightGray;
        tableGridView.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.LightGray;
        tableGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        tableGridView.Columns.Add(new DataGridViewImageColumn() { HeaderText = "" });
        tableGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.Table });
        tableGridView.Columns.Add(new DataGridViewButtonColumn() { HeaderText = PRIVARARes.LoadData });
        // Loading waits until the grid's handle is created, so the database is not read inside
        // this constructor.
        tableGridView.HandleCreated += TableGridView_LoadTableData;
        // The four grids share one border layout: tables to the west, column definitions in the
        // centre, the index tree to the east and the loaded rows to the south.
        borderLayout.SetWest(tableGridView, 0.333f, true);

        columnGridView = new PRIVARAForms.DataGridView()
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            SelectionMode = DataGridViewSelectionMode.CellSelect,
            MultiSelect = true,
            ReadOnly = true,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells,
            EnableHeadersVisualStyles = false,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };
        columnGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.LightGray;
        columnGridView.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.LightGray;
        columnGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        columnGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.ColumnName });
        columnGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.DataType });
        columnGridView.Columns.Add(new DataGridViewCheckBoxColumn() { HeaderText = PRIVARARes.Nullable });
        columnGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.ContentType });
        columnGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = PRIVARARes.Default });
        borderLayout.SetCenter(columnGridView);

        indexTreeView = new TreeView() { Dock = DockStyle.Fill, FullRowSelect = true };
        borderLayout.SetEast(indexTreeView, 0.333f, true);

        // Columns are not autosized, so they keep their default width and a wide result scrolls
        // horizontally.
        dataGridView = new PRIVARAForms.DataGridView()
        {
            Dock = DockStyle.Fill,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            RowHeadersVisible = false,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = true,
            AllowUserToOrderColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.DisplayedCells,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize
        };
        dataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        borderLayout.SetSouth(dataGridView, 0.6f, true);

        // Filled by InitializeTableInfo and read by SelectTable and LoadData.
        tableConfigurationList = [];
        tableGridView.CellClick += OnLoadData;

        Controls.Add(borderLayout);
        ResumeLayout();
    }

    /// <summary>
    /// Reloads the table list, then empties the column grid so that no definitions from an earlier
    /// selection remain. Used both by HandleCreated and by the RefreshDB command.
    /// </summary>
    private void TableGridView_LoadTableData(object? sender, EventArgs e)
    {
        InitializeTableInfo(PRIVARAGlobalSettings.PrimaryDatabase);

        columnGridView.SuspendLayout();
        columnGridView.RowCount = 1;
        columnGridView.RowCount = 0;
        columnGridView.ResumeLayout();
    }
    /// <summary>
    /// Rebuilds tableConfigurationList and the table grid from the database, storing each table
    /// name in its row's Tag for the selection and button handlers. Names starting with BAK_ get
    /// the invisible icon without any lookup. Every other name has its current Table configuration
    /// parsed and compared: its own image when Compare reports no difference, and the error icon
    /// when the configuration is missing, differs, or any step throws.
    /// </summary>
    private void InitializeTableInfo(Database database)
    {
        try
        {
            tableGridView.SuspendLayout();
            // Detached while rows are rebuilt, so that adding rows does not call SelectTable on a
            // half-filled list; it is re-attached in finally.
            tableGridView.SelectionChanged -= OnTableSelectionChanged;

            tableGridView.RowCount = 0;
            tableConfigurationList.Clear();

            List<TableConfiguration> tableConfigurationInfo = database.GetTableConfiguration();
            // Sorted by Name with string.CompareTo, so rows appear in culture-aware alphabetical
            // order.
            tableConfigurationInfo.Sort(delegate(TableConfiguration a, TableConfiguration b) { return a.Name.CompareTo(b.Name); });
            foreach (TableConfiguration tableConfiguration in tableConfigurationInfo)
            {
                tableConfigurationList.Add(tableConfiguration.Name, tableConfiguration);

                int i = tableGridView.RowCount++;
                tableGridView.Rows[i].Tag = tableConfiguration.Name;

                tableGridView[1, i].Value = tableConfiguration.Name;
                tableGridView[2, i].Value = PRIVARARes.LoadData;
                if (tableConfiguration.Name.StartsWith("BAK_"))
                {
                    tableGridView[0, i].Value = Icon.Get("InvisibleIcon");
                }
                else
                {
                    try
                    {
                        // find configuration
                        ConfigurationInfo? configurationInfo = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Table, tableConfiguration.Name);
                        if (configurationInfo == null)
                        {
                            tableGridView[0, i].Value = Icon.Get("Error");
                        }
                        else
                        {
                            TableConfiguration appTableConfiguration = new ();
                            appTableConfiguration.FromXML(XMLFile.Parse(configurationInfo.XML));

                            if (database.Compare(appTableConfiguration, tableConfiguration) == TableDifference.NoDifference)
                            {
                                tableGridView[0, i].Value = configurationInfo.GetImage();
                                // On a match, the entry under that name is replaced by the parsed
                                // application configuration, so SelectTable and LoadData use it
                                // instead of the one read from the database.
                                tableConfigurationList.Replace(configurationInfo.Name, appTableConfiguration);
                            }
                            else
                            {
                                tableGridView[0, i].Value = Icon.Get("Error");
                            }
                        }
                    }
                    catch
                    {
                        tableGridView[0, i].Value = Icon.Get("Error");
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            // Runs even after an exception, so the rows added up to that point stay and the
            // selection handler is re-attached.
            tableGridView.ResumeLayout();
            tableGridView.Refresh();
            tableGridView.SelectionChanged += OnTableSelectionChanged;
            // Called after re-attaching, so if a row was still selected the handler sees no
            // selection and clears the column grid and index tree.
            tableGridView.ClearSelection();
        }
    }
    /// <summary>
    /// With a row selected, its Tag names the table to show. A selected row without a name, or no
    /// selection at all, clears the column grid and index tree instead.
    /// </summary>
    private void OnTableSelectionChanged(object? sender, EventArgs e)
    {
        if (sender == tableGridView && tableGridView.SelectedRows.Count > 0)
        {
            string? tableName = tableGridView.SelectedRows[0].Tag.ToString();
            if (!string.IsNullOrEmpty(tableName))
            {
                SelectTable(tableName);
            }
            else
            {
                tableGridView.ClearSelection();
                columnGridView.RowCount = 0;
                indexTreeView.Nodes.Clear();
            }
        }
        else
        {
            columnGridView.RowCount = 0;
            indexTreeView.Nodes.Clear();
        }
    }

    /// <summary>
    /// Fills the column grid and index tree from the stored configuration; data type names depend
    /// on the primary database's type. A name missing from the list leaves both empty. Tree
    /// example: primary key PK_A becomes a child node "PK_A unique clustered" with one node per
    /// key, and a unique index IX_B becomes "IX_B unique".
    /// </summary>
    private void SelectTable(string tableName)
    {
        DatabaseType databaseType = PRIVARAGlobalSettings.PrimaryDatabase.Type;

        TableConfiguration? tableConfiguration = tableConfigurationList.GetValueFor(tableName);

        columnGridView.SuspendLayout();
        columnGridView.RowCount = 0;
        indexTreeView.Nodes.Clear();

        if (tableConfiguration != null)
        {
            foreach (ColumnDefinition column in tableConfiguration.Columns)
            {
                int i = columnGridView.RowCount++;
                columnGridView[0, i].Value = column.ColumnID;
                columnGridView[1, i].Value = column.ContentType.GetDBDataType(databaseType);
                columnGridView[2, i].Value = column.IsNullable;
                columnGridView[3, i].Value = column.ContentType.ToString();
                columnGridView[4, i].Value = column.Default?.ToString();
            }

            TreeNode tableNode = new (tableName);
            if (tableConfiguration.HasPrimaryKey)
            {
                TreeNode primaryKeyNode = new (tableConfiguration.PrimaryKeyName + " unique clustered");
                foreach (Key key in tableConfiguration.PrimaryKey)
                {
                    TreeNode columnNode = new (key.ToString());
                    primaryKeyNode.Nodes.Add(columnNode);
                }

                tableNode.Nodes.Add(primaryKeyNode);
            }

            foreach (IndexDefinition index in tableConfiguration.Indices)
            {
                TreeNode indexNode = new (index.Name + (index.Unique ? " unique" : ""));
                foreach (Key key in index.Columns)
                {
                    TreeNode columnNode = new (key.ToString());
                    indexNode.Nodes.Add(columnNode);
                }

                tableNode.Nodes.Add(indexNode);
            }

            tableNode.ExpandAll();
            indexTreeView.Nodes.Add(tableNode);
        }

        columnGridView.ResumeLayout();
        columnGridView.Refresh();
    }


    /// <summary>
    /// Only clicks on a data row's button column load data; RowIndex -1 is the header row.
    /// </summary>
    private void OnLoadData(object? sender, DataGridViewCellEventArgs e)
    {
        if (sender == tableGridView && e.RowIndex > -1 && e.ColumnIndex == 2)
        {
            LoadData(tableGridView.Rows[e.RowIndex].Tag.ToString() ?? string.Empty);
        }
    }

    /// <summary>
    /// Reads the whole table into memory, then fills the bottom grid with one text column per
    /// result field. The command and reader are disposed when the method returns.
    /// </summary>
    private void LoadData(string tableName)
    {
         // https://www.sqlite.org/lang_keywords.html
        using Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("select * from \"" + tableName.Replace("\"", "\"\"") + "\"");
        using DataReader reader = command.ExecuteReader();

        dataGridView.Clear();
        int fieldCount = reader.FieldCount;
        // A result with no fields leaves the grid cleared with no columns, and HandleCommand then
        // skips both exports.
        if (fieldCount <= 0)
        {
            return;
        }

        // Create columns
        for (int i = 0; i < reader.FieldCount; ++i)
        {
            dataGridView.Columns.Add(new DataGridViewTextBoxColumn() { HeaderText = reader.GetName(i) });
        }

        // read all data to prevent connection issues
        List<object[]> contentData = [];
        while (reader.Read())
        {
            object[] row = new object[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                row[i] = reader.Get(i);
            }

            contentData.Add(row);
        }

        // Transform specific string content.
        if (tableConfigurationList.TryGetValue(tableName, out TableConfiguration? tableConfiguration))
        {
            // Configuration column i is applied to result field i, which relies on select *
            // returning the configured column order. Only indices present in both are converted.
            for (int columnIndex = 0; columnIndex < tableConfiguration.ColumnCount && columnIndex < fieldCount; ++columnIndex)
            {
                ContentType contentType = tableConfiguration.GetColumnDefinition(columnIndex).ContentType;
                // Date, DateTime and Rating values are replaced by objects from
                // ContentFactory.Create; values of other types are shown as read.
                if (contentType is ContentType.Date or ContentType.DateTime or ContentType.Rating)
                {
                    foreach (object?[] contentRowData in contentData)
                    {
                        contentRowData[columnIndex] = ContentFactory.Create(contentRowData[columnIndex], contentType);
                    }
                }
            }
        }

        // Fill DataGridView
        dataGridView.RowCount = contentData.Count;

        // Make layout columns as invisible to prevent slow update of columns.
        try
        {
            // The grid is hidden and autosizing is turned off while every cell is set. The
            // autosize modes are not restored afterwards, so later loads also run with them off.
            SuspendLayout();
            dataGridView.Visible = false;
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            dataGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;

            int rowIndex = 0;
            foreach (object?[] contentRowData in contentData)
            {
                for (int columnIndex = 0; columnIndex < fieldCount; columnIndex++)
                {
                    dataGridView[columnIndex, rowIndex].Value = contentRowData[columnIndex];
                }

                ++rowIndex;
            }
        }
        finally
        {
            // Runs even if setting a cell throws, so the grid is not left hidden.
            dataGridView.Visible = true;
            ResumeLayout();
        }
    }

    /// <summary>
    /// Only Excel, Export and RefreshDB are enabled, and these are exactly the cases HandleCommand
    /// handles.
    /// </summary>
    public bool IsEnabled(ToolStripCommandEnum command)
    {
        if (command is ToolStripCommandEnum.Excel or ToolStripCommandEnum.Export or ToolStripCommandEnum.RefreshDB)
        {
            return true;
        }

        return false;
    }

    public void HandleCommand(ToolStripCommandEnum command)
    {
        switch (command)
        {
            case ToolStripCommandEnum.Excel:
            {
                // Nothing is exported until a table with at least one field has been loaded.
                if (dataGridView.ColumnCount == 0)
                {
                    break;
                }

                using ISpreadsheet spreadsheet = PRIVARAGlobalSettings.GetSpreadsheetObject();
                // The file name is the current time in yyyy_MM_dd_HH_mm_ss form plus
                // _DatabaseOverview.xlsx, passed through GetFilename, and the sheet is named
                // DatabaseOverview.
                spreadsheet.CreateNew(PRIVARAGlobalSettings.GetFilename(DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_DatabaseOverview.xlsx"), "DatabaseOverview");
                spreadsheet.Export(dataGridView);
                spreadsheet.AutoFitColumns();
                // The spreadsheet is shown only when Save reports success; it is disposed at the
                // end of the block in either case.
                if (spreadsheet.Save())
                {
                    spreadsheet.Show();
                }
            }
            break;

            case ToolStripCommandEnum.Export:
            {
                if (dataGridView.ColumnCount == 0)
                {
                    break;
                }

                SaveFileDialog saveFileDialog = new()
                {
                    OverwritePrompt = true,
                    Filter = "csv files (*.csv)|*.csv|text files (*.txt)|*.txt|All files(*.*)|*",
                    FilterIndex = 0,
                    DefaultExt = "csv"
                };
                // Cancelling the dialog exports nothing. Errors while creating or writing the file
                // are shown through PRIVARAApplication.Message instead of propagating.
                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // export
                    try
                    {
                        using CSVFile csvFile = new (saveFileDialog.FileName, FileMode.Create);
                        csvFile.Export(dataGridView);
                    }
                    catch (Exception ex)
                    {
                        PRIVARAApplication.Message(ex);
                    }
                }
            }
            break;

            case ToolStripCommandEnum.RefreshDB:
                // Reuses the initial loader, which rebuilds the table list and clears the column
                // grid; the bottom data grid keeps its rows.
                TableGridView_LoadTableData(this, EventArgs.Empty);
                break;

            default:
                // Any command other than the three enabled ones throws here.
                throw new NotImplementedException("DatabaseOverviewTabPage does not implement command " + command.ToString());
        }
    }

    /// <summary>
    /// Every command is reported as visible; whether it can be used comes from IsEnabled.
    /// </summary>
    public bool IsVisible(ToolStripCommandEnum command)
    {
        return true;
    }

    /// <summary>
    /// Keyed by table name. Holds the configuration read from the database or, after a successful
    /// comparison, the application's configuration.
    /// </summary>
    private readonly IndexedList<string, TableConfiguration> tableConfigurationList;

    private readonly DataGridView tableGridView;
    private readonly DataGridView columnGridView;
    private readonly TreeView indexTreeView;

    private readonly BorderLayout borderLayout;
    private readonly DataGridView dataGridView;
}
