/*
 * Builds the license tab from a license object, with the welcome text and application version at
 * the top, the license image zoomed in the center and a bottom text chosen by the license state,
 * all placed in a border layout while layout is suspended. The bottom text is red and bold for an
 * invalid license. A valid license with an expiry date shows that date in black or dark goldenrod.
 * A valid license without one gets a blank placeholder. A nested control sizes its height from its
 * line count and draws each line centered.
 */
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
	/// <summary>
	/// The first tab page of PRIVARA main form.
	/// The content is from the customer's valid license file.
	/// </summary>
	[System.ComponentModel.DesignerCategory("")]
	class LicenseTabPage : TabPage
	{
		#region public fields & properties

		public const string LicenseTabName = "LicenseTab";

		#endregion

		#region private fields

		/// <summary>
		/// The warning window, where an expiry date not later than one month from today is shown in
		/// dark goldenrod instead of black.
		/// </summary>
		private static readonly Tenor ONE_MONTH = new Tenor(1, Tenor.TenorUnit.Month);
		private readonly License license;
		private readonly BorderLayout borderLayout;

		#endregion

		#region constructor

		/// <summary>
		/// Initializes a new instance of the <see cref="LicenseTabPage" /> class.
		/// </summary>
		internal LicenseTabPage(License l)
		{
			Text = PRIVARARes.LicenseTab;
			Name = LicenseTabName;

			this.license = l;
			SuspendLayout();
			borderLayout = new BorderLayout();

			// The welcome message
			TextPanel textPanel = new()
			{
				Text = PRIVARARes.Welcome + System.Environment.NewLine + "Version " + PRIVARAApplication.Version?.ToString(),
				ForeColor = Color.Black,
				Font = new Font(Font.FontFamily, 2.5f * Font.Size, FontStyle.Regular, Font.Unit),
				Padding = new Padding(10),
			};
			borderLayout.SetNorth(textPanel, 0, grow: false);

			// The license image
			PictureBox picturePanel = new()
			{
				Image = license.Image,
				Dock = DockStyle.Fill,
				SizeMode = PictureBoxSizeMode.Zoom,
			};
			borderLayout.SetCenter(picturePanel);

			// License validity text
			if (!license.IsValid)
			{
				// Replacing each "!" with "!" plus a newline starts a new centered line after
				// every exclamation mark.
				TextPanel ltp = new()
				{
					Text = PRIVARARes.LicenseInvalid.Replace("!", "!" + System.Environment.NewLine),
					ForeColor = Color.Red,
					Font = new Font(Font.Name, 2.5f * Font.Size, FontStyle.Bold, Font.Unit),
				};
				borderLayout.SetSouth(ltp, 0, grow: false);
			}
			else if (!license.ValidTo.IsNull)
			{
				TextPanel ltp = new()
				{
					Text = string.Format(PRIVARARes.LicenseText, license.ValidTo.ToString("d", PRIVARAApplication.StartupCulture)),
					ForeColor = license.ValidTo > Date.Today() + ONE_MONTH ? Color.Black : Color.DarkGoldenrod,
					Font = new Font(Font.Name, 2.5f * Font.Size, FontStyle.Regular, Font.Unit),
					Padding = new Padding(10),
				};
				// Reserves three font lines of height whatever the text's own line count.
				borderLayout.SetSouth(ltp, 3 * ltp.Font.Height, grow: false);
			}
			// license is valid but has no expiration date -> no text
			else
			{
				// we still need to occupy space, hence use invisible blank
				TextPanel ltp = new()
				{
					Text = " ",
					ForeColor = Color.Red,
					Font = new Font(Font.Name, 2.5f * Font.Size, FontStyle.Regular, Font.Unit),
				};
				borderLayout.SetSouth(ltp, 3 * ltp.Font.Height, grow: false);
			}

			Controls.Add(borderLayout);

			ResumeLayout();
		}

		#endregion

		#region inner private control class

		/// <summary>
		/// Panel for license text and welcome message.
		/// </summary>
		/// <seealso cref="System.Windows.Forms.Control" />
		private class TextPanel : Control
		{
			internal TextPanel()
			{
				AutoSize = true;
				SetStyle(ControlStyles.ContainerControl | ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.DoubleBuffer, true);
			}

			/// <summary>
			/// The height is one line pitch per newline-separated line, and the pitch adds the
			/// horizontal padding; e.g. font height 30 with padding 10 each side gives 50 per line,
			/// so two lines give 100.
			/// </summary>
			public override Size GetPreferredSize(Size proposedSize) => new(Parent?.Width ?? 0, (Font.Height + Padding.Horizontal) * Text.Split(System.Environment.NewLine, System.StringSplitOptions.None).Length);
			protected override void OnTextChanged(System.EventArgs e)
			{
				base.OnTextChanged(e);
				// Text and font changes both recompute the height so the panel keeps fitting its
				// lines.
				Height = GetPreferredSize(Size.Empty).Height;
			}
			protected override void OnFontChanged(System.EventArgs e)
			{
				base.OnFontChanged(e);
				Height = GetPreferredSize(Size.Empty).Height;
			}

			protected override void OnPaint(PaintEventArgs eventArgs)
			{
				base.OnPaint(eventArgs);
				if (!string.IsNullOrWhiteSpace(Text))
				{
					string[] lines = Text.Split(System.Environment.NewLine, System.StringSplitOptions.None);
					int lineheight = Font.Height + Padding.Horizontal;
					int y = Padding.Top;
					foreach (string line in lines)
					{
						int linewidth = TextRenderer.MeasureText(line, Font).Width;
						// Each line is centered on its own measured width, so a line wider than
						// the panel gets a negative x.
						int x = (Width - linewidth) / 2;
						TextRenderer.DrawText(eventArgs.Graphics, line, Font, new Point(x, y), ForeColor);
						y += lineheight;
					}
				}
			}
		}

		#endregion
	}
}
