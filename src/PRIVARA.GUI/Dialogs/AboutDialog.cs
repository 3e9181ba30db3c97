/*
 * Builds a fixed about dialog with a top band holding the application logo beside a stacked title
 * and version label, and a read-only, borderless text box in the center listing bundled libraries
 * followed by support contact lines from resources. Layout is suspended while the parts are built
 * and resumed once SetNorth and SetCenter have placed them. The nested text box measures its own
 * lines to report a preferred size, so the center region can fit the text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
	[DesignerCategory("")]
	internal class AboutDialog : Dialog
	{
		internal AboutDialog()
			: base()
		{
			Text = "PRIVARA";


			SuspendLayout();

			// The margin is 10 pixels at 96 dpi, scaled by the device DPI, so at 144 dpi it is 10
			// * 144 / 96 = 15; multiplying before dividing keeps the integer result exact.
			var northBox = new BarLayout(Orientation.Horizontal, ControlAlignment.Near, ControlAlignment.Center)
			{
				Dock = DockStyle.Fill,
				Margin = new Padding(10 * TRCGUI.DeviceDpi / 96)
			};

			var picture = new PictureBox
			{
				Image = PRIVARAApplication.Logo,
				SizeMode = PictureBoxSizeMode.CenterImage,
				AutoSize = true,
			};
			var titleLabel = new PRIVARAForms.Label
			{
				Font = new Font(Font.FontFamily, 2 * Font.Size, FontStyle.Regular, Font.Unit),
				Text = "PRIVARA - Treasury Risk Cockpit ",
				Dock = DockStyle.Fill
			};
			var versionLabel = new PRIVARAForms.Label
			{
				Font = titleLabel.Font,
				Text = PRIVARAApplication.Version.ToString(),
				Dock = DockStyle.Fill
			};

			northBox.Controls.Add(picture);
			var labelBox = new BarLayout(Orientation.Vertical, ControlAlignment.Center, ControlAlignment.Near);
			labelBox.Add(titleLabel, versionLabel);
			northBox.Controls.Add(labelBox);

			SetNorth(northBox);

			var textBox = new CenterTextBox
			{
				Margin = new Padding(10),
				ForeColor = Color.Black,
				Multiline = true,
				ReadOnly = true,
				BorderStyle = BorderStyle.None,
				BackColor = SystemColors.Control,
				AcceptsReturn = false,
				AcceptsTab = false,
				Text = string.Join(
					separator: Environment.NewLine,
					PRIVARARes.IncludesSeeDoc,
					"  • DocumentFormat.OpenXml 3.5.1",
					"  • Microsoft.Data.SQLClient Version 7.0.2",
					"  • Microsoft.NET 10",
					"  • Microsoft.NET.ILLink.Tasks 10.0.9",
					"  • System.Data.SQLite.Core Version 1.0.119 (SQLite version 3.50.4.1)",
					"  • PdfiumViewer.Updated 2.14.5",
					"  • WindowsAPICodePack 8.0.15.2",
					"  • WindowsShortcutFactory 1.2.0",
					string.Empty,
					PRIVARARes.SupportText,
					"    " + PRIVARARes.SupportTel,
					"    " + PRIVARARes.SupportMail),
				Dock = DockStyle.Fill,
				TabStop = false
			};
			// Puts the caret at the start with an empty selection, so the read-only text is not
			// shown highlighted.
			textBox.Select(0, 0);

			SetCenter(textBox);
			ResumeLayout();
		}

		private class CenterTextBox : TextBox
		{
			/// <summary>
			/// Ignores proposedSize: it sums the TextRenderer height of every line and keeps the
			/// widest line, then adds the margins. For example, three 15-pixel lines with the
			/// widest at 200 pixels and a margin of 10 give 220 x 65.
			/// </summary>
			public override Size GetPreferredSize(Size proposedSize)
			{
				var width = 0;
				var height = 0;
				foreach (var rowText in Lines)
				{
					var rowSize = TextRenderer.MeasureText(rowText, Font);
					height += rowSize.Height;
					width = Math.Max(width, rowSize.Width);
				}
				return new Size(width + Margin.Horizontal, height + Margin.Vertical);
			}
		}
	}
}
