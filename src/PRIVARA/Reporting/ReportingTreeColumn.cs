/*
 * Column that carries the tree itself: each node's cell gets the node's value text and its level
 * as a TreeText. It needs no keys and computes no data field. It is never written to or read from
 * XML, because ToXML writes nothing and FromXML throws. A new instance starts visible with an
 * empty header.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting
{
    internal class ReportingTreeColumn : ReportingColumn
    {
        internal override ColumnType ColumnType => ColumnType.TreeColumn;

        internal override bool IsSuitableForDrilldown => false;

        internal override ContentType ContentType => ContentType.TreeText;

        internal string HeaderText { get; private set; }

        internal ReportingTreeColumn() : base()
        {
            IsVisible = true;
            Key = Key.New("@LevelText", "Total");
            HeaderText = String.Empty;
        }

        /// <summary>
        /// PreferredWidth grows to fit the header text but never shrinks here.
        /// </summary>
        internal void SetHeaderName(string name)
        {
            HeaderText = name;

            var size = TRCGUI.MeasureText(name);
            PreferredWidth = Math.Max(PreferredWidth, size.Width);
        }

        internal override void FromXML(XmlElement element)
        {
            throw new NotSupportedException("Cannot load a TreeColumn from XML!");
        }

        internal override void ToXML(XMLBuilder xmlBuilder)
        { }

        internal override HashSet<Key> GetRequiredKeys()
        {
            // Returns null, not an empty set, so callers must handle null.
            return null;
        }

        internal override DataGridViewCellStyle GetCellStyle()
        {
            return DefaultTextFormat;
        }

        internal override void UpdateContentType(ContentType contentType)
        { }

        internal override void CalculateDataField(IEnumerable<DataLineItem> data)
        { }

        internal override void Aggregate(ReportNode node, ReportData data)
        {
            // A node whose Value is null gets a TreeText with null text.
            node.NodeLineItem[NodeIndex] = new TreeText(node?.Value?.ToString(), node.Level);
        }
    }
}
