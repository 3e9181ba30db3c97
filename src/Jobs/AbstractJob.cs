/*
 * Base for jobs that load their settings from XML, write them back, and run to an exit code plus
 * an optional Message.
 */
using PRIVARA.Core;
using System.Xml;

namespace PRIVARA.Jobs
{
    internal abstract class AbstractJob : IXML
    {
        public string Message { get; protected set; }

        protected AbstractJob()
        {
        }

        public abstract void ToXML(XMLBuilder xmlBuilder);
        public abstract void FromXML(XmlElement element);
        public abstract int Run();
    }
}
