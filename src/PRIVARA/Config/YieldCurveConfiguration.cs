/*
 * Holds one interest-rate curve definition (name, currency, calendar, optional discount and basis
 * curve names, ordered instruments) and converts it to and from the IRCurve XML that the embedded
 * DTD describes. FromXML clears the object, checks the root, reads the root attributes and hands
 * each element under Instruments to YieldCurveConfigItem, which reads only the attributes of its
 * instrument kind; ToXML writes the same structure back in DTD order, each item writing its own
 * element. The static getters load stored IRCurve documents through ConfigurationInfo and parse
 * them the same way. Per-instrument validation lives in YieldCurveConfigItem.Check, which parsing
 * does not call.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Config
{
    internal class YieldCurveConfiguration : AbstractConfiguration
    {

        #region dtd

        /// <summary>
        /// Fixes the child order DiscountCurve, BasisCurve, Instruments and declares MF as the
        /// default adjustment of every instrument; the attribute names here are the ones
        /// YieldCurveConfigItem reads and writes.
        /// </summary>
        private const string DocumentTypeDefinition =
        @"<!DOCTYPE IRCurve [
            <!ELEMENT IRCurve (DiscountCurve?, BasisCurve?, Instruments*)>
            <!ATTLIST IRCurve name CDATA #REQUIRED>
            <!ATTLIST IRCurve currency CDATA #REQUIRED>
            <!ATTLIST IRCurve calendar CDATA #REQUIRED>

            <!ELEMENT DiscountCurve EMPTY>
            <!ATTLIST DiscountCurve name CDATA #REQUIRED>

            <!ELEMENT BasisCurve EMPTY>
            <!ATTLIST BasisCurve name CDATA #REQUIRED>

            <!ELEMENT Instruments (Loan | FRA | Swap | BasisSwap | IndexSwap)*>

            <!ELEMENT Loan EMPTY>
            <!ATTLIST Loan quote_id CDATA #REQUIRED>
            <!ATTLIST Loan tenor CDATA #REQUIRED>
            <!ATTLIST Loan eom (True | False) #IMPLIED>
            <!ATTLIST Loan adjustment CDATA ""MF"">
            <!ATTLIST Loan daycount CDATA #REQUIRED>
            <!ATTLIST Loan spot CDATA #IMPLIED>
            <!ATTLIST Loan pay CDATA #IMPLIED>
            <!ATTLIST Loan comment CDATA #IMPLIED>

            <!ELEMENT FRA EMPTY>
            <!ATTLIST FRA quote_id CDATA #REQUIRED>
            <!ATTLIST FRA tenor1 CDATA #REQUIRED>
            <!ATTLIST FRA tenor2 CDATA #REQUIRED>
            <!ATTLIST FRA eom (True | False) #IMPLIED>
            <!ATTLIST FRA adjustment CDATA ""MF"">
            <!ATTLIST FRA daycount CDATA #REQUIRED>
            <!ATTLIST FRA spot CDATA #IMPLIED>
            <!ATTLIST FRA pay CDATA #IMPLIED>
            <!ATTLIST FRA comment CDATA #IMPLIED>

            <!ELEMENT Swap EMPTY>
            <!ATTLIST Swap quote_id CDATA #REQUIRED>
            <!ATTLIST Swap tenor CDATA #REQUIRED>
            <!ATTLIST Swap eom (True | False) #IMPLIED>
            <!ATTLIST Swap fix_leg_tenor CDATA #REQUIRED>
            <!ATTLIST Swap float_leg_tenor CDATA #REQUIRED>
            <!ATTLIST Swap adjustment CDATA ""MF"">
            <!ATTLIST Swap fix_daycount CDATA #REQUIRED>
            <!ATTLIST Swap float_daycount CDATA #REQUIRED>
            <!ATTLIST Swap spot CDATA #IMPLIED>
            <!ATTLIST Swap pay CDATA #IMPLIED>
            <!ATTLIST Swap comment CDATA #IMPLIED>

            <!ELEMENT IndexSwap EMPTY>
            <!ATTLIST IndexSwap quote_id CDATA #REQUIRED>
            <!ATTLIST IndexSwap tenor CDATA #REQUIRED>
            <!ATTLIST IndexSwap eom (True | False) #IMPLIED>
            <!ATTLIST IndexSwap fix_leg_tenor CDATA #REQUIRED>
            <!ATTLIST IndexSwap float_leg_tenor CDATA #REQUIRED>
            <!ATTLIST IndexSwap adjustment CDATA ""MF"">
            <!ATTLIST IndexSwap fix_daycount CDATA #REQUIRED>
            <!ATTLIST IndexSwap float_daycount CDATA #REQUIRED>
            <!ATTLIST IndexSwap spot CDATA #IMPLIED>
            <!ATTLIST IndexSwap pay CDATA #IMPLIED>
            <!ATTLIST IndexSwap comment CDATA #IMPLIED>

            <!ELEMENT BasisSwap EMPTY>
            <!ATTLIST BasisSwap quote_id CDATA #REQUIRED>
            <!ATTLIST BasisSwap tenor CDATA #REQUIRED>
            <!ATTLIST BasisSwap eom (True | False) #IMPLIED>
            <!ATTLIST BasisSwap fix_leg_tenor CDATA #REQUIRED>
            <!ATTLIST BasisSwap float_leg_tenor CDATA #REQUIRED>
            <!ATTLIST BasisSwap basis_leg_tenor CDATA #REQUIRED>
            <!ATTLIST BasisSwap adjustment CDATA ""MF"">
            <!ATTLIST BasisSwap fix_daycount CDATA #REQUIRED>
            <!ATTLIST BasisSwap float_daycount CDATA #REQUIRED>
            <!ATTLIST BasisSwap spot CDATA #IMPLIED>
            <!ATTLIST BasisSwap pay CDATA #IMPLIED>
            <!ATTLIST BasisSwap comment CDATA #IMPLIED>
        ]>";

        #endregion

        public override string DTD => DocumentTypeDefinition;

        /// <summary>
        /// DocType.ToString() yields "IRCurve", which ToXML writes as the root tag and FromXML
        /// expects as the root name.
        /// </summary>
        public override DocumentTypeEnum DocType => DocumentTypeEnum.IRCurve;

        public override string Name { get; set; }

        internal string DiscountCurve { get; set; }

        internal string BasisCurve { get; set; }

        internal string Currency { get; set; }

        internal string Calendar { get; set; }

        /// <summary>
        /// Read-only view for callers; within this class items are only added by FromXML.
        /// </summary>
        internal IReadOnlyList<YieldCurveConfigItem> List => configItemList.AsReadOnly();

        private readonly List<YieldCurveConfigItem> configItemList;

        internal YieldCurveConfiguration()
        {
            configItemList = new List<YieldCurveConfigItem>();
        }

        /// <summary>
        /// Resets everything except Name. DiscountCurve and BasisCurve must be null again before
        /// parsing, because FromXML treats a non-empty value as a duplicate node.
        /// </summary>
        public override void Clear()
        {
            DiscountCurve = null;
            BasisCurve = null;
            Currency = null;
            Calendar = null;
            configItemList.Clear();
        }

        public override void FromXML(XmlElement element)
        {
            // Clearing first lets FromXML run on a reused instance; otherwise earlier instruments
            // would be appended and the duplicate checks would fire on the first DiscountCurve or
            // BasisCurve.
            Clear();
            if (element.Name != "IRCurve")
            {
                throw new XmlException(PRIVARARes.ErrorIRCurveRoot);
            }

            // name, currency and calendar are required; GetNamedItem returns null for a missing
            // attribute, so reading Value then throws NullReferenceException.
            Name = element.Attributes.GetNamedItem("name").Value;
            Currency = element.Attributes.GetNamedItem("currency").Value;
            Calendar = element.Attributes.GetNamedItem("calendar").Value;

            // Text, whitespace and comment nodes fail the XmlElement test and are skipped.
            foreach (XmlNode child in element.ChildNodes)
            {
                // do not process XML comments
                if (child is XmlElement curveElement)
                {
                    switch (curveElement.Name)
                    {
                        case "DiscountCurve":
                            if (!string.IsNullOrEmpty(DiscountCurve))
                            {
                                throw new XmlException("Duplicate node DiscountCurve!");
                            }
                            DiscountCurve = child.Attributes.GetNamedItem("name").Value;
                            break;
                        case "BasisCurve":
                            if (!string.IsNullOrEmpty(BasisCurve))
                            {
                                throw new XmlException("Duplicate node BasisCurve!");
                            }
                            BasisCurve = child.Attributes.GetNamedItem("name").Value;
                            break;
                        case "Instruments":
                            // Every element child of Instruments becomes one item in document
                            // order, and several Instruments elements all append to the same list.
                            // The element name must be one of the YieldCurveInstrumentTypeEnum
                            // members.
                            foreach (XmlNode itemNode in child.ChildNodes)
                            {
                                if (itemNode is XmlElement itemElement)
                                {
                                    configItemList.Add(new YieldCurveConfigItem(itemElement));
                                }
                            }
                            break;
                        default:
                            // curveElement is an XmlElement, so its NodeType is Element and any
                            // unrecognised child name ends in an XmlException naming it.
                            if (curveElement.NodeType != XmlNodeType.Comment)
                            {
                                throw new XmlException("Invalid node " + curveElement.Name);
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the root with name, currency and calendar, then the optional curve references,
        /// then one Instruments element that is written even when the list is empty.
        /// </summary>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag(DocType.ToString(), "name", Name, "currency", Currency, "calendar", Calendar);
            if (!string.IsNullOrEmpty(DiscountCurve))
            {
                xmlBuilder.WriteEmptyTag("DiscountCurve", "name", DiscountCurve);
            }
            if (!string.IsNullOrEmpty(BasisCurve))
            {
                xmlBuilder.WriteEmptyTag("BasisCurve", "name", BasisCurve);
            }
            xmlBuilder.WriteStartTag("Instruments");
            foreach (YieldCurveConfigItem item in configItemList)
            {
                item.ToXML(xmlBuilder);
            }
            // The two close calls end Instruments and then the root, pairing with the two
            // WriteStartTag calls above.
            xmlBuilder.WriteCloseTag();
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Returns null when ConfigurationInfo has no current IRCurve of that name; exceptions from
        /// FromXML are not caught and reach the caller.
        /// </summary>
        public static YieldCurveConfiguration GetCurrentConfiguration(string name)
        {
            ConfigurationInfo info = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.IRCurve, name);
            if (info == null)
            {
                return null;
            }
            YieldCurveConfiguration config = new YieldCurveConfiguration();
            config.FromXML(info.XML);
            return config;
        }

        /// <summary>
        /// Collects every stored IRCurve that parses without an exception and has at least one
        /// instrument. A document that throws or has no instruments is left out without notice, so
        /// the result can be shorter than the stored set or empty.
        /// </summary>
        public static List<YieldCurveConfiguration> GetCurrentConfigurations()
        {
            List<YieldCurveConfiguration> list = new List<YieldCurveConfiguration>();
            foreach (ConfigurationInfo info in ConfigurationInfo.GetAvailableConfigurations(DocumentTypeEnum.IRCurve))
            {
                try
                {
                    YieldCurveConfiguration config = new YieldCurveConfiguration();
                    config.FromXML(info.XML);
                    if (config.configItemList.Count > 0)
                    {
                        list.Add(config);
                    }
                }
                catch (Exception)
                {
                }
            }
            return list;
        }
    }

    /// <summary>
    /// One instrument of a curve. FromXML fills only the properties of its Type: FirstFraTenor only
    /// for FRA, FixTenor, FloatTenor and FloatDayCountConvention only for the three swap kinds,
    /// BasisTenor only for BasisSwap; the rest keep their defaults.
    /// </summary>
    internal class YieldCurveConfigItem
    {
        internal YieldCurveInstrumentTypeEnum Type { get; private set; }
        internal Tenor FirstFraTenor { get; private set; }
        internal Tenor MainTenor { get; private set; }
        internal Tenor FixTenor { get; private set; }
        internal Tenor FloatTenor { get; private set; }
        internal Tenor BasisTenor { get; private set; }
        internal string QuoteID { get; private set; }
        internal RollingConvention Adjustment { get; private set; }
        internal DayCountConvention FixDayCountConvention { get; private set; }
        internal DayCountConvention FloatDayCountConvention { get; private set; }
        /// <summary>
        /// Spot and PayDelay are 0 when their attribute is absent; Check rejects negative values.
        /// </summary>
        internal int Spot { get; private set; }
        internal int PayDelay { get; private set; }

        /// <summary>
        /// Leaves every property at its default, so Type is Loan, the first enum member, until
        /// FromXML runs.
        /// </summary>
        internal YieldCurveConfigItem()
        {
            // empty item
        }

        internal YieldCurveConfigItem(XmlElement element) : this()
        {
            FromXML(element);
        }

        /// <summary>
        /// Gives the label that ToXML stores in the comment attribute. The branch depends on
        /// FirstFraTenor.IsNull, and FromXML sets FirstFraTenor only for FRAs; an FRA whose tenors
        /// print as 3M and 6M gives "3M/6M", any other kind shows MainTenor alone.
        /// </summary>
        public override string ToString()
        {
            if (!FirstFraTenor.IsNull)
            {
                return FirstFraTenor.ToString() + "/" + MainTenor.ToString();
            }
            return MainTenor.ToString();
        }

        /// <summary>
        /// The element name selects the type, so the tag must be Loan, FRA, Swap, IndexSwap or
        /// BasisSwap. quote_id is read for every kind and throws NullReferenceException when
        /// absent.
        /// </summary>
        public void FromXML(XmlElement element)
        {
            Type = Parser.ParseEnum<YieldCurveInstrumentTypeEnum>(element.Name);
            QuoteID = element.Attributes.GetNamedItem("quote_id").Value;
            // Each branch reads only the attributes the DTD declares for that kind, and the single
            // eom attribute is applied to every tenor of the element.
            switch (Type)
            {
                case YieldCurveInstrumentTypeEnum.Loan:
                    // Loan and FRA keep their one day count in FixDayCountConvention.
                    MainTenor = ParseTenor(element, "tenor", "eom");
                    Adjustment = ParseAdjustment(element, "adjustment");
                    FixDayCountConvention = ParseDCC(element, "daycount");
                    Spot = ParseInt(element, "spot");
                    PayDelay = ParseInt(element, "pay");
                    break;
                case YieldCurveInstrumentTypeEnum.FRA:
                    // tenor1 goes to FirstFraTenor and tenor2 to MainTenor, both parsed with the
                    // same eom flag.
                    FirstFraTenor = ParseTenor(element, "tenor1", "eom");
                    MainTenor = ParseTenor(element, "tenor2", "eom");
                    Adjustment = ParseAdjustment(element, "adjustment");
                    FixDayCountConvention = ParseDCC(element, "daycount");
                    Spot = ParseInt(element, "spot");
                    PayDelay = ParseInt(element, "pay");
                    break;
                case YieldCurveInstrumentTypeEnum.Swap:
                case YieldCurveInstrumentTypeEnum.IndexSwap:
                case YieldCurveInstrumentTypeEnum.BasisSwap:
                    MainTenor = ParseTenor(element, "tenor", "eom");
                    FixTenor = ParseTenor(element, "fix_leg_tenor", "eom");
                    FloatTenor = ParseTenor(element, "float_leg_tenor", "eom");
                    Adjustment = ParseAdjustment(element, "adjustment");
                    FixDayCountConvention = ParseDCC(element, "fix_daycount");
                    FloatDayCountConvention = ParseDCC(element, "float_daycount");
                    Spot = ParseInt(element, "spot");
                    PayDelay = ParseInt(element, "pay");
                    // Only BasisSwap has a third leg tenor; Swap and IndexSwap share the rest of
                    // the parsing.
                    if (Type == YieldCurveInstrumentTypeEnum.BasisSwap)
                    {
                        BasisTenor = ParseTenor(element, "basis_leg_tenor", "eom");
                    }
                    break;
                default:
                    throw new SwitchException(typeof(YieldCurveInstrumentTypeEnum), Type.ToString());
            }
        }

        /// <summary>
        /// Builds the attributes in the DTD's attribute order and writes one empty tag named after
        /// Type, so FromXML can read it back. Optional attributes appear only when they carry a
        /// value: eom when MainTenor is end of month, adjustment when not MF, spot and pay when
        /// positive.
        /// </summary>
        public void ToXML(XMLBuilder xmlBuilder)
        {
            IndexedList<string, string> attributes = new IndexedList<string, string>();
            switch (Type)
            {
                case YieldCurveInstrumentTypeEnum.Loan:
                    attributes.Add("quote_id", QuoteID);
                    attributes.Add("tenor", MainTenor.ToString());
                    // eom comes from MainTenor alone; when read back, the flag is applied to every
                    // tenor of the element.
                    if (MainTenor.EndOfMonth)
                    {
                        attributes.Add("eom", "True");
                    }

                    // MF is the adjustment default declared in the DTD, so it is not written.
                    if (Adjustment != RollingConvention.MF)
                    {
                        attributes.Add("adjustment", Adjustment.ToString());
                    }

                    attributes.Add("daycount", FixDayCountConvention.ToString());
                    if (Spot > 0)
                    {
                        attributes.Add("spot", Spot.ToString());
                    }
                    if (PayDelay > 0)
                    {
                        attributes.Add("pay", PayDelay.ToString());
                    }
                    break;
                case YieldCurveInstrumentTypeEnum.FRA:
                    attributes.Add("quote_id", QuoteID);
                    attributes.Add("tenor1", FirstFraTenor.ToString());
                    attributes.Add("tenor2", MainTenor.ToString());
                    if (MainTenor.EndOfMonth)
                    {
                        attributes.Add("eom", "True");
                    }

                    if (Adjustment != RollingConvention.MF)
                    {
                        attributes.Add("adjustment", Adjustment.ToString());
                    }

                    attributes.Add("daycount", FixDayCountConvention.ToString());
                    if (Spot > 0)
                    {
                        attributes.Add("spot", Spot.ToString());
                    }
                    if (PayDelay > 0)
                    {
                        attributes.Add("pay", PayDelay.ToString());
                    }
                    break;
                case YieldCurveInstrumentTypeEnum.Swap:
                case YieldCurveInstrumentTypeEnum.IndexSwap:
                case YieldCurveInstrumentTypeEnum.BasisSwap:
                    attributes.Add("quote_id", QuoteID);
                    attributes.Add("tenor", MainTenor.ToString());
                    if (MainTenor.EndOfMonth)
                    {
                        attributes.Add("eom", "True");
                    }

                    attributes.Add("fix_leg_tenor", FixTenor.ToString());
                    attributes.Add("float_leg_tenor", FloatTenor.ToString());
                    if (Type == YieldCurveInstrumentTypeEnum.BasisSwap)
                    {
                        attributes.Add("basis_leg_tenor", BasisTenor.ToString());
                    }

                    if (Adjustment != RollingConvention.MF)
                    {
                        attributes.Add("adjustment", Adjustment.ToString());
                    }

                    attributes.Add("fix_daycount", FixDayCountConvention.ToString());
                    attributes.Add("float_daycount", FloatDayCountConvention.ToString());
                    if (Spot > 0)
                    {
                        attributes.Add("spot", Spot.ToString());
                    }
                    if (PayDelay > 0)
                    {
                        attributes.Add("pay", PayDelay.ToString());
                    }
                    break;
                default:
                    throw new SwitchException(typeof(YieldCurveInstrumentTypeEnum), Type.ToString());
            }
            // Always written from ToString, for example "3M/6M" for an FRA; FromXML never reads
            // it, so editing it in stored XML has no effect.
            attributes.Add("comment", ToString());
            // Type.ToString() gives the element name that FromXML parses back into Type.
            xmlBuilder.WriteEmptyTag(Type.ToString(), attributes);
        }

        /// <summary>
        /// Rejects a null main tenor, a missing quote id and a negative spot or pay delay with
        /// ArgumentException; FromXML does not call it.
        /// </summary>
        public void Check()
        {
            // Only null and day tenors are restricted here; other units go on to the remaining
            // checks.
            switch (MainTenor.Unit)
            {
                case Tenor.TenorUnit.Null:
                    throw new ArgumentException("Tenor is null");
                case Tenor.TenorUnit.Day:
                    // A day tenor accepts only None or F. For example a Loan with a day tenor and
                    // no adjustment attribute parses to None and passes, while adjustment="MF"
                    // fails.
                    switch (Adjustment)
                    {
                        case RollingConvention.None:
                        case RollingConvention.F:
                            break;
                        case RollingConvention.P:
                        case RollingConvention.MF:
                        case RollingConvention.MP:
                            throw new ArgumentException("Tenor and Adjustment does not fit together (MF,P,MP not suitable for tenor in days)");
                        default:
                            throw new SwitchException(typeof(RollingConvention), Adjustment.ToString());
                    }
                    break;
            }
            if (string.IsNullOrEmpty(QuoteID))
            {
                throw new ArgumentException("QuoteId expected!");
            }
            if (Spot < 0)
            {
                throw new ArgumentException("Spot must not be negative!");
            }
            if (PayDelay < 0)
            {
                throw new ArgumentException("Pay delay must not be negative!");
            }
        }

        /// <summary>
        /// The eom flag picks 32 instead of 0 as the second argument to Parser.ParseTenor.
        /// bool.Parse accepts True or False in any letter case and throws FormatException for other
        /// text.
        /// </summary>
        private static Tenor ParseTenor(XmlElement element, string tenorKey, string eomKey)
        {
            bool hasEOM = false;
            if (element.HasAttribute(eomKey))
            {
                hasEOM = bool.Parse(element.GetAttribute(eomKey));
            }
            return Parser.ParseTenor(element.GetAttribute(tenorKey), hasEOM ? 32 : 0);
        }

        /// <summary>
        /// Returns None when the attribute is absent; a present value must name a RollingConvention
        /// member.
        /// </summary>
        private static RollingConvention ParseAdjustment(XmlElement element, string key)
        {
            if (element.HasAttribute(key))
            {
                return Parser.ParseEnum<RollingConvention>(element.GetAttribute(key));
            }
            return RollingConvention.None;
        }

        /// <summary>
        /// Returns null when the attribute is absent, so the day count properties can be null;
        /// otherwise the name is resolved by CreateFromName with null as the second argument.
        /// </summary>
        private static DayCountConvention ParseDCC(XmlElement element, string key)
        {
            if (element.HasAttribute(key))
            {
                return DayCountConvention.CreateFromName(element.GetAttribute(key), null);
            }
            return null;
        }

        /// <summary>
        /// A missing attribute gives 0. int.Parse uses the current culture and throws
        /// FormatException for non-numeric text or OverflowException outside the Int32 range.
        /// </summary>
        private static int ParseInt(XmlElement element, string key)
        {
            if (element.HasAttribute(key))
            {
                return int.Parse(element.GetAttribute(key));
            }
            return 0;
        }
    }
}
