/*
 * Turns database content values into text in two ways: a delimited-file writer that emits rows of
 * content objects or the visible cells of a grid, and a formatter built from a spreadsheet-like
 * format string. The writer builds each row in one shared StringBuilder, appends a separator after
 * every field and trims the last one before writing the line. The formatter parses its string once
 * in the constructor into an alignment plus one of three things: up to three numeric sections
 * (positive, negative, zero), a text template or a date/time pattern. Format then dispatches on
 * the content's runtime type.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows.Forms;

namespace PRIVARA.Core;

/// <summary>
/// Opens the file for either writing or reading, chosen by the FileMode passed in. Separator,
/// decimal sign, formats and quoting are properties that can be changed between lines.
/// </summary>
internal class CSVFile : IDisposable
{
	private const int BUFFER_SIZE = 32_768;
	private readonly System.IO.FileStream fileStream;
	private System.IO.StreamWriter writer;
	private System.IO.StreamReader reader;
	/// <summary>
	/// Reused row buffer; it is created only in the write modes.
	/// </summary>
	private readonly StringBuilder builder;

	/// <summary>
	/// Replaces separators found inside free text; when it equals Separator, those characters are
	/// removed instead (see CheckString).
	/// </summary>
	public char Substitute { get; set; }
	public char Separator { get; set; }
	public char DecimalSign { get; set; }
	/// <summary>
	/// Repeated four times per tree level before tree text; '\0' turns indentation off in the
	/// IContent writers.
	/// </summary>
	public char ReportIndentChar { get; set; }
	/// <summary>
	/// Null means dates are written with their own ToString.
	/// </summary>
	public string DateFormat { get; set; }
	public string DateTimeFormat { get; set; }
	public bool IsQuoted { get; set; }

	public CSVFile(string filename, System.IO.FileMode fileMode)
	{
		Separator = '\t';
		DecimalSign = '.';
		DateFormat = null;
		Substitute = '_';
		DateTimeFormat = null;
		ReportIndentChar = ' ';
		// Write modes get a writer and the row buffer, Open gets only a reader, and the file is
		// opened with FileShare.None either way.
		switch (fileMode)
		{
			case System.IO.FileMode.CreateNew:
			case System.IO.FileMode.Create:
			case System.IO.FileMode.Truncate:
			case System.IO.FileMode.Append:
				fileStream = new System.IO.FileStream(filename, fileMode, System.IO.FileAccess.Write, System.IO.FileShare.None);
				writer = new System.IO.StreamWriter(new System.IO.BufferedStream(fileStream, BUFFER_SIZE));
				builder = new StringBuilder();
				break;

			case System.IO.FileMode.Open:
				fileStream = new System.IO.FileStream(filename, fileMode, System.IO.FileAccess.Read, System.IO.FileShare.None);
				reader = new System.IO.StreamReader(new System.IO.BufferedStream(fileStream, BUFFER_SIZE));
				break;

			case System.IO.FileMode.OpenOrCreate:
				throw new System.NotSupportedException("CSVFile can not be read/write!");

			default:
				throw new SwitchException(typeof(System.IO.FileMode), fileMode.ToString());
		}
	}

	public void Close()
	{
		Dispose();
	}

	/// <summary>
	/// Disposing a writer or reader also closes the buffered stream and file stream beneath it;
	/// nulling the fields makes a second call do nothing.
	/// </summary>
	public void Dispose()
	{
		if (writer != null)
		{
			writer.Dispose();
			writer = null;
		}

		if (reader != null)
		{
			reader.Dispose();
			reader = null;
		}
	}

	public void WriteLine(string[] fields)
	{
		if (writer is null)
		{
			throw new InvalidOperationException("csvFile is not open for writing!");
		}
		// Fields are joined as given, with no separator substitution or quoting, unlike the
		// IContent overload.
		writer.WriteLine(string.Join(Separator, fields));
	}

	public void WriteLine(IContent[] fields)
	{
		if (fields == null)
		{
			return;
		}
		// The buffer is shared by all writers, so it is cleared before each row.
		builder.Clear();
		if (IsQuoted)
		{
			WriteLine_Quoted(fields);
			return;
		}
		WriteLine_(fields);
	}

	private void WriteLine_(IContent[] fields)
	{
		for (int i = 0, n = fields.Length; i < n; i++)
		{
			// A null reference or a null value leaves the field empty but still gets its
			// separator, keeping the column count.
			if (fields[i] != null && !fields[i].IsNull)
			{
				switch (fields[i].ContentType)
				{
					case Databases.ContentType.Date:
						if (DateFormat == null)
						{
							builder.Append(fields[i].ToString());
							break;
						}
						if (fields[i] is Date date)
							builder.Append(date.ToString(DateFormat));
						break;

					case Databases.ContentType.DateTime:
						if (DateTimeFormat == null)
						{
							builder.Append(fields[i].ToString());
							break;
						}
						if (fields[i] is ContentDateTime dateTime)
							builder.Append(dateTime.ToString(DateTimeFormat, null));
						break;

					case Databases.ContentType.Double:
						// DecimalSign goes to the value's own ToString; doubles, dates and tree
						// text skip CheckString.
						if (fields[i] is ContentDouble value)
							builder.Append(value.ToString(DecimalSign));
						break;

					case Databases.ContentType.TreeText:
						if (fields[i] is TreeText tt)
						{
							if (ReportIndentChar != '\0')
							{
								// Example: Level 2 with a space indent gives eight spaces before
								// the text.
								builder.Append(ReportIndentChar, 4 * tt.Level);
							}
							builder.Append(tt.ToString());
						}
						break;

					default:
						// Only this default branch removes or replaces Separator characters inside
						// the text.
						builder.Append(CheckString(fields[i].ToString()));
						break;
				}
			}
			builder.Append(Separator);
		}
		// Removes the separator appended after the last field.
		builder.Length--;
		writer.WriteLine(builder.ToString());
	}

	/// <summary>
	/// Uses the same per-type rules as the unquoted writer, but text-like types are wrapped in
	/// double quotes and nothing passes through CheckString, so a quoted value may contain the
	/// separator.
	/// </summary>
	private void WriteLine_Quoted(IContent[] fields)
	{
		for (int i = 0, n = fields.Length; i < n; i++)
		{
			if (fields[i] != null && !fields[i].IsNull)
			{
				switch (fields[i].ContentType)
				{
					case Databases.ContentType.Date:
						if (DateFormat == null)
						{
							builder.Append(fields[i].ToString());
							break;
						}
						if (fields[i] is Date date)
							builder.Append(date.ToString(DateFormat));
						break;

					case Databases.ContentType.Double:
						if (fields[i] is ContentDouble value)
							builder.Append(value.ToString(DecimalSign));
						break;

					case Databases.ContentType.DateTime:
						if (DateTimeFormat == null)
						{
							builder.Append(fields[i].ToString());
							break;
						}
						if (fields[i] is ContentDateTime dateTime)
							builder.Append(dateTime.ToString(DateTimeFormat, null));
						break;

					case Databases.ContentType.Text:
					case Databases.ContentType.Tenor:
					case Databases.ContentType.Rating:
					case Databases.ContentType.XML:
						// Inner quotes are doubled, the usual CSV escape: He said "hi" becomes "He
						// said ""hi""".
						builder.Append('"').Append(fields[i].ToString().Replace("\"", "\"\"")).Append('"');
						break;

					case Databases.ContentType.TreeText:
						if (fields[i] is TreeText tt)
						{
							if (ReportIndentChar != '\0')
							{
								builder.Append('"').Append(ReportIndentChar, 4 * tt.Level).Append(tt.ToString()).Append('"');
							}
							else
							{
								builder.Append('"').Append(tt.ToString()).Append('"');
							}
						}
						break;

					case Databases.ContentType.Dictionary:
						// Dictionary text has its double quotes turned into single quotes instead
						// of doubled.
						builder.Append('"').Append(fields[i].ToString().Replace('"', '\'')).Append('"');
						break;

					default:
						// Other types are written raw, without quotes or separator handling.
						builder.Append(fields[i].ToString());
						break;
				}
			}
			builder.Append(Separator);
		}
		builder.Length--;
		writer.WriteLine(builder.ToString());
	}

	public void Export(System.Windows.Forms.DataGridView dataGridView)
	{
		// Doubles from the grid are written through this provider, so their decimal separator is
		// DecimalSign.
		var numberFormat = new NumberFormatInfo
		{
			NumberDecimalSeparator = DecimalSign.ToString(),
			NumberGroupSizes = new[] { 0 },
			NumberNegativePattern = 1,
			NumberDecimalDigits = 2
		};
		builder.Clear();
		// Checked before anything is written; equal characters would split a number like 1.5
		// across two columns.
		if (Separator == DecimalSign)
		{
			throw new ArgumentException("Separator is equal to DecimalSign!");
		}
		// Header row: the text of each visible column, with separators inside headers handled by
		// CheckString.
		for (int j = 0; j < dataGridView.ColumnCount; j++)
		{
			if (dataGridView.Columns[j].Visible)
			{
				builder.Append(CheckString(dataGridView.Columns[j].HeaderText)).Append(Separator);
			}
		}
		builder.Length--;
		writer.WriteLine(builder.ToString());
		builder.Clear();
		// Hidden rows and hidden columns are skipped, so the output matches what the grid shows.
		for (int i = 0; i < dataGridView.RowCount; i++)
		{
			if (dataGridView.Rows[i].Visible)
			{
				for (int j = 0; j < dataGridView.ColumnCount; j++)
				{
					if (dataGridView.Columns[j].Visible)
					{
						// Tree cells of a ReportTable are indented by four indent characters per
						// row level, like TreeText in WriteLine; their value does not pass through
						// CheckString.
						if (dataGridView is GUI.ReportTable rt && rt.Columns[j].CellTemplate is GUI.ReportTableTreeCell)
						{
							builder.Append(ReportIndentChar, 4 * rt[i].Level);
							builder.Append(dataGridView[j, i].Value.ToString());
						}
						else
						{
							object value = dataGridView[j, i].Value;
							// A null cell yields an empty field.
							if (value != null)
							{
								if (value is Date date)
								{
									builder.Append(date.ToString(DateFormat));
								}
								else if (value is DateTime dateTime)
								{
									// Without a DateTimeFormat, the value falls back to a fixed
									// year-month-day, 24-hour pattern.
									builder.Append(dateTime.ToString(DateTimeFormat ?? "yyyy-MM-dd HH:mm:ss"));
								}
								else if (value is double d)
								{
									builder.Append(d.ToString(numberFormat));
								}
								else
								{
									builder.Append(CheckString(value.ToString()));
								}
							}
						}
						builder.Append(Separator);
					}
				}
				builder.Length--;
				writer.WriteLine(builder.ToString());
				builder.Clear();
			}
		}
	}

	/// <summary>
	/// Returns s unchanged, without copying, when it has no Separator. Otherwise, in a copy, every
	/// Separator is replaced by Substitute (tab and '_': "a\tb" gives "a_b"). When Substitute
	/// equals Separator, separators are instead removed by shifting later characters left: with ';'
	/// for both, "a;b;;c" gives "abc".
	/// </summary>
	private string CheckString(string s)
	{
		int i = 0;
		ReadOnlySpan<char> c = s.AsSpan();
		while (i < c.Length && c[i] != Separator)
		{
			i++;
		}
		if (i == c.Length)
		{
			return s;
		}
		Span<char> c1 = new char[s.Length];
		s.CopyTo(c1);
		if (Separator != Substitute)
		{
			c1[i] = Substitute;
			while (i < c1.Length)
			{
				if (c1[i] == Separator)
				{
					c1[i] = Substitute;
				}
				++i;
			}
			return c1.ToString();
		}
		else
		{
			// i is the write position and len counts the separators removed so far, so i+len is
			// the read position; the first separator found counts as one.
			int len = 1;
			while (i+len < c1.Length)
			{
				if (c1[i+len] == Separator)
				{
					len++;
				}
				else
				{
					c1[i] = c1[i+len];
					++i;
				}
			}
			// The last len characters are leftovers from the compaction.
			return c1[..(c1.Length - len)].ToString();
		}
	}
}

/// <summary>
/// Acts as its own IFormatProvider; Equals and GetHashCode use only FormatString, so two formatters
/// built from the same string compare equal.
/// </summary>
internal class ContentFormatter : IFormatProvider
{
	/// <summary>
	/// The default date and date-time providers hold the same patterns; Format uses
	/// DefaultDateFormat for both Date and ContentDateTime when no pattern was parsed.
	/// </summary>
	internal static IFormatProvider DefaultDateFormat = new DateTimeFormatInfo()
	{
		ShortDatePattern = "dd.MM.yyyy",
		FullDateTimePattern = "dd.MM.yyyy HH:mm:ss",
		ShortTimePattern = "hh:mm:ss"
	};

	internal static IFormatProvider DefaultDateTimeFormat = new DateTimeFormatInfo()
	{
		ShortDatePattern = "dd.MM.yyyy",
		FullDateTimePattern = "dd.MM.yyyy HH:mm:ss",
		ShortTimePattern = "hh:mm:ss"
	};

	/// <summary>
	/// With "N", 1234567.891 becomes "1 234 567,89".
	/// </summary>
	internal static IFormatProvider DefaultDoubleFormat = new NumberFormatInfo()
	{
		NumberDecimalDigits = 2,
		NumberGroupSizes = [3],
		NumberGroupSeparator = " ",
		NumberDecimalSeparator = ","
	};

	/// <summary>
	/// A group size of 0 turns grouping off.
	/// </summary>
	internal static IFormatProvider DefaultPercentFormat = new NumberFormatInfo()
	{
		PercentDecimalDigits = 2,
		PercentGroupSeparator = "",
		PercentGroupSizes = new int[1],
		PercentDecimalSeparator = ","
	};

	/// <summary>
	/// A group size of 0 means no grouping despite the space separator, so 1234567 with "N" is
	/// "1234567".
	/// </summary>
	internal static IFormatProvider DefaultIntFormat = new NumberFormatInfo()
	{
		NumberDecimalDigits = 0,
		NumberGroupSizes = new int[1],
		NumberGroupSeparator = " ",
		NumberDecimalSeparator = ","
	};

	/// <summary>
	/// Groups of four: 12345678 becomes "1234 5678".
	/// </summary>
	internal static IFormatProvider DefaultHashFormat = new NumberFormatInfo()
	{
		NumberDecimalDigits = 0,
		NumberGroupSizes = [4],
		NumberGroupSeparator = " ",
		NumberDecimalSeparator = ","
	};

	private readonly DateTimeFormatInfo DateTimeFormat;
	/// <summary>
	/// Holds three sections, indexed positive, negative, zero, when the format is numeric.
	/// Otherwise it is null, which sends numbers to the default providers.
	/// </summary>
	private readonly NumberFormatClass[] NumberFormat;
	/// <summary>
	/// Composite template with '@' replaced by {0}; null unless the format is textual.
	/// </summary>
	private readonly string TextFormat;

	internal HorizontalAlignment HorizontalAlignment { get; private set; }
	internal string FormatString { get; }

	internal static ContentFormatter GetContentFormatter(string formatString)
	{
		// обязательно выкидывать пустую строку
		if (string.IsNullOrEmpty(formatString))
		{
			return null;
		}
		return new ContentFormatter(formatString);
	}

	internal static ContentFormatter GetDefaultDateFormatter()
	{
		return new ContentFormatter("dd.MM.yyyy");
	}

	internal static ContentFormatter GetDefaultDateTimeFormatter()
	{
		return new ContentFormatter("dd.MM.yyyy HH:mm:ss");
	}

	/// <summary>
	/// Alignment comes from '*': stars at both ends center, a star only at the end left-aligns, and
	/// anything else stays right-aligned. The stars are then removed before the kind of format is
	/// chosen. Any '0' or '#' makes the format numeric, checked before '@'; anything else is a
	/// date/time pattern.
	/// </summary>
	private ContentFormatter(string formatString)
	{
		FormatString = formatString;
		HorizontalAlignment = HorizontalAlignment.Right;
		if (formatString.Contains('*'))
		{
			if (formatString.StartsWith('*'))
			{
				if (formatString.EndsWith('*'))
				{
					HorizontalAlignment = HorizontalAlignment.Center;
				}
			}
			else if (formatString.EndsWith('*'))
			{
				HorizontalAlignment = HorizontalAlignment.Left;
			}
		}
		formatString = formatString.Replace("*", "");
		if (formatString.Contains('#') || formatString.Contains('0'))
		{
			string[] strArray = formatString.Split(';');
			NumberFormat = new NumberFormatClass[3];
			// Sections follow the order positive;negative;zero. With one section, negative reuses
			// it with a minus before the number and zero reuses it. With two, zero reuses
			// positive. Sections after the third are ignored.
			switch (strArray.Length)
			{
				case 1:
					NumberFormat[0] = new NumberFormatClass(strArray[0]);
					NumberFormat[1] = -NumberFormat[0];
					NumberFormat[2] = NumberFormat[0];
					break;
				case 2:
					NumberFormat[0] = new NumberFormatClass(strArray[0]);
					NumberFormat[1] = new NumberFormatClass(strArray[1]);
					NumberFormat[2] = NumberFormat[0];
					break;
				default:
					NumberFormat[0] = new NumberFormatClass(strArray[0]);
					NumberFormat[1] = new NumberFormatClass(strArray[1]);
					NumberFormat[2] = new NumberFormatClass(strArray[2]);
					break;
			}
		}
		else if (formatString.Contains('@'))
		{
			TextFormat = formatString.Replace("@", "{0}");
		}
		else
		{
			// The same pattern serves short date, short time and full date-time, so "d" and "F" in
			// Format both yield it.
			DateTimeFormat = new DateTimeFormatInfo()
			{
				ShortDatePattern = formatString,
				ShortTimePattern = formatString,
				FullDateTimePattern = formatString
			};
		}
	}

	/// <summary>
	/// Returns this instance for any requested type.
	/// </summary>
	public object GetFormat(Type formatType)
	{
		return this;
	}

	/// <summary>
	/// Null and DBNull give null. Dates use "d" and date-times use "F", which resolve to the parsed
	/// pattern or the defaults. Other non-numeric contents go through the text template when there
	/// is one, and values that are not IContent just use ToString.
	/// </summary>
	public string Format(object arg)
	{
		if (arg != null && arg is not DBNull)
		{
			if (arg is IContent cnt)
			{
				if (cnt is Date date)
				{
					return date.ToString("d", DateTimeFormat ?? DefaultDateFormat);
				}
				if (cnt is ContentDateTime dateTime)
				{
					return dateTime.Value.ToString("F", DateTimeFormat ?? DefaultDateFormat);
				}
				if (cnt is ContentInt val)
				{
					return FormatInt(val.Value);
				}
				if (cnt is ContentLong val1)
				{
					return FormatLong(val1.Value);
				}
				if (cnt is ContentDouble val2)
				{
					return val2.ToDouble() is double d ? FormatDouble(d) : null;
				}
				return TextFormat is null ? cnt.ToString() : string.Format(TextFormat, cnt.ToString());
			}
			return arg.ToString();
		}
		return null;
	}

	/// <summary>
	/// Two nulls are equal through ReferenceEquals; one null alone is not equal.
	/// </summary>
	public static bool Equals(ContentFormatter cf1, ContentFormatter cf2) => 
        ReferenceEquals(cf1, cf2) || !(cf1 is null || cf2 is null) && string.Equals(cf1.FormatString, cf2.FormatString);

	public override string ToString() => FormatString;

	public override bool Equals(object obj) => 
        ReferenceEquals(this, obj) || obj is ContentFormatter cf && string.Equals(FormatString, cf.FormatString);

	/// <summary>
	/// Empty and null strings hash to 0, consistent with equality on FormatString.
	/// </summary>
	public override int GetHashCode() => string.IsNullOrEmpty(FormatString) ? 0 : FormatString.GetHashCode();

	/// <summary>
	/// Non-numeric formats go out as given, stars and '@' included. With ';' in the string, three
	/// sections plus a text section "@" are emitted even if only two were written; the third then
	/// repeats the first.
	/// </summary>
	internal string ExcelFormatString()
	{
		if (NumberFormat == null)
		{
			return FormatString;
		}
		if (FormatString.Contains(';'))
		{
			return string.Concat(NumberFormat[0].ExcelFormatString(), ";", NumberFormat[1].ExcelFormatString(), ";", NumberFormat[2].ExcelFormatString(), ";@");
		}
		else
		{
			return NumberFormat[0].ExcelFormatString();
		}
	}

	private string FormatInt(int value)
	{
		if (NumberFormat == null)
		{
			return value.ToString("N", DefaultIntFormat);
		}
		string result;
		// The sign picks the section. The negative section gets the magnitude because its template
		// carries any minus or brackets. Example: "#,##0.00;(#,##0.00)" with -1234 gives
		// "(1,234.00)".
		switch (value.CompareTo(0))
		{
			case 1:
				result = NumberFormat[0].Format(value);
				break;

			case -1:
				result = NumberFormat[1].Format(-value);
				break;

			default:
				result = NumberFormat[2].Format(0);
				break;
		}
		return result;
	}

	private string FormatLong(long value)
	{
		if (NumberFormat == null)
		{
			return value.ToString("N", DefaultIntFormat);
		}
		string result;
		switch (value.CompareTo(0))
		{
			case 1:
				result = NumberFormat[0].Format(value);
				break;

			case -1:
				result = NumberFormat[1].Format(-value);
				break;

			default:
				result = NumberFormat[2].Format(0);
				break;
		}
		return result;
	}

	/// <summary>
	/// NaN matches none of the comparisons, so with a numeric format it returns null.
	/// </summary>
	private string FormatDouble(double value)
	{
		if (NumberFormat == null)
		{
			return value.ToString("N", DefaultDoubleFormat);
		}
		else if (value > 0)
		{
			return NumberFormat[0].Format(value);
		}
		else if (value < 0)
		{
			return NumberFormat[1].Format(-value);
		}
		else if (value == 0)
		{
			return NumberFormat[2].Format(0);
		}
		return null;
	}

	/// <summary>
	/// Represents one format section. NumberString is the section's literal prefix and suffix
	/// around a {0} placeholder, NumberFormatInfo holds the group and decimal settings parsed from
	/// the digit part, and NumberFactor scales doubles for percent or basis points.
	/// </summary>
	private class NumberFormatClass
	{
		internal readonly NumberFormatInfo NumberFormatInfo;
		internal readonly string NumberString;
		internal readonly double NumberFactor;

		private NumberFormatClass(NumberFormatClass other, bool addMinus)
		{
			// The clone keeps the negated copy's settings apart from the original's.
			NumberFormatInfo = (NumberFormatInfo)other.NumberFormatInfo.Clone();
			NumberString = addMinus ? other.NumberString.Replace("{0}", "-{0}") : other.NumberString;
			NumberFactor = other.NumberFactor;
		}

		internal NumberFormatClass(string s)
		{
			// The section must contain at least one '0' or '#', since both scans rely on finding
			// one.
			int start = 0;
			int end = s.Length - 1;
			while (s[start] != '0' && s[start] != '#')
			{
				start++;
			}
			while (s[end] != '0' && s[end] != '#')
			{
				end--;
			}
			end++; // i.e, s.Length - 1 - end + 1 == s.Length - end
			// Example: "(#,##0.00)" gives start 1 and end 9, so NumberString is "({0})" and the
			// digit part is "#,##0.00".
			NumberString = s[..start] + "{0}" + s[end..];

			// handling percent
			if (NumberString.Contains("%%"))
			{
				// "%%" shows as "bp" and scales by 10000, so 0.0125 under "0.00%%" becomes
				// "125.00bp"; a single '%' scales by 100.
				NumberString = NumberString.Replace("%%", "bp");
				NumberFactor = 10000;
			}
			else if (NumberString.Contains('%'))
			{
				NumberFactor = 100;
			}
			else
			{
				NumberFactor = 1;
			}

			NumberFormatInfo = new NumberFormatInfo();
			ParseNumberFormatInfo(s[start..end]);
		}

		public static NumberFormatClass operator - (NumberFormatClass other)
		{
			return new NumberFormatClass(other, true);
		}
		
		/// <summary>
		/// The integer overloads apply no NumberFactor; only doubles are scaled.
		/// </summary>
		internal string Format(int i) => string.Format(NumberString, i.ToString("N", NumberFormatInfo));
		
		internal string Format(long l) => string.Format(NumberString, l.ToString("N", NumberFormatInfo));
		
		internal string Format(double x)
		{
			x *= NumberFactor;
			return string.Format(NumberString, x.ToString("N", NumberFormatInfo));
		}

		private void ParseNumberFormatInfo(string s)
		{
			ParseGrouping(s);
			ParseDecimals(s);
		}

		/// <summary>
		/// A grouping character is a non-digit with '#' on both sides. The group size is the count
		/// of '0' or '#' after it, up to the next non-digit, so "#,##0.00" gives ',' and 3. If none
		/// is found, grouping is off.
		/// </summary>
		private void ParseGrouping(string s)
		{
			for (int i = 1; i < s.Length - 1; i++)
			{
				if (s[i-1] == '#' && s[i+1] == '#' && s[i] != '#' && s[i] != '0')
				{
					NumberFormatInfo.NumberGroupSeparator = s[i].ToString();
					int j;
					for (j = i + 1; j < s.Length; j++)
					{
						if (s[j] != '#' && s[j] != '0')
						{
							break;
						}
					}
					NumberFormatInfo.NumberGroupSizes = [j-i-1];
					return;
				}
			}
			NumberFormatInfo.NumberGroupSeparator = "";
			NumberFormatInfo.NumberGroupSizes = new int[1];
		}

		/// <summary>
		/// Scanning from the right, the decimal separator is a non-digit between two digit
		/// placeholders that are not both '#', which keeps "#,#" grouping apart from "0.0". A
		/// leading separator as in ".00" is the fallback. Only '0' placeholders after it count as
		/// decimals, so "0.0#" gives one digit.
		/// </summary>
		private void ParseDecimals(string s)
		{
			int i = s.Length - 2;
			bool has_decimal_digits = false;
			NumberFormatInfo.NumberDecimalDigits = 0;
			for (; i > 0; i--)
			{
				if (s[i] != '#' && s[i] != '0' && (s[i-1] == '#' || s[i-1] == '0') && (s[i+1] == '#' || s[i+1] == '0'))
				{
					if (s[i-1] != '#' || s[i+1] != '#')
					{
						NumberFormatInfo.NumberDecimalSeparator = s[i].ToString();
						has_decimal_digits = true;
						break;
					}
				}
			}
			if (!has_decimal_digits && s.Length > 1 && s[0] != '#' && s[0] != '0' && (s[1] == '#' || s[1] == '0'))
			{
				NumberFormatInfo.NumberDecimalSeparator = s[0].ToString();
				has_decimal_digits = true;
			}
			if (has_decimal_digits)
			{
				for (i++; i < s.Length; i++)
				{
					if (s[i] == '0')
					{
						NumberFormatInfo.NumberDecimalDigits++;
					}
				}
			}
		}

		/// <summary>
		/// Excel codes use ',' and '.' whatever separators were parsed, so "# ###,00" maps to
		/// "#,##0.00". Prefix, suffix and the basis-point factor are not carried over; only the
		/// factor 100 adds '%'.
		/// </summary>
		internal string ExcelFormatString()
		{
			var sb = new StringBuilder();
			if (NumberFormatInfo.NumberGroupSizes.Length != 0 && NumberFormatInfo.NumberGroupSizes[0] > 0)
			{
				sb.Append('#');
				sb.Append(',');
				sb.Append('#', NumberFormatInfo.NumberGroupSizes[0]);
				// Drops one '#' so the last placeholder is '0': a group size of 3 gives "#,##0".
				sb.Length--;
				sb.Append('0');
			}
            else
            {
				sb.Append('0');
            }
			if (NumberFormatInfo.NumberDecimalDigits > 0)
			{
				sb.Append('.');
				sb.Append('0', NumberFormatInfo.NumberDecimalDigits);
			}
			if (NumberFactor == 100)
			{
				sb.Append('%');
			}
			return sb.ToString();
		}
	}
}
