/*
 * Shows a PDF file in its own window owned by the main form, with a toolbar viewer filling it,
 * sized to the screen's working-area height and the first page's aspect ratio.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using PdfiumViewer;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.GUI
{
	[System.ComponentModel.DesignerCategory("")]
    class PdfForm : Form
	{
		readonly PdfDocument document;

		internal PdfForm(string filename)
		{
			TRCGUI.Initialize(this);
			Text = "PRIVARA : " + Path.GetFileName(filename);
			document = PdfDocument.Load(filename);
			Owner = PRIVARAApplication.MainForm;
			PdfViewer pdfViewer = new()
			{
				Dock = DockStyle.Fill,
				ShowToolbar = true,
				Document = document,
			};
			Controls.Add(pdfViewer);
			Size size = PRIVARAApplication.MainForm.Size;
			if (Screen.PrimaryScreen != null)
			{
				size = Screen.PrimaryScreen.WorkingArea.Size;
			}
			// The width follows page 0's proportions; e.g. a 1000-pixel height and a 595x842 page
			// give 706.
			size.Width = (int)(size.Height * document.PageSizes[0].Width / document.PageSizes[0].Height);
			Size = size;
			StartPosition = FormStartPosition.WindowsDefaultLocation;
		}
	}
}
