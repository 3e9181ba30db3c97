using System.Reflection;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Jobs;
using PRIVARA.PRIVARAForms;
using PRIVARA.Reporting;
using Sheet = DocumentFormat.OpenXml.Spreadsheet;

namespace PRIVARA.Tests;

// Reports behind the licence check: the report configuration and its tab page as Reports > Positions and
// Reports > <report> create them, on a fresh SQLite database made by the program's Database class and its initial package.
[Collection("PRIVARA")]
public class ReportTests : IDisposable
{
	static readonly Date RefDate = new Date(2026, 12, 31);
	readonly TestDatabase test = new();
	readonly Database db;

	public ReportTests()
	{
		db = test.Open("report", "BANK");
		PRIVARAGlobalSettings.ReferenceDate = RefDate;
	}

	public void Dispose()
	{
		MainFormField.SetValue(null, null);
		test.Dispose();
	}

	int Insert(string sql, params object[] values)
	{
		using Command command = db.CreateCommand(sql);
		for (int i = 0; i < values.Length; i++)
		{
			switch (values[i])
			{
				case string s: command.CreateAndAddParameter(ContentType.Text, "@P" + i).Set(s); break;
				case double d: command.CreateAndAddParameter(ContentType.Double, "@P" + i).Set(d); break;
				case int n: command.CreateAndAddParameter(ContentType.Int, "@P" + i).Set(n); break;
				case Date date: command.CreateAndAddParameter(ContentType.Date, "@P" + i).Set(date); break;
			}
		}
		command.ExecuteNonQuery(out int id);
		return id;
	}

	// A deposit (money market trade, ACT/360) held on the given dates, by default the reference date; returns its first TRADE_DATE_ID.
	int AddDeposit(string tradeId, string desk, double notional, double rate, Date start, Date end, params Date[] dates)
	{
		int privaraId = Insert("INSERT INTO BUS_TRADE_ID (SYSTEM_ID, FUND_ID, PORTFOLIO_ID, ASSET_ID, TRADE_ID) VALUES (@P0, @P1, @P2, @P3, @P4)",
			"MM", "FUND", desk, tradeId, tradeId);
		Insert("INSERT INTO BUS_MONEYMARKET (DETAIL_ID, NAME, CURRENCY, NOTIONAL, START_DATE, END_DATE, PAY_DATE, RATE, DAY_COUNT, CALENDAR) VALUES (@P0, @P1, @P2, @P3, @P4, @P5, @P6, @P7, @P8, @P9)",
			privaraId, tradeId, "EUR", notional, start, end, end, rate, "ACT/360", "");
		int tradeDateId = 0;
		foreach (Date date in dates.Length > 0 ? dates : new[] { RefDate })
		{
			int id = Insert("INSERT INTO BUS_TRADE (PRIVARA_ID, DATE, TRADE_TYPE, TRADE_DETAIL_ID, DRILLDOWN) VALUES (@P0, @P1, @P2, @P3, @P4)",
				privaraId, date, "MoneyMarket", privaraId, "{\"Desk\":\"" + (date == RefDate ? desk : "OLD") + "\"}");
			if (tradeDateId == 0)
				tradeDateId = id;
		}
		return tradeDateId;
	}

	static ReportConfiguration Configuration(string xml)
	{
		var configuration = new ReportConfiguration();
		configuration.FromXML(xml);
		return configuration;
	}

	// four deposits: desk A 1m @ 2% and 3m @ 4%, desk B 4m @ 1%
	void AddDesks()
	{
		AddDeposit("D1", "A", 1_000_000, 0.02, RefDate, new Date(2027, 6, 30));
		AddDeposit("D2", "A", 3_000_000, 0.04, RefDate, new Date(2027, 12, 31));
		AddDeposit("D3", "B", 4_000_000, 0.01, RefDate, new Date(2028, 6, 30));
	}

	const string Columns = @"<Columns>
		<SimpleColumn name=""Nominal"" key=""Notional"" agg=""Sum""/>
		<WeightedAvgColumn name=""AvgRate""><Expression>Coupon</Expression><Weight>Notional</Weight></WeightedAvgColumn>
		<FractionColumn name=""Share"">Notional</FractionColumn>
		<FormulaColumn name=""Income"">Notional * AvgRate</FormulaColumn>
	</Columns>";

	static double Value(ReportNode node, ReportConfiguration configuration, string column)
		=> ((IContent)node[configuration.ColumnCollection.GetNodeItemIndex(Key.New(column))]).ToDouble()!.Value;

	// the report opened by the Reports menu's handler in the shown main window: its page loads the data and stays
	// selected, the table fills its rows when the messages run
	static ReportTabPage Open(PRIVARAMainForm mainForm, ReportConfiguration configuration)
	{
		typeof(PRIVARAMainForm).GetMethod("Report_Submenue_Click", BindingFlags.NonPublic | BindingFlags.Instance)!
			.Invoke(mainForm, new object[] { new ToolStripMenuItem { Tag = configuration }, EventArgs.Empty });
		Application.DoEvents();
		return (ReportTabPage)mainForm.Controls.OfType<EnhancedTabControl>().Single().SelectedTab;
	}

	// the desks' trades written and their report opened in the main window, as Reports > <report> opens it
	ReportTabPage OpenDesks(PRIVARAMainForm mainForm)
	{
		AddDesks();
		return Open(mainForm, Configuration($"<Report name=\"Desks\"><Engine><Trade/></Engine>{Columns}</Report>"));
	}

	static void Click(Form form, string text)
		=> Controls(form).OfType<System.Windows.Forms.Button>().First(b => b.Text.Replace("&", "") == text).PerformClick();

	static IEnumerable<Control> Controls(Control control)
		=> control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Controls(c)));

	static readonly FieldInfo MainFormField = typeof(PRIVARAApplication).GetField("mainForm", BindingFlags.NonPublic | BindingFlags.Static)!;

	// the main window as Main shows it: the licence (none is found) on its tab, messages in its Output tab
	PRIVARAMainForm MainForm()
	{
		typeof(PRIVARAApplication).GetProperty("License")!.SetValue(null, License.LoadLicense(test.Folder));
		var mainForm = new PRIVARAMainForm();
		MainFormField.SetValue(null, mainForm);
		mainForm.AddTabPage(new LicenseTabPage(PRIVARAApplication.License));
		mainForm.Show();
		return mainForm;
	}

	[Fact]
	public void PositionsReportShowsTradesWithTheirHGBFigures()
	{
		AddDeposit("D1", "A", 1_000_000, 0.02, RefDate, new Date(2027, 12, 31));
		int d2 = AddDeposit("D2", "B", 3_000_000, 0.04, RefDate, new Date(2027, 12, 31));
		Insert("INSERT INTO BUS_HGB_FIGURE (TRADE_DATE_ID, HGB_CURRENCY, HGB_CATEGORY, HGB_BOOK_VALUE) VALUES (@P0, @P1, @P2, @P3)", d2, "USD", "Kundeneinlagen", -5.0);

		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = Open(mainForm, ReportConfiguration.DefaultTradeReport());

		// the booked USD figure and the default EUR figure of D2 each have a line
		ReportData data = page.ReportData;
		Assert.Equal(3, data.ItemList.Count);
		int currency = data.GetDataIndex(StaticDataEnum.HGBCurrency.ToKey()), bookValue = data.GetDataIndex(StaticDataEnum.HGBBuchwert.ToKey());
		Assert.Equal(new[] { "EUR", "EUR", "USD" }, data.ItemList.Select(i => i[currency].ToString()).OrderBy(c => c));
		Assert.Equal(1_000_000 + 3_000_000 - 5.0, data.ItemList.Sum(i => i[bookValue].ToDouble()!.Value));
		Assert.Equal("Kundeneinlagen", data.ItemList.Single(i => i[currency].ToString() == "USD")[data.GetDataIndex(StaticDataEnum.HGBCustomCategory.ToKey())].ToString());

		// one row: the root, labelled by the report
		Assert.Equal(1, page.ReportTable.RowCount);
		Assert.Same(page.ReportTable.Root, page.ReportTable[0]);
		// a second report in the same session
		Assert.Equal(3, Open(mainForm, ReportConfiguration.DefaultTradeReport()).ReportData.ItemList.Count);
	}

	[Fact]
	public void ColumnTotalsAreTheHandWorkedNumbers()
	{
		AddDesks();
		ReportConfiguration configuration = Configuration("<Report name=\"Desks\"><Engine><Trade/></Engine><ReportStructure name=\"Bank\">"
			+ $"<ReportLevel name=\"Desk A\"><Condition>Desk = 'A'</Condition></ReportLevel><ReportLevel name=\"Others\"/></ReportStructure>{Columns}</Report>");
		ReportData data = configuration.ProvideData();
		ReportNode root = ReportNode.CreateRootNode(data, configuration);
		Assert.Equal("Bank", root.Text);

		Assert.Equal(8_000_000, Value(root, configuration, "Notional"));
		Assert.Equal(180_000 / 8e6, Value(root, configuration, "AvgRate"), 12);   // (1m*2% + 3m*4% + 4m*1%) / 8m
		Assert.Equal(1.0, Value(root, configuration, "Share"), 12);
		Assert.Equal(180_000, Value(root, configuration, "Income"), 6);

		// the report structure's levels are the root's children
		Assert.Equal(new[] { "Desk A", "Others" }, root.Children.Select(c => c.Text));
		ReportNode deskA = root.Children[0];
		Assert.Equal(4_000_000, Value(deskA, configuration, "Notional"));
		Assert.Equal(140_000 / 4e6, Value(deskA, configuration, "AvgRate"), 12);
		Assert.Equal(0.5, Value(deskA, configuration, "Share"), 12);
		Assert.Equal(140_000, Value(deskA, configuration, "Income"), 6);
	}

	[Fact]
	public void NIIReportSpreadsTheInterestOverTheYears()
	{
		AddDeposit("D4", "A", 1_000_000, 0.03, RefDate, new Date(2028, 12, 31));          // ends on a grid date
		AddDeposit("D5", "B", 2_000_000, 0.02, new Date(2027, 6, 30), new Date(2028, 6, 30)); // starts inside the first year
		AddDeposit("D6", "B", 1_000_000, 0.04, new Date(2026, 10, 31), new Date(2027, 3, 31)); // started before the reference date
		ReportConfiguration configuration = Configuration("<Report name=\"NII\"><Engine><Trade/><HGB/><NII grid=\"Annually\"/></Engine>"
			+ "<Columns><SimpleColumn key=\"NII_Interest\" agg=\"Sum\"/></Columns></Report>");

		ReportData data = configuration.ProvideData();
		ReportNode root = ReportNode.CreateRootNode(data, configuration);
		root.Expand(StaticDataEnum.NII_Year.ToKey(), data);

		// ACT/360: D4 365 and 366 days at 3% on 1m; D5 184 days in 2027 and 182 in 2028 at 2% on 2m; D6 90 days from the reference date at 4% on 1m
		double year2027 = 1e6 * 0.03 * 365 / 360 + 2e6 * 0.02 * 184 / 360 + 1e6 * 0.04 * 90 / 360, year2028 = 1e6 * 0.03 * 366 / 360 + 2e6 * 0.02 * 182 / 360;
		Assert.Equal(year2027, Value(root.Children.Single(c => c.Text == "2027"), configuration, "NII_Interest"), 6);
		Assert.Equal(year2028, Value(root.Children.Single(c => c.Text == "2028"), configuration, "NII_Interest"), 6);
		Assert.Equal(year2027 + year2028, Value(root, configuration, "NII_Interest"), 6);
	}

	[Fact]
	public void CollapseAndExpandOfANodeAreUndoneAndTheTableIsExportedToCSVAndExcel()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenDesks(mainForm);
		ReportTable table = page.ReportTable;
		Assert.Equal(1, table.RowCount);

		page.Execute(new ReportCommandExpand(table.Root, 0, Key.New("Desk")));
		Assert.Equal(new[] { "A", "B" }, Enumerable.Range(1, table.RowCount - 1).Select(r => table[r].Text));
		page.Execute(new ReportCommandCollapse(table.Root, 0));
		Assert.Equal(1, table.RowCount);

		page.HandleCommand(ToolStripCommandEnum.Undo);
		Assert.Equal(3, table.RowCount);
		page.HandleCommand(ToolStripCommandEnum.Undo);
		Assert.Equal(1, table.RowCount);
		page.HandleCommand(ToolStripCommandEnum.Redo);
		Assert.Equal(3, table.RowCount);

		// Export (Ctrl+T) asks for the file in WinForms' Save As dialog
		string csv = Path.Combine(test.Folder, "report.csv");
		TestDialogs.WithDialog(() => page.HandleCommand(ToolStripCommandEnum.Export), f => f.Text == "Save As", dialog =>
		{
			Controls(dialog).OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.SelectedIndex < 0).Text = csv;
			Click(dialog, "Save");
		});
		Assert.Equal(new[] { "Desks as of 2026-12-31 in [EUR]\tNominal\tAvgRate\tShare\tIncome", "Total\t8000000\t0.0225\t1\t180000",
			"    A\t4000000\t0.035\t0.5\t140000", "    B\t4000000\t0.01\t0.5\t40000" }, File.ReadAllLines(csv));

		// Excel (Ctrl+E) writes the workbook into the root directory and says where
		TestDialogs.WithDialog(() => page.HandleCommand(ToolStripCommandEnum.Excel), f => f is Dialog, dialog => Click(dialog, "OK"));
		using (var excel = System.IO.Compression.ZipFile.OpenRead(Path.Combine(test.Folder, "2026_12_31_Desks.xlsx")))
		using (var sheet = new StreamReader(excel.GetEntry("xl/worksheets/sheet1.xml")!.Open()))
			Assert.Contains("140000", sheet.ReadToEnd());
	}

	[Fact]
	public void PrintShowsThePrintDialogAndLaysOutTheHeaderAndEveryRowPageByPage()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenDesks(mainForm);
		page.Execute(new ReportCommandExpand(page.ReportTable.Root, 0, Key.New("Desk")));
		// the tool bar's Print (Ctrl+P) asks for the printer in the print dialog
		TestDialogs.WithDialog(() => typeof(PRIVARAMainForm).GetMethod("HandleToolStripCommand", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(mainForm, new object[] { ToolStripCommandEnum.Print }),
			f => f.Text == "Print", dialog => dialog.Close());

		// the pages that the report's print handlers draw, two lines a page: every line of the report on them in turn
		void Handle(string name, EventArgs e) => typeof(ReportTabPage).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, new object[] { null!, e });
		FieldInfo remaining = typeof(ReportTabPage).GetField("stringToPrint", BindingFlags.NonPublic | BindingFlags.Instance)!;
		Handle("OnBeginPrint", new System.Drawing.Printing.PrintEventArgs());
		using var bitmap = new Bitmap(800, 800);
		using Graphics graphics = Graphics.FromImage(bitmap);
		var pages = new List<string>();
		var pageArgs = new System.Drawing.Printing.PrintPageEventArgs(graphics, new Rectangle(0, 0, 800, (int)(2.5 * page.ReportTable.Font.GetHeight(graphics))), new Rectangle(0, 0, 800, 800), null!) { HasMorePages = true };
		for (string before = (string)remaining.GetValue(page); pageArgs.HasMorePages; before = (string)remaining.GetValue(page))
		{
			Handle("OnPrintPage", pageArgs);
			pages.Add(before.Substring(0, before.Length - ((string)remaining.GetValue(page)).Length));
		}
		string Row(string tree, int row) => tree + string.Concat(Enumerable.Range(1, 4).Select(c => "\t" + page.ReportTable[c, row].FormattedValue)) + Environment.NewLine;
		Assert.Equal(new[] { "PRIVARA-Desks" + Environment.NewLine + Environment.NewLine,
			"Desks as of 2026-12-31 in [EUR]\tNominal\tAvgRate\tShare\tIncome" + Environment.NewLine + Row("Total", 0), Row("    A", 1) + Row("    B", 2) }, pages);
		Assert.Equal("4 000 000,00", page.ReportTable[1, 1].FormattedValue);
	}

	// the desks' report with a level style for the desks, bold italic blue on yellow, expanded by desk
	ReportTabPage OpenStyledDesks(PRIVARAMainForm mainForm)
	{
		AddDesks();
		ReportTabPage page = Open(mainForm, Configuration("<Report name=\"Styled\"><Engine><Trade/></Engine>"
			+ "<Style><LevelStyle/><LevelStyle bold=\"True\" italic=\"True\" color=\"#0000FF\" backcolor=\"#FFFF00\"/></Style>"
			+ "<Columns><SimpleColumn name=\"Nominal\" key=\"Notional\" agg=\"Sum\" format=\"#.###,00\"/></Columns></Report>"));
		page.Execute(new ReportCommandExpand(page.ReportTable.Root, 0, Key.New("Desk")));
		return page;
	}

	[Fact]
	public void AReportsLevelStylesReachItsExcelWorkbook()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenStyledDesks(mainForm);
		TestDialogs.WithDialog(() => page.HandleCommand(ToolStripCommandEnum.Excel), f => f is Dialog, dialog => Click(dialog, "OK"));

		using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(Path.Combine(test.Folder, "2026_12_31_Styled.xlsx"), false);
		var stylesheet = document.WorkbookPart!.WorkbookStylesPart!.Stylesheet;
		var cells = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Sheet.Cell>().ToList();
		Sheet.CellFormat Format(string reference)
			=> (Sheet.CellFormat)stylesheet.CellFormats!.ElementAt((int)cells.Single(c => c.CellReference == reference).StyleIndex!.Value);
		Sheet.Font Font(string reference) => (Sheet.Font)stylesheet.Fonts!.ElementAt((int)Format(reference).FontId!.Value);
		string BackColor(string reference) => ((Sheet.Fill)stylesheet.Fills!.ElementAt((int)Format(reference).FillId!.Value)).PatternFill!.ForegroundColor!.Rgb!;

		// the desks' rows (level 1) are bold, blue on yellow; the total (level 0) keeps the plain font; the number format stays
		foreach (string reference in new[] { "A3", "B3", "B4" })
		{
			Assert.NotNull(Font(reference).GetFirstChild<Sheet.Bold>());
			Assert.Equal("FF0000FF", Font(reference).Color!.Rgb!.Value);
			Assert.Equal("FFFFFF00", BackColor(reference));
		}
		Assert.Null(Font("B2").GetFirstChild<Sheet.Bold>());
		Assert.True(Format("B3").NumberFormatId!.Value > 163);
		Assert.Equal(1u, Format("A3").Alignment!.Indent!.Value);
		Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document).Select(error => error.Description));
	}

	// a limit's own colour reaches the workbook as an ARGB value, as the other colours do
	[Fact]
	public void ALimitsColourReachesItsExcelWorkbook()
	{
		AddDesks();
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = Open(mainForm, Configuration("<Report name=\"Limits\"><Engine><Trade/></Engine><Columns><SimpleColumn key=\"Notional\" agg=\"Sum\"/>"
			+ "<LimitColumn name=\"Size\"><OK comment=\"fine\" color=\"#0000FF\">Notional &lt;= 9000000</OK><Error comment=\"too big\"/></LimitColumn></Columns></Report>"));
		TestDialogs.WithDialog(() => page.HandleCommand(ToolStripCommandEnum.Excel), f => f is Dialog, dialog => Click(dialog, "OK"));

		using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(Path.Combine(test.Folder, "2026_12_31_Limits.xlsx"), false);
		var stylesheet = document.WorkbookPart!.WorkbookStylesPart!.Stylesheet;
		var cell = document.WorkbookPart.WorksheetParts.Single().Worksheet.Descendants<Sheet.Cell>().Single(c => c.CellReference == "C2");
		var font = (Sheet.Font)stylesheet.Fonts!.ElementAt((int)((Sheet.CellFormat)stylesheet.CellFormats!.ElementAt((int)cell.StyleIndex!.Value)).FontId!.Value);
		Assert.Equal("FF0000FF", font.Color!.Rgb!.Value);
		Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document).Select(error => error.Description));
	}

	[Fact]
	public void AStyledReportDrawsEveryValueWholeInItsLevelsFontAndColour()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenStyledDesks(mainForm);
		Application.DoEvents();
		ReportTable table = page.ReportTable;

		// desk B's value is drawn in the level's blue on its yellow
		using var bitmap = new Bitmap(table.Width, table.Height);
		table.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
		Rectangle cell = table.GetCellDisplayRectangle(1, 2, false);
		Assert.Contains(Enumerable.Range(cell.Left, cell.Width).SelectMany(x => Enumerable.Range(cell.Top, cell.Height).Select(y => bitmap.GetPixel(x, y))),
			color => color.B > 200 && color.R < 100 && color.G < 100);
		// every value, the widest included, fits its column in its row's font with the cell's padding
		for (int row = 0; row < table.RowCount; row++)
		{
			DataGridViewCellStyle style = table[1, row].InheritedStyle;
			Assert.True(TextRenderer.MeasureText((string)table[1, row].FormattedValue, style.Font).Width + style.Padding.Horizontal <= table.Columns[1].Width);
		}
	}

	static string[] GridColumns(ReportTable table)
		=> table.Columns.Cast<DataGridViewColumn>().OrderBy(c => c.DisplayIndex).Skip(1).Select(c => c.HeaderText).ToArray();

	static string[] ColumnNames(ReportConfiguration configuration)
		=> Enumerable.Range(1, configuration.ColumnCollection.Count - 1).Select(i => configuration.ColumnCollection[i].ToString()).ToArray();

	[Fact]
	public void ReorderedColumnsAreSavedAsANewReportAndReadBack()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenDesks(mainForm);

		// the user drags the header of Nominal to the right: the configuration follows the grid's order
		page.ReportTable.Columns[1].DisplayIndex = 4;
		// and adds a column of each new type from the wizard's New item menu, without filling them in
		page.HandleCommand(ToolStripCommandEnum.Wizard);
		foreach (ColumnType type in new[] { ColumnType.WeightedAvgColumn, ColumnType.FractionColumn, ColumnType.FormulaColumn, ColumnType.LimitColumn, ColumnType.EvolutionColumn, ColumnType.PartitionColumn })
			TestDialogs.WithDialog(() => typeof(WizardColumns).GetMethod("CreateNewColumn", BindingFlags.NonPublic | BindingFlags.Instance)!
				.Invoke(page.WizardWindow!.WizardColumns, new object[] { type, Point.Empty }), f => f is InputBox, box => Click(box, "OK"));
		string[] order = GridColumns(page.ReportTable);
		Assert.NotEqual("Nominal", order[0]);
		Assert.Equal(order, ColumnNames(page.CurrentConfig));
		Assert.True(page.IsEnabled(ToolStripCommandEnum.SaveDB));

		// a report that is not in the database yet asks for its name
		TestDialogs.WithDialog(() => page.HandleCommand(ToolStripCommandEnum.SaveDB), f => f is InputBox, box =>
		{
			((InputBox)box).ResultControl.Text = "Saved desks";
			Click(box, "OK");
		});
		Assert.False(page.IsEnabled(ToolStripCommandEnum.SaveDB));

		ReportConfiguration saved = ReportConfiguration.GetAvailableReports().Single(r => r.Name == "Saved desks");
		Assert.Equal(order, ColumnNames(saved));
		var written = new XMLBuilder();
		page.CurrentConfig.ColumnCollection.ToXML(written);
		var read = new XMLBuilder();
		saved.ColumnCollection.ToXML(read);
		Assert.Equal(written.ToString(), read.ToString());

		// the Export job of a plan writes the saved report
		string csv = Path.Combine(test.Folder, "job.csv");
		var job = new JobExport();
		job.FromXML(XMLFile.Parse($"<Export><Report name=\"Saved desks\"/><CSV name=\"{csv}\" header=\"True\" quoted=\"False\" append=\"False\"/></Export>"));
		Assert.Equal(0, job.Run());
		Assert.Equal(new[] { "Saved desks as of 2026-12-31 in [EUR]" }.Concat(order), File.ReadAllLines(csv)[0].Split('\t'));
	}

	[Fact]
	public void APreviousDateGivesEachTradeItsStatus()
	{
		Date previous = new Date(2026, 11, 30);
		AddDeposit("KEPT", "A", 1_000_000, 0.02, previous, new Date(2027, 12, 31), RefDate, previous);
		AddDeposit("NEW", "A", 2_000_000, 0.02, RefDate, new Date(2027, 12, 31));
		AddDeposit("CANCELED", "B", 3_000_000, 0.02, previous, new Date(2027, 12, 31), previous);
		AddDeposit("MATURED", "B", 4_000_000, 0.02, previous, new Date(2026, 12, 15), previous);
		ReportConfiguration configuration = Configuration("<Report name=\"Status\"><Engine><Trade/><AdditionalPreviousDate date=\"30.11.2026\"/></Engine></Report>");

		ReportData data = configuration.ProvideData();

		int trade = data.GetDataIndex(StaticDataEnum.Trade_ID.ToKey()), status = data.GetDataIndex(StaticDataEnum.TradeStatus.ToKey());
		int desk = data.GetDataIndex(Key.New("Desk")), notional = data.GetDataIndex(StaticDataEnum.Notional.ToKey());
		var lines = data.ItemList.Select(i => (Trade: i[trade].ToString(), Status: i[status].ToString(), Desk: i[desk].ToString(), Notional: i[notional]?.ToDouble())).OrderBy(l => l.Trade).ToList();
		Assert.Equal(new[] { ("CANCELED", "Canceled"), ("KEPT", "Continued"), ("KEPT", "Continued"), ("MATURED", "Matured"), ("NEW", "New") }, lines.Select(l => (l.Trade, l.Status)));
		// the previous line of a kept trade takes today's static values; figures of the previous date have their own key
		Assert.Equal(new[] { "A", "A" }, lines.Where(l => l.Trade == "KEPT").Select(l => l.Desk));
		Assert.Equal(new double?[] { 1_000_000, null }, lines.Where(l => l.Trade == "KEPT").Select(l => l.Notional).OrderByDescending(n => n));
		Assert.Equal(1_000_000 + 3_000_000 + 4_000_000, data.ItemList.Sum(i => i[data.GetDataIndex(Key.New("DATE_1_Notional"))]?.ToDouble() ?? 0));

		// a trade held in two lines on the previous date only is canceled in both
		AddDeposit("TWICE", "B", 5_000_000, 0.02, previous, new Date(2027, 12, 31), previous, previous);
		data = configuration.ProvideData();
		Assert.Equal(new[] { "Canceled", "Canceled" }, data.ItemList.Where(i => i[trade].ToString() == "TWICE").Select(i => i[status].ToString()));
	}

	[Fact]
	public void LimitEvolutionAndPartitionColumnsAggregateOverTheTree()
	{
		AddDesks();
		using PRIVARAMainForm mainForm = MainForm(); // the icons of the limit column are scaled to the main window's size
		ReportConfiguration configuration = Configuration("<Report name=\"Desks\"><Engine><Trade/></Engine><Columns><SimpleColumn key=\"Notional\" agg=\"Sum\"/>"
			+ "<LimitColumn name=\"Size\"><OK comment=\"fine\">Notional &lt;= 4000000</OK><Error comment=\"too big\"/></LimitColumn>"
			+ "<EvolutionColumn name=\"Cumulated\"><Expression>Notional</Expression></EvolutionColumn>"
			+ "<PartitionColumn name=\"Largest\" agg=\"Sum\" return=\"Max\"><Expression>Notional</Expression><PartitionBy name=\"Trade_ID\"/></PartitionColumn>"
			+ "</Columns></Report>");
		ReportData data = configuration.ProvideData();
		ReportNode root = ReportNode.CreateRootNode(data, configuration);
		root.Expand(Key.New("Desk"), data);
		ReportNode a = root.Children[0], b = root.Children[1];
		string Limit(ReportNode node) => node[configuration.ColumnCollection.GetNodeItemIndex(Key.New("Size"))].ToString();

		// a node's own check, merged with the worst of its lines: the total (8m) is too big, each desk (4m) is fine
		Assert.Equal(new[] { "too big", "fine", "fine" }, new[] { Limit(root), Limit(a), Limit(b) });
		// by maturity desk A (06/2027, 12/2027) comes before desk B (06/2028): running sums
		Assert.Equal(4_000_000, Value(a, configuration, "Cumulated"));
		Assert.Equal(8_000_000, Value(b, configuration, "Cumulated"));
		// the largest trade of each node
		Assert.Equal(new double[] { 4_000_000, 3_000_000, 4_000_000 }, new[] { root, a, b }.Select(n => Value(n, configuration, "Largest")));
	}

	[Fact]
	public void AColumnInsertedByTheWizardIsComputedForEveryRowAndUndone()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenDesks(mainForm);
		ReportTable table = page.ReportTable;
		page.Execute(new ReportCommandExpand(table.Root, 0, Key.New("Desk")));
		page.HandleCommand(ToolStripCommandEnum.Wizard);
		Assert.Equal(page.CurrentConfig.ColumnCollection.Count, page.WizardWindow!.WizardColumns.Controls.Count);

		// New item > Formula, as the wizard makes it, then its f(x) dialog
		var column = (FormulaReportingColumn)ReportingColumn.Create(ColumnType.FormulaColumn);
		column.IsVisible = true;
		column.SetKey(Key.New("Double"));
		column.DataIndex = page.ReportData.Add(column.Key, column.ContentType);
		page.Execute(new ReportCommandInsertColumn(2, column));
		page.Execute(new ReportCommandFormulaChanged(column, new Expression("2 * Notional")));
		Assert.Equal(new[] { "Nominal", "Double", "AvgRate", "Share", "Income" }, GridColumns(table));

		int gridColumn = table.Columns.Cast<DataGridViewColumn>().Single(c => c.Tag == column).Index;
		Assert.Equal(new double?[] { 16e6, 8e6, 8e6 }, Enumerable.Range(0, 3).Select(r => ((IContent)table[gridColumn, r].Value).ToDouble()));
		Assert.Equal(6, page.WizardWindow.WizardColumns.Controls.Count);

		// a formula that does not parse, given in the column's f(x) dialog, leaves the column as it was
		Expression formula = column.Formula;
		var panel = page.WizardWindow.WizardColumns.Controls.OfType<WizardColumnPanel>().Single(p => p.ReportingColumn == column);
		TestDialogs.WithDialog(() => typeof(WizardColumnPanel).GetMethod("OnFormulaButtonClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(panel, new object?[] { null, EventArgs.Empty }),
			f => f.Text == "Double", dialog => { Controls(dialog).OfType<ExpressionTextBox>().Single().Text = "2 *"; Click(dialog, "OK"); });
		Assert.Same(formula, column.Formula);

		page.HandleCommand(ToolStripCommandEnum.Undo);
		page.HandleCommand(ToolStripCommandEnum.Undo);
		Assert.Equal(5, page.CurrentConfig.ColumnCollection.Count);
		Assert.Equal(new[] { "Nominal", "AvgRate", "Share", "Income" }, GridColumns(table));
		Assert.Equal(5, page.WizardWindow.WizardColumns.Controls.Count);

		// the tree column renamed on a table that has no rows yet, before its deferred load
		var unloaded = new ReportTable(page, page.ReportData, Configuration($"<Report name=\"Desks\"><Engine><Trade/></Engine>{Columns}</Report>"));
		unloaded.SetRootText("Desks");
		Assert.Equal(0, unloaded.RowCount);
	}

	[Fact]
	public void ClickingAColumnHeaderSortsTheRowsAndUndoRestoresTheOrder()
	{
		using PRIVARAMainForm mainForm = MainForm();
		ReportTabPage page = OpenDesks(mainForm);
		ReportTable table = page.ReportTable;
		page.Execute(new ReportCommandExpand(table.Root, 0, Key.New("Desk")));
		DataGridViewColumn avgRate = table.Columns.Cast<DataGridViewColumn>().Single(c => c.HeaderText == "AvgRate");
		string[] Rows() => Enumerable.Range(0, table.RowCount).Select(r => table[r].Text).ToArray();

		// a left click on the header: Mono's grid reports it from its mouse click
		Rectangle header = table.GetCellDisplayRectangle(avgRate.Index, -1, false);
		typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)!
			.Invoke(table, new object[] { new MouseEventArgs(MouseButtons.Left, 1, header.X + 5, header.Y + 5, 0) });
		Assert.Equal(new[] { "Total", "B", "A" }, Rows());
		Assert.Equal(SortOrder.Ascending, avgRate.HeaderCell.SortGlyphDirection);
		page.Execute(new ReportCommandSort(table, avgRate, true));
		Assert.Equal(new[] { "Total", "A", "B" }, Rows());
		page.HandleCommand(ToolStripCommandEnum.Undo);
		Assert.Equal(new[] { "Total", "B", "A" }, Rows());

		// parent last (Ctrl+Down)
		page.HandleCommand(ToolStripCommandEnum.MoveDown);
		Assert.Equal(new[] { "B", "A", "Total" }, Rows());
	}
}
