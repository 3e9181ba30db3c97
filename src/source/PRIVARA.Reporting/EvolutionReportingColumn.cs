/*
 * Computes a number for each row from an expression and turns it into a running total or a running
 * weighted average across the children of a report node, ordered by another column, the By key.
 * CalculateDataField stores each row's numeric result. The ordinary Aggregate hook does nothing;
 * the work happens in AggregateByParent, which builds an EvolutionOrder for the parent node.
 * EvolutionOrder sorts all of the parent's rows by their By value and checks that each child's
 * rows form one unbroken run in that order. It then writes one cumulative value per child into
 * that child's node line, and if the runs interleave, SetNullResult is called for the parent
 * instead.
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
    /// A <see cref="EvolutionReportingColumn"/> extracts and aggregates data without using its own column of the data
    /// for that, but a key and aggregator function
    /// </summary>
    internal class EvolutionReportingColumn : ReportingColumn, IAggregateByParent
    {
        #region Fields

        /// <summary>
        /// One row of the parent's range: X is the row's By value and serves as the sort key,
        /// ChildIndex is the position of the child node that owns the row, and DataIndex is the
        /// row's position in ReportData.ItemList.
        /// </summary>
        private readonly struct SortOrder
        {
            internal readonly double X;
            internal readonly int ChildIndex;
            internal readonly int DataIndex;

            internal SortOrder(double x, int childIndex, int dataIndex)
            {
                X = x;
                ChildIndex = childIndex;
                DataIndex = dataIndex;
            }
        }

        #endregion
        #region Constructors

        /// <summary>
        /// Defaults are an expression that is the literal NULL, no weight (so aggregation is a
        /// plain running sum), ascending order, and ordering by the Maturity key.
        /// </summary>
        internal EvolutionReportingColumn()
        {
            Expression = new Expression("NULL");
            Weight     = null;
            FromToday  = true;
            By         = Key.New("Maturity");
        }

        #endregion
        #region Properties

        internal        override ColumnType  ColumnType              { get { return ColumnType.EvolutionColumn; } }
        internal        override bool        IsSuitableForDrilldown  { get { return false                     ; } }
        internal	    override ContentType ContentType             { get { return ContentType.Double        ; } }
        internal bool               FromToday                        { get; set; }
        internal Expression         Expression                       { get; set; }
        internal Expression         Weight                           { get; set; }
        internal Key                By                               { get; set; }

        #endregion
        #region Methods

        #region XML

        /// <summary>
        /// Reads back the attributes and child nodes that ToXML writes. bool.Parse throws if
        /// visible or from_today is missing or not a boolean. A missing Expression node clears
        /// Expression and then throws XmlException. Weight is optional and stays null when absent.
        /// </summary>
        internal override void FromXML(XmlElement element)
        {
            Key = Key.New(element.GetAttribute("name"));
            string formatName = element.GetAttribute("format");
            Formatter = ContentFormatter.GetContentFormatter(formatName);
            IsVisible = bool.Parse(element.GetAttribute("visible"));
            By        = Key.New(element.GetAttribute("by"));
            FromToday = bool.Parse(element.GetAttribute("from_today"));
            XmlElement eE = element.SelectSingleNode("Expression") as XmlElement;
            if (eE != null)
            {
                Expression = new Expression(eE.InnerText);
            }
            else
            {
                Expression = null;
                throw new XmlException("Node <Expression> is required for EvolutionColumn!");
            }

            XmlElement eW = element.SelectSingleNode("Weight") as XmlElement;
            if (eW != null)
            {
                Weight = new Expression(eW.InnerText);
            }
            else
            {
                Weight = null;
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
            attribList.Add("by"     , By.ToString());
            attribList.Add("from_today", FromToday.ToString());
            xmlBuilder.WriteStartTag(ColumnType.ToString(), attribList);
            // Expression and Weight are written only when their text is non-empty, so a column
            // without a weight reads back through FromXML with Weight = null.
            if (Expression != null && !String.IsNullOrEmpty(Expression.ToString()))
            {
                xmlBuilder.WriteContent("Expression", Expression.ToString());
            }
            if (Weight != null && !String.IsNullOrEmpty(Weight.ToString()))
            {
                xmlBuilder.WriteContent("Weight", Weight.ToString());
            }
            xmlBuilder.WriteCloseTag();
        }

        #endregion
        #region Logic

        /// <summary>
        /// Collects every key the column reads: the By key used for ordering, plus whatever the
        /// value and weight expressions reference; the set removes duplicates.
        /// </summary>
        internal override HashSet<Key> GetRequiredKeys()
        {
            HashSet<Key> result = new HashSet<Key>();
            result.Add(By);
            if (Expression != null && Expression.GetRequiredKeys() != null)
            {
                foreach (Key key in Expression.GetRequiredKeys())
                {
                    result.Add(key);
                }
            }
            if (Weight != null)
            {
                HashSet<Key> hsw = Weight.GetRequiredKeys();
                if (hsw != null)
                {
                    foreach (Key key in hsw)
                    {
                        result.Add(key);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Left empty because the content type is fixed to Double.
        /// </summary>
        internal override void UpdateContentType(ContentType contentType)
        {            
        }
        /// <summary>
        /// Without a formatter the shared default double style is returned. Otherwise the formatter
        /// becomes the format provider and its horizontal alignment maps to the matching vertically
        /// centred grid alignment; any other alignment value throws SwitchException.
        /// </summary>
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
        /// <summary>
        /// Fills this column's slot in each row. Only double or int results are kept, both stored
        /// as ContentDouble. Any other result, including null, stores null, and the aggregation
        /// later skips such rows.
        /// </summary>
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
                    object result = Expression.Evaluate(item);
                    if (result is double)
                    {
                        double value = (double)result;
                        item[DataIndex] = new ContentDouble(value);
                    }
                    else if (result is int)
                    {
                        int value = (int)result;
                        item[DataIndex] = new ContentDouble(value);
                    }
                    else
                    {
                        item[DataIndex] = null;
                    }
                }
            }
        }
        /// <summary>
        /// Does nothing; this column's node values come only from
        /// IAggregateByParent.AggregateByParent.
        /// </summary>
        internal override void Aggregate(ReportNode node, ReportData data)
        {
        }

        /// <summary>
        /// When the By key has no data index (a negative index), nothing is written. Otherwise the
        /// parent's rows are ordered with FromToday as the ascending flag. The cumulative values
        /// are then written to the children, or SetNullResult is called for the parent when the
        /// children's rows interleave in that order.
        /// </summary>
        void IAggregateByParent.AggregateByParent(ReportNode parent, ReportData data)
        {
            int index = data.GetDataIndex(By);
            if (index >= 0)
            {
                EvolutionOrder order = new EvolutionOrder(parent, index, data, FromToday);
                if (order.IsOrdered)
                {
                    order.Aggregate(Weight, NodeIndex, DataIndex, data);
                }
                else
                {
                    SetNullResult(parent);
                }
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Holds the parent's rows sorted by their By value, and whether that order keeps every
        /// child's rows together.
        /// </summary>
        private class EvolutionOrder
        {
            private readonly ReportNode Parent;
            internal bool               IsOrdered { get; }
            private readonly SortOrder[] sortOrder;

            internal EvolutionOrder(ReportNode parent, int byIndex, ReportData data, bool ascending)
            {
                this.Parent = parent;
                // Sized to one entry per row of the parent's range and filled from the children's
                // ranges, so the children are expected to cover exactly the parent's rows.
                this.sortOrder = new SortOrder[parent.stoppIndex - parent.startIndex];
                int index = 0;
                for (int childIndex = 0; childIndex < parent.Children.Count; childIndex++)
                {
                    ReportNode child = parent.Children[childIndex];
                    for (int dataIndex = child.startIndex; dataIndex < child.stoppIndex; dataIndex++)
                    {
                        double? x = data.ItemList[dataIndex][byIndex]?.ToDouble();
                        if (x != null)
                        {
                            sortOrder[index] = new SortOrder((double)x, childIndex, dataIndex);
                        }
                        else
                        {
                            // Rows without a By value get double.MaxValue, so they sort last in
                            // ascending order and first once the span is reversed for descending
                            // order.
                            sortOrder[index] = new SortOrder(double.MaxValue, childIndex, dataIndex);
                        }
                        ++index;
                    }
                }
                Span<SortOrder> x_x_sorted = new Span<SortOrder>(sortOrder);
                // The stable sort keeps rows with equal X in child-then-row order; reversing
                // afterwards also reverses the order of those ties.
                SpanSort.StableSort(x_x_sorted, (SortOrder a, SortOrder b) => a.X.CompareTo(b.X));
                if (!ascending)
                {
                    x_x_sorted.Reverse();
                }
                this.IsOrdered = true;
                // Walks the sorted rows and starts a new run whenever the child changes; reaching
                // a child that already had a run means its rows are split. Example: child 0 with X
                // 1 and 3 and child 1 with X 2 sort as 0,1,0, so IsOrdered becomes false. X 1 and
                // 2 for child 0 and 3 for child 1 give 0,0,1 and stay ordered.
                int childIdx = -1;
                bool[] childIsTouched = new bool[parent.Children.Count];
                for (int xx = 0; xx < x_x_sorted.Length; ++xx)
                {
                    if (x_x_sorted[xx].ChildIndex != childIdx)
                    {
                        childIdx = x_x_sorted[xx].ChildIndex;
                        if (childIsTouched[childIdx])
                        {
                            IsOrdered = false; // ist doppelt besucht worden
                            return;
                        }
                        childIsTouched[childIdx] = true;
                    }
                }
            }

            internal void Aggregate(Expression Weight, int NodeIndex, int DataIndex, ReportData data)
            {
                if (!IsOrdered)
                {
                    return;
                }
                // No weight selects the running sum; a weight selects the running weighted
                // average.
                if (Weight == null || Weight.IsEmpty)
                {
                    AggregateSum(NodeIndex, DataIndex, data);
                }
                else
                {
                    AggregateAvg (Weight, NodeIndex, DataIndex, data);
                }
            }
            /// <summary>
            /// Keeps a running total across all sorted rows that is not reset between children, so
            /// each child receives the sum of its own rows plus every row sorted before it.
            /// Example: child A with rows 10 and 5, followed by child B with row 2, gives A = 15
            /// and B = 17. Null values are skipped. The method reads sortOrder[0], so the parent
            /// needs at least one row.
            /// </summary>
            private void AggregateSum(int NodeIndex, int DataIndex, ReportData data)
            {
                double sumit = 0.0;
		        int childIdx = sortOrder[0].ChildIndex;
		        foreach (SortOrder x in sortOrder)
                {
			        if (x.ChildIndex != childIdx)
                    {
				        // Reaching a new child means the previous child's run is complete, so that
				        // child's total so far is written before moving on.
				        Parent.Children[childIdx].NodeLineItem[NodeIndex] = new ContentDouble(sumit);
				        childIdx = x.ChildIndex;
                    }
                    double? part = data.ItemList[x.DataIndex][DataIndex]?.ToDouble();
			        if (part != null)
                    {
				        sumit += (double)part;
                    }
                }
		        // The last run never meets a child change inside the loop, so it is written here.
		        Parent.Children[childIdx].NodeLineItem[NodeIndex] = new ContentDouble(sumit);
            }
            /// <summary>
            /// Running weighted average: sumit is the sum of weight × value and counter is the sum
            /// of weights, and both carry across children as in AggregateSum. Example: rows (value
            /// 10, weight 1) and (20, 3) in child A give A = 70 / 4 = 17.5, and a following child B
            /// with one row (4, weight 0) also gets 17.5. A total weight of zero yields NaN.
            /// </summary>
            private void AggregateAvg(Expression Weight, int NodeIndex, int DataIndex, ReportData data)
            {
                double sumit = 0.0;
                double counter = 0.0;
                int childIdx = sortOrder[0].ChildIndex;
                foreach (SortOrder ylabba in sortOrder)
                {
                    if (ylabba.ChildIndex != childIdx)
                    {
                        Parent.Children[childIdx].NodeLineItem[NodeIndex] = new ContentDouble(counter == 0.0 ? double.NaN : sumit / counter);
                        childIdx = ylabba.ChildIndex;
                    }

                    double? part = data.ItemList[ylabba.DataIndex][DataIndex]?.ToDouble();
                    if (part != null)
                    {
                        double partValue = (double)part;
                        object gewichtResult = Weight.Evaluate(data.ItemList[ylabba.DataIndex]);
                        // A weight that evaluates to neither double nor int counts as 0, so the
                        // row adds nothing to either sum.
                        double gewichtValue = 0.0;
                        if (gewichtResult is double)
                        {
                            double value = (double)gewichtResult;
                            gewichtValue = value;
                        }
                        else if (gewichtResult is int)
                        {
                            int value = (int)gewichtResult;
                            gewichtValue = value;
                        }
                        sumit = (gewichtValue * partValue + sumit);
                        counter += gewichtValue;
                    }
                }
                Parent.Children[childIdx].NodeLineItem[NodeIndex] = new ContentDouble(counter == 0.0 ? double.NaN : sumit / counter);
            }
        }
    }
}
