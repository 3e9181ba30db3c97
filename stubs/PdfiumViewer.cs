// Stand-in for PdfiumViewer (a PDF renderer on the native pdfium library, not served here).
// It renders nothing: the viewer shows the file's name, its page count and the size of its first page, read from the PDF.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PdfiumViewer
{
	public sealed class PdfDocument : IDisposable
	{
		public string FileName { get; }
		public IList<SizeF> PageSizes { get; }

		private PdfDocument(string fileName, IList<SizeF> pageSizes)
		{
			FileName = fileName;
			PageSizes = pageSizes;
		}

		public static PdfDocument Load(string path)
		{
			string text = Encoding.ASCII.GetString(File.ReadAllBytes(path));
			if (!text.StartsWith("%PDF"))
				throw new InvalidDataException(path + " is not a PDF file");
			var sizes = new List<SizeF>();
			foreach (Match m in Regex.Matches(text, @"/Type\s*/Page(?![s\w])[^>]*?/MediaBox\s*\[\s*([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)"))
				sizes.Add(new SizeF(Number(m, 3) - Number(m, 1), Number(m, 4) - Number(m, 2)));
			if (sizes.Count == 0)
				sizes.Add(new SizeF(595, 842));
			return new PdfDocument(path, sizes);
		}

		private static float Number(Match m, int group) => float.Parse(m.Groups[group].Value, CultureInfo.InvariantCulture);

		public void Dispose() { }
	}

	public class PdfViewer : Control
	{
		private PdfDocument document;

		public bool ShowToolbar { get; set; }

		public PdfDocument Document
		{
			get => document;
			set { document = value; Invalidate(); }
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			base.OnPaint(e);
			if (document == null)
				return;
			string text = string.Format(CultureInfo.InvariantCulture, "{0}\n{1} page(s), {2:0} x {3:0} pt",
				Path.GetFileName(document.FileName), document.PageSizes.Count, document.PageSizes[0].Width, document.PageSizes[0].Height);
			TextRenderer.DrawText(e.Graphics, text, Font, ClientRectangle, ForeColor,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
		}
	}
}
