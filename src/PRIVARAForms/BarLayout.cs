/*
 * Arranges child controls in a single row or column inside a container whose size follows its
 * children. The constructor picks one of two nested layout engines by orientation, and WinForms
 * calls that engine's Layout for every layout pass. Layout measures each child into a parallel
 * ChildInfo list, gives spare space to auto-sized children when the main axis is stretched,
 * resizes them, and then places each visible child along the axis while hiding the rest.
 * GetPreferredSize and the MinimumSize getter total the same children without placing them.
 * Padding acts as per-child spacing on the main axis and Margin as the border on the cross axis,
 * and children whose IHiddenControl.IsHidden is set are skipped throughout.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using PRIVARA;
using PRIVARA.Core;
using System.Windows.Forms.Layout;
using System.Runtime.CompilerServices;
using System.Xml.Schema;

namespace PRIVARA.PRIVARAForms
{
    [DesignerCategory("")]

    internal class BarLayout : Control, IContainerControl
    {
        /// <summary>
        /// Fixed at construction; it decides both the layout engine and which axis GetPreferredSize
        /// and GetMinimumSize sum along.
        /// </summary>
        public Orientation Orientation { get; }

        /// <summary>
        /// One engine per instance, created in the constructor and returned by the LayoutEngine
        /// override, so WinForms routes every layout pass of this control through it.
        /// </summary>
        private readonly LayoutEngine layoutEngine;

        public override LayoutEngine LayoutEngine
        {
            get { return this.layoutEngine; }
        }

        /// <summary>
        /// The getter always recomputes from the current children, so a value assigned through the
        /// base setter is not what this property returns.
        /// </summary>
        public override Size MinimumSize
        {
            get { return this.GetMinimumSize(); }
        }

        /// <summary>
        /// Stored only; nothing in this class reads it.
        /// </summary>
        Control? IContainerControl.ActiveControl { get; set; }

        /// <summary>
        /// Activation just focuses the control and reports whether Focus succeeded.
        /// </summary>
        bool IContainerControl.ActivateControl(Control active) => active.Focus();

        internal BarLayout(Orientation orientation, ControlAlignment horizontalAlignment, ControlAlignment verticalAlignment)
                : base()
        {
            // AutoSize with GrowAndShrink lets the control grow and shrink to GetPreferredSize as
            // its children change.
            this.AutoSize = true;
            // With TabStop off and Selectable cleared below, the bar itself does not take focus;
            // only its children do.
            this.TabStop = false;
            this.SetAutoSizeMode(AutoSizeMode.GrowAndShrink);

            this.Orientation = orientation;

            // Both engines take the horizontal alignment first and the vertical second, so
            // xAlignment always refers to the horizontal axis whichever orientation is used.
            if (orientation == Orientation.Horizontal)
            {
                this.layoutEngine = new HorizontalLayoutEngine(horizontalAlignment, verticalAlignment);
            }
            else
            {
                this.layoutEngine = new VerticalLayoutEngine(horizontalAlignment, verticalAlignment);
            }

            // Double buffering together with ResizeRedraw repaints the whole control after each
            // resize without flicker.
            this.DoubleBuffered = true;

            this.SetStyle(ControlStyles.ResizeRedraw, true);
            this.SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            this.SetStyle(ControlStyles.UserPaint, true);
            this.SetStyle(ControlStyles.AllPaintingInWmPaint, true);
            this.SetStyle(ControlStyles.DoubleBuffer, true);
            this.SetStyle(ControlStyles.Selectable, false);

            TRCGUI.Initialize(this);
        }

        /// <summary>
        /// Appends in argument order, which becomes the layout order; null entries are skipped
        /// rather than added.
        /// </summary>
        internal void Add(params Control[] controls)
        { 
            foreach (Control control in controls) 
            { 
                if (control != null)
                {
                    this.Controls.Add(control); 
                }
            }
        }

        /// <summary>
        /// Sums children along the main axis and takes the largest on the cross axis, adding
        /// Padding once per counted child and Margin once on the cross axis. Example, horizontal:
        /// children 50x20 and 30x24 with Padding.Horizontal 4 and Margin.Vertical 6 give width
        /// 50+30+2*4 = 88 and height 24+6 = 30.
        /// </summary>
        public override Size GetPreferredSize(Size parentSize)
        {
            // With no children at all the bar collapses to zero; if every child is hidden, the
            // loops count nothing and only the Margin term remains.
            if (this.Controls.Count == 0)
            {
                return new Size(0, 0);
            }

            int w = 0;
            int h = 0;
            int n = 0;
            
            if (this.Orientation == Orientation.Horizontal)
            {
                foreach (Control child in this.Controls)
                {
                    if ((child is not IHiddenControl childInfo) || !childInfo.IsHidden) 
                    {
                        // Auto-sized children report their preferred size for the given parent
                        // size; fixed ones use their current Size.
                        Size size = child.AutoSize ? child.GetPreferredSize (parentSize) : child.Size;

                        h = size.Height > h ? size.Height : h;
                        w += size.Width;
                        ++n;
                    }
                }

                w += n * this.Padding.Horizontal;
                h += this.Margin.Vertical;
            }
            else
            {
                foreach (Control child in this.Controls)
                {
                    if (child is not IHiddenControl childInfo || !childInfo.IsHidden)
                    {
                        Size size = child.AutoSize ? child.GetPreferredSize(parentSize) : child.Size;

                        w = size.Width > w ? size.Width : w;
                        h += size.Height;
                        ++n;
                    }
                }

                    h += n * this.Padding.Vertical;
                    w += this.Margin.Horizontal;
            }           

            return new Size(w, h);
        }

        /// <summary>
        /// Mirrors GetPreferredSize but totals each child's MinimumSize, so the padding and margin
        /// terms match between the two results.
        /// </summary>
        private Size GetMinimumSize()
        {
            if (this.Controls.Count == 0)
            {
                return new Size(0, 0);
            }

            int w = 0;
            int h = 0;
            int n = 0;

            if (this.Orientation == Orientation.Horizontal)
            {
                foreach (Control child in this.Controls)
                {
                    if ((child is not IHiddenControl childInfo) || !childInfo.IsHidden)
                    {
                        Size size = child.MinimumSize; 

                        h = size.Height > h ? size.Height : h;
                        w += size.Width;
                        ++n;
                    }
                }

                w += n * this.Padding.Horizontal;
                h += this.Margin.Vertical;
            }
            else
            {
                foreach (Control child in this.Controls)
                {
                    if (child is not IHiddenControl childInfo || !childInfo.IsHidden)
                    {
                        Size size = child.MinimumSize;

                        w = size.Width > w ? size.Width : w;
                        h += size.Height;
                        ++n;
                    }
                }

                h += n * this.Padding.Vertical;
                w += this.Margin.Horizontal;
            }

            return new Size(w, h);
        }

        /// <summary>
        /// Lays children out left to right; xAlignment controls how spare width is used and
        /// yAlignment how each child sits vertically.
        /// </summary>
        private class HorizontalLayoutEngine : LayoutEngine
        {
            private readonly ControlAlignment xAlignment;
            private readonly ControlAlignment yAlignment;

            public HorizontalLayoutEngine(ControlAlignment xAlignment, ControlAlignment yAlignment)
            {
                this.xAlignment = xAlignment;
                this.yAlignment = yAlignment;
            }

            /// <summary>
            /// Runs in four stages: measure every child, share spare width, resize auto-sized
            /// children, then position them. Returning false tells WinForms the parent does not
            /// need to lay out again.
            /// </summary>
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                int w;
                int h;
                int x;
                int y;
                int n;

                // The engine expects its container to be a BarLayout; the list built below is
                // indexed in step with layout.Controls.
                BarLayout? layout = container as BarLayout;

                if (layout!.Controls.Count == 0)
                {
                    return false;
                }

                int width = layout.Size.Width;

                // Measure childs.
                List<ChildInfo> list = new List<ChildInfo>(layout!.Controls.Count);

                int minWidth = 0;
                int count = 0;

                foreach (Control child in layout.Controls)
                {
                    // Hidden children are still added, with zero size, so list index n always
                    // matches layout.Controls[n].
                    ChildInfo childInfo = new ChildInfo(child, layout.Size);
                    if (childInfo.IsVisible)
                    {
                        ++count;
                        minWidth += childInfo.Width;
                    }

                    list.Add(childInfo);
                }

                // Padding.Horizontal is charged once per visible child, matching GetPreferredSize.
                minWidth += (count * layout.Padding.Horizontal);

                h = layout.Height;
                // w is the spare width left after measuring and is never negative; when the
                // children overflow it is zero, so no stretching or Far/Center offset happens.
                w = Math.Max(0, width - minWidth);

                // Adjust width and Height...
                if (w > 0 && this.xAlignment == ControlAlignment.Streched)
                {
                    // Spare width goes only to auto-sized children, and ChildInfo sets IsAutoSize
                    // only for visible ones. Each gets w / autoSizeCount, and the remainder goes
                    // one pixel at a time to the first ones in order. Example: w = 10 with three
                    // auto-sized children gives 3 each, then the first gets one more.
                    int autoSizeCount = 0;
                    foreach (ChildInfo childInfo in list)
                    {
                        if (childInfo.IsAutoSize)
                        {
                            ++autoSizeCount;
                        }
                    }

                    if (autoSizeCount > 0)
                    {
                        int inc = w / autoSizeCount;
                        foreach (ChildInfo childInfo in list)
                        {
                            if (childInfo.IsAutoSize)
                            {
                                childInfo.Width += inc;
                            }
                        }

                        // After the even split w holds the remainder, which is smaller than
                        // autoSizeCount, so the loop below drains it to zero and w stays zero for
                        // the spacing step.
                        w -= inc * autoSizeCount;

                        if (w > 0)
                        {
                            foreach (ChildInfo childInfo in list)
                            {
                                if (childInfo.IsAutoSize)
                                {
                                    ++childInfo.Width;
                                    if (--w == 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Vertical stretch sets every auto-sized child's height to the bar height minus
                // the vertical margin, regardless of its preferred height.
                if (this.yAlignment == ControlAlignment.Streched)
                {
                    foreach (ChildInfo childInfo in list)
                    {
                        if (childInfo.IsAutoSize)
                        {
                            childInfo.Height = h - layout.Margin.Vertical;
                        }
                    }
                }

                // Adjust size of children.
                for (int i = 0; i < list.Count; ++i)
                {
                    // Only AutoSize children are resized; fixed-size ones keep their own size,
                    // which is also what ChildInfo measured for them.
                    list[i].AdjustSize(layout.Controls[i]);
                }

                // Calculate startpos and spacing...
                x = layout.Padding.Left;
                // Padding.Horizontal is the base gap added after each child; the alignment below
                // may widen it or move the start.
                int spacing = layout.Padding.Horizontal;
                switch (this.xAlignment)
                {
                    // Far keeps the gaps and shifts the whole row right by the spare width.
                    case ControlAlignment.Far:
                        x += w;
                        break;
                    // Center spreads the spare width into Controls.Count + 1 equal slices,
                    // counting hidden children too, and starts at the first gap instead of
                    // Padding.Left. Example: w = 30, two children, Padding.Horizontal 4 give
                    // spacing = 4 + 10 = 14 and x = 14.
                    case ControlAlignment.Center:
                        spacing += w / (layout.Controls.Count + 1);
                        x = spacing;
                        break;
                    // Stretched adds w / Controls.Count to every gap. When auto-sized children
                    // have already absorbed the spare width, w is zero here, so this only widens
                    // gaps when none of them was auto-sized. Example: w = 20 over two children
                    // adds 10 to each gap.
                    case ControlAlignment.Streched:
                        spacing += w / layout.Controls.Count;
                        break;
                    case ControlAlignment.Near:
                        break;
                }

                // Near and Stretched place every child's top at Margin.Top; stretched children
                // were already given the full inner height.
                y = layout.Margin.Top;
                switch (this.yAlignment)
                {
                    case ControlAlignment.Near:
                    case ControlAlignment.Streched:
                        {
                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];

                                if (list[n].IsVisible)
                                {
                                    child.Location = new Point(x, y);
                                    child.Visible = true;

                                    // The advance uses the child's actual width after AdjustSize,
                                    // not the measured one.
                                    x += spacing + child.Width;
                                }
                                else
                                {
                                    // Hidden children are made invisible and take no horizontal
                                    // space.
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    case ControlAlignment.Far:
                        {
                            // Far aligns each child's bottom edge with the bar height minus
                            // Margin.Bottom.
                            h -= layout.Margin.Bottom;

                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];

                                if (list[n].IsVisible)
                                {
                                    y = h - child.Height;
                                    child.Visible = true;
                                    child.Location = new Point(x, y);

                                    x += spacing + child.Width;
                                }
                                else
                                {
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    case ControlAlignment.Center:
                        {
                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];
                                
                                if (list[n].IsVisible)
                                {
                                    // Center splits the leftover height evenly above and below the
                                    // child. Example: height 30 and a child 20 high give y = 5.
                                    y = (h - child.Height) / 2;
                                    child.Visible = true;
                                    child.Location = new Point(x, y);

                                    x += spacing + child.Width;
                                }
                                else
                                {
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    default:
                        throw new SwitchException(typeof(ControlAlignment), this.xAlignment.ToString());
                }

                return false;
            }
        }

        /// <summary>
        /// Column counterpart of HorizontalLayoutEngine: yAlignment distributes spare height and
        /// xAlignment places each child across the width.
        /// </summary>
        private class VerticalLayoutEngine : LayoutEngine
        {
            private readonly ControlAlignment xAlignment;
            private readonly ControlAlignment yAlignment;

            public VerticalLayoutEngine(ControlAlignment xAlignment, ControlAlignment yAlignment)
            {
                this.xAlignment = xAlignment;
                this.yAlignment = yAlignment;
            }

            public override void InitLayout(object child, BoundsSpecified specified)
            {
                base.InitLayout(child, specified);      
            }

            /// <summary>
            /// Same four stages as the horizontal engine with the axes swapped; returns false so
            /// WinForms does not lay out the parent again.
            /// </summary>
            public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
            {
                int w;
                int h;
                int x;
                int y;
                int n;
                int width;
                int height;

                BarLayout layout = container as BarLayout;
                    
                if (layout!.Controls.Count == 0)
                {
                    return false;
                }

                height = layout.Size.Height;
                // The usable width excludes both side margins, and stretched and centered children
                // are sized and placed against it.
                width = layout.Size.Width - layout.Margin.Horizontal;

                // Measure childs.
                List<ChildInfo> list = new List<ChildInfo>(layout.Controls.Count);

                int minHeight = 0;
                int count = 0;

                foreach (Control child in layout.Controls)
                {
                    ChildInfo childInfo = new ChildInfo(child, layout.Size);
                    if (childInfo.IsVisible)
                    {
                        ++count;
                        minHeight += childInfo.Height;
                    }
                    list.Add(childInfo);
                }

                minHeight += (count * layout.Padding.Vertical);

                w = width;
                // h is the spare height after measuring, clamped at zero.
                h = Math.Max(0, height - minHeight);

                // Adjust width and Height...
                if (h > 0 && this.yAlignment == ControlAlignment.Streched)
                {
                    // Spare height is shared as in the horizontal engine: an equal share per
                    // auto-sized child, then the remainder one pixel each to the first ones.
                    // Example: h = 7 with two auto-sized children gives 3 each, and one more to
                    // the first.
                    int autoSizeCount = 0;
                    
                    foreach (ChildInfo childInfo in list)
                    {
                        if (childInfo.IsAutoSize)
                        {
                            ++autoSizeCount;
                        }
                    }

                    if (autoSizeCount > 0)
                    {
                        int inc = h / autoSizeCount;
                        foreach (ChildInfo childInfo in list)
                        {
                            if (childInfo.IsAutoSize)
                            {
                                childInfo.Height += inc;
                            }
                        }

                        // The remainder left here is below autoSizeCount, so the loop below always
                        // brings h to zero.
                        h -= inc * autoSizeCount;

                        if (h > 0)
                        {
                            foreach (ChildInfo childInfo in list)
                            {
                                if (childInfo.IsAutoSize)
                                {
                                    ++childInfo.Height;
                                    if (--h == 0)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                    }
                }

                // Stretched auto-sized children take the full inner width computed above.
                if (this.xAlignment == ControlAlignment.Streched)
                {
                    foreach (ChildInfo childInfo in list)
                    {
                        if (childInfo.IsAutoSize)
                        {
                            childInfo.Width = w;
                        }
                    }
                }

               
                // Adjust size of children.
                for (int i = 0; i < list.Count; ++i)
                {
                    list[i].AdjustSize(layout.Controls[i]);
                }

                // Calculate startpos and spacing...
                y = layout.Padding.Top;
                // The gap and start offset follow the horizontal engine's rules: Far shifts down
                // by h, Center uses Controls.Count + 1 slices, and Stretched adds h /
                // Controls.Count.
                int spacing = layout.Padding.Vertical;
                switch (this.yAlignment)
                {
                    case ControlAlignment.Far:
                        y += h;
                        break;
                    case ControlAlignment.Center:
                        spacing += h / (layout.Controls.Count + 1);
                        y = spacing;
                        break;
                    case ControlAlignment.Streched:
                        spacing += h / layout.Controls.Count;
                        break;
                    case ControlAlignment.Near:
                        break;
                }

                // Near and Stretched put every left edge at Margin.Left.
                x = layout.Margin.Left;
                switch (this.xAlignment)
                {
                    case ControlAlignment.Near:
                    case ControlAlignment.Streched:
                        {
                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];

                                if (list[n].IsVisible)
                                {
                                    child.Visible = true;
                                    child.Location = new Point(x, y);
                                    y += spacing + child.Height;
                                }
                                else
                                {
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    case ControlAlignment.Far:
                        {
                            // Each right edge lands at w - Margin.Right, where w already excludes
                            // both side margins.
                            w -= layout.Margin.Right;

                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];

                                if (list[n].IsVisible)
                                {
                                    x = w - child.Width;
                                    child.Visible = true;
                                    child.Location = new Point(x, y);

                                    y += spacing + child.Height;
                                }
                                else
                                {
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    case ControlAlignment.Center:
                        {
                            for (n = 0; n < list.Count; ++n)
                            {
                                Control child = layout.Controls[n];

                                if (list[n].IsVisible)
                                {
                                    // Centers against the inner width w. Example: w = 100 and a
                                    // child 40 wide give x = 30.
                                    x = (w - child.Width) / 2;
                                    child.Visible = true;
                                    child.Location = new Point(x, y);

                                    y += spacing + child.Height;
                                }
                                else
                                {
                                    child.Visible = false;
                                }
                            }
                        }
                        break;

                    default:
                        throw new SwitchException(typeof(ControlAlignment), this.xAlignment.ToString());
                }

                return false;
            }
        }

        /// <summary>
        /// Per-child measurement taken at the start of a layout pass; the engine then adjusts Width
        /// and Height and writes them back through AdjustSize.
        /// </summary>
        private class ChildInfo
        {
            internal bool IsVisible;
            internal bool IsAutoSize;
            internal int Height;
            internal int Width;

            private ChildInfo() 
            { 
                this.IsVisible = true;
                this.IsAutoSize = false;
                this.Height = 0;
                this.Width = 0;
            }

            /// <summary>
            /// Children that report IsHidden stay invisible, with size zero and IsAutoSize false,
            /// so they add nothing to totals and get no stretch share. Visible auto-sized children
            /// are measured by GetPreferredSize against the bar's size; others use their current
            /// size.
            /// </summary>
            internal ChildInfo(Control child, Size parentSize) : this()
            {
                if (child is IHiddenControl childInfo)
                {
                    this.IsVisible = !childInfo.IsHidden;
                }

                if (this.IsVisible)
                {
                    if (child.AutoSize == true)
                    {
                        this.IsAutoSize = true;

                        Size size = child.GetPreferredSize (parentSize); 

                        this.Height = size.Height;
                        this.Width = size.Width;
                    }
                    else
                    {
                        this.Height = child.Height;
                        this.Width = child.Width;
                    }
                }
            }

            /// <summary>
            /// Writes the computed size only to AutoSize children and skips the assignment when it
            /// already matches, so no needless resize is raised; the child is repainted either way.
            /// </summary>
            internal void AdjustSize(Control child)
            {
                if (child.AutoSize == true)
                {
                    Size size = new Size (this.Width, this.Height);

                    if (child.Size != size)
                    {
                        child.Size = size;
                    }

                    child.Invalidate();
                }
            }
        }
    }
}
