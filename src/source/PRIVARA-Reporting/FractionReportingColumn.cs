/*
 * Turns an expression into each line's share of the total. Every line is evaluated, and numeric
 * results are summed. Each stored value is then multiplied by the reciprocal of that sum, so the
 * numeric cells over all given lines add up to 1. Non-numeric results leave a null cell and add
 * nothing. Nodes sum these fractions, so a node shows its lines' combined share. Content type is
 * fixed to Double, and UpdateContentType ignores changes.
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
	/// Column containing a part of a whole
	/// </summary>
	internal class FractionReportingColumn : ReportingColumn
	{
		internal override ColumnType ColumnType { get { return ColumnType.FractionColumn; } }

		internal override bool IsSuitableForDrilldown { get { return false; } }

		internal override PRIVARA.Databases.ContentType ContentType { get { return ContentType.Double; } }

		internal Expression Expression { get; set; }

		internal FractionReportingColumn()
		{
			this.Expression = new Expression("NULL");
		}

		internal override void FromXML(XmlElement element)
		{
			this.Key = Key.New(element.GetAttribute("name"));
			string format = element.GetAttribute("format");
			// An empty or missing format leaves no formatter, and GetCellStyle then falls back to
			// DefaultPercentFormat.
			if (String.IsNullOrEmpty(format))
			{
				this.Formatter = null;
			}
			else
			{
				this.Formatter = ContentFormatter.GetContentFormatter(format);
			}
			this.IsVisible = bool.Parse(element.GetAttribute("visible"));
			this.Expression = new Expression(element.InnerText);
		}

		internal override void ToXML(XMLBuilder xmlBuilder)
		{
			IndexedList<String, String> attributes = new IndexedList<string, string>();
			attributes.Add("name", this.Key.ToString());
			if (this.Formatter != null)
				attributes.Add("format", this.Formatter.ToString());
			attributes.Add("visible", this.IsVisible.ToString());

			// The expression text is written as the element's content, which FromXML reads back
			// from InnerText.
			xmlBuilder.WriteContent(this.ColumnType.ToString(), attributes, this.Expression.ToString());
		}

		internal override HashSet<Key> GetRequiredKeys()
		{
			if (this.Expression != null)
				return this.Expression.GetRequiredKeys();

			return null;
		}

		internal override DataGridViewCellStyle GetCellStyle()
		{
			if (Formatter == null)
				return DefaultPercentFormat;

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

		internal override void UpdateContentType(ContentType contentType)
		{
			// do nothing
		}

		internal override void CalculateDataField(IEnumerable<DataLineItem> data)
		{
			// The lines are enumerated up to three times, so data must yield the same lines on
			// every pass for the scaling to hit the cells written here.
			double sum = 0.0;
			if (this.Expression == null || this.Expression.IsEmpty)
			{
				foreach (DataLineItem line in data)
					line[DataIndex] = null;
			}
			else
			{
				foreach (DataLineItem line in data)
				{
					object result = this.Expression.Evaluate(line);
					// Example: results 1, 3 and a string give sum 4, reciprocal 0.25, and cells
					// 0.25, 0.75 and null.
					if (result is double doubleValue)
					{
						sum += doubleValue;
						line[DataIndex] = new ContentDouble(doubleValue);
					}
					else if (result is int intValue)
					{
						sum += intValue;
						line[DataIndex] = new ContentDouble((double)intValue);
					}
					else
					{
						line[DataIndex] = null;
					}
				}
				// Calculate fractions now
				// anyway, if the sum is invalid, set all fractions to null.
				if (Double.IsNaN(sum) ||
					sum == Double.NegativeInfinity ||
					sum == Double.PositiveInfinity ||
					sum == 0.0)
				{
					foreach (DataLineItem line in data)
						line[DataIndex] = null;
					return;
				}

				// The reciprocal is taken once so each line is scaled by a multiplication. A sum
				// so small that 1/sum overflows to infinity is caught by the next check.
				sum = 1 / sum;
				if (Double.IsNaN(sum) ||
					sum == Double.NegativeInfinity ||
					sum == Double.PositiveInfinity)
				{
					foreach (DataLineItem line in data)
						line[DataIndex] = null;
					return;
				}

				foreach (DataLineItem line in data)
				{
					// Only lines that received a ContentDouble above are scaled; null cells stay
					// null.
					if (line[DataIndex] is ContentDouble content)
						content.Value *= sum;
				}
			}
		}

		/// <summary>
		/// Example: two lines with fractions 0.25 and 0.5 give their node 0.75.
		/// </summary>
		internal override void Aggregate(ReportNode node, ReportData data)
		{
			// as the data are supposed to be in fractions already, also aggregate "as is".
			this.SimpleAggregation(new AggregationSum(), node, data);
		}
	}
}
