/*
 * Holds where to read a spreadsheet from: the file name, optional sheet, range and find names, and
 * whether the first row is a header. FromXML resets through Clear and then reads the attributes of
 * an Excel element. ToXML always writes the name and writes the other values only when they are
 * set or, for the header, false.
 */
namespace PRIVARA.Config {
	using PRIVARA.Core;
	using System.Xml;

	internal class SpecificationExcel : IXML {
		#region Instances
		internal string FileSpec { get; private set; }
		internal string SheetName { get; private set; }
		internal string RangeName { get; private set; }
		internal string FindName { get; private set; }
		internal bool Header { get; private set; }
		#endregion
		#region Constructor
		internal SpecificationExcel() {
			Clear();
		}

		private void Clear() {
			FileSpec=string.Empty;
			SheetName=string.Empty;
			RangeName=string.Empty;
			FindName=string.Empty;
			Header=true;
		}
		#endregion
		#region Serialization
		public void FromXML(XmlElement element) {
			Clear();
			FileSpec=element.GetAttribute("name");
			SheetName=element.GetAttribute("sheet");
			RangeName=element.GetAttribute("range");
			FindName=element.GetAttribute("find");
			// The header attribute is required. A missing attribute gives an empty string, which
			// bool.Parse rejects with FormatException.
			Header=bool.Parse(element.GetAttribute("header"));
		}

		public void ToXML(XMLBuilder xmlBuilder) {
			IndexedList<string,string> keyValue=new IndexedList<string,string>();
			keyValue.Add("name",FileSpec);
			if(!string.IsNullOrEmpty(SheetName)) {
				keyValue.Add("sheet",SheetName);
			}
			if(!string.IsNullOrEmpty(RangeName)) {
				keyValue.Add("range",RangeName);
			}
			if(!string.IsNullOrEmpty(FindName)) {
				keyValue.Add("find",FindName);
			}
			if(!Header) {
				// The header is written only when false, since true is the default.
				keyValue.Add("header","False");
			}
			xmlBuilder.WriteEmptyTag("Excel",keyValue);
		}
		#endregion
	}
}
