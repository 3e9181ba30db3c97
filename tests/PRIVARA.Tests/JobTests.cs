using System.Xml;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Office;
using Control = System.Windows.Forms.Control;

namespace PRIVARA.Tests;

// Jobs and plans: job configurations made by JobConfiguration and the JobManager, plans run by PlanTabPage and JobRun
// on a fresh SQLite database with the initial package, every run in AUDIT_RUN.
[Collection("PRIVARA")]
public class JobTests : IDisposable
{
	readonly TestDatabase test = new();
	readonly Database db;

	public JobTests()
	{
		db = test.Open("jobs");
		var table = new TableConfiguration();
		table.FromXML("<Table name=\"T_DATA\"><ColumnDefinition name=\"ID\" content=\"Int\"/><ColumnDefinition name=\"NAME\" content=\"Text\" nullable=\"True\"/>"
			+ "<ColumnDefinition name=\"VALUE\" content=\"Double\" nullable=\"True\"/></Table>");
		table.SaveToDB(db);
	}

	public void Dispose() => test.Dispose();

	string Path_(string name) => Path.Combine(test.Folder, name);

	void SaveJob(string name, string jobs)
	{
		var job = new JobConfiguration();
		job.FromXML("<Job name=\"" + name + "\">" + jobs + "</Job>");
		job.SaveToDB(db);
	}

	object? Scalar(string sql)
	{
		using Command command = db.CreateCommand(sql);
		using DataReader reader = command.ExecuteReader();
		// Null when the query gives no row.
		return reader.Read() ? reader.Get(0) : null;
	}

	/// <summary>
	/// Ordered by RUN_ID, so a later run of the same job overwrites the earlier one and each job
	/// keeps its latest exit code.
	/// </summary>
	Dictionary<string, long> ExitCodes()
	{
		var result = new Dictionary<string, long>();
		using Command command = db.CreateCommand("SELECT JOB, EXIT_CODE FROM AUDIT_RUN ORDER BY RUN_ID");
		using DataReader reader = command.ExecuteReader();
		while (reader.Read())
			result[reader.GetString(0)] = Convert.ToInt64(reader.Get(1));
		return result;
	}

	// Plans > <plan>: the tab page in the main window; its tool bar commands queue the jobs, the job thread runs them while the window pumps messages
	void RunPlan(string planXml, Action<PlanTabPage> commands)
	{
		var plan = new PlanConfiguration();
		plan.FromXML(planXml);
		plan.SaveToDB(db);
		using var form = new PRIVARAMainForm();
		form.Show();
		var page = new PlanTabPage(PlanConfiguration.GetCurrentPlan(plan.Name)!);
		form.AddTabPage(page);
		// Lets the new tab page process its pending messages before the commands act on it.
		Application.DoEvents();
		try
		{
			commands(page);
		}
		finally
		{
			// Runs even when an assertion in the commands throws, so the page gets its closing
			// event before the form goes.
			page.OnClosing(new System.ComponentModel.CancelEventArgs());
			form.Close();
		}
	}

	// waits until the audit holds the given number of finished runs
	void WaitForRuns(int runs)
	{
		DateTime end = DateTime.Now.AddSeconds(30);
		// An exit code of -1 is not counted as finished. After 30 seconds the wait gives up
		// without failing, and the following assertions report the shortfall.
		while (DateTime.Now < end && Convert.ToInt64(Scalar("SELECT COUNT(*) FROM AUDIT_RUN WHERE EXIT_CODE<>-1")) < runs)
		{
			Application.DoEvents();
			Thread.Sleep(20);
		}
		// About 200 ms more of pumping lets the window handle what the last finished run posted.
		// With runs = 0, this is all the method does.
		for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(20); }
	}

	// an xlsx with a header, two rows and a formula cell (its value is 4); inline: its texts are inline strings, no shared-strings part
	static void WriteExcel(string file, bool inline = false)
	{
		using var document = SpreadsheetDocument.Create(file, SpreadsheetDocumentType.Workbook);
		WorkbookPart workbook = document.AddWorkbookPart();
		workbook.Workbook = new Workbook();
		WorksheetPart sheet = workbook.AddNewPart<WorksheetPart>();
		// With shared strings, a cell holds its text's index in this list, e.g. "three" is 3.
		var strings = new List<string> { "ID", "NAME", "VALUE", "three", "four" };
		if (!inline)
			workbook.AddNewPart<SharedStringTablePart>().SharedStringTable = new SharedStringTable(strings.Select(t => new SharedStringItem(new Text(t))));
		Cell Text(string r, string t) => inline ? new Cell { CellReference = r, DataType = CellValues.InlineString, InlineString = new InlineString(new Text(t)) }
			: new Cell { CellReference = r, DataType = CellValues.SharedString, CellValue = new CellValue(strings.IndexOf(t)) };
		static Cell Number(string r, double d) => new Cell { CellReference = r, CellValue = new CellValue(d) };
		sheet.Worksheet = new Worksheet(new SheetData(
			new Row(Text("A1", "ID"), Text("B1", "NAME"), Text("C1", "VALUE")) { RowIndex = 1 },
			new Row(Number("A2", 3), Text("B2", "three"), new Cell { CellReference = "C2", CellFormula = new CellFormula("2*2"), CellValue = new CellValue(4) }) { RowIndex = 2 },
			new Row(Number("A3", 4), Text("B3", "four"), Number("C3", 4.5)) { RowIndex = 3 }));
		// The imports find the sheet by the name "Data".
		workbook.Workbook.AppendChild(new Sheets(new Sheet { Id = workbook.GetIdOfPart(sheet), SheetId = 1, Name = "Data" }));
	}

	[Fact]
	public void PlanImportsChecksExportsAndCopiesTheDatabase()
	{
		// Row count through the plan: the CSV gives 2 rows and the Excel appends 2, making 4.
		// DOUBLE adds a second ID 1, making 5, and DEDUP brings it back to 4. CHECK compares those
		// 4 with the 2 + 2 rows of its second Sum.
		File.WriteAllLines(Path_("in.csv"), new[] { "ID;NAME;VALUE", "1;one;1.5", "2;two;2.5" });
		WriteExcel(Path_("in.xlsx"));
		// The columns are matched by header name, by position alone (id 2), and by both.
		SaveJob("IMPORT_CSV", "<Import><CSV name=\"" + Path_("in.csv") + "\" separator=\";\" decimal=\".\"/><IntoTable name=\"T_DATA\">"
			+ "<Column name=\"ID\" into=\"ID\"/><Column id=\"2\" into=\"NAME\"/><Column name=\"VALUE\" id=\"3\" into=\"VALUE\"/></IntoTable></Import>");
		SaveJob("IMPORT_EXCEL", "<Import><Excel name=\"" + Path_("in.xlsx") + "\" sheet=\"Data\"/><IntoTable name=\"T_DATA\" append=\"True\">"
			+ "<Column name=\"ID\" into=\"ID\"/><Column name=\"NAME\" into=\"NAME\"/><Column name=\"VALUE\" into=\"VALUE\"/></IntoTable></Import>");
		SaveJob("CHECK", "<DataCheck name=\"rows\"><NotEmpty><SQL>SELECT * FROM T_DATA</SQL></NotEmpty>"
			+ "<EqualCount><Sum><SQL>SELECT * FROM T_DATA</SQL></Sum><Sum><SQL>SELECT 1 UNION ALL SELECT 2</SQL><SQL>SELECT 3 UNION ALL SELECT 4</SQL></Sum></EqualCount></DataCheck>");
		SaveJob("DOUBLE", "<SQL>INSERT INTO T_DATA SELECT * FROM T_DATA WHERE ID=1</SQL>");
		SaveJob("DEDUP", "<RemoveDuplicates table=\"T_DATA\" action=\"Remove\"><KeyColumn name=\"ID\"/></RemoveDuplicates>");
		SaveJob("EXPORT", "<Export><Table name=\"T_DATA\"/><Excel name=\"" + Path_("out.xlsx") + "\"/></Export>"
			+ "<Export><Table name=\"T_DATA\"/><CSV name=\"" + Path_("out.csv") + "\" separator=\";\" decimal=\".\"/></Export>");
		SaveJob("COPY", "<CopyDB to=\"" + Path_("backup") + "\" overwrite=\"Always\"/>");

		RunPlan("<Plan name=\"DAILY\"><Job name=\"IMPORT_CSV\"><Successor name=\"IMPORT_EXCEL\"/></Job><Job name=\"IMPORT_EXCEL\"><Successor name=\"DOUBLE\"/></Job>"
			+ "<Job name=\"DOUBLE\"><Successor name=\"DEDUP\"/></Job><Job name=\"DEDUP\"><Successor name=\"CHECK\"/></Job>"
			+ "<Job name=\"CHECK\"><Successor name=\"EXPORT\"/></Job><Job name=\"EXPORT\"><Successor name=\"COPY\"/></Job><Job name=\"COPY\"/></Plan>", page =>
			{
				page.HandleCommand(ToolStripCommandEnum.StartAll);
				WaitForRuns(7);
			});

		var codes = ExitCodes();
		foreach (string job in new[] { "IMPORT_CSV", "IMPORT_EXCEL", "DOUBLE", "DEDUP", "CHECK", "EXPORT", "COPY" })
			Assert.True(codes.TryGetValue(job, out long code) && code == 0, job + " " + string.Join(",", codes));
		Assert.Equal(4L, Scalar("SELECT COUNT(*) FROM T_DATA"));
		Assert.Equal("two", Scalar("SELECT NAME FROM T_DATA WHERE ID=2"));
		Assert.Equal(4.0, Scalar("SELECT VALUE FROM T_DATA WHERE ID=3"));
		// Ordinal order puts the digit rows before "ID;NAME;VALUE". The formula row's 4.0 is
		// written as "4".
		Assert.Equal(new[] { "1;one;1.5", "2;two;2.5", "3;three;4", "4;four;4.5", "ID;NAME;VALUE" }, File.ReadAllLines(Path_("out.csv")).OrderBy(l => l, StringComparer.Ordinal));
		using (ISpreadsheet excel = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			excel.OpenForReading(Path_("out.xlsx"), "T_DATA");
			Assert.Equal("NAME", excel[1, 2]);
			// One header row and four data rows.
			Assert.Equal(5, excel.GetAreaForTable(new CellReference(1, 1)).LastRow);
		}
		// The copy named "backup" is written as backup.sqlite3.
		using var backup = new Database("BACKUP", DatabaseType.SQLite, Path_("backup.sqlite3"));
		using Command count = backup.CreateCommand("SELECT COUNT(*) FROM T_DATA");
		using DataReader reader = count.ExecuteReader();
		Assert.True(reader.Read() && Convert.ToInt64(reader.Get(0)) == 4);
	}

	[Fact]
	public void PlanRunsTheFallbackSkipsAndResumes()
	{
		SaveJob("FAILING", "<SQL>DELETE FROM NO_SUCH_TABLE</SQL>");
		SaveJob("RESCUE", "<SQL>INSERT INTO T_DATA (ID, NAME) VALUES (1, 'rescue')</SQL>");
		SaveJob("AFTER_FAILING", "<SQL>INSERT INTO T_DATA (ID, NAME) VALUES (2, 'after')</SQL>");
		SaveJob("GOOD", "<OptimizeDB/>");
		SaveJob("SPARE", "<SQL>INSERT INTO T_DATA (ID, NAME) VALUES (3, 'spare')</SQL>");
		// Expected codes: FAILING fails with 1 and its fallback RESCUE runs. Its successor
		// AFTER_FAILING is skipped with -128. UNKNOWN, which has no configuration, gets 20. GOOD
		// succeeds, so its fallback SPARE is skipped. That makes six runs.
		RunPlan("<Plan name=\"ERRORS\"><Job name=\"FAILING\"><Fallback name=\"RESCUE\"/><Successor name=\"AFTER_FAILING\"/></Job><Job name=\"AFTER_FAILING\"/>"
			+ "<Job name=\"UNKNOWN\"/><Job name=\"GOOD\"><Fallback name=\"SPARE\"/></Job></Plan>", page =>
			{
				page.HandleCommand(ToolStripCommandEnum.StartAll);
				WaitForRuns(6);
				var codes = ExitCodes();
				Assert.Equal(new Dictionary<string, long> { ["FAILING"] = 1, ["RESCUE"] = 0, ["AFTER_FAILING"] = -128, ["UNKNOWN"] = 20, ["GOOD"] = 0, ["SPARE"] = -128 }, codes);
				Assert.Equal("rescue", Scalar("SELECT group_concat(NAME) FROM T_DATA"));
				Assert.True(JobRun.GetLastRun("FAILING")!.IsError);
				// Check names the job that has no configuration
				var texts = new List<string>();
				// HandleCommand(Check) blocks in a modal message box. This timer reads the box's
				// text and closes it so the call returns. The text is read from a non-public field
				// by name.
				using (var timer = new System.Windows.Forms.Timer { Interval = 50 })
				{
					timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f =>
					{
						texts.Add((string)f.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(f));
						f.Close();
					});
					timer.Start();
					page.HandleCommand(ToolStripCommandEnum.Check);
				}
				Assert.Equal(string.Format(Properties.PRIVARARes.PlanErrorUnknownJob, "UNKNOWN"), Assert.Single(texts).Trim());
				Assert.True(JobRun.GetAverageSuccessRunTime("GOOD") >= TimeSpan.Zero);

				// mended, Start resumes the jobs in error and their successors; the play button of a job runs that job alone
				SaveJob("FAILING", "<SQL>DELETE FROM T_DATA</SQL>");
				page.HandleCommand(ToolStripCommandEnum.Start);
				// 6 earlier runs plus FAILING, the skipped RESCUE, AFTER_FAILING and UNKNOWN
				// (still 20) make 10. GOOD is not rerun, so its play button makes the 11th.
				WaitForRuns(10);
				Assert.True(page.Add("GOOD"));
				WaitForRuns(11);
				codes = ExitCodes();
				Assert.Equal(new long[] { 0, -128, 0, 20, 0 }, new[] { "FAILING", "RESCUE", "AFTER_FAILING", "UNKNOWN", "GOOD" }.Select(j => codes[j]));
				Assert.Equal("after", Scalar("SELECT group_concat(NAME) FROM T_DATA"));
				Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM AUDIT_RUN WHERE JOB='GOOD'"));
				Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM AUDIT_RUN WHERE JOB='RESCUE'"));   // the resume writes its skipped fallback once
			});
	}

	// Config > Job then the job's play button: JobRun reads the configuration and runs its jobs
	JobRun Run(string name, string jobs)
	{
		SaveJob(name, jobs);
		return JobRun.Execute(name, false);
	}

	[Fact]
	public void ImportReadsExcelInAZipXmlAndAQueryOnThePrimaryDatabase()
	{
		WriteExcel(Path_("in.xlsx"));
		using (var archive = System.IO.Compression.ZipFile.Open(Path_("in.zip"), System.IO.Compression.ZipArchiveMode.Create))
			System.IO.Compression.ZipFileExtensions.CreateEntryFromFile(archive, Path_("in.xlsx"), "in.xlsx");
		File.WriteAllText(Path_("in.xml"), "<Rows><Row ID=\"5\" NAME=\"five\"/><Row ID=\"6\" NAME=\"six\"/></Rows>");
		const string into = "<Column name=\"ID\" into=\"ID\"/><Column name=\"NAME\" into=\"NAME\"/></IntoTable></Import>";

		// The zip holds the Excel rows 3 and 4 and the XML adds 5 and 6. The query then appends
		// each ID plus 10, giving 13 to 16.
		JobRun zip = Run("ZIP", "<Import><Zip name=\"" + Path_("in.zip") + "\" entry=\"in.xlsx\"><Excel sheet=\"Data\"/></Zip><IntoTable name=\"T_DATA\">" + into);
		Assert.True(zip.IsOK, zip.Message);
		JobRun xml = Run("XML", "<Import><XML name=\"" + Path_("in.xml") + "\"><Datatag name=\"Row\" attributedata=\"True\"/></XML><IntoTable name=\"T_DATA\" append=\"True\">"
			+ "<Column name=\"Row.ID\" into=\"ID\"/><Column name=\"Row.NAME\" into=\"NAME\"/></IntoTable></Import>");
		Assert.True(xml.IsOK, xml.Message);
		JobRun query = Run("QUERY", "<Import><Query><SQL>SELECT ID+10 AS ID, NAME FROM T_DATA</SQL></Query><IntoTable name=\"T_DATA\" append=\"True\">" + into);
		Assert.True(query.IsOK, query.Message);
		Assert.Equal("3,4,5,6,13,14,15,16", Scalar("SELECT group_concat(ID) FROM (SELECT ID FROM T_DATA ORDER BY ID)"));

		// quoted fields may hold the separator
		File.WriteAllLines(Path_("quoted.csv"), new[] { "\"ID\";\"NAME\"", "7;\"seven; \"\"7\"\"\"" });
		Assert.True(Run("QUOTED", "<Import><CSV name=\"" + Path_("quoted.csv") + "\" separator=\";\" quoted=\"True\"/><IntoTable name=\"T_DATA\" append=\"True\">" + into).IsOK);
		Assert.Equal("seven; \"7\"", Scalar("SELECT NAME FROM T_DATA WHERE ID=7"));

		// XML data in the text of its tags: a row for each element that holds them
		File.WriteAllText(Path_("text.xml"), "<Rows><Row><ID>8</ID><NAME>eight</NAME></Row><Row><ID>9</ID><NAME>nine</NAME></Row></Rows>");
		// Each Row element that holds the ID and NAME tags gives one row, here 8 and 9.
		Assert.True(Run("TEXT_XML", "<Import><XML name=\"" + Path_("text.xml") + "\"><Datatag name=\"ID\" attributedata=\"False\"/><Datatag name=\"NAME\" attributedata=\"False\"/></XML>"
			+ "<IntoTable name=\"T_DATA\" append=\"True\">" + into).IsOK);
		Assert.Equal("eight,nine", Scalar("SELECT group_concat(NAME) FROM (SELECT NAME FROM T_DATA WHERE ID > 7 AND ID < 10 ORDER BY ID)"));

		// dates as the CSV's dateformat gives them
		var days = new TableConfiguration();
		days.FromXML("<Table name=\"T_DAYS\"><ColumnDefinition name=\"DAY\" content=\"Date\"/></Table>");
		days.SaveToDB(db);
		File.WriteAllLines(Path_("days.csv"), new[] { "DAY", "20241231" });
		// With dateformat yyyyMMdd, "20241231" is read as the 31st of December 2024.
		Assert.True(Run("DAYS", "<Import><CSV name=\"" + Path_("days.csv") + "\" dateformat=\"yyyyMMdd\"/><IntoTable name=\"T_DAYS\"><Column name=\"DAY\" into=\"DAY\"/></IntoTable></Import>").IsOK);
		using (Command command = db.CreateCommand("SELECT DAY FROM T_DAYS"))
		using (DataReader reader = command.ExecuteReader())
			Assert.True(reader.Read() && reader.GetDate(0) == new Date(2024, 12, 31));

		// an empty source is a warning
		File.WriteAllText(Path_("empty.csv"), "ID;NAME\n");
		JobRun empty = Run("EMPTY", "<Import><CSV name=\"" + Path_("empty.csv") + "\" separator=\";\"/><IntoTable name=\"T_DATA\" append=\"True\">" + into);
		Assert.True(empty.IsWarning && empty.ExitCodeAsString == "36", empty.Message);
	}

	// Merge takes the rows whose key is NULL together, as it groups them
	[Fact]
	public void RemoveDuplicatesMergesTheRowsOfANullKey()
	{
		// The two rows with a NULL NAME are merged into one with VALUE 1.5 + 2.5 = 4.0, leaving 2
		// rows.
		using (Command command = db.CreateCommand("INSERT INTO T_DATA VALUES (1, NULL, 1.5), (1, NULL, 2.5), (2, 'two', 1)"))
			command.ExecuteNonQuery();
		JobRun merge = Run("MERGE", "<RemoveDuplicates table=\"T_DATA\" action=\"Merge\"><KeyColumn name=\"NAME\"/><NumericalColumn name=\"VALUE\" agg=\"SUM\"/></RemoveDuplicates>");
		Assert.True(merge.IsOK, merge.Message);
		Assert.Equal(2L, Scalar("SELECT COUNT(*) FROM T_DATA"));
		Assert.Equal(4.0, Scalar("SELECT VALUE FROM T_DATA WHERE NAME IS NULL"));
	}

	[Fact]
	public void ImportReadsAnExcelWithoutSharedStrings()
	{
		WriteExcel(Path_("inline.xlsx"), true);
		JobRun run = Run("INLINE", "<Import><Excel name=\"" + Path_("inline.xlsx") + "\" sheet=\"Data\"/><IntoTable name=\"T_DATA\">"
			+ "<Column name=\"ID\" into=\"ID\"/><Column name=\"NAME\" into=\"NAME\"/></IntoTable></Import>");
		Assert.True(run.IsOK, run.Message);
		Assert.Equal("three,four", Scalar("SELECT group_concat(NAME) FROM (SELECT NAME FROM T_DATA ORDER BY ID)"));
	}

	[Fact]
	public void FileOperationsCopyMoveConvertDeleteAndDownload()
	{
		Directory.CreateDirectory(Path_("src"));
		Directory.CreateDirectory(Path_("dst"));
		File.WriteAllText(Path_("src/a.txt"), "a");
		File.WriteAllText(Path_("src/b.txt"), "b");
		// The ***TABLE*** layout: two key columns, then value columns A and B. The conversion
		// writes one row per data line, with the header of its filled value column under PIVOT.
		File.WriteAllLines(Path_("src/pivot.csv"), new[] { "***TABLE***;", ";;A;B", "K1;K2;;", "x;y;1;", "u;v;;2" });

		Assert.True(Run("COPY", "<FileOperation><Copy filespec=\"" + Path_("src/*.txt") + "\" to=\"" + Path_("dst") + "\"/></FileOperation>").IsOK);
		Assert.True(Run("MOVE", "<FileOperation><Move filespec=\"" + Path_("dst/a.txt") + "\" to=\"" + Path_("moved.txt") + "\"/></FileOperation>").IsOK);
		Assert.True(Run("CONVERT", "<FileOperation><Convert file=\"" + Path_("src/pivot.csv") + "\" to=\"" + Path_("pivot.csv") + "\"/></FileOperation>").IsOK);
		Assert.True(Run("DELETE", "<FileOperation><Delete filespec=\"" + Path_("src/*.txt") + "\"/></FileOperation>").IsOK);
		Assert.Equal(new[] { "b.txt" }, Directory.GetFiles(Path_("dst")).Select(Path.GetFileName));
		Assert.Equal("a", File.ReadAllText(Path_("moved.txt")));
		Assert.Equal(new[] { "K1;K2;PIVOT", "x;y;A", "u;v;B" }, File.ReadAllLines(Path_("pivot.csv")));
		Assert.Single(Directory.GetFiles(Path_("src")));
		// A copy whose source file does not exist ends in error.
		Assert.True(Run("MISSING", "<FileOperation><Copy filespec=\"" + Path_("src/none.txt") + "\" to=\"" + Path_("dst") + "\"/></FileOperation>").IsError);

		// download from a server on this machine
		var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
		free.Start();
		int port = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
		free.Stop();
		using var server = new System.Net.HttpListener();
		server.Prefixes.Add("http://127.0.0.1:" + port + "/");
		server.Start();
		// Answers one request only, with a body that names the requested path.
		server.BeginGetContext(result =>
		{
			var context = server.EndGetContext(result);
			byte[] body = System.Text.Encoding.UTF8.GetBytes("rates of " + context.Request.Url.AbsolutePath);
			context.Response.OutputStream.Write(body, 0, body.Length);
			context.Response.Close();
		}, null);
		JobRun download = Run("DOWNLOAD", "<FileOperation><Download url=\"http://127.0.0.1:" + port + "/rates.csv\" to=\"" + Path_("rates.csv") + "\"/></FileOperation>");
		Assert.True(download.IsOK, download.Message);
		Assert.Equal("rates of /rates.csv", File.ReadAllText(Path_("rates.csv")));
	}

	// what Config > Job stores is the job classes' ToXML; read again through the job DTD it must give the same jobs
	[Fact]
	public void EveryJobTypeReadsBackWhatItWrites()
	{
		var job = new JobConfiguration();
		job.FromXML("<Job name=\"ALL\">"
			+ "<Import userdialog=\"True\"><Zip name=\"z.zip\" entry=\"e.csv\"><CSV name=\"\" separator=\";\" reportindent=\"None\" decimal=\",\" dateformat=\"dd.MM.yyyy\" skiplines=\"2\""
			+ " skipuntil=\"ID*\" encoding=\"latin1\" header=\"False\" quoted=\"True\"/></Zip><IntoTable name=\"T_DATA\" append=\"True\"><Column name=\"A\" id=\"1\" as=\"X\" into=\"NAME\"/><Column like=\"B*\" into=\"NAME\"/></IntoTable></Import>"
			+ "<Import><Query type=\"SQLServer\"><Connection>Server=db</Connection><SQL>SELECT 1</SQL></Query><IntoTable name=\"T_DATA\"/></Import>"
			+ "<Import><XML name=\"a.xml\" decimal=\",\" dateformat=\"yyyy\"><Datatag name=\"Row\" attributedata=\"True\"/></XML><IntoTable name=\"T_DATA\"/></Import>"
			+ "<Import><Excel name=\"a.xlsx\" sheet=\"S\" range=\"R\" find=\"F\" header=\"False\"/><IntoTable name=\"T_DATA\"/></Import>"
			+ "<Export><Report name=\"R\"/><Excel name=\"o.xlsx\" sheet=\"S\"/></Export><Export><Query><SQL>SELECT 1</SQL></Query><CSV name=\"o.csv\" append=\"True\"/></Export>"
			+ "<FileOperation userdialog=\"True\"><Convert file=\"a\" to=\"b\"/></FileOperation><FileOperation><Download url=\"http://host/@YYYY\" to=\"b\"/></FileOperation>"
			+ "<CopyDB to=\"b\" overwrite=\"ModifiedToday\" delete_tenor=\"15D\"/><CrossCheck name=\"c\"/>"
			+ "<DataCheck name=\"d\"><IsEmpty comment=\"none\"><SQL>SELECT 1</SQL></IsEmpty><EqualCount><Sum><SQL comment=\"one\">SELECT 1</SQL></Sum><Sum><SQL>SELECT 2</SQL></Sum></EqualCount></DataCheck>"
			+ "<Bootstrapping/><Transaction><SQL comment=\"t\">DELETE FROM T</SQL><SQL>DELETE FROM U</SQL></Transaction><SQL>SELECT 1</SQL><OptimizeDB housekeeping=\"True\"/>"
			+ "<TradeFallback system=\"S\" comment=\"c\"/><RemoveDuplicates table=\"T\" action=\"Merge\"><KeyColumn name=\"A\"/><NumericalColumn name=\"V\" agg=\"SUM\"/></RemoveDuplicates></Job>");
		// Four Imports, two Exports, two FileOperations and nine single jobs.
		Assert.Equal(17, job.JobList.Count);
		var written = new XMLBuilder();
		job.ToXML(written);
		var again = new JobConfiguration();
		again.FromXML(written.ToString());
		var rewritten = new XMLBuilder();
		again.ToXML(rewritten);
		// The second write is compared with the first, not with the input text, because defaults
		// may be written out differently.
		Assert.Equal(written.ToString(), rewritten.ToString());
		Assert.Contains("<Query type=\"SQLServer\">", written.ToString());
		Assert.Contains("<IsEmpty comment=\"none\">", written.ToString());
		Assert.Contains("md=\"IR\"", written.ToString());

		// An element that names no job type is rejected.
		Assert.Throws<XmlException>(() => PRIVARA.Jobs.JobManager.Create(new XmlDocument { InnerXml = "<FillPowerBI/>" }.DocumentElement!));
	}

	[Fact]
	public void TransactionRollsBackAndTradeFallbackCopiesThePreviousTrades()
	{
		// The second statement fails, so the first one's insert is rolled back as well.
		JobRun failed = Run("TRANSACTION", "<Transaction><SQL>INSERT INTO T_DATA (ID) VALUES (1)</SQL><SQL>INSERT INTO NO_SUCH_TABLE VALUES (1)</SQL></Transaction>");
		Assert.True(failed.IsError);
		Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM T_DATA"));

		// previous is three days before the reference date, counted in Excel date numbers.
		Date today = PRIVARAGlobalSettings.ReferenceDate, previous = new Date(today.ExcelDate - 3);
		using (Command command = db.CreateCommand("INSERT INTO BUS_TRADE_ID (SYSTEM_ID, TRADE_ID) VALUES ('KERNEL', 'T1')"))
			command.ExecuteNonQuery();
		using (Command command = db.CreateCommand("INSERT INTO BUS_TRADE (PRIVARA_ID, DATE, TRADE_TYPE) VALUES (1, @D, 'Bond')"))
		{
			command.CreateAndAddParameter(ContentType.Date, "@D").Set(previous);
			command.ExecuteNonQuery();
		}
		JobRun fallback = Run("FALLBACK", "<TradeFallback system=\"KERNEL\"/>");
		Assert.True(fallback.IsOK, fallback.Message);
		// The message names the date the trades were copied from.
		Assert.Equal(string.Format(Properties.PRIVARARes.FallbackDateSystem, previous.ToDateTime().ToString("dd.MM.yyyy"), "KERNEL"), fallback.Message);
		using (Command command = db.CreateCommand("SELECT COUNT(*) FROM BUS_TRADE WHERE DATE=@D"))
		{
			command.CreateAndAddParameter(ContentType.Date, "@D").Set(today);
			using DataReader reader = command.ExecuteReader();
			Assert.True(reader.Read() && Convert.ToInt64(reader.Get(0)) == 1);
		}
		// A system with no earlier trades gives exit code 3.
		Assert.Equal("3", Run("NONE", "<TradeFallback system=\"OTHER\"/>").ExitCodeAsString);
	}

	[Fact]
	public void ExportsAQueryToExcelAndAReportToCSV()
	{
		using (Command command = db.CreateCommand("INSERT INTO T_DATA (ID, NAME, VALUE) VALUES (1, 'one', 1.5)"))
			command.ExecuteNonQuery();
		var report = new ReportConfiguration();
		report.FromXML("<Report name=\"R\"/>");
		report.SaveToDB(db);
		JobRun export = Run("EXPORT", "<Export><Query><SQL>SELECT NAME, VALUE*2 AS DOUBLE FROM T_DATA</SQL></Query><Excel name=\"" + Path_("query.xlsx") + "\"/></Export>"
			+ "<Export><Report name=\"R\"/><CSV name=\"" + Path_("report.csv") + "\"/></Export>");
		Assert.True(export.IsOK, export.Message);
		using (ISpreadsheet excel = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			// A query export writes to a sheet named "SQL Query". VALUE*2 turns 1.5 into 3.0.
			excel.OpenForReading(Path_("query.xlsx"), "SQL Query");
			Assert.Equal("DOUBLE", excel[1, 2]);
			Assert.Equal(3.0, Convert.ToDouble(excel[2, 2]));
		}
		Assert.True(File.Exists(Path_("report.csv")));

		// into a sheet at the cell found, or at A1 when it is not found
		WriteExcel(Path_("template.xlsx"));
		File.Copy(Path_("template.xlsx"), Path_("missing.xlsx"));
		Assert.True(Run("FIND", "<Export><Query><SQL>SELECT NAME, VALUE*2 AS DOUBLE FROM T_DATA</SQL></Query><Excel name=\"" + Path_("template.xlsx") + "\" sheet=\"Data\" find=\"VALUE\"/></Export>"
			+ "<Export><Table name=\"T_DATA\"/><Excel name=\"" + Path_("missing.xlsx") + "\" sheet=\"Data\" find=\"NONE\"/></Export>").IsOK);
		using (ISpreadsheet excel = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			excel.OpenForReading(Path_("template.xlsx"), "Data");
			// find="VALUE" matches C1, so the query's header starts there and its row goes into
			// row 2. Columns A and B keep the template's ID, NAME, 3 and "three".
			Assert.Equal(new object?[] { "ID", "NAME", "NAME", "DOUBLE", 3, "three", "one", 3.0 }, new object?[] { excel[1, 1], excel[1, 2], excel[1, 3], excel[1, 4], excel[2, 1], excel[2, 2], excel[2, 3], Convert.ToDouble(excel[2, 4]) });
		}
		using (ISpreadsheet excel = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			excel.OpenForReading(Path_("missing.xlsx"), "Data");
			// With the cell not found the table starts at A1. The template's third row is gone, as
			// the null shows.
			Assert.Equal(new object?[] { "ID", "NAME", "VALUE", 1, null }, new object?[] { excel[1, 1], excel[1, 2], excel[1, 3], excel[2, 1], excel[3, 1] });
		}

		// the next day's export into the same sheet has more rows
		using (Command command = db.CreateCommand("INSERT INTO T_DATA (ID, NAME, VALUE) VALUES (2, 'two', 2.5), (3, 'three', 3.5)"))
			command.ExecuteNonQuery();
		// Reruns the saved EXPORT job. Its query sheet now has three data rows, and the third,
		// 'three', is in row 4.
		Assert.True(JobRun.Execute("EXPORT", false).IsOK);
		using (ISpreadsheet excel = PRIVARAGlobalSettings.GetSpreadsheetObject())
		{
			excel.OpenForReading(Path_("query.xlsx"), "SQL Query");
			Assert.Equal("three", excel[4, 1]);
		}
	}

	/// <summary>
	/// Every control below the given one, each listed before its own children.
	/// </summary>
	static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => All(c).Prepend(c));

	// the four eyes: the first user confirms in the job's dialog, the run stays a warning until a second user confirms
	[Fact]
	public void CrossCheckIsConfirmedByTheFirstUser()
	{
		// Set through the private static field for the dialogs of this test, and reset in finally
		// so later tests do not see this form.
		var field = typeof(PRIVARAApplication).GetField("mainForm", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
		using var form = new PRIVARAMainForm();
		field.SetValue(null, form);
		var buttons = new List<string>();
		var cutTexts = new List<string>();   // buttons narrower than their texts
		using var timer = new System.Windows.Forms.Timer { Interval = 50 };
		timer.Tick += (s, e) =>
		{
			foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
			{
				var choices = All(dialog).OfType<Button>().ToList();
				buttons.Add(string.Join(",", choices.Select(b => b.DialogResult)));
				cutTexts.AddRange(choices.Where(b => b.Width < TextRenderer.MeasureText(b.Text, b.Font).Width).Select(b => b.Text));
				(choices.FirstOrDefault(b => b.DialogResult == DialogResult.Yes) ?? choices.Last()).PerformClick();
			}
		};
		timer.Start();
		try
		{
			// The first confirmation leaves the run at 32, a warning that waits for the second
			// user.
			Assert.Equal("32", Run("CONFIRM", "<CrossCheck name=\"rates\"/>").ExitCodeAsString);
			Assert.Equal(PRIVARAApplication.GetUserName(), Scalar("SELECT USERNAME_1 FROM AUDIT_CROSS_CHECK WHERE NAME='rates'"));
			// the same user again may only delete or cancel; the stored confirmation keeps its hash
			Assert.Equal("32", JobRun.Execute("CONFIRM", false).ExitCodeAsString);
			// The first run offered Yes and Cancel, the repeat by the same user No and Cancel.
			Assert.Equal(new[] { "Yes,Cancel", "No,Cancel" }, buttons);
			Assert.Empty(cutTexts);
			Assert.NotNull(Scalar("SELECT USERNAME_1 FROM AUDIT_CROSS_CHECK WHERE NAME='rates'"));
		}
		finally
		{
			field.SetValue(null, null);
		}
	}

	// the job editor as a job panel's gear opens it, the plan editor with its wizard as Config > Plan opens it; both save to the database
	[Fact]
	public void JobAndPlanEditorsOpenAndSave()
	{
		SaveJob("D", "<OptimizeDB/>");
		SaveJob("A", "<SQL>SELECT 1</SQL>");
		SaveJob("C", "<SQL>SELECT 2</SQL>");
		var plan = new PlanConfiguration();
		plan.FromXML("<Plan name=\"P\"><Job name=\"D\"><Successor name=\"A\"/></Job><Job name=\"A\"><Fallback name=\"C\"/></Job></Plan>");
		plan.SaveToDB(db);
		using var form = new PRIVARAMainForm();
		form.Show();
		var jobPage = new ConfigTabPage(Properties.PRIVARARes.Job, JobConfiguration.GetCurrentConfiguration("D"), false);
		form.AddTabPage(jobPage);
		// The tuple is the attribute name, its old value and its new value.
		jobPage.HandleCommand(new ConfigTabPage.EditAttributeCommand(jobPage, (XMLTreeNode)jobPage.Root.Nodes[0], System.Tuple.Create("housekeeping", "", "True")));
		jobPage.HandleCommand(ToolStripCommandEnum.SaveDB);
		// Line breaks and indentation are removed before comparing.
		Assert.Equal("<Job name=\"D\"><OptimizeDB housekeeping=\"True\"/></Job>", ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Job, "D").XML.Replace("\r", "").Replace("\n", "").Replace("    ", ""));

		var planPage = new ConfigTabPage(Properties.PRIVARARes.Plan, PlanConfiguration.GetCurrentPlan("P")!, false);
		form.AddTabPage(planPage);
		var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
		var wizard = (PlanConfigurationWizard)typeof(ConfigTabPage).GetField("wizardWindow", flags)!.GetValue(planPage);
		// The wizard's job list outside the plan panel shows every saved job.
		Assert.Equal(new[] { "A", "C", "D" }, All(wizard).OfType<JobPanel>().Where(p => p.Parent is not PlanPanel).Select(p => p.JobName).OrderBy(n => n));
		// Alt+click on the fallback C with D selected: the line D -> A goes
		((PlanPanel)typeof(PlanConfigurationWizard).GetField("wizardPlanPanel", flags)!.GetValue(wizard)).SetSelectedJob("D");
		wizard.ToggleLineWith("C");
		planPage.HandleCommand(ToolStripCommandEnum.SaveDB);
		// D's only successor line, to A, is gone.
		Assert.Empty(PlanConfiguration.GetCurrentPlan("P")!.GetPlanItem("D").SuccessorList);
	}

	// Stop empties the queue, the pause button of a queued job skips it (its successors run), the info button shows the last run
	[Fact]
	public void PlanStopsSkipsAndShowsTheLastRun()
	{
		SaveJob("FIRST", "<SQL>INSERT INTO T_DATA (ID) VALUES (1)</SQL>");
		SaveJob("SECOND", "<SQL>INSERT INTO T_DATA (ID) VALUES (2)</SQL>");
		SaveJob("THIRD", "<SQL>INSERT INTO T_DATA (ID) VALUES (3)</SQL>");
		RunPlan("<Plan name=\"STEPS\"><Job name=\"FIRST\"><Successor name=\"SECOND\"/></Job><Job name=\"SECOND\"><Successor name=\"THIRD\"/></Job><Job name=\"THIRD\"/></Plan>", page =>
		{
			// the jobs taken out of the queue show again the status they had before
			JobPanel[] queued = All(page).OfType<JobPanel>().Where(p => p.JobName != "FIRST").ToArray();
			string[] Statuses() => queued.Select(p => ((Control)typeof(JobPanel).GetField("status", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(p)!).Text).ToArray();
			string[] before = Statuses();
			page.HandleCommand(ToolStripCommandEnum.StartAll);
			// Stop follows StartAll at once. FIRST may already be running, so only the other jobs
			// are checked.
			page.HandleCommand(ToolStripCommandEnum.Stop);
			Assert.Equal(before, Statuses());
			WaitForRuns(0);
			// Gives a FIRST that has already started time to finish and write its run, so done is
			// 0 or 1.
			Thread.Sleep(500);
			WaitForRuns(0);
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM AUDIT_RUN WHERE JOB<>'FIRST'"));
			long done = Convert.ToInt64(Scalar("SELECT COUNT(*) FROM AUDIT_RUN"));

			page.HandleCommand(ToolStripCommandEnum.StartAll);
			JobPanel second = All(page).OfType<JobPanel>().Single(p => p.JobName == "SECOND");
			// SECOND is skipped while it waits in the queue. It gets -128, and THIRD still runs
			// after it.
			second.SetSkip();
			WaitForRuns((int)done + 3);
			var codes = ExitCodes();
			Assert.Equal(new long[] { 0, -128, 0 }, new[] { "FIRST", "SECOND", "THIRD" }.Select(j => codes[j]));
			Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM T_DATA WHERE ID=2"));
			Assert.True(second.JobRun.IsSkipped);

			var titles = new List<string>();
			using var timer = new System.Windows.Forms.Timer { Interval = 50 };
			timer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => { titles.Add(f.Text); f.Close(); });
			timer.Start();
			// Calls the info button's handler directly. The dialog it opens is titled with the job
			// name.
			typeof(JobPanel).GetMethod("ShowInfo", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(second, new object?[] { null, EventArgs.Empty });
			Assert.Equal(new[] { "SECOND" }, titles);
		});
	}

	// on a holiday the run of the plan is asked for; cancelled, the jobs can still be run one by one
	[Fact]
	public void CancellingThePlanOnAHolidayLeavesTheJobsToRunAlone()
	{
		var calendar = new CalendarConfig();
		// Saturday is a holiday in this calendar, and the reference date set next falls on a
		// Saturday.
		calendar.FromXML("<Calendar name=\"WE\"><DayOfWeek name=\"Saturday\"/></Calendar>");
		var property = typeof(PRIVARAGlobalSettings).GetProperty("Calendar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
		property.SetValue(null, new Calendar(calendar));
		PRIVARAGlobalSettings.ReferenceDate = new Date(2024, 6, 1);
		SaveJob("ONE", "<SQL>SELECT 1</SQL>");
		try
		{
			RunPlan("<Plan name=\"HOLIDAY\"><Job name=\"ONE\"/></Plan>", page =>
			{
				// The question about running on a holiday is closed unanswered, so no job of the
				// plan runs.
				TestDialogs.ClosingMessageBoxes(() => page.HandleCommand(ToolStripCommandEnum.StartAll));
				Assert.Equal(0L, Scalar("SELECT COUNT(*) FROM AUDIT_RUN"));
				Assert.True(page.Add("ONE"));
				WaitForRuns(1);
				Assert.Equal(new Dictionary<string, long> { ["ONE"] = 0 }, ExitCodes());
			});
		}
		finally
		{
			// Puts back a default calendar for the following tests.
			property.SetValue(null, new Calendar());
		}
	}

	// a dated copy of the database; the copies older than delete_tenor go, an existing copy is kept when overwrite is Never
	[Fact]
	public void CopyDBDeletesOldCopiesAndNeverOverwrites()
	{
		// Both files are older than the 5-day delete_tenor. Only copy_20000101, the one named like
		// a dated copy, is deleted, as the assertion shows.
		File.WriteAllText(Path_("copy_20000101.sqlite3"), "old");
		File.SetLastWriteTime(Path_("copy_20000101.sqlite3"), new DateTime(2000, 1, 1));
		File.WriteAllText(Path_("copy_other.sqlite3"), "other");
		File.SetLastWriteTime(Path_("copy_other.sqlite3"), new DateTime(2000, 1, 1));
		// @YYYY, @MM and @DD take the year, month and day of the reference date.
		JobRun copy = Run("COPY", "<CopyDB to=\"" + Path_("copy_@YYYY@MM@DD") + "\" overwrite=\"Never\" delete_tenor=\"5D\"/>");
		Assert.True(copy.IsOK, copy.Message);
		Date today = PRIVARAGlobalSettings.ReferenceDate;
		Assert.Equal(new[] { "copy_" + today.Year.ToString("0000") + today.Month.ToString("00") + today.Day.ToString("00") + ".sqlite3", "copy_other.sqlite3" },
			Directory.GetFiles(test.Folder, "copy_*").Select(Path.GetFileName).OrderBy(n => n));
		// A second run on the same day finds the day's copy, and overwrite="Never" makes that an
		// error.
		Assert.True(JobRun.Execute("COPY", false).IsError);
	}
}
