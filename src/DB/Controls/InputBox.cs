/*
 * Builds a small prompt dialog with a message label on top, an input control in the centre and an
 * OK/Cancel bar at the bottom, arranged by a BorderLayout. The window sizes itself from the
 * layout's preferred size. ToString returns the typed text only after OK. Return, Escape and Tab
 * are handled by hand, and Tab cycles focus by TabIndex over tab-stop controls found anywhere in
 * the control tree.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.GUI;
using PRIVARA.Properties;

namespace PRIVARA.PRIVARAForms;

[DesignerCategory("")]
internal class InputBox : Form
{
	private readonly BorderLayout borderLayout;
	internal Control ResultControl => borderLayout.Center;

	/// <summary>
	/// Opens a dialog in which the user can input the message with a TextBox for the result.
	/// </summary>
	internal InputBox(string message) : this(message, new TextBox())
	{
		// Return and Tab then stay with the dialog's own key handling instead of being typed into
		// the box.
		if (ResultControl is TextBox b)
		{
			b.AcceptsReturn = false;
			b.AcceptsTab = false;
		}
	}

	private InputBox(string message, Control resultControl)
	{
		SuspendLayout();
		Text = "PRIVARA";
		MaximizeBox = false;
		MinimizeBox = false;

		borderLayout = new();
		borderLayout.SetNorth(new Label(message), 2 * Font.Height, false);

		borderLayout.SetCenter(resultControl);
		// TabIndex 0 to 2 on input, OK and Cancel is the order the Tab handling below walks
		// through.
		resultControl.TabIndex = 0;

		Button ok = new()
		{
			Text = "OK",
			DialogResult = DialogResult.OK,
			TabStop = true,
			TabIndex = 1,
		};
		Button? cancel = new()
		{
			Text = PRIVARARes.Cancel,
			TabStop = true,
			TabIndex = 2,
		};
		TRCGUI.Initialize(ok, cancel);
		TRCGUI.SetUniquePreferredSize(ok, cancel);

		BarLayout bar = new(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center);
		bar.Controls.Add(ok);
		bar.Controls.Add(cancel);
		borderLayout.SetSouth(bar, ok.Height + bar.Margin.Vertical, false);

		Controls.Add(borderLayout);
		// Both events move focus to the centre control, so typing can start at once.
		Shown += OnStartup;
		Activated += OnStartup;
		AcceptButton = ok;
		CancelButton = cancel;

		// The width is at least three OK-button widths. The height adds one font line of slack,
		// the caption and the top and bottom frame borders.
		Size size = borderLayout.GetPreferredSize(Size.Empty);
		int height = size.Height + Font.Height;
		int wide = 3 * ok.Width;
		if (size.Width > wide)
			wide = size.Width;
		height += SystemInformation.CaptionHeight;
		height += 2 * SystemInformation.FrameBorderSize.Height;
		wide += 2 * SystemInformation.FrameBorderSize.Width;
		Size = new(wide, height);
		ResumeLayout();
	}

	private void OnStartup(object? sender, EventArgs e)
	{
		Control? center = borderLayout.Center;
		if (center != null)
			center.Focus();
	}

	/// <summary>
	/// A dialog closed any way other than OK yields null, not the text.
	/// </summary>
	public override string? ToString() => DialogResult != DialogResult.OK ? null : ResultControl.Text;

	protected override CreateParams CreateParams
	{
		get
		{
			CreateParams cp = base.CreateParams;
			cp.Style &= ~0x00080000;  // Turn off WS_SYSMENU
			return cp;
		}
	}

	protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
	{
		// Handled keys return true so the base class does not process them again.
		if (keyData == Keys.Return)
			AcceptButton.PerformClick();
		else if (keyData == Keys.Escape)
			CancelButton.PerformClick();
		else if (keyData == Keys.Tab)
		{
			nint focusHandle = WindowsOperatingSystem.GetFocusHandle();
			int tagIndex = -1;
			if (focusHandle != IntPtr.Zero)
			{
				Control? focusedControl = Control.FromHandle(focusHandle);
				// The next TabIndex after the focused control is wanted. With no focused handle,
				// tagIndex stays -1 and the search starts at index 0.
				tagIndex = focusedControl.TabIndex;
			}

			Control? control = FindControl(this, tagIndex + 1);
			// Wraps around: with Cancel (index 2) focused, index 3 is not found, so index 0, the
			// input control, is focused.
			control ??= FindControl(this, 0);
			if (control != null)
				control.Focus();
		}
		else
			return base.ProcessCmdKey(ref msg, keyData);
		return true;
    }

	/// <summary>
	/// Searches depth first through all nested children and returns the first tab-stop control with
	/// that TabIndex, or null.
	/// </summary>
	private static Control? FindControl(Control Parent, int tabIndex)
	{
		foreach (Control control in Parent.Controls)
		{
			if (control.TabStop && control.TabIndex == tabIndex)
				return control;
			Control? c = FindControl(control, tabIndex);
			if (c != null)
				return c;
		}
		return null;
	}
}
