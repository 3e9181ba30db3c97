/*
 * Computes a report column from an expression and handles its XML form and cell style. Each data
 * line gets the formula's result, wrapped by ContentFactory, at DataIndex. A leaf node copies its
 * single line's value. Other nodes either evaluate the formula again over the node's own line item
 * or use the base class's simple aggregation. The column is stored as an element whose inner text
 * is the formula and whose attributes hold name, aggregation, format and visibility. FromXML takes
 * the content type from the formula's return type, and UpdateContentType can overwrite it later.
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
	/// Column containing the result of an expression
	/// </summary>
	internal class FormulaReportingColumn : ReportingColumn, IArbitraryAggregation
	{
		internal override ColumnType ColumnType { get { return ColumnType.FormulaColumn; } }

		/// <summary>
		/// Only Double content is excluded from drilldown, so the initial Blob type and all other
		/// types qualify.
		/// </summary>
		internal override bool IsSuitableForDrilldown { get { return (this.ContentType!=PRIVARA.Databases.ContentType.Double); } }

		internal override PRIVARA.Databases.ContentType ContentType { get { return contentType; } }
		private PRIVARA.Databases.ContentType contentType;

		public IAggregation Aggregation { get; set; }

		internal Expression Formula { get; set; }

		internal FormulaReportingColumn()
		{
			// Defaults are Blob content, the aggregation built from the "FORMULA" name, and a
			// formula made of the literal NULL expression.
			this.contentType = ContentType.Blob;
			this.Aggregation = AggregationFactory.Create("FORMULA");
			this.Formula = new Expression("NULL");
		}

		internal override void FromXML(XmlElement element)
		{
			this.Key = Key.New(element.GetAttribute("name"));
			this.Aggregation = AggregationFactory.Create(element.GetAttribute("agg"));

			this.Formula = new Expression(element.InnerText);
			// The content type follows the parsed formula's return type, so a formula returning a
			// double also makes the column unsuitable for drilldown.
			this.contentType = this.Formula.ReturnType.ContentType();

			string format = element.GetAttribute("format");
			this.Formatter = ContentFormatter.GetContentFormatter(format);
			// GetAttribute returns an empty string for a missing attribute, and bool.Parse then
			// throws, so visible must be present.
			this.IsVisible = bool.Parse(element.GetAttribute("visible"));
		}

		internal override void ToXML(XMLBuilder xmlBuilder)
		{
			IndexedList<String, String> attributes = new IndexedList<string, string>();
			attributes.Add("name", this.Key.ToString());
			attributes.Add("agg", this.Aggregation.ToString());
			if (this.Formatter != null)
				attributes.Add("format", this.Formatter.ToString());
			attributes.Add("visible", this.IsVisible.ToString());

			// Without a formula an empty element is written; otherwise the formula text becomes
			// the element content that FromXML parses back.
			if (this.Formula == null)
			{
				xmlBuilder.WriteEmptyTag(this.ColumnType.ToString(), attributes);
			}
			else
			{
				xmlBuilder.WriteStartTag(this.ColumnType.ToString(), attributes);
				xmlBuilder.WriteContent(this.Formula.ToString());
				xmlBuilder.WriteCloseTag();
			}
		}

		internal override HashSet<Key> GetRequiredKeys()
		{
			return this.Formula?.GetRequiredKeys();
		}

		internal override DataGridViewCellStyle GetCellStyle()
		{
			if (Formatter == null)
				return DataGridViewCellStyleByContent(ContentType);

			DataGridViewCellStyle style = new DataGridViewCellStyle() { FormatProvider = Formatter };
			switch (Formatter.HorizontalAlignment)
			{
				case HorizontalAlignment.Left:
					style.Alignment = DataGridViewContentAlignment.MiddleLeft;
					break;

				case HorizontalAlignment.Center:
					style.Alignment = DataGridViewContentAlignment.MiddleCenter;
					break;

				case HorizontalAlignment.Right:
					style.Alignment = DataGridViewContentAlignment.MiddleRight;
					break;

				default:
					throw new SwitchException(typeof(HorizontalAlignment), Formatter.HorizontalAlignment.ToString());
			}
			return style;
		}

		internal override void UpdateContentType(PRIVARA.Databases.ContentType contentType)
		{
			this.contentType = contentType;
		}

		internal override void CalculateDataField(IEnumerable<DataLineItem> data)
		{
			// An absent or empty formula clears this column's cell on every line instead of
			// evaluating anything.
			if (this.Formula == null || this.Formula.IsEmpty)
			{
				foreach (DataLineItem line in data)
				{
					line[DataIndex] = null;
				}
			}
			else
			{
				foreach (DataLineItem line in data)
				{
					line[DataIndex] = ContentFactory.Create(this.Formula.Evaluate(line));
				}
			}
		}

		internal override void Aggregate(ReportNode node, ReportData data)
		{
			if (node.IsLeaf)
			{
				// A leaf covers the single data line at startIndex, so its value is copied rather
				// than recomputed.
				node.NodeLineItem[NodeIndex] = data.ItemList[node.startIndex][DataIndex];
			}
			else
			{
				if (this.Aggregation is AggregationFormula)
				{
					if (this.Formula == null || this.Formula.IsEmpty)
					{
						node.NodeLineItem[NodeIndex] = null;
					}
					else
					{
						// The formula is evaluated against the node's own line item, so the result
						// depends on the aggregated values that other columns have already stored
						// in that node line.
						node.NodeLineItem[NodeIndex] = ContentFactory.Create(this.Formula.Evaluate(node.NodeLineItem));
					}
				}
				else
				{
					// Any other aggregation is handed to the base class with this column's
					// aggregation.
					this.SimpleAggregation(this.Aggregation, node, data);
				}
			}
		}
	}
}
