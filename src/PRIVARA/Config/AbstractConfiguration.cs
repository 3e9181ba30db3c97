/*
 * Base class for named configuration documents that are stored as XML in a database. Subclasses
 * supply the document type, DTD, name, parsing, writing and clearing, and the base class builds on
 * them. FromXML(string) parses text against the DTD. SaveToDB stores the subclass's XML as a new
 * ConfigurationInfo record, and DeleteFromDB saves a name-only element. LoadFromDB reads the
 * current record back in.
 */
using System;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Properties;

namespace PRIVARA.Config
{
    internal abstract class AbstractConfiguration : IXML
    {
        public abstract DocumentTypeEnum DocType { get; }
        public abstract string DTD { get; }
        public abstract string? Name { get; set; }
        public abstract void FromXML(System.Xml.XmlElement element);
        public abstract void ToXML(XMLBuilder xmlBuilder);
        public abstract void Clear();
        public virtual string? GetDeleteXML()
        {
            // A null, empty or whitespace name gives null; otherwise DocType Calendar with name X
            // gives <Calendar name="X"/>.
            if (Name != null && !string.IsNullOrWhiteSpace(Name))
                return $"<{DocType} name=\"{Name}\"/>";
            else
                return null;
        }
        public void FromXML(string xml)
        {
            FromXML(XMLFile.Parse(xml, DTD));
        }
        public ConfigurationInfo DeleteFromDB(Database db)
        {
            Clear();
            // Clear first empties this object's contents, then the name-only element from
            // GetDeleteXML is saved as an ordinary new record.
            return SaveToDBinternal(GetDeleteXML()!, db);
        }
        public ConfigurationInfo SaveToDB(Database db)
        {
            XMLBuilder xmlBuilder = new();
            ToXML(xmlBuilder);
            return SaveToDBinternal(xmlBuilder.ToString(), db);
        }
        protected virtual ConfigurationInfo SaveToDBinternal(string newXML, Database db)
        {
            ConfigurationInfo ccfi = new(DocType) { Name = Name, XML = newXML };
            ccfi.Save(db);
            return ccfi;
        }
        public void LoadFromDB()
        {
            var ccfi = ConfigurationInfo.GetCurrentConfigurationInfo(DocType, Name!);
            // When there is no current record for this type and name, this throws
            // ArgumentException with the localized not-found message; otherwise the stored XML
            // replaces this object's contents.
            if (ccfi == null)
                throw new ArgumentException(string.Format(PRIVARARes.ErrorConfigurationNotFound, DocType, Name));
            FromXML(ccfi.XML!);
        }
        public virtual bool HasWizard { get => false; }
        public virtual bool UseWizardOnStartup { get => false; }
        public virtual ConfigWizardWindow? GetWizardWindow(ConfigTabPage configTabPage)
        {
            return null;
        }
        public virtual Control? GetWizardHelp()
        {
            return null;
        }
    }
}
