/*
 * Computes an expression per data line as a double and shows each non-leaf node's weighted average
 * of those values. The weights come from a second, optional expression evaluated on the same
 * lines. Without a weight, nodes show the plain average of the non-null values. In XML the two
 * expressions are child elements named Expression and Weight, and Expression is required when
 * loading. CalculateDataField must fill DataIndex on the lines before Aggregate reads them,
 * because the average is taken from the stored values and only the weight is evaluated again.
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
	/// Column containing the weighted average of an expression
	/// </summary>
	internal class WeightedAvgReportingColumn : ReportingColumn
	{
		internal override ColumnType ColumnType { get { return ColumnType.WeightedAvgColumn; } }

		internal override bool IsSuitableForDrilldown { get { return false; } }

		internal override PRIVARA.Databases.ContentType ContentType { get { return ContentType.Double; } }

		internal Expression Expression { get; set; }

		internal Expression Weight { get; set; }

		internal WeightedAvgReportingColumn()
		{
			// No weight by default, so aggregation averages without weights until one is loaded or
			// set.
			this.Weight = null;
			this.Expression = new Expression("NULL");
		}

		internal override void FromXML(XmlElement element)
		{
			this.Key = Key.New(element.GetAttribute("name"));
			string format = element.GetAttribute("format");
			this.Formatter = ContentFormatter.GetContentFormatter(format);
			this.IsVisible = bool.Parse(element.GetAttribute("visible"));

			// A bare name in SelectSingleNode searches only the element's direct children.
			XmlElement node = element.SelectSingleNode("Expression") as XmlElement;
			if (node != null)
			{
				this.Expression = new Expression(node.InnerText);
			}
			else
			{
				// Expression is cleared before throwing, so a failed load leaves the column with
				// no expression. Weight keeps whatever value it held before the call.
				this.Expression = null;
				throw new XmlException("Node <Expression> is required for WeightedAvgColumn!");
			}

			node = element.SelectSingleNode("Weight") as XmlElement;
			if (node != null)
			{
				this.Weight = new Expression(node.InnerText);
			}
			else
			{
				this.Weight = null;
			}
		}

		internal override void ToXML(XMLBuilder xmlBuilder)
		{
			IndexedList<String, String> attributes = new IndexedList<string, string>();
			attributes.Add("name", this.Key.ToString());
			if (this.Formatter != null)
				attributes.Add("format", this.Formatter.ToString());
			attributes.Add("visible", this.IsVisible.ToString());

			xmlBuilder.WriteStartTag(this.ColumnType.ToString(), attributes);
			// Each expression is written only when its text is non-empty, so an empty expression
			// is left out and a later load of that element throws.
			if (this.Expression != null && !String.IsNullOrEmpty(this.Expression.ToString()))
				xmlBuilder.WriteContent("Expression", this.Expression.ToString());
			if (this.Weight != null && !String.IsNullOrEmpty(this.Weight.ToString()))
				xmlBuilder.WriteContent("Weight", this.Weight.ToString());
			xmlBuilder.WriteCloseTag();
		}

		internal override HashSet<Key> GetRequiredKeys()
		{
			if (this.Expression == null)
				return null;
			if (this.Weight == null)
				return this.Expression.GetRequiredKeys();

			// The weight's keys are merged into the set returned for the expression; when either
			// set is null or empty the other is returned directly.
			HashSet<Key> unionSet = this.Expression.GetRequiredKeys();
			HashSet<Key> weightSet = this.Weight.GetRequiredKeys();
			if (unionSet == null || unionSet.Count == 0)
				return weightSet;
			if (weightSet == null || weightSet.Count == 0)
				return unionSet;

			unionSet.UnionWith(weightSet);
			return unionSet;
		}

		internal override void UpdateContentType(PRIVARA.Databases.ContentType contentType)
		{
			// do nothing
		}

		internal override DataGridViewCellStyle GetCellStyle()
		{
			if (Formatter == null)
				return DefaultDoubleFormat;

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

		internal override void CalculateDataField(IEnumerable<DataLineItem> data)
		{
			if (this.Expression == null || this.Expression.IsEmpty)
			{
				foreach (DataLineItem line in data)
					line[DataIndex] = null;
			}
			else
			{
				foreach (DataLineItem line in data)
				{
					// Non-numeric results store null, which Aggregate later skips as a missing
					// value.
					object result = this.Expression.Evaluate(line);
					if (result is double doubleValue)
					{
						line[DataIndex] = new ContentDouble(doubleValue);
					}
					else if (result is int intValue)
					{
						line[DataIndex] = new ContentDouble((double)intValue);
					}
					else
					{
						line[DataIndex] = null;
					}
				}
			}
		}

		internal override void Aggregate(ReportNode node, ReportData data)
		{
			if (node.IsLeaf)
			{
				// A leaf covers the single line at startIndex, so its value is copied without
				// averaging.
				node.NodeLineItem[NodeIndex] = data.ItemList[node.startIndex][DataIndex];
			}
			else
			{
				// Covers the node's lines from startIndex up to, but not including, stoppIndex; a
				// null result clears the node cell.
				double? result = this.Aggregate(node.startIndex, node.stoppIndex, data.ItemList);
				if (result.HasValue)
				{
					node.NodeLineItem[NodeIndex] = new ContentDouble(result.Value);
				}
				else
				{
					node.NodeLineItem[NodeIndex] = null;
				}
			}
		}

		// result = sum(weight[i] * value[i]) / sum(weight[i]).
		// Without a weight, the plain average is returned.
		// If the sum of the weights is 0, null is returned.
		private double? Aggregate(int startIndex, int stoppIndex, List<DataLineItem> itemList)
		{
			double sum = 0.0;
			double weightSum = 0.0;

			// no weight given
			if (this.Weight == null || this.Weight.IsEmpty)
			{
				// Each non-null value counts with weight 1. Example: values 2, null and 4 give 6 /
				// 2 = 3.
				for (int i = startIndex; i < stoppIndex; i++)
				{
					double? value = itemList[i][DataIndex]?.ToDouble();
					if (value.HasValue)
					{
						double doubleVal = value.Value;
						sum += doubleVal;
						weightSum += 1.0;
					}
				}
			}
			// use weight for weighted average
			else
			{
				for (int i = startIndex; i < stoppIndex; i++)
				{
					// Lines whose value is null are skipped before their weight is evaluated, so
					// they add neither value nor weight.
					double? value = itemList[i][DataIndex]?.ToDouble();
					if (value.HasValue)
					{
						double valueDouble = value.Value;

						// evaluate the weight
						object eval = this.Weight.Evaluate(itemList[i]);
						// Integer weights are converted so both numeric kinds reach the double
						// branch; any other result skips the line.
						if (eval is int intEval)
							eval = (double)intEval;
						if (eval is double weightEval)
						{
							// only add weight if != 0.0
							if (weightEval != 0.0)
							{
								// Example: values 10 and 20 with weights 1 and 3 give sum 70 and
								// weightSum 4, so the result is 17.5.
								sum = (weightEval * valueDouble + sum);
								weightSum += weightEval;
							}
						}
					}
				}
			}
			// Weights may be negative, so weights 2 and -2 also sum to 0 and return null, just
			// like a range without usable lines.
			if (weightSum != 0.0)
			{
				return (sum / weightSum);
			}
			else
			{
				return null;
			}
		}
	}
}
