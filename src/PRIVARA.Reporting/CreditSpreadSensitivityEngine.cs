/*
 * Engine that can run alongside any other engine, but adds no data to the report builder and reads
 * and writes nothing in XML.
 */
using System.Xml;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    internal class CreditSpreadSensitivityEngine : IEngine
    {
        internal CreditSpreadSensitivityEngine()
        {
        }

        public bool CanWorkTogetherWith(IEngine engine)
        {
            return true;
        }

        #region IEngine Members

        void IEngine.ProvideData(Database db, Date referenceDate, ReportDataBuilder builder)
        {
        }

        #endregion

        public void FromXML(XmlElement element)
        {
        }

        public void ToXML(XMLBuilder xmlBuilder)
        {
        }
    }
}
