/*
 * Keeps the style for each hierarchy level plus a header style. The level list always holds at
 * least one entry, and GetStyle returns the last entry for every level beyond the list, so deeper
 * levels use the deepest defined style. In XML, each level is written relative to the level before
 * it: FromXML starts each level as a copy of the previous one, and ToXML passes the previous level
 * as the base.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using PRIVARA.Core;


namespace PRIVARA.Reporting
{
    /// <summary>
    /// A <see cref="Class"/> encapsulating a list of different styles for different levels of an HierarchicView
    /// </summary>
    internal class ReportingStyle
    {
        #region Fields
            
        private readonly List<ReportingStyleItem> list;
        private readonly ReportingStyleItem       headerStyle;

        #endregion
        #region Constructors

        internal ReportingStyle()
        {
            list = new List<ReportingStyleItem>();
            list.Add(new ReportingStyleItem());
            headerStyle = new ReportingStyleItem()
            {
                BackColor = Color.FromArgb(240, 240, 240)
            };
        }

        #endregion
        #region Properties

        internal ReportingStyleItem          HeaderStyle { get { return headerStyle; } }

        #endregion
        #region Methods

        internal void Clear()
        {
            list.Clear();
            list.Add(new ReportingStyleItem());
            headerStyle.Clear();
        }

        internal void FromXML(XmlElement element)
        {
            headerStyle.Clear();
            foreach (object o in element.GetElementsByTagName("HeaderStyle"))
            {
                if (o is XmlElement xmlElement)
                {
                    // The light grey back colour is set before reading, so reading the element
                    // starts from it.
                    headerStyle.BackColor = Color.FromArgb(240, 240, 240);
                    headerStyle.FromXML(xmlElement);
                    break;
                }
            }

            list.Clear();
            foreach (object o in element.GetElementsByTagName("LevelStyle"))
            {
                if (o is XmlElement xmlElement)
                {
                    ReportingStyleItem style;
                    if (list.Count == 0)
                    {
                        style = new ReportingStyleItem();
                    }
                    else
                    {
                        style = new ReportingStyleItem(list[list.Count - 1]);
                    }
                    style.FromXML(xmlElement);
                    list.Add(style);
                }
            }
            if (list.Count == 0)
            {
                list.Add(new ReportingStyleItem());
            }
        }
        internal void ToXML(XMLBuilder xmlBuilder)
        {
            // Nothing is written when there is a single default level and a default header; in
            // that case FromXML's fallback rebuilds one default level.
            if (list.Count == 1 && list[0].IsDefault && headerStyle.IsDefault)
                return;
            xmlBuilder.WriteStartTag("Style");
            if (!headerStyle.IsDefault)
            {
                headerStyle.ToXML(xmlBuilder, "HeaderStyle", new ReportingStyleItem());
            }
            if (list.Count > 1 || !list[0].IsDefault)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    list[i].ToXML(xmlBuilder, "LevelStyle", i == 0 ? new ReportingStyleItem() : list[i - 1]);
                }
            }
            xmlBuilder.WriteCloseTag();
        }
        internal bool HasStyle()
        {
            return list.Count > 1 || !list[0].IsDefault;
        }
        /// <summary>
        /// Example: with three level styles, level 5 gets list[2].
        /// </summary>
        internal ReportingStyleItem GetStyle(int level)
        {
            if (level >= list.Count)
            {
                return list[list.Count - 1];
            }
            return list[level];
        }

        #endregion
    }

}
