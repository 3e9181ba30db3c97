/*
 * Hosts one content control in a filling panel and scrolls it by moving the content to negative
 * offsets taken from a horizontal and a vertical scroll bar. A resize of either the panel or the
 * content runs ResizeChildControl and then UpdateScrollBars. ResizeChildControl stretches the
 * content to the visible area but keeps at least its preferred size on scrollable axes.
 * UpdateScrollBars shows, hides and sets the range of each bar according to its ScrollMode. Scroll
 * bar value changes reposition the content, wheel input on the panel is forwarded to a visible
 * bar, and the panel mirrors the content's background color.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using PRIVARA.Core;

namespace PRIVARA.PRIVARAForms {
    [System.ComponentModel.DesignerCategory("")]
    internal sealed class ScrollLayout : Control {
        /// <summary>
        /// The scrolled content; its Location is set to the negated scroll bar values and its Size
        /// by ResizeChildControl.
        /// </summary>
        private readonly Control control;
        /// <summary>
        /// Subclassed bars that expose their protected wheel handler so the panel can forward its
        /// own wheel events.
        /// </summary>
        private readonly HScrollBar_ xScrollBar;
        private readonly VScrollBar_ yScrollBar;
        /// <summary>
        /// Per-axis policy: Auto shows the bar only when the content exceeds the interior, Always
        /// shows it, None hides it and resets its value to 0.
        /// </summary>
        private ScrollMode horizontalScrollMode;
        private ScrollMode verticalScrollMode;

        internal Control Content { get => control; }

        /// <summary>
        /// Assigning a different mode re-evaluates bar visibility and ranges immediately; the
        /// content itself is not resized until the next resize event.
        /// </summary>
        internal ScrollMode HorizontalScrollMode {
            get => horizontalScrollMode;
            set {
                if (horizontalScrollMode != value) {
                    horizontalScrollMode = value;
                    UpdateScrollBars();
                }
            }
        }

        internal ScrollMode VerticalScrollMode {
            get => verticalScrollMode;
            set {
                if (verticalScrollMode != value) {
                    verticalScrollMode = value;
                    UpdateScrollBars();
                }
            }
        }

        /// <summary>
        /// Write-only; sets the arrow-click step in pixels, which defaults to the content font
        /// height.
        /// </summary>
        internal int SmallXChange { set { xScrollBar.SmallChange = value; UpdateScrollBars(); } }
        internal int SmallYChange { set { yScrollBar.SmallChange = value; UpdateScrollBars(); } }

        /// <summary>
        /// Throws ArgumentNullException on a null content control, then turns off its docking and
        /// autosizing so that only this panel sets its size and position.
        /// </summary>
        public ScrollLayout(Control contentControl) {
            ArgumentNullException.ThrowIfNull(contentControl, nameof(contentControl));

            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw, true);
            SetStyle(ControlStyles.ContainerControl, true);
            Dock = DockStyle.Fill;
            Padding = new Padding(0);
            Margin = new Padding(0);
            horizontalScrollMode = ScrollMode.Auto;
            verticalScrollMode = ScrollMode.Auto;

            // The background starts as the content's color and follows later changes through
            // OnBackColorChanged, so uncovered areas match the content.
            this.BackColor = contentControl.BackColor;
            this.control = contentControl;
            this.control.Dock = DockStyle.None;
            this.control.AutoSize = false;
            this.control.BackColorChanged += OnBackColorChanged;
            // Content size changes run the same resize and scroll bar update as the panel's own
            // resize.
            this.control.SizeChanged += OnSizeChanged;

            // Both bars start hidden, with a line step of one line of the content font.
            xScrollBar = new HScrollBar_() { Dock = DockStyle.Bottom, Visible = false, SmallChange = control.Font.Height };
            yScrollBar = new VScrollBar_() { Dock = DockStyle.Right, Visible = false, SmallChange = control.Font.Height };

            xScrollBar.ValueChanged += ScrollBarValueChanged;
            yScrollBar.ValueChanged += ScrollBarValueChanged;

            // Suspending layout lets all three children be added before a single layout pass runs.
            SuspendLayout();
            Controls.Add(control);
            Controls.Add(yScrollBar);
            Controls.Add(xScrollBar);
            ResumeLayout();

            UpdateScrollBars();
        }

        /// <summary>
        /// Starts from the content's unconstrained preferred size and adds a bar's thickness for
        /// Always, and under Auto only when the proposed size is positive in the compared dimension
        /// and larger than the content; a zero proposed size adds nothing under Auto.
        /// </summary>
        public override Size GetPreferredSize(Size proposedSize) {
            Size preferredSize = control.GetPreferredSize(Size.Empty);
            switch (horizontalScrollMode) {
                case ScrollMode.Auto:
                    if (proposedSize.Height > 0 && preferredSize.Height < proposedSize.Height) {
                        preferredSize.Width += yScrollBar.Width;
                    }
                    break;
                case ScrollMode.Always:
                    preferredSize.Width += yScrollBar.Width;
                    break;
            }
            switch (verticalScrollMode) {
                case ScrollMode.Auto:
                    if (proposedSize.Width > 0 && preferredSize.Width < proposedSize.Width) {
                        preferredSize.Height += xScrollBar.Height;
                    }
                    break;
                case ScrollMode.Always:
                    preferredSize.Height += xScrollBar.Height;
                    break;
            }
            return preferredSize;
        }

        private void OnSizeChanged(object? sender, EventArgs e) {
            ResizeChildControl();
            UpdateScrollBars();
        }

        /// <summary>
        /// Subtracts both bar thicknesses from the panel size, whether or not the bars are visible,
        /// then grows each axis whose mode is not None to at least the preferred size. Example:
        /// panel 300x200, bars 17 thick, preferred 500x100, both modes Auto gives 500x183, so only
        /// horizontal scrolling is needed. Setting control.Size raises SizeChanged, which re-enters
        /// here, but the inputs are unchanged, so the same size results.
        /// </summary>
        private void ResizeChildControl() {
            Size dispSize = new Size(Width, Height);
            dispSize.Width -= yScrollBar.Width;
            dispSize.Height -= xScrollBar.Height;
            Size controlSize = control.GetPreferredSize(Size.Empty);
            if (VerticalScrollMode != ScrollMode.None) {
                if (dispSize.Height < controlSize.Height) {
                    dispSize.Height = controlSize.Height;
                }
            }
            if (HorizontalScrollMode != ScrollMode.None) {
                if (dispSize.Width < controlSize.Width) {
                    dispSize.Width = controlSize.Width;
                }
            }
            control.Size = dispSize;
        }

        /// <summary>
        /// The content is resized first because UpdateScrollBars compares the content's new size
        /// with the interior.
        /// </summary>
        protected override void OnResize(EventArgs e) {
            base.OnResize(e);
            ResizeChildControl();
            UpdateScrollBars();
        }

        /// <summary>
        /// Vertical scrolling takes priority; the horizontal bar gets the wheel only while the
        /// vertical one is hidden, and nothing scrolls when both are hidden.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            base.OnMouseWheel(e);
            if (yScrollBar.Visible) {
                yScrollBar.MouseWheel_(e);
            } else if (xScrollBar.Visible) {
                xScrollBar.MouseWheel_(e);
            }
        }

        /// <summary>
        /// Both offsets are negated so that a bar value shows the content starting that many pixels
        /// in; for example, values (40, 120) put the content at (-40, -120).
        /// </summary>
        private void ScrollBarValueChanged(object? sender, EventArgs e) {
            Point location = new Point(-xScrollBar.Value, -yScrollBar.Value);
            control.Location = location;
            Invalidate();
        }

        private void OnBackColorChanged(object? sender, EventArgs e) {
            BackColor = control.BackColor;
        }

        /// <summary>
        /// The interior always excludes both bar thicknesses. Hiding a bar first sets its Value to
        /// 0, so the content returns to the origin through ScrollBarValueChanged.
        /// </summary>
        internal void UpdateScrollBars() {
            Size interiorSize = new Size(Width - yScrollBar.Width, Height - xScrollBar.Height);
            bool needsVScroll = false;
            bool needsHScroll = false;
            switch (horizontalScrollMode) {
                case ScrollMode.Auto:
                    if (control.Width > interiorSize.Width) {
                        xScrollBar.Visible = true;
                        xScrollBar.BringToFront();
                        xScrollBar.Minimum = 0;
                        needsHScroll = true;
                    }
                    else {
                        xScrollBar.Value = 0;
                        xScrollBar.Visible = false;
                    }
                    break;
                case ScrollMode.None:
                    xScrollBar.Value = 0;
                    xScrollBar.Visible = false;
                    break;
                case ScrollMode.Always:
                    xScrollBar.Visible = true;
                    xScrollBar.BringToFront();
                    xScrollBar.Minimum = 0;
                    needsHScroll = true;
                    break;
                default:
                    // Any value outside the three known modes throws.
                    throw new SwitchException(typeof(ScrollMode), HorizontalScrollMode.ToString());
            }
            switch (verticalScrollMode) {
                case ScrollMode.Auto:
                    if (control.Height > interiorSize.Height) {
                        yScrollBar.Visible = true;
                        yScrollBar.BringToFront();
                        yScrollBar.Minimum = 0;
                        needsVScroll = true;
                    } else {
                        yScrollBar.Value = 0;
                        yScrollBar.Visible = false;
                    }
                    break;
                case ScrollMode.None:
                    yScrollBar.Value = 0;
                    yScrollBar.Visible = false;
                    break;
                case ScrollMode.Always:
                    yScrollBar.Visible = true;
                    yScrollBar.BringToFront();
                    yScrollBar.Minimum = 0;
                    needsVScroll = true;
                    break;
                default:
                    throw new SwitchException(typeof(ScrollMode), verticalScrollMode.ToString());
            }
            // The page size is the interior length when both bars show, otherwise the whole panel
            // length. Maximum is the content length minus one, so the largest reachable Value is
            // content length minus page. Example: content width 500, panel 300, no vertical bar
            // gives LargeChange 300, Maximum 499 and a range of 0 to 200. Math.Max keeps both at
            // least 1 and 0 on tiny sizes.
            if (needsHScroll) {
                if (needsVScroll) {
                    xScrollBar.LargeChange = Math.Max(1, interiorSize.Width);
                }
                else {
                    xScrollBar.LargeChange = Math.Max(1, Width);
                }
                xScrollBar.Maximum = Math.Max(0, control.Width - 1);
            }
            if (needsVScroll) {
                if (needsHScroll) {
                    yScrollBar.LargeChange = Math.Max(1, interiorSize.Height);
                }
                else {
                    yScrollBar.LargeChange = Math.Max(1, Height);
                }
                yScrollBar.Maximum = Math.Max(0, control.Height - 1);
            }
        }

        /// <summary>
        /// Both subclasses expose the protected OnMouseWheel, so the panel can feed a bar wheel
        /// events as if they had occurred over it.
        /// </summary>
        private sealed class HScrollBar_ : HScrollBar {
            internal void MouseWheel_(MouseEventArgs e) {
                OnMouseWheel(e);
            }
        }
        private sealed class VScrollBar_ : VScrollBar {
            internal void MouseWheel_(MouseEventArgs e) {
                OnMouseWheel(e);
            }
        }
    }
}
