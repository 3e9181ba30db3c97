/*
 * Implements a self-painted label that draws single-line text, trimmed with an ellipsis, plus an
 * optional icon scaled to the application's icon size. Image and text alignments control where the
 * icon sits and how the text is placed in the space left over. A shared layout engine computes
 * imageLocation and textRectangle, and OnPaint draws from those fields, so every setter that
 * changes geometry calls PerformLayout. The full text is also set as a tooltip, so trimmed text
 * can still be read.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Windows.Forms.Layout;
using PRIVARA.GUI;

namespace PRIVARA.PRIVARAForms;

[DesignerCategory("")]
internal class Label : Control
{
	/// <summary>
	/// All labels share one engine instance; it keeps no state of its own and reads and writes only
	/// the label passed in.
	/// </summary>
	public override System.Windows.Forms.Layout.LayoutEngine LayoutEngine => labelLayoutEngine;

	internal Image? Image
	{
		get => image;
		set
		{
			if (value == null)
				image = null;
			else
				image = Icon.GetScaledIcon(value, TRCGUI.IconSize);
			PerformLayout();
		}
	}

	internal ContentAlignment ImageAlign
	{
		get => imageAlign;
		set
		{
			if (imageAlign != value)
			{
				imageAlign = value;
				PerformLayout();
			}
		}
	}

	internal ContentAlignment TextAlign
	{
		get => textAlign;
		set
		{
			if (textAlign != value)
			{
				textAlign = value;
				// The StringFormat has to be rebuilt before layout and paint so the new alignment
				// is applied.
				UpdateTextFormat();
				PerformLayout();
			}
		}
	}

	internal Label()
	{
		TRCGUI.Initialize(this);
		// Double-buffered user painting with full redraw on resize; the label cannot be selected
		// and does not take mouse input.
		SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.DoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, value: true);
		SetStyle(ControlStyles.UserMouse | ControlStyles.Selectable | ControlStyles.Opaque | ControlStyles.ContainerControl, value: false);

		AutoSize = true;
		Text = string.Empty;
		// Even with empty text the label starts one font line tall plus its margins.
		Size = GetPreferredSize(Size.Empty);
		TabStop = false;
		image = null;
		imageAlign = ContentAlignment.MiddleLeft;
		textAlign = ContentAlignment.TopLeft;
		// NoWrap with EllipsisCharacter keeps text on one line and trims overflow with "…".
		textFormat = new()
		{
			LineAlignment = StringAlignment.Near,
			Alignment = StringAlignment.Near,
			Trimming = StringTrimming.EllipsisCharacter,
			FormatFlags = StringFormatFlags.NoWrap,
		};

		toolTip = new();
	}

	internal Label(string text) : this()
	{
		Text = text;
		Size = GetPreferredSize(Size.Empty);
	}

	protected override void OnTextChanged(EventArgs eventArgs)
	{
		base.OnTextChanged(eventArgs);
		toolTip.SetToolTip(this, Text);
		// Only an auto-sized label grows or shrinks to fit new text.
		if (AutoSize)
			Size = GetPreferredSize(Size.Empty);
		PerformLayout();
	}

	public override Size GetPreferredSize(Size proposedSize)
	{
		// The result is margins plus content size, where content is the text, the image or both.
		Size prefferedSize = new(Margin.Horizontal, Margin.Vertical);
		Size textSize = new(0, Font.Height);
		if (!string.IsNullOrEmpty(Text))
		{
			using var dummyX = CreateGraphics();
			textSize = TextRenderer.MeasureText(Text, Font);
			// Extra width is the larger of one font height and a twentieth of the text width: 200
			// px of text at font height 15 gains 15, and 400 px gains 20.
			textSize.Width += Math.Max(Font.Height, textSize.Width / 20);

			if (image != null)
			{
				if (TRCGUI.IsMiddle(imageAlign) && TRCGUI.IsMiddle(imageAlign))
					textSize.Height = Math.Max(textSize.Height, image.Height);
				else
					textSize.Height += image.Height;

				if (TRCGUI.IsCenter(imageAlign) && TRCGUI.IsCenter(imageAlign))
					textSize.Width = Math.Max(textSize.Width, image.Width);
				else
					textSize.Width += image.Width;

				prefferedSize += new Size(Padding.Vertical, Padding.Horizontal);
			}
		}
		else if (image != null)
			textSize = new(image.Width, Math.Max(image.Height, textSize.Height));
		return prefferedSize + textSize;
	}

	protected override void OnPaint(PaintEventArgs e)
	{
		base.OnPaint(e);
		if (!string.IsNullOrEmpty(Text))
		{
			using SolidBrush textBrush = new(ForeColor);
			// textRectangle comes from the layout engine, so layout must have run before text
			// appears in the right place.
			e.Graphics.DrawString(Text, Font, textBrush, textRectangle, textFormat);
		}
		if (image != null)
			e.Graphics.DrawImage(image, imageLocation);
	}

	private void UpdateTextFormat()
	{
		if (TRCGUI.IsLeft(textAlign))
			textFormat.Alignment = StringAlignment.Near;
		else if (TRCGUI.IsCenter(textAlign))
			textFormat.Alignment = StringAlignment.Center;
		else
			textFormat.Alignment = StringAlignment.Far;

		if (TRCGUI.IsTop(textAlign))
			textFormat.LineAlignment = StringAlignment.Near;
		else if (TRCGUI.IsMiddle(textAlign))
			textFormat.LineAlignment = StringAlignment.Center;
		else
			textFormat.LineAlignment = StringAlignment.Far;
	}

	#region private LabelLayoutEngine class
	private static readonly LabelLayoutEngine labelLayoutEngine = new();
	private class LabelLayoutEngine : LayoutEngine
	{
		public override bool Layout(object container, LayoutEventArgs layoutEventArgs)
		{
			if (container is Label label && !label.IsDisposed)
			{
				// The area inside the margins, from which the image space is cut.
				Rectangle bounds = new(label.Margin.Left, label.Margin.Top, label.Width - label.Margin.Horizontal, label.Height - label.Margin.Vertical);
				if (label.image != null)
				{
					int left = bounds.Left;
					int top = bounds.Top;
					// The image's left and top are picked from the horizontal and vertical parts
					// of imageAlign; left and top alignment keep the margin corner.
					if (TRCGUI.IsRight(label.imageAlign))
						left = bounds.Right - label.image.Width;
					else if (TRCGUI.IsCenter(label.imageAlign))
						left = (label.Width - label.image.Width) / 2;
					if (TRCGUI.IsBottom(label.imageAlign))
						top = bounds.Bottom - label.image.Height;
					else if (TRCGUI.IsMiddle(label.imageAlign))
						top = (bounds.Bottom - label.image.Height) / 2;

					left = Math.Max(bounds.Left, Math.Min(left, bounds.Right));  // not Clamp: a label laid out smaller than its image has Right < Left
					top = Math.Max(bounds.Top, Math.Min(top, bounds.Bottom));
					label.imageLocation = new(left, top);

					// The text area becomes the space beside the image on the side opposite its
					// alignment, with Padding kept as a gap between them.
					if (TRCGUI.IsLeft(label.imageAlign))
						bounds = new(left + label.image.Width + label.Padding.Horizontal, bounds.Top, bounds.Right - left - label.image.Width - label.Padding.Horizontal, bounds.Height);
					else if (TRCGUI.IsRight(label.imageAlign))
						bounds = new(bounds.Left, bounds.Top, left - label.Padding.Horizontal, bounds.Bottom);

					// The same cut is made vertically for top- or bottom-aligned images.
					if (TRCGUI.IsTop(label.imageAlign))
						bounds = new(bounds.Left, top + label.image.Height + label.Padding.Vertical, bounds.Width, bounds.Bottom - top - label.image.Height - label.Padding.Vertical);
					else if (TRCGUI.IsBottom(label.imageAlign))
						bounds = new(bounds.Left, bounds.Top, bounds.Width, top - bounds.Top - label.Padding.Vertical);
				}

				if (!string.IsNullOrEmpty(label.Text))
					label.textRectangle = bounds;

				// Returning AutoSize asks the parent to lay out again, as an auto-sized label may
				// have changed size.
				return label.AutoSize;
			}

			return false;
		}
	}
	#endregion

	#region private fields
	private Image? image;
	/// <summary>
	/// Both fields are set only by LabelLayoutEngine and read in OnPaint.
	/// </summary>
	private Point imageLocation;
	private RectangleF textRectangle;
    private readonly StringFormat textFormat;
	private ContentAlignment imageAlign;
	private ContentAlignment textAlign;
	private readonly ToolTip toolTip;
	#endregion private fields
}
