/*
 * Passes a value through to the report unchanged. CalculateDataField does nothing, so this column
 * computes no value of its own. Nodes are filled by the base class's simple aggregation with the
 * column's aggregation. When no aggregation is given, Double columns sum and every other content
 * type uses AggregationUnique. The column can be cloned, and it is serialized as an empty XML
 * element that carries both the display name and the key string.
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
	/// The plain "copy" column
	/// </summary>
	internal class SimpleReportingColumn : ReportingColumn, ICloneable, IArbitraryAggregation
	{
		internal override ColumnType ColumnType { get { return ColumnType.SimpleColumn; } }
		/// <summary>
		/// Drilldown suitability is decided by the content type itself rather than fixed for the
		/// column.
		/// </summary>
		internal override bool IsSuitableForDrilldown { get { return this.ContentType.IsSuitableForDrilldown(); } }

		internal override PRIVARA.Databases.ContentType ContentType { get { return contentType; } }
		private PRIVARA.Databases.ContentType contentType;
		public IAggregation Aggregation { get; set; }

		internal SimpleReportingColumn()
		{
			// Aggregation stays unset here and Key is not assigned; FromXML supplies both.
			this.contentType = ContentType.Blob;
		}

		internal SimpleReportingColumn(ContentType contentType, Key key) : this(contentType, key, null)
		{
		}

		internal SimpleReportingColumn(PRIVARA.Databases.ContentType contentType, string keyName) : this(contentType, Key.New(keyName), null)
		{
		}

		internal SimpleReportingColumn(PRIVARA.Databases.ContentType contentType, string keyName, IAggregation aggregation) : this(contentType, Key.New(keyName), aggregation)
		{
		}

		/// <summary>
		/// Columns built this way start hidden with DataIndex -1 until the caller assigns them.
		/// </summary>
		internal SimpleReportingColumn(PRIVARA.Databases.ContentType contentType, Key key, IAggregation aggregation)
		{
			this.contentType = contentType;
			this.Key = key;
			if (aggregation == null)
			{
				// Example: a Double column without an aggregation sums its values, while a Blob
				// column gets AggregationUnique.
				this.Aggregation = (contentType == PRIVARA.Databases.ContentType.Double) ? (IAggregation)new AggregationSum() : new AggregationUnique();
			}
			else
			{
				this.Aggregation = aggregation;
			}
			this.IsVisible = false;
			this.DataIndex = -1;
		}

		#region ICloneable Members

		/// <summary>
		/// The key is cloned and the aggregation recreated from its name rather than reused, so
		/// only the state its name carries survives in the copy.
		/// </summary>
		public object Clone() { return new SimpleReportingColumn(this.contentType, this.Key.Clone(), AggregationFactory.Create(this.Aggregation.ToString())) { IsVisible = this.IsVisible, DataIndex = this.DataIndex, Formatter = this.Formatter, PreferredWidth = this.PreferredWidth }; }

		#endregion ICloneable Members

		internal override void FromXML(XmlElement element)
		{
			this.Key = null;
			// Content type is not stored in the XML, so after loading it is Blob until
			// UpdateContentType sets it.
			this.contentType = ContentType.Blob;
			// With a name attribute the key gets both key string and display name; otherwise it is
			// built from the key string alone.
			if (element.HasAttribute("name"))
			{
				this.Key = Key.New(element.GetAttribute("key"), element.GetAttribute("name"));
			}
			else
			{
				this.Key = Key.New(element.GetAttribute("key"));
			}
			this.Aggregation = AggregationFactory.Create(element.GetAttribute("agg"));
			string format = element.GetAttribute("format");
			this.Formatter = ContentFormatter.GetContentFormatter(format);
			this.IsVisible = bool.Parse(element.GetAttribute("visible"));
		}

		internal override void ToXML(XMLBuilder xmlBuilder)
		{
			IndexedList<String, String> attributes = new IndexedList<string, string>();
			// Both the display name and the key string are written, which feeds the two-argument
			// Key.New path when the element is read back.
			attributes.Add("name", this.Key.ToString());
			attributes.Add("key", this.Key.ToKeyString());
			attributes.Add("agg", this.Aggregation.ToString());
			if (this.Formatter != null)
				attributes.Add("format", this.Formatter.ToString());
			attributes.Add("visible", this.IsVisible.ToString());

			xmlBuilder.WriteEmptyTag(this.ColumnType.ToString(), attributes);
		}

		internal override HashSet<Key> GetRequiredKeys()
		{
			// Evaluates no expression, so it reports no required keys.
			return null;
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

		/// <summary>
		/// Intentionally empty: this column computes nothing per line.
		/// </summary>
		internal override void CalculateDataField(IEnumerable<DataLineItem> data)
		{
		}

		internal override void Aggregate(ReportNode node, ReportData data)
		{
			// Uses whatever aggregation was set, including the Sum or Unique default chosen in the
			// constructor.
			this.SimpleAggregation(this.Aggregation, node, data);
		}
	}
}
