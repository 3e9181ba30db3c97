/*
 * Base class for the columns of a report table. A column reads its input from position DataIndex
 * of the data line items and writes its result for each node to position NodeIndex of that node's
 * line item; both start at -1 until assigned. Create picks the concrete kind by ColumnType, and
 * CreateFrom does the same from an XML element named after that type. SimpleAggregation provides
 * the shared logic derived columns can use in Aggregate to fill the tree from the items each node
 * covers. Static cell styles by content type, and ResizeFor, which widens PreferredWidth to the
 * widest cell measured, support the display.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting
{
    internal abstract class ReportingColumn
    {
        internal Key Key { get; private protected set; }

        internal int DataIndex { get; set; }

        internal int NodeIndex { get; set; }

        internal ContentFormatter Formatter { get; private protected set; }

        internal int PreferredWidth { get; set; }

        internal bool IsVisible { get; set; }

        internal abstract ColumnType ColumnType { get; }

        internal abstract bool IsSuitableForDrilldown { get; }

        internal abstract ContentType ContentType { get; }

        internal abstract void UpdateContentType(ContentType contentType);

        internal static ReportingColumn CreateFrom(XmlElement element)
        {
            // Any failure, such as an unknown element name or an error in FromXML, is swallowed
            // and yields null, so callers must check for null. A tree column always ends up as
            // null here because its FromXML throws.
            try
            {
                ColumnType columnType = Parser.ParseEnum<ColumnType>(element.Name);
                var rc = Create(columnType);
                rc.FromXML(element);
                return rc;
            }
            catch (Exception) { }
            return null;
        }

        internal static ReportingColumn Create(ColumnType columnType)
        {
            // Any ColumnType value without a case throws SwitchException.
            return columnType switch
            {
                ColumnType.TreeColumn => new ReportingTreeColumn(),
                ColumnType.SimpleColumn => new SimpleReportingColumn(),
                ColumnType.WeightedAvgColumn => new WeightedAvgReportingColumn(),
                ColumnType.FractionColumn => new FractionReportingColumn(),
                ColumnType.FormulaColumn => new FormulaReportingColumn(),
                ColumnType.LimitColumn => new LimitReportingColumn(),
                ColumnType.EvolutionColumn => new EvolutionReportingColumn(),
                ColumnType.PartitionColumn => new PartitionColumn(),
                _ => throw new SwitchException(typeof(ColumnType), columnType.ToString())
            };
        }

        protected ReportingColumn()
        {
            Key = null;
            IsVisible = false;
            DataIndex = -1;
            NodeIndex = -1;
            Formatter = null;
            PreferredWidth = 0;
        }

        /// <summary>
        /// The Formatter reference is shared with the source, not copied. UpdateContentType is a
        /// virtual call made from the base constructor, so the derived override runs before the
        /// derived constructor body.
        /// </summary>
        protected ReportingColumn(ReportingColumn columnToClone)
        {
            Key = columnToClone.Key;
            IsVisible = columnToClone.IsVisible;
            DataIndex = columnToClone.DataIndex;
            NodeIndex = columnToClone.NodeIndex;
            Formatter = columnToClone.Formatter;
            PreferredWidth = columnToClone.PreferredWidth;
            UpdateContentType(columnToClone.ContentType);
        }

        internal void SetName(string name)
        {
            Key.SetName(name);
        }

        internal void SetKey(Key newKey)
        {
            Key = newKey;
        }

        internal void SetFormatter(ContentFormatter newFormatter, ReportTable table)
        {
            // An equal formatter changes nothing. A null table updates only the column itself.
            if (ContentFormatter.Equals(Formatter, newFormatter))
                return;

            Formatter = newFormatter;
            if (table != null)
                table.UpdateFormat(this);
        }

        internal abstract void FromXML(XmlElement element);

        internal abstract void ToXML(XMLBuilder xmlBuilder);

        internal abstract HashSet<Key> GetRequiredKeys();

        internal abstract DataGridViewCellStyle GetCellStyle();

        /// <summary>
        /// PreferredWidth only grows: it keeps the largest width over all cells passed in. Tree
        /// cells measure the raw Value and add the tree drawing width and the grid's horizontal
        /// margin.
        /// </summary>
        internal void ResizeFor(DataGridViewCell cell)
        {
            int width;
            if (cell is ReportTableTreeCell tc)
            {
                width = TextRenderer.MeasureText(cell.Value?.ToString(), cell.InheritedStyle.Font).Width;
                width += tc.TreeWidth;
                width += cell.DataGridView.Margin.Horizontal;
            }
            else
            {
                // Mono answers a cell's PreferredSize with its text's width alone: the style's padding and the cell's border line are added
                DataGridViewCellStyle style = cell.InheritedStyle;
                // For example, a PreferredSize of 40 and a text width of 50 with padding 4 gives
                // Math.Max(40, 55) = 55.
                width = Math.Max(cell.PreferredSize.Width, TextRenderer.MeasureText(cell.FormattedValue?.ToString(), style.Font).Width + style.Padding.Horizontal + 1);
            }

            if (width > PreferredWidth)
                PreferredWidth = width;
        }

        internal abstract void CalculateDataField(IEnumerable<DataLineItem> data);

        internal abstract void Aggregate(ReportNode node, ReportData data);

        public override string ToString()
        {
            return Key.ToString();
        }

        /// <summary>
        /// A leaf copies its single item's value. An associative aggregation combines child results
        /// upward. Any other aggregation recomputes every node from its whole item range. A null
        /// aggregation clears this column for the entire subtree.
        /// </summary>
        protected internal void SimpleAggregation(IAggregation aggregation, ReportNode node, ReportData data)
        {
            if (node.IsLeaf)
                node.NodeLineItem[NodeIndex] = data.ItemList[node.startIndex][DataIndex];
            else if (aggregation is IAssociativeAggregation associativeAggregation)
                SimpleAggregationRecursive(associativeAggregation, node, data);
            else if (aggregation != null)
                SimpleAggregationPlain(aggregation, node, data);
            else
                SetNullResult(node);
        }

        protected void SetNullResult(ReportNode node)
        {
            // Recurses through all descendants, so every node gets null in this column.
            node.NodeLineItem[NodeIndex] = null;
            foreach (ReportNode child in node.Children)
                SetNullResult(child);
        }

        /// <summary>
        /// Children are computed first, then the node combines their results. This relies on
        /// associativity: a sum over children covering 1,2 and 3,4 gives 3 + 7 = 10. A non-leaf
        /// node without children falls back to its own item range.
        /// </summary>
        private void SimpleAggregationRecursive(IAssociativeAggregation aggregation, ReportNode node, ReportData data)
        {
            if (node.IsLeaf)
            {
                node.NodeLineItem[NodeIndex] = data.ItemList[node.startIndex][DataIndex];
                return;
            }

            if (node.HasChildren)
            {
                foreach (ReportNode child in node.Children)
                    SimpleAggregationRecursive(aggregation, child, data);

                // Clear must follow the recursive calls, because they reuse the same aggregation
                // object.
                aggregation.Clear();
                foreach (ReportNode child in node.Children)
                    aggregation.Add(child.NodeLineItem[NodeIndex]);

                node.NodeLineItem[NodeIndex] = aggregation.Result;
            }
            else
            {
                node.NodeLineItem[NodeIndex] = SimpleAggregationPlain(aggregation, node.startIndex, node.stoppIndex, data.ItemList);
            }
        }

        /// <summary>
        /// Each node aggregates its own item range from scratch, so an item is read once for each
        /// ancestor level.
        /// </summary>
        private void SimpleAggregationPlain(IAggregation aggregation, ReportNode node, ReportData data)
        {
            if (node.IsLeaf)
            {
                node.NodeLineItem[NodeIndex] = data.ItemList[node.startIndex][DataIndex];
                return;
            }

            node.NodeLineItem[NodeIndex] = SimpleAggregationPlain(aggregation, node.startIndex, node.stoppIndex, data.ItemList);

            foreach (ReportNode child in node.Children)
                SimpleAggregationPlain(aggregation, child, data);
        }

        /// <summary>
        /// The range is half-open, with startIndex included and stoppIndex excluded. An
        /// IAggregationDone may stop early once it reports Done. A count only needs the range
        /// length, so 5 to 9 gives 4 without reading any value.
        /// </summary>
        private IContent SimpleAggregationPlain(IAggregation aggregation, int startIndex, int stoppIndex, List<DataLineItem> itemList)
        {
            if (aggregation is IAggregationDone doneAggregation)
            {
                doneAggregation.Clear();
                for (int t = startIndex; !doneAggregation.Done && t < stoppIndex; t++)
                    doneAggregation.Add(itemList[t][DataIndex]);

                return doneAggregation.Result;
            }

            if (aggregation is AggregationCount)
                return new ContentInt(stoppIndex - startIndex);

            aggregation.Clear();
            for (int t = startIndex; t < stoppIndex; t++)
                aggregation.Add(itemList[t][DataIndex]);

            return aggregation.Result;
        }

        /// <summary>
        /// Int and AutoIndex share one style, and all text-like types share the left-aligned one.
        /// Any other content type throws.
        /// </summary>
        protected static DataGridViewCellStyle DataGridViewCellStyleByContent(ContentType contentType)
        {
            switch (contentType)
            {
                case ContentType.Int:
                case ContentType.AutoIndex:
                    return DefaultIntFormat;

                case ContentType.Hash:
                    return DefaultHashFormat;

                case ContentType.Double:
                    return DefaultDoubleFormat;

                case ContentType.Date:
                    return DefaultDateFormat;

                case ContentType.DateTime:
                    return DefaultDateTimeFormat;

                case ContentType.Tenor:
                    return DefaultTenorFormat;

                case ContentType.Boolean:
                case ContentType.Text:
                case ContentType.TreeText:
                case ContentType.Rating:
                case ContentType.Dictionary:
                case ContentType.XML:
                case ContentType.Blob:
                    return DefaultTextFormat;
            }
            throw new SwitchException(typeof(ContentType), contentType.ToString());
        }

        /// <summary>
        /// These are static instances shared by every column that returns them from GetCellStyle,
        /// so a change to one affects all of those columns.
        /// </summary>
        protected static DataGridViewCellStyle DefaultDateFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultDateFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "d" };
        protected static DataGridViewCellStyle DefaultDateTimeFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultDateTimeFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "F" };
        protected static DataGridViewCellStyle DefaultDoubleFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultDoubleFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N" };
        protected static DataGridViewCellStyle DefaultPercentFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultPercentFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "P" };
        protected static DataGridViewCellStyle DefaultIntFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultIntFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "N" };
        protected static DataGridViewCellStyle DefaultHashFormat = new DataGridViewCellStyle { FormatProvider = ContentFormatter.DefaultHashFormat, Alignment = DataGridViewContentAlignment.MiddleRight, Format = "X" };
        protected static DataGridViewCellStyle DefaultTextFormat = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft };

        protected static DataGridViewCellStyle DefaultTenorFormat = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight };
    }
}
