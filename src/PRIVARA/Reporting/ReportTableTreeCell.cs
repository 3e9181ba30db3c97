/*
 * Draws a report grid cell as a tree line for rows tagged with a ReportNode or a TreeNode. It
 * first paints background and borders through the base class with no text, then an expand or
 * collapse arrow indented by the row's level, then the value to its right. Paint stores the icon
 * size and left offset in fields that the hit tests IsAtExpandCollapse and IsAtSelectionIcon read
 * later, so those tests depend on the last paint of this cell. TreeWidth and GetPreferredSize size
 * the cell from the same level-based indentation.
 */
using PRIVARA.Reporting;
using System.Windows.Forms;
using PRIVARA.PRIVARAForms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace PRIVARA.GUI
{
    class ReportTableTreeCell : DataGridViewTextBoxCell
    {
        /// <summary>
        /// Both sizes are upper limits; Paint shrinks them to fit the row height.
        /// </summary>
        const int DEFAULT_ICON_SIZE = 32;
        const int DEFAULT_HALF_ARROW_SIZE = 15;
        static readonly StringFormat stringFormat = new() { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        /// <summary>
        /// Shared by all cells; the images are added in the order unchecked, checked, partly, and
        /// are picked by StateImageIndex % 3.
        /// </summary>
        private static readonly ImageList TreeSelectionImageList;
        /// <summary>
        /// Written by Paint and read by the hit tests, so the tests use this cell's latest paint
        /// geometry and see zero before the first paint.
        /// </summary>
        int IconSize;
        int HalfArrowSize;
        int InitialOffset;

        /// <summary>
        /// Counts one icon slot per level plus one for the arrow, and one more each for a node
        /// image and for the selection box when those apply; a ReportNode at Level 2 gives (2 + 1)
        /// * 32 + 6 = 102 pixels.
        /// </summary>
        public int TreeWidth
        {
            get
            {
                var row = OwningRow;
                var tag = row.Tag;
                int level = 0;
                if (tag is ReportNode rn)
                {
                    level = rn.Level + 1;
                }
                else if (tag is TreeNode tn)
                {
                    level = tn.Level + 1;
                    if (tn.ImageIndex >= 0 && ImageList != null)
                    {
                        level++;
                    }
                }
                if (AllowTreeSelection)
                {
                    level++;
                }
                return level * ReportTableTreeCell.DEFAULT_ICON_SIZE + 6;
            }
        }

        static ReportTableTreeCell()
        {
            TreeSelectionImageList = new();
            TreeSelectionImageList.Images.Add(PRIVARAForms.Icon.Get("_unchecked"));
            TreeSelectionImageList.Images.Add(PRIVARAForms.Icon.Get("_checked"));
            TreeSelectionImageList.Images.Add(PRIVARAForms.Icon.Get("_partly"));
        }

        public bool AllowTreeSelection
        {
            get
            {
                return false;
            }
        }
        public ImageList? ImageList
        {
            get
            {
                return null;
            }
        }

        public override object Clone()
        {
            var retVal = (ReportTableTreeCell)base.Clone();
            return retVal;
        }
        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object? value, object? formattedValue, string? errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            // The base call gets an empty value and formatted value, so it paints background,
            // borders and selection but no text; the tree text is drawn below at the indented
            // position.
            base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, "", "", errorText, cellStyle, advancedBorderStyle, paintParts);
            if (DataGridView.Rows[rowIndex].Tag is ReportNode reportNode)
            {
                // With a 24 pixel row and a margin of 3, IconSize is min(32, 24 - 6) = 18 and
                // HalfArrowSize is min(15, 24 / 3 - 3) = 5.
                IconSize = Math.Min(ReportTableTreeCell.DEFAULT_ICON_SIZE, cellBounds.Height - 2 * DataGridView.Margin.All);
                HalfArrowSize = Math.Min(ReportTableTreeCell.DEFAULT_HALF_ARROW_SIZE, cellBounds.Height / 3 - DataGridView.Margin.All);
                using var brush = new SolidBrush(cellState.HasFlag(DataGridViewElementStates.Selected) ? cellStyle.SelectionForeColor : cellStyle.ForeColor);
                using var pen = new Pen(cellState.HasFlag(DataGridViewElementStates.Selected) ? cellStyle.SelectionForeColor : cellStyle.ForeColor) { Width = 2 };
                InitialOffset = cellBounds.Left + DataGridView.Margin.All;
                // Each level indents by one icon slot from the cell's left edge plus the margin.
                int left = IconSize * reportNode.Level + InitialOffset;
                int centerY = (cellBounds.Top + cellBounds.Bottom) / 2;
                // Leaves get no arrow but keep the slot, so their text lines up with non-leaf
                // nodes at the same level.
                if (!reportNode.IsLeaf)
                { //arrow 
                    using GraphicsPath p = new();
                    int baseline = centerY + HalfArrowSize;
                    int baselineTop = centerY - HalfArrowSize;
                    if (reportNode.HasChildren)
                    { // arrow downwards 
                        // A filled triangle 2 * HalfArrowSize wide, with a vertical right edge and
                        // a horizontal bottom edge.
                        int x = left + 2 * HalfArrowSize;
                        p.AddLine(left, baseline, x, baselineTop);
                        p.AddLine(x, baselineTop, x, baseline);
                        p.AddLine(x, baseline, left, baseline);
                        graphics.FillPath(brush, p);
                    }
                    else
                    { //arrow to the right
                        // The outline moves right by the pen width so the 2 pixel stroke stays
                        // inside the slot.
                        left += (int)pen.Width;
                        // The tip offset is 41 * HalfArrowSize / 29 in integer math; with
                        // HalfArrowSize 5 that is 205 / 29 = 7 pixels.
                        int x = left + 41 * HalfArrowSize / 29;
                        p.AddLine((float)left, baseline + pen.Width, (float)left, baselineTop);
                        p.AddLine(left, baselineTop, x, centerY);
                        p.AddLine(x, centerY, left, baseline);
                        graphics.DrawPath(pen, p);
                    }
                }
                left += IconSize;
                if (value != null)
                {
                    // The text rectangle runs from after the arrow slot to the cell's right edge;
                    // NoWrap keeps it on one line, centred vertically.
                    Rectangle r = new(left, cellBounds.Top, cellBounds.Right - left, cellBounds.Height);
                    graphics.DrawString(value.ToString(), cellStyle.Font, brush, r, stringFormat);
                }
            }
            else if (DataGridView.Rows[rowIndex].Tag is TreeNode treeNode)
            {
                IconSize = Math.Min(ReportTableTreeCell.DEFAULT_ICON_SIZE, cellBounds.Height - 2 * DataGridView.Margin.All);
                HalfArrowSize = Math.Min(ReportTableTreeCell.DEFAULT_HALF_ARROW_SIZE, cellBounds.Height / 3 - DataGridView.Margin.All);
                using var brush = new SolidBrush(cellState.HasFlag(DataGridViewElementStates.Selected) ? cellStyle.SelectionForeColor : cellStyle.ForeColor);
                using var pen = new Pen(cellState.HasFlag(DataGridViewElementStates.Selected) ? cellStyle.SelectionForeColor : cellStyle.ForeColor) { Width = 2 };
                InitialOffset = cellBounds.Left + DataGridView.Margin.All;
                int left = IconSize * treeNode.Level + InitialOffset;
                int centerY = (cellBounds.Top + cellBounds.Bottom) / 2;
                // TreeNode rows use the same layout, with the arrow chosen by child count and
                // IsExpanded instead of IsLeaf and HasChildren.
                if (treeNode.Nodes.Count > 0)
                { //es gibt untergeordnete knoten
                  //arrow 
                    using GraphicsPath p = new();
                    int baseline = centerY + HalfArrowSize;
                    int baselineTop = centerY - HalfArrowSize;
                    if (treeNode.IsExpanded)
                    { // arrow downwards 
                        int x = left + 2 * HalfArrowSize;
                        p.AddLine(left, baseline, x, baselineTop);
                        p.AddLine(x, baselineTop, x, baseline);
                        p.AddLine(x, baseline, left, baseline);
                        graphics.FillPath(brush, p);
                    }
                    else
                    { //arrow to the right
                        left += (int)pen.Width;
                        int x = left + 41 * HalfArrowSize / 29;
                        p.AddLine((float)left, baseline + pen.Width, (float)left, baselineTop);
                        p.AddLine(left, baselineTop, x, centerY);
                        p.AddLine(x, centerY, left, baseline);
                        graphics.DrawPath(pen, p);
                    }
                }
                left += IconSize;
                if (AllowTreeSelection)
                {
                    // StateImageIndex % 3 keeps any non-negative index within the three selection
                    // images.
                    if (treeNode.StateImageIndex >= 0)
                        graphics.DrawImage(TreeSelectionImageList.Images[treeNode.StateImageIndex % 3], left, cellBounds.Top + DataGridView.Margin.All, IconSize, IconSize);
                    left += IconSize;
                }
                if (ImageList != null)
                {
                    if (treeNode.ImageIndex >= 0)
                        graphics.DrawImage(TreeSelectionImageList.Images[treeNode.StateImageIndex % 3], left, cellBounds.Top + DataGridView.Margin.All, IconSize, IconSize);
                    left += IconSize;
                }
                if (value != null)
                {
                    // The text is drawn at a point, not in a rectangle; LineAlignment.Center
                    // centres it on centerY.
                    graphics.DrawString(value.ToString(), cellStyle.Font, brush, left, centerY, stringFormat);
                }
            }
        }
        /// <summary>
        /// Checks only the X coordinate, inclusive at both ends; with IconSize 18, a node at Level
        /// 2 matches X from 36 to 54.
        /// </summary>
        internal bool IsAtExpandCollapse(Point p, TreeNode node)
        {
            //left border of the icon
            int left = IconSize * node.Level;
            if (p.X >= left && p.X <= left + IconSize)
            {
                return true;
            }
            return false;
        }
        internal bool IsAtSelectionIcon(Point p, TreeNode node)
        {
            if (AllowTreeSelection)
            {
                // The selection box sits one slot after the arrow slot, counted from
                // InitialOffset.
                int left = InitialOffset + IconSize * (node.Level + 1);
                if (p.X >= left && p.X <= left + IconSize)
                {
                    return true;
                }
            }
            return false;
        }
        internal bool IsAtExpandCollapse(Point p, ReportNode node)
        {
            //left border of the icon
            int left = IconSize * node.Level;
            if (p.X >= left && p.X <= left + IconSize)
            {
                return true;
            }
            return false;
        }
        internal bool IsAtSelectionIcon(Point p, ReportNode node)
        {
            if (AllowTreeSelection)
            {
                int left = InitialOffset + IconSize * (node.Level + 1);
                if (p.X >= left && p.X <= left + IconSize)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Width is the tree indentation plus the measured text, capped at half the grid's width
        /// once the grid has a width; twice the margin is then added to width and font height.
        /// Example: a grid 400 wide, TreeWidth 102 and text 150 give 252, capped to 200, and a
        /// margin of 3 makes it 206.
        /// </summary>
        protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
        {
            var margins = 2 * DataGridView.Margin.All;
            int rowHeight = cellStyle.Font.Height;
            int width = TreeWidth;
            object? value = this.DataGridView[this.ColumnIndex, rowIndex].Value;
            if (value != null)
            {
                width += graphics.MeasureString(value.ToString()!, cellStyle.Font).ToSize().Width;
            }
            int gridWidth = DataGridView.Width;
            if (gridWidth > 0)
            {
                int contentWith = gridWidth / 2;
                if (contentWith < width)
                {
                    width = contentWith;
                }
            }
            return new Size(width + margins, rowHeight + margins);
        }
    }
}
