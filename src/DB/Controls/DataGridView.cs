using System.ComponentModel;
using System.Windows.Forms;
using PRIVARA.GUI;

namespace PRIVARA.PRIVARAForms;

/// <summary>
/// The program's grid: styled by TRCGUI, and it takes the command keys (Ctrl+C) before the tool bar does.
/// </summary>
[DesignerCategory("")]
internal class DataGridView : System.Windows.Forms.DataGridView, ICommandKeyReceiver
{
	internal DataGridView()
	{
		TRCGUI.Initialize(this);
	}

	/// <summary>
	/// Removes all rows and columns.
	/// </summary>
	internal void Clear()
	{
		Rows.Clear();
		Columns.Clear();
	}

	public bool ProcessCommandKey(Keys keyData)
	{
		if (keyData == (Keys.Control | Keys.C) && GetClipboardContent() is DataObject content)
		{
			Clipboard.SetDataObject(content);
			return true;
		}
		return false;
	}
}
