/*
 * Shows a list of items of type T in a DataGridView whose cells are filled from per-column getter
 * functions rather than from bound data. AddColumn relies on the ColumnAdded handler to attach a
 * ColumnTag to each new column, then stores the getters and the filter type in that tag. SetData
 * clears every column's filter and hands the list to UpdateDataInGrid, which copies values into
 * the cells and hides rows whose filter flag is nonzero. Sort reorders the shared list in place
 * and refreshes the grid. Header cells are painted by hand so that the sorted column shows a drawn
 * arrow.
 */
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PRIVARA.Core;

namespace PRIVARA.GUI;

[DesignerCategory("")]
internal class EnhancedDataGridView<T> : DataGridView
	where T : IFilterFlag
{
	private List<T>? dataList;
	/// <summary>
	/// Indexes the data list, not the visible rows, so after Sort it returns the item now at that
	/// position; SetData must have run first.
	/// </summary>
	public T this[int row] { get => dataList![row]; }

	/// <summary>
	/// Hides the base properties so the header arrow reflects the order this class applies itself
	/// rather than the grid's built-in sorting.
	/// </summary>
	public new DataGridViewColumn? SortedColumn { get; private set; }
	public new SortOrder SortOrder { get; protected set; }

	public EnhancedDataGridView()
	{
		SortOrder = SortOrder.None;
		AllowDrop = false;
		ShowCellToolTips = false;
		ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
		EnableHeadersVisualStyles = false;
		RowHeadersVisible = false;
		AllowUserToResizeRows = false;
		AllowUserToOrderColumns = false;
		AllowUserToResizeColumns = true;

		ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
		// The header height is fixed at twice one text line plus margins; see GetHeaderHeight.
		ColumnHeadersHeight = GetHeaderHeight();
		ColumnAdded += OnColumnAdded;
	}

	/// <summary>
	/// Returns the tag attached in OnColumnAdded; the result is null when a column's Tag is not a
	/// ColumnTag.
	/// </summary>
	public ColumnTag GetColumnTag(int columnIndex) => (Columns[columnIndex].Tag as ColumnTag)!;

	public void AddColumn(DataGridViewColumn dgvColumn, FilterType filterType,
		Func<T, object?> getValue)
	{
		// Uses the same getter for display and for filtering.
		AddColumn(dgvColumn, filterType, getValue, getValue);
	}

	public void AddColumn(DataGridViewColumn dgvColumn, FilterType filterType,
		Func<T, object?> getValue, Func<T, object?> getFilterValue)
	{
		// Columns.Add raises ColumnAdded, and its handler OnColumnAdded has already stored a fresh
		// ColumnTag by the time the check below runs; if no tag is found the method throws.
		int columnIndex = Columns.Add(dgvColumn);
		if (Columns[columnIndex].Tag is ColumnTag columnTag)
		{
			columnTag.FilterType = filterType;
			columnTag.Value = getValue;
			columnTag.FilterValue = getFilterValue;
			return;
		}
		throw new Exception("No column tag provided!");
	}

	private void OnColumnAdded(object? sender, DataGridViewColumnEventArgs e)
	{
		// Every column gets its own tag, including columns added directly through Columns, which
		// is what AddColumn and UpdateDataInGrid expect.
		e.Column.Tag = new ColumnTag();
	}

	public void SetData(List<T> list)
	{
		// Filters are reset before the new list is shown, so rows are not hidden by criteria that
		// were set for earlier data.
		for (int i = 0; i < Columns.Count; i++)
		{
			if (Columns[i].Tag is ColumnTag columnTag)
			{
				columnTag.ClearFilter();
			}
		}
		dataList = list;
		UpdateDataInGrid();
	}

	internal void UpdateDataInGrid()
	{
		// Getters are gathered once per refresh; a column without a tag shows empty cells.
		Func<T, object?>[] funcs = new Func<T, object?>[Columns.Count];
		for (int i = 0; i < Columns.Count; i++)
		{
			if (Columns[i].Tag is ColumnTag columnTag)
			{
				funcs[i] = columnTag.Value!;
			}
			else
			{
				funcs[i] = t => null;
			}
		}

		// When AllowUserToAddRows is set, the extra row is the grid's new-row placeholder and is
		// not filled below.
		RowCount = dataList!.Count + (AllowUserToAddRows ? 1 : 0);
		for (int row = 0; row < dataList.Count; row++)
		{
			// Only items whose FilterFlagValue is 0 stay visible; with flags 0, 2, 0, rows 0 and 2
			// show.
			Rows[row].Visible = (dataList[row].FilterFlagValue == 0);
			for (int columnIndex = 0; columnIndex < ColumnCount; columnIndex++)
			{
				this[columnIndex, row].Value = funcs[columnIndex](dataList[row]);
			}
		}
	}

	public override void Sort(DataGridViewColumn dataGridViewColumn, ListSortDirection direction)
	{
		// A click on the column already sorted flips the order by reversing the list in place. A
		// click on another column falls through and starts again in ascending order. For example,
		// clicking A, then A, then B gives A ascending, A descending, then B ascending.
		if (SortOrder != SortOrder.None)
		{
			InvalidateCell(SortedColumn!.HeaderCell);
			SortOrder = (SortOrder == SortOrder.Ascending ? SortOrder.Descending : SortOrder.Ascending);
			if (dataGridViewColumn == SortedColumn)
			{
				CollectionsMarshal.AsSpan(dataList).Reverse();
				UpdateDataInGrid();
				return;
			}
		}
		// Columns with no Comparison are left unsorted. StableSort keeps rows with equal keys in
		// their current relative order.
		if (dataGridViewColumn.Tag is ColumnTag columnTag && columnTag.Comparison!=null)
		{
			SortOrder = SortOrder.Ascending;
			SortedColumn = dataGridViewColumn;
            dataList!.StableSort(columnTag.Comparison);
			InvalidateCell(SortedColumn.HeaderCell);
			UpdateDataInGrid();
		}
	}

	/// <summary>
	/// Per-column state: the display and filter getters, the comparison used by Sort, and the
	/// current filter settings together with the control that edits them.
	/// </summary>
	internal class ColumnTag
	{
		public FilterType FilterType { get; set; }
		public object? FilterObject { get; set; }
		public int FlagValue { get; set; }
		public Control? control;

		public Func<T, object?> Value { get; set; }
		public Func<T, object?> FilterValue { get; set; }
		public Comparison<T>? Comparison { get; set; }

		public ColumnTag() {
			FlagValue = 0;
			Value = t => null;
			// Copies the initial getter, so FilterValue does not follow later changes to Value;
			// AddColumn therefore sets both.
			FilterValue = Value;
			FilterType = FilterType.None;
			FilterObject = null;
			// The lambda reads the Value property at each call, so it compares the string forms
			// produced by whatever getter is set at sort time; null values compare as empty
			// strings.
			Comparison = (a, b) => AsString(Value(a)).ToString()!.CompareTo(AsString(Value(b)));
		}

		public static string AsString(object? obj) => obj?.ToString() ?? "";

		/// <summary>
		/// Returns 0 when the value cannot be converted, for example text such as "abc".
		/// </summary>
		public static double AsDouble(object? obj)
		{
			try
			{
				return Convert.ToDouble(obj);
			}
			catch 
			{ }
			return 0;
		}

		public void ClearFilter()
		{
			FlagValue = 0;
			if (control is not null)
			{
				// Empties the editing control so that its text matches the cleared filter.
				control.Text = "";
			}
			FilterObject = null;
		}
	}

	/// <summary>
	/// The values are distinct powers of two.
	/// </summary>
	internal enum FilterType
	{
		None = 0,
		Text = 1,
		Numerical = 2,
		Combo = 4
	}

	private int GetHeaderHeight()
	{
		// For example, a font height of 15 with top and bottom margins of 3 gives 2 * (15 + 3 + 3)
		// = 42 pixels.
		return 2 * (Font.Height + Margin.Top + Margin.Bottom);
	}

	protected override void OnLayout(LayoutEventArgs e)
	{
		base.OnLayout(e);
	}
	
	protected override void OnCellPainting(DataGridViewCellPaintingEventArgs eventArgs)
	{
		// A row index below 0 marks the column header row.
		if (eventArgs.RowIndex < 0)
		{
			//
			// This cell belongs to the header row.
			// Paint the content ourselves, then prepare
			// the event for default processing to make
			// the control complete the job.
			//
			eventArgs.CellStyle.BackColor = ColumnHeadersDefaultCellStyle.BackColor;
			eventArgs.PaintBackground(eventArgs.ClipBounds, false);
			PaintHeaderContent(eventArgs.Graphics!, eventArgs.ColumnIndex);
			eventArgs.Handled = true;
			base.OnCellPainting(eventArgs);
		}
		else
		{
			base.OnCellPainting(eventArgs);
		}
	}

	private void PaintHeaderContent(Graphics g, int columnIndex)
	{
		//
		// Paint the column name as usual
		//
		Rectangle displayRectangle = GetCellDisplayRectangle(columnIndex, -1, false);
		Point headerTextLocation = new(displayRectangle.Left + Margin.Left, displayRectangle.Top + Margin.Top);
		TextRenderer.DrawText(g, Columns[columnIndex].HeaderText, Font, headerTextLocation, ForeColor);

		// The arrow is drawn only in the header of the column that Sort last ordered.
		if (SortOrder != SortOrder.None && SortedColumn!.Index == columnIndex)
		{
			// The glyph sits at the right edge, inset by the margin and half a text line, and is
			// centred vertically on the text; with a font height of 15 it moves down (15 - 9) / 2
			// = 3 pixels.
			headerTextLocation.X = displayRectangle.Right - Margin.Right - Font.Height / 2;
			headerTextLocation.Y += (Font.Height - SortGlyphHeight) / 2;
			DrawSortGlyth(g, headerTextLocation);
		}
	}

	private void DrawSortGlyth(Graphics g, Point sortGlyphLocation)
	{
		(Color left, Color right) = GetContrastedColors(BackColor);
		using Pen LightPen = new(left);
		using Pen DarkPen = new(right);
		const int h = SortGlyphHeight;
		const int w = SortGlyphWidth;
		// Ascending draws a triangle with its apex at the top and its base along the bottom row;
		// descending mirrors it vertically. The left edge is drawn twice, one pixel apart, with
		// the first pen. The right edge is drawn twice and the base once with the second pen, all
		// within an 11 by 9 pixel box.
		if (SortOrder == SortOrder.Ascending)
		{
			g.DrawLine(LightPen,
				sortGlyphLocation.X, sortGlyphLocation.Y + h - 2,
				sortGlyphLocation.X + w / 2 - 1, sortGlyphLocation.Y + 0);
			g.DrawLine(LightPen,
				sortGlyphLocation.X + 1, sortGlyphLocation.Y + h - 2,
				sortGlyphLocation.X + w / 2 - 1, sortGlyphLocation.Y + 0);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X + w / 2, sortGlyphLocation.Y + 0,
				sortGlyphLocation.X + w - 2, sortGlyphLocation.Y + h - 2);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X + w / 2, sortGlyphLocation.Y + 0,
				sortGlyphLocation.X + w - 3, sortGlyphLocation.Y + h - 2);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X, sortGlyphLocation.Y + h - 1,
				sortGlyphLocation.X + w - 2, sortGlyphLocation.Y + h - 1);
		}
		else
		{
			g.DrawLine(LightPen,
				sortGlyphLocation.X, sortGlyphLocation.Y + 1,
				sortGlyphLocation.X + w / 2 - 1, sortGlyphLocation.Y + h - 1);
			g.DrawLine(LightPen,
				sortGlyphLocation.X + 1, sortGlyphLocation.Y + 1,
				sortGlyphLocation.X + w / 2 - 1, sortGlyphLocation.Y + h - 1);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X + w / 2, sortGlyphLocation.Y + h - 1,
				sortGlyphLocation.X + w - 2, sortGlyphLocation.Y + 1);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X + w / 2, sortGlyphLocation.Y + h - 1,
				sortGlyphLocation.X + w - 3, sortGlyphLocation.Y + 1);
			g.DrawLine(DarkPen,
				sortGlyphLocation.X, sortGlyphLocation.Y + 0,
				sortGlyphLocation.X + w - 2, sortGlyphLocation.Y + 0);
		}
	}

	private const int SortGlyphHeight = 9;
	private const int SortGlyphWidth = 11;

	private static Tuple<Color, Color> GetContrastedColors(Color baseColor)
	{
		HSLColor hSLColor = new HSLColor(baseColor);
		HSLColor darkerColor, lighterColor;
		// On a background brighter than 0.5, both pens keep its hue and saturation with the third
		// component set to 0 and 0.333; otherwise it is set to 1 and 0.667.
		if (hSLColor.Brightness > 0.5)
		{
			darkerColor = new HSLColor(hSLColor.Hue, hSLColor.Saturation, 0);
			lighterColor = new HSLColor(hSLColor.Hue, hSLColor.Saturation, 0.333);
			return new Tuple<Color, Color>(darkerColor.ToColor(), lighterColor.ToColor());
		}
		else
		{
			darkerColor = new HSLColor(hSLColor.Hue, hSLColor.Saturation, 1);
			lighterColor = new HSLColor(hSLColor.Hue, hSLColor.Saturation, 0.667);
			return new Tuple<Color, Color>(darkerColor.ToColor(), lighterColor.ToColor());
		}
	}

}
