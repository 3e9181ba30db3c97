/*
 * Builds the editor tile for one report column in a column wizard, along with the modal dialogs
 * that edit a column's formula, limits or partitioning. The panel constructor chooses a type label
 * or an editor button, and an optional aggregation combo, from the column's ColumnType. Every user
 * edit (name, format, visibility, aggregation, dialog result) becomes a ReportCommand object
 * handed to ReportTabPage.Execute rather than being written to the column directly. Selection is
 * kept in a flag bit and mirrored to the enclosing WizardColumns, and a press on the panel or its
 * labels also starts a move drag. A shared layout engine places the child controls at fixed
 * offsets computed from the panel width and font.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting {

	[DesignerCategory("")]
	class WizardColumnPanel : Panel {
		/// <summary>
		/// Measured with the panel font to reserve a fixed width for the type label or button on
		/// the right; GetPreferredSize adds the column key text to it so the name box also has
		/// room.
		/// </summary>
		static readonly string MEASURESTRING = "88LIMIT88";
		/// <summary>
		/// Pixel gap the layout engine leaves between the panel edge and its children, and between
		/// neighbouring children.
		/// </summary>
		const int MARGIN = 5;

		/// <summary>
		/// The constructor sets exactly one of the type bits for each column kind; FLAG_IS_SELECTED
		/// is toggled by SetSelected independently of them.
		/// </summary>
		const int FLAG_TYPE_TREE = 0x0000_0002;
		const int FLAG_TYPE_SIMPLE = 0x0000_0004;
		const int FLAG_TYPE_WEIGHTED = 0x0000_0008;
		const int FLAG_TYPE_FRACTION = 0x0000_0010;
		const int FLAG_TYPE_FORMULA = 0x0000_0020;
		const int FLAG_TYPE_LIMIT = 0x0000_0040;
		const int FLAG_TYPE_EVOLUTION = 0x0000_0080;
		const int FLAG_TYPE_PARTITION = 0x0000_0100;
		const int FLAG_IS_SELECTED = 0x0000_0400;
		/// <summary>
		/// One stateless engine instance is shared by every panel; it reads all positions from the
		/// container passed to Layout.
		/// </summary>
		readonly static SingleColumnPanelLayoutEngine layoutEngine = new SingleColumnPanelLayoutEngine();

		/// <summary>
		/// Holds the column-kind bit and the selection bit.
		/// </summary>
		Flags flags;
		readonly ReportingColumn column;
		readonly ToolTip toolTip;
		readonly PRIVARA.GUI.SetableTextBox nameBox;
		/// <summary>
		/// A Label for tree and simple columns, otherwise a Button whose Tag is this panel and
		/// whose click opens the matching editor dialog.
		/// </summary>
		readonly Control labelOrButton;
		readonly PRIVARA.PRIVARAForms.Label labelFormat;
		readonly CheckBox checkVisible;
		readonly PRIVARA.GUI.SetableTextBox formatString;
		/// <summary>
		/// Created only for simple, formula and partition columns and null for the others, so the
		/// layout engine and constructor check it before use.
		/// </summary>
		readonly ComboBox? aggregationCombo;
		internal bool IsSelected => flags.HasFlags(FLAG_IS_SELECTED);
		/// <summary>
		/// Returning the shared engine makes WinForms route this panel's layout passes to
		/// SingleColumnPanelLayoutEngine.Layout.
		/// </summary>
		public override LayoutEngine LayoutEngine => layoutEngine;
		internal CheckBox VisibleCheckBox => checkVisible;
		internal PRIVARA.GUI.ReportTabPage ReportTabPage { get; }
		internal ReportingColumn ReportingColumn => column;

		internal WizardColumnPanel(ReportingColumn reportingColumn, PRIVARA.GUI.ReportTabPage reportTabPage) {
			// Layout stays suspended until all children exist, so the engine runs once, in
			// ResumeLayout, against the final set of controls.
			SuspendLayout();
			BackColor = Color.WhiteSmoke;
			ForeColor = Color.Black;
			BorderStyle = BorderStyle.FixedSingle;
			AutoSize = true;
			DoubleBuffered = true;
			Visible = true;
			SetStyle(ControlStyles.ResizeRedraw, true);
			SetStyle(ControlStyles.ContainerControl, true);
			SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
			SetStyle(ControlStyles.Selectable, true);
			SetStyle(ControlStyles.AllPaintingInWmPaint, true);
			ResizeRedraw = true;
			TabStop = true;
			Enabled = true;

			column = reportingColumn;
			ReportTabPage = reportTabPage;
			flags = new Flags();
			// Tree columns always show as checked and the box is disabled, so their visibility
			// cannot be toggled from here.
			checkVisible = new CheckBox{ Checked = reportingColumn.IsVisible || column.ColumnType == ColumnType.TreeColumn, Enabled = column.ColumnType != ColumnType.TreeColumn, AutoSize = true };
			checkVisible.Size = checkVisible.GetPreferredSize(Size);
			// Handlers are attached after the initial Checked and Text values are set, so building
			// the panel issues no change commands.
			checkVisible.CheckedChanged += new EventHandler(OnVisibleChanged);
			nameBox = new PRIVARA.GUI.SetableTextBox { Text = reportingColumn.ToString(), ReadOnly = false, BackColor = Color.White, };
			aggregationCombo = null;

			labelFormat = new PRIVARA.PRIVARAForms.Label { Text = "Format" };
			labelFormat.MouseDown += new MouseEventHandler(OnMouseDown);
			labelFormat.Click += new EventHandler(OnSelect);
			formatString = new PRIVARA.GUI.SetableTextBox();
			// Without a formatter the format box stays empty.
			if(column.Formatter != null)
				formatString.Text = column.Formatter.FormatString;
			formatString.TextChanged += new EventHandler(OnFormatChanged);

			toolTip = new ToolTip();
			// Each case creates labelOrButton and sets its tooltip and the matching type flag; an
			// unknown ColumnType throws, so labelOrButton is always assigned after the switch.
			switch(column.ColumnType) {
				case ColumnType.TreeColumn:
				labelOrButton = new PRIVARA.PRIVARAForms.Label { Text = PRIVARARes.Tree, TextAlign = ContentAlignment.MiddleCenter };
				nameBox.Text = column.Key.ToString();
				nameBox.SetText(column.ToString());
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeTree);
				flags.SetFlags(FLAG_TYPE_TREE);
				break;

				case ColumnType.SimpleColumn:
				labelOrButton = new PRIVARA.PRIVARAForms.Label { Text = PRIVARARes.Data, TextAlign = ContentAlignment.MiddleCenter };
				// Simple columns show their content type name, except Blob, which keeps the
				// generic data caption.
				if(column.ContentType != ContentType.Blob)
					labelOrButton.Text = column.ContentType.ToString();
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeSimple);
				flags.SetFlags(FLAG_TYPE_SIMPLE);
				aggregationCombo = new ComboBox();
				// The selection is matched by the aggregation's ToString text, so these item
				// strings must equal those names. When the column is not a SimpleReportingColumn,
				// the first item, None, is selected.
				aggregationCombo.Items.AddRange(new object[] { "None", "Sum", "Count", "Avg", "Min", "Max", "Unique" });
				if(column is SimpleReportingColumn simple)
					aggregationCombo.SelectedItem = simple.Aggregation.ToString();
				else
					aggregationCombo.SelectedIndex = 0;
				break;

				case ColumnType.WeightedAvgColumn:
				labelOrButton = new Button {
					Text = "w(x)",
					AutoSizeMode = AutoSizeMode.GrowOnly,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeWeighted);
				flags.SetFlags(FLAG_TYPE_WEIGHTED);
				break;

				case ColumnType.FractionColumn:
				labelOrButton = new Button {
					Text = "% of ",
					AutoSizeMode = AutoSizeMode.GrowOnly,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeFraction);
				flags.SetFlags(FLAG_TYPE_FRACTION);
				break;

				case ColumnType.FormulaColumn:
				labelOrButton = new Button {
					Text = "ƒ(x)=",
					AutoSizeMode = AutoSizeMode.GrowOnly,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeFormula);
				flags.SetFlags(FLAG_TYPE_FORMULA);
				aggregationCombo = new ComboBox();
				// Formula columns offer an extra leading Formula entry, which is also the default
				// when the column is not a FormulaReportingColumn.
				aggregationCombo.Items.AddRange(new object[] { "Formula", "None", "Sum", "Count", "Avg", "Min", "Max", "Unique" });
				if(column is FormulaReportingColumn evaluatedColumn)
					aggregationCombo.SelectedItem = evaluatedColumn.Aggregation.ToString();
				else
					aggregationCombo.SelectedIndex = 0;
				break;

				case ColumnType.LimitColumn:
				labelOrButton = new Button {
					Text = "Limit",
					TextAlign = ContentAlignment.MiddleCenter,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.ColumnTypeLimit);
				flags.SetFlags(FLAG_TYPE_LIMIT);
				break;

				case ColumnType.EvolutionColumn:
				labelOrButton = new Button {
					Text = PRIVARARes.ByTime,
					TextAlign = ContentAlignment.MiddleCenter,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.EvolutionColumn);
				flags.SetFlags(FLAG_TYPE_EVOLUTION);
				break;

				case ColumnType.PartitionColumn:
				labelOrButton = new Button {
					Text = PRIVARARes.Partition,
					TextAlign = ContentAlignment.MiddleCenter,
					Tag = this
				};
				labelOrButton.Click += new EventHandler(OnFormulaButtonClick);
				toolTip.SetToolTip(labelOrButton, PRIVARARes.PartitionColumn);
				flags.SetFlags(FLAG_TYPE_PARTITION);
				aggregationCombo = new ComboBox();
				// Partition columns add First and Last to the simple list.
				aggregationCombo.Items.AddRange(new object[] { "None", "Sum", "Count", "Avg", "Min", "Max", "Unique", "First", "Last" });
				if(column is PartitionColumn partitionColumn)
					aggregationCombo.SelectedItem = partitionColumn.Aggregation.ToString();
				else
					aggregationCombo.SelectedIndex = 0;
				break;

				default:
				throw new SwitchException(typeof(ColumnType), column.ColumnType.ToString());
			}
			// Labels cannot open a dialog, so clicking or pressing on them selects the panel and
			// starts a drag, just like the panel body. Buttons keep their click for
			// OnFormulaButtonClick.
			if(labelOrButton is PRIVARA.PRIVARAForms.Label) {
				labelOrButton.Click += new EventHandler(OnSelect);
				labelOrButton.MouseDown += new MouseEventHandler(OnMouseDown);
			}
			nameBox.TextChanged += new EventHandler(OnNameChanged);
			// Leave commits the name; TextChanged only recolours the box while the user types.
			nameBox.Leave += new EventHandler(OnNameEditDone);
			Controls.Add(checkVisible);
			Controls.Add(nameBox);
			Controls.Add(labelOrButton);
			Controls.Add(labelFormat);
			Controls.Add(formatString);

			if(aggregationCombo != null) {
				Controls.Add(aggregationCombo);
				aggregationCombo.DropDownStyle = ComboBoxStyle.DropDownList;
				// SelectionChangeCommitted fires only for user choices, so the SelectedItem set in
				// the switch above does not issue a command.
				aggregationCombo.SelectionChangeCommitted += new EventHandler(OnAggregationChanged);
			}

			// Sizes the panel from its own GetPreferredSize before layout resumes.
			Size = GetPreferredSize(DefaultSize);
			ResumeLayout();
		}

		/// <summary>
		/// Copies the column to the clipboard, then asks the wizard to delete its current panel.
		/// Copy catches its own exceptions, so deletion is attempted even when copying fails;
		/// exceptions from the delete step are caught and ignored here.
		/// </summary>
		internal void Cut() {
			try {
				Copy();
				ReportTabPage.WizardWindow.WizardColumns.DeleteCurrentPanel();
			} catch(Exception) {
			}
		}

		/// <summary>
		/// Serialises the column through ReportingColumn.ToXML into an XMLBuilder and puts the
		/// resulting text on the clipboard; any exception is caught and ignored.
		/// </summary>
		internal void Copy() {
			try {
				var content = new XMLBuilder();
				ReportingColumn.ToXML(content);
				Clipboard.SetText(content.ToString());
			} catch(Exception) {
			}
		}

		/// <summary>
		/// Handles MouseDown from the Format label and a type label. It focuses and selects this
		/// panel, then starts a move drag whose data object carries the panel itself. DoDragDrop
		/// does not return until the drag ends.
		/// </summary>
		void OnMouseDown(object? sender, MouseEventArgs e) {
			Focus();
			OnSelect(this, e);
			DoDragDrop(new DataObject(this), DragDropEffects.Move);
		}

		/// <summary>
		/// Runs the same sequence for presses on the panel body; base.OnMouseDown runs before the
		/// drag, so MouseDown subscribers see the press first.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e) {
			Focus();
			OnSelect(this, e);
			base.OnMouseDown(e);
			DoDragDrop(new DataObject(this), DragDropEffects.Move);
		}

		/// <summary>
		/// Gives live feedback only: the background turns red while the text fails IsNameOK, and
		/// nothing is committed.
		/// </summary>
		void OnNameChanged(object? sender, EventArgs e) {
			if(sender is PRIVARA.GUI.SetableTextBox nameBox) {
				if(IsNameOK(nameBox.Text))
					nameBox.BackColor = Color.White;
				else
					nameBox.BackColor = Color.Red;
			}
		}

		/// <summary>
		/// When focus leaves the name box, a valid name is committed through
		/// ReportCommandNameChanged and an invalid one is replaced by the column's current name. In
		/// both cases the red marking is cleared.
		/// </summary>
		void OnNameEditDone(object? sender, EventArgs e) {
			if(sender is PRIVARA.GUI.SetableTextBox nameBox) {
				if(IsNameOK(nameBox.Text))
					ReportTabPage.Execute(new ReportCommandNameChanged(column, nameBox));
				else
					nameBox.SetText(column.ToString());
				nameBox.BackColor = Color.White;
			}
		}

		/// <summary>
		/// Accepts a name when it is non-empty, the current config has a column collection, and no
		/// other column's key equals Key.New(newName). The panel's own column is skipped, so
		/// keeping the unchanged name passes, while typing the name of a different existing column
		/// fails.
		/// </summary>
		bool IsNameOK(string newName) {
			if(string.IsNullOrEmpty(newName))
				return false;
			Key key = Key.New(newName);
			var cc = ReportTabPage.CurrentConfig.ColumnCollection;
			if(cc == null)
				return false;
			foreach(var col in cc)
				if(col != column && key.Equals(col.Key))
					return false;
			return true;
		}

		/// <summary>
		/// Issues ReportCommandFormatChanged only when the typed text differs from the formatter's
		/// current format string.
		/// </summary>
		void OnFormatChanged(object? sender, EventArgs e) {
			if(sender is PRIVARA.GUI.SetableTextBox formatString)
				if(!string.Equals(column.Formatter?.FormatString, formatString.Text))
					ReportTabPage.Execute(new ReportCommandFormatChanged(column, formatString, formatString.Text));
		}

		void OnAggregationChanged(object? sender, EventArgs e) {
			if(sender is ComboBox comboBox) {
				// Selects this panel first so the wizard's selection matches the column being
				// changed.
				OnSelect(sender, e);
				ReportTabPage.Execute(new ReportCommandAggregationChanged(column, comboBox));
			}
		}

		/// <summary>
		/// Collects the names offered to the expression boxes: keys from the report data and from
		/// the configured columns. They are merged in a HashSet, so a key present in both appears
		/// once. The list follows HashSet enumeration order and is not sorted.
		/// </summary>
		List<string> GetExpressionKeys() {
			var combined = new HashSet<Key>(ReportTabPage.ReportData.KeyList);
			combined.UnionWith(ReportTabPage.CurrentConfig.ColumnCollection.Keys);
			var list = new List<string>(combined.Count);
			foreach(var key in combined)
				list.Add(key.ToKeyString());
			return list;
		}

		/// <summary>
		/// Opens the modal editor that matches the column type and, only when it closes with OK,
		/// turns its result into a command. Tree and simple columns have labels rather than
		/// buttons, so they reach the default case and nothing happens.
		/// </summary>
		void OnFormulaButtonClick(object? sender, EventArgs e) {
			switch(column.ColumnType) {
				case ColumnType.FormulaColumn:
				if(column is FormulaReportingColumn formulaColumn) {
					var input = new OneFormulaForm(formulaColumn.ToString(), "f(x) = ", formulaColumn.Formula, GetExpressionKeys());
					if(input.ShowDialog() == DialogResult.OK) {
						Expression? text = input.GetExpression();
						// A null expression from the dialog leaves the column untouched.
						if(text != null)
							ReportTabPage.Execute(new ReportCommandFormulaChanged(formulaColumn, text));
					}
				}
				break;

				case ColumnType.FractionColumn:
				if(column is FractionReportingColumn fractionColumn) {
					var input = new OneFormulaForm(fractionColumn.ToString(), "f(x) = ", fractionColumn.Expression, GetExpressionKeys());
					if(input.ShowDialog() == DialogResult.OK) {
						Expression? text = input.GetExpression();
						if(text != null)
							ReportTabPage.Execute(new ReportCommandFractionFormulaChanged(fractionColumn, text));
					}
				}
				break;

				case ColumnType.WeightedAvgColumn:
				if(column is WeightedAvgReportingColumn weightedColumn) {
					var input = new TwoFormulaForm(weightedColumn.ToString(), "avgerage of ", weightedColumn.Expression, "weighted by ", weightedColumn.Weight, GetExpressionKeys());
					if(input.ShowDialog() == DialogResult.OK) {
						Expression? expression = input.GetExpression();
						// The weight is passed even when null; only a missing expression cancels
						// the command.
						Expression? weight = input.GetWeight();
						if(expression != null)
							ReportTabPage.Execute(new ReportCommandWeightedAverageFormulasChanged(weightedColumn, expression, weight));
					}
				}
				break;

				case ColumnType.LimitColumn:
				if(column is LimitReportingColumn limitColumn) {
					var input = new LimitForm(limitColumn);
					// LimitForm keeps its edits in its own LimitReportingColumn built from this
					// one; the command receives both, and only on OK.
					if(input.ShowDialog() == DialogResult.OK)
						ReportTabPage.Execute(new ReportCommandLimitColumnChanged(limitColumn, input.GetLimitColumn()));
				}
				break;

				case ColumnType.EvolutionColumn:
				if(column is EvolutionReportingColumn evolutionColumn) {
					// Evolution and partition editors are offered only the configured column keys,
					// not the report data keys that GetExpressionKeys adds.
					var keys = new List<Key>(ReportTabPage.CurrentConfig.ColumnCollection.Keys);
					var input = new EvolutionForm(evolutionColumn, keys);
					if(input.ShowDialog() == DialogResult.OK)
						ReportTabPage.Execute(new ReportCommandEvolutionColumnChanged(evolutionColumn, input.GetExpression() ?? evolutionColumn.Expression, input.GetWeight(), input.GetFromToday(), input.GetBy()));
				}
				break;

				case ColumnType.PartitionColumn:
				if(column is PartitionColumn partitionColumn) {
					var keys = new List<Key>(ReportTabPage.CurrentConfig.ColumnCollection.Keys);
					// Like LimitForm, PartitionForm works on a PartitionColumn of its own, and the
					// command receives it only on OK.
					var input = new PartitionForm(partitionColumn, keys);
					if(input.ShowDialog() == DialogResult.OK)
						ReportTabPage.Execute(new ReportCommandPartitionColumnChanged(partitionColumn, input.GetPartitionColumn()));
				}
				break;

				default:
				return;
			}
		}

		/// <summary>
		/// Compares against the column's stored flag, so a check state that already matches issues
		/// no ReportCommandChangeVisible.
		/// </summary>
		void OnVisibleChanged(object? sender, EventArgs e) {
			if(sender is CheckBox vis && column.IsVisible != checkVisible.Checked)
				ReportTabPage.Execute(new ReportCommandChangeVisible(column, vis, vis.Checked));
		}

		/// <summary>
		/// Walks up the parent chain to the nearest WizardColumns. It marks this panel selected and
		/// every other WizardColumnPanel among that control's direct children unselected, then
		/// reports this panel's child index. If this panel is not a direct child, the index passed
		/// is -1. Without a WizardColumns ancestor nothing happens.
		/// </summary>
		internal void OnSelect(object? sender, EventArgs e) {
			for(Control? parent = Parent; parent != null; parent = parent.Parent) {
				if(parent is WizardColumns wizardColumns) {
					int selectedIndex = -1;
					for(int i = 0; i < wizardColumns.Controls.Count; ++i) {
						if(wizardColumns.Controls[i] == this) {
							selectedIndex = i;
							SetSelected(true);
						} else if(wizardColumns.Controls[i] is WizardColumnPanel other)
							other.SetSelected(false);
					}
					wizardColumns.SetSelectedIndex(selectedIndex);
					return;
				}
			}
		}

		/// <summary>
		/// Returns early when the state is unchanged, so repeated OnSelect calls do not refocus or
		/// repaint. Selecting paints the panel light gray and takes focus; deselecting restores
		/// WhiteSmoke.
		/// </summary>
		void SetSelected(bool isSelected) {
			if(isSelected == flags.HasFlags(FLAG_IS_SELECTED))
				return;
			if(isSelected) {
				flags.SetFlags(FLAG_IS_SELECTED);
				BackColor = Color.LightGray;
				Focus();
			} else {
				flags.RemoveFlags(FLAG_IS_SELECTED);
				BackColor = Color.WhiteSmoke;
			}
			Invalidate();
		}

		/// <summary>
		/// Ignores proposedSize. The width covers the measured MEASURESTRING plus the column key,
		/// one font height for the check box and 20 pixels of margin; the height fits two name-box
		/// rows plus 15. For example, Font.Height 15, a measured width of 120 and a name box 20
		/// high give 155 by 55.
		/// </summary>
		public override Size GetPreferredSize(Size proposedSize) {
			int width = 20 + Font.Height + TextRenderer.MeasureText(MEASURESTRING + column.Key.ToString(), Font).Width;
			int height = 2 * nameBox.Height + 15;
			return new Size(width, height);
		}

		/// <summary>
		/// Modal dialog with one ExpressionTextBox, used for formula and fraction columns; the
		/// caller reads GetExpression after ShowDialog returns OK.
		/// </summary>
		sealed class OneFormulaForm : Form {
			internal readonly ExpressionTextBox textBox;

			internal OneFormulaForm(string title, string labelText, Expression text, IEnumerable<string> fields) {
				MinimizeBox = false;
				MaximizeBox = false;
				TRCGUI.Initialize(this);
				Text = title;
				ShowInTaskbar = false;

				var border = new BorderLayout();

				var label = new PRIVARA.PRIVARAForms.Label { Text = labelText, TextAlign = ContentAlignment.MiddleCenter, Dock = DockStyle.Fill };
				// Places the label on the left, the expression box filling the centre, and OK and
				// Cancel in a bar at the bottom.
				border.SetWest(label, label.Width, false);

				textBox = new ExpressionTextBox(text) { Dock = DockStyle.Fill, };
				textBox.AddFields(fields);

				border.SetCenter(textBox);

				var buttonBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center) { Dock = DockStyle.Fill, };
				// Each button's Tag holds the DialogResult that OnClick applies.
				var okButton = new Button { Tag = DialogResult.OK, Text = "OK", }; okButton.Click += new EventHandler(OnClick);
				var cancelButton = new Button { Tag = DialogResult.Cancel, Text = PRIVARARes.Cancel, }; cancelButton.Click += new EventHandler(OnClick);
				TRCGUI.SetUniquePreferredSize(okButton, cancelButton);
				buttonBar.Controls.Add(okButton);
				buttonBar.Controls.Add(cancelButton);

				border.SetSouth(buttonBar, buttonBar.GetPreferredSize(Size).Height, false);

				// Preset to Cancel so that closing the window any other way reports Cancel to
				// ShowDialog.
				DialogResult = DialogResult.Cancel;
				// Uses integer arithmetic: Font.Height 16 gives 120, so the dialog starts at 480
				// by 120.
				var fontHeight = Font.Height * 15 / 2;
				Size = new Size(4 * fontHeight, fontHeight);
				Controls.Add(border);
			}

			/// <summary>
			/// Setting DialogResult ends ShowDialog; Hide removes the window while the caller still
			/// reads textBox.
			/// </summary>
			void OnClick(object? sender, EventArgs e) {
				if(sender is Button button && button.Tag is DialogResult result) {
					DialogResult = result;
					Hide();
				}
			}

			internal Expression? GetExpression() => textBox.GetExpression();

			/// <summary>
			/// Each time the dialog appears, the expression box gets focus with the caret after its
			/// last character.
			/// </summary>
			protected override void OnVisibleChanged(EventArgs e) {
				base.OnVisibleChanged(e);
				if(Visible) {
					textBox.Select();
					textBox.Focus();
					textBox.SelectionStart = textBox.Text.Length;
				}
			}
		}

		/// <summary>
		/// Modal dialog with two labelled expression boxes in a 2 by 2 grid, used for weighted
		/// averages and, through EvolutionForm, for evolution columns. GetExpression reads the
		/// first box and GetWeight the second.
		/// </summary>
		class TwoFormulaForm : Form {
			internal protected readonly ExpressionTextBox expressionBox1;
			internal protected readonly ExpressionTextBox expressionBox2;
			/// <summary>
			/// Exposed to the subclass so EvolutionForm can add a north section to the same layout.
			/// </summary>
			internal protected readonly BorderLayout borderLayout = null!;

			internal TwoFormulaForm(string title, string labelText1, Expression expression1, string labelText2, Expression expression2, IEnumerable<string> fields) {
				MinimizeBox = false;
				MaximizeBox = false;
				Icon = PRIVARAApplication.Icon;
				Owner = PRIVARAApplication.MainForm;
				StartPosition = FormStartPosition.CenterParent;
				Text = title;
				ShowInTaskbar = false;

				borderLayout = new BorderLayout();

				var label1 = new PRIVARA.PRIVARAForms.Label { Text = labelText1, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
				var label2 = new PRIVARA.PRIVARAForms.Label { Text = labelText2, TextAlign = ContentAlignment.MiddleLeft, Dock = DockStyle.Fill };
				expressionBox1 = new ExpressionTextBox(expression1) { Dock = DockStyle.Fill, };
				expressionBox2 = new ExpressionTextBox(expression2) { Dock = DockStyle.Fill, };
				expressionBox1.AddFields(fields);
				expressionBox2.AddFields(fields);

				var tableLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 2, };
				// The label column is as wide as the wider label plus the form margin. The two
				// rows share the height equally because both percent weights are 0.5.
				tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Margin.Horizontal + Math.Max(label1.Width, label2.Width)));
				tableLayout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
				tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 0.5f));
				tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 0.5f));

				tableLayout.Controls.Add(label1, 0, 0);
				tableLayout.Controls.Add(expressionBox1, 1, 0);
				tableLayout.Controls.Add(label2, 0, 1);
				tableLayout.Controls.Add(expressionBox2, 1, 1);

				borderLayout.SetCenter(tableLayout);

				var okButton = new Button { Tag = DialogResult.OK, Text = "OK", }; okButton.Click += new EventHandler(OnClick);
				var cancelButton = new Button { Tag = DialogResult.Cancel, Text = PRIVARARes.Cancel, }; cancelButton.Click += new EventHandler(OnClick);
				TRCGUI.SetUniquePreferredSize(okButton, cancelButton);
				var buttonBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center) { Dock = DockStyle.Fill, };
				buttonBar.Controls.Add(okButton);
				buttonBar.Controls.Add(cancelButton);
				borderLayout.SetSouth(buttonBar, buttonBar.GetPreferredSize(Size).Height, false);

				DialogResult = DialogResult.Cancel;
				// Font.Height 16 gives 160, so the dialog starts at 480 by 160.
				var screenHeight = 10 * Font.Height;
				Size = new Size(3 * screenHeight, screenHeight);
				Controls.Add(borderLayout);
			}

			void OnClick(object? sender, EventArgs e) {
				if(sender is Button button && button.Tag is DialogResult result) {
					DialogResult = result;
					Hide();
				}
			}

			internal Expression GetExpression() => expressionBox1.GetExpression();
			internal Expression GetWeight() => expressionBox2.GetExpression();
		}

		/// <summary>
		/// Adds an "Evolution by" key choice and a "from today" check box above the two formula
		/// boxes inherited from TwoFormulaForm.
		/// </summary>
		sealed class EvolutionForm : TwoFormulaForm {
			readonly CheckBox checkBox;
			readonly ComboBox comboBox;

			internal EvolutionForm(EvolutionReportingColumn column, List<Key> keyList) : base(column.Key.ToString(), "average of", column.Expression, "weighted by", column.Weight, keyList.ConvertAll(k => k.ToKeyString())) {
				var bar = new BarLayout(Orientation.Horizontal, ControlAlignment.Near, ControlAlignment.Center) { Padding = new Padding(10), };
				var label = new PRIVARA.PRIVARAForms.Label { Text = "Evolution by" };
				comboBox = new ComboBox();
				// Items are Key objects, so GetBy can cast SelectedItem back. If column.By is not
				// in keyList, IndexOf gives -1, nothing is selected and GetBy returns null.
				comboBox.Items.AddRange(keyList.ToArray());
				comboBox.SelectedIndex = keyList.IndexOf(column.By);
				checkBox = new System.Windows.Forms.CheckBox { Text = "from today", Checked = column.FromToday, };
				bar.Controls.Add(label);
				bar.Controls.Add(comboBox);
				bar.Controls.Add(checkBox);
				// Grows the inherited height by the bar's preferred height so the formula grid
				// keeps its original space.
				var height = bar.GetPreferredSize(Size).Height;
				Size = new Size(Size.Width, height + Size.Height);
				borderLayout.SetNorth(bar, height, false);
			}

			internal Key? GetBy() => comboBox.SelectedItem as Key;

			internal bool GetFromToday() => checkBox.Checked;
		}

		/// <summary>
		/// Modal editor for a limit column. It stacks one LimitGroupBox per rule vertically in a
		/// scrollable area, and GetLimitColumn rebuilds the column from the boxes after OK.
		/// </summary>
		sealed class LimitForm : Form {
			readonly LimitReportingColumn limitColumn;
			readonly List<LimitGroupBox> limitGroupBox;

			internal LimitForm(LimitReportingColumn limitColumn) {
				SuspendLayout();
				// All edits go into this LimitReportingColumn, which is built from the column
				// passed in.
				this.limitColumn = new LimitReportingColumn(limitColumn);
				MinimizeBox = false;
				MaximizeBox = true;
				Text = limitColumn.ToString();
				DoubleBuffered = true;
				ShowInTaskbar = false;
				TRCGUI.Initialize(this);
				// Font.Height 16 gives a starting size of 570 by 480.
				Size = new Size(250 + 20 * Font.Height, 30 * Font.Height);

				limitGroupBox = new List<LimitGroupBox>();
				var leftBar = new BarLayout(Orientation.Vertical, ControlAlignment.Center, ControlAlignment.Streched);

				// Box order is CheckIf, OK, one box per existing warning, one empty Warning box
				// for adding a new rule, then Error. Each title doubles as the kind tag that
				// GetLimitColumn switches on. The CheckIf box has no icon list and the Error box
				// has no expression label.
				limitGroupBox.Add(new LimitGroupBox("CheckIf", PRIVARARes.CheckIf, limitColumn.checkIf ?? new LimitReportingColumn.CheckIf(), null));
				limitGroupBox.Add(new LimitGroupBox("OK", PRIVARARes.OKIf, limitColumn.ok ?? new LimitReportingColumn.OK(), new List<Bitmap> { PRIVARA.PRIVARAForms.Icon.Get("InvisibleIcon")!, PRIVARA.PRIVARAForms.Icon.Get("OK")! }));
				foreach(var warning in limitColumn.warningList)
					limitGroupBox.Add(new LimitGroupBox("Warning", PRIVARARes.WarningIf, warning, new List<Bitmap> { PRIVARA.PRIVARAForms.Icon.Get("InvisibleIcon")!, PRIVARA.PRIVARAForms.Icon.Get("Warning")!, PRIVARA.PRIVARAForms.Icon.Get("OK")! }));
				limitGroupBox.Add(new LimitGroupBox("Warning", PRIVARARes.WarningIf, new LimitReportingColumn.Warning(), new List<Bitmap> { PRIVARA.PRIVARAForms.Icon.Get("InvisibleIcon")!, PRIVARA.PRIVARAForms.Icon.Get("Warning")!, PRIVARA.PRIVARAForms.Icon.Get("OK")! }));
				limitGroupBox.Add(new LimitGroupBox("Error", null, limitColumn.error ?? new LimitReportingColumn.Error(), new List<Bitmap> { PRIVARA.PRIVARAForms.Icon.Get("InvisibleIcon")!, PRIVARA.PRIVARAForms.Icon.Get("Error")! }));
				foreach(var box in limitGroupBox)
					leftBar.Controls.Add(box);

				var borderLayout = new BorderLayout();
				borderLayout.SetCenter(new ScrollLayout(leftBar) { HorizontalScrollMode = ScrollMode.None });

				var okButton = new Button { Tag = DialogResult.OK, Text = "OK", AutoSize = false, }; okButton.Click += new EventHandler(OnClick);
				var cancelButton = new Button { Tag = DialogResult.Cancel, Text = PRIVARARes.Cancel, AutoSize = false, }; cancelButton.Click += new EventHandler(OnClick);
				var buttonBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center) { Dock = DockStyle.Fill, };
				TRCGUI.SetUniquePreferredSize(okButton, cancelButton);
				buttonBar.Controls.Add(okButton);
				buttonBar.Controls.Add(cancelButton);
				// The button strip gets twice the bar's preferred height.
				borderLayout.SetSouth(buttonBar, 2 * buttonBar.GetPreferredSize(Size).Height, false);

				Controls.Add(borderLayout);
				SetStyle(ControlStyles.ResizeRedraw, true);
				ResumeLayout();
			}

			/// <summary>
			/// Repaints once after the user finishes resizing.
			/// </summary>
			protected override void OnResizeEnd(EventArgs e) {
				base.OnResizeEnd(e);
				Invalidate();
			}

			void OnClick(object? sender, EventArgs e) {
				if(sender is Button button && button.Tag is DialogResult result) {
					DialogResult = result;
					Hide();
				}
			}

			/// <summary>
			/// Clears the warning list and refills it from the Warning boxes in display order, so
			/// blanking a warning's expression drops that warning, and the extra empty box adds one
			/// only if an expression was typed into it. CheckIf and OK are replaced only when their
			/// box holds an expression; otherwise the previous value stays. Error is always
			/// rebuilt, without an expression. GetImage is called only for boxes built with an icon
			/// list.
			/// </summary>
			internal LimitReportingColumn GetLimitColumn() {
				limitColumn.warningList.Clear();
				foreach(var lgb in limitGroupBox) {
					switch(lgb.Text) {
						case "CheckIf":
						if(lgb.GetExpression() is Expression cif)
							limitColumn.checkIf = new LimitReportingColumn.CheckIf(lgb.GetText(), lgb.GetColor(), cif);
						break;

						case "OK":
						if(lgb.GetExpression() is Expression ok)
							limitColumn.ok = new LimitReportingColumn.OK(lgb.GetText(), lgb.GetColor(), lgb.GetImage(), ok);
						break;

						case "Warning":
						if(lgb.GetExpression() is Expression warningExpression) {
							var warning = new LimitReportingColumn.Warning { Text = lgb.GetText(), Color = lgb.GetColor(), Icon = lgb.GetImage(), Expression = warningExpression };
							limitColumn.warningList.Add(warning);
						}
						break;

						case "Error":
						limitColumn.error = new LimitReportingColumn.Error(lgb.GetText(), lgb.GetColor(), lgb.GetImage());
						break;
						default: break;
					}
				}
				return limitColumn;
			}

			/// <summary>
			/// One rule editor: an optional label and expression box on top, then the icon chooser,
			/// message text and colour button on the last row.
			/// </summary>
			sealed class LimitGroupBox : GroupBox {
				readonly PRIVARA.GUI.ExpressionTextBox? expressionBox;
				readonly TextBox textBox;
				readonly IconButton? iconButton;
				readonly ColorButton colorButton;

				internal LimitGroupBox(string title, string? expressionLabelText, LimitReportingColumn.IReportingColumnItem item, List<Bitmap>? iconList) {
					Text = title;
					AutoSize = true;
					SuspendLayout();
					SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);

					var table = new TableLayoutPanel { ColumnCount = 3, Dock = DockStyle.Fill, AutoSize = true, };
					// The first column is wide enough for either padded label plus 20 pixels, the
					// middle column takes the remaining width, and the colour button column is
					// fixed at 100.
					table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Math.Max(TRCGUI.MeasureText("     " + PRIVARARes.CheckIf).Width, TRCGUI.MeasureText("     " + PRIVARARes.WarningIf).Width) + 20));
					table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1.0f));
					table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
					// Without label text, as for the Error box, the table has one row and no
					// expression box, so GetExpression returns null.
					if(string.IsNullOrEmpty(expressionLabelText)) {
						table.RowCount = 1;
						table.RowStyles.Add(new RowStyle(SizeType.Percent, 1.0f));
					} else {
						table.RowCount = 2;
						table.RowStyles.Add(new RowStyle(SizeType.Percent, 0.5f));
						table.RowStyles.Add(new RowStyle(SizeType.Percent, 0.5f));
						var label = new PRIVARA.PRIVARAForms.Label { Text = "    " + expressionLabelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, };
						expressionBox = new GUI.ExpressionTextBox(item.Expression) { Dock = DockStyle.Fill, };
						table.Controls.Add(label, 0, 0);
						table.Controls.Add(expressionBox, 1, 0);
						// The expression box spans the text and colour columns.
						table.SetColumnSpan(expressionBox, 2);
					}
					// Row index for the icon, text and colour controls: 0 with one row, 1 with
					// two.
					int row = table.RowCount - 1;

					if(iconList != null) {
						iconButton = new IconButton(iconList, item.Icon);
						table.Controls.Add(iconButton, 0, row);
					}
					textBox = new TextBox { Text = item.Text, Dock = DockStyle.Fill, };
					table.Controls.Add(textBox, 1, row);
					colorButton = new ColorButton(item.Color);
					table.Controls.Add(colorButton, 2, row);

					Controls.Add(table);
					ResumeLayout(false);
				}

				/// <summary>
				/// Keeps the offered width; the height is 3 font heights without an expression box
				/// and 5 with one.
				/// </summary>
				public override Size GetPreferredSize(Size proposedSize) => new Size(proposedSize.Width, (expressionBox == null ? 3 : 5) * Font.Height);

				/// <summary>
				/// Valid only for boxes created with an icon list, because iconButton is null
				/// otherwise.
				/// </summary>
				internal Bitmap? GetImage() => iconButton!.GetImage();

				internal Color GetColor() => colorButton.color;

				internal string GetText() => textBox.Text;

				/// <summary>
				/// Blank or whitespace-only input, or no expression box at all, yields null, which
				/// GetLimitColumn treats as no rule.
				/// </summary>
				internal Expression? GetExpression() {
					if(expressionBox == null || string.IsNullOrWhiteSpace(expressionBox.Text))
						return null;
					return new Expression(expressionBox.Text);
				}

				/// <summary>
				/// Button that cycles through a fixed list of icons on each click.
				/// </summary>
				sealed class IconButton : Button {
					readonly List<Bitmap> iconList;

					internal IconButton(List<Bitmap> iconList, Bitmap iconToShow) {
						AutoSize = false;
						Font = PRIVARAGlobalSettings.Font;
						Height = Font.Height * 3 / 2;
						ImageList = new ImageList();
						this.iconList = iconList;
						foreach(Bitmap icon in iconList)
							ImageList.Images.Add(icon);
						// An icon that is not in the list gives -1, so the first icon is shown.
						int index = iconList.IndexOf(iconToShow);
						ImageIndex = Math.Max(0, index);
					}

					public override Size GetPreferredSize(Size size) =>
						new Size(50, 50);

					protected override void OnClick(EventArgs e) {
						// Wraps to the first image after the last; for example, index 2 of 3
						// images becomes 0. base.OnClick is not called.
						ImageIndex = (ImageIndex + 1) % ImageList!.Images.Count;
					}

					/// <summary>
					/// A bitmap whose Tag reads InvisibleIcon stands for no icon and yields null.
					/// </summary>
					internal Bitmap? GetImage() {
						if(iconList[ImageIndex].Tag?.ToString() == "InvisibleIcon")
							return null;
						return iconList[ImageIndex];
					}
				}

				/// <summary>
				/// Button that shows the chosen colour as its text colour and opens a ColorDialog
				/// when clicked.
				/// </summary>
				sealed class ColorButton : System.Windows.Forms.Button {
					internal Color color;

					internal ColorButton(Color color) {
						Font = PRIVARAGlobalSettings.Font;
						Height = Font.Height * 3 / 2;
						AutoSize = false;
						Anchor = (AnchorStyles.Top | AnchorStyles.Left);
						this.color = color;
						BackColor = Color.White;
						// An empty colour leaves the default text colour.
						if(!color.IsEmpty)
							ForeColor = color;
						Text = PRIVARARes.Color;
					}

					protected override void OnClick(EventArgs e) {
						var colorDialog = new ColorDialog();
						colorDialog.Color = this.color;
						colorDialog.FullOpen = true;
						// Cancelling the dialog keeps the previous colour.
						if(colorDialog.ShowDialog() == DialogResult.OK) {
							color = colorDialog.Color;
							if(!color.IsEmpty)
								ForeColor = color;
						}
					}
				}
			}
		}

		/// <summary>
		/// Modal editor for a partition column: an inner aggregation, an expression, and a growable
		/// list of key and sort-order rows. GetPartitionColumn writes the choices back after OK.
		/// </summary>
		sealed class PartitionForm : Form {
			readonly PartitionColumn partitionColumn;
			readonly ComboBox innerAggregationCombo;
			readonly ExpressionTextBox expressionTextBox;
			/// <summary>
			/// Each pair is a key combo and a sort combo, placed in one row in columns 1 and 2 of
			/// centralPanel.
			/// </summary>
			readonly List<Tuple<ComboBox, ComboBox>> partitionList;
			readonly List<Key> keyList;
			readonly TableLayoutPanel centralPanel;

			internal PartitionForm(PartitionColumn partitionColumn, List<Key> keyList) {
				SuspendLayout();
				TRCGUI.Initialize(this);
				this.partitionColumn = new PartitionColumn(partitionColumn);
				this.keyList = keyList;
				MinimizeBox = false;
				MaximizeBox = true;
				Text = partitionColumn.ToString();
				DoubleBuffered = true;
				SetStyle(ControlStyles.ResizeRedraw, true);
				Size = new Size(250 + 20 * Font.Height, 30 * Font.Height);

				// Rows 0 to 2 hold the aggregation, the expression and the plus/minus bar;
				// partition rows start at row 3.
				centralPanel = new TableLayoutPanel { ColumnCount = 3, RowCount = 3 };
				TRCGUI.Initialize(centralPanel);
				centralPanel.SuspendLayout();

				var partitionLabel = new PRIVARA.PRIVARAForms.Label("Partition");
				centralPanel.Controls.Add(partitionLabel, 0, 0);
				innerAggregationCombo = new ComboBox();
				TRCGUI.Initialize(innerAggregationCombo);
				innerAggregationCombo.Items.AddRange("None|Sum|Count|Avg|Min|Max|Unique".Split('|'));
				innerAggregationCombo.Text = partitionColumn.InnerAggregation.ToString();
				innerAggregationCombo.DropDownStyle = ComboBoxStyle.DropDownList;
				centralPanel.Controls.Add(innerAggregationCombo, 1, 0);
				var ofLabel = new PRIVARA.PRIVARAForms.Label("Of");
				expressionTextBox = new ExpressionTextBox(partitionColumn.Expression) { Dock = DockStyle.Fill };
				expressionTextBox.AddFields(keyList.ConvertAll(k => k.ToKeyString()));
				centralPanel.Controls.Add(ofLabel, 0, 1);
				centralPanel.Controls.Add(expressionTextBox, 1, 1);
				centralPanel.SetColumnSpan(expressionTextBox, 2);

				var overLabel = new PRIVARA.PRIVARAForms.Label("Over");
				centralPanel.Controls.Add(overLabel, 0, 2);
				var plusMinus = new BarLayout(Orientation.Horizontal, ControlAlignment.Near, ControlAlignment.Center);
				var plusButton = new PictureBox { Image = PRIVARA.PRIVARAForms.Icon.Get("Plus")!, SizeMode = PictureBoxSizeMode.AutoSize, BorderStyle = BorderStyle.Fixed3D, };
				plusButton.Click += new EventHandler(PlusClick);
				plusMinus.Controls.Add(plusButton);
				var minusButton = new PictureBox { Image = PRIVARA.PRIVARAForms.Icon.Get("Minus")!, SizeMode = PictureBoxSizeMode.AutoSize, BorderStyle = BorderStyle.Fixed3D, };
				minusButton.Click += new EventHandler(MinusClick);
				plusMinus.Controls.Add(minusButton);

				centralPanel.Controls.Add(plusMinus, 1, 2);

				partitionList = new List<Tuple<ComboBox, ComboBox>>();
				foreach(var item in partitionColumn.PartitionList) {
					var pair = CreatePartitionPair();
					pair.Item1!.Text = item.Item1.ToKeyString();
					// The stored SortOrder is used as an index into the sort combo's items (blank,
					// Asc, Desc), so each value must equal the position of its text.
					pair.Item2!.SelectedIndex = (int)item.Item2;
					partitionList.Add(pair);
				}
				// With no stored partitions, one empty row is shown so there is always something
				// to fill in.
				if(partitionList.Count == 0) {
					var pair = CreatePartitionPair();
					partitionList.Add(pair);
				}
				int startRow = centralPanel.RowCount;
				centralPanel.RowCount += partitionList.Count;
				for(int row = 0; row < partitionList.Count; ++row) {
					int r = startRow + row;
					centralPanel.Controls.Add(partitionList[row].Item1, 1, r);
					centralPanel.Controls.Add(partitionList[row].Item2, 2, r);
				}

				centralPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Margin.Horizontal + partitionLabel.Width));
				centralPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 3.0f));
				centralPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 2.0f));
				// Only the first three rows get explicit heights, of 2, 7 and 2 font heights; the
				// partition rows added later use the default style.
				centralPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 2.0f * Font.Height));
				centralPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 7 * Font.Height));
				centralPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 2.0f * Font.Height));

				var border = new BorderLayout();
				var okButton = new Button { Tag = DialogResult.OK, Text = "OK", AutoSize = false, }; okButton.Click += new EventHandler(OnClick);
				var cancelButton = new Button { Tag = DialogResult.Cancel, Text = PRIVARARes.Cancel, AutoSize = false, }; cancelButton.Click += new EventHandler(OnClick);
				var buttonBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center) { Dock = DockStyle.Fill, };
				TRCGUI.SetUniquePreferredSize(okButton, cancelButton);
				buttonBar.Controls.Add(okButton);
				buttonBar.Controls.Add(cancelButton);
				border.SetSouth(buttonBar, 2 * buttonBar.GetPreferredSize(Size).Height, false);
				border.SetCenter(centralPanel);

				Controls.Add(border);
				centralPanel.ResumeLayout();
				ResumeLayout();
			}

			/// <summary>
			/// The key combo lists a blank entry followed by every key string, and the sort combo
			/// lists blank, Asc and Desc. Both start on the blank entry, and a row whose key stays
			/// blank is ignored by GetPartitionColumn.
			/// </summary>
			Tuple<ComboBox, ComboBox> CreatePartitionPair() {
				var first = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, };
				TRCGUI.Initialize(first);
				first.Items.Add(string.Empty);
				foreach(Key key in keyList)
					first.Items.Add(key.ToKeyString());

				var second = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, };
				first.SelectedIndex = 0;
				TRCGUI.Initialize(second);
				second.Items.Add(string.Empty);
				second.Items.Add("Asc");
				second.Items.Add("Desc");
				second.SelectedIndex = 0;
				return new Tuple<ComboBox, ComboBox>(first, second);
			}

			void PlusClick(object? sender, EventArgs e) {
				var pair = CreatePartitionPair();
				partitionList.Add(pair);
				// Uses a post-increment: with RowCount 4 the new pair goes to row 4 and RowCount
				// becomes 5.
				int row = centralPanel.RowCount++;
				centralPanel.Controls.Add(pair.Item1, 1, row);
				centralPanel.Controls.Add(pair.Item2, 2, row);
			}

			/// <summary>
			/// Removes the last pair and its row. Every row, including the initial empty one, can
			/// be removed, and clicking with none left does nothing.
			/// </summary>
			void MinusClick(object? sender, EventArgs e) {
				if(partitionList.Count > 0) {
					var last = partitionList[partitionList.Count - 1];
					centralPanel.SuspendLayout();
					centralPanel.Controls.Remove(last.Item1);
					centralPanel.Controls.Remove(last.Item2);
					--centralPanel.RowCount;
					centralPanel.ResumeLayout();
					partitionList.RemoveAt(partitionList.Count - 1);
				}
			}

			/// <summary>
			/// Overwrites the form's PartitionColumn. The aggregation comes from the combo text,
			/// the expression is kept when the box yields null, and the partition list is rebuilt
			/// in row order, skipping rows whose key combo is blank. Each sort order is parsed from
			/// the second combo's text.
			/// </summary>
			internal PartitionColumn GetPartitionColumn() {
				partitionColumn.InnerAggregation = AggregationFactory.Create(innerAggregationCombo.Text);
				partitionColumn.Expression = expressionTextBox.GetExpression() ?? partitionColumn.Expression;
				partitionColumn.PartitionList.Clear();
				for(int i = 0; i < partitionList.Count; ++i) {
					if(!string.IsNullOrEmpty(partitionList[i].Item1.Text)) {
						var key = Key.New(partitionList[i].Item1.Text);
						SortOrder order = Parser.ParseSortOrder(partitionList[i].Item2.Text);
						partitionColumn.PartitionList.Add(new Tuple<Key, SortOrder>(key, order));
					}
				}
				return partitionColumn;
			}

			void OnClick(object? sender, EventArgs e) {
				if(sender is Button button && button.Tag is DialogResult result) {
					DialogResult = result;
					Hide();
				}
			}
		}

		/// <summary>
		/// Places a WizardColumnPanel's children at absolute positions. The name box sits on the
		/// first row beside the check box, with the type label or button at the right; the Format
		/// label, format box and aggregation combo fill the second row.
		/// </summary>
		sealed class SingleColumnPanelLayoutEngine : LayoutEngine {
			internal SingleColumnPanelLayoutEngine() { }

			public override bool Layout(object container, LayoutEventArgs layoutEventArgs) {
				// Other containers return true, leaving layout to the parent; for a panel, false
				// tells WinForms the parent need not lay out again.
				if(container is WizardColumnPanel panel) {
					int width = panel.Width;
					int fontHeight = panel.Font.Height;
					int textWidth = TextRenderer.MeasureText(MEASURESTRING, panel.Font).Width; ;

					// Right-aligned with a gap of one MARGIN. For example, a width of 155 and a
					// measured width of 60 put it at x 90.
					panel.labelOrButton.Location = new Point(width - textWidth - MARGIN, MARGIN - 1);
					panel.labelOrButton.Width = textWidth;
					panel.labelOrButton.Height = panel.nameBox.Height + 2;

					if(panel.checkVisible != null) {
						panel.checkVisible.Location = new Point(MARGIN, MARGIN);
						panel.checkVisible.Height = fontHeight;
						int hh = panel.checkVisible.Height;
						// Continuing the example with a font height of 15, the name box starts at
						// 25 and is 155 - 20 - 60 - 15 = 60 wide. It ends at 85, five pixels
						// before the label at 90.
						panel.nameBox.Location = new Point(2 * MARGIN + hh, MARGIN);
						panel.nameBox.Width = width - 4 * MARGIN - textWidth - hh;
					} else {
						panel.nameBox.Location = new Point(MARGIN, MARGIN);
						panel.nameBox.Width = width - 2 * MARGIN - textWidth;
					}
					// The second row starts below the name box plus two margins; a name box 20
					// high gives y 30.
					int next = MARGIN + MARGIN + panel.nameBox.Height;
					panel.labelFormat.Location = new Point(MARGIN, next);
					panel.labelFormat.Width = MARGIN + TextRenderer.MeasureText(panel.labelFormat.Text, panel.Font).Width;
					panel.labelFormat.Height = panel.Font.Height + 2 * MARGIN;
					if(panel.formatString != null) {
						panel.formatString.Location = new Point(2 * MARGIN + panel.labelFormat.Width, next);
						// Stretches the format box so its right edge lines up with the name box's,
						// at 85 in the example.
						panel.formatString.Width = panel.nameBox.Location.X + panel.nameBox.Width - panel.formatString.Location.X;
					}
					if(panel.aggregationCombo != null) {
						// Aligned under the type label; in the example it starts at 90 and is 155
						// - 5 - 90 = 60 wide.
						panel.aggregationCombo.Location = new Point(panel.labelOrButton.Location.X, next);
						panel.aggregationCombo.Width = width - MARGIN - panel.aggregationCombo.Location.X;
					}
					return false;
				}
				return true;
			}
		}
	}
}
