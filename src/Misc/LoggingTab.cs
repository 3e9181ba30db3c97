using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.Office;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
	/// <summary>
	/// The output tab page of PRIVARA main form.
	/// The content is the logged messages.
	/// </summary>
	[System.ComponentModel.DesignerCategory("")]
	internal class LoggingTab : TabPage, IToolStripReceiver
	{
		#region public fields & properties
		public const string LoggingTabName = "LoggingTab";

		#endregion

		#region private fields

		private readonly TextBox textBox;

		#endregion

		#region properties

		/// <summary> Gets the underlying <see cref="PRIVARAMainForm" />. </summary>
		/// <value> The <see cref="PRIVARAMainForm" />. </value>
		public PRIVARAMainForm PRIVARAMainForm => (PRIVARAMainForm)TopLevelControl;
		/// <summary> Gets the tool strip. Same as PRIVARAMainForm.ToolStrip. </summary>
		/// <value> The tool strip. </value>
		public ToolStrip ToolStrip => PRIVARAMainForm?.ToolStrip;
		/// <summary> Gets the tab control. </summary>
		/// <value> The tab control. </value>
		public TabControl TabControl => (TabControl)Parent;
		#endregion

		#region constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="LoggingTab" /> class.
		/// </summary>
		public LoggingTab()
		{
			Text = PRIVARARes.OutputTabTitle;
			Name = LoggingTabName;

			textBox = new()
			{
				Multiline = true,
				ScrollBars = ScrollBars.Both,
				ReadOnly = true,
				ShortcutsEnabled = false,
				WordWrap = false,
				Dock = DockStyle.Fill,
			};

			Controls.Add(textBox);
		}

		#endregion

		#region public methods

		/// <summary>
		/// Shows the <paramref name="message"/> in the logging tab.
		/// </summary>
		/// <param name="message">The message.</param>
		public void Message(string message)
		{
			// Messages may come from other threads. Invoke appends on the UI thread and blocks the
			// caller until that is done.
			if (textBox.InvokeRequired)
			{
				textBox.Invoke(() =>
				{
					Message_(message);
				});
			}
			else
			{
				Message_(message);
			}
		}
		private void Message_(string message)
		{
			// NewLine only goes between messages, so the log never starts with an empty line.
			if (textBox.Text.Length > 0)
			{
				textBox.Text += Environment.NewLine + message;
			}
			else
			{
				textBox.Text = message;
			}
		}
		#endregion

		#region interface IToolStripReceiver
		
		/// <summary>
		/// Gets a value indicating whether command is visible.
		/// </summary>
		public bool IsVisible(ToolStripCommandEnum command)
		{
			// always visible
			return true;
		}

		/// <summary>
		/// Gets a value indicating whether command is enabled.
		/// </summary>
		public bool IsEnabled(ToolStripCommandEnum command)
		{
			// Every command enabled here needs a case in HandleCommand, which throws for any other
			// command.
			switch (command)
			{
				case ToolStripCommandEnum.Cut:
				case ToolStripCommandEnum.CopyItem:
				case ToolStripCommandEnum.Delete:
				case ToolStripCommandEnum.Export:
				case ToolStripCommandEnum.Excel:
				case ToolStripCommandEnum.Print:
				return true;


				default:
				return false;
			}
		}
		
		/// <summary>
		/// Handles a toolstrip command.
		/// </summary>
		/// <remarks>
		/// Note that the LoggingTab tab only covers the TextBox control - no tree view.
		/// </remarks>
		public void HandleCommand(ToolStripCommandEnum command)
		{
			switch (command)
			{
				case ToolStripCommandEnum.Cut:
				// With no selection, Cut takes the whole log. An empty log is not copied, because
				// Clipboard.SetText rejects an empty string.
				if (string.IsNullOrEmpty(textBox.SelectedText))
				{
					if (textBox.Text.Length > 0) Clipboard.SetText(textBox.Text);
					textBox.Text = "";
				}
				else
				{
					Clipboard.SetText(textBox.SelectedText);
					textBox.Text = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength);
				}
				break;

				case ToolStripCommandEnum.CopyItem:
				if (string.IsNullOrEmpty(textBox.SelectedText))
				{
					if (textBox.Text.Length > 0) Clipboard.SetText(textBox.Text);
				}
				else
				{
					Clipboard.SetText(textBox.SelectedText);
				}
				break;

				case ToolStripCommandEnum.Delete:
				textBox.Text = "";
				break;

				case ToolStripCommandEnum.Export:
				SaveFileDialog sf = new() { OverwritePrompt = true, };
				sf.Filter = "csv files (*.csv)|*.csv|text files (*.txt)|*.txt|All files(*.*)|*";
				sf.FilterIndex = 0;
				sf.DefaultExt = "csv";
				if (sf.ShowDialog() == DialogResult.OK)
				{
					try
					{
						// FileMode.Create truncates an existing file. The dialog has already asked
						// before overwriting.
						using (FileStream fs = new(sf.FileName, FileMode.Create, FileAccess.Write, FileShare.None))
						using (StreamWriter sw = new(fs))
						{
							// The title line comes first, then the log unchanged.
							sw.WriteLine(PRIVARARes.OutputTabTitle);
							sw.WriteLine(textBox.Text);
							sw.Close();
						}
					}
					catch (System.Exception ex)
					{
						// Write failures are reported to the user and not thrown on.
						PRIVARAApplication.Message(ex);
					}
				}
				break;

				case ToolStripCommandEnum.Excel:
				// One row with a single column per log line.
				string[] t = textBox.Text.Split(Environment.NewLine, System.StringSplitOptions.None);
				List<object[]> l = new(t.Length);
				for (int i = 0; i < t.Length; i++)
				{
					l.Add(new object[] { t[i] });
				}
				using (ISpreadsheet xl = PRIVARAGlobalSettings.GetSpreadsheetObject())
				{
					// The timestamp in the name keeps repeated exports from sharing a file.
					xl.CreateNew(PRIVARAGlobalSettings.GetFilename(DateTime.Now.ToString("yyyy_MM_dd_HH_mm_ss") + "_" + PRIVARARes.OutputTabTitle + ".xlsx"), PRIVARARes.OutputTabTitle);
					xl.Export([PRIVARARes.OutputTabTitle], l);
					if (xl.Save()) xl.Show();
				}
				break;

				case ToolStripCommandEnum.Print:
				OnPrint();
				break;

				default: throw new System.NotImplementedException("LoggingTab does not implement command " + command.ToString());
			}
		}
		#endregion

		#region printing stuff

		private void OnPrint() => Print("PRIVARA_" + PRIVARARes.OutputTabTitle, OnBeginPrint, OnPrintPage);

		// the print dialog, then the document printed by the given handlers (the Output tab's, a report tab's)
		internal static void Print(string documentName, PrintEventHandler onBeginPrint, PrintPageEventHandler onPrintPage)
		{
			PrintDocument pd = new()
			{
				DocumentName = documentName,
			};
			pd.DefaultPageSettings.Landscape = false;
			pd.BeginPrint += onBeginPrint;
			pd.PrintPage += onPrintPage;

			var dlg = new PrintDialog
			{
				AllowCurrentPage = true,
				AllowSomePages = true,
				AllowPrintToFile = false,
				UseEXDialog = true,
				Document = pd,
			};
			using (dlg)
			{
				if (dlg.ShowDialog() == DialogResult.OK)
				{
					// The printer and page range chosen in the dialog replace the defaults.
					pd.PrinterSettings = dlg.PrinterSettings;
					pd.Print();
				}
			}
		}

		// remaining part of string to print
		string stringToPrint;

		// event handler for initialitization of printing process
		private void OnBeginPrint(object sender, PrintEventArgs eventArgs)
		{
			// Rebuilt at the start of each print job, so every job starts from the current log
			// with a header.
			stringToPrint = "PRIVARA-" + PRIVARARes.OutputTabTitle + Environment.NewLine + Environment.NewLine + textBox.Text;
		}

		// event handler for starting a new page
		private void OnPrintPage(object sender, PrintPageEventArgs eventArgs)
		{
			// Measuring and drawing use the same format and bounds, so charactersOnPage matches
			// what was actually drawn.
			eventArgs.Graphics.MeasureString(stringToPrint, Font, eventArgs.MarginBounds.Size, StringFormat.GenericTypographic, out var charactersOnPage, out _);

			eventArgs.Graphics.DrawString(stringToPrint, Font, Brushes.Black, (RectangleF)eventArgs.MarginBounds, StringFormat.GenericTypographic);

			// The rest goes to the next page, and pages are requested until nothing remains.
			stringToPrint = stringToPrint[charactersOnPage..];
			if (string.IsNullOrEmpty(stringToPrint))
			{
				stringToPrint = null;
				eventArgs.HasMorePages = false;
				return;
			}

			eventArgs.HasMorePages = true;
		}

#endregion
	}
}
