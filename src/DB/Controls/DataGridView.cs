using System.ComponentModel;
using System.Windows.Forms;
using PRIVARA.GUI;

namespace PRIVARA.PRIVARAForms;

/// <summary>
/// The program's grid, styled by TRCGUI. The main form offers it each command key before the tool bar.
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

	/// <summary>
	/// Takes no key of its own: the tab's tool bar commands (e.g. the report's copy) and the grid's own keys handle them.
	/// </summary>
	public virtual bool ProcessCommandKey(Keys keyData) => false;
}
