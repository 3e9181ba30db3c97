/*
 * Maps currencies to curve names for forwarding and discounting, loaded from and saved to a
 * CurveAssignment XML element. FromXML sends each Forward child into ForwardCurveDictionary under
 * its currency and parsed tenor, and each Discount child into DiscountCurveDictionary under its
 * currency and Tenor.NULL. ToXML writes both dictionaries back.
 */
using System;
using System.Xml;
using PRIVARA.Core;

namespace PRIVARA.Config
{
    /// <summary>
    /// Assignment of the yield curves to currencies: forward curves per currency and tenor (without tenor: for every tenor),
    /// discount curves per currency.
    /// </summary>
    internal class CurveAssignmentConfig : AbstractConfiguration
    {
        public override string? Name { get; set; }
        public override string DTD => DocumentTypeDefinition;
        public override DocumentTypeEnum DocType => DocumentTypeEnum.CurveAssignment;

        /// <summary>
        /// Keyed by currency and tenor and valued by curve name, as read from the Forward elements.
        /// </summary>
        internal TwoKeyDictionary<string, Tenor, string> ForwardCurveDictionary { get; } = new();
        internal TwoKeyDictionary<string, Tenor, string> DiscountCurveDictionary { get; } = new();

        public override void Clear()
        {
            ForwardCurveDictionary.Clear();
            DiscountCurveDictionary.Clear();
        }

        public override void FromXML(XmlElement element)
        {
            // Both dictionaries are cleared first; an invalid child then throws with the entries
            // before it already added.
            Clear();
            if (element.Name != "CurveAssignment")
                throw new XmlException("Invalid node " + element.Name);
            Name = element.GetAttribute("name");
            foreach (XmlNode node in element.ChildNodes)
            {
                if (node is not XmlElement e)
                    continue;
                // Both attributes are read before the switch so each branch can use them; a
                // missing attribute gives an empty string.
                string currency = e.GetAttribute("currency");
                string curve = e.GetAttribute("curve");
                switch (e.Name)
                {
                    case "Forward":
                        ForwardCurveDictionary.Add(currency, Parser.ParseTenor(e.GetAttribute("tenor"), 0), curve);
                        break;
                    case "Discount":
                        // Discount entries always use Tenor.NULL, so the tenor plays no part in
                        // their key.
                        DiscountCurveDictionary.Add(currency, Tenor.NULL, curve);
                        break;
                    default:
                        throw new XmlException("Invalid node " + e.Name);
                }
            }
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag(DocType.ToString(), "name", Name);
            // All Discount elements are written before all Forward elements, whatever their order
            // in the loaded XML. No tenor is written for Discount, since it is always Tenor.NULL.
            foreach (Tuple<string, Tenor, string> tuple in DiscountCurveDictionary)
                xmlBuilder.WriteEmptyTag("Discount", "currency", tuple.Item1, "curve", tuple.Item3);
            foreach (Tuple<string, Tenor, string> tuple in ForwardCurveDictionary)
                xmlBuilder.WriteEmptyTag("Forward", "currency", tuple.Item1, "tenor", tuple.Item2.ToString(), "curve", tuple.Item3);
            xmlBuilder.WriteCloseTag();
        }

        private const string DocumentTypeDefinition
        = @"<!DOCTYPE CurveAssignment [
            <!ELEMENT CurveAssignment (Discount | Forward)*>
            <!ATTLIST CurveAssignment name CDATA #REQUIRED>

            <!ELEMENT Discount EMPTY>
            <!ATTLIST Discount currency CDATA #REQUIRED>
            <!ATTLIST Discount curve CDATA #REQUIRED>

            <!ELEMENT Forward EMPTY>
            <!ATTLIST Forward currency CDATA #REQUIRED>
            <!ATTLIST Forward tenor CDATA #IMPLIED>
            <!ATTLIST Forward curve CDATA #REQUIRED>
        ]>";
    }
}
