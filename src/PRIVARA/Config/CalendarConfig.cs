/*
 * Holds a named calendar as an ordered list of rule items and maps it to and from a Calendar XML
 * element. Parsing clears the list, checks the root name, reads the name attribute and turns each
 * child element into a CalenderConfigItem. Writing emits the name and then each item in list
 * order. The static loader returns the stored current configuration for a name, or an empty one
 * with that name when none is stored. The DTD constant fixes which rule elements and attributes
 * are allowed.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.GUI;
using PRIVARA.Properties;

namespace PRIVARA.Config
{
    internal class CalendarConfig : AbstractConfiguration
    {
        public override string? Name { get; set; }
        /// <summary>
        /// A read-only wrapper over the live list: callers see later changes but cannot add or
        /// remove items through it.
        /// </summary>
        internal IReadOnlyList<CalenderConfigItem> List => configItemList.AsReadOnly();
        private readonly List<CalenderConfigItem> configItemList;
        public override string DTD => DocumentTypeDefinition;
        public override DocumentTypeEnum DocType => DocumentTypeEnum.Calendar;

        internal CalendarConfig()
        {
            configItemList = [];
        }
        public override void Clear()
        {
            configItemList.Clear();
        }
        public override void FromXML(XmlElement element)
        {
            // Clearing before the root check means a reparse never appends to old items, and a
            // wrong root leaves the list empty when the exception is thrown.
            configItemList.Clear();
            if (element.Name == "Calendar")
            {
                Name = element.Attributes!.GetNamedItem("name")!.Value;
                // foreach casts every child node to XmlElement, so a non-element child such as a
                // text or comment node throws InvalidCastException; items keep document order.
                foreach (XmlElement e in element.ChildNodes)
                {
                    CalenderConfigItem item = new();
                    item.FromXML(e);
                    configItemList.Add(item);
                }
            }
            else
            {
                throw new XmlException(PRIVARARes.ErrorCalendarRoot);
            }
        }
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("Calendar", "name", Name);
            foreach (CalenderConfigItem item in configItemList)
                item.ToXML(xmlBuilder);
            xmlBuilder.WriteCloseTag();
        }
        public static CalendarConfig GetCurrentConfiguration(string calendarName)
        {
            ConfigurationInfo? cconf = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, calendarName);
            if (cconf == null)
            {
                // A missing record gives an empty calendar carrying calendarName rather than null,
                // so callers always get an object to edit and save.
                return new CalendarConfig() { Name = calendarName };
            }
            else
            {
                CalendarConfig ret = new();
                // Here the name comes from the stored XML's name attribute, not from calendarName.
                ret.FromXML(cconf.XML!);
                return ret;
            }
        }
        /// <summary>
        /// The root may hold any number of rule elements in any order. Every rule except DayOfWeek
        /// has optional since and until attributes. DayOfYear floating defaults to None,
        /// WeekdayOfMonth week is limited to 1 through 4 or -1 through -4, and WorkOnUltimo's name
        /// defaults to Ultimo.
        /// </summary>
        private const string DocumentTypeDefinition
        = @"<!DOCTYPE Calendar [
            <!ELEMENT Calendar (DayOfWeek | DayOfYear | EasterOffset | WeekdayOfMonth | AdventOffset | WorkOnUltimo)*>
            <!ATTLIST Calendar name CDATA #REQUIRED>
            
            <!ELEMENT DayOfWeek EMPTY>
            <!ATTLIST DayOfWeek name (Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday) #REQUIRED>
            
            <!ELEMENT DayOfYear EMPTY>
            <!ATTLIST DayOfYear name CDATA #REQUIRED>
            <!ATTLIST DayOfYear day CDATA #REQUIRED>
            <!ATTLIST DayOfYear month CDATA #REQUIRED>
            <!ATTLIST DayOfYear floating (None| Nearest| Following| Preceeding) ""None"">
            <!ATTLIST DayOfYear since CDATA #IMPLIED>
            <!ATTLIST DayOfYear until CDATA #IMPLIED>

            <!ELEMENT EasterOffset EMPTY>
            <!ATTLIST EasterOffset name CDATA #REQUIRED>
            <!ATTLIST EasterOffset offset CDATA #REQUIRED>
            <!ATTLIST EasterOffset since CDATA #IMPLIED>
            <!ATTLIST EasterOffset until CDATA #IMPLIED>

            <!ELEMENT WeekdayOfMonth EMPTY>
            <!ATTLIST WeekdayOfMonth name CDATA #REQUIRED>
            <!ATTLIST WeekdayOfMonth month CDATA #REQUIRED>
            <!ATTLIST WeekdayOfMonth week (1|2|3|4|-1|-2|-3|-4) #REQUIRED>
            <!ATTLIST WeekdayOfMonth day (Monday|Tuesday|Wednesday|Thursday|Friday|Saturday|Sunday) #REQUIRED>
            <!ATTLIST WeekdayOfMonth offset CDATA #IMPLIED>
            <!ATTLIST WeekdayOfMonth since CDATA #IMPLIED>
            <!ATTLIST WeekdayOfMonth until CDATA #IMPLIED>

            <!ELEMENT AdventOffset EMPTY>
            <!ATTLIST AdventOffset name CDATA #REQUIRED>
            <!ATTLIST AdventOffset offset CDATA #REQUIRED>
            <!ATTLIST AdventOffset since CDATA #IMPLIED>
            <!ATTLIST AdventOffset until CDATA #IMPLIED>

            <!ELEMENT WorkOnUltimo EMPTY>
            <!ATTLIST WorkOnUltimo name CDATA ""Ultimo"">
            <!ATTLIST WorkOnUltimo since CDATA #IMPLIED>
            <!ATTLIST WorkOnUltimo until CDATA #IMPLIED>
        ]>";
    }
}
