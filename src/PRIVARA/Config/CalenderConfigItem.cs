/*
 * Reads and writes one calendar rule (a weekday, a fixed date, an offset from Easter or Advent, a
 * weekday in a month, or a work-on-ultimo rule) as a single XML element whose tag name selects the
 * rule type. FromXML takes the type from the element name and the fields from its attributes.
 * ToXML writes the same tag and attributes back. Since and Until start at 2000 and 2999, and ToXML
 * leaves them out while they still hold those defaults.
 */
using PRIVARA.Properties;
using PRIVARA.Core;
using System.Xml;
using System;

namespace PRIVARA.Config
{
    class CalenderConfigItem : IXML
    {
        /// <summary>
        /// These defaults are the values FromXML keeps when "since" or "until" is absent, and the
        /// values ToXML compares against to decide whether to write them.
        /// </summary>
        internal CalenderConfigItem()
        {
            Since = 2000;
            Until = 2999;
        }

        public CalenderConfigType Type { get; set; }
        public HolidayFloatingType Floating { get; set; }
        public DayOfWeek DayOfWeek { get; set; }
        public String HolidayName { get; set; }
        public int Day { get; set; }
        public int Week { get; set; }
        public int Month { get; set; }
        public int Offset { get; set; }
        public int Since { get; set; }
        public int Until { get; set; }

        public void FromXML(XmlElement element)
        {
            try
            {
                // The element's tag name, not an attribute, gives the rule type, so a tag such as
                // "EasterOffset" sets Type to EasterOffset.
                Type = Parser.ParseEnum<CalenderConfigType>(element.Name);
                HolidayName = element.Attributes["name"].Value;
                // C# does not allow falling from one case into the next, so each dated case uses
                // goto to reach the shared since/until parsing under WorkOnUltimo.
                switch (Type)
                {
                    case CalenderConfigType.DayOfWeek:
                        Parser.ParseEnum<DayOfWeek>(HolidayName);
                        break;
                    case CalenderConfigType.DayOfYear:
                        // The indexer returns null for a missing attribute, so a missing required
                        // attribute ends in an exception on .Value, which the catch below rewraps.
                        Day = int.Parse(element.Attributes["day"].Value);
                        Month = int.Parse(element.Attributes["month"].Value);
                        Floating = Parser.ParseEnum<HolidayFloatingType>(element.Attributes["floating"].Value);
                        goto case CalenderConfigType.WorkOnUltimo;
                    case CalenderConfigType.EasterOffset:
                        Offset = int.Parse(element.Attributes["offset"].Value);
                        goto case CalenderConfigType.WorkOnUltimo;
                    case CalenderConfigType.WeekdayOfMonth:
                        Month = int.Parse(element.Attributes["month"].Value);
                        Week = int.Parse(element.Attributes["week"].Value);
                        // Offset is optional here, unlike in EasterOffset and AdventOffset, and
                        // stays at its current value when absent.
                        XmlNode node = element.Attributes.GetNamedItem("offset");
                        if (node != null)
                        {
                            Offset = int.Parse(node.Value);
                        }
                        DayOfWeek = Parser.ParseEnum<DayOfWeek>(element.Attributes["day"].Value);
                        goto case CalenderConfigType.WorkOnUltimo;
                    case CalenderConfigType.AdventOffset:
                        Offset = int.Parse(element.Attributes["offset"].Value);
                        goto case CalenderConfigType.WorkOnUltimo;
                    // The optional since and until attributes override the constructor defaults,
                    // and either one may be given alone.
                    case CalenderConfigType.WorkOnUltimo:
                        node = element.Attributes.GetNamedItem("since");
                        if (node != null)
                        {
                            Since = int.Parse(node.Value);
                        }
                        node = element.Attributes.GetNamedItem("until");
                        if (node != null)
                        {
                            Until = int.Parse(node.Value);
                        }
                        break;
                    default:
                        throw new SwitchException(typeof(CalenderConfigType), Type.ToString());
                }
            }
            catch (Exception ex)
            {
                // Every failure, including a missing attribute or a bad number, becomes an
                // ArgumentException carrying the type, the name and the inner message. If the
                // element name itself failed to parse, Type still holds its earlier value and
                // HolidayName may be null.
                throw new ArgumentException(String.Format(PRIVARARes.ErrorCalendarNode, Type.ToString(), HolidayName, ex.Message));
            }
        }

        public void ToXML(XMLBuilder xmlBuilder)
        {
            switch (Type)
            {
                case CalenderConfigType.DayOfWeek:
                    xmlBuilder.WriteEmptyTag("DayOfWeek", "name", HolidayName);
                    break;
                case CalenderConfigType.DayOfYear:
                    // Both bounds are written as soon as either one differs from its default. For
                    // example, Since=2000 and Until=2010 writes since="2000" until="2010".
                    if (Since != 2000 || Until != 2999)
                    {
                        // A floating value of None is passed as an empty string, not as "None".
                        xmlBuilder.WriteEmptyTag("DayOfYear", "name", HolidayName, "day", Day.ToString(), "month", Month.ToString(), "floating", (Floating != HolidayFloatingType.None ? Floating.ToString() : ""), "since", Since.ToString(), "until", Until.ToString());
                    }
                    else
                    {
                        xmlBuilder.WriteEmptyTag("DayOfYear", "name", HolidayName, "day", Day.ToString(), "month", Month.ToString(), "floating", (Floating != HolidayFloatingType.None ? Floating.ToString() : ""));
                    }
                    break;
                case CalenderConfigType.EasterOffset:
                    if (Since != 2000 || Until != 2999)
                    {
                        xmlBuilder.WriteEmptyTag("EasterOffset", "name", HolidayName, "offset", Offset.ToString(), "since", Since.ToString(), "until", Until.ToString());
                    }
                    else
                    {
                        xmlBuilder.WriteEmptyTag("EasterOffset", "name", HolidayName, "offset", Offset.ToString());
                    }
                    break;
                case CalenderConfigType.WeekdayOfMonth:
                    // Unlike the other cases, this one checks each bound on its own. Since=2000
                    // and Until=2010 passes "" for since and "2010" for until, and an Offset of 0
                    // is passed as "".
                    xmlBuilder.WriteEmptyTag("WeekdayOfMonth", "name", HolidayName, "month", Month.ToString(), "day", DayOfWeek.ToString(), "week", Week.ToString(), "offset", (Offset != 0 ? Offset.ToString() : ""), "since", (Since != 2000 ? Since.ToString() : ""), "until", (Until != 2999 ? Until.ToString() : ""));
                    break;
                case CalenderConfigType.AdventOffset:
                    if (Since != 2000 || Until != 2999)
                    {
                        xmlBuilder.WriteEmptyTag("AdventOffset", "name", HolidayName, "offset", Offset.ToString(), "since", Since.ToString(), "until", Until.ToString());
                    }
                    else
                    {
                        xmlBuilder.WriteEmptyTag("AdventOffset", "name", HolidayName, "offset", Offset.ToString());
                    }
                    break;
                case CalenderConfigType.WorkOnUltimo:
                    // An empty or null name is replaced on the object itself, so HolidayName stays
                    // "Ultimo" after ToXML returns.
                    if (String.IsNullOrEmpty(HolidayName))
                    {
                        HolidayName = "Ultimo";
                    }
                    if (Since != 2000 || Until != 2999)
                    {
                        xmlBuilder.WriteEmptyTag("WorkOnUltimo", "name", HolidayName, "since", Since.ToString(), "until", Until.ToString());
                    }
                    else
                    {
                        xmlBuilder.WriteEmptyTag("WorkOnUltimo", "name", HolidayName);
                    }
                    break;
                default:
                    throw new SwitchException(typeof(CalenderConfigType), Type.ToString());
            }
        }
    }
}
