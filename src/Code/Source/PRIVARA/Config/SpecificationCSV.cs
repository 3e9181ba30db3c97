/*
 * Holds the settings for a delimited text file: its name, separator, indent character, decimal
 * character, date format, lines to skip, encoding and header, quoting and append flags. Clear sets
 * the defaults. FromXML resets to those defaults and then applies the attributes of a CSV element.
 * ToXML writes only the values that differ from the defaults, so a default value is never written
 * out.
 */
namespace PRIVARA.Config {
	using PRIVARA.Core;
	using System;
	using System.Xml;
	using System.Text;

	internal class SpecificationCSV : IXML {
		#region Instances
		internal string FileSpec { get; private set; }
		internal char Separator { get; private set; }
		internal char ReportIndentChar { get; private set; }
		internal char? DecimalDot { get; private set; }
		internal string DateFormat { get; private set; }
		internal int NumberOfLinesToSkip { get; private set; }
		internal string SkipUntil { get; private set; }
		/// <summary>
		/// The encoding is resolved on each read. A null or empty name gives UTF8; any other name
		/// goes through Core.Tools.GetEncoding.
		/// </summary>
		internal System.Text.Encoding Encoding => string.IsNullOrEmpty(encoding) ? Encoding.UTF8 : Core.Tools.GetEncoding(encoding);
		internal bool Header { get; private set; }
		internal bool IsQuoted { get; private set; }
		internal bool Append { get; private set; }
		private string encoding;

		#endregion
		#region Constructor
		internal SpecificationCSV() {
			Clear();
		}

		private void Clear() {
			DecimalDot=null;
			DateFormat=null;
			// The defaults are a tab separator, a space indent, a header line, no quoting, no
			// skipping and no appending.
			Separator='\t';
			ReportIndentChar=' ';
			IsQuoted=false;
			Header=true;
			FileSpec=string.Empty;
			NumberOfLinesToSkip=0;
			SkipUntil=null;
			encoding=null;
			Append=false;
		}
		#endregion
		#region Serialization
		public void FromXML(XmlElement element) {
			Clear();
			FileSpec=element.GetAttribute("name");
			string separator=element.GetAttribute("separator");
			// Only the first character after trimming is used, so " ; " gives ';'. A value of only
			// whitespace leaves the tab in place.
			if(!string.IsNullOrEmpty(separator)) {
				separator=separator.Trim();
				if(separator.Length>0) {
					Separator=separator[0];
				}
			}
			string reportindent=element.GetAttribute("reportindent");
			if(!string.IsNullOrEmpty(reportindent)) {
				reportindent=reportindent.Trim();
				// Any value that starts with "No", in any case, such as "None", turns indenting
				// off with '\0'. ToXML writes that back as "None".
				if(reportindent.StartsWith("No",StringComparison.InvariantCultureIgnoreCase)) {
					ReportIndentChar='\0';
				} else if(reportindent.Length>0) {
					ReportIndentChar=reportindent[0];
				}
			}
			string decDot=element.GetAttribute("decimal");
			if(!string.IsNullOrEmpty(decDot)) {
				decDot=decDot.Trim();
				if(decDot.Length>0) {
					DecimalDot=decDot[0];
				}
			}
			string datFmt=element.GetAttribute("dateformat");
			if(!string.IsNullOrEmpty(datFmt)) {
				DateFormat=datFmt.Trim();
			}
			string skip=element.GetAttribute("skiplines");
			if(!string.IsNullOrEmpty(skip)) {
				// A non-integer value throws ArgumentException. Negative numbers are taken as they
				// are.
				if(int.TryParse(element.Attributes["skiplines"].Value,out int skipLines)) {
					NumberOfLinesToSkip=skipLines;
				} else {
					throw new ArgumentException("skiplines in <CSV> must be an integer!");
				}
			}
			string skipuntil=element.GetAttribute("skipuntil");
			if(!string.IsNullOrEmpty(skipuntil)) {
				// Unlike the other text attributes, skipuntil is kept untrimmed.
				SkipUntil=skipuntil;
			}
			string enc=element.GetAttribute("encoding");
			if(!string.IsNullOrEmpty(enc)) {
				encoding=enc.Trim();
			}
			// header, quoted and append must each be present and read True or False. A missing
			// attribute gives an empty string, and bool.Parse throws on it.
			Header=bool.Parse(element.GetAttribute("header"));
			IsQuoted=bool.Parse(element.GetAttribute("quoted"));
			Append=bool.Parse(element.GetAttribute("append"));
		}

		public void ToXML(XMLBuilder xmlBuilder) {
			IndexedList<string,string> keyValue=new IndexedList<string,string>();
			keyValue.Add("name",FileSpec);
			if(Separator!='\t') {
				keyValue.Add("separator",Separator.ToString());
			}
			// '\0', meaning no indent, is written as "None", which the "No" prefix check in
			// FromXML turns back into '\0'.
			if(ReportIndentChar!=' ') {
				if(ReportIndentChar=='\0') {
					keyValue.Add("reportindent","None");
				} else {
					keyValue.Add("reportindent",ReportIndentChar.ToString());
				}
			}
			if(DecimalDot!=null) {
				keyValue.Add("decimal",DecimalDot.ToString());
			}
			if(!string.IsNullOrEmpty(DateFormat)) {
				keyValue.Add("dateformat",DateFormat);
			}
			if(NumberOfLinesToSkip!=0) {
				keyValue.Add("skiplines",NumberOfLinesToSkip.ToString());
			}
			if(!string.IsNullOrEmpty(SkipUntil)) {
				keyValue.Add("skipuntil",SkipUntil);
			}
			if(!string.IsNullOrEmpty(encoding)) {
				keyValue.Add("encoding",encoding);
			}
			if(!Header) {
				keyValue.Add("header",Header.ToString());
			}
			if(IsQuoted) {
				keyValue.Add("quoted",IsQuoted.ToString());
			}
			if(Append) {
				keyValue.Add("append",Append.ToString());
			}
			xmlBuilder.WriteEmptyTag("CSV",keyValue);
		}
		#endregion
	}
}
