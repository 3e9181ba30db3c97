// Stand-in for PdfiumViewer (a PDF renderer on the native pdfium library, not served here), with the members that
// PdfForm calls. It renders nothing: Load reads the page tree of the PDF (the pages, each with its own MediaBox or the one
// it inherits from its /Pages parents), and the viewer shows the file's name, its page count and the size of its first page.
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
			var objects = new Dictionary<string, string>();
			foreach (Match m in Regex.Matches(text, @"(\d+)\s+\d+\s+obj\b(.*?)\bendobj", RegexOptions.Singleline))
				objects[m.Groups[1].Value] = m.Groups[2].Value;
			Match root = Regex.Match(text, @"/Pages\s+(\d+)\s+\d+\s+R");  // the catalog's page tree
			if (!root.Success)
				throw new InvalidDataException(path + " has no page tree that can be read");
			var sizes = new List<SizeF>();
			AddPages(objects, root.Groups[1].Value, null, sizes);
			return new PdfDocument(path, sizes);
		}

		/// <summary>Adds the size of each page below the node, in order; a node without MediaBox inherits its parent's.</summary>
		private static void AddPages(Dictionary<string, string> objects, string number, SizeF? mediaBox, List<SizeF> sizes)
		{
			string node = objects[number];
			Match m = Regex.Match(node, @"/MediaBox\s*\[\s*([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)\s+([\d.\-]+)");
			if (m.Success)
				mediaBox = new SizeF(Number(m, 3) - Number(m, 1), Number(m, 4) - Number(m, 2));
			Match kids = Regex.Match(node, @"/Kids\s*\[([^\]]*)\]");
			if (!kids.Success)
				sizes.Add(mediaBox ?? throw new InvalidDataException("page " + number + " has no MediaBox"));
			else
				foreach (Match kid in Regex.Matches(kids.Groups[1].Value, @"(\d+)\s+\d+\s+R"))
					AddPages(objects, kid.Groups[1].Value, mediaBox, sizes);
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
