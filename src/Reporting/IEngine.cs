/*
 * Declares an engine contract: reading from and writing to XML, checking compatibility with
 * another engine, and feeding data for a database and reference date into a ReportDataBuilder.
 */
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
  internal interface IEngine
  {
    void FromXML(XmlElement element);
    void ToXML(XMLBuilder xmlBuilder);

    bool CanWorkTogetherWith(IEngine engine);

    void ProvideData(Database db, Date referenceDate, ReportDataBuilder builder);
  }
}
