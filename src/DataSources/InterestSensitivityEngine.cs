/*
 * Engine that accepts combination with any other engine and contributes no columns, rows or XML
 * content, since all its members are empty.
 */
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting {
    internal class InterestSensitivityEngine : IEngine {
        public bool CanWorkTogetherWith(IEngine engine) {
            return true;
        }

        public void ProvideData(Database db, Date referenceDate, ReportDataBuilder builder) {
        }

        public void FromXML(XmlElement element) {
        }

        public void ToXML(XMLBuilder xmlBuilder) {
        }
    }
}
