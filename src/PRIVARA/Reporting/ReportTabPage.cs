/*
 * Hosts one report as a tab: when its window handle is created, it builds the report data, the
 * ReportTable grid and a ColumnOrderTracker from its configuration and puts the grid in the centre
 * of a BorderLayout. Toolbar commands arrive through IsEnabled and HandleCommand, and edits are
 * wrapped as ReportCommand objects and passed through Execute to a CommandHandler whose state
 * drives Save, Undo and Redo. An optional WizardWindow docked on the east side switches several
 * commands between wizard and table behaviour. The page also saves or reloads its configuration in
 * the database, exports to CSV or a spreadsheet, and prints the grid as tab-aligned text through
 * OnBeginPrint and OnPrintPage.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Text;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.PRIVARAForms;
using PRIVARA.Config;
using PRIVARA.Reporting;
using PRIVARA.Properties;

namespace PRIVARA.GUI
{
    [DesignerCategory("")]
    class ReportTabPage : TabPage, IToolStripReceiver, ICancelClose
    {
        private readonly BorderLayout borderLayout;
        private readonly CommandHandler commandHandler;
        /// <summary>
        /// Casts the top-level control, so it is null until the page sits in a form and throws
        /// InvalidCastException if that form is of another type.
        /// </summary>
        public PRIVARAMainForm PRIVARAMainForm => (PRIVARAMainForm)TopLevelControl!;
        readonly ReportConfiguration originalConfig;

        public ToolStrip ToolStrip => PRIVARAMainForm?.ToolStrip!;
        public TabControl TabControl => (TabControl)Parent!;
        /// <summary>
        /// CurrentConfig, the data, ReportTable and ColumnOrderTracker stay null until
        /// LoadFromConfiguration first runs from OnHandleCreated.
        /// </summary>
        internal ReportConfiguration CurrentConfig { get; private set; } = null!;
        public ReportData ReportData => reportData!;
        ReportData? reportData;
        /// <summary>
        /// Null whenever the wizard is closed; IsEnabled and HandleCommand test this to choose
        /// between wizard and table actions.
        /// </summary>
        internal WizardWindow? WizardWindow { get; private set; } = null!;
        internal ReportTable ReportTable { get; private set; } = null!;
        internal ColumnOrderTracker ColumnOrderTracker { get; private set; } = null!;


        internal ReportTabPage(ReportConfiguration reportConfig)
        {
            TRCGUI.Initialize(this);
            borderLayout = new();
            // Refreshing the toolbar after each command keeps the enabled state of Save, Undo and
            // Redo in step with Modified and CanRedo.
            commandHandler = new() { PostCommandAction = () => this.RefreshToolBar() };
            // The configuration the page was opened with; StartAll rebuilds from it and the
            // spreadsheet export uses its name, even after a reload from the database.
            originalConfig = reportConfig;
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.ResizeRedraw, true);
            Controls.Add(borderLayout);
        }

        public bool IsVisible(ToolStripCommandEnum command)
        {
            return true;
        }
        public bool IsEnabled(ToolStripCommandEnum command)
        {
            switch(command)
            {
                // Save and Undo are enabled only while the command handler reports changes, and
                // the handler is cleared after every load or save.
                case ToolStripCommandEnum.SaveDB: return commandHandler.Modified;
                case ToolStripCommandEnum.RefreshDB: return true;
                case ToolStripCommandEnum.Cut: return WizardWindow is not null;
                case ToolStripCommandEnum.CopyItem: return true;
                case ToolStripCommandEnum.Paste: return WizardWindow is not null;
                case ToolStripCommandEnum.Undo: return commandHandler.Modified;
                case ToolStripCommandEnum.Redo: return commandHandler.CanRedo;
                case ToolStripCommandEnum.MoveLeft: return WizardWindow is not null; // move wizards column 
                // Without the wizard, MoveUp is enabled only while parents are not shown first and
                // MoveDown only while they are, so each button switches the order one way.
                case ToolStripCommandEnum.MoveUp: return ReportTable.IsParentFirst == false || WizardWindow is not null;
                case ToolStripCommandEnum.MoveDown: return ReportTable.IsParentFirst || WizardWindow is not null;
                case ToolStripCommandEnum.MoveRight: return WizardWindow is not null; // move wizards column
                case ToolStripCommandEnum.StartAll: return true;
                case ToolStripCommandEnum.NewItem: return WizardWindow is not null;
                case ToolStripCommandEnum.InsertItem: return true;
                case ToolStripCommandEnum.Wizard: return true;
                case ToolStripCommandEnum.Delete: return WizardWindow is not null;
                case ToolStripCommandEnum.Settings: return true;
                case ToolStripCommandEnum.Export: return true;
                case ToolStripCommandEnum.Excel: return true;
                case ToolStripCommandEnum.Print: return true; 
                default: return false;
            }
        }
        public void HandleCommand(ToolStripCommandEnum command)
        {
            switch (command)
            {
                case ToolStripCommandEnum.SaveDB:
                    SaveConfigToDatabase(); break;
                case ToolStripCommandEnum.RefreshDB:
                    RefreshFromDatabase(); break;
                case ToolStripCommandEnum.Cut:
                    // Cut acts on the focused control; for any control other than a text box or a
                    // wizard column panel it does nothing.
                    var control = FindForm()!.ActiveControl;
                    if (control is TextBoxBase textBox1)
                        textBox1.Cut();
                    else if (control is WizardColumnPanel panel)
                        panel.Cut();
                    break;
                case ToolStripCommandEnum.CopyItem:
                    {
                        var activeControl = FindForm()!.ActiveControl;
                        // Returning here skips the table copy, so a focused text box copies only
                        // its own selection.
                        if (activeControl is TextBoxBase textBox)
                        {
                            textBox.Copy();
                            return;
                        }
                        if (activeControl is WizardColumnPanel panel)
                            panel.Copy();
                        else
                            ReportTable.CopySelection();
                        break;
                    }
                case ToolStripCommandEnum.Paste:
                    {
                        var activeControl = FindForm()!.ActiveControl;
                        // A text box receives the paste only when the clipboard holds text;
                        // otherwise the paste goes to the wizard's columns if the wizard is open.
                        if (Clipboard.ContainsText())
                        {
                            if (activeControl is TextBoxBase textBox)
                            {
                                textBox.Paste();
                                return;
                            }
                        }
                        if (WizardWindow != null)
                            WizardWindow.WizardColumns.Paste();
                        break;
                    }
                case ToolStripCommandEnum.Undo: commandHandler.UndoCommand(); break;
                case ToolStripCommandEnum.Redo: commandHandler.RedoCommand(); break;
                case ToolStripCommandEnum.MoveLeft:
                    if (WizardWindow != null)
                        WizardWindow.MoveUp();  // moves the options left
                    break;
                case ToolStripCommandEnum.MoveUp:
                    if (WizardWindow != null)
                        WizardWindow.MoveUp();
                    else
                        ReportTable.SetIsParentFirst(true);
                    break;
                case ToolStripCommandEnum.MoveDown:
                    if (WizardWindow != null)
                        WizardWindow.MoveDown();
                    else
                        ReportTable.SetIsParentFirst(false);
                    break;
                case ToolStripCommandEnum.MoveRight:
                    if (WizardWindow != null)
                        WizardWindow.MoveDown(); // moves options right
                    break;
                case ToolStripCommandEnum.StartAll: StartAll(); break;
                case ToolStripCommandEnum.NewItem:
                    if (WizardWindow != null)
                    {
                        // The new column is placed at the point GetPosition returns for the
                        // NewItem command.
                        var point = this.GetPosition(ToolStripCommandEnum.NewItem);
                        WizardWindow.WizardColumns.NewColumn(point);
                    }
                    break;
                case ToolStripCommandEnum.InsertItem: InsertItem(); break;
                case ToolStripCommandEnum.Wizard:
                    if (WizardWindow != null)
                        HideWizardWindow();
                    else
                        ShowWizardWindow();
                    break;
                case ToolStripCommandEnum.Delete:
                    if (WizardWindow != null)
                        WizardWindow.Delete();
                    break;
                case ToolStripCommandEnum.Settings: Settings(); break;
                case ToolStripCommandEnum.Export:
                    {
                        if (ReportTable is null)
                            return;
                        // OverwritePrompt asks before an existing file is replaced, and
                        // FileMode.Create then truncates it.
                        SaveFileDialog sdlg = new()
                        {
                            OverwritePrompt = true
                        };
                        sdlg.Filter = "csv files (*.csv)|*.csv|text files (*.txt)|*.txt|All files(*.*)|*";
                        sdlg.FilterIndex = 0;
                        sdlg.DefaultExt = "csv";
                        if (sdlg.ShowDialog() == DialogResult.OK)
                        {
                            // The CSV file is disposed when the block ends, after the export, and
                            // tree levels are indented with spaces.
                            using var csv = new CSVFile(sdlg.FileName, FileMode.Create)
                            {
                                ReportIndentChar = ' '
                            };
                            csv.Export(ReportTable);
                        }
                        break;
                    }
                case ToolStripCommandEnum.Excel:
                    {
                        if (ReportTable is null)
                            return;
                        using var excel = PRIVARAGlobalSettings.GetSpreadsheetObject();
                        // The file name is resolved by GetFilename from a pattern with date
                        // placeholders and the name of the configuration the page was opened with.
                        var filename = PRIVARAGlobalSettings.GetFilename("@YYYY_@MM_@DD_" + originalConfig.Name + ".xlsx");
                        excel.CreateNew(filename, originalConfig.Name);
                        excel.Export(ReportTable);
                        excel.AutoFitColumns();
                        // The workbook is shown only when saving succeeded.
                        if (excel.Save())
                        {
                            excel.Show();
                        }
                        break;
                    }
                case ToolStripCommandEnum.Print: Print(); break;
                default:
                    // Commands that IsEnabled rejects are ignored, so only an enabled command
                    // without its own case here throws.
                    if(IsEnabled(command))
                        throw new System.NotImplementedException("Command " + command.ToString() + " not implemented!");
                    break;
            }
        }

        private void ShowWizardWindow()
        {
            // The wizard edits the column collection of the current configuration over the loaded
            // data.
            WizardWindow = new WizardWindow(this, reportData!, CurrentConfig.ColumnCollection);
            borderLayout.SetEast(WizardWindow, 0.4F, true);
        }

        private void HideWizardWindow()
        {
            // The panel leaves the layout before it is disposed, and setting the property to null
            // is what marks the wizard as closed.
            borderLayout.ClearEast();
            WizardWindow!.Dispose();
            WizardWindow = null;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Data and grid are built only once the handle exists, so a command reaching the page
            // earlier would find ReportTable null.
            LoadFromConfiguration(originalConfig, true);
        }

        /// <summary>
        /// Leaves e untouched, so this page never cancels a close.
        /// </summary>
        public void OnClosing(CancelEventArgs e)
        {
        }

        internal void Execute(ReportCommand command)
        {
            try
            {
                // Layout stays suspended while the command handler takes the command; the finally
                // block resumes layout and repaints even when it throws, and errors are shown to
                // the user, not rethrown.
                SuspendLayout();
                // The command is bound to this page before it is handed over.
                command.ReportTabPage = this;
                commandHandler.Add(command);
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message(ex);
            }
            finally
            {
                ResumeLayout();
                this.Refresh();
            }
        }
        private void SaveConfigToDatabase()
        {
            ConfigurationInfo? info = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Report, CurrentConfig.Name);
            // Null means no current report configuration of this name is stored, so a new name is
            // asked for.
            if (info is null)
            {
                //this configuration has not been saved to the database yet or has been deleted there
                InputBox inputBox = new(PRIVARARes.PleaseEnterReportName);
                // The prompt repeats until a non-empty, unused name is saved or the user cancels;
                // names are compared with string.Equals, so case matters.
                while (inputBox.ShowDialog() == DialogResult.OK)
                {
                    var name = inputBox.ToString()!.Trim();
                    if (string.IsNullOrEmpty(name))
                        MessageBox.Show(PRIVARAApplication.MainForm, PRIVARARes.NoConfigName, "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    else
                    {
                        var availableConfigurations = ConfigurationInfo.GetAvailableConfigurations(DocumentTypeEnum.Report);
                        // found stays true only when no stored report configuration has the
                        // entered name.
                        bool found = true;
                        foreach (var availableConfiguration in availableConfigurations)
                        {
                            if (availableConfiguration.Name.Equals(name))
                            {
                                found = false;
                                MessageBox.Show(PRIVARAApplication.MainForm, string.Format(PRIVARARes.NameAlreadyUsed, name), "PRIVARA", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                break;
                            }
                        }
                        if (found)
                        {
                            CurrentConfig.Name = name;
                            CurrentConfig.SaveToDB(PRIVARAGlobalSettings.PrimaryDatabase);
                            commandHandler.Clear();
                            break;
                        }
                    }
                }
            }
            else if (info.ValidFrom >= PRIVARAGlobalSettings.ReferenceDate && info.IsConfirmed)
            {
                // A confirmed configuration valid from the reference date onward is refused; older
                // or unconfirmed ones may be overwritten after a yes/no question.
                PRIVARAApplication.Message(PRIVARARes.CannotOverrideConfirmedConfiguration);
            }
            else if (MessageBox.Show(PRIVARARes.QuestionOverrideExistingConfig, PRIVARARes.PleaseConfirm, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                CurrentConfig.SaveToDB(PRIVARAGlobalSettings.PrimaryDatabase);
                commandHandler.Clear();
            }
        }


        private void RefreshFromDatabase()
        {
            try
            {
                // The stored XML under the current name replaces the current configuration; if
                // none is stored, reading info.XML throws and the catch shows the error.
                ConfigurationInfo info = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Report, CurrentConfig.Name)!;
                ReportConfiguration newConfig = new();
                newConfig.FromXML(info.XML);
                LoadFromConfiguration(newConfig, true);
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message(ex);
            }
        }
        /// <summary>
        /// With loadData true, the configuration becomes current and the data, table and column
        /// tracker are rebuilt from it. With false, the existing data and table are kept, only
        /// column widths, sort state and tree root are reset from reportConfig, and CurrentConfig
        /// is left as it is.
        /// </summary>
        private void LoadFromConfiguration(ReportConfiguration reportConfig, bool loadData)
        {
            if (loadData)
            {
                CurrentConfig = reportConfig;
                reportData = reportConfig.ProvideData();
                ReportTable = new(this, reportData, reportConfig);
                ColumnOrderTracker = new(ReportTable);
                ColumnOrderTracker.ColumnOrderChanged += OnUserChangedColumnOrder;
            }
            else
            {
                ReportTable.ResetColumnWidths();
                ReportTable.SetSortState(new SortState());
                ReportTable.SetReportRoot(ReportNode.CreateRootNode(reportData!, reportConfig));
            }
            // An open wizard is closed and reopened so that it binds to the current configuration
            // and data.
            if (WizardWindow != null)
            {
                SuspendLayout();
                HideWizardWindow();
                ShowWizardWindow();
                ResumeLayout();
            }
            // Every load discards the command history.
            commandHandler.Clear();
            borderLayout.SetCenter(ReportTable);
            ReportTable.ResizeColumns();
        }

        /// <summary>
        /// Returns the view to the opening configuration without reloading the data.
        /// </summary>
        private void StartAll()
        {
            ReportTable.ResetColumnWidths();
            LoadFromConfiguration(originalConfig, false);
            ReportTable.ResizeColumns();
        }
        private void InsertItem()
        {
            // A negative index means no row is selected, and then nothing opens.
            int row = ReportTable.GetSelectedRowIndex();
            if (row >= 0)
            {
                var point = this.GetPosition(ToolStripCommandEnum.InsertItem);
                ReportTable.OpenDrillDownMenu(row, point);
            }
        }
        private void Settings()
        {
            try
            {
                // Any exception while the settings tab is opened is dropped, so a failure leaves
                // no new tab and no message.
                var page = new ConfigTabPage(PRIVARARes.Report, CurrentConfig, false) { Text = PRIVARARes.Report };
                PRIVARAApplication.MainForm.AddTabPage(page);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// LoggingTab.Print gets the document name and the two handlers below, for the start of the
        /// print and for each page.
        /// </summary>
        private void Print() => LoggingTab.Print("PRIVARA_" + CurrentConfig.Name, OnBeginPrint, OnPrintPage);

        // remaining part of the report to print; the cells of its lines, the header and the rows as they are shown; the columns' tab stops
        string stringToPrint = null!;
        List<string[]> printCells = null!;
        float[]? printTabStops;

        private void OnBeginPrint(object sender, PrintEventArgs eventArgs)
        {
            // Only visible columns are printed, in the order the user sees them, and the first
            // printed line holds their headers.
            var columns = ReportTable.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToArray();
            printCells = new() { columns.Select(c => c.HeaderText).ToArray() };
            for (int row = 0; row < ReportTable.RowCount; row++)
            {
                // Tree cells print their raw value indented by four spaces per level, so eight at
                // Level 2; other cells print their formatted value or an empty string.
                printCells.Add(columns.Select(c => c.CellTemplate is ReportTableTreeCell
                    ? new string(' ', 4 * ReportTable[row].Level) + ReportTable[c.Index, row].Value : ReportTable[c.Index, row].FormattedValue?.ToString() ?? "").ToArray());
            }
            // A title line and a blank line come before the rows, whose cells are joined by tabs.
            stringToPrint = "PRIVARA-" + CurrentConfig.Name + Environment.NewLine + Environment.NewLine + string.Concat(printCells.Select(cells => string.Join("\t", cells) + Environment.NewLine));
            // Clearing the tab stops makes the first page of this print measure them again.
            printTabStops = null;
        }

        // page by page as the Output tab prints; a column is as wide as its widest text, the columns together at most as wide as the page
        private void OnPrintPage(object sender, PrintPageEventArgs eventArgs)
        {
            var font = ReportTable.Font;
            // Each column gets the width of its widest text, the header included, plus the font
            // size.
            printTabStops ??= Enumerable.Range(0, printCells[0].Length).Select(i => printCells.Max(cells => eventArgs.Graphics.MeasureString(cells[i], font).Width) + font.Size).ToArray();
            // The scale shrinks but never widens: columns totalling 900 units on a 600 unit margin
            // width get 0.67, while 500 units stay at 1.
            float scale = Math.Min(1F, eventArgs.MarginBounds.Width / printTabStops.Sum());
            using var format = new StringFormat(StringFormat.GenericTypographic);
            format.SetTabStops(0, printTabStops.Select(width => width * scale).ToArray());
            // Measuring and drawing use the same font, bounds and format, so charactersOnPage is
            // what was drawn; the rest carries over to the next page until nothing is left.
            eventArgs.Graphics.MeasureString(stringToPrint, font, eventArgs.MarginBounds.Size, format, out var charactersOnPage, out _);
            eventArgs.Graphics.DrawString(stringToPrint, font, Brushes.Black, (RectangleF)eventArgs.MarginBounds, format);
            stringToPrint = stringToPrint[charactersOnPage..];
            eventArgs.HasMorePages = stringToPrint.Length > 0;
        }

        private void OnUserChangedColumnOrder(object? sender, ColumnOrderChangedEventArgs e)
        {//wurde von einem Benutzer impliziert oder explizit gemacht 
            // The reorder is wrapped in a command and sent through Execute like the other edits.
            this.Execute(new ReportCommandOrderColumns(e.FromIndex, e.ToIndex, ReportTable));
        }
    }
}
