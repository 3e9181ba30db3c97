using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PRIVARA.Properties;

namespace PRIVARA.PRIVARAForms;

/// <summary>
/// A modal dialog: its content in a BorderLayout, the buttons added by AddButton in a bar below.
/// </summary>
[DesignerCategory("")]
internal class Dialog : Form
{
	private readonly BorderLayout borderLayout;
	private readonly BarLayout buttonBar;

	internal Dialog()
	{
		TRCGUI.Initialize(this);
		MaximizeBox = false;
		MinimizeBox = false;
		FormBorderStyle = FormBorderStyle.FixedDialog;
		borderLayout = new BorderLayout();
		buttonBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center);
		Controls.Add(borderLayout);
	}

	internal string Title
	{
		get => Text;
		set => Text = value;
	}

	internal void SetNorth(Control control) => borderLayout.SetNorth(control);

	internal void SetCenter(Control control) => borderLayout.SetCenter(control);

	/// <summary>
	/// Adds a button that closes the dialog with the given result; its text defaults to the result's name.
	/// </summary>
	internal Button AddButton(DialogResult dialogResult, string? text = null)
	{
		Button button = new()
		{
			DialogResult = dialogResult,
			Text = text ?? PRIVARARes.ResourceManager.GetString(dialogResult.ToString()) ?? dialogResult.ToString(),
		};
		TRCGUI.Initialize(button);
		buttonBar.Controls.Add(button);
		TRCGUI.SetUniquePreferredSize(buttonBar.Controls.Cast<Control>().ToArray());
		if (dialogResult == DialogResult.OK)
			AcceptButton = button;
		else if (dialogResult == DialogResult.Cancel)
			CancelButton = button;
		borderLayout.SetSouth(buttonBar, button.Height + 2 * buttonBar.Margin.Vertical);
		return button;
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		ClientSize = borderLayout.GetPreferredSize(Size.Empty) + new Size(2 * Font.Height, 2 * Font.Height);
	}
}
