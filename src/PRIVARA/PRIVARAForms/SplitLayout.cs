/*
 * Lays out up to two child controls on either side of a draggable splitter bar inside an optional
 * colored frame. Horizontal stacks them top and bottom, and Vertical places them side by side. An
 * orientation-specific engine, chosen once in the constructor, computes the splitter's default
 * position and places both children around it. Setting SplitterPosition clamps the value into the
 * frame and re-runs that placement. A drag starts with mouse down on the splitter, shows a preview
 * drawn through a GlassPane's Paint event while the mouse moves, and commits on mouse up; Escape
 * cancels it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

namespace PRIVARA.PRIVARAForms {
    [System.ComponentModel.DesignerCategory("")]
    internal class SplitLayout : Control, IContainerControl {
        /// <summary>
        /// The engine chosen by orientation in the constructor, which also serves as this control's
        /// LayoutEngine.
        /// </summary>
        private readonly SplitLayoutEngine layoutEngine;
        private readonly GlassPane glassPane;
        /// <summary>
        /// SplitColor at half alpha, captured when a drag starts and used for the preview.
        /// </summary>
        private Color movingColor;
        /// <summary>
        /// The preview rectangle during a drag; Rectangle.Empty means no drag is in progress, and
        /// each drag handler tests this.
        /// </summary>
        private Rectangle movingSplitter;
        /// <summary>
        /// The committed splitter area in client coordinates; the children are placed around its
        /// position.
        /// </summary>
        private Rectangle splitterRectangle;
        private Control? control1;
        private Control? control2;

        internal Orientation Orientation { get => layoutEngine.Orientation; }
        internal Color FrameColor { get; set; }
        internal Color SplitColor { get; set; }
        internal int FrameWidth { get; set; }
        internal int SplitWidth { get; set; }
        internal bool ShowDisabledSplitter { get; set; }
        /// <summary>
        /// The splitter thickness used for layout is 0 when SplitColor is empty, or when the
        /// control is disabled and ShowDisabledSplitter is false; the second child then starts
        /// right at the splitter position.
        /// </summary>
        private int EffectiveSplitWith { get => SplitColor.IsEmpty || !Enabled && !ShowDisabledSplitter ? 0 : SplitWidth; }
        /// <summary>
        /// The frame thickness used by the engines is 0 when FrameColor is empty.
        /// </summary>
        private int EffectiveFrameWith { get => FrameColor.IsEmpty ? 0 : FrameWidth; }
        /// <summary>
        /// The explicit IContainerControl members; activation just focuses the given control.
        /// </summary>
        Control? IContainerControl.ActiveControl { get; set; }
        bool IContainerControl.ActivateControl(Control active) => active.Focus();

        /// <summary>
        /// The getter reads the splitter's top edge for Horizontal and its left edge for Vertical.
        /// The setter clamps the value between FrameWidth and the far edge minus FrameWidth, then
        /// spans the inner width or height with the effective thickness. When the control is too
        /// small to have an interior, the old rectangle is kept. Either way the children are placed
        /// again. Example: Horizontal, 300x200, FrameWidth 2, thickness 4, value 250 clamps to 198,
        /// giving left 2, top 198, right 298, bottom 202.
        /// </summary>
        internal int SplitterPosition {
            get {
                if (layoutEngine.Orientation != Orientation.Horizontal) {
                    return splitterRectangle.Left;
                }
                return splitterRectangle.Top;
            }
            set {
                Point first = new Point(FrameWidth, FrameWidth);
                Point second = new Point(Width - FrameWidth, Height - FrameWidth);
                if (first.X < second.X && first.Y < second.Y) {
                    if (layoutEngine.Orientation == Orientation.Horizontal) {
                        int splitterPos = Math.Clamp(value, first.Y, second.Y);
                        splitterRectangle = Rectangle.FromLTRB(first.X, splitterPos, second.X, splitterPos + EffectiveSplitWith);
                    } else {
                        int splitterPos = Math.Clamp(value, first.X, second.X);
                        splitterRectangle = Rectangle.FromLTRB(splitterPos, first.Y, splitterPos + EffectiveSplitWith, second.Y);
                    }
                }
                layoutEngine.AdjustControls();
            }
        }

        public override LayoutEngine LayoutEngine { get => layoutEngine; }

        /// <summary>
        /// Replacing a child removes the old one, adds the new one and resets the splitter to its
        /// default for the new pair, all within one suspended layout.
        /// </summary>
        internal Control? Control1 {
            get => control1;
            set {
                if (control1 == value) {
                    return;
                }
                SuspendLayout();
                if (control1 != null) {
                    Controls.Remove(control1);
                }
                control1 = value;
                Controls.Add(control1);
                layoutEngine.RecomputeSplitter();
                ResumeLayout();
            }
        }

        internal Control? Control2 {
            get => control2;
            set {
                if (control2 == value) {
                    return;
                }
                SuspendLayout();
                if (control2 != null) {
                    Controls.Remove(control2);
                }
                control2 = value;
                Controls.Add(control2);
                layoutEngine.RecomputeSplitter();
                ResumeLayout();
            }
        }

        /// <summary>
        /// SplitWidth defaults to 4 pixels at 96 DPI scaled by the device DPI, so 8 at 192 DPI.
        /// FrameWidth starts at 0, so no frame is drawn until it is set.
        /// </summary>
        internal SplitLayout(Orientation orientation) {
            if (orientation == Orientation.Horizontal) {
                layoutEngine = new HSplitLayoutEngine(this);
            } else {
                layoutEngine = new VSplitLayoutEngine(this);
            }
            TRCGUI.Initialize(this);
            Dock = DockStyle.Fill;
            SplitColor = SystemColors.WindowFrame;
            FrameColor = SystemColors.WindowFrame;
            FrameWidth = 0;
            SplitWidth = 4 * TRCGUI.DeviceDpi / 96;
            SetStyle(ControlStyles.ResizeRedraw, true);
            movingSplitter = Rectangle.Empty;
            glassPane = new GlassPane(this);
            glassPane.Paint += PaintMovingMouseBar;
        }

        /// <summary>
        /// Sums the children's preferred sizes along the split axis and takes the larger across it,
        /// treating a missing child as empty. Adds the splitter thickness when it would be shown
        /// and FrameWidth once per axis, then caps the result by the proposed size unless that is
        /// Size.Empty. Example: Horizontal, children 100x50 and 120x60, SplitWidth 4, FrameWidth 0
        /// gives 120x114.
        /// </summary>
        public override Size GetPreferredSize(Size size) {
            Size first = control1?.GetPreferredSize(size) ?? Size.Empty;
            Size second = control2?.GetPreferredSize(size) ?? Size.Empty;
            Size preferredSize;
            if (Orientation == Orientation.Horizontal) {
                preferredSize = new Size(Math.Max(first.Width, second.Width), first.Height + second.Height);
                if (Enabled || ShowDisabledSplitter) {
                    preferredSize.Height += SplitWidth;
                }
            } else {
                preferredSize = new Size(first.Width + second.Width, Math.Max(first.Height, second.Height));
                if (Enabled || ShowDisabledSplitter) {
                    preferredSize.Width += SplitWidth;
                }                
            }
            preferredSize.Height += FrameWidth;
            preferredSize.Width += FrameWidth;
            if (size == Size.Empty) {
                return preferredSize;
            }
            else {
                return new Size(Math.Min(preferredSize.Width, size.Width), Math.Min(preferredSize.Height, size.Height));
            }
        }

        /// <summary>
        /// Each resize moves the splitter back to its default for the current children, such as
        /// half the height when both are present, so a dragged position does not survive a resize.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            layoutEngine.RecomputeSplitter();
            base.OnResize(e);
        }

        /// <summary>
        /// Leaving the control ends any preview and restores the default cursor.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) {
            movingSplitter = Rectangle.Empty;
            base.OnMouseLeave(e);
            Cursor = Cursors.Default;
        }

        /// <summary>
        /// Without a drag, only the cursor changes while the pointer is over the splitter. During a
        /// drag, the preview follows the pointer, and both the glass pane and the preview area are
        /// invalidated.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (Enabled) {
                if (movingSplitter.IsEmpty) {
                    if (splitterRectangle.Contains(e.Location)) {
                        Cursor = layoutEngine.Cursor;
                    }
                } else {
                    movingSplitter = layoutEngine.GetMovingSplitter(e.Location);
                    glassPane.Invalidate();
                    Invalidate(movingSplitter, true);
                }
            }
        }

        /// <summary>
        /// A drag can only start on the committed splitter while the control is enabled.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e);
            if (Enabled && splitterRectangle.Contains(e.Location)) {
                movingColor = Color.FromArgb(127, SplitColor);
                movingSplitter = layoutEngine.GetMovingSplitter(e.Location);
                glassPane.Show();
            }
        }

        /// <summary>
        /// Mouse up always hides the glass pane. After a drag, the preview becomes the splitter
        /// rectangle, and assigning SplitterPosition to itself clamps it and places the children,
        /// with layout suspended so that this runs as one pass.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            glassPane.Hide();
            base.OnMouseUp(e);
            if (!movingSplitter.IsEmpty) {
                SuspendLayout();
                splitterRectangle = layoutEngine.GetMovingSplitter(e.Location);
                SplitterPosition = SplitterPosition;
                movingSplitter = Rectangle.Empty;
                ResumeLayout();
                Invalidate();
            }
        }

        /// <summary>
        /// Escape during a drag discards the preview without moving the splitter and reports the
        /// key as handled; other keys get the base handling.
        /// </summary>
        protected override bool ProcessDialogKey(Keys key) {
            if (!movingSplitter.IsEmpty && (key & Keys.KeyCode) == Keys.Escape) {
                movingSplitter = Rectangle.Empty;
                glassPane.Hide();
                Cursor = Cursors.Default;
                return true;
            }
            return base.ProcessDialogKey(key);
        }

        /// <summary>
        /// Draws the preview only while a drag is active.
        /// </summary>
        private void PaintMovingMouseBar(object? sender, PaintEventArgs e) {
            if (!movingSplitter.IsEmpty) {
                using (SolidBrush movingBrush = new SolidBrush(movingColor)) {
                    e.Graphics.FillRectangle(movingBrush, movingSplitter);
                }
            }
        }

        /// <summary>
        /// The frame is four bands of FrameWidth along the edges and is skipped when the width is 0
        /// or the color is empty. The splitter is filled only when its rectangle has a positive
        /// area, so a zero effective thickness draws nothing.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (FrameWidth > 0) {
                if (!FrameColor.IsEmpty) {
                    using (SolidBrush frameBrush = new SolidBrush(FrameColor)) {
                        e.Graphics.FillRectangle(frameBrush, 0, 0, Width, FrameWidth);
                        e.Graphics.FillRectangle(frameBrush, 0, Height - FrameWidth, Width, FrameWidth);
                        e.Graphics.FillRectangle(frameBrush, 0, 0, FrameWidth, Height);
                        e.Graphics.FillRectangle(frameBrush, Width - FrameWidth, 0, FrameWidth, Height);
                    }
                }
            }
            using (SolidBrush splitBrush = new SolidBrush(SplitColor)) {
                if (splitterRectangle.Height > 0 && splitterRectangle.Width > 0) {
                    using (SolidBrush brush = new SolidBrush(SplitColor)) {
                        e.Graphics.FillRectangle(splitBrush, splitterRectangle);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the orientation-specific logic, working through the owner's fields: the default
        /// splitter position, child placement and the preview rectangle for a pointer position.
        /// </summary>
        private abstract class SplitLayoutEngine : LayoutEngine {
            protected readonly SplitLayout splitLayout;

            internal abstract Orientation Orientation { get; }
            internal abstract Cursor Cursor { get; }

            protected SplitLayoutEngine(SplitLayout splitLayout) {
                this.splitLayout = splitLayout;
            }
            internal abstract void RecomputeSplitter();
            internal abstract void AdjustControls();
            internal abstract Rectangle GetMovingSplitter(Point point);
        }
        private sealed class HSplitLayoutEngine : SplitLayoutEngine {
            internal override Orientation Orientation { get => Orientation.Horizontal; }
            internal override Cursor Cursor { get => Cursors.HSplit; }

            internal HSplitLayoutEngine(SplitLayout splitLayout) : base(splitLayout) {
            }

            /// <summary>
            /// With no first child the splitter sits at the top inside the frame, with no second
            /// child at the bottom, and otherwise halfway; a height of 300 with both children gives
            /// 150.
            /// </summary>
            internal override void RecomputeSplitter() {
                if (splitLayout.control1 == null) {
                    splitLayout.SplitterPosition = splitLayout.EffectiveFrameWith;
                    _ = splitLayout.control2;
                } else if (splitLayout.control2 == null) {
                    splitLayout.SplitterPosition = splitLayout.Height - splitLayout.EffectiveFrameWith;
                } else {
                    splitLayout.SplitterPosition = splitLayout.Height / 2;
                }
            }

            /// <summary>
            /// The first child spans from the frame corner to the splitter's top edge. The second
            /// starts at the position plus the effective thickness and runs to the bottom frame.
            /// Properties are assigned only when they differ. Example: 300x200, no frame, splitter
            /// at 100, thickness 4 gives 300x100 at (0,0) and 300x96 at (0,104).
            /// </summary>
            internal override void AdjustControls() {
                int frameWidth = splitLayout.EffectiveFrameWith;
                if (splitLayout.control1 != null) {
                    Point location = new Point(frameWidth, frameWidth);
                    if (location != splitLayout.control1.Location) {
                        splitLayout.control1.Location = location;
                    }
                    Point opposite = new Point(splitLayout.Width - frameWidth, splitLayout.SplitterPosition);
                    Size size = new Size(opposite.X - location.X, opposite.Y - location.Y);
                    if (size != splitLayout.control1.Size) {
                        splitLayout.control1.Size = size;
                    }
                }
                if (splitLayout.control2 != null) {
                    Point location = new Point(frameWidth, splitLayout.SplitterPosition + splitLayout.EffectiveSplitWith);
                    if (location != splitLayout.control2.Location) {
                        splitLayout.control2.Location = location;
                    }
                    Point opposite = new Point(splitLayout.Width - frameWidth, splitLayout.Height - frameWidth);
                    Size size = new Size(opposite.X - location.X, opposite.Y - location.Y);
                    if (size != splitLayout.control2.Size) {
                        splitLayout.control2.Size = size;
                    }
                }

            }

            /// <summary>
            /// Builds a preview bar across the inner width that is SplitWidth tall. It is pinned to
            /// the top inside the frame when the pointer is above the frame, and to the bottom when
            /// the bar would not fit below the pointer. Otherwise its bottom edge is at the
            /// pointer. Example: no frame, height 200, SplitWidth 4, pointer y 50 gives a bar at y
            /// 46.
            /// </summary>
            internal override Rectangle GetMovingSplitter(Point point) {
                int frameWith = splitLayout.EffectiveFrameWith;
                if (point.Y < frameWith) {
                    return new Rectangle(frameWith, frameWith, splitLayout.Width - 2 * frameWith, splitLayout.SplitWidth);
                } else if (point.Y > splitLayout.Height - frameWith - splitLayout.SplitWidth) {
                    int high = splitLayout.Height - frameWith;
                    return new Rectangle(frameWith, high - splitLayout.SplitWidth, splitLayout.Width - 2 * frameWith, splitLayout.SplitWidth);
                } else {
                    return new Rectangle(frameWith, point.Y - splitLayout.SplitWidth , splitLayout.Width - 2 * frameWith, splitLayout.SplitWidth);
                }
            }
        }

        private sealed class VSplitLayoutEngine : SplitLayoutEngine {
            internal override Orientation Orientation { get => Orientation.Vertical; }
            internal override Cursor Cursor { get => Cursors.VSplit; }

            internal VSplitLayoutEngine(SplitLayout splitLayout) : base(splitLayout) {
            }

            /// <summary>
            /// Uses the same defaults as the horizontal engine along the width: the left edge, the
            /// right edge or half the width.
            /// </summary>
            internal override void RecomputeSplitter() {
                if (splitLayout.control1 == null) {
                    splitLayout.SplitterPosition = splitLayout.EffectiveFrameWith;
                    _ = splitLayout.control2;
                } else if (splitLayout.control2 == null) {
                    splitLayout.SplitterPosition = splitLayout.Width - splitLayout.EffectiveFrameWith;
                } else {
                    splitLayout.SplitterPosition = splitLayout.Width / 2;
                }
            }

            /// <summary>
            /// Mirrors the horizontal placement: the first child lies left of the splitter, and the
            /// second runs from the position plus the effective thickness to the right frame, both
            /// spanning the inner height.
            /// </summary>
            internal override void AdjustControls() {
                int frameWidth = splitLayout.EffectiveFrameWith;
                if (splitLayout.control1 != null) {
                    Point location = new Point(frameWidth, frameWidth);
                    if (location != splitLayout.control1.Location) {
                        splitLayout.control1.Location = location;
                    }
                    Point opposite = new Point(splitLayout.SplitterPosition, splitLayout.Height - frameWidth);
                    Size size = new Size(opposite.X - location.X, opposite.Y - location.Y);
                    if (size != splitLayout.control1.Size) {
                        splitLayout.control1.Size = size;
                    }
                }
                if (splitLayout.control2 != null) {
                    Point location = new Point(splitLayout.SplitterPosition + splitLayout.EffectiveSplitWith, frameWidth);
                    if (location != splitLayout.control2.Location) {
                        splitLayout.control2.Location = location;
                    }
                    Point opposite = new Point(splitLayout.Width - frameWidth, splitLayout.Height - frameWidth);
                    Size size = new Size(opposite.X - location.X, opposite.Y - location.Y);
                    if (size != splitLayout.control2.Size) {
                        splitLayout.control2.Size = size;
                    }
                }
            }

            /// <summary>
            /// Builds a preview bar across the inner height that is SplitWidth wide. It is pinned
            /// to the left or right inside the frame, and otherwise its right edge is at the
            /// pointer's x.
            /// </summary>
            internal override Rectangle GetMovingSplitter(Point point) {
                int frameWith = splitLayout.EffectiveFrameWith;
                if (point.X < frameWith) {
                    return new Rectangle(frameWith, frameWith, splitLayout.SplitWidth, splitLayout.Height - 2 * frameWith);
                } else if (point.X > splitLayout.Width - frameWith - splitLayout.SplitWidth) {
                    return new Rectangle(splitLayout.Width - frameWith - splitLayout.SplitWidth, frameWith, splitLayout.SplitWidth, splitLayout.Height - 2 * frameWith);
                } else {
                    return new Rectangle(point.X - splitLayout.SplitWidth, frameWith, splitLayout.SplitWidth, splitLayout.Height - 2 * frameWith);
                }
            }
        }
    }
}
