/*
 * Lays out up to five controls (north, south, west, east and center) by nesting four
 * SplitContainers. topSplit holds north over bottomSplit, bottomSplit holds leftSplit over south,
 * leftSplit holds west beside rightSplit, and rightSplit holds center beside east. Empty edge
 * panels stay collapsed. The panel's own layout engine calls OnResizeOrLayout, which sizes the
 * containers from the outside in and places each splitter from the edge's default size, the
 * child's preferred size and the panels' minimum sizes. GetPreferredSize adds up the children's
 * preferred sizes so a form can size itself to its content.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace PRIVARA.PRIVARAForms
{
    [DesignerCategory("")]
    internal class BorderLayout : Panel
    {
        /// <summary>
        /// Replaces the default layout engine, so topSplit is sized explicitly by OnResizeOrLayout
        /// rather than through its Dock setting.
        /// </summary>
        private readonly BorderPanelLayoutEngine eh;
        private readonly SplitContainer topSplit;
        private readonly SplitContainer bottomSplit;
        private readonly SplitContainer leftSplit;
        private readonly SplitContainer rightSplit;
        /// <summary>
        /// Default edge sizes, indexed north 0, south 1, west 2, east 3; SetSplitter shows how a
        /// value is read.
        /// </summary>
        private readonly float[] defaultSizes;

        public override LayoutEngine LayoutEngine { get { return eh; } }
        public BorderLayout() : base()
        {
            Margin = new Padding(0);
            Dock = DockStyle.Fill;
            DoubleBuffered = true;
            defaultSizes = new float[4];
            eh = new BorderPanelLayoutEngine();
            // Starts with its north panel collapsed so an empty north takes no space; the other
            // three containers collapse their own edge panel the same way.
            topSplit = new SplitContainer()
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                IsSplitterFixed = true,
                Panel1Collapsed = true,
                Margin = new Padding(0)
            };
            bottomSplit = new SplitContainer()
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Horizontal,
                IsSplitterFixed = true,
                Panel2Collapsed = true,
                Margin = new Padding(0)
            };
            leftSplit = new SplitContainer()
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                IsSplitterFixed = true,
                Panel1Collapsed = true,
                Margin = new Padding(0)
            };
            rightSplit = new SplitContainer()
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                IsSplitterFixed = true,
                Panel2Collapsed = true,
                Margin = new Padding(0)
            };
            // Each container sits in the non-edge panel of the one before it, which leaves
            // rightSplit.Panel1 as the center.
            topSplit.Panel2.Controls.Add(bottomSplit);
            bottomSplit.Panel1.Controls.Add(leftSplit);
            leftSplit.Panel2.Controls.Add(rightSplit);
            Controls.Add(topSplit);
        }

        public Control North 
        { 
            get
            {
                // The Set methods clear a panel before adding, so each panel holds at most one
                // control; an empty panel gives null.
                if (topSplit.Panel1.Controls.Count > 0)
                    return topSplit.Panel1.Controls[0];
                else
                    return null;
            }
        }
        public Control South
        {
            get
            {
                if (bottomSplit.Panel2.Controls.Count > 0)
                    return bottomSplit.Panel2.Controls[0];
                else
                    return null;
            }
        }
        public Control West
        {
            get
            {
                if (leftSplit.Panel1.Controls.Count > 0)
                    return leftSplit.Panel1.Controls[0];
                else
                    return null;
            }
        }
        public Control East
        {
            get
            {
                if (rightSplit.Panel2.Controls.Count > 0)
                    return rightSplit.Panel2.Controls[0];
                else
                    return null;
            }
        }
        public Control Center
        {
            get
            {
                if (rightSplit.Panel1.Controls.Count > 0)
                    return rightSplit.Panel1.Controls[0];
                else
                    return null;
            }
        }

        /// <summary>
        /// A null control clears the edge instead. A negative default size becomes 0, which means
        /// the control's preferred height. The control's minimum height becomes the panel minimum,
        /// and grow unfixes the splitter so the user can move it.
        /// </summary>
        public void SetNorth(Control control, float defaultSize = 0, bool grow = false)
        {
            if (control == null)
            {
                ClearNorth();
                return;
            }
            defaultSizes[0] = Math.Max(defaultSize, 0.0f);
            topSplit.SuspendLayout();
            topSplit.Panel1Collapsed = false;
            topSplit.Panel1.Controls.Clear();
            topSplit.Panel1.Controls.Add(control);
            topSplit.Panel1MinSize = control.MinimumSize.Height;
            topSplit.IsSplitterFixed = !grow;
            topSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// As SetNorth for the bottom edge; the splitter is later placed measuring from the bottom.
        /// </summary>
        public void SetSouth(Control control, float defaultSize = 0, bool grow = false)
        {
            if (control == null)
            {
                ClearSouth();
                return;
            }
            defaultSizes[1] = Math.Max(defaultSize, 0.0f);
            bottomSplit.SuspendLayout();
            bottomSplit.Panel2Collapsed = false;
            bottomSplit.Panel2.Controls.Clear();
            bottomSplit.Panel2.Controls.Add(control);
            bottomSplit.Panel2MinSize = control.MinimumSize.Height;
            bottomSplit.IsSplitterFixed = !grow;
            bottomSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// As SetNorth for the left edge, using widths.
        /// </summary>
        public void SetWest(Control control, float defaultSize = 0, bool grow = false)
        {
            if (control == null)
            {
                ClearWest();
                return;
            }
            defaultSizes[2] = Math.Max(defaultSize, 0.0f);
            leftSplit.SuspendLayout();
            leftSplit.Panel1Collapsed = false;
            leftSplit.Panel1.Controls.Clear();
            leftSplit.Panel1.Controls.Add(control);
            leftSplit.Panel1MinSize = control.MinimumSize.Width;
            leftSplit.IsSplitterFixed = !grow;
            leftSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// As SetWest for the right edge; the splitter is later placed measuring from the right.
        /// </summary>
        public void SetEast(Control control, float defaultSize = 0, bool grow = false)
        {
            if (control == null)
            {
                ClearEast();
                return;
            }
            defaultSizes[3] = Math.Max(defaultSize, 0.0f);
            rightSplit.SuspendLayout();
            rightSplit.Panel2Collapsed = false;
            rightSplit.Panel2.Controls.Clear();
            rightSplit.Panel2.Controls.Add(control);
            rightSplit.Panel2MinSize = control.MinimumSize.Width;
            rightSplit.IsSplitterFixed = !grow;
            rightSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// Unlike the edges, the center control is docked to fill its panel, takes no default size,
        /// and its panel is never collapsed.
        /// </summary>
        public void SetCenter(Control control)
        {
            control.Dock = DockStyle.Fill;
            rightSplit.SuspendLayout();
            rightSplit.Panel1.Controls.Clear();
            rightSplit.Panel1.Controls.Add(control);
            rightSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// Resets the default size, empties and collapses the panel, and fixes the splitter again
        /// before re-laying out.
        /// </summary>
        public void ClearNorth()
        {
            defaultSizes[0] = 0.0f;
            topSplit.SuspendLayout();
            topSplit.Panel1.Controls.Clear();
            topSplit.Panel1Collapsed = true;
            topSplit.IsSplitterFixed = true;
            topSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        public void ClearSouth()
        {
            defaultSizes[1] = 0.0f;
            bottomSplit.SuspendLayout();
            bottomSplit.Panel2.Controls.Clear();
            bottomSplit.Panel2Collapsed = true;
            bottomSplit.IsSplitterFixed = true;
            bottomSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        public void ClearWest()
        {
            defaultSizes[2] = 0.0f;
            leftSplit.SuspendLayout();
            leftSplit.Panel1.Controls.Clear();
            leftSplit.Panel1Collapsed = true;
            leftSplit.IsSplitterFixed = true;
            leftSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        public void ClearEast()
        {
            defaultSizes[3] = 0.0f;
            rightSplit.SuspendLayout();
            rightSplit.Panel2.Controls.Clear();
            rightSplit.Panel2Collapsed = true;
            rightSplit.IsSplitterFixed = true;
            rightSplit.ResumeLayout();
            OnResizeOrLayout();
        }

        /// <summary>
        /// The center panel is only emptied, not collapsed.
        /// </summary>
        public void ClearCenter()
        {
            rightSplit.Panel1.Controls.Clear();
            OnResizeOrLayout();
        }

        public override Size GetPreferredSize(Size size)
        {
            // A missing region counts as zero size.
            Size north = North?.GetPreferredSize(size) ?? Size.Empty,
                south = South?.GetPreferredSize(size) ?? Size.Empty,
                west = West?.GetPreferredSize(size) ?? Size.Empty,
                center = Center?.GetPreferredSize(size) ?? Size.Empty,
                east = East?.GetPreferredSize(size) ?? Size.Empty;
            // For example, west 100, center 300, east 50 and a 4 pixel splitter give a width of
            // 458. The middle row is as high as its tallest control. Splitter widths are counted
            // whether or not the edges are present.
            int width = west.Width + center.Width + east.Width + 2 * topSplit.SplitterWidth,
                height = Math.Max(Math.Max(west.Height, center.Height), east.Height);
            width = Math.Max(width, Math.Max(north.Width, south.Width));
            height += north.Height + south.Height + 2 * topSplit.SplitterWidth;
            // Size.Empty asks for the full size; any other size caps each dimension.
            if (size == Size.Empty)
                return new Size(width, height);
            else
                return new Size(Math.Min(width, size.Width), Math.Min(height, size.Height));
        }

        protected override void OnResize(EventArgs eventArgs)
        {
            base.OnResize(eventArgs);
            // No layout is done while the panel has no area.
            if (Height <= 0 || Width <= 0)
                return;
            // Skips re-layout when topSplit already matches the panel's size.
            if (topSplit.Height == Height && topSplit.Width == Width)
                return;
            OnResizeOrLayout();
        }

        /// <summary>
        /// The order matters: each inner container takes its size from a panel of the outer one,
        /// and that size is only right once the outer splitter has been placed. leftSplit and
        /// rightSplit both take bottomSplit.Panel1's height, and rightSplit's width is what
        /// leftSplit leaves beside west.
        /// </summary>
        private void OnResizeOrLayout()
        {
            topSplit.Height = Height;
            topSplit.Width = Width;
            SetSplitter(topSplit, North, defaultSizes[0], false);
            bottomSplit.Height = topSplit.Panel2.Height;
            bottomSplit.Width = Width;
            SetSplitter(bottomSplit, South, defaultSizes[1], true);
            leftSplit.Height = bottomSplit.Panel1.Height;
            leftSplit.Width = Width;
            SetSplitter(leftSplit, West, defaultSizes[2], false);
            rightSplit.Height = bottomSplit.Panel1.Height;
            rightSplit.Width = leftSplit.Panel2.Width;
            SetSplitter(rightSplit, East, defaultSizes[3], true);
        }

        /// <summary>
        /// A defaultSize above 1 is pixels, one from 0 to 1 is a fraction of the whole
        /// BorderLayout's height or width, and 0 uses the child's preferred size; with no child the
        /// size stays 0. sizeFromEnd turns the size into a distance from the top or left. For
        /// example, a South of preferred height 30 in a bottomSplit 400 high with a 4 pixel
        /// splitter gives 400 - 30 - 4 = 366.
        /// </summary>
        private void SetSplitter(SplitContainer splitContainer, Control child, float defaultSize, bool sizeFromEnd)
        {
            // Any exception raised here, including one from setting SplitterDistance, is
            // swallowed, leaving the splitter where it was.
            try
            {
                int size = 0, size2;
                if (splitContainer.Orientation == Orientation.Horizontal)
                {
                    if (child != null)
                    {
                        // For example, 120 gives 120 pixels, while 0.25 with a Height of 400 gives
                        // 100.
                        if (defaultSize > 1.0f)
                            size = (int)defaultSize;
                        else if (defaultSize > 0.0f)
                            size = (int)(defaultSize * Height);
                        else
                            size = child.GetPreferredSize(Size).Height;
                    }
                    if (sizeFromEnd)
                        size = splitContainer.Height - size - splitContainer.SplitterWidth;

                    // The size is clamped up to panel 1's minimum, then moved back by however much
                    // panel 2 falls short of its minimum. For example, with height 100, a 4 pixel
                    // splitter, minima 10 and 30, and size 80: size2 is 16, so size becomes 66.
                    // With a panel 1 minimum of 70, 66 is too small and the distance is not set.
                    if (size < splitContainer.Panel1MinSize)
                        size = splitContainer.Panel1MinSize;
                    size2 = splitContainer.Height - size - splitContainer.SplitterWidth;
                    if (size2 < splitContainer.Panel2MinSize)
                    {
                        size -= splitContainer.Panel2MinSize - size2;
                        size2 = splitContainer.Panel2MinSize;
                    }
                    if (size >= splitContainer.Panel1MinSize)
                        splitContainer.SplitterDistance = size;
                }
                else
                {
                    // The same steps as the horizontal case, using widths.
                    if (child != null)
                    {
                        if (defaultSize > 1.0f)
                            size = (int)defaultSize;
                        else if (defaultSize > 0.0f)
                            size = (int)(defaultSize * Width);
                        else
                            size = child.GetPreferredSize(Size).Width;
                    }
                    if (sizeFromEnd)
                        size = splitContainer.Width - size - splitContainer.SplitterWidth;
                    if (size < splitContainer.Panel1MinSize)
                        size = splitContainer.Panel1MinSize;
                    size2 = splitContainer.Width - size - splitContainer.SplitterWidth;
                    if (size2 < splitContainer.Panel2MinSize)
                    {
                        size -= splitContainer.Panel2MinSize - size2;
                        size2 = splitContainer.Panel2MinSize;
                    }
                    if (size >= splitContainer.Panel1MinSize)
                        splitContainer.SplitterDistance = size;
                }
            }
            catch { }
        }

        /// <summary>
        /// Installed as every BorderLayout's LayoutEngine, so each layout pass of the panel reruns
        /// OnResizeOrLayout.
        /// </summary>
        public class BorderPanelLayoutEngine : LayoutEngine
        {
            internal BorderPanelLayoutEngine() : base() { }
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                if (container is BorderLayout borderPanel)
                {
                    borderPanel.OnResizeOrLayout();
                }
                return true;
            }
        }
    }
}
