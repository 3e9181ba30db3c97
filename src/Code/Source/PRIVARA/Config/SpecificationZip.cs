/*
 * Describes a zip archive: its file name, an optional entry name and an optional nested Excel, CSV
 * or XML specification for the content inside it. FromXML picks the nested type from the name of
 * the first child node and lets it read its own element. ToXML writes the Zip element around the
 * nested specification's own output.
 */
namespace PRIVARA.Config {
	using PRIVARA.Core;
	using System.Xml;

	internal class SpecificationZip : IXML {
    #region Instances
    internal string FileSpec { get; private set; }
    internal string Entry { get; private set; }
    internal IXML ChildSpecification { get; private set; }
    #endregion
    #region Constructor
    public SpecificationZip() {
    	FileSpec=string.Empty;
    	Entry=string.Empty;
    	ChildSpecification=null;
    }
    #endregion
    #region Serialization
    public void FromXML(XmlElement element) {
    	FileSpec=element.GetAttribute("name");
    	Entry=element.GetAttribute("entry");
    	// Only the first child node is examined. If that node is text, whitespace or a comment,
    	// the cast gives null and no nested specification is set.
    	XmlElement child=element.FirstChild as XmlElement;
    	ChildSpecification=null;
    	if(child!=null) {
    		// Each known name returns right after loading. Any other element name falls through to
    		// the exception.
    		switch(child.Name) {
    		case "Excel":
    			ChildSpecification=new SpecificationExcel();
    			ChildSpecification.FromXML(child);
    			return;
    		case "CSV":
    			ChildSpecification=new SpecificationCSV();
    			ChildSpecification.FromXML(child);
    			return;
    		case "XML":
    			ChildSpecification=new SpecificationXML();
    			ChildSpecification.FromXML(child);
    			return;
    		}
    		throw new XmlException("Unexpected "+child.Name+" in Zip");
    	}
    }

    public void ToXML(XMLBuilder xmlBuilder) {
    	// The entry attribute is written only when it is non-empty.
    	if(string.IsNullOrEmpty(Entry)) {
    		xmlBuilder.WriteStartTag("Zip","name",FileSpec);
    	} else {
    		xmlBuilder.WriteStartTag("Zip","name",FileSpec,"entry",Entry);
    	}
    	if(ChildSpecification!=null) {
    		ChildSpecification.ToXML(xmlBuilder);
    	}
    	xmlBuilder.WriteCloseTag();
    }
    #endregion
  }
}
