/*
 * Evaluates an expression for each row and aggregates the results per report node in two stages.
 * Rows are split into runs of consecutive rows with equal partition-key values; InnerAggregation
 * collects each run, and its result for each run is fed to Aggregation, whose result becomes the
 * node's value. Aggregate builds the row arrays ([value, partition values...]) for the node once,
 * and AggregateRecursive reuses them for the node and all of its descendants by turning each
 * child's absolute row range into offsets in that list. The partition keys and their sort orders
 * are kept in partitionList and round-trip through FromXML and ToXML.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Reporting
{
    /// <summary>
    /// A <see cref="PartitionColumn"/> extracts and aggregates data without using its own column of the data
    /// for that, but a key and aggregator function
    /// </summary>
    internal class PartitionColumn : ReportingColumn, IArbitraryAggregation
    {
        #region Fields

        /// <summary>
        /// Pairs of partition key and sort order. Only the keys take part in grouping; within this
        /// class the order is read only by ToXML and Equals.
        /// </summary>
        private readonly List<System.Tuple<Key, SortOrder>> partitionList;

        #endregion
        #region Constructors

        /// <summary>
        /// Defaults to AggregationSum inside each run and AggregationFirst across runs, over an
        /// expression that is the literal NULL.
        /// </summary>
        internal PartitionColumn() : base()
        {
            partitionList = new List<System.Tuple<Key, SortOrder>>();
            InnerAggregation = new AggregationSum();
            Aggregation      = new AggregationFirst();
            Expression       = new Expression("NULL");
        }
        /// <summary>
        /// The aggregations are recreated through AggregationFactory from their names, so the clone
        /// does not hold the same instances that AggregateRecursive clears and refills. The
        /// Expression reference and the partition tuples are shared.
        /// </summary>
        internal PartitionColumn(PartitionColumn columnToClone) : base(columnToClone)
        {
            partitionList = new List<System.Tuple<Key, SortOrder>>();
            InnerAggregation = AggregationFactory.Create(columnToClone.InnerAggregation.ToString());
            Aggregation      = AggregationFactory.Create(columnToClone.Aggregation     .ToString());
            Expression       = columnToClone.Expression;
            foreach (var column in columnToClone.partitionList)
            {
                partitionList.Add(column);
            }
        }

        /// <summary>
        /// Equality compares the aggregation names, the Expression using ==, and the partition list
        /// element by element in order.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (this == obj)
            {
                return true;
            }
            if (obj is PartitionColumn partitionColumn)
            {
                return InnerAggregation?.ToString() == partitionColumn.InnerAggregation?.ToString()
                    && Aggregation?.ToString()      == partitionColumn.Aggregation?.ToString()
                    && Expression                   == partitionColumn.Expression
                    && partitionList.SequenceEqual(partitionColumn.partitionList);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Leaves the partition list out of the hash, so columns that differ only in their
        /// partitions hash alike while Equals still tells them apart.
        /// </summary>
        public override int GetHashCode()
        {
            HashCode hash = new HashCode();
            hash.Add(InnerAggregation?.ToString());
            hash.Add(Aggregation?.ToString());
            hash.Add(Expression);
            return hash.ToHashCode();
        }

        #endregion
        #region Properties

        internal        override ColumnType             ColumnType              { get { return ColumnType.PartitionColumn; } }
        internal        override bool                   IsSuitableForDrilldown  { get { return false; } }
        internal	    override ContentType            ContentType             { get { return ContentType.Double; } }
        public          IAggregation                    InnerAggregation        { get; set; }
        public          IAggregation                    Aggregation             { get; set; }
        internal        Expression                      Expression              { get; set; }
        internal        List<Tuple<Key, SortOrder>>     PartitionList           { get { return partitionList; } }
        
        #endregion
        #region Methods


        internal override void UpdateContentType(ContentType contentType)
        {
        }

        #region XML
            
        internal override void FromXML(XmlElement element)
        {
            Key = Key.New(element.GetAttribute("name"));
            string formatName = element.GetAttribute("format");
            Formatter = ContentFormatter.GetContentFormatter(formatName);
            IsVisible = bool.Parse(element.GetAttribute("visible"));
            // agg names the aggregation applied inside each partition run, and return names the
            // one applied across runs.
            InnerAggregation = AggregationFactory.Create(element.GetAttribute("agg"));
            Aggregation      = AggregationFactory.Create(element.GetAttribute("return"));
            XmlElement eE = element.SelectSingleNode("Expression") as XmlElement;
            if (eE != null)
            {
                Expression = new Expression(eE.InnerText);
            }
            else
            {
                Expression = null;
                throw new XmlException("Node <Expression> is required for PartitionColumn!");
            }

            // The list is cleared first, so reading into an existing column replaces its
            // partitions rather than appending. GetElementsByTagName also finds PartitionBy
            // elements nested deeper than direct children.
            partitionList.Clear();
            foreach (XmlElement ePartitionBy in element.GetElementsByTagName("PartitionBy"))
            {
                partitionList.Add(new Tuple<Key, SortOrder>(Key.New(ePartitionBy.GetAttribute("name")), Parser.ParseSortOrder(ePartitionBy.GetAttribute("order"))));
            }
        }
        internal override void ToXML(XMLBuilder xmlBuilder)
        {
            IndexedList<string, string> attribList = new IndexedList<string, string>();
            attribList.Add("name"   , Key.ToString());
            if (Formatter != null)
            {
                attribList.Add("format", Formatter.ToString());
            }
            attribList.Add("visible", IsVisible.ToString());
            attribList.Add("agg"    , InnerAggregation.ToString());
            attribList.Add("return" , Aggregation.ToString());
            xmlBuilder.WriteStartTag(ColumnType.ToString(), attribList);
            if (Expression != null && !String.IsNullOrEmpty(Expression.ToString()))
            {
                xmlBuilder.WriteContent("Expression", Expression.ToString());
            }
            foreach (var item in partitionList)
            {
                // None is written without an order attribute; the other two are written with order
                // Asc or Desc.
                switch (item.Item2)
                {
                    case SortOrder.None:
                        xmlBuilder.WriteEmptyTag("PartitionBy", "name", item.Item1.ToKeyString());
                        break;
                    case SortOrder.Ascending:
                        xmlBuilder.WriteEmptyTag("PartitionBy", "name", item.Item1.ToKeyString(), "order", "Asc");
                        break;
                    case SortOrder.Descending:
                        xmlBuilder.WriteEmptyTag("PartitionBy", "name", item.Item1.ToKeyString(), "order", "Desc");
                        break;
                    default:
                        throw new SwitchException(typeof(SortOrder), item.Item2.ToString());
                }
            }
            xmlBuilder.WriteCloseTag();

        }

        #endregion
        #region Logic

        /// <summary>
        /// Starts from the expression's key set and adds every partition key. When the expression
        /// yields no set and there are no partitions, the result is null.
        /// </summary>
        internal override HashSet<Key> GetRequiredKeys()
        {
            // Do not forget the Keys used by the partitions
            HashSet<Key> result = Expression?.GetRequiredKeys();
            if (result == null && partitionList.Count > 0)
            {
                result = new HashSet<Key>();
            }
            foreach (Tuple<Key, SortOrder> key in partitionList)
            {
                result.Add(key.Item1);
            }
            return result;
        }

        internal override DataGridViewCellStyle GetCellStyle()
        {
            if (Formatter == null)
            {
                return DefaultDoubleFormat;
            }

            DataGridViewCellStyle result = new DataGridViewCellStyle()
            {
                FormatProvider = Formatter
            };
            DataGridViewContentAlignment Alignment;
            
            switch (Formatter.HorizontalAlignment)
            {
                case HorizontalAlignment.Left:
                    Alignment = DataGridViewContentAlignment.MiddleLeft;
                    break;
                case HorizontalAlignment.Right:
                    Alignment = DataGridViewContentAlignment.MiddleRight;
                    break;
                case HorizontalAlignment.Center:
                    Alignment = DataGridViewContentAlignment.MiddleCenter;
                    break;
                default:
                    throw new SwitchException(typeof(HorizontalAlignment), Formatter.HorizontalAlignment.ToString());
            }
            result.Alignment = Alignment;
            return result;
        }
        internal override void CalculateDataField(IEnumerable<DataLineItem> data)
        {
            if (Expression == null || Expression.IsEmpty)
            {
                foreach (DataLineItem item in data)
                {
                    item[DataIndex] = null;
                }
            }
            else
            {
                foreach (DataLineItem item in data)
                {
                    item[DataIndex] = ContentFactory.Create(Expression.Evaluate(item));
                }
            }
        }

        internal override void Aggregate(ReportNode node, ReportData data)
        {
            // A partition key with no data index (a negative index) stays in the array and gives
            // null for every row, so it never splits a run.
            int[] partitionIndex = new int[partitionList.Count];
            for (int p = 0; p < partitionList.Count; p++)
            {
                partitionIndex[p] = data.GetDataIndex(partitionList[p].Item1);
            }

            // Entry i of contentList belongs to data row node.startIndex + i. Element 0 holds this
            // column's value and elements 1 onward hold the partition values in partitionList
            // order.
            List<IContent[]> contentList = new List<IContent[]>(node.stoppIndex - node.startIndex);
            for (int i = node.startIndex; i < node.stoppIndex; i++)
            {
                DataLineItem item = data.ItemList[i];
                IContent[] row = new IContent[partitionIndex.Length + 1];
                row[0] = item[DataIndex];
                for (int p = 0; p < partitionIndex.Length; p++)
                {
                    row[p + 1] = partitionIndex[p] < 0 ? null : item[partitionIndex[p]];
                }
                contentList.Add(row);
            }
            AggregateRecursive(node, contentList, 0, default);
        }

        /// <summary>
        /// Computes one node's value, then recurses into its children. A difference in partition
        /// values between rows i and i-1 closes a run: the inner result is added to the outer
        /// aggregation and the inner aggregation restarts. Example with a sum inside: values 5, 3,
        /// 2 with partitions a, a, b pass run results 8 and 2 to the outer aggregation. Only
        /// adjacent rows are compared, so a, b, a forms three runs. Both aggregations are fields
        /// cleared at the start of every call, and the first row is read unconditionally, so a node
        /// needs at least one row.
        /// </summary>
        private void AggregateRecursive(ReportNode node, List<IContent[]> contentList, int offset, Span<int> indexList)
        {
            Aggregation.Clear();
            InnerAggregation.Clear();
            InnerAggregation.Add(contentList[offset][0]);
            // max is the end of this node's rows in contentList positions.
            int max = node.stoppIndex - node.startIndex + offset;
            for (int i = offset + 1; i < max; i++)
            {
                if (Differ(contentList[i], contentList[i - 1]))
                {
                    Aggregation.Add(InnerAggregation.Result);
                    InnerAggregation.Clear();
                }
                InnerAggregation.Add(contentList[i][0]);
            }
            Aggregation.Add(InnerAggregation.Result);
            node.NodeLineItem[NodeIndex] = Aggregation.Result;
            if (node.HasChildren)
            {
                foreach (ReportNode child in node.Children)
                {
                    // Converts the child's absolute start into a contentList position. Example:
                    // with the top node starting at row 100 and this node at offset 0, a child
                    // starting at row 104 gets offset 4.
                    AggregateRecursive(child, contentList, offset + child.startIndex - node.startIndex, indexList);
                }
            }
        }
        /// <summary>
        /// Compares partition values only, skipping element 0, which holds the row value. Two nulls
        /// count as equal and one null as different; otherwise IContent.Equals decides.
        /// </summary>
        private static bool Differ(IContent[] A, IContent[] B)
        {
            for (int i = 1; i < A.Length; i++)
            {
                if (A[i] != null || B[i] != null)
                {
                    if (A[i] == null || B[i] == null)
                    {
                        return true;
                    }
                    if (!A[i].Equals(B[i]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        #endregion
        #endregion
    }
}
