/*
 * Reads a market data type from a Bootstrapping element and, when run, performs the matching
 * bootstrap. IR is the only type handled: it builds a BootstrappingIRCurve that saves its results
 * to the database and passes its message back. Run turns an unhandled type into exit code 2 and
 * any exception into the unexpected exit code, with the exception text as Message.
 */
using System;
using System.Xml;
using PRIVARA.Core;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Executes a new bootstrap process (example: IR Bootstrapping).
    /// </summary>
    /// <remarks>
    /// XML Example:
    /// <Action type="Bootstrapping" md="IR" />
    /// </remarks>
    internal class JobBootstrapping : AbstractJob
    {
        public JobBootstrapping()
        {
        }

        private enum MarketDataType
        {
            Unknown = 0,
            IR
        }

        private MarketDataType marketDataType;

        public override void FromXML(XmlElement element)
        {
            if (element.Name != "Bootstrapping") throw new XmlException("Bootstrapping expected in XML");
            // The md attribute is required: a missing one makes the attribute lookup return null,
            // and the Value access then throws.
            this.marketDataType = Parser.ParseEnum<MarketDataType>(element.Attributes["md"].Value);
            if (this.marketDataType == MarketDataType.Unknown) throw new XmlException("Unknown market data type, IR expected!");
        }

        public override int Run()
        {
            try
            {
                this.Message = null;
                switch (this.marketDataType)
                {
                    case MarketDataType.IR:
                        this.PerformIRBootstrapping();
                        break;
                    // Reached when the type is Unknown, which is also the field's default value 0
                    // if FromXML was never called.
                    default:
                        this.Message = new SwitchException(typeof(MarketDataType), this.marketDataType.ToString()).Message;
                        return 2;
                }
                return PRIVARAExitCode.OK;
            }
            catch (Exception e)
            {
                this.Message = e.Message;
            }
            return PRIVARAExitCode.UNEXPECTED;
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteEmptyTag("Bootstrapping", "md", this.marketDataType.ToString());
        }

        private void PerformIRBootstrapping()
        {
            BootstrappingIRCurve bs = new BootstrappingIRCurve { SaveResultsToDB = true };
            bs.PerformIRBootstrapping();
            this.Message = bs.Message;
        }
    }
}
