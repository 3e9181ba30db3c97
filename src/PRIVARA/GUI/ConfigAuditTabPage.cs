/*
 * Lists every stored configuration version in a read-only, filterable grid and lets the user act
 * on single rows through button columns. The constructor adds twelve columns in a fixed order and
 * loads the data once. OnCellButton then dispatches clicks by column index, so cases 9, 10 and 11
 * depend on that order. Showing XML opens a new ConfigTabPage in the parent TabControl, while
 * confirming or revoking changes the row's object and refreshes the grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.Config;
using PRIVARA.Properties;

namespace PRIVARA.GUI
{
    [DesignerCategory("")]
    class ConfigAuditTabPage : TabPage, IToolStripReceiver
    {
        /// <summary>
        /// Null while the page has no top-level control; throws if that control is some other form
        /// type.
        /// </summary>
        public PRIVARAMainForm PRIVARAMainForm => (PRIVARAMainForm)TopLevelControl;

        public ToolStrip ToolStrip => PRIVARAMainForm?.ToolStrip;

        /// <summary>
        /// OnCellButton adds its new tabs here, so the page must sit directly inside a TabControl.
        /// </summary>
        public TabControl TabControl => (TabControl)Parent;

        protected readonly EnhancedDataGridView<ConfigurationInfo> dataGridView;

        internal ConfigAuditTabPage()
        {
            dataGridView = new EnhancedDataGridView<ConfigurationInfo>
            {
                Dock = DockStyle.Fill,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false,
                AllowUserToAddRows = false,
                AllowUserToResizeRows = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                MultiSelect = false,
                ReadOnly = true,
            };
            // CellClick also fires for header cells, which OnCellButton filters out by row index.
            dataGridView.CellClick += OnCellButton;
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.Type }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.DocType);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.Name }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.Name);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.ValidFrom }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.ValidFrom);
            dataGridView.AddColumn(new DataGridViewCheckBoxColumn { HeaderText = PRIVARARes.IsLatestVersion }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Combo, t => t.IsCurrentVersion);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.EditedAt }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.DateTime1);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.EditedBy }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.UserName1);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.ConfirmedAt }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.DateTime2);
            dataGridView.AddColumn(new DataGridViewTextBoxColumn { HeaderText = PRIVARARes.ConfirmedBy }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.UserName2);
            dataGridView.AddColumn(new DataGridViewImageColumn { HeaderText = PRIVARARes.Status, SortMode = DataGridViewColumnSortMode.Automatic }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => t.GetImage());
            // Sorts the image column by icon severity rather than by image: untagged 0, OK 1,
            // WARNING 2, ERROR 3.
            dataGridView.GetColumnTag(dataGridView.ColumnCount - 1).Comparison = (a, b) => IconValue(a.GetImage()).CompareTo(IconValue(b.GetImage()));
            // Every row shows the same ShowXML caption.
            dataGridView.AddColumn(new DataGridViewButtonColumn { HeaderText = PRIVARARes.ShowXML }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Text, t => PRIVARARes.ShowXML, t => t.XML);
            // Rows that cannot be confirmed get an empty caption, but the blank button still
            // raises a click, so the handler rechecks CanConfirm.
            dataGridView.AddColumn(new DataGridViewButtonColumn { HeaderText = PRIVARARes.Confirm }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Combo, t => t.CanConfirm ? PRIVARARes.Confirm : "");
            dataGridView.AddColumn(new DataGridViewButtonColumn { HeaderText = PRIVARARes.RevokeConfirmation }, EnhancedDataGridView<ConfigurationInfo>.FilterType.Combo, t => t.IsConfirmed ? PRIVARARes.RevokeConfirmation : "");
            // Loaded only here; later changes reach the grid through UpdateDataInGrid.
            dataGridView.SetData(ConfigurationInfo.GetAllConfigurations());

            Controls.Add(dataGridView);
        }

        private void OnCellButton(object sender, DataGridViewCellEventArgs e)
        {
            // Header clicks report row index -1.
            if (e.RowIndex < 0)
            {
                return;
            }
            switch (e.ColumnIndex)
            {
                // Column 9 (ShowXML) parses the row's XML into a fresh configuration object of the
                // row's document type and opens it in a new tab.
                case 9:
                    try
                    {
                        DocumentTypeEnum dt = dataGridView[e.RowIndex].DocType;
                        string label = ConfigurationInfo.GetLabel(dt);
                        var configDlg = ConfigurationInfo.GetConfiguration(dt);
                        configDlg.FromXML(dataGridView[e.RowIndex].XML);
                        ConfigTabPage page = new ConfigTabPage(label, configDlg, true);
                        page.Text = label;
                        TabControl.TabPages.Add(page);
                        TabControl.SelectedTab = page;
                    }
                    catch { }
                    break;
                case 10:
                    if (dataGridView[e.RowIndex].CanConfirm)
                    {
                        dataGridView[e.RowIndex].Confirm();
                    }
                    // Refreshes even when no confirmation happened, so the grid always reflects
                    // current row state.
                    dataGridView.UpdateDataInGrid();
                    break;
                case 11:
                    if (dataGridView[e.RowIndex].IsConfirmed)
                    {
                        dataGridView[e.RowIndex].RevokeConfirmation();
                    }
                    dataGridView.UpdateDataInGrid();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Ranks a status icon by its Tag text, compared without regard to case. For example, a tag
        /// of "Warning" becomes "WARNING" and ranks 2, while a null tag becomes an empty string and
        /// ranks 0.
        /// </summary>
        private static int IconValue(Image image)
        {
            string str = Convert.ToString(image.Tag).ToUpperInvariant();
            return
                str == "OK" ? 1 :
                str == "WARNING" ? 2 :
                str == "ERROR" ? 3 :
                0;
        }

        /// <summary>
        /// No toolstrip command is handled by this page.
        /// </summary>
        public void HandleCommand(ToolStripCommandEnum command) { }

        /// <summary>
        /// Every toolstrip command stays visible but disabled while this page is active.
        /// </summary>
        public bool IsEnabled(ToolStripCommandEnum command) => false;

        public bool IsVisible(ToolStripCommandEnum command) => true;
    }
}
