/*
 * Holds a report definition read from a Report XML element: its name, currency, parent-first flag,
 * an engine, a reporting structure, style settings, a column collection and drilldown preferences.
 * FromXML resets everything, checks the root name, then fills each part from its optional child
 * element. ToXML writes the parts back in the order the DTD requires. The static loaders fetch
 * stored XML through ConfigurationInfo and parse it. After loading, the column header text is
 * taken from ToString, and ProvideData hands the whole configuration to the engine to produce
 * report data.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Properties;
using PRIVARA.Reporting;

namespace PRIVARA.Config
{
    internal class ReportConfiguration : AbstractConfiguration
    {
        #region Document type definition

        /// <summary>
        /// The attribute defaults declared here (currency EUR, parent_first True) match the values
        /// that the constructor and Clear assign, so a report with those attributes omitted ends up
        /// with the same settings as a fresh instance.
        /// </summary>
        const string DocumentTypeDefinition = @"<!DOCTYPE Report [
            <!ELEMENT Report (Engine?, ReportStructure?, Style?, Columns?, Drilldowns?)>
            <!ATTLIST Report name CDATA #REQUIRED>
            <!ATTLIST Report currency CDATA ""EUR"">
            <!ATTLIST Report parent_first (True | False) ""True"">

            <!ELEMENT Engine (Trade, HGB?, IRSensitivity?, CSSensitivity?, NII?, Condition?, AdditionalPreviousDate*)>

            <!ELEMENT Trade EMPTY>
            <!ATTLIST Trade maturity_buckets CDATA #IMPLIED>
            <!ATTLIST Trade use_prev_drilldown (True| False) ""False"">

            <!-- The key of these columns is given by tenor_AGO_ or date_ --> 
            <!ELEMENT AdditionalPreviousDate EMPTY>
            <!ATTLIST AdditionalPreviousDate tenor CDATA #IMPLIED>
            <!ATTLIST AdditionalPreviousDate calendar CDATA #IMPLIED>
            <!ATTLIST AdditionalPreviousDate eom (True| False) #IMPLIED>
            <!ATTLIST AdditionalPreviousDate period_end (True| False) ""True"">
            <!ATTLIST AdditionalPreviousDate date CDATA #IMPLIED>

            <!ELEMENT HGB EMPTY>

            <!ELEMENT IRSensitivity EMPTY>
            <!ATTLIST IRSensitivity scaling CDATA #IMPLIED>
            <!ATTLIST IRSensitivity buckets CDATA #IMPLIED>

            <!ELEMENT CSSensitivity EMPTY>
            <!ATTLIST CSSensitivity scaling CDATA #IMPLIED>

            <!ELEMENT NII EMPTY>
            <!ATTLIST NII horizon CDATA ""10y"">
            <!ATTLIST NII grid (Monthly|Quarterly|Annually) #IMPLIED>

            <!ELEMENT Limit ANY>

            <!ELEMENT ReportStructure ((ReportLevel* | (Expand*, Order?)))>
            <!ATTLIST ReportStructure name CDATA #REQUIRED>
            
            <!ELEMENT ReportLevel (Condition?, (ReportLevel* | Expand*))>
            <!ATTLIST ReportLevel name CDATA #REQUIRED>

            <!ELEMENT Condition ANY>
            <!ELEMENT Expand EMPTY>
            <!ATTLIST Expand name CDATA #REQUIRED>

            <!ELEMENT Order EMPTY>
            <!ATTLIST Order name CDATA #REQUIRED>
            <!ATTLIST Order asc (True| False) ""True"">


            <!ELEMENT Style (HeaderStyle?, LevelStyle*)>
            <!ELEMENT HeaderStyle EMPTY>
            <!ATTLIST HeaderStyle font CDATA #IMPLIED>
            <!ATTLIST HeaderStyle size CDATA #IMPLIED>
            <!ATTLIST HeaderStyle color CDATA #IMPLIED>
            <!ATTLIST HeaderStyle backcolor CDATA #IMPLIED>
            <!ATTLIST HeaderStyle bold (True| False) ""False"">
            <!ATTLIST HeaderStyle italic (True| False) ""False"">

            <!ELEMENT LevelStyle EMPTY>
            <!ATTLIST LevelStyle font CDATA #IMPLIED>
            <!ATTLIST LevelStyle size CDATA #IMPLIED>
            <!ATTLIST LevelStyle color CDATA #IMPLIED>
            <!ATTLIST LevelStyle backcolor CDATA #IMPLIED>
            <!ATTLIST LevelStyle backcolor2 CDATA #IMPLIED>
            <!ATTLIST LevelStyle bold (True| False) #IMPLIED>
            <!ATTLIST LevelStyle italic (True| False) #IMPLIED>

            <!ELEMENT Columns ((SimpleColumn|WeightedAvgColumn|FractionColumn|FormulaColumn|LimitColumn|EvolutionColumn|PartitionColumn)*) >

            <!ELEMENT SimpleColumn EMPTY>
            <!ATTLIST SimpleColumn name CDATA #IMPLIED>
            <!ATTLIST SimpleColumn key CDATA #REQUIRED>
            <!ATTLIST SimpleColumn agg (None|Sum|Count|Avg|Min|Max|Unique) #REQUIRED>
            <!ATTLIST SimpleColumn format CDATA #IMPLIED>
            <!ATTLIST SimpleColumn visible (True| False) ""True"">

            <!-- Examples for format : #.###,00 for cash value, #0,0% for percentage, #0 %% for Basispoints, dd.mm.yyy for date, ... -->

            <!ELEMENT WeightedAvgColumn (Expression, Weight?)>
            <!ATTLIST WeightedAvgColumn name CDATA #REQUIRED>
            <!ATTLIST WeightedAvgColumn format CDATA #IMPLIED>
            <!ATTLIST WeightedAvgColumn visible (True| False) ""True"">
            <!ELEMENT Expression ANY>
            <!ELEMENT Weight ANY>

            <!ELEMENT FractionColumn ANY>
            <!ATTLIST FractionColumn name CDATA #REQUIRED>
            <!ATTLIST FractionColumn format CDATA #IMPLIED>
            <!ATTLIST FractionColumn visible (True| False) ""True"">

            <!ELEMENT FormulaColumn ANY>
            <!ATTLIST FormulaColumn name CDATA #REQUIRED>
            <!ATTLIST FormulaColumn agg (Formula|None|Sum|Count|Avg|Min|Max|Unique) ""Formula"">
            <!ATTLIST FormulaColumn format CDATA #IMPLIED>
            <!ATTLIST FormulaColumn visible (True| False) ""True"">

            <!ELEMENT LimitColumn (CheckIf?, OK, Warning*, Error?)>
            <!ATTLIST LimitColumn name CDATA #REQUIRED>
            <!ATTLIST LimitColumn visible (True| False) ""True"">
            
            <!ELEMENT CheckIf ANY>
            <!ATTLIST CheckIf comment CDATA #IMPLIED>
            <!ATTLIST CheckIf color CDATA #IMPLIED>
            
            <!ELEMENT OK ANY>
            <!ATTLIST OK comment CDATA #IMPLIED>
            <!ATTLIST OK color CDATA #IMPLIED>
            <!ATTLIST OK icon (True| False) #IMPLIED>

            <!ELEMENT Warning ANY>
            <!ATTLIST Warning comment CDATA #IMPLIED>
            <!ATTLIST Warning color CDATA #IMPLIED>
            <!ATTLIST Warning icon (True|False|OK) #IMPLIED>

            <!ELEMENT Error EMPTY>
            <!ATTLIST Error comment CDATA #IMPLIED>
            <!ATTLIST Error color CDATA #IMPLIED>
            <!ATTLIST Error icon (True|False) #IMPLIED>

            <!ELEMENT EvolutionColumn (Expression, Weight?)>
            <!ATTLIST EvolutionColumn name CDATA #REQUIRED>
            <!ATTLIST EvolutionColumn format CDATA #IMPLIED>
            <!ATTLIST EvolutionColumn visible (True| False) ""True"">
            <!ATTLIST EvolutionColumn by CDATA ""Maturity"">
            <!ATTLIST EvolutionColumn from_today (True| False) ""True"">

            <!ELEMENT PartitionColumn (Expression, PartitionBy*)>
            <!ATTLIST PartitionColumn name CDATA #REQUIRED>
            <!ATTLIST PartitionColumn format CDATA #IMPLIED>
            <!ATTLIST PartitionColumn visible (True| False) ""True"">
            <!ATTLIST PartitionColumn agg (None|Sum|Count|Avg|Min|Max|Unique) #REQUIRED>
            <!ATTLIST PartitionColumn return (None|Sum|Count|Avg|Min|Max|Unique|First|Last) #REQUIRED>

            <!ELEMENT PartitionBy EMPTY>
            <!ATTLIST PartitionBy name CDATA #REQUIRED>
            <!ATTLIST PartitionBy order (Asc|Desc) #IMPLIED>

            <!ELEMENT Drilldowns (Drilldown*)>            
            <!ELEMENT Drilldown EMPTY>
            <!ATTLIST Drilldown name CDATA #REQUIRED>
        ]>";
        #endregion

        #region Variables and properties

        public override string DTD => DocumentTypeDefinition;

        /// <summary>
        /// DocType.ToString() ("Report") serves two purposes: FromXML checks it against the root
        /// element name, and ToXML uses it as the root tag it writes.
        /// </summary>
        public override DocumentTypeEnum DocType => DocumentTypeEnum.Report;
        public override string Name { get; set; }
        public string Currency { get; set; }

        /// <summary>
        /// Defaults to true and is only overwritten when a parent_first attribute is present.
        /// bool.Parse accepts "True" or "False" in any letter case and throws on any other text.
        /// </summary>
        public bool IsParentFirst { get; set; }

        /// <summary>
        /// Engine, structure, style and drilldown list are created once and emptied in place by
        /// Clear, so any reference taken to them stays valid. ColumnCollection is instead swapped
        /// for a new instance, which is why it has a private setter.
        /// </summary>
        internal readonly Engine Engine;
        internal readonly ReportingStructure ReportingStructure;
        internal readonly ReportingStyle ReportingStyle;
        /// <summary>
        /// Drilldown names are kept in document order; ToXML writes them back only when the list is
        /// non-empty.
        /// </summary>
        internal readonly List<string> DrilldownPreferenceList;

        internal ColumnCollection ColumnCollection { get; private set; }
        #endregion

        #region Constructor

        /// <summary>
        /// Sets the same defaults that Clear restores, so a new instance and a cleared one are
        /// equivalent.
        /// </summary>
        internal ReportConfiguration()
        {
            ReportingStyle = new ReportingStyle();
            ReportingStructure = new ReportingStructure();
            Engine = new Engine();
            DrilldownPreferenceList = new List<string>();
            ColumnCollection = new ColumnCollection();

            Currency = "EUR";
            IsParentFirst = true;
        }

        #endregion

        /// <summary>
        /// Returns null when no stored configuration exists under this name. Otherwise it parses
        /// the XML and sets the column header from ToString, so the header embeds the reference
        /// date that is in effect at load time.
        /// </summary>
        public static ReportConfiguration GetCurrentConfiguration(string name)
        {
            ConfigurationInfo cfgInfo = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Report, name);
            ReportConfiguration rc = new ReportConfiguration();

            if (cfgInfo != null)
            {
                rc.FromXML(cfgInfo.XML);
                rc.ColumnCollection.SetHeaderName(rc.ToString());
                return rc;
            }
            else
                return null;
        }

        /// <summary>
        /// For example, name "Risk" with currency "USD" yields "Risk", then the localized as-of
        /// text, then the global reference date, then " in [USD]".
        /// </summary>
        public override string ToString()
        {
            return Name + PRIVARARes._as_of_ + PRIVARAGlobalSettings.ReferenceDate.ToString() + " in [" + Currency + "]";
        }

        /// <summary>
        /// Called at the start of FromXML, so sections missing from the new XML do not keep values
        /// from an earlier load.
        /// </summary>
        public override void Clear()
        {
            ReportingStyle.Clear();
            ReportingStructure.Clear();
            Engine.Clear();
            DrilldownPreferenceList.Clear();
            ColumnCollection = new ColumnCollection();


            Currency = "EUR";
            IsParentFirst = true;
        }

        /// <summary>
        /// Throws ArgumentException when the root element is not named Report; by then Clear has
        /// already emptied the instance.
        /// </summary>
        public override void FromXML(XmlElement element)
        {
            Clear();

            if (element.Name != DocType.ToString())
                throw new System.ArgumentException(string.Format(PRIVARARes.ErrorXMLInvalidDocType, element.Name));

            // XmlElement.GetAttribute returns an empty string, not null, for a missing attribute,
            // so an absent name or currency leaves these as "".
            Name = element.GetAttribute("name");
            Currency = element.GetAttribute("currency");

            if (element.HasAttribute("parent_first"))
                IsParentFirst = bool.Parse(element.GetAttribute("parent_first"));

            // SelectSingleNode with a bare name matches only the first direct child of that name;
            // any later Engine elements are ignored.
            XmlElement engine = element.SelectSingleNode("Engine") as XmlElement;
            if (engine != null)
            {
                Engine.FromXML(engine);
            }
            else
            {
                // Without an Engine element the engine is not left empty; it receives its default
                // setup.
                Engine.SetDefaultEngine();
            }

            XmlElement reportStructure = element.SelectSingleNode("ReportStructure") as XmlElement;
            if (reportStructure != null)
            {
                ReportingStructure.FromXML(reportStructure);
            }

            XmlElement styles = element.SelectSingleNode("Style") as XmlElement;
            if (styles != null)
                ReportingStyle.FromXML(styles);

            XmlElement columns = element.SelectSingleNode("Columns") as XmlElement;
            if (columns != null)
                ColumnCollection.FromXML(columns);
            // Runs even when there is no Columns element, so the tree column always carries the
            // structure's name. If ReportStructure is absent, that name is whatever Clear left.
            ColumnCollection.ReportingTreeColumn.SetName(ReportingStructure.Name);

            XmlElement drilldowns = element.SelectSingleNode("Drilldowns") as XmlElement;
            if (drilldowns != null)
            {
                // GetElementsByTagName searches all descendants of Drilldowns, not only its direct
                // children. Each name is appended, and duplicates are kept.
                foreach (XmlElement e in drilldowns.GetElementsByTagName("Drilldown"))
                {
                    DrilldownPreferenceList.Add(e.GetAttribute("name"));
                }
            }
        }

        /// <summary>
        /// The root start tag always carries all three attributes, then the children follow in the
        /// DTD's order. Each sub-object writes its own section.
        /// </summary>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag(DocType.ToString(), "name", Name, "currency", Currency, "parent_first", IsParentFirst.ToString());
            Engine.ToXML(xmlBuilder);
            ReportingStructure.ToXML(xmlBuilder);
            ReportingStyle.ToXML(xmlBuilder);
            ColumnCollection.ToXML(xmlBuilder);
            // Skipping an empty Drilldowns element still round-trips correctly: on the next load
            // FromXML simply finds no Drilldown entries.
            if (DrilldownPreferenceList.Count > 0)
            {
                xmlBuilder.WriteStartTag("Drilldowns");
                foreach (string s in DrilldownPreferenceList)
                    xmlBuilder.WriteEmptyTag("Drilldown", "name", s);
                xmlBuilder.WriteCloseTag();
            }
        }

        /// <summary>
        /// Lists every stored report that parses and has a non-empty engine. Entries whose info
        /// reports IsEmpty are removed before parsing. Any exception thrown while parsing one entry
        /// is caught and that entry is left out, so the result can be shorter than the stored list
        /// without any error being raised.
        /// </summary>
        internal static List<ReportConfiguration> GetAvailableReports()
        {
            List<ReportConfiguration> aRepCfgs = new List<ReportConfiguration>();
            List<ConfigurationInfo> aCfgInfo = ConfigurationInfo.GetAvailableConfigurations(DocumentTypeEnum.Report);
            aCfgInfo.RemoveAll(ci => ci.IsEmpty());

            foreach (ConfigurationInfo ci in aCfgInfo)
            {
                try
                {
                    ReportConfiguration rc = new ReportConfiguration();
                    rc.FromXML(ci.XML);
                    if (!rc.Engine.IsEmpty)
                        aRepCfgs.Add(rc);
                }
                catch (System.Exception)
                {
                }                
            }

            return aRepCfgs;
        }


        /// <summary>
        /// Passes this whole configuration to the engine, which produces the report data.
        /// </summary>
        internal ReportData ProvideData()
        {
            return Engine.ProvideData(this);
        }

        /// <summary>
        /// Builds an in-memory report that is not read from storage; it has Trade and HGB engines
        /// plus the constructor's defaults, and no structure, columns or drilldowns.
        /// </summary>
        internal static ReportConfiguration DefaultTradeReport()
        {
            ReportConfiguration rc = new ReportConfiguration()
            {
                Name = "Default Trade Report "
            };
            rc.Engine.Add(new TradeEngine());
            rc.Engine.Add(new HGBEngine());
            return rc;
        }
    }
}
