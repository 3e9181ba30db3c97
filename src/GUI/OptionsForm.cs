using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PRIVARA.GUI
{
    /// <summary>
    /// A class representing window with application options.
    /// </summary>
	public partial class OptionsForm : Form
	{
        /// <summary>
        /// Returns the options as they are displayed in this GUI.
        /// </summary>
        /// <returns>Clone of an <c>AppOptions</c> reflecting settings shown in this options window.</returns>
        public AppOptions ReturnOpts() { return options.Clone(); }

        /// <summary>
        /// Settings created with this class.
        /// </summary>
		protected AppOptions options;

        /// <summary>
        /// Actual top panel with objects.
        /// </summary>
        private Panel actual_panel;
        /// <summary>
        /// Actual panel.
        /// </summary>
        public Panel ActualPanel
        {
            get { return actual_panel; }
            set
            {
                // All panels share location (151, 7) and size 227x199. The previous panel is
                // hidden first so that only one is ever visible.
                if (actual_panel != null)
                    actual_panel.Visible = false;
                actual_panel = value;
                // Making the panel visible raises its VisibleChanged handler, which reloads the
                // panel's controls from options.
                if (actual_panel != null)
                    actual_panel.Visible = true;
            }
        }

        /// <summary>
        /// Constructor of the class.
        /// </summary>
        /// <param name="options">Actual options from the app.</param>
        public OptionsForm(AppOptions options)
		{
			InitializeComponent();

            // Every panel starts hidden. Nothing is shown until the first tree selection sets
            // ActualPanel.
            actual_panel = null;
            // Expands the Environment node so that its Fonts, Colors and Query tree children can
            // be selected.
            comOptsTreeView.ExpandAll();

			// Edits go to the object returned by Clone; the argument itself is never assigned to.
			// A null argument leaves options unset.
			if (options != null)
				this.options = options.Clone();
		}

        /// <summary>
        /// Event for clicking OK.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void comOkBtn_Click(object sender, EventArgs e)
		{
			// The OK button has no DialogResult in the designer, so it is set here before closing.
			DialogResult = DialogResult.OK;
			Close();
		}
		
        /// <summary>
        /// Event for clicking default button.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void comDefaultBtn_Click(object sender, EventArgs e)
		{
			// Choosing Cancel here keeps the options window open with its edits.
			if (MessageBox.Show("Do you want to reset settings ?", "Warning", MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation) == DialogResult.OK)
			{
				// Yes is the result that marks a reset request. It differs from OK, which keeps
				// the edits, and from Cancel, which the Cancel button sets in the designer.
				DialogResult = DialogResult.Yes;
				Close();
			}
		}

        /// <summary>
        /// Returns to one sample label.
        /// </summary>
		private void ColSampleLabelHide()
		{
			// Hides the selected-colour sample and its button, leaving only the first sample.
			comColSample2Lbl.Hide();
            comColBtn2.Hide();
		}

        /// <summary>
        /// Shows two sample labels.
        /// </summary>
		private void ColSampleLabelShow()
		{
			// Shows the selected-colour sample and its button for node entries.
			comColSample2Lbl.Show();
            comColBtn2.Show();
		}

        /// <summary>
        /// Event for selecting color.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eColorChanged(object sender, EventArgs e)
        {
            // Branches match the display strings of comColsListBox.Items exactly, so these
            // literals and the designer list must change together. Single-colour entries hide the
            // second sample. Node entries show it, with the back colour in the first sample and
            // the selected colour in the second.
            if ((string)comColsListBox.SelectedItem == "Tree background")
            {
                if (comColSample2Lbl.Visible)
                    ColSampleLabelHide();

                comColSampleLbl.BackColor = options.TreeBackgroundColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Node connection")
            {
                if (comColSample2Lbl.Visible)
                    ColSampleLabelHide();

                comColSampleLbl.BackColor = options.NodeConnectionColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Query symbols")
            {
                if (comColSample2Lbl.Visible)
                    ColSampleLabelHide();

                comColSampleLbl.BackColor = options.QuerySpecChaesColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Operation node")
            {
                if (!comColSample2Lbl.Visible)
                    ColSampleLabelShow();

                comColSampleLbl.BackColor = options.OperNodeBackColor;
                comColSample2Lbl.BackColor = options.OperNodeSelColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Data node")
            {
                if (!comColSample2Lbl.Visible)
                    ColSampleLabelShow();

                comColSampleLbl.BackColor = options.DataNodeBackColor;
                comColSample2Lbl.BackColor = options.DataNodeSelColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Math operation")
            {
                if (!comColSample2Lbl.Visible)
                    ColSampleLabelShow();

                comColSampleLbl.BackColor = options.MathNodeBackColor;
                comColSample2Lbl.BackColor = options.MathNodeSelColor;
            }
            else if ((string)comColsListBox.SelectedItem == "Predicate node")
            {
                if (!comColSample2Lbl.Visible)
                    ColSampleLabelShow();

                comColSampleLbl.BackColor = options.PredicateNodeBackColor;
                comColSample2Lbl.BackColor = options.PredicateNodeSelColor;
            }
        }

        /// <summary>
        /// Event for clicking to select color.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
		private void comColBtn_Click(object sender, EventArgs e)
		{
            // -1 means no list entry is selected, so there is no setting to change.
            if (comColsListBox.SelectedIndex == -1) return;

			ColorDialog color_dg = new ColorDialog();

			// Cancelling the dialog leaves both the sample and options untouched.
			if (color_dg.ShowDialog() == DialogResult.OK)
			{
                if ((string)comColsListBox.SelectedItem == "Tree background")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.TreeBackgroundColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Node connection")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.NodeConnectionColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Query symbols")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.QuerySpecChaesColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Operation node")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.OperNodeBackColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Data node")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.DataNodeBackColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Math operation")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.MathNodeBackColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Predicate node")
                {
                    comColSampleLbl.BackColor = color_dg.Color;
                    options.PredicateNodeBackColor = color_dg.Color;
                }
			}
		}

        /// <summary>
        /// Event for changing visibility of color panel.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eColorsPanelVisibleChanged(object sender, EventArgs e)
        {
            // VisibleChanged fires on hide as well, so the first entry is selected only when the
            // panel appears.
            if (comColorsPanel.Visible)
                comColsListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Event for clicking to select other color.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void comColBtn2_Click(object sender, EventArgs e)
        {
            // The second colour button is visible only for the four node entries. Because of that,
            // only they have a branch here, and each stores a selected colour.
            if (comColsListBox.SelectedIndex == -1) return;

			ColorDialog color_dg = new ColorDialog();

			if (color_dg.ShowDialog() == DialogResult.OK)
            {
                if ((string)comColsListBox.SelectedItem == "Operation node")
                {
                    comColSample2Lbl.BackColor = color_dg.Color;
                    options.OperNodeSelColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Data node")
                {
                    comColSample2Lbl.BackColor = color_dg.Color;
                    options.DataNodeSelColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Math operation")
                {
                    comColSample2Lbl.BackColor = color_dg.Color;
                    options.MathNodeSelColor = color_dg.Color;
                }
                else if ((string)comColsListBox.SelectedItem == "Predicate node")
                {
                    comColSample2Lbl.BackColor = color_dg.Color;
                    options.PredicateNodeSelColor = color_dg.Color;
                }
			}
        }

        /// <summary>
        /// Event for selecting tree.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
		private void eOptsTreeSelectedChanged(object sender, TreeViewEventArgs e)
		{
			// Matches the TreeNode.Name values set in InitializeComponent, not the displayed text.
			// Renaming a node there without changing it here leaves that page unreachable.
			if (comOptsTreeView.SelectedNode != null && comOptsTreeView.SelectedNode.Name == "nEnvironment")
				ActualPanel = comEnvPanel;
			else if (comOptsTreeView.SelectedNode != null && comOptsTreeView.SelectedNode.Name == "nEnv_Fonts")
				ActualPanel = comFontsPanel;
			else if (comOptsTreeView.SelectedNode != null && comOptsTreeView.SelectedNode.Name == "nEnv_Colors")
				ActualPanel = comColorsPanel;
			else if (comOptsTreeView.SelectedNode != null && comOptsTreeView.SelectedNode.Name == "nEnv_QueryTree")
				ActualPanel = comTreePanel;
            else if (comOptsTreeView.SelectedNode != null && comOptsTreeView.SelectedNode.Name == "nImage_Export")
                ActualPanel = comImgExportPanel;
        }

        /// <summary>
        /// Event for changing visibility of font panel.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
		private void eFontsPanelVisibleChanged(object sender, EventArgs e)
        {
            // Selects the first entry only when the panel becomes visible, because VisibleChanged
            // also fires when it is hidden.
            if (comFontsPanel.Visible)
                comFontsListBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Event for selecting other kind of font.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
		private void eFontChanged(object sender, EventArgs e)
		{
			// These literals must equal the strings in comFontsListBox.Items. An unmatched item
			// leaves the sample font unchanged.
			if ((string)comFontsListBox.SelectedItem == "Query text")
                comFntSampleLbl.Font = options.QueryTextFont;
			else if ((string)comFontsListBox.SelectedItem == "Query symbols")
                comFntSampleLbl.Font = options.QuerySymbolFont;
			else if ((string)comFontsListBox.SelectedItem == "Tree text")
                comFntSampleLbl.Font = options.TreeTextFont;
			else if ((string)comFontsListBox.SelectedItem == "Tree symbols")
                comFntSampleLbl.Font = options.TreeSymbolFont;
		}

        /// <summary>
        /// Event for clicking to select font.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
		private void comFontBtn_Click(object sender, EventArgs e)
		{
            // -1 means no font entry is selected, so the dialog is not opened.
            if (comFontsListBox.SelectedIndex == -1) return;

			FontDialog font_dg = new FontDialog();

			if (font_dg.ShowDialog() == DialogResult.OK)
			{
				if ((string)comFontsListBox.SelectedItem == "Query text")
				{
					// The same Font object is stored in options and shown in the sample label.
					options.QueryTextFont = font_dg.Font;
					comFntSampleLbl.Font = font_dg.Font;
				}
				else if ((string)comFontsListBox.SelectedItem == "Query symbols")
				{
					options.QuerySymbolFont = font_dg.Font;
					comFntSampleLbl.Font = font_dg.Font;
				}
				else if ((string)comFontsListBox.SelectedItem == "Tree text")
				{
					options.TreeTextFont = font_dg.Font;
					comFntSampleLbl.Font = font_dg.Font;
				}
				else if ((string)comFontsListBox.SelectedItem == "Tree symbols")
				{
					options.TreeSymbolFont = font_dg.Font;
					comFntSampleLbl.Font = font_dg.Font;
				}
			}
		}

        /// <summary>
        /// Initialization event of dimension options.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eDimensionsInitialize(object sender, EventArgs e)
        {
            // Runs whenever the panel is shown or hidden, since there is no Visible check. Each
            // stored value must lie inside its control's Minimum and Maximum, or setting Value
            // throws ArgumentOutOfRangeException. The ranges are: min height 26..500, min width
            // 34..500, max height and width 0..500, vertical distance 10..50, horizontal distance
            // 8..50.
            numericUpDownHorDist.Value = (decimal)options.HorizontalDistance;
            numericUpDownMaxH.Value = (decimal)options.NodeMaxHeight;
            numericUpDownMaxW.Value = (decimal)options.NodeMaxWidth;
            numericUpDownMinH.Value = (decimal)options.NodeMinHeight;
            numericUpDownMinW.Value = (decimal)options.NodeMinWidth;
            numericUpDownVertD.Value = (decimal)options.VerticalDistance;
        }

        /// <summary>
        /// Event for changing min node height.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownMinH_ValueChanged(object sender, EventArgs e)
        {
            // Writes the spinner value into options, then reads it back so the spinner shows what
            // options kept. NumericUpDown raises ValueChanged only when Value actually changes, so
            // the read-back does not fire this handler again when the number is unchanged.
            options.NodeMinHeight = (int)numericUpDownMinH.Value;

            numericUpDownMinH.Value = (decimal)options.NodeMinHeight;
        }

        /// <summary>
        /// Event for changing min node width.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownMinW_ValueChanged(object sender, EventArgs e)
        {
            options.NodeMinWidth = (int)numericUpDownMinW.Value;

            numericUpDownMinW.Value = (decimal)options.NodeMinWidth;
        }

        /// <summary>
        /// Event for changing max node height.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownMaxH_ValueChanged(object sender, EventArgs e)
        {
            options.NodeMaxHeight = (int)numericUpDownMaxH.Value;

            numericUpDownMaxH.Value = (decimal)options.NodeMaxHeight;
        }

        /// <summary>
        /// Event for changing max node width.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownMaxW_ValueChanged(object sender, EventArgs e)
        {
            options.NodeMaxWidth = (int)numericUpDownMaxW.Value;

            numericUpDownMaxW.Value = (decimal)options.NodeMaxWidth;
        }

        /// <summary>
        /// Event for changing node vertical distance.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownVertD_ValueChanged(object sender, EventArgs e)
        {
            options.VerticalDistance = (int)numericUpDownVertD.Value;

            numericUpDownVertD.Value = (decimal)options.VerticalDistance;
        }

        /// <summary>
        /// Event for changing node horizontal distance.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void numericUpDownHorDist_ValueChanged(object sender, EventArgs e)
        {
            options.HorizontalDistance = (int)numericUpDownHorDist.Value;

            numericUpDownHorDist.Value = (decimal)options.HorizontalDistance;
        }

        /// <summary>
        /// Envitonment options visibility changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eEnvPanelVisibleChanged(object sender, EventArgs e)
        {
            // Runs on both show and hide. DebugStepPause must lie within 0..2500 or setting Value
            // throws. A changed value also raises numericUpDownAnimStep_ValueChanged, which writes
            // it back to options.
            numericUpDownAnimStep.Value = (decimal)options.DebugStepPause;
            checkBoxAnti.Checked = options.Antialiasing;
        }

        /// <summary>
        /// Animation step options value changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event argss.</param>
        private void numericUpDownAnimStep_ValueChanged(object sender, EventArgs e)
        {
            // The spinner shows no decimal places, so the cast to int drops no visible fraction.
            options.DebugStepPause = (int)numericUpDownAnimStep.Value;

            numericUpDownAnimStep.Value = (decimal)options.DebugStepPause;
        }

        /// <summary>
        /// Antialiasing options checked value changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void checkBoxAnti_CheckedChanged(object sender, EventArgs e)
        {
            // Assigning the same value to Checked raises no CheckedChanged, so the read-back below
            // does not loop.
            options.Antialiasing = checkBoxAnti.Checked;

            checkBoxAnti.Checked = options.Antialiasing;
        }

        /// <summary>
        /// Image export panel visibility changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eImgExportPanelVisibleChanged(object sender, EventArgs e)
        {
            // Index 0 is "Up" and maps to true; index 1 is "Down" and maps to false. Changing the
            // index also fires eQTxtLocComboChanged, which stores the same value again.
            if (options.QueryStrLocOnImg)
                comQTxtLocCombo.SelectedIndex = 0;
            else
                comQTxtLocCombo.SelectedIndex = 1;

            comQTxtChkBox.Checked = options.QueryStrOnImg;
            // Set here directly because assigning an unchanged Checked value does not raise
            // eQTxtChkBoxChanged, which would otherwise set Enabled.
            comQTxtLocCombo.Enabled = comQTxtChkBox.Checked;
        }

        /// <summary>
        /// Image export options checked box checked changed event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eQTxtChkBoxChanged(object sender, EventArgs e)
        {
            // Enables the location combo only while the query string is shown on the image.
            options.QueryStrOnImg = comQTxtChkBox.Checked;
            comQTxtLocCombo.Enabled = comQTxtChkBox.Checked;
        }

        /// <summary>
        /// Query string options combo box changed index event.
        /// </summary>
        /// <param name="sender">Sender object.</param>
        /// <param name="e">Event args.</param>
        private void eQTxtLocComboChanged(object sender, EventArgs e)
        {
            // Every index other than 0, including -1 for no selection, stores false.
            if (comQTxtLocCombo.SelectedIndex == 0)
                options.QueryStrLocOnImg = true;
            else
                options.QueryStrLocOnImg = false;
        }
    }
}
