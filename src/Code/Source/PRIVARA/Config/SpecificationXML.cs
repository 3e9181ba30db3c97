/*
 * Holds the settings for reading an XML data file: its name, decimal character, date format and a
 * list of data tags. FromXML resets through Clear and then reads the attributes and the Datatag
 * descendants. ToXML writes the same values back, one empty Datatag element per entry.
 */
namespace PRIVARA.Config {
	using PRIVARA.Core;
	using System;
	using System.Collections.Generic;
	using System.Xml;

	internal class SpecificationXML : IXML {
		#region Instances
		internal string FileSpec { get; private set; }
		internal char? DecimalDot { get; private set; }
		internal string DateFormat { get; private set; }
		/// <summary>
		/// Maps each data tag name to the boolean read from its attributedata attribute. The list
		/// instance lives as long as this object and is emptied by Clear.
		/// </summary>
		internal IndexedList<string,bool> DataTags { get; }
		#endregion
		#region Constructor
		internal SpecificationXML() {
			// The list must exist before Clear runs, because Clear empties it.
			DataTags=new IndexedList<string,bool>();
			Clear();
		}
		private void Clear() {
			FileSpec=string.Empty;
			DecimalDot=null;
			DateFormat=null;
			DataTags.Clear();
		}
		#endregion
		#region Serialization
		public void FromXML(XmlElement element) {
			Clear();
			FileSpec=element.GetAttribute("name");
			string decDot=element.GetAttribute("decimal");
			if(!string.IsNullOrEmpty(decDot)) {
				decDot=decDot.Trim();
				if(decDot.Length>0) {
					// Only the first character after trimming is kept.
					DecimalDot=decDot[0];
				}
			}
			string datFmt=element.GetAttribute("dateformat");
			if(!string.IsNullOrEmpty(datFmt)) {
				DateFormat=datFmt.Trim();
			}
			// Every descendant Datatag counts, not only direct children. Each needs an
			// attributedata attribute reading True or False, otherwise the lookup or bool.Parse
			// throws.
			foreach(XmlElement data in element.GetElementsByTagName("Datatag")) {
				DataTags.Add(data.GetAttribute("name"),bool.Parse(data.Attributes["attributedata"].Value));
			}
		}

		public void ToXML(XMLBuilder xmlBuilder) {
			IndexedList<string,string> keyValue=new IndexedList<string,string>();
			keyValue.Add("name",FileSpec);
			if(DecimalDot!=null) {
				keyValue.Add("decimal",DecimalDot.ToString());
			}
			if(!string.IsNullOrEmpty(DateFormat)) {
				keyValue.Add("dateformat",DateFormat);
			}
			xmlBuilder.WriteStartTag("XML",keyValue);
			foreach(KeyValuePair<string,bool> dataTag in DataTags) {
				// Entries are written in list order, with the boolean as "True" or "False".
				xmlBuilder.WriteEmptyTag("Datatag","name",dataTag.Key,"attributedata",dataTag.Value.ToString());
			}
			xmlBuilder.WriteCloseTag();
		}
		#endregion
	}
}
