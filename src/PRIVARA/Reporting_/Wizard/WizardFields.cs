/*
 * Lists every simple key of the report data as a FieldPanel that shows the key name and its
 * content type, sorted and placed in a vertical scroll area under a search box. Typing in the
 * search box sets IsHidden on each panel by a case-insensitive substring match on the key, then
 * resizes the list. Pressing the mouse on a panel starts a Copy drag that carries its Key, which
 * WizardColumns accepts to add a column. Dropping a WizardColumnPanel here removes that column,
 * except the one at index 0. All panels share one content-label width, taken from the longest
 * ContentType name, so the type labels line up.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting;

internal class WizardFields : BorderLayout
{
    private readonly BarLayout searchPanel;
    private readonly TextBox searchTextField;
    private readonly BarLayout fieldPanelContainer;
    /// <summary>
    /// The pixel width of the widest ContentType name plus twice Margin.Horizontal, computed once
    /// in the constructor and passed to every FieldPanel.
    /// </summary>
    private readonly int contentLabelSize;
    private readonly ReportTabPage reportTabPage;

    internal WizardFields(ReportTabPage reportTabPage, ReportData reportData)
    {
        SuspendLayout();
        DoubleBuffered = true;
        BackColor = Color.White;
        ResizeRedraw = true;
        AllowDrop = true;
        contentLabelSize = 0;
        this.reportTabPage = reportTabPage;
        foreach (var contentType in Enum.GetValues<ContentType>())
        {
            contentLabelSize = Math.Max(contentLabelSize, TextRenderer.MeasureText(contentType.ToString(), this.Font).Width);
        }
        contentLabelSize += 2 * Margin.Horizontal;
        SetStyle(ControlStyles.ResizeRedraw, true);
        SetStyle(ControlStyles.ContainerControl, true);
        SetStyle(ControlStyles.Selectable, true);
        fieldPanelContainer = new BarLayout(Orientation.Vertical, ControlAlignment.Streched, ControlAlignment.Near)
        {
            Margin = new Padding(20 * TRCGUI.DeviceDpi / 96),
            Padding = new Padding(5 * TRCGUI.DeviceDpi / 96)
        };
        searchPanel = new BarLayout(Orientation.Horizontal, ControlAlignment.Streched, ControlAlignment.Center)
        {
            Margin = new Padding(TRCGUI.IconSize / 2),
            Padding = new Padding(TRCGUI.IconSize / 2)
        };
        var searchPictureBox = new PictureBox
        {
            Image = PRIVARAForms.Icon.Get("Search"),
            Size = new Size(TRCGUI.IconSize, TRCGUI.IconSize)
        };
        searchTextField = new TextBox
        {
            AutoSize = true
        };
        searchTextField.TextChanged += SearchTextChanged;
        searchPanel.Controls.Add(searchPictureBox);
        searchPanel.Controls.Add(searchTextField);
        SetNorth(searchPanel, 0, false);

        // Sorts a new list built from SimpleKeyList, so the list held by ReportData keeps its own
        // order.
        List<Key> keysToSort = [.. reportData.SimpleKeyList];
        SpanSort.Sort(keysToSort);
        fieldPanelContainer.SuspendLayout();
        foreach (Key key in keysToSort)
        {
            // Each panel is created with Visible = false.
            fieldPanelContainer.Controls.Add(new FieldPanel(key, reportData.GetContentType(key), contentLabelSize) { Visible = false });
        }
        // Sizes the container to its preferred size before it goes into the ScrollLayout, so the
        // scroll area has a height to work from.
        fieldPanelContainer.Size = fieldPanelContainer.GetPreferredSize(Size.Empty);
        fieldPanelContainer.ResumeLayout();
        
        // Only vertical scrolling is used.
        SetCenter(new ScrollLayout(fieldPanelContainer) { HorizontalScrollMode = ScrollMode.None });
        ResumeLayout();
    }

    protected override void OnDragEnter(DragEventArgs dragEvent)
    {
        base.OnDragEnter(dragEvent);
        if (dragEvent.Data.GetDataPresent(typeof(WizardColumnPanel)))
        {
            dragEvent.Effect = DragDropEffects.Move & dragEvent.AllowedEffect;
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
        if (dragEvent.AllowedEffect == DragDropEffects.Move && dragEvent.Data.GetData(typeof(WizardColumnPanel)) is WizardColumnPanel columnPanel)
        {
            // The position comes from the column list, not from this control; a panel at index 0
            // is never removed.
            int currentIndex = reportTabPage.WizardWindow.WizardColumns.Controls.GetChildIndex(columnPanel);
            if (currentIndex > 0)
            {
                reportTabPage.Execute(new ReportCommandRemoveColumn(currentIndex));
            }
            return;
        }
        dragEvent.Effect = DragDropEffects.None;
    }

    private void SearchTextChanged(object? sender, EventArgs e)
    {
        // The search text is trimmed and upper-cased, then compared with a case-insensitive
        // Contains; blank text clears IsHidden on every IHiddenControl child.
        var key = searchTextField.Text.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(key))
        {
            foreach (Control control in fieldPanelContainer.Controls)
            {
                if (control is IHiddenControl hiddenControl)
                    hiddenControl.IsHidden = false;
            }
        }
        else
        {
            foreach (Control control in fieldPanelContainer.Controls)
            {
                if (control is FieldPanel panel)
                {
                    panel.IsHidden = !panel.Key.ToString().Contains(key, StringComparison.InvariantCultureIgnoreCase);
                }
            }
        }
        // Recomputes the container height after filtering so the scroll range follows the new
        // list.
        fieldPanelContainer.Height = fieldPanelContainer.GetPreferredSize(Size.Empty).Height;
        fieldPanelContainer.PerformLayout();
    }

    [DesignerCategory("")]
    private class FieldPanel : Panel, IHiddenControl
    {
        /// <summary>
        /// These two fields are internal so the nested layout engine can position them.
        /// </summary>
        internal readonly SetableTextBox keyBox;
        internal readonly PRIVARAForms.Label contentLabel;
        private readonly WizardFieldPanelLayoutEngine layoutEngine;
        private readonly int contentLabelSize;
        public bool IsHidden { get; set; }

        public override LayoutEngine LayoutEngine => layoutEngine;
        internal Key Key { get; }
        internal ContentType ContentType { get; }

        internal FieldPanel(Key key, ContentType contentType, int contentLabelSize)
        {
            Key = key;
            ContentType = contentType;
            this.contentLabelSize = contentLabelSize;
            SuspendLayout();
            layoutEngine = new WizardFieldPanelLayoutEngine();
            AutoSize = true;
            BorderStyle = BorderStyle.FixedSingle;
            BackColor = Color.WhiteSmoke;
            TRCGUI.Initialize(this);
            IsHidden = false;
            Enabled = true;
            keyBox = new SetableTextBox
            {
                Text = Key.ToString(),
                ReadOnly = true,
                BackColor = Color.White,
                AutoSize = true
            };
            contentLabel = new PRIVARAForms.Label(contentType.ToString());
            contentLabel.MouseDown += OnMouseDown;
            Size = GetPreferredSize(Size.Empty);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.ContainerControl, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.Selectable, true);

            Controls.Add(keyBox);
            Controls.Add(contentLabel);
            ResumeLayout();
        }

        public override Size GetPreferredSize(Size proposedSize)
        {
            // Width is the key text measured with the "88MMM88" prefix, plus the shared label
            // width and twice the horizontal margin; height fits two lines of the font plus the
            // vertical margin.
            var width = 2 * Margin.Horizontal + contentLabelSize + TextRenderer.MeasureText("88MMM88" + Key.ToString(), this.Font).Width;
            var height = 2 * this.Font.Height + Margin.Vertical;
            if (proposedSize.IsEmpty)
            {
                return new Size(width, height);
            }
            // With a non-empty proposal, each dimension is capped at the proposed value.
            return new Size(Math.Min(proposedSize.Width, width), Math.Min(proposedSize.Height, height));
        }

        private void OnMouseDown(object? sender, MouseEventArgs e)
        {
            base.Select();
            // A press on the type label starts the same Copy drag as a press on the panel;
            // wrapping the Key in a DataObject lets WizardColumns detect it with
            // GetDataPresent(typeof(Key)).
            DoDragDrop(new DataObject(Key), DragDropEffects.Copy);
            return;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            DoDragDrop(new DataObject(Key), DragDropEffects.Copy);
        }

        private sealed class WizardFieldPanelLayoutEngine : LayoutEngine
        {
            internal WizardFieldPanelLayoutEngine()
            {

            }

            /// <summary>
            /// Places the content label at Width minus the label width minus Margin.Right, centred
            /// vertically, and stretches the key box from the left margin to that point less
            /// Padding.Horizontal. It returns false for a FieldPanel and true for any other
            /// container.
            /// </summary>
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                if (container is FieldPanel fieldPanel)
                {
                    var width = fieldPanel.Width - fieldPanel.contentLabelSize - fieldPanel.Margin.Right;
                    fieldPanel.contentLabel.Location  = new Point(width, (fieldPanel.Height - fieldPanel.contentLabel.Height) / 2);
                    fieldPanel.keyBox.Location = new Point(fieldPanel.Margin.Left, (fieldPanel.Height - fieldPanel.keyBox.Height) / 2);
                    fieldPanel.keyBox.Size = new Size(width - fieldPanel.Margin.Left - fieldPanel.Padding.Horizontal, fieldPanel.keyBox.Height);
                    return false;
                }
                return true;
            }
        }
    }
}
