/*
 * Shows a window with an information icon on the left, the error message, the link and a technical
 * message in the centre, and an OK button at the bottom. Clicking the link label copies the link
 * to the clipboard, and OK only hides the window.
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
    internal class CannotOpenLinkDialog : Form
    {
        /// <summary>
        /// Kept so that Copy_Click can copy the link after the constructor has returned.
        /// </summary>
        private readonly string link;
        internal CannotOpenLinkDialog(string errorMessage, string technicalErrorMessage, string link) : base()
        {
            this.link = link;
            PRIVARAForms.TRCGUI.Initialize(this);
            Text = "PRIVARA";
            // Layout stays paused while the controls are built, and ResumeLayout at the end
            // applies it once.
            SuspendLayout();
            BorderLayout borderLayout = new BorderLayout();
            BarLayout upperBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center);
            upperBar.Controls.Add(new PRIVARAForms.Label(errorMessage));
            PictureBox pictureBox = new PictureBox()
            {
                Image = SystemIcons.Information.ToBitmap(),
                Dock = DockStyle.Fill,
                SizeMode = PictureBoxSizeMode.StretchImage 
            };
            // The west column is twice as wide as the icon bitmap, and StretchImage fills it. A
            // 32-pixel icon gives a 64-pixel column.
            borderLayout.SetWest(pictureBox, 2 * pictureBox.Image.Width, false);
            BarLayout middleBar = new BarLayout(Orientation.Vertical, ControlAlignment.Near, ControlAlignment.Center);
            middleBar.Controls.Add(new PRIVARAForms.Label(errorMessage));
            PRIVARAForms.Label lbl = new PRIVARAForms.Label()
            {
                Text = link,
                TextAlign = System.Drawing.ContentAlignment.MiddleLeft,
                Image = PRIVARAForms.Icon.Get(ToolStripCommandEnum.CopyItem),
                ImageAlign = System.Drawing.ContentAlignment.MiddleLeft
            };
            lbl.Click += Copy_Click;
            middleBar.Controls.Add(lbl);
            middleBar.Controls.Add(new PRIVARAForms.Label(technicalErrorMessage));
            borderLayout.SetCenter(middleBar);
            Button okButton = new Button { Text = PRIVARARes.OK };
            okButton.Click += OkButton_Click;
            BarLayout lowerBar = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center);
            lowerBar.Controls.Add(okButton);
            // The button bar is three text lines high.
            borderLayout.SetSouth(lowerBar, 3 * Font.Height, false);
            Controls.Add(borderLayout);
            // The window is the layout's preferred size plus three font heights on each axis. With
            // Font.Height 15, both width and height grow by 45.
            Size = borderLayout.GetPreferredSize(Size.Empty) + new Size(3 * Font.Height, 3 * Font.Height);
            ResumeLayout();
        }

        private void Copy_Click(object sender, EventArgs e)
        {
            // Copies the same string that the label shows as its text.
            Clipboard.SetText(link);
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            // Hides rather than closes the window, so this handler does not dispose the form.
            Hide();
        }

        private void CopyButton_Click(object sender, EventArgs e)
        {
            Hide();
        }
    }
}
