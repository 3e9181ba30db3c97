/*
 * Owner-draws tab headers with a small cross on each enabled page, and closes a page when its
 * cross is clicked. OnDrawItem paints each header and records the cross position in a CrossInfo
 * kept per tab index. OnMouseMove and the MouseLeave handler use those positions to switch cross
 * colours and repaint only the cross area. OnClick uses the same positions to find which cross was
 * clicked, and a page implementing ICancelClose can veto its removal. Padding is widened whenever
 * any page is enabled, so the cross has room beside the title.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace PRIVARA.GUI;

[DesignerCategory(""), SupportedOSPlatform("windows")]
[ToolboxBitmap(typeof(TabControl))]
public class EnhancedTabControl : TabControl
{
	public EnhancedTabControl()
	{
		PRIVARAForms.TRCGUI.Initialize(this);
		DrawMode = TabDrawMode.OwnerDrawFixed;
		SelectedBackColor = Color.White;
		CrossColor = Color.FromArgb(63, 63, 63);
		HoverCrossColor = Color.FromArgb(191, 0, 0);
		ForeColor = Color.Black;
		crossInfoDict = new Dictionary<int, CrossInfo>();
		CheckPadding();
		MouseLeave += OnMouseLeave;
		ComputeSizeOfX();
	}

	private const int CrossWidth = 2;

	public Color SelectedBackColor { get; }
	public Color CrossColor { get; }
	public Color HoverCrossColor { get; }

	private int SizeOfX;
	private readonly Dictionary<int, CrossInfo> crossInfoDict;
	private static readonly StringFormat format =
		new()
		{
			LineAlignment = StringAlignment.Near, Alignment = StringAlignment.Near
		};

	private void ComputeSizeOfX()
	{
		// Scales the measured height of "X" by (em height - descent) / line spacing to estimate
		// the glyph height in pixels, then takes half of that, less the pen width, as the arm
		// length. For example, em 2048, descent 434, line spacing 2355 and height 15 give 1614 *
		// 15 / 2355 = 10 in integer arithmetic, then (10 - 2) >> 1 = 4.
		SizeOfX = (Font.FontFamily.GetEmHeight(Font.Style) - Font.FontFamily.GetCellDescent(Font.Style)) * TextRenderer.MeasureText("X", Font).Height / Font.FontFamily.GetLineSpacing(Font.Style);
		SizeOfX = (SizeOfX - CrossWidth) >> 1;
	}

	protected override void OnFontChanged(EventArgs e)
	{
		base.OnFontChanged(e);
		// The cross size depends on the font, so it is recomputed here.
		ComputeSizeOfX();
	}


	protected override void OnDrawItem(DrawItemEventArgs e)
	{
		// Indices outside the page list are ignored.
		if (e.Index < 0 || e.Index >= TabPages.Count)
		{
			return;
		}
		TabPage page = TabPages[e.Index];

		// Background & Name
		if ((e.State & DrawItemState.Selected) == DrawItemState.Selected)
		{
			// Background
			Rectangle rec = new(e.Bounds.X + 4, e.Bounds.Y + 2, e.Bounds.Width - 8, e.Bounds.Height - 4);
			using SolidBrush brush = new(SelectedBackColor);
			// The selected tab is filled with SelectedBackColor in a rectangle inset 4 pixels at
			// the sides and 2 at top and bottom; other tabs are filled over their full bounds with
			// the page's own BackColor.
			e.Graphics.FillRectangle(brush, rec);
			// Name
			brush.Color = page.ForeColor;
			// The static format draws the text from its top-left point, offset by the control's
			// margin.
			e.Graphics.DrawString(page.Text, e.Font!, brush, rec.Left + Margin.Left, rec.Top + Margin.Top, format);
		}
		else
		{
			Rectangle rec = new(e.Bounds.X, e.Bounds.Y, e.Bounds.Width, e.Bounds.Height);
			// Background
			using SolidBrush brush = new(page.BackColor);
			e.Graphics.FillRectangle(brush, rec);
			// Name
			brush.Color = page.ForeColor;
			e.Graphics.DrawString(page.Text, e.Font!, brush, rec.Left + Margin.Left, rec.Top + Margin.Top, format);
		}

		// Cross
		if (page.Enabled)
		{
			// A CrossInfo is created the first time an index is drawn, and its coordinates are
			// refreshed on every draw, so hit tests use the latest layout.
			if (!crossInfoDict.TryGetValue(e.Index, out CrossInfo? info))
			{
				info = new(CrossColor);
				crossInfoDict[e.Index] = info;
			}
			// The cross is centred half a text line in from the top-right margin corner, and sits
			// 2 pixels lower only when the state is exactly Selected.
			int centerY = e.Bounds.Y + Margin.Top + Font.Height / 2 + (e.State == DrawItemState.Selected ? 2 : 0);
			int centerX = e.Bounds.Right - Margin.Right - Font.Height / 2;
			info.SetCoordinates(centerX, centerY, SizeOfX);
			info.Plot(e.Graphics);
		}
	}

	/// <summary>
	/// Holds the cross colour, the square the cross is drawn in, and a hit area larger by
	/// CrossWidth on each side.
	/// </summary>
	private class CrossInfo
	{
		internal Color Color;

		private int MouseTop;
		private int MouseBottom;
		private int MouseLeft;
		private int MouseRight;

		private int CrossTop;
		private int CrossBottom;
		private int CrossLeft;
		private int CrossRight;

		internal CrossInfo(Color c)
		{
			Color = c;
		}

		internal void SetCoordinates(int centerX, int centerY, int sizeOfX)
		{
			// For centre (100, 20) and size 4, the cross spans 96 to 104 by 16 to 24, and the hit
			// area spans 94 to 106 by 14 to 26.
			CrossTop = centerY - sizeOfX;
			CrossLeft = centerX - sizeOfX;
			CrossRight = centerX + sizeOfX;
			CrossBottom = centerY + sizeOfX;

			MouseTop = CrossTop - CrossWidth;
			MouseBottom = CrossBottom + CrossWidth;
			MouseLeft = CrossLeft - CrossWidth;
			MouseRight = CrossRight + CrossWidth;
		}

		internal void Plot(Graphics g)
		{
			using Pen p = new(Color, CrossWidth);
			g.DrawLine(p, CrossLeft, CrossTop, CrossRight, CrossBottom);
			g.DrawLine(p, CrossRight, CrossTop, CrossLeft, CrossBottom);
		}

		internal bool IsInRectangle(Point location)
		{
			return (location.X >= MouseLeft &&
					location.X <= MouseRight &&
					location.Y >= MouseTop &&
					location.Y <= MouseBottom);
		}

		internal Rectangle GetRectangle() => new(MouseLeft, MouseTop, MouseRight - MouseLeft, MouseBottom - MouseTop);
	}

	protected override void OnClick(EventArgs e)
	{
		if (e is MouseEventArgs args)
		{
			for (int i = 0; i < TabPages.Count; i++)
			{
				Rectangle rec = GetTabRect(i);
				// Only the first tab whose bounds and cross hit area both contain the click is
				// handled.
				if (rec.Contains(args.Location)
					&& crossInfoDict.TryGetValue(i, out CrossInfo? info)
					&& info.IsInRectangle(args.Location))
				{
					if (!TabPages[i].Enabled)
					{
						break;
					}
					// The page may set Cancel in OnClosing to keep itself open.
					if ((TabPages[i] as ICancelClose) is ICancelClose cancelClose)
					{
						CancelEventArgs cancelArgs = new CancelEventArgs { Cancel = false };
						cancelClose.OnClosing(cancelArgs);
						if (cancelArgs.Cancel)
						{
							break;
						}
					}
					TabPages.RemoveAt(i);
					// After removal the tab to the left is selected; closing the first tab leaves
					// the selection to the control.
					if (i > 0)
					{
						SelectedIndex = i - 1;
					}
					break;
				}
			}
		}
		base.OnClick(e);
	}

	protected override void OnMouseMove(MouseEventArgs e)
	{
		base.OnMouseMove(e);
		foreach (KeyValuePair<int, CrossInfo> keyValue in crossInfoDict)
		{
			// Invalidate is called only when the colour changes, so moving within or outside a
			// cross does not repaint repeatedly.
			if (keyValue.Value.IsInRectangle(e.Location))
			{
				if (keyValue.Value.Color != HoverCrossColor)
				{
					keyValue.Value.Color = HoverCrossColor;
					Invalidate(keyValue.Value.GetRectangle());
				}
				continue;
			}
			if (keyValue.Value.Color != CrossColor)
			{
				keyValue.Value.Color = CrossColor;
				Invalidate(keyValue.Value.GetRectangle());
			}
			keyValue.Value.Color = CrossColor;
		}
	}

	protected void OnMouseLeave(object? sender, EventArgs e)
	{
		// Restores the normal colour on every cross when the pointer leaves the control, because
		// OnMouseMove no longer runs.
		foreach (KeyValuePair<int, CrossInfo> keyValue in crossInfoDict)
		{
			if (keyValue.Value.Color != CrossColor)
			{
				keyValue.Value.Color = CrossColor;
				Invalidate(keyValue.Value.GetRectangle());
			}
		}
	}

	protected override void OnControlAdded(ControlEventArgs e)
	{
		base.OnControlAdded(e);
		CheckPadding();
	}

	protected override void OnControlRemoved(ControlEventArgs e)
	{
		base.OnControlRemoved(e);
		CheckPadding();
	}

	private void CheckPadding()
	{
		bool hasClosable = false;
		for (int i = 0; i < TabPages.Count; i++)
		{
			// Any enabled page, which is one that shows a cross, needs the wider padding.
			hasClosable |= TabPages[i].Enabled;
		}
		if (hasClosable)
		{
			// Horizontal padding of one text line leaves room for the cross after the title.
			Padding = new Point(Font.Height, Margin.Right);
		}
		else
		{
			Padding = new Point(6, 3);
		}
	}

	internal T? GetTabPage<T>() where T : TabPage
	{
		// Returns the first page of type T, or null when there is none.
		foreach (TabPage tpObj in TabPages)
		{
			if (tpObj is T tp)
			{
				return tp;
			}
		}
		return null;
	}

	internal T? GetTabPage<T>(string name) where T : TabPage
	{
		foreach (TabPage tpObj in TabPages)
		{
			// Both the type and the Name must match.
			if (tpObj is T tp && tp.Name == name)
			{
				return tp;
			}
		}
		return null;
	}
}
