// Stand-in for Microsoft.WindowsAPICodePack (the Windows Vista+ common file dialogs, not served here).
// CommonOpenFileDialog runs WinForms' own OpenFileDialog; the custom controls it holds are kept but not shown.
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
	public enum CommonFileDialogResult
	{
		None = 0,
		Ok = 1,
		Cancel = 2,
	}

	public sealed class CommonFileDialogFilter
	{
		public CommonFileDialogFilter(string rawDisplayName, string extensionList)
		{
			DisplayName = rawDisplayName;
			Extensions = extensionList;
		}

		public string DisplayName { get; }
		public string Extensions { get; }
	}

	public sealed class CommonFileDialogSelectionChangedEventArgs : EventArgs
	{
		public CommonFileDialogSelectionChangedEventArgs(string folder, string fileName)
		{
			Folder = folder;
			FileName = fileName;
		}

		public string Folder { get; }
		public string FileName { get; }
	}

	public abstract class CommonFileDialog : IDisposable
	{
		public string DefaultExtension { get; set; }
		public bool EnsureFileExists { get; set; }
		public string InitialDirectory { get; set; }
		public string Title { get; set; }
		public bool AllowPropertyEditing { get; set; }
		public string FileName { get; protected set; }
		public Collection<CommonFileDialogFilter> Filters { get; } = new();
		public Collection<CommonFileDialogControl> Controls { get; } = new();

		public event EventHandler<CommonFileDialogSelectionChangedEventArgs> SelectionChanged;
		public event CancelEventHandler FileOk;

		public abstract CommonFileDialogResult ShowDialog();

		protected bool OnFileOk(string fileName)
		{
			SelectionChanged?.Invoke(this, new CommonFileDialogSelectionChangedEventArgs(System.IO.Path.GetDirectoryName(fileName), System.IO.Path.GetFileName(fileName)));
			var e = new CancelEventArgs();
			FileOk?.Invoke(this, e);
			return !e.Cancel;
		}

		public void Dispose() { }
	}

	public sealed class CommonOpenFileDialog : CommonFileDialog
	{
		public bool Multiselect { get; set; }
		public bool IsFolderPicker { get; set; }

		/// <summary>
		/// IsFolderPicker and AllowPropertyEditing are ignored here, so this stub always picks a
		/// file, whereas the real dialog shows a folder picker when IsFolderPicker is set.
		/// </summary>
		public override CommonFileDialogResult ShowDialog()
		{
			foreach (var control in Controls)
				control.HostingDialog = this;
			using var dialog = new OpenFileDialog
			{
				DefaultExt = DefaultExtension,
				CheckFileExists = EnsureFileExists,
				Multiselect = Multiselect,
				InitialDirectory = InitialDirectory,
				Title = Title,
				Filter = string.Join("|", Filters.Select(f => f.DisplayName + "|" + f.Extensions)),
			};
			if (dialog.ShowDialog() != DialogResult.OK || !OnFileOk(dialog.FileName))
				return CommonFileDialogResult.Cancel;
			FileName = dialog.FileName;
			return CommonFileDialogResult.Ok;
		}
	}
}

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
	public abstract class CommonFileDialogControl
	{
		private static int nextId;

		protected CommonFileDialogControl(string name, string text)
		{
			Text = text;
			Id = ++nextId;
		}

		public string Text { get; set; }
		public int Id { get; }
		public bool Enabled { get; set; } = true;
		public object HostingDialog { get; internal set; }
	}

	public sealed class CommonFileDialogButton : CommonFileDialogControl
	{
		public CommonFileDialogButton(string name, string text) : base(name, text) { }

		/// <summary>
		/// Click is never raised in this stub because its controls are not shown, whereas the real
		/// dialog raises it when the user presses the button.
		/// </summary>
		public event EventHandler Click;
	}
}

namespace Microsoft.WindowsAPICodePack.Shell
{
	// RetrieveFileDialog names this namespace; none of its types is called.
	internal static class ShellNamespace { }
}
