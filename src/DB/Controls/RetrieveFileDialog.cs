/*
 * Helps the user locate a missing file by browsing for a replacement, with three outcomes: give
 * up, open the chosen file, or move or copy it to the path being searched for. ShowDialog runs an
 * open-file dialog from the Windows API Code Pack with one extra button. As the selection changes,
 * that button is enabled only for an existing file and relabelled Rename when the file sits in the
 * target's folder, or Copy otherwise. Clicking the button records FileAction and closes the
 * dialog. PerformFileAction then carries out the move or copy, so it has to be called after
 * ShowDialog.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;
using Microsoft.WindowsAPICodePack.Shell;
using PRIVARA.Properties;

namespace PRIVARA.PRIVARAForms;

internal sealed class RetrieveFileDialog
{
	/// <summary>
	/// Abort also covers errors and a chosen file that no longer exists.
	/// </summary>
	internal enum ResultEnum
	{
		Abort = 0,
		OpenOnly = 1,
		FileAction = 2,
	}

	internal ResultEnum Result => result;

	internal string Filename => resultFileName;

	internal RetrieveFileDialog(string searchedFileName)
	{
		targetFileName = searchedFileName;
		resultFileName = string.Empty;
	}

	internal ResultEnum ShowDialog()
	{
		try
		{
			// Reset first because FileOK and ButtonClick set result while the dialog is open.
			result = ResultEnum.Abort;
			string ext = "*." + Path.GetExtension(targetFileName);

			string? dir = Path.GetDirectoryName(targetFileName);

			using CommonOpenFileDialog dialog = new()
			{
				DefaultExtension = ext,
				EnsureFileExists = true,
				Multiselect = false,
				InitialDirectory = dir,
				Title = PRIVARARes.SearchingForFile + Path.GetFileName(targetFileName),
				IsFolderPicker = false,
			};
			dialog.Filters.Add(new(ext, ext));
			dialog.Filters.Add(new("All files", "*.*"));
			dialog.AllowPropertyEditing = true;
			dialog.SelectionChanged += new(OnSelectionChanged);
			dialog.FileOk += new(FileOK);

			// The button's name is the enum text, and its caption is a single space until a
			// selection sets Rename or Copy.
			CommonFileDialogButton renameButton = new(ResultEnum.FileAction.ToString(), " ");
			renameButton.Click += new(ButtonClick);
			dialog.Controls.Add(renameButton);

			// The dialog reports Cancel when closed by the rename/copy button too. In that case
			// result is already FileAction, and the else branch keeps the name taken from the
			// selection.
			if (dialog.ShowDialog() != CommonFileDialogResult.Cancel)
			{
				resultFileName = dialog.FileName;
				if (string.IsNullOrEmpty(resultFileName))
					result = ResultEnum.Abort;
				else if (!File.Exists(resultFileName))
				{
					resultFileName = string.Empty;
					result = ResultEnum.Abort;
				}
			}
			else if (result != ResultEnum.FileAction)
				resultFileName = string.Empty;
		}
		catch (Exception)
		{
			resultFileName = string.Empty;
			result = ResultEnum.Abort;
		}
		return result;
	}

	/// <summary>
	/// Does nothing unless ShowDialog returned FileAction. If the chosen file is in the target's
	/// folder it is moved, which renames it; otherwise it is copied. Errors are shown to the user,
	/// not thrown.
	/// </summary>
	internal void PerformFileAction()
	{
		try
		{
			if (result == ResultEnum.FileAction)
			{
				if (FolderAreEqual(Path.GetDirectoryName(resultFileName), Path.GetDirectoryName(targetFileName)))
					File.Move(resultFileName, targetFileName);
				else
					File.Copy(resultFileName, targetFileName);
			}
		}
		catch (Exception e)
		{
			PRIVARAApplication.Message(e);
		}
	}

	private void OnSelectionChanged(object? sender, CommonFileDialogSelectionChangedEventArgs e)
	{
		if (sender is CommonOpenFileDialog d)
		{
			// True when the browsed folder is the target's folder, which makes the button a rename
			// rather than a copy.
			bool fileSelected = FolderAreEqual(e.Folder, Path.GetDirectoryName(targetFileName));
			bool targetFileExists = false;
			if (!string.IsNullOrEmpty(e.FileName))
			{
				resultFileName = Path.Combine(e.Folder, e.FileName);
				targetFileExists = File.Exists(resultFileName);
			}
			foreach (CommonFileDialogControl c in d.Controls)
			{
				// Every custom control, which here is only the one button, is enabled only while
				// the selection names an existing file.
				c.Enabled = targetFileExists;
				if (c is CommonFileDialogButton b)
					SetText(d, b, fileSelected ? PRIVARARes.Rename : PRIVARARes.Copy);
			}
		}
	}

	/// <summary>
	/// FileOk fires when the user confirms with Open, so an Open ends as OpenOnly.
	/// </summary>
	private void FileOK(object? sender, CancelEventArgs e) => result = ResultEnum.OpenOnly;
    
	private void ButtonClick(object? sender, EventArgs e)
	{
		if (sender is CommonFileDialogButton b)
		{
			if (b.HostingDialog is CommonOpenFileDialog)
			{
				result = ResultEnum.FileAction;
				// Sending Escape closes the dialog so ShowDialog can return with result set to
				// FileAction.
				SendKeys.SendWait("{ESC}");
			}
		}
	}

	/// <summary>
	/// Backslashes and slashes count as equal and case is ignored, so "C:\Data" matches "c:/data".
	/// </summary>
	private static bool FolderAreEqual(string f1, string f2)
	{
		f1 = f1.Replace('\\', '/');
		f2 = f2.Replace('\\', '/');
		return f1.Equals(f2, StringComparison.InvariantCultureIgnoreCase);
	}

	/// <summary>
	/// The wrapper exposes no way to relabel a button on an open dialog. So the native dialog
	/// object is read by reflection, its IFileDialogCustomize interface is obtained through COM,
	/// and SetControlLabel is called with the button's id. Any step that fails returns without
	/// changing the label.
	/// </summary>
	private static void SetText(CommonOpenFileDialog dialog, CommonFileDialogButton button, string newText)
	{
		if (!string.Equals(button.Text, newText))
		{
			FieldInfo? nativeFld = typeof(CommonFileDialog).GetField("_nativeDialog", BindingFlags.NonPublic | BindingFlags.Instance);
			if (nativeFld == null) return;

			var nativeDlg = nativeFld.GetValue(dialog);
			if (nativeDlg == null) return;

			Type? customizeDlgType = Array.Find(typeof(CommonFileDialog).Assembly.GetTypes(), t => t.IsInterface && t.Name == "IFileDialogCustomize");
			if (customizeDlgType == null) return;

			// The interface's Guid attribute supplies the IID passed to QueryInterface.
			GuidAttribute? guidAttr = (GuidAttribute?)Array.Find(customizeDlgType.GetCustomAttributes(typeof(GuidAttribute), false), static x => true);
			if (guidAttr == null) return;

			var iidCustomDlg = new Guid(guidAttr.Value);
			IntPtr unknownDlgPtr = IntPtr.Zero;
			IntPtr typedDlgPtr = IntPtr.Zero;

			try
			{
				unknownDlgPtr = Marshal.GetIUnknownForObject(nativeDlg);
				// A non-zero HRESULT means the interface is not available, and the label stays as
				// it is.
				if (Marshal.QueryInterface(unknownDlgPtr, ref iidCustomDlg, out typedDlgPtr) != 0)
					return;

				object typedObjForDlg = Marshal.GetTypedObjectForIUnknown(typedDlgPtr, customizeDlgType);
				MethodInfo? setControlLabelMethod = customizeDlgType.GetMethod("SetControlLabel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
				if (setControlLabelMethod == null)
					return;

				setControlLabelMethod.Invoke(typedObjForDlg, [button.Id, newText]);
			}
			finally
			{
				// Both COM references taken above are released here, whether or not the call
				// succeeded.
				if (typedDlgPtr != IntPtr.Zero)
					Marshal.Release(typedDlgPtr);

				if (unknownDlgPtr != IntPtr.Zero)
					Marshal.Release(unknownDlgPtr);
			}
		}
	}

	#region Private fields
	private readonly string targetFileName;
	private string resultFileName;
	private ResultEnum result;
	#endregion
}
