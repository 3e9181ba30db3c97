/*
 * Lays out a panel's child controls in a single row or column by replacing the panel's layout
 * engine with one of two nested engines chosen by orientation. Each engine first resizes
 * auto-sized visible children and totals their extent. It then derives a start position and a gap
 * along the primary axis from the alignment, and places each child in turn while aligning it on
 * the cross axis. For auto-sizing, the panel sums its children's sizes along the primary axis and
 * takes the maximum across it. That result is cached per proposed size and cleared whenever a
 * child is added or removed or a layout pass starts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Layout;

using PRIVARA.Core;

namespace PRIVARA.GUI
{
	[DesignerCategory("")]
	[Obsolete("Use the version from PRIVARA.PRIVARAForms in the future : using BarLayout = PRIVARA.PRIVARAForms.BarLayout;")]
	internal class BarPanel : Panel
	{
		#region NESTED TYPES

		/// <summary>
		/// Near, Far and Center only position controls, while Streched also resizes them along the
		/// axis it is applied to.
		/// </summary>
		internal enum BarPanelAlignment
		{
			//determines the location (x or y) of the controls
			Near,
			Far,
			Center,

			//determines the size of each control along the primary axis
			Streched,
		}
		/// <summary>
		/// Here xAlignment is the primary, row-wise alignment, and yAlignment aligns each control
		/// within the panel height.
		/// </summary>
		protected class HorizontalLayoutEngine : LayoutEngine
		{
			//determines the x-location of the controls
			private readonly BarPanelAlignment xAlignment;
			//determines the y-location of the controls
			private readonly BarPanelAlignment yAlignment;

			public HorizontalLayoutEngine(BarPanelAlignment xAlignment, BarPanelAlignment yAlignment)
			{
				this.xAlignment = xAlignment;
				this.yAlignment = yAlignment;
			}

			/// <summary>
			/// Always returns false, telling WinForms the parent does not need another layout pass.
			/// </summary>
			public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
			{
				var panel = container as BarPanel;
				if (panel.Controls.Count == 0)
				{
					return false;
				}
				var maxHeight = 0;
				var totalWidth = 0;
				foreach (Control control in panel.Controls)
				{
					if (!control.Visible)
					{
						continue;
					}
					// Auto-sized children are resized to their preferred size for the current
					// panel size before totals are taken; invisible children are left out of the
					// totals.
					if (control.AutoSize)
					{
						control.Size = control.GetPreferredSize(panel.Size);
					}
					if (control.Size.Height > maxHeight)
					{
						maxHeight = control.Size.Height;
					}
					totalWidth += control.Size.Width;
				}

				// The first control starts at the left margin, and Padding.Horizontal is the
				// default gap between controls.
				var x = panel.Margin.Left;
				var offset = panel.Padding.Horizontal;

				switch (xAlignment)
				{
					case BarPanelAlignment.Near:
						break;
					case BarPanelAlignment.Far:
						// Right-aligns the whole block: with width 300, right margin 5, total
						// width 200, padding 4 and 3 controls, x = 300 - 5 - 200 - 8 = 87.
						x = panel.Width - panel.Margin.Right - totalWidth - offset * (panel.Controls.Count - 1);
						break;
					case BarPanelAlignment.Center:
						// Splits the leftover width into Count + 1 equal gaps, used both before
						// the first control and between controls: width 300, total 200 and 3
						// controls give 25.
						offset = panel.Width - totalWidth;
						offset /= panel.Controls.Count + 1;
						x = offset;
						break;
					case BarPanelAlignment.Streched:
						// A single control is widened to fill the space inside the margins, which
						// also avoids dividing by Count - 1 = 0. Otherwise the leftover width
						// becomes the gap, for example (300 - 240) / 3 = 20 for 4 controls.
						if (panel.Controls.Count == 1)
						{
							panel.Controls[0].Width = panel.Width - panel.Margin.Horizontal;
						}
						else
						{
							offset = panel.Width - totalWidth;
							offset /= panel.Controls.Count - 1;
						}
						break;
					default:
						break;
				}

				foreach (Control control in panel.Controls)
				{
					int y;
					switch (yAlignment)
					{
						case BarPanelAlignment.Near:
							y = panel.Margin.Top;
							break;
						case BarPanelAlignment.Far:
							y = panel.Height - control.Height - panel.Margin.Bottom;
							break;
						case BarPanelAlignment.Center:
							// Centers within the full panel height, ignoring the margins.
							y = (panel.Height - control.Height) / 2;
							break;
						case BarPanelAlignment.Streched:
							y = panel.Margin.Top;
							control.Height = panel.Height - panel.Margin.Vertical;
							break;
						default:
							// SwitchException is thrown for any value outside the enum.
							throw new SwitchException(typeof(BarPanelAlignment), yAlignment.ToString());
					}

					control.Location = new Point(x, y);
					// Advances past this control plus the gap computed above.
					x += offset + control.Width;
				}
				return false;
			}
		}

		/// <summary>
		/// In this engine the variable roles are swapped: offset holds the running top position of
		/// the next control, and y holds the gap between controls.
		/// </summary>
		protected class VerticalLayoutEngine : LayoutEngine
		{
			//determines the x-location of the controls
			private readonly BarPanelAlignment xAlignment;
			//determines the y-location of the controls
			private readonly BarPanelAlignment yAlignment;

			public VerticalLayoutEngine(BarPanelAlignment xAlignment, BarPanelAlignment yAlignment)
			{
				this.xAlignment = xAlignment;
				this.yAlignment = yAlignment;
			}

			public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
			{
				var panel = container as BarPanel;
				if (panel.Controls.Count == 0)
				{
					return false;
				}
				var maxWidth = 0;
				var totalHeight = 0;
				foreach (Control control in panel.Controls)
				{
					if (!control.Visible)
					{
						continue;
					}
					if (control.AutoSize)
					{
						control.Size = control.GetPreferredSize(panel.Size);
					}
					if (control.Size.Width > maxWidth)
					{
						maxWidth = control.Size.Width;
					}
					totalHeight += control.Size.Height;
				}

				// With Near, the first control sits at Padding.Vertical and each gap is
				// Margin.Top.
				var y = panel.Margin.Top;
				var offset = panel.Padding.Vertical;
				switch (yAlignment)
				{
					case BarPanelAlignment.Near:
						break;
					case BarPanelAlignment.Far:
						offset += panel.Height - panel.Margin.Bottom - totalHeight - y * (panel.Controls.Count - 1);
						break;
					case BarPanelAlignment.Center:
						// Leftover height is split into Count + 1 parts used as both the start and
						// the gap: height 200, total 120 and 3 controls give 20.
						y = panel.Height - totalHeight;
						y /= panel.Controls.Count + 1;
						offset = y;
						break;
					case BarPanelAlignment.Streched:
						if (panel.Controls.Count == 1)
						{
							panel.Controls[0].Height = panel.Height - panel.Margin.Vertical;
						}
						else
						{
							// With several controls the leftover height becomes the gap while the
							// start stays at Padding.Vertical; a single control is stretched
							// instead.
							y = panel.Height - totalHeight;
							y /= panel.Controls.Count - 1;
						}
						break;
					default:
						break;
				}

				foreach (Control control in panel.Controls)
				{
					int x;
					switch (xAlignment)
					{
						case BarPanelAlignment.Near:
							x = panel.Margin.Left;
							break;
						case BarPanelAlignment.Far:
							x = panel.Width - control.Width - panel.Margin.Right;
							break;
						case BarPanelAlignment.Center:
							x = (panel.Width - control.Width) / 2;
							break;
						case BarPanelAlignment.Streched:
							x = panel.Margin.Left;
							control.Width = panel.Width - panel.Margin.Horizontal;
							break;
						default:
							throw new SwitchException(typeof(BarPanelAlignment), xAlignment.ToString());
					}

					control.Location = new Point(x, offset);
					// Moves down past this control by the gap held in y.
					offset += y + control.Height;
				}
				return false;
			}
		}

		#endregion


		protected LayoutEngine layoutEngine;
		/// <summary>
		/// Caches GetPreferredSize results keyed by the proposed size passed in.
		/// </summary>
		private readonly Dictionary<Size, Size> preferredSizeDict;

		public Orientation Orientation { get; }

		public override LayoutEngine LayoutEngine => layoutEngine;

		public override Size MinimumSize => GetMinimumSize();


		public BarPanel(Orientation orientation, BarPanelAlignment primaryAlignment)
				: this(orientation, primaryAlignment, BarPanelAlignment.Near)
		{

		}
		public BarPanel(Orientation orientation, BarPanelAlignment primaryAlignment, BarPanelAlignment secondaryAlignment)
			: base()
		{
			Orientation = orientation;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			preferredSizeDict = [];
			if (orientation == Orientation.Horizontal)
			{
				layoutEngine = new HorizontalLayoutEngine(primaryAlignment, secondaryAlignment);
			}
			else
			{
				// The vertical engine takes (x, y), so the arguments are swapped to keep
				// primaryAlignment on the vertical axis.
				layoutEngine = new VerticalLayoutEngine(secondaryAlignment, primaryAlignment);
			}
			// Turns off the automatic full repaint on resize.
			SetStyle(ControlStyles.ResizeRedraw, false);
		}

		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			preferredSizeDict.Clear();
		}

		protected override void OnControlRemoved(ControlEventArgs e)
		{
			base.OnControlRemoved(e);
			preferredSizeDict.Clear();
		}

		protected override void OnLayout(LayoutEventArgs levent)
		{
			// Clearing before the base layout runs ensures size queries made during this pass
			// recompute from the children's current sizes.
			preferredSizeDict.Clear();
			base.OnLayout(levent);
		}

		//getPreferredSize does 3 things:
		//- 1. add the width/height of each child
		//- 2. determine the maximal height/width of all childs
		//- 3. add the child-padding and the own padding to #2
		public override Size GetPreferredSize(Size parentSize)
		{
			// Horizontal example: children of 50x20 and 70x30 with padding 4 and vertical margin 6
			// give (120 + 2 * 4) x (30 + 6) = 128 x 36. Every child counts, visible or not.
			if (Controls.Count == 0)
			{
				return new Size(0, 0);
			}
			else
			{
				if (preferredSizeDict.TryGetValue(parentSize, out var result))
				{
					return result;
				}
				var width = 0;
				var height = 0;
				if (Orientation == Orientation.Horizontal)
				{
					foreach (Control control in Controls)
					{
						var preferredSize = control.AutoSize ? control.GetPreferredSize(parentSize) : control.Size;
						height = preferredSize.Height > height ? preferredSize.Height : height;
						width += preferredSize.Width;
					}
					width += Controls.Count * Padding.Horizontal;
					height += Margin.Vertical;
					result = new Size(width, height);
				}
				else
				{
					foreach (Control control in Controls)
					{
						var preferredSize = control.AutoSize ? control.GetPreferredSize(parentSize) : control.Size;
						width = preferredSize.Width > width ? preferredSize.Width : width;
						height += preferredSize.Height;
					}
					height += Controls.Count * (Padding.Top + Padding.Bottom);
					width += Margin.Left + Margin.Right;
					result = new Size(width, height);
				}

				// Add is safe from duplicates here because TryGetValue has just missed for this
				// key.
				preferredSizeDict.Add(parentSize, result);
				return result;
			}
		}
		/// <summary>
		/// Uses the same formula as GetPreferredSize, built from each child's MinimumSize; the
		/// result is not cached, so it is recomputed on every read of MinimumSize.
		/// </summary>
		private Size GetMinimumSize()
		{
			if (Controls.Count == 0)
			{
				return new Size(0, 0);
			}
			else
			{
				var width = 0;
				var height = 0;
				if (Orientation == Orientation.Horizontal)
				{
					foreach (Control control in Controls)
					{
						var preferredSize = control.MinimumSize;
						height = preferredSize.Height > height ? preferredSize.Height : height;
						width += preferredSize.Width;
					}
					width += Controls.Count * Padding.Horizontal;
					height += Margin.Vertical;
				}
				else
				{
					foreach (Control control in Controls)
					{
						var preferredSize = control.MinimumSize;
						width = preferredSize.Width > width ? preferredSize.Width : width;
						height += preferredSize.Height;
					}
					height += Controls.Count * Padding.Vertical;
					width += Margin.Horizontal;
				}

				return new Size(width, height);
			}
		}
	}
}
