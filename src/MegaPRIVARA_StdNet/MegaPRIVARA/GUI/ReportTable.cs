/*
 * Shows a report tree as a read-only grid. Each row holds one ReportNode in its Tag, and each grid
 * column holds the ReportingColumn it displays in its Tag. Rows are laid out with a node above its
 * descendants or below them, depending on IsParentFirst. The constructor builds columns from the
 * configuration and applies styles, while the rows are filled later, once the handle exists, from
 * a root node built from the ReportData. Clicks on tree cells, column headers and context menus
 * become sort, expand and collapse commands run through the owning ReportTabPage. Column widths
 * live in each ReportingColumn's PreferredWidth, and the inColumnWidthChangingMode flag separates
 * widths set by code from widths the user drags.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Properties;
using PRIVARA.Reporting;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
    [DesignerCategory("")]
    internal class ReportTable : PRIVARAForms.DataGridView
    {
        /// <summary>
        /// Pixels added to the measured header text width whenever a column's preferred width is
        /// computed, in CreateColumn, UpdateFormat and ResetColumnWidths.
        /// </summary>
        internal static readonly int SortGlyphMargin = 33;
        /// <summary>
        /// Drilldown keys in preference order, one position per tree level. UpdateKeyPreference
        /// moves a key used at level n to index n, and the drilldown menu for a node offers the
        /// entries from the node's level to the end.
        /// </summary>
        internal readonly System.Collections.Generic.List<Key> KeyListForDrilldown;
        internal readonly ReportData data;
        internal readonly ReportConfiguration configuration;
        /// <summary>
        /// True while this class changes column widths itself, so OnColumnWidthChanged leaves
        /// PreferredWidth alone and only widths the user sets are stored back. Each method that
        /// sets it clears it again in a finally block.
        /// </summary>
        bool inColumnWidthChangingMode;
        /// <summary>
        /// A SortState whose IsNull is true means no column is sorted. After construction it is
        /// replaced only through SetSortState, which keeps the header glyphs in step.
        /// </summary>
        public SortState SortState { get; private set; }

        public DataGridViewColumn SortedColumn => this.SortState.IsNull ? null : this.SortState.SortedColumn; 

        /// <summary>
        /// Node shown in a row, taken from the row's Tag; null if the Tag holds something else.
        /// </summary>
        public ReportNode this[int rowIndex]
        {
            get => this.Rows[rowIndex].Tag as ReportNode;
        }

        /// <summary>
        /// The root is the first row when parents come first and the last row otherwise, because
        /// the whole tree is laid out below or above it. The grid must have at least one row.
        /// </summary>
        public ReportNode Root => IsParentFirst ? this[0] : this[RowCount - 1];
        public ReportTabPage ReportTabPage { get; }

        internal ReportingStyle ReportingStyle
        {
            get
            {
                return this.configuration.ReportingStyle;
            }
        }

        internal bool IsParentFirst { get; private set; }

        /// <summary>
        /// Layout is suspended for the whole setup. Columns are created before KeyListForDrilldown
        /// is read, and each configured drilldown preference i is then applied in turn. Each
        /// preference found in the list, and not already earlier, ends at position i, because later
        /// moves only shift entries at or after their own position.
        /// </summary>
        public ReportTable(ReportTabPage reportTabPage, ReportData reportData, ReportConfiguration config)
        {
            this.SuspendLayout();
            this.data = reportData;
            this.configuration = config;
            ReportTabPage = reportTabPage;
            IsParentFirst = config.IsParentFirst;
            ColumnCount = 0;
            Dock = DockStyle.Fill;
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            RowHeadersVisible = false;
            // Row header width is one line height of the tab page font plus the default horizontal
            // margin, fixed because resizing is disabled.
            RowHeadersWidth = reportTabPage.Font.Height + DefaultMargin.Horizontal;
            RowHeadersWidthSizeMode = DataGridViewRowHeadersWidthSizeMode.DisableResizing;
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            AllowUserToOrderColumns = true;
            AllowUserToResizeColumns = true;
            ShowCellToolTips = true;
            ReadOnly = true;
            SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
            MultiSelect = true;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            RowTemplate.Height = RowHeight(Font);
            EnableHeadersVisualStyles = false;
            ColumnHeadersDefaultCellStyle.BackColor = Color.LightGray;
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            SortState = new SortState();
            // The column collection gets the configuration's text as its header name before
            // CreateColumnsForTreeTable reads the columns.
            this.configuration.ColumnCollection.SetHeaderName(this.configuration.ToString());
            CreateColumnsForTreeTable();
            this.KeyListForDrilldown = reportData.GetKeyListForDrilldown();

            for (int i = 0; i < this.configuration.DrilldownPreferenceList.Count; i++)
            {
                // Example: with the list [A,B,C] and the preferences [C], C moves to position 0,
                // giving [C,A,B].
                UpdateKeyPreference(i, Key.New(this.configuration.DrilldownPreferenceList[i]));
            }

            // The level 0 style sets the grid's own font and colors; deeper levels get row styles
            // in FillRowWithData.
            ReportingStyleItem rootStyle = ReportingStyle.GetStyle(0);
            Font = rootStyle.Font;
            BackgroundColor = rootStyle.BackColor;
            ForeColor = rootStyle.Color;
            // Alternating rows get a color only when the style gives a second background that
            // differs from the first.
            if (rootStyle.BackColor2 != rootStyle.BackColor)
            {
                this.AlternatingRowsDefaultCellStyle.BackColor = rootStyle.BackColor2;
            }

            // Header font and colors are overridden only by a non-default header style; otherwise
            // the light gray set above stays.
            if (!ReportingStyle.HeaderStyle.IsDefault)
            {
                this.EnableHeadersVisualStyles = false;
                this.ColumnHeadersDefaultCellStyle.Font = ReportingStyle.HeaderStyle.Font;
                this.ColumnHeadersDefaultCellStyle.ForeColor = ReportingStyle.HeaderStyle.Color;
                this.ColumnHeadersDefaultCellStyle.BackColor = ReportingStyle.HeaderStyle.BackColor;
            }

            this.ResumeLayout();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            //Get the data at this point so user can see the basic report window while data is accumulated.
            this.BeginInvoke(new Action(() =>
            {
                // Widths are first reset from the header text. Rows are then filled, which lets
                // each column adjust to its cells, and ResizeColumns finally caps every width at
                // half the grid width.
                ResetColumnWidths();
                SetReportRoot(ReportNode.CreateRootNode(data, this.configuration));
                ResizeColumns();
            }));
        }

        /// <summary>
        /// Changes the root's text and writes it straight into column 0 of the root row without
        /// refilling the other cells. It does nothing while the grid has no rows.
        /// </summary>
        internal void SetRootText(string text)
        {
            if (this.RowCount == 0)
            {
                return;
            }
            Root.SetText(text);

            int rootRowIndex = IsParentFirst ? 0 : this.RowCount - 1;
            this[0, rootRowIndex].Value = Root.Text;
        }

        internal void SetIsParentFirst(bool newValue)
        {
            if (newValue == IsParentFirst)
            {
                return;
            }
            // Root is read before the flag flips, because Root picks its row by IsParentFirst. The
            // whole tree is then laid out again in the new order.
            ReportNode root = Root;
            IsParentFirst = newValue;
            SetReportRoot(root);
        }

        /// <summary>Returns the index of the row that contains the selected cells.</summary>
        /// <returns>If zero cells are selected, returns <see cref="int.MinValue"/>. If multiple rows are selected, returns the index of the first selected row.</returns>
        internal int GetSelectedRowIndex()
        {
            if (this.SelectedCells.Count <= 0)
            {
                return int.MinValue;
            }

            int selectedRow = this.SelectedCells[0].RowIndex;
            for (int i = 1; i < this.SelectedCells.Count; i++)
            {
                if (selectedRow != this.SelectedCells[0].RowIndex)
                {
                    return int.MinValue;
                }
            }
            return selectedRow;
        }

        /// <summary>
        /// Clears every row and lays the tree out again. Rows are first created and tagged in tree
        /// order, and each row is filled only after all Tags are set. A null root leaves the grid
        /// empty.
        /// </summary>
        internal void SetReportRoot(ReportNode root)
        {
            this.SuspendLayout();
            int row = 0;
            RowCount = 0;
            if (root != null)
            {
                if (IsParentFirst)
                {
                    InitTreeDataFromTop(root, ref row);
                }
                else
                {
                    InitTreeDataFromBottum(root, ref row);
                }

                for (int i = 0; i < RowCount; i++)
                {
                    FillRowWithData(i);
                }

            }
            this.ResumeLayout();
        }

        /// <summary>
        /// Pre-order layout: a node's row comes before the rows of its subtree. Example: root R
        /// with children A (which has child A1) and B gives rows R, A, A1, B. rowIndex is passed by
        /// ref so each call continues where the previous subtree ended.
        /// </summary>
        void InitTreeDataFromTop(ReportNode root, ref int rowIndex)
        {
            UpdateKeyPreference(root);
            // RowCount grows by one so that the row at rowIndex exists before its Tag is set.
            RowCount++;
            Rows[rowIndex].Tag = root;
            this[0, rowIndex].Value = root.Text;
            rowIndex++;
            foreach (ReportNode child in root.Children)
            {
                InitTreeDataFromTop(child, ref rowIndex);
            }
        }

        /// <summary>
        /// Post-order layout: every child subtree comes first and the node's row last. The same
        /// tree gives rows A1, A, B, R, so the root ends in the last row.
        /// </summary>
        void InitTreeDataFromBottum(ReportNode root, ref int rowIndex)
        {

            UpdateKeyPreference(root);
            foreach (ReportNode child in root.Children)
            {
                InitTreeDataFromBottum(child, ref rowIndex);
            }

            RowCount++;
            Rows[rowIndex].Tag = root;
            this[0, rowIndex].Value = root.Text;
            rowIndex++;
        }

        /// <summary>
        /// Only nodes that have been drilled down move their key, and the key goes to the node's
        /// level.
        /// </summary>
        void UpdateKeyPreference(ReportNode root)
        {
            if (root.Drilldown != null)
            {
                UpdateKeyPreference(root.Level, root.Drilldown);
            }
        }

        /// <summary>
        /// Moves key to position level and shifts the keys between one place toward the end.
        /// Nothing changes when the key already sits at or before level, or when IndexOf gives -1
        /// and level is not negative. Example: in [A,B,C,D] with level 1 and key D at 3, the shifts
        /// give [A,B,B,C], and writing D gives [A,D,B,C].
        /// </summary>
        void UpdateKeyPreference(int level, Key key)
        {
            int index = KeyListForDrilldown.IndexOf(key);
            if (level >= index) 
            { 
                return; 
            }

            // The list's own instance is kept rather than the argument that compared equal to it.
            key = KeyListForDrilldown[index];
            do
            {
                KeyListForDrilldown[index] = KeyListForDrilldown[index - 1];
                --index;
            } while (level < index);
            KeyListForDrilldown[level] = key;
        }

        /// <summary>
        /// Builds the grid column for a reporting column and tags it, so the other methods can map
        /// grid columns back to reporting columns. Tree columns are frozen, unsortable and draw
        /// ReportTableTreeCell. Limit columns use DataGridViewLimitCell. Every other column takes
        /// its content type from the data and its cell style from the reporting column.
        /// </summary>
        private DataGridViewTextBoxColumn CreateColumn(ReportingColumn column)
        {
            DataGridViewTextBoxColumn col;
            switch (column.ColumnType)
            {
                case ColumnType.TreeColumn:
                    col = new DataGridViewTextBoxColumn{
                        HeaderText = (column as ReportingTreeColumn)?.HeaderText ?? String.Empty,
                        Visible = true,
                        ReadOnly = true,
                        SortMode = DataGridViewColumnSortMode.NotSortable,
                        Tag = column,
                        Frozen = true,
                        CellTemplate = new ReportTableTreeCell()
                    };
                    break;
                case ColumnType.LimitColumn:
                    // Header text has its date variables replaced with the date the data holds for
                    // the column's key, as in the default case.
                    col = new DataGridViewTextBoxColumn
                    {
                        HeaderText = Tools.ReplaceDateVariables(column.ToString(), data.GetDate(column.Key)),
                        Visible = column.IsVisible,
                        ReadOnly = true,
                        SortMode = DataGridViewColumnSortMode.Programmatic,
                        Tag = column,
                        CellTemplate = new DataGridViewLimitCell()
                    };
                    break;
                default:
                    col = new DataGridViewTextBoxColumn{
                        HeaderText = Tools.ReplaceDateVariables(column.ToString(), data.GetDate(column.Key)),
                        Visible = column.IsVisible,
                        Tag = column,
                        SortMode = DataGridViewColumnSortMode.Programmatic,
                        ReadOnly = true,
                    };

                    // The content type is updated before GetCellStyle so that the style is built
                    // for the current type.
                    column.UpdateContentType(data.GetContentType(column.Key));
                    col.DefaultCellStyle = column.GetCellStyle();
                    break;
            }

            // Preferred and actual width both start at the measured header text plus
            // SortGlyphMargin and the horizontal margin, so the header and its sort glyph fit.
            column.PreferredWidth = TRCGUI.MeasureText(col.HeaderText).Width + ReportTable.SortGlyphMargin + this.Margin.Horizontal;
            col.Width = column.PreferredWidth;
            return col;
        }

        /// <summary>
        /// Appends the new column, recalculates data for it and the columns depending on it, then
        /// moves it to its configured place.
        /// </summary>
        internal void Insert(int index, ReportingColumn column)
        {
            DataGridViewColumn col = CreateColumn(column);
            Columns.Add(col);
            this.OnCalculationChanged(column);
            OrderColumnsAsConfigured();
        }

        /// <summary>
        /// Only the first grid column tagged with oldColumn is replaced. The new column is added at
        /// the end and placed by OrderColumnsAsConfigured. If no column matches, nothing changes.
        /// </summary>
        internal void Replace(ReportingColumn oldColumn, ReportingColumn newColumn)
        {
            SuspendLayout();
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].Tag != oldColumn)
                {
                    continue;
                }

                int displayIndex = Columns[i].DisplayIndex;
                DataGridViewColumn col = CreateColumn(newColumn);
                Columns.RemoveAt(i);
                Columns.Add(col);
                this.OnCalculationChanged(newColumn);
                OrderColumnsAsConfigured();
                break;
            }
            this.ResumeLayout();
        }

        /// <summary>
        /// Puts the grid's columns in the order of the configuration. Mono shifts no other column when a DisplayIndex is set,
        /// it breaks the tie of two equal display indexes by the columns' index: so the columns' index is put in order first.
        /// </summary>
        internal void OrderColumnsAsConfigured()
        {
            // The tab page's column order tracker is switched off while columns move and set back
            // to its former state afterwards, so these moves don't reach it as order changes.
            ColumnOrderTracker tracker = ReportTabPage.ColumnOrderTracker;
            bool trackerEnabled = tracker.Enabled;
            tracker.Enabled = false;
            SuspendLayout();
            bool moved = false;
            int index = 0;
            // index counts only configured columns found in the grid, so each match takes the next
            // position from 0 upward.
            foreach (ReportingColumn reportingColumn in this.configuration.ColumnCollection)
            {
                foreach (DataGridViewColumn column in Columns)
                {
                    if (column.Tag != reportingColumn)
                    {
                        continue;
                    }
                    if (column.Index != index)
                    {
                        // Remove and Insert set the column's Index, and DisplayIndex is then set
                        // to the same value for every match.
                        Columns.Remove(column);
                        Columns.Insert(index, column);
                        moved = true;
                    }
                    column.DisplayIndex = index++;
                    break;
                }
            }
            // Cells of a removed and reinserted column come back without values, so every row is
            // refilled after any move.
            if (moved)
            {
                for (int row = 0; row < RowCount; row++)
                {
                    FillRowWithData(row);
                }
            }
            ResumeLayout();
            tracker.Enabled = trackerEnabled;
        }

        void CreateColumnsForTreeTable()
        {
            foreach (ReportingColumn column in this.configuration.ColumnCollection)
            {
                DataGridViewColumn col = CreateColumn(column);
                Columns.Add(col);
            }
        }

        /// <summary>
        /// Reapplies a reporting column's cell style and recomputes its preferred width. The header
        /// text is measured in its inherited font and SortGlyphMargin is added, then ResizeFor
        /// widens it over each visible row. The flag keeps these width changes from being stored as
        /// user widths.
        /// </summary>
        internal void UpdateFormat(ReportingColumn reportingColumn)
        {
            try
            {
                inColumnWidthChangingMode = true;

                for (int i = 0; i < ColumnCount; i++)
                {
                    if (Columns[i].Tag != reportingColumn)
                    {
                        continue;
                    }

                    reportingColumn.PreferredWidth = 
                        TextRenderer.MeasureText(Columns[i].HeaderText, Columns[i].HeaderCell.InheritedStyle.Font).Width + ReportTable.SortGlyphMargin;
                    Columns[i].DefaultCellStyle = reportingColumn.GetCellStyle();


                    for (int j = 0; j < RowCount; j++)
                    {
                        // Hidden rows don't count toward the column's width.
                        if (!Rows[j].Visible)
                        {
                            continue;
                        }

                        reportingColumn.ResizeFor(this[i, j]);
                    }

                    Columns[i].Width = reportingColumn.PreferredWidth;
                    InvalidateColumn(i);
                    break;
                }
            }
            finally
            {
                inColumnWidthChangingMode = false;
            }
        }

        /// <summary>
        /// Copies each reporting column's IsVisible onto its grid column; columns without a
        /// ReportingColumn tag are left alone.
        /// </summary>
        internal void UpdateColumnVisibility()
        {
            this.SuspendLayout();
            foreach (DataGridViewColumn column in Columns)
            {
                if (!(column.Tag is ReportingColumn reportingColumn))
                {
                    continue;
                }

                column.Visible = reportingColumn.IsVisible;
            }
            this.ResumeLayout();
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs eventArgs)
        {
            // Row header cells (column index -1) of the current row get only their background
            // painted. The event is marked handled so the default header content isn't drawn over
            // it.
            if (eventArgs.ColumnIndex < 0 && this.CurrentRow != null && eventArgs.RowIndex == this.CurrentRow.Index)
            {
                eventArgs.PaintBackground(eventArgs.ClipBounds,
                                          eventArgs.State.HasFlag(DataGridViewElementStates.Selected));
                eventArgs.Handled = true;
                return;
            }

            base.OnCellPainting(eventArgs);
        }

        /// <summary>
        /// Every data error is cancelled, and the base method isn't called, so the DataError event
        /// isn't raised and no error dialog appears.
        /// </summary>
        protected override void OnDataError(bool displayErrorDialogIfNoHandler, DataGridViewDataErrorEventArgs e)
        {
            e.Cancel = true;
        }
       

        /// <summary>
        /// Clicks act only on tree cells of non-leaf nodes. A left click on the expand/collapse
        /// icon collapses a node that has children and expands one that has none, with no drilldown
        /// key. A right click opens the drilldown menu at the mouse position.
        /// </summary>
        protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs eventArgs)
        {
            base.OnCellMouseClick(eventArgs);
            if (eventArgs.ColumnIndex < 0)
            {
                return;
            }

            if (eventArgs.RowIndex >= 0)
            {
                // in row
                if (this[eventArgs.ColumnIndex, eventArgs.RowIndex] is ReportTableTreeCell treeCell)
                {
                    ReportNode node = this[eventArgs.RowIndex];
                    if (node.IsLeaf)
                    {
                        return;
                    }

                    if (eventArgs.Button == MouseButtons.Left)
                    {
                        if (treeCell.IsAtExpandCollapse(eventArgs.Location, node))
                        {
                            ReportTabPage.Execute(node.HasChildren
                                                      ? new ReportCommandCollapse(node, eventArgs.RowIndex) as ReportCommand
                                                      : new ReportCommandExpand(node, eventArgs.RowIndex, null));
                        }
                        else
                        {
                            treeCell.IsAtSelectionIcon(eventArgs.Location, node);
                        }
                    }
                    else if (eventArgs.Button == MouseButtons.Right)
                    {
                        OpenDrillDownMenu(node, eventArgs.RowIndex, MousePosition);
                    }
                }
            }
        }

        /// <summary>
        /// A left click on a sortable header sorts that column with children included. Any other
        /// button opens a menu whose items carry true (sort leafs) or false (sort tree) in their
        /// Tag for onSortContextMenuClicked. Clicking the unsortable tree column header clears the
        /// sort state first and then runs a sort with false.
        /// </summary>
        protected override void OnColumnHeaderMouseClick(DataGridViewCellMouseEventArgs eventArgs)
        {
            base.OnColumnHeaderMouseClick(eventArgs);
            if (eventArgs.RowIndex == -1 && eventArgs.ColumnIndex >= 0)
            {
                DataGridViewColumn clickedCol = this.Columns[eventArgs.ColumnIndex];

                // Sortable column
                if (clickedCol.SortMode != DataGridViewColumnSortMode.NotSortable)
                {
                    if (eventArgs.Button == MouseButtons.Left)
                    {
                        ReportTabPage.Execute(new ReportCommandSort(this, clickedCol, true));
                    }
                    else
                    {
                        // The menu's Tag holds the clicked column for the click handler.
                        ContextMenuStrip menu = new ContextMenuStrip{ Tag = clickedCol, ShowCheckMargin = false, ShowImageMargin = false, ShowItemToolTips = false, Font = PRIVARAGlobalSettings.Font };
                        menu.SuspendLayout();
                        menu.ItemClicked += onSortContextMenuClicked;
                        menu.Items.Add(new ToolStripMenuItem() { Text = PRIVARARes.SortLeafs, Tag = true });
                        menu.Items.Add(new ToolStripMenuItem() { Text = PRIVARARes.SortTree, Tag = false });
                        menu.ResumeLayout();

                        menu.Show(MousePosition);
                    }
                }
                else if (clickedCol.Tag is ReportingTreeColumn)
                {
                    this.SetSortState(new SortState());//ResetSort
                    ReportTabPage.Execute(new ReportCommandSort(this, clickedCol, false));
                }
            }
        }

        private void onSortContextMenuClicked(object sender, ToolStripItemClickedEventArgs eventArgs)
        {
            // Acts only when the menu carries a column and the clicked item carries a bool, and
            // sorts only when the table has more than one row.
            if (sender is ContextMenuStrip menu && menu.Tag is DataGridViewColumn columnToBeSorted && eventArgs.ClickedItem.Tag is bool sortChildren)
            {
                if (this.ReportTabPage.ReportTable.Rows.Count > 1)
                {
                    ReportTabPage.Execute(new ReportCommandSort(this, columnToBeSorted, sortChildren));
                }
            }
        }

        /// <summary>
        /// Clears the glyph of the previously sorted column when the sort moves to another column,
        /// then shows the new order on the new column. Unsortable columns never get a glyph.
        /// Passing a SortState whose IsNull is true clears the sort.
        /// </summary>
        internal void SetSortState(SortState sortState)
        {
            if (!this.SortState.IsNull && this.SortState.SortedColumn != sortState.SortedColumn
                && this.SortState.SortedColumn.SortMode != DataGridViewColumnSortMode.NotSortable)
            {
                this.SortState.SortedColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
            }

            this.SortState = sortState;
            if (!this.SortState.IsNull && this.SortState.SortedColumn.SortMode != DataGridViewColumnSortMode.NotSortable)
            {
                this.SortState.SortedColumn.HeaderCell.SortGlyphDirection = this.SortState.SortOrder;
            }
        }

        /// <summary>
        /// Opens the menu by row index; leaf nodes get no menu.
        /// </summary>
        internal void OpenDrillDownMenu(int rowIndex, Point position)
        {
            ReportNode node = this[rowIndex];
            if (node.IsLeaf)
            {
                return;
            }
            OpenDrillDownMenu(node, rowIndex, position);
        }

        /// <summary>
        /// Adds one item per drilldown key, from the node's level to the end of
        /// KeyListForDrilldown, each tagged with its Key. The menu Tag carries the node and its row
        /// for onContextMenuItemClicked. Example: a node at level 1 with the list [A,B,C] gets
        /// items B and C, and a node at or past the list's end gets an empty menu.
        /// </summary>
        private void OpenDrillDownMenu(ReportNode node, int rowIndex, Point position)
        {
            ContextMenuStrip menu = new ContextMenuStrip { ShowItemToolTips = false, ShowCheckMargin = false, ShowImageMargin = false, Font = PRIVARAGlobalSettings.Font };
            menu.Tag = new Tuple<ReportNode,int>(node, rowIndex);

            menu.SuspendLayout();
            menu.ItemClicked += onContextMenuItemClicked;

            for (int level = node.Level; level < KeyListForDrilldown.Count; level++)
            {
                ToolStripMenuItem item = new ToolStripMenuItem();
                item.Text = KeyListForDrilldown[level].ToString();
                item.Tag = KeyListForDrilldown[level];
                menu.Items.Add(item);
            }
            menu.ResumeLayout();
            menu.Show(position);
        }

        private void onContextMenuItemClicked(object sender, ToolStripItemClickedEventArgs eventArgs)
        {
            if (sender is ContextMenuStrip menu && menu.Tag is Tuple<ReportNode, int> menuPayload
                && eventArgs.ClickedItem.Tag is Key drillDownKey)
            {
                // Existing children are collapsed first, so their rows are removed before the node
                // is expanded again by the chosen key.
                this.SuspendLayout();
                if (menuPayload.Item1.HasChildren)
                {
                    this.ReportTabPage.Execute(new ReportCommandCollapse(menuPayload.Item1, menuPayload.Item2));
                }
                this.ReportTabPage.Execute(new ReportCommandExpand(menuPayload.Item1, menuPayload.Item2, drillDownKey));
                this.ResumeLayout();
            }
        }

        /// <summary>
        /// Brings computed values up to date after a column changes. Node storage is grown to the
        /// collection's field capacity, and each affected column computes its data field. Each
        /// column then aggregates over every node, and columns implementing IAggregateByParent make
        /// a second pass over nodes with children. Every row is refilled at the end. Root is read
        /// here, so the grid must have rows.
        /// </summary>
        internal void OnCalculationChanged(ReportingColumn modifiedColumn)
        {
            Root.EnsureCapacity(this.configuration.ColumnCollection.FieldCapacity);
            System.Collections.Generic.List<ReportingColumn> columnsToUpdate =
                this.configuration.ColumnCollection.GetColumnsToUpdate(modifiedColumn);

            foreach (ReportingColumn column in columnsToUpdate)
            {
                column.CalculateDataField(this.data);
            }

            // every node of the tree, children before their parents
            System.Collections.Generic.List<ReportNode> nodes = Root.ToList(false);
            // Columns run in the order GetColumnsToUpdate returns them, and each column finishes
            // both passes before the next one starts.
            foreach (ReportingColumn column in columnsToUpdate)
            {
                foreach (ReportNode node in nodes)
                {
                    column.Aggregate(node, this.data);
                }
                if (column is IAggregateByParent aggregateByParent)
                {
                    foreach (ReportNode node in nodes)
                    {
                        if (node.HasChildren)
                        {
                            aggregateByParent.AggregateByParent(node, this.data);
                        }
                    }
                }
            }

            for (int row = 0; row < RowCount; row++)
            {
                FillRowWithData(row);
            }
        }

        /// <summary>
        /// Tree column cells use only the row's level style. An IContent value in a column whose
        /// format provider is a ContentFormatter is turned into text by that formatter and aligned
        /// by its HorizontalAlignment. Everything else is formatted by the base grid.
        /// </summary>
        protected override void OnCellFormatting(DataGridViewCellFormattingEventArgs eventArgs)
        {
            if (Columns[eventArgs.ColumnIndex].CellTemplate is ReportTableTreeCell)
            {
                if (Rows[eventArgs.RowIndex].HasDefaultCellStyle)
                {
                    eventArgs.CellStyle = Rows[eventArgs.RowIndex].DefaultCellStyle;
                }
                eventArgs.FormattingApplied = true;
            }
            else if (eventArgs.Value is IContent content && Columns[eventArgs.ColumnIndex].DefaultCellStyle.FormatProvider is ContentFormatter formatter)
            {
                if (Rows[eventArgs.RowIndex].HasDefaultCellStyle)
                {
                    eventArgs.CellStyle = Rows[eventArgs.RowIndex].DefaultCellStyle;
                }

                eventArgs.Value = formatter.Format(content);
                switch (formatter.HorizontalAlignment)
                {
                    case HorizontalAlignment.Left:
                        eventArgs.CellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
                        break;
                    case HorizontalAlignment.Center:
                        eventArgs.CellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
                        break;
                    case HorizontalAlignment.Right:
                        eventArgs.CellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                        break;
                    default:
                        // Any alignment other than Left, Center or Right throws.
                        throw new SwitchException(typeof(HorizontalAlignment), formatter.HorizontalAlignment.ToString());
                }

                eventArgs.FormattingApplied = true;
            }
            else
            {
                base.OnCellFormatting(eventArgs);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // Preferred widths are reapplied and capped at half the new grid width.
            ResizeColumns();

            //Widen then restore a column to ensure alignment with column header.
            if (this.Columns.Count > 0)
            {
                try
                {
                    // The flag keeps the temporary width change from overwriting column 0's
                    // PreferredWidth.
                    inColumnWidthChangingMode = true;
                    int displayWidth = this.Columns[0].Width;
                    this.Columns[0].Width = displayWidth + 1;
                    this.Columns[0].Width = displayWidth;
                }
                finally
                {
                    inColumnWidthChangingMode = false;
                }
            }

            this.Invalidate();

        }
        protected override void OnColumnWidthChanged(DataGridViewColumnEventArgs e)
        {
            // If I am invoked because MY column width changed.
            if (e.Column.DataGridView != this)
            {
                return;
            }

            base.OnColumnWidthChanged(e);
            if (inColumnWidthChangingMode)
            {
                return;
            }
            

            //set the preferred width equal to the user specified width
            if (e.Column.Tag is ReportingColumn column)
            {
                column.PreferredWidth = e.Column.Width;
            }
        }

        /// <summary>
        /// Applies each column's PreferredWidth, capped at half the grid width; columns without a
        /// positive preferred width keep their width. Example: a grid 800 wide with preferred width
        /// 500 gives 400, while PreferredWidth stays 500, so the column regains it once the grid is
        /// 1000 wide. Nothing happens before the grid has a width.
        /// </summary>
        internal void ResizeColumns()
        {
            if (this.Width <= 0)
            {
                return;
            }

            // inside a column width resizing, you may cause reporting column width recalculation.
            try
            {
                inColumnWidthChangingMode = true;
                int half = Width / 2; //HalfColumnWidth
                foreach (DataGridViewColumn column in Columns)
                {
                    if (!(column.Tag is ReportingColumn reportingColumn))
                    {
                        continue;
                    }

                    int width = reportingColumn.PreferredWidth;
                    if (width <= 0)
                    {
                        continue;
                    }

                    if (width > half)
                    {
                        width = half;
                    }

                    if (column.Width != width)
                    {
                        column.Width = width;
                    }

                }
            }
            finally
            {
                inColumnWidthChangingMode = false;
            }
        }
        
        /// <summary>
        /// Sets each reporting column's PreferredWidth back to its header text width plus
        /// SortGlyphMargin and the horizontal margin, the same measure CreateColumn uses, and sizes
        /// the column to it.
        /// </summary>
        internal void ResetColumnWidths()
        {
            try
            {
                inColumnWidthChangingMode = true;
                foreach (DataGridViewColumn column in Columns)
                {
                    if (!(column.Tag is ReportingColumn reportingColumn))
                    {
                        continue;
                    }

                    reportingColumn.PreferredWidth = TRCGUI.MeasureText(column.HeaderText).Width + ReportTable.SortGlyphMargin + this.Margin.Horizontal;
                    if (column.Width != reportingColumn.PreferredWidth)
                    {
                        column.Width = reportingColumn.PreferredWidth;
                    }
                }
            }
            finally
            {
                inColumnWidthChangingMode = false;
            }
        }

        /// <summary>
        /// Copies the selected cells to the clipboard as text and as CSV data. Cells are sorted by
        /// row and then column. In both forms, cells in one row are separated by tabs and rows by
        /// newlines. The CSV form uses each IContent's ExcelValue, and the text form the cell value
        /// as is. Example: cells (1,2), (2,0), (1,0) give v10, tab, v12, newline, v20.
        /// </summary>
        internal void CopySelection()
        {
            if (this.SelectedCells.Count > 0)
            {
                StringBuilder text = new StringBuilder();
                StringBuilder csv = new StringBuilder();
                var selection = new System.Collections.Generic.List<Tuple<int, int, Object>>(this.SelectedCells.Count);
                foreach (DataGridViewCell selectedCell in this.SelectedCells)
                {
                    selection.Add(new Tuple<int, int, Object>(selectedCell.RowIndex, selectedCell.ColumnIndex, selectedCell.Value));
                }

                SpanSort.Sort<Tuple<int, int, object>>(selection, (a,b) =>
                    {
                        int rowCompare = a.Item1.CompareTo(b.Item1);
                        return rowCompare != 0 ? rowCompare : a.Item2.CompareTo(b.Item2);
                    });

                int row = selection[0].Item1;
                // spanNode is false at the start of each row, so no tab precedes a row's first
                // cell.
                bool spanNode = false;
                foreach (Tuple<int, int, Object> tuple in selection)
                {
                    if (row != tuple.Item1)
                    {
                        text.Append(Environment.NewLine);
                        csv.Append(Environment.NewLine);
                        row = tuple.Item1;
                        spanNode = false;
                    }
                    if (spanNode)
                    {
                        text.Append('\t');
                        csv.Append('\t');
                    }
                    text.Append(tuple.Item3);

                    // A null value adds nothing to the CSV form, but the tab before it is still
                    // written, so later cells keep their columns.
                    if (tuple.Item3 != null)
                    {
                        if (tuple.Item3 is IContent content)
                        {
                            var value = content.ExcelValue();
                            csv.Append(value);
                        }
                        else
                        {
                            csv.Append(tuple.Item3);
                        }
                    }
                    spanNode = true;
                }

                var clipboardData = new DataObject();
                clipboardData.SetData(DataFormats.Text, text.ToString());
                clipboardData.SetData(DataFormats.CommaSeparatedValue, csv.ToString());
                Clipboard.SetDataObject(clipboardData);
            }
        }

        /// <summary>
        /// Removes the rows of the node's descendants, stopping at the first row that doesn't
        /// descend from node. When parents come first these are the rows just after it, and
        /// removing at a fixed index pulls the next row into place. Otherwise they are the rows
        /// just above it, and the loop steps back, since removal leaves lower indexes unchanged.
        /// </summary>
        internal void Collapse(ReportNode node, int rowOfNode)
        {
            this.SuspendLayout();
            if (IsParentFirst)
            {
                ++rowOfNode;
                for (; rowOfNode < this.RowCount && this[rowOfNode].IsDescendantFrom(node);)
                {
                    this.Rows.RemoveAt(rowOfNode);
                }
            }
            else
            {
                --rowOfNode;
                for (; rowOfNode >= 0 && rowOfNode < this.RowCount && this[rowOfNode].IsDescendantFrom(node); --rowOfNode)
                {
                    Rows.RemoveAt(rowOfNode);
                }
            }
            this.ResumeLayout();
        }

        /// <summary>
        /// Inserts rows for the node's direct children only, after sorting them by the current sort
        /// column when there is one. If the sorted grid column has no ReportingColumn tag, the sort
        /// state is cleared instead. Leaves and nodes without children add no rows.
        /// </summary>
        internal void Expand(ReportNode node, int rowOfNode)
        {
            if (node.IsLeaf)
            {
                return;
            }

            if (!this.SortState.IsNull)
            {
                if (this.SortedColumn.Tag is ReportingColumn sortedColumn)
                {
                    node.SortChildren(sortedColumn.NodeIndex, this.SortState.SortOrder == SortOrder.Ascending);
                }
                else
                {
                    SetSortState(new SortState());
                }
            }

            UpdateKeyPreference(node);
            int childCount = node.Children.Count;
            if (childCount == 0)
            {
                return;
            }

            this.SuspendLayout();
            if (IsParentFirst)
            {
                // Parent-first layout: the children fill the rows right after the node.
                rowOfNode++;
                this.Rows.Insert(rowOfNode, childCount);
                for (int i = 0; i < childCount; i++)
                {
                    int rowIndex = rowOfNode + i;
                    ReportNode child = node.Children[i];
                    Rows[rowIndex].Tag = child;
                    Rows[rowIndex].Visible = true;
                    this.FillRowWithData(rowIndex);
                }
            }
            else
            {
                // Parent-last layout: the rows go in at the node's row, which pushes the node down
                // by childCount. Example: a node at row 5 with 3 children ends at row 8, and the
                // children fill rows 5, 6 and 7.
                this.Rows.Insert(rowOfNode, childCount);
                rowOfNode += childCount;
                for (int i = 0; i < childCount; i++)
                {
                    int rowIndex = rowOfNode + i - childCount;
                    ReportNode child = node.Children[i];
                    Rows[rowIndex].Tag = child;
                    Rows[rowIndex].Visible = true;
                    this.FillRowWithData(rowIndex);
                }
            }
            // Widths are capped again, because filling the new rows may have changed preferred
            // widths.
            ResizeColumns();
            this.ResumeLayout();
        }

        // a row's height for its font: room for the line inside the cells' padding
        int RowHeight(Font font) => font.Height + Margin.Horizontal + 9;

        /// <summary>
        /// Writes a node's values into its row. A non-default level style becomes the row's cell
        /// style, and the row height follows the level font whenever any style exists. Each column
        /// tagged with a ReportingColumn takes the node value at its NodeIndex and is then passed
        /// the cell through ResizeFor. A non-tree column with a negative NodeIndex gets no value.
        /// </summary>
        void FillRowWithData(int row)
        {
            ReportNode node = this[row];
            if (ReportingStyle.HasStyle())
            {
                ReportingStyleItem levelStyle = ReportingStyle.GetStyle(node.Level);
                if (!levelStyle.IsDefault)
                {
                    Rows[row].DefaultCellStyle =
                        new DataGridViewCellStyle(DefaultCellStyle)
                        {
                            Font = levelStyle.Font,
                            BackColor = levelStyle.BackColor,
                            ForeColor = levelStyle.Color
                        };
                }

                Rows[row].Height = RowHeight(levelStyle.Font);
            }

            for (int col = 0; col < ColumnCount; col++)
            {
                if (!(Columns[col].Tag is ReportingColumn column))
                {
                    continue;
                }

                if (column.ColumnType == ColumnType.TreeColumn)
                {
                    this[col, row].Value = node.NodeLineItem[column.NodeIndex];
                    // Tree cells get the tool tip "parent key = node text", but only when the
                    // parent was drilled down by a key with non-empty text.
                    string parentDrilldown = node.Parent?.Drilldown?.ToString();
                    if (!String.IsNullOrEmpty(parentDrilldown))
                    {
                        this[col, row].ToolTipText = parentDrilldown + " = " + node.Text;
                    }
                }
                else if (column.NodeIndex >= 0)
                {
                    this[col, row].Value = node.NodeLineItem[column.NodeIndex];
                    this[col, row].ToolTipText = String.Empty;
                }
                column.ResizeFor(this[col, row]);
            }
        }
    }

}
