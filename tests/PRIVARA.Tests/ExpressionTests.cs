/*
 * Parses expression text into an Expression and evaluates it against one trade line, which Row
 * builds fresh for every call, then compares the boxed result with the expected value. Row sets
 * the global reference date before it builds the line, and @REFDATE reads that global. Two tests
 * go through XML: one saves a formula column and reads it back, the other loads a report over a
 * test database and checks its formula columns on trade lines and on the root node. The last test
 * adds a TraceListener to capture the message that a failed parse writes.
 */
using System.Diagnostics;
using System.Xml;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Reporting;

namespace PRIVARA.Tests;

// The expression language of report columns and conditions (Expression, Parser.ParseExpression, the operators and
// functions), evaluated against a trade line that the report code builds: a DataLineItem of a ReportData.
[Collection("PRIVARA")]
public class ExpressionTests
{
	// Notional 1e6, Currency EUR, Rating AA-, Maturity 31.12.2026 (a Date: Excel 46387), NPV -2500.5, B empty;
	// the reference date is 31.12.2025 (Excel 46022).
	private static DataLineItem Row()
	{
		// Other tests in the collection change this global, so every Row call sets it again before
		// @REFDATE is read.
		PRIVARAGlobalSettings.ReferenceDate = new Date(2025, 12, 31);
		var data = new ReportData();
		var line = new DataLineItem(data.LineItemCapacity, new CashTrade());
		// data.Add registers a key with its content type and returns the index that the line is
		// written at; each value's type matches the declared ContentType.
		line[data.Add(Key.New("Notional"), ContentType.Double)] = new ContentDouble(1e6);
		line[data.Add(Key.New("Currency"), ContentType.Text)] = UniqueString.New("EUR");
		line[data.Add(Key.New("Rating"), ContentType.Text)] = UniqueString.New("AA-");
		line[data.Add(Key.New("Maturity"), ContentType.Date)] = new Date(2026, 12, 31);
		line[data.Add(Key.New("NPV"), ContentType.Double)] = new ContentDouble(-2500.5);
		// B gets a column but no value, so its slot stays unset; B IS NULL is true and COALESCE
		// passes over it.
		data.Add(Key.New("B"), ContentType.Double);
		data.ItemList.Add(line);
		// The line is added to the data's item list and linked back to its ReportData before
		// anything is evaluated on it.
		line.SetReportData(data);
		return line;
	}

	/// <summary>
	/// Every call builds a new Row, so no expression sees a line that an earlier one used.
	/// </summary>
	private static object Evaluate(string text) => new Expression(text).Evaluate(Row());

	/// <summary>
	/// Worked cases: -2 + 1e6 / 1000 * 2 = -2 + 2000 = 1998, so * and / bind tighter than + and the
	/// leading minus applies to 2 only; (46387 - 46022) / 365 = 365 / 365 = 1.0; true XOR true is
	/// false; 'a%' matches 'AA-', so LIKE ignores case.
	/// </summary>
	[Theory]
	[InlineData("-2 + [Notional] / 1000 * 2", 1998.0)]
	[InlineData("2 * -NPV", 5001.0)]
	[InlineData("ROUND((Maturity - @REFDATE) / 365, 2)", 1.0)]
	[InlineData("Currency = 'EUR' AND Notional >= 500000 AND NPV <> 0", true)]
	[InlineData("Currency = 'USD' OR NOT NPV > 0", true)]
	[InlineData("NPV < 0 XOR Notional > 0", false)]
	[InlineData("Maturity IN (46022, 46387) AND Maturity NOT IN (46023)", true)]
	[InlineData("Rating LIKE 'a%' AND Rating NOT LIKE '%+'", true)]
	[InlineData("NPV BETWEEN -3000 AND 0 AND Currency = 'EUR'", true)]
	[InlineData("B IS NULL AND Currency IS NOT NULL", true)]
	[InlineData("CASE WHEN NPV < 0 THEN 'loss' ELSE 'gain' END", "loss")]
	[InlineData("1 + CASE Maturity WHEN 46387 THEN CASE WHEN NPV > 0 THEN 20 ELSE 10 END ELSE 0 END", 11.0)]
	[InlineData("1 + CAST('2' AS INT)", 3.0)]
	[InlineData("CAST(Notional AS TEXT)", "1000000")]
	[InlineData("CAST(Notional + 1 AS TEXT)", "1000001")]
	[InlineData("CAST('2026-12-31' AS DATE) = Maturity", true)]
	public void EachOperatorFamilyEvaluatesAgainstATradeLine(string text, object expected)
	{
		// Assert.Equal on two objects compares by Equals, so the runtime type must match: the
		// nested CASE gives 1 + 10 = 11.0 as a double, not the int 11, because Maturity matches
		// 46387 and NPV > 0 is false.
		Assert.Equal(expected, Evaluate(text));
	}

	[Fact]
	public void TextFunctions()
	{
		Assert.Equal("EUR-AA-", Evaluate("CONCAT(Currency, '-', Rating)"));
		// LEN('EUR') is 3, and SUBSTR from position 3 gives 'R', so positions count from 1. INSTR
		// likewise finds the '-' of 'AA-' at 3 and returns an int.
		Assert.Equal("R", Evaluate("SUBSTR(Currency, LEN(Currency))"));
		Assert.Equal(3, Evaluate("INSTR(Rating, '-')"));
		// REPLACE runs first and turns 'AA-' into 'AA+'; LOWER then gives 'aa+'.
		Assert.Equal("aa+", Evaluate("LOWER(REPLACE(Rating, '-', '+'))"));
		Assert.Equal("UR", Evaluate("SUBSTR(Currency, 2, 10)"));   // a length past the end gives the rest
		Assert.Equal("EUR", Evaluate("REPLACE(Currency, '', '+')"));   // nothing to replace
		Assert.Equal("x", Evaluate("TRIM('  x ')"));
	}

	[Fact]
	public void NumberFunctions()
	{
		Assert.Equal(2500.5, Evaluate("ABS(NPV)"));
		Assert.Equal(1024.0, Evaluate("POW(2, 10)"));
		// MAX passes over the NULL argument: the largest of 3 and 1 is 3.
		Assert.Equal(3.0, Evaluate("MAX(SQRT(9), 1, NULL)"));
		// The text is read with '.' as the thousands separator and ',' as the decimal separator.
		Assert.Equal(1234.56, Evaluate("NUMBER('1.234,56')"));
		Assert.Equal(1e6, Evaluate("COALESCE(B, Notional, 0)"));
		// NPV - NPV is 0, and the division by zero yields null rather than infinity or an
		// exception.
		Assert.Null(Evaluate("Notional / (NPV - NPV)"));
	}

	[Fact]
	public void DateFunctions()
	{
		// 31.12.2026 plus 3M lands in March 2027, a month of 31 days, so YEAR gives 2027 and MONTH
		// gives 3, both as ints.
		Assert.Equal(2027, Evaluate("YEAR(ADDTENOR(Maturity, '3M'))"));
		Assert.Equal(3, Evaluate("MONTH(ADDTENOR(Maturity, '3M'))"));
		// DAY also takes a date given as ISO text.
		Assert.Equal(31, Evaluate("DAY('2026-12-31')"));
	}

	// A formula column writes its expression into the report XML and reads it back when the report is opened.
	[Fact]
	public void FormulaColumnSavedAndParsedAgainKeepsItsValue()
	{
		var row = Row();
		var column = new FormulaReportingColumn();
		// The XML escapes < as &lt;, and '' stands for one quote inside a text literal. Notional -
		// (NPV + 1e6) = 1e6 - 997499.5 = 2500.5, which is below 3000, and Maturity cast to a date
		// equals 46387, so IIF returns it's up.
		column.FromXML(XMLFile.Parse("<FormulaColumn name=\"Trend\" agg=\"FORMULA\" visible=\"True\">"
			+ "IIF(Notional - (NPV + 1000000) &lt; 3000 AND CAST(Maturity AS DATE) = 46387, 'it''s up', 'down')</FormulaColumn>"));
		Assert.Equal("it's up", column.Formula.Evaluate(row));

		var xml = new XMLBuilder();
		// ToXML has to escape the < and the quote again; otherwise the text would not parse back
		// to the same formula.
		column.ToXML(xml);
		var again = new FormulaReportingColumn();
		again.FromXML(XMLFile.Parse(xml.ToString()));

		// A failed parse would leave IsEmpty true, so this shows that the reparse succeeded.
		Assert.False(again.Formula.IsEmpty);
		Assert.Equal(column.Formula.ToString(), again.Formula.ToString());
		Assert.Equal("it's up", again.Formula.Evaluate(row));
	}

	// A saved report as Reports > <report> loads it: the engine's condition picks the trades, a formula column computes
	// each trade's value and is summed on the nodes, a FORMULA column is evaluated on each node line (with @Level).
	[Fact]
	public void FormulaColumnsOfAReportShowWhatTheirExpressionsCompute()
	{
		using var test = new TestDatabase();
		test.Open("expression", "BANK");
		var refDate = new Date(2026, 12, 31);
		PRIVARAGlobalSettings.ReferenceDate = refDate;
		int id = 0;
		foreach (var (currency, amount) in new[] { ("EUR", 500), ("USD", 300), ("USD", 700) })
		{
			id++;
			// Each trade links three tables: id in BUS_TRADE_ID, a BUS_TRADE row with
			// TRADE_DATE_ID 100 + id, and a BUS_CASH row keyed by that same 101, 102 or 103.
			foreach (string sql in new[] { $"INSERT INTO BUS_TRADE_ID (PRIVARA_ID, SYSTEM_ID, TRADE_ID) VALUES ({id}, 'TEST', 'T{id}')",
				$"INSERT INTO BUS_TRADE (TRADE_DATE_ID, PRIVARA_ID, DATE, TRADE_TYPE) VALUES ({100 + id}, {id}, {refDate.ExcelDate}, 'Cash')",
				$"INSERT INTO BUS_CASH VALUES ({100 + id}, 'Cash', '{currency}', {amount})" })
			{
				using Command command = PRIVARAGlobalSettings.PrimaryDatabase!.CreateCommand(sql);
				command.ExecuteNonQuery();
			}
		}
		var report = new ReportConfiguration();
		// EUR 500 passes on currency and USD 300 passes on Notional < 400; USD 700 fails both, so
		// two trades remain.
		report.FromXML(XMLFile.Parse("<Report name=\"Formulas\" currency=\"EUR\"><Engine><Trade/><Condition>Currency = 'EUR' OR Notional &lt; 400</Condition></Engine><Columns>"
			+ "<SimpleColumn key=\"Notional\" agg=\"SUM\" visible=\"True\"/>"
			+ "<FormulaColumn name=\"Twice\" agg=\"SUM\" visible=\"True\">[Notional] * 2 - 1</FormulaColumn>"
			+ "<FormulaColumn name=\"Half\" agg=\"FORMULA\" visible=\"True\">CASE WHEN @Level = 0 THEN [Twice] / 2 ELSE -1 END</FormulaColumn></Columns></Report>"));

		ReportData data = report.ProvideData();
		ReportNode root = ReportNode.CreateRootNode(data, report);

		// A column has one index into trade lines (DataIndex) and another into node lines
		// (NodeIndex).
		ReportingColumn twice = report.ColumnCollection[2], half = report.ColumnCollection[3];
		// Twice per trade is 500 * 2 - 1 = 999 and 300 * 2 - 1 = 599; the order of the lines is
		// not fixed, hence the sort.
		Assert.Equal(new object[] { 599.0, 999.0 }, data.ItemList.Select(line => line[twice.DataIndex].ExpressionValue).OrderBy(v => v));
		// SUM adds the trade values, 999 + 599 = 1598, rather than evaluating the formula on the
		// summed notional (2 * 800 - 1 = 1599).
		Assert.Equal(1598.0, root.NodeLineItem[twice.NodeIndex].ExpressionValue);
		// agg FORMULA evaluates on the node line itself; the root is at @Level 0, so the result is
		// 1598 / 2 = 799.
		Assert.Equal(799.0, root.NodeLineItem[half.NodeIndex].ExpressionValue);
	}

	[Fact]
	public void TextThatDoesNotParseReportsErrorExpressionParsing()
	{
		var messages = new Messages();
		// Parse errors are reported through Trace. Trace.Listeners is process-wide, so the finally
		// block removes the listener, or it would keep collecting in later tests.
		Trace.Listeners.Add(messages);
		try
		{
			var expression = new Expression("[Notional] * (2 +");
			// A failed parse leaves an empty expression that evaluates to null but still returns
			// its source text from ToString.
			Assert.True(expression.IsEmpty);
			Assert.Null(expression.Evaluate(Row()));
			Assert.Equal("[Notional] * (2 +", expression.ToString());

			// UPPER yields text, and + needs a number on both sides, so the expression is rejected
			// and the message names the whole expression.
			Assert.True(new Expression("UPPER(Currency) + 1").IsEmpty);
			Assert.Contains(messages.Lines, m => m.Contains("UPPER(Currency) + 1") && m.Contains("Numerical Expression expected"));
		}
		finally
		{
			Trace.Listeners.Remove(messages);
		}
	}

	/// <summary>
	/// Stores each Write and WriteLine message as its own entry, so the test can search the entries
	/// for text.
	/// </summary>
	private sealed class Messages : TraceListener
	{
		internal readonly List<string> Lines = [];
		public override void Write(string message) => Lines.Add(message);
		public override void WriteLine(string message) => Lines.Add(message);
	}
}
