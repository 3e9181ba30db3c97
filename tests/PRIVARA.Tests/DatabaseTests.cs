/*
 * Each test gets its own TestDatabase, which provides a folder and databases and is disposed after
 * the test. test.Open returns a database already loaded with the initial package, while
 * test.Create only supplies a file path for a new, empty Database. The small helpers parse table
 * XML, list table names and read single values, so each test can compare what was stored with what
 * the schema really holds. Several tests go through the same static configuration lookups
 * (ConfigurationInfo, DatabasePackage), so they share the "PRIVARA" collection and do not run in
 * parallel.
 */
using System.IO.Compression;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using ZipFile = System.IO.Compression.ZipFile;

namespace PRIVARA.Tests;

// The data layer: SQLite databases made by PRIVARA.Databases.Database, the initial package PRIVARA.zip,
// table configurations, packages, the SQLite functions and the DB menu's tabs.
[Collection("PRIVARA")]
public class DatabaseTests : IDisposable
{
	readonly TestDatabase test = new();

	public void Dispose() => test.Dispose();

	/// <summary>
	/// Parses table XML into a configuration without touching any database.
	/// </summary>
	static TableConfiguration Table(string xml)
	{
		var table = new TableConfiguration();
		table.FromXML(xml);
		return table;
	}

	/// <summary>
	/// Backup tables named BAK_ are left out, and names are sorted so comparisons ignore order.
	/// </summary>
	static List<string> TableNames(Database db) => db.GetTableConfiguration().Select(t => t.Name).Where(n => !n.StartsWith("BAK_")).OrderBy(n => n).ToList();

	/// <summary>
	/// Returns the first column of the first row, or null when there are no rows. Values come back
	/// as the reader returns them, e.g. long for COUNT(*).
	/// </summary>
	static object? Scalar(Database db, string sql)
	{
		using Command command = db.CreateCommand(sql);
		using DataReader reader = command.ExecuteReader();
		return reader.Read() ? reader.Get(0) : null;
	}

	[Fact]
	public void CreateSQLiteDBLoadsTheInitialPackage()
	{
		Database db = test.Open("initial");

		List<string> expected;
		using (var zip = ZipFile.OpenRead(PRIVARAApplication.InitialDatabaseConfiguration))
			expected = zip.Entries.Where(e => e.Name.EndsWith(".xml")).Select(e => Path.GetFileNameWithoutExtension(e.Name).Replace("00_", "")).OrderBy(n => n).ToList();
		Assert.Contains("AUDIT_RUN", expected);
		Assert.Equal(expected, TableNames(db));
		foreach (string table in expected)
		{
			ConfigurationInfo info = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Table, table)!;
			Assert.True(info.IsConfirmed, table); // Hash.hex fits the package: confirmed as PRIVARA original
			// For each table, the stored configuration must be confirmed and must match the table
			// actually built in SQLite.
			Assert.Equal(TableDifference.NoDifference, db.Compare(Table(info.XML), db.GetTableConfiguration(table)));
		}
	}

	[Fact]
	public void SavingATableConfigurationCreatesAndThenRebuildsTheTable()
	{
		Database db = test.Open("save");
		Assert.Null(db.GetTableConfiguration("T_TEST"));

		Table("<Table name=\"T_TEST\"><ColumnDefinition name=\"A\" content=\"Int\"/><ColumnDefinition name=\"B\" content=\"Tenor\" nullable=\"True\"/>"
			+ "<PrimaryKey><Column name=\"A\"/></PrimaryKey></Table>").SaveToDB(db);
		Assert.Equal(new[] { "A", "B" }, db.GetTableConfiguration("T_TEST")!.Columns.Select(c => c.ToString()));
		using (Command insert = db.CreateCommand("INSERT INTO T_TEST (A, B) VALUES (1, '3M')"))
			insert.ExecuteNonQuery();

		// Column C with default 1.5 is inserted between A and B, and an index on B is added.
		// Saving rebuilds the table, so the old row keeps B = '3M', gets C = 1.5, and the previous
		// table is kept as BAK_T_TEST.
		TableConfiguration changed = Table("<Table name=\"T_TEST\"><ColumnDefinition name=\"A\" content=\"Int\"/><ColumnDefinition name=\"C\" content=\"Double\" default=\"1.5\"/>"
			+ "<ColumnDefinition name=\"B\" content=\"Tenor\" nullable=\"True\"/><PrimaryKey><Column name=\"A\"/></PrimaryKey><Index unique=\"False\"><Column name=\"B\"/></Index></Table>");
		changed.SaveToDB(db);

		Assert.Equal(TableDifference.NoDifference, db.Compare(changed, db.GetTableConfiguration("T_TEST")));
		Assert.Equal("3M", Scalar(db, "SELECT B FROM T_TEST WHERE A=1 AND C=1.5"));
		Assert.NotNull(db.GetTableConfiguration("BAK_T_TEST"));
		Assert.Equal(3, Table(ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Table, "T_TEST")!.XML).ColumnCount);

		// an index alone is recreated, the rows stay
		changed.AddIndex(null, true, new KeyContainer { Key.New("A"), Key.New("C") });
		Assert.Equal(TableDifference.IndexDifference, db.Compare(changed, db.GetTableConfiguration("T_TEST")));
		changed.SaveToDB(db);
		Assert.Equal(TableDifference.NoDifference, db.Compare(changed, db.GetTableConfiguration("T_TEST")));
		Assert.Equal(1L, Scalar(db, "SELECT COUNT(*) FROM T_TEST"));

		// deleting the configuration drops the table and keeps its rows in BAK_T_TEST
		changed.DeleteFromDB(db);
		Assert.Null(db.GetTableConfiguration("T_TEST"));
		Assert.Equal(1L, Scalar(db, "SELECT COUNT(*) FROM BAK_T_TEST"));
	}

	[Fact]
	public void ExportedPackageLoadsIntoASecondDatabase()
	{
		Database first = test.Open("first");
		Table("<Table name=\"T_CUSTOM\"><ColumnDefinition name=\"ID\" content=\"AutoIndex\"/><ColumnDefinition name=\"D\" content=\"Date\"/>"
			+ "<PrimaryKey><Column name=\"ID\"/></PrimaryKey></Table>").SaveToDB(first);
		var calendar = new CalendarConfig();
		calendar.FromXML("<Calendar name=\"TARGET\"><DayOfWeek name=\"Saturday\"/></Calendar>");
		calendar.SaveToDB(first);
		string zip = Path.Combine(test.Folder, "export.zip");
		// The export separates configurations into Custom/ and Initial/ folders, each with a
		// 01_Table subfolder.
		DatabasePackage.SaveCurrentConfigurations(zip);
		using (var archive = ZipFile.OpenRead(zip))
		{
			Assert.Contains(archive.Entries, e => e.FullName == "Custom/01_Table/T_CUSTOM.xml");
			Assert.Contains(archive.Entries, e => e.FullName == "Initial/01_Table/AUDIT_RUN.xml");
		}

		using var second = new Database("SECOND", DatabaseType.SQLite, test.Create("second"));
		// The second database starts empty and receives everything from the zip. Message boxes
		// raised during the load are closed so the test does not block.
		TestDialogs.ClosingMessageBoxes(() => DatabasePackage.OpenAndLoadZip(second, zip));

		Assert.Equal(TableNames(first), TableNames(second));
		foreach (TableConfiguration table in first.GetTableConfiguration())
			Assert.Equal(TableDifference.NoDifference, second.Compare(table, second.GetTableConfiguration(table.Name)));
		Assert.Contains("Saturday", (string)Scalar(second, "SELECT XML FROM CONFIG_CALENDAR WHERE NAME='TARGET'")!);
		// Column 1 of T_CUSTOM stays a Date in the configuration stored in the second database.
		Assert.Equal(ContentType.Date, Table(ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Table, "T_CUSTOM", second)!.XML).GetColumnDefinition(1).ContentType);
	}

	[Fact]
	public void PackageSQLRunsInOneTransactionOrStatementByStatement()
	{
		using var db = new Database("SQL", DatabaseType.SQLite, test.Create("sql"));
		string zip = Path.Combine(test.Folder, "sql.zip");
		using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
		{
			void Add(string name, string content)
			{
				using var writer = new StreamWriter(archive.CreateEntry(name).Open());
				writer.Write(content);
			}
			Add("ValidFrom.txt", "2024-01-31");
			// A runs both statements in one transaction, so the failing insert into NO_TABLE also
			// undoes its first insert. B runs statement by statement, so its first insert stays.
			// Only CUSTOM_NAME 'B' remains.
			Add("08_ExecuteSQL/A.xml", "<ExecuteSQL transaction=\"True\"><SQL>INSERT INTO BUS_STATIC_DATA_NAMES VALUES ('Canceled', 'A')</SQL><SQL>INSERT INTO NO_TABLE VALUES (1)</SQL></ExecuteSQL>");
			Add("08_ExecuteSQL/B.xml", "<ExecuteSQL><SQL>INSERT INTO BUS_STATIC_DATA_NAMES VALUES ('Matured', 'B')</SQL><SQL>INSERT INTO NO_TABLE VALUES (1)</SQL></ExecuteSQL>");
			Add("Foo.xml", "<Foo/>");   // no document type: reported by its root
		}
		using var log = new StringWriter();
		// A trace listener is attached only for the load so the logged error for the file with no
		// document type can be checked afterwards.
		var listener = new System.Diagnostics.TextWriterTraceListener(log);
		System.Diagnostics.Trace.Listeners.Add(listener);
		TestDialogs.ClosingMessageBoxes(() => DatabasePackage.OpenAndLoadZip(db, zip));
		System.Diagnostics.Trace.Listeners.Remove(listener);
		Assert.Equal("B", Scalar(db, "SELECT group_concat(CUSTOM_NAME) FROM BUS_STATIC_DATA_NAMES"));
		Assert.Contains(string.Format(Properties.PRIVARARes.ErrorXMLInvalidDocType, "Foo"), log.ToString());
	}

	[Fact]
	public void SQLiteFunctionsRunInQueries()
	{
		// The custom functions and the collation are available even on a database just made from a
		// new file.
		using var db = new Database("F", DatabaseType.SQLite, Path.Combine(test.Folder, "functions.sqlite3"));
		Assert.Equal((long)Parser.GetRatingID("AA"), Scalar(db, "SELECT rating('AA')"));
		Assert.Equal("AA", Scalar(db, "SELECT ratingStr(rating('AA'))"));
		Assert.Equal(45031L, Scalar(db, "SELECT addTenor(45000, '1M')")); // 2023-03-15 + 1M
		Assert.Equal("2", Scalar(db, "SELECT dd_get(dd_insert('{\"A\":\"1\"}', 'B', '2'), 'B')"));

		var sorted = new List<string>();
		// tenorSort orders by length of time: '10D', '3M', '1Y'. Plain text order would give
		// '10D', '1Y', '3M'.
		using (Command command = db.CreateCommand("SELECT T FROM (SELECT '1Y' AS T UNION ALL SELECT '3M' UNION ALL SELECT '10D') ORDER BY T COLLATE tenorSort"))
		using (DataReader reader = command.ExecuteReader())
			while (reader.Read()) sorted.Add(reader.GetString(0)!);
		Assert.Equal(new[] { "10D", "3M", "1Y" }, sorted);
	}

	[Fact]
	public void CopyAndOptimizeTheDatabase()
	{
		Database db = test.Open("copy");
		using (Command insert = db.CreateCommand("INSERT INTO BUS_STATIC_DATA_NAMES (INTERNAL_NAME, CUSTOM_NAME) VALUES ('Canceled', 'Storniert')"))
			insert.ExecuteNonQuery();
		Assert.Equal(new[] { Path.Combine(test.Folder, "copy.sqlite3") }, db.Files);

		string backup = Path.Combine(test.Folder, "backup.sqlite3");
		// The backup is a full file copy that opens as an independent database with the same
		// tables and rows.
		db.BackupDatabase(backup);
		using (var copy = new Database("COPY", DatabaseType.SQLite, backup))
		{
			Assert.Equal(TableNames(db), TableNames(copy));
			Assert.Equal("Storniert", Scalar(copy, "SELECT CUSTOM_NAME FROM BUS_STATIC_DATA_NAMES"));
		}

		db.Optimization();
		// Optimization runs ANALYZE, which creates the sqlite_stat1 table.
		Assert.NotNull(Scalar(db, "SELECT name FROM sqlite_master WHERE name='sqlite_stat1'")); // ANALYZE ran
	}

	[Fact]
	public void TransactionsNestAndAFailedWriteLeavesTheTableAsItWas()
	{
		using var db = new Database("T", DatabaseType.SQLite, Path.Combine(test.Folder, "transactions.sqlite3"));
		db.Rollback(); // without a transaction: nothing to do
		TableConfiguration table = Table("<Table name=\"T_ROWS\"><ColumnDefinition name=\"ID\" content=\"AutoIndex\"/><ColumnDefinition name=\"D\" content=\"Date\"/>"
			+ "<ColumnDefinition name=\"N\" content=\"Text\"/><PrimaryKey><Column name=\"ID\"/></PrimaryKey></Table>");
		db.CreateTable(table);

		db.BeginTransaction();
		// Passing only D and N lets SQLite assign ID; the next write supplies ID 7 explicitly.
		db.WriteIntoTable(new List<object[]> { new object[] { new Date(2024, 1, 31), "a" } }, table, true); // without the AutoIndex column
		db.Commit();                                                                                         // commits the outer level
		db.WriteIntoTable(new List<object[]> { new object[] { 7L, new Date(2024, 2, 29), "b" } }, table, true);
		Assert.Equal(2L, Scalar(db, "SELECT COUNT(*) FROM T_ROWS"));
		using (Command command = db.CreateCommand("SELECT D FROM T_ROWS WHERE ID=7"))
		using (DataReader reader = command.ExecuteReader())
			Assert.True(reader.Read() && reader.GetDate(0) == new Date(2024, 2, 29));

		// The second row's null N makes the write throw, and the count stays at 2, so the first
		// row of that batch is not kept either.
		Assert.ThrowsAny<Exception>(() => db.WriteIntoTable(new List<object[]> { new object[] { new Date(2024, 3, 1), "c" }, new object[] { new Date(2024, 3, 2), null! } }, table, false));
		Assert.Equal(2L, Scalar(db, "SELECT COUNT(*) FROM T_ROWS"));
	}

	/// <summary>
	/// Flattens the control tree, each control before its descendants.
	/// </summary>
	static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

	[Fact]
	public void DatabaseMenuTabsOpenAndTheQueryTabShowsItsResult()
	{
		Database db = test.Open("tabs");
		using var form = new PRIVARAMainForm();
		form.Show();
		var overview = new DatabaseOverviewTabPage();
		var query = new QueryTabPage();
		// Tabs are added one at a time, with DoEvents in between, so each finishes loading before
		// the next is added.
		foreach (TabPage page in new TabPage[] { overview, new ConfigTabPage(Properties.PRIVARARes.Table, new TableConfiguration(), false), query })
		{
			form.AddTabPage(page);
			Application.DoEvents();
		}
		// the overview lists every table of the database
		Assert.Contains(All(overview).OfType<System.Windows.Forms.DataGridView>(), grid => grid.RowCount == db.GetTableConfiguration().Count);
		// Load data of a table, then Excel writes the shown table into a workbook in the root directory and says where
		var tables = (System.Windows.Forms.DataGridView)typeof(DatabaseOverviewTabPage).GetField("tableGridView", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(overview);
		// OnCellClick is protected, so it is invoked by reflection on column 2 of the row tagged
		// CONFIG_TABLE to load that table's data.
		typeof(System.Windows.Forms.DataGridView).GetMethod("OnCellClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
			.Invoke(tables, new object[] { new DataGridViewCellEventArgs(2, tables.Rows.Cast<DataGridViewRow>().Single(r => "CONFIG_TABLE".Equals(r.Tag)).Index) });
		TestDialogs.WithDialog(() => overview.HandleCommand(ToolStripCommandEnum.Excel), f => f is PRIVARAForms.Dialog, f => f.Close());
		using (var sheet = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			sheet.OpenForReading(Directory.GetFiles(test.Folder, "*.xlsx").Single(), null);
			// The sheet has one header row above the data, so its last row is the row count plus
			// 1.
			Assert.Equal(Convert.ToInt32(Scalar(db, "SELECT COUNT(*) FROM CONFIG_TABLE")) + 1, sheet.GetAreaForTable(new Office.CellReference(1, 1)).LastRow);
		}

		All(query).OfType<TextBox>().Single(box => !box.ReadOnly).Text = "SELECT ratingStr(rating('AA')) AS R UNION ALL SELECT 'X'";
		query.HandleCommand(ToolStripCommandEnum.Start);
		// The query runs in the background while Stop is enabled. Polling stops after at most 100
		// × 50 ms = 5 seconds.
		for (int i = 0; i < 100 && query.IsEnabled(ToolStripCommandEnum.Stop); i++)
		{
			Thread.Sleep(50);
			Application.DoEvents();
		}
		Application.DoEvents();
		var result = All(query).OfType<System.Windows.Forms.DataGridView>().Single();
		Assert.Equal(2, result.RowCount);
		Assert.Equal("AA", result[0, 0].Value);

		// its CSV and Excel exports
		string csv = Path.Combine(test.Folder, "query.csv");
		using (var file = new CSVFile(csv, FileMode.Create))
			file.Export(result);
		// A header line plus the two result rows gives 3 lines.
		Assert.Equal(3, File.ReadAllLines(csv).Length);
		Assert.Contains("AA", File.ReadAllText(csv));
		string xlsx = Path.Combine(test.Folder, "query.xlsx");
		using (var spreadsheet = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			spreadsheet.CreateNew(xlsx, "SQLQuery");
			spreadsheet.Export(result);
			Assert.True(spreadsheet.Save());
		}
		Assert.True(new FileInfo(xlsx).Length > 0);
		form.Close();
	}
}
