using System.Reflection;
using System.Xml;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.GUI;
using PRIVARA.Properties;

namespace PRIVARA.Tests;

// The XML config editor (ConfigTabPage) and the audit (ConfigAuditTabPage), each on a fresh SQLite database made by
// Database.CreateSQLiteDB, inside the program's main window, as the Config/DB menu handlers open them.
[Collection("PRIVARA")]
public class ConfigEditorTests
{
	/// <summary>
	/// Children of the root: 0 ID, 1 LABEL, 2 AMOUNT, 3 PrimaryKey. The tests address nodes by
	/// these indices.
	/// </summary>
	private const string TableXml = "<Table name=\"TEST_EDITOR\"><ColumnDefinition name=\"ID\" content=\"Int\"/><ColumnDefinition name=\"LABEL\" content=\"Text\" nullable=\"True\"/><ColumnDefinition name=\"AMOUNT\" content=\"Double\" nullable=\"True\"/><PrimaryKey><Column name=\"ID\"/></PrimaryKey></Table>";
	/// <summary>
	/// Children of the root: 0 Saturday, 1 Sunday, 2 the New Year DayOfYear.
	/// </summary>
	private const string CalendarXml = "<Calendar name=\"TestCalendar\"><DayOfWeek name=\"Saturday\"/><DayOfWeek name=\"Sunday\"/><DayOfYear name=\"New Year\" day=\"1\" month=\"1\"/></Calendar>";
	private const string JobXml = "<Job name=\"TestJob\"><OptimizeDB/></Job>";

	// type, a valid document, the node edited (child indices from the root), its attribute, the new value
	public static IEnumerable<object[]> ConfigurationTypes() => new[]
	{
		new object[] { "Table", TableXml, new[] { 2 }, "content", "Text" },
		new object[] { "Calendar", CalendarXml, new[] { 2 }, "day", "2" },
		new object[] { "Job", JobXml, new[] { 0 }, "housekeeping", "True" },
		new object[] { "Plan", "<Plan name=\"TestPlan\"><Job name=\"TestJob\"/></Plan>", new int[0], "name", "TestPlan2" },
		new object[] { "Report", "<Report name=\"TestReport\"><Engine><Trade/></Engine></Report>", new int[0], "currency", "USD" },
		new object[] { "IRCurve", "<IRCurve name=\"EUR_TEST\" currency=\"EUR\" calendar=\"TestCalendar\"><Instruments><Loan quote_id=\"EUR_1M\" tenor=\"1M\" daycount=\"ACT/360\"/></Instruments></IRCurve>", new[] { 0, 0 }, "tenor", "3m" },
		new object[] { "CurveAssignment", "<CurveAssignment name=\"TestAssignment\"/>", new int[0], "name", "TestAssignment2" },
	};

	// the configuration each menu handler hands the editor
	private static AbstractConfiguration NewConfiguration(string type) => type switch
	{
		"Table" => new TableConfiguration(),
		"Calendar" => new CalendarConfig(),
		"Job" => new JobConfiguration(),
		"Plan" => new PlanConfiguration(),
		"Report" => new ReportConfiguration(),
		"IRCurve" => new YieldCurveConfiguration(),
		"CurveAssignment" => new CurveAssignmentConfig(),
		_ => throw new ArgumentException(type),
	};

	/// <summary>
	/// Path {2} is AMOUNT in the table and the DayOfYear in the calendar. {0, 0} is the Loan inside
	/// Instruments. An empty path edits the root.
	/// </summary>
	[Theory]
	[MemberData(nameof(ConfigurationTypes))]
	public void EditSaveAndReadTheNewVersionBack(string type, string xml, int[] path, string attribute, string value)
	{
		using var db = new FreshDatabase();
		// The plan names TestJob, so the job is saved first.
		if (type == "Plan")
		{
			SaveThroughEditor("Job", JobXml);
		}

		using var editor = new Editor(NewConfiguration(type));
		editor.Paste(xml);
		XMLTreeNode node = editor.Node(path);
		editor.Page.HandleCommand(new ConfigTabPage.EditAttributeCommand(editor.Page, node,
			Tuple.Create(attribute, node.AttributeList.GetValueFor(attribute), value)));
		// Read after the edit, because for Plan and CurveAssignment the edit changes the name
		// itself.
		string name = editor.Page.Root.AttributeList.GetValueFor("name");
		editor.Do(ToolStripCommandEnum.SaveDB);

		// No dialog at all means no error and no question on saving.
		Assert.Empty(editor.Dialogs.Texts);
		// Disabled again, so nothing is left unsaved.
		Assert.False(editor.Page.IsEnabled(ToolStripCommandEnum.SaveDB));
		ConfigurationInfo info = ConfigurationInfo.GetCurrentConfigurationInfo((DocumentTypeEnum)Enum.Parse(typeof(DocumentTypeEnum), type), name);
		Assert.NotNull(info);
		Assert.Contains($"{attribute}=\"{value}\"", info.XML);
		// The new version is valid from the reference date, saved by this user and not yet
		// confirmed.
		Assert.Equal(PRIVARAGlobalSettings.ReferenceDate, info.ValidFrom);
		Assert.Equal(Environment.UserName, info.UserName1);
		Assert.Equal(PRIVARARes.ConfigUnconfirmed, info.GetComment());
		if (type == "Table")
		{
			// Saving a table also changes its definition in the database, where column 2 turns to
			// Text.
			Assert.Equal(ContentType.Text, PRIVARAGlobalSettings.PrimaryDatabase.GetTableConfiguration(name).GetColumnDefinition(2).ContentType);
		}
	}

	[Fact]
	public void UndoAndRedoRestoreTheTree()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new TableConfiguration());
		Assert.False(editor.Page.IsEnabled(ToolStripCommandEnum.Undo));
		editor.Paste(TableXml);
		// Holds the XML after the paste and after each step. Every step must change it.
		var states = new List<string> { editor.Xml };

		void Step(Action action)
		{
			action();
			Assert.NotEqual(states[states.Count - 1], editor.Xml);
			states.Add(editor.Xml);
		}

		XMLTreeNode primaryKey = editor.Node(3);
		Step(() => editor.Select(primaryKey).Do(ToolStripCommandEnum.InsertItem));   // a Column, the only child PrimaryKey takes
		Step(() => editor.Select(editor.Node(3, 0)).Do(ToolStripCommandEnum.NewItem));
		Step(() => editor.Page.HandleCommand(new ConfigTabPage.EditAttributeCommand(editor.Page, editor.Node(3, 1),
			Tuple.Create("name", "", "LABEL"))));
		Step(() => editor.Select(editor.Node(1)).Do(ToolStripCommandEnum.MoveUp));
		Step(() => editor.Select(editor.Node(1)).Do(ToolStripCommandEnum.MoveDown));
		Step(() => editor.Select(editor.Node(2)).Do(ToolStripCommandEnum.Delete));
		// MoveUp puts LABEL first, and MoveDown then moves ID behind AMOUNT. So the node deleted
		// is ID's definition, while the primary key still lists ID after the two new columns.
		Assert.Equal("<Table name=\"TEST_EDITOR\"><ColumnDefinition name=\"LABEL\" content=\"Text\" nullable=\"True\" /><ColumnDefinition name=\"AMOUNT\" content=\"Double\" nullable=\"True\" /><PrimaryKey><Column /><Column name=\"LABEL\" /><Column name=\"ID\" /></PrimaryKey></Table>",
			Compact(editor.Xml));

		// One Undo per step, walking the states back.
		for (int i = states.Count - 1; i > 0; i--)
		{
			editor.Do(ToolStripCommandEnum.Undo);
			Assert.Equal(states[i - 1], editor.Xml);
		}
		editor.Do(ToolStripCommandEnum.Undo);   // the paste itself
		Assert.Null(editor.Page.Root);
		// Nothing is left to undo.
		Assert.False(editor.Page.IsEnabled(ToolStripCommandEnum.Undo));
		editor.Do(ToolStripCommandEnum.Redo);
		Assert.Equal(states[0], editor.Xml);
		for (int i = 1; i < states.Count; i++)
		{
			editor.Do(ToolStripCommandEnum.Redo);
			Assert.Equal(states[i], editor.Xml);
		}
		// All steps are redone, so nothing is left to redo.
		Assert.False(editor.Page.IsEnabled(ToolStripCommandEnum.Redo));
	}

	[Fact]
	public void MoveRightAndLeftNestAndUnnestANodeAndTheDTDColoursTheError()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new TableConfiguration());
		editor.Paste(TableXml);
		string original = editor.Xml;
		XMLTreeNode label = editor.Node(1);

		editor.Select(label).Do(ToolStripCommandEnum.MoveRight);
		Assert.Same(editor.Node(0), label.Parent);
		Assert.True(label.Parent.HasError);   // ColumnDefinition is EMPTY in the DTD
		Assert.Equal(XMLTreeNode.ColorError, label.Parent.ForeColor);
		// The root shows that an error sits below it.
		Assert.Equal(XMLTreeNode.ColorChildError, editor.Page.Root.ForeColor);

		editor.Select(label).Do(ToolStripCommandEnum.MoveLeft);
		Assert.Equal(original, editor.Xml);
		Assert.False(editor.Node(0).HasError);
		Assert.False(editor.Page.Root.HasChildError);
	}

	[Fact]
	public void CutCopyAndPasteGoThroughTheClipboard()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new CalendarConfig());
		editor.Paste(CalendarXml);

		editor.Select(editor.Node(2)).Do(ToolStripCommandEnum.CopyItem);
		Assert.Equal("<DayOfYear name=\"New Year\" day=\"1\" month=\"1\" />", Compact(Clipboard.GetText()));
		editor.Select(editor.Node(0)).Do(ToolStripCommandEnum.Paste);   // DayOfWeek takes no children: pasted behind it
		Assert.Equal(new[] { "DayOfWeek Saturday", "DayOfYear New Year", "DayOfWeek Sunday", "DayOfYear New Year" },
			editor.Page.Root.Children.Select(n => n.Text));

		editor.Select(editor.Node(0)).Do(ToolStripCommandEnum.Cut);
		// Four children after the paste, minus the one cut.
		Assert.Equal(3, editor.Page.Root.Nodes.Count);
		Assert.Equal("<DayOfWeek name=\"Saturday\" />", Compact(Clipboard.GetText()));
		editor.Select(editor.Page.Root).Do(ToolStripCommandEnum.Paste);   // the root takes it as its first child
		Assert.Equal("DayOfWeek Saturday", editor.Node(0).Text);
	}

	[Fact]
	public void NewAndInsertOfferTheDTDsChoicesInAMenu()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new CalendarConfig());
		editor.Paste(CalendarXml);

		editor.Select(editor.Page.Root).Do(ToolStripCommandEnum.InsertItem);
		ContextMenuStrip menu = OpenMenu();
		// Numbered in the DTD's order, so Items[1] is DayOfYear.
		Assert.Equal(new[] { "1 - DayOfWeek", "2 - DayOfYear", "3 - EasterOffset", "4 - WeekdayOfMonth", "5 - AdventOffset", "6 - WorkOnUltimo" },
			menu.Items.Cast<ToolStripItem>().Select(i => i.Text));
		// OnItemClicked is protected. Raising it stands in for the user's click.
		typeof(ToolStrip).GetMethod("OnItemClicked", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(menu, new object[] { new ToolStripItemClickedEventArgs(menu.Items[1]) });   // inserted as the first child
		Assert.Equal("DayOfYear", editor.Node(0).ElementName);
		menu.Dispose();

		editor.Select(editor.Node(0)).Do(ToolStripCommandEnum.NewItem);
		menu = OpenMenu();
		typeof(ToolStripDropDown).GetMethod("OnKeyPress", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(menu, new object[] { new KeyPressEventArgs('6') });   // the digit picks, behind the selected node
		Assert.Equal("WorkOnUltimo", editor.Node(1).ElementName);
		menu.Dispose();
	}

	private static ContextMenuStrip OpenMenu()
	{
		// The context menu is found through ToolStripManager's private list of weak references. It
		// is the visible one whose Tag is a node paired with an index.
		var toolStrips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		return toolStrips.Select(w => w.Target).OfType<ContextMenuStrip>().Single(m => m.Visible && m.Tag is Tuple<XMLTreeNode, int>);
	}

	[Fact]
	public void CheckFindsTheDTDErrorOfABrokenDocument()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new CalendarConfig());
		editor.Paste("<Calendar name=\"Broken\"><DayOfWeek name=\"Someday\"/><DayOfYear name=\"New Year\" day=\"1\" month=\"1\"/></Calendar>");

		XMLTreeNode broken = editor.Node(0);
		Assert.True(broken.HasError);
		// The tooltip carries the DTD message for the bad value.
		Assert.Equal(string.Format(PRIVARARes.DTDInvalidAttributeValue, "name", "Someday"), broken.ToolTipText);
		Assert.Equal(XMLTreeNode.ColorError, broken.ForeColor);

		editor.Do(ToolStripCommandEnum.Check);
		Assert.Contains(editor.Dialogs.Texts, t => t.StartsWith(PRIVARARes.ConfigCheckFailed));
		Assert.NotEqual(XMLTreeNode.ColorAllOK, editor.Page.Root.ForeColor);

		editor.Do(ToolStripCommandEnum.SaveDB);   // a document that fails the check is not saved
		Assert.Null(ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "Broken"));

		editor.Page.HandleCommand(new ConfigTabPage.EditAttributeCommand(editor.Page, broken, Tuple.Create("name", "Someday", "Monday")));
		Assert.False(broken.HasError);
		// Cleared so the next assertion sees only the second check's dialogs.
		editor.Dialogs.Texts.Clear();
		editor.Do(ToolStripCommandEnum.Check);
		Assert.Empty(editor.Dialogs.Texts);
		Assert.Equal(XMLTreeNode.ColorAllOK, broken.ForeColor);
	}

	[Theory]
	[InlineData("<Import><CSV name=\"a.csv\"/><IntoTable name=\"T\"/></Import>", false)]
	[InlineData("<Import><IntoTable name=\"T\"/><CSV name=\"a.csv\"/></Import>", true)]   // sequence in the wrong order
	[InlineData("<Import><CSV name=\"a.csv\"/><Excel name=\"b.xlsx\"/><IntoTable name=\"T\"/></Import>", true)]   // two of a choice
	[InlineData("<DataCheck name=\"c\"><IsEmpty><SQL>x</SQL></IsEmpty><NotEmpty><SQL>y</SQL></NotEmpty><IsEmpty><SQL>z</SQL></IsEmpty></DataCheck>", false)]
	[InlineData("<DataCheck name=\"c\"><EqualCount><Sum><SQL>x</SQL></Sum><Sum><SQL>y</SQL><SQL>z</SQL></Sum></EqualCount></DataCheck>", false)]
	[InlineData("<DataCheck name=\"c\"><EqualCount><Sum><SQL>x</SQL></Sum></EqualCount></DataCheck>", true)]   // a second Sum missing
	[InlineData("<DataCheck name=\"c\"><EqualCount><Sum/><Sum><SQL>y</SQL></Sum></EqualCount></DataCheck>", true)]   // Sum needs an SQL
	[InlineData("<Transaction><SQL>x</SQL><SQL/></Transaction>", true)]   // SQL is ANY: its text must not be empty
	public void TheDTDColoursAgreeWithTheDTDValidation(string job, bool error)
	{
		// Each case is wrapped in a job. The tree's colouring and FromXML, which throws on an
		// invalid document, must reach the same verdict.
		string xml = "<Job name=\"J\">" + job + "</Job>";
		var dtd = Parser.ParseDTD(new JobConfiguration().DTD);
		XMLTreeNode root = XMLTreeNode.CreateTree(XMLFile.Parse(xml), dtd);
		bool colouredAsError = root.HasChildError;
		Assert.Equal(error, colouredAsError);
		Exception check = Record.Exception(() => new JobConfiguration().FromXML(xml));
		Assert.Equal(error, check != null);
	}

	[Fact]
	public void AnExportedFileImportsAgain()
	{
		using var db = new FreshDatabase();
		string file = Path.Combine(db.Directory, "calendar.xml");
		string exported;
		using (var editor = new Editor(new CalendarConfig()))
		{
			editor.Paste(CalendarXml);
			exported = editor.Xml;
			editor.Dialogs.FileName = file;
			editor.Do(ToolStripCommandEnum.Export);
			// Export writes exactly the editor's XML.
			Assert.Equal(exported, File.ReadAllText(file));
		}

		using (var editor = new Editor(new CalendarConfig()))
		{
			editor.Paste("<Calendar name=\"Other\"/>");
			editor.Dialogs.FileName = file;
			editor.Do(ToolStripCommandEnum.Import);
			Assert.Equal(exported, editor.Xml);
			// The whole import is one undo step.
			editor.Do(ToolStripCommandEnum.Undo);
			Assert.Equal("<Calendar name=\"Other\" />", Compact(editor.Xml));

			File.WriteAllText(file, "<Calendar name=");   // not XML: the parse error alone is reported, the tree stays
			using var log = new StringWriter();
			var listener = new System.Diagnostics.TextWriterTraceListener(log);
			// The trace log catches what the import reports. The listener is removed before the
			// assertions.
			System.Diagnostics.Trace.Listeners.Add(listener);
			editor.Do(ToolStripCommandEnum.Import);
			System.Diagnostics.Trace.Listeners.Remove(listener);
			Assert.Equal("<Calendar name=\"Other\" />", Compact(editor.Xml));
			Assert.Contains(PRIVARARes.ErrorXMLParsing, log.ToString());
			Assert.DoesNotContain(nameof(NullReferenceException), log.ToString());
		}
	}

	[Fact]
	public void ChoosingNameAndValidFromShowsThatVersion()
	{
		using var db = new FreshDatabase();
		Date first = PRIVARAGlobalSettings.ReferenceDate;
		SaveThroughEditor("Calendar", CalendarXml);
		// Ten days later, so two versions with different valid-from dates exist.
		PRIVARAGlobalSettings.ReferenceDate = first + 10;
		SaveThroughEditor("Calendar", CalendarXml.Replace("Sunday", "Monday"));

		using var editor = new Editor(new CalendarConfig());
		ComboBox validFrom = editor.Field<ComboBox>("configValidFromCombo");
		editor.ChooseName("TestCalendar");
		// The newest version comes first.
		Assert.Equal(new object[] { first + 10, first }, validFrom.Items.Cast<object>());
		Assert.Contains("Monday", editor.Xml);

		// Picking the older date shows that version, which is still unconfirmed.
		validFrom.SelectedItem = first;
		Assert.Contains("Sunday", editor.Xml);
		Assert.Equal(PRIVARARes.ConfigUnconfirmed, editor.Field<Control>("configLabel").Text);

		editor.Select(editor.Node(0)).Do(ToolStripCommandEnum.Delete);
		editor.Do(ToolStripCommandEnum.RefreshDB);   // discards the change after asking, shows the current version again
		// The one question asks whether to discard the change.
		Assert.Single(editor.Dialogs.Texts);
		Assert.Contains("Monday", editor.Xml);
		// Refresh also empties the undo history.
		Assert.False(editor.Page.IsEnabled(ToolStripCommandEnum.Undo));
	}

	[Fact]
	public void NewItemOnAnEmptyEditorInsertsTheRootAndDeletingTheRootSavesAnEmptyVersion()
	{
		using var db = new FreshDatabase();
		using (var editor = new Editor(new CalendarConfig()))
		{
			editor.Do(ToolStripCommandEnum.NewItem);
			Assert.Equal("Calendar", editor.Page.Root.ElementName);
			Assert.True(editor.Page.Root.HasError);   // name is #REQUIRED
			editor.Do(ToolStripCommandEnum.Undo);
			Assert.Null(editor.Page.Root);
		}

		SaveThroughEditor("Calendar", CalendarXml);
		var calendar = new CalendarConfig { Name = "TestCalendar" };
		calendar.LoadFromDB();
		using (var editor = new Editor(calendar))   // an existing configuration, as the plan's gear button opens a job
		{
			editor.Select(editor.Page.Root).Do(ToolStripCommandEnum.Delete);
			Assert.Null(editor.Page.Root);
			editor.Do(ToolStripCommandEnum.SaveDB);
		}
		ConfigurationInfo deleted = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar");
		// A configuration saved without a root is stored as an empty version.
		Assert.True(deleted.IsEmpty());
	}

	[Fact]
	public void AttributesAndTextAreEditedInTheGridAndTheTextBox()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new JobConfiguration());
		editor.Paste("<Job name=\"TestJob\"><SQL comment=\"first\">SELECT 1</SQL><OptimizeDB housekeeping=\"True\" undeclared=\"x\"/></Job>");
		// Grid columns: 0 the name, 1 the value, 2 the default button, 3 a combo box of the DTD's
		// values.
		var grid = editor.Field<DataGridView>("attributeGridView");
		TextBox text = editor.Field<TextBox>("pcdataBox");
		void DefaultButton(int row) => typeof(DataGridView).GetMethod("OnCellContentClick", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(grid, new object[] { new DataGridViewCellEventArgs(2, row) });

		editor.Select(editor.Node(1));
		Assert.Equal(new object[] { "housekeeping", "True", "False" }, new[] { grid[0, 0].Value, grid[1, 0].Value, grid[2, 0].Value });
		// An empty choice comes first, then the DTD's values.
		Assert.Equal(new object[] { "", "True", "False" }, ((DataGridViewComboBoxCell)grid[3, 0]).Items.Cast<object>());
		grid.CurrentCell = grid[3, 0];
		grid.BeginEdit(false);   // the DTD's values in a combo box
		var values = (ComboBox)grid.EditingControl;
		values.SelectedIndex = 2;
		// Setting SelectedIndex from code does not raise SelectionChangeCommitted, so it is raised
		// here by hand.
		typeof(ComboBox).GetMethod("OnSelectionChangeCommitted", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(values, new object[] { EventArgs.Empty });
		grid.EndEdit();
		Assert.Equal("False", editor.Node(1).AttributeList.GetValueFor("housekeeping"));
		editor.Do(ToolStripCommandEnum.Undo);
		Assert.Equal("True", editor.Node(1).AttributeList.GetValueFor("housekeeping"));
		DefaultButton(0);   // sets the DTD's default
		Assert.Equal("False", editor.Node(1).AttributeList.GetValueFor("housekeeping"));
		DefaultButton(1);   // removes an attribute the DTD does not know
		Assert.False(editor.Node(1).AttributeList.Contains("undeclared"));
		editor.Select(editor.Node(0));
		DefaultButton(0);   // a declared attribute without default stays
		Assert.Equal("first", editor.Node(0).AttributeList.GetValueFor("comment"));
		editor.Select(editor.Node(1));
		// A typed value reaches the node only when OnCellEndEdit runs.
		grid[1, 0].Value = "Maybe";
		typeof(DataGridView).GetMethod("OnCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(grid, new object[] { new DataGridViewCellEventArgs(1, 0) });
		Assert.Equal("Maybe", editor.Node(1).AttributeList.GetValueFor("housekeeping"));
		Assert.True(editor.Node(1).HasError);   // not one of the DTD's values
		// A value outside the DTD's list turns the cell red.
		Assert.Equal(Color.Red, grid[1, 0].Style.BackColor);

		editor.Select(editor.Node(0));
		Assert.Equal("SELECT 1", text.Text);
		text.Text = "SELECT 2";
		text.Text = "SELECT 23";
		Assert.Equal("SELECT 23", editor.Node(0).PCData);
		editor.Do(ToolStripCommandEnum.Undo);   // the typing is one step
		Assert.Equal("SELECT 1", editor.Node(0).PCData);
		Assert.Equal("SELECT 1", text.Text);
	}

	[Fact]
	public void TheGlobalSettingsAreEditedAndSavedToTheirFile()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(PRIVARAGlobalSettings.The);
		Assert.Equal("PRIVARAGlobalSettings", editor.Page.Root.ElementName);
		editor.Page.HandleCommand(new ConfigTabPage.EditAttributeCommand(editor.Page, editor.Page.Root, Tuple.Create("has_pdf", "", "True")));
		editor.Do(ToolStripCommandEnum.SaveDB);

		Assert.Contains(editor.Dialogs.Texts, t => t.StartsWith(PRIVARARes.PleaseConfirm));   // the question before the file is overwritten
		// The attribute is written to the file named by the global settings and takes effect at
		// once.
		Assert.Contains("has_pdf=\"True\"", File.ReadAllText(db.SettingsFile));
		Assert.True(PRIVARAGlobalSettings.IsPdfInstalled());
		Assert.NotNull(PRIVARAGlobalSettings.PrimaryDatabase);
	}

	[Fact]
	public void HelpShowsTheDTD()
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new CalendarConfig());
		TextBox dtd = editor.Field<TextBox>("dtdTextBox");
		// Help shows and hides the DTD text box in turn.
		Assert.False(dtd.Visible);
		editor.Do(ToolStripCommandEnum.Help);
		Assert.True(dtd.Visible);
		Assert.Equal(new CalendarConfig().DTD, dtd.Text);
		editor.Do(ToolStripCommandEnum.Help);
		Assert.False(dtd.Visible);
	}

	[Fact]
	public void ThePlanWizardOpensOnTheTreeAndBack()
	{
		using var db = new FreshDatabase();
		SaveThroughEditor("Job", JobXml);
		using var editor = new Editor(new PlanConfiguration());
		editor.Paste("<Plan name=\"TestPlan\"><Job name=\"TestJob\"/></Plan>");
		Assert.True(editor.Page.IsEnabled(ToolStripCommandEnum.Wizard));

		editor.Do(ToolStripCommandEnum.Wizard);
		// Wizard switches between the XML tree and the wizard on each call.
		Assert.False(editor.Field<bool>("IsInXMLMode"));
		Assert.IsType<PlanConfigurationWizard>(editor.Field<ConfigWizardWindow>("wizardWindow"));
		editor.Do(ToolStripCommandEnum.Wizard);
		Assert.True(editor.Field<bool>("IsInXMLMode"));
		editor.Do(ToolStripCommandEnum.SaveDB);

		editor.Do(ToolStripCommandEnum.Wizard);
		editor.Do(ToolStripCommandEnum.RefreshDB);   // reloads the saved plan under the wizard
		Assert.False(editor.Field<bool>("IsInXMLMode"));
		Assert.Equal("Job TestJob", editor.Node(0).Text);
		Assert.Empty(editor.Dialogs.Texts);

		using var second = new Editor(new PlanConfiguration());
		second.ChooseName("TestPlan");   // a plan opens in the wizard
		Assert.False(second.Field<bool>("IsInXMLMode"));
	}

	[Theory]
	[InlineData(CalendarXml, "New Year")]
	[InlineData("<Calendar name=\"TestCalendar\"><DayOfWeek name=\"Saturday\"/><DayOfWeek name=\"Sunday\"/></Calendar>", null)]   // no holidays: the weekdays grow the sheet by rows only
	public void ExcelListsTheHolidaysOfACalendar(string xml, string holiday)
	{
		using var db = new FreshDatabase();
		using var editor = new Editor(new CalendarConfig());
		editor.Paste(xml);
		editor.Do(ToolStripCommandEnum.Excel);

		string file = Path.Combine(db.Directory, "TestCalendar.xlsx");
		Assert.True(File.Exists(file));
		using Office.ISpreadsheet sheet = PRIVARAGlobalSettings.GetSpreadsheetObject();
		sheet.OpenForReading(file, "TestCalendar");
		Assert.Equal("Date", sheet[1, 1]);
		// Row 2, column 2 holds the first holiday's name, or null when there is none.
		Assert.Equal(holiday, sheet[2, 2]);
		// "Is Holiday" of Sunday to Saturday: boolean cells hold 1 or 0, as a strict reader wants
		Assert.Equal(new object[] { true, false, false, false, false, false, true }, Enumerable.Range(2, 7).Select(row => sheet[row, 5]));
		using var document = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(file, false);
		// OpenXmlValidator must find no schema error in the file.
		Assert.Empty(new DocumentFormat.OpenXml.Validation.OpenXmlValidator().Validate(document).Select(error => error.Description));
	}

	[Fact]
	public void TheAuditListsTheSavedVersionAndConfirmingAndRevokingChangeItsState()
	{
		using var db = new FreshDatabase();
		SaveThroughEditor("Calendar", CalendarXml);
		using var editor = new Editor(null);
		var audit = new ConfigAuditTabPage { Text = PRIVARARes.ConfigAudit };
		editor.Form.AddTabPage(audit);
		// The audit grid is the page's first control.
		var grid = (EnhancedDataGridView<ConfigurationInfo>)audit.Controls[0];

		// The row is looked up each time because reloading or sorting may move it.
		int Row() => Enumerable.Range(0, grid.RowCount).Single(r => grid[r].DocType == DocumentTypeEnum.Calendar && grid[r].Name == "TestCalendar");
		ConfigurationInfo saved = grid[Row()];
		Assert.True(saved.IsCurrentVersion);
		Assert.Equal(PRIVARARes.ConfigUnconfirmed, saved.GetComment());
		Assert.False(saved.CanConfirm);   // four eyes: not by the user who saved it
		// Column 10 is the confirm button, which stays empty while this user may not confirm.
		Assert.Equal("", grid[10, Row()].Value);

		// A version saved by another user (here: as the package loader confirms the original configurations)
		saved.ConfirmAsPRIVARAOriginal(PRIVARAGlobalSettings.PrimaryDatabase);
		// Reloaded so the grid shows the confirmed state.
		grid.SetData(ConfigurationInfo.GetAllConfigurations());
		Assert.True(grid[Row()].IsConfirmed);

		// Columns 9, 10 and 11 show the XML, confirm and revoke.
		Click(grid, 11, Row());   // revoke
		Assert.False(ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar").IsConfirmed);
		Assert.Equal(PRIVARARes.Confirm, grid[10, Row()].Value);

		Click(grid, 10, Row());   // confirm by this (second) user
		ConfigurationInfo confirmed = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar");
		Assert.True(confirmed.IsConfirmed);
		Assert.Equal(Environment.UserName, confirmed.UserName2);
		Assert.Equal(PRIVARARes.RevokeConfirmation, grid[11, Row()].Value);

		Click(grid, 9, Row());    // show XML read-only
		var shown = (ConfigTabPage)editor.Form.Controls.OfType<TabControl>().Single().SelectedTab;
		Assert.True(shown.ReadOnly);
		// Both are compacted first, since the two texts may differ in layout.
		Assert.Equal(Compact(confirmed.XML), Compact(shown.Root.ToXML()));
	}

	[Fact]
	public void AVersionChangedOutsideTheProgramShowsAsManipulated()
	{
		using var db = new FreshDatabase();
		SaveThroughEditor("Calendar", CalendarXml);
		// Changes the stored version in the database directly, bypassing the program.
		using (var command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("UPDATE CONFIG_CALENDAR SET XML = REPLACE(XML, 'Sunday', 'Monday')"))
		{
			command.ExecuteNonQuery();
		}

		ConfigurationInfo info = ConfigurationInfo.GetAllConfigurations().Single(c => c.Name == "TestCalendar");
		Assert.Equal(PRIVARARes.ConfigManipulated, info.GetComment());
		Assert.False(info.CanConfirm);
		Assert.Equal("Error", info.GetImage().Tag);
	}

	[Fact]
	public void TheAuditSortsByStatus()
	{
		using var db = new FreshDatabase();
		SaveThroughEditor("Calendar", CalendarXml);
		SaveThroughEditor("Job", JobXml);
		// A different first user on the calendar makes it the row marked Error.
		using (var command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("UPDATE CONFIG_CALENDAR SET USERNAME_1 = 'someone else'"))
		{
			command.ExecuteNonQuery();
		}
		using var editor = new Editor(null);
		var audit = new ConfigAuditTabPage();
		editor.Form.AddTabPage(audit);
		var grid = (EnhancedDataGridView<ConfigurationInfo>)audit.Controls[0];
		string[] Status() => Enumerable.Range(0, grid.RowCount).Select(r => (string)grid[r].GetImage().Tag).Distinct().ToArray();
		Assert.Equal(new[] { "OK", "Error", "Warning" }, Status());   // the package's tables, the calendar, the job

		void ClickStatusHeader() => typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(grid, new object[] { new DataGridViewCellMouseEventArgs(8, -1, 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0)) });
		ClickStatusHeader();
		// The first click sorts OK, Warning, Error, and the second click reverses that.
		Assert.Equal(new[] { "OK", "Warning", "Error" }, Status());
		ClickStatusHeader();
		Assert.Equal(new[] { "Error", "Warning", "OK" }, Status());
	}

	[Fact]
	public void SavingAgainOnTheSameDayReplacesAnUnconfirmedVersionButNotAConfirmedOne()
	{
		using var db = new FreshDatabase();
		SaveThroughEditor("Calendar", CalendarXml);
		// A second save on the same day replaces the unconfirmed version, so only one row remains.
		SaveThroughEditor("Calendar", CalendarXml.Replace("Sunday", "Monday"));
		Assert.Single(ConfigurationInfo.GetAllConfigurations(), c => c.Name == "TestCalendar");
		Assert.Contains("Monday", ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar").XML);

		ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar").ConfirmAsPRIVARAOriginal(PRIVARAGlobalSettings.PrimaryDatabase);
		// Once confirmed, a same-day save does not replace the version, and the current one still
		// holds Monday.
		SaveThroughEditor("Calendar", CalendarXml);
		Assert.Contains("Monday", ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Calendar, "TestCalendar").XML);
	}

	#region helpers

	private static void SaveThroughEditor(string type, string xml)
	{
		using var editor = new Editor(NewConfiguration(type));
		editor.Paste(xml);
		editor.Do(ToolStripCommandEnum.SaveDB);
	}

	private static void Click(DataGridView grid, int column, int row)
	{
		typeof(DataGridView).GetMethod("OnCellClick", BindingFlags.NonPublic | BindingFlags.Instance)
			.Invoke(grid, new object[] { new DataGridViewCellEventArgs(column, row) });
	}

	/// <summary>
	/// Reparsed without whitespace between elements and written as one line, with empty elements as
	/// "&lt;X /&gt;", so layout does not affect comparisons.
	/// </summary>
	private static string Compact(string xml)
	{
		var doc = new XmlDocument();
		doc.LoadXml(xml);
		return doc.DocumentElement.OuterXml;
	}

	/// <summary>A new SQLite database made by the program, opened as the primary database of the global settings.</summary>
	private sealed class FreshDatabase : IDisposable
	{
		public readonly string Directory;

		public FreshDatabase()
		{
			Directory = Path.Combine(Path.GetTempPath(), "PRIVARA.ConfigEditorTests", Guid.NewGuid().ToString("N"));
			System.IO.Directory.CreateDirectory(Directory);
			string file = Path.Combine(Directory, "PRIVARA.sqlite3");
			// The package is installed before CreateSQLiteDB. The dialogs it shows are answered by
			// ModalDialogs.
			TestDatabase.InstallPackage();
			using (new ModalDialogs())
				Database.CreateSQLiteDB(file);
			// the global settings of the program's start: PRIVARA.xml naming the database
			SettingsFile = Path.Combine(Directory, "PRIVARA.xml");
			XMLFile.WriteToFile(SettingsFile, $"<PRIVARAGlobalSettings><RootDirectory>{Directory}</RootDirectory><Entity name=\"Test\"><Database type=\"SQLite\"/><Connection>{file}</Connection></Entity></PRIVARAGlobalSettings>");
			(PRIVARAGlobalSettings.The ?? new PRIVARAGlobalSettings()).FromXML(XMLFile.ParseFile(SettingsFile));
			PRIVARAGlobalSettings.GlobalSettingsFile = SettingsFile;
		}

		public readonly string SettingsFile;

		public void Dispose()
		{
			// Closed first because the database file lies in the directory deleted next.
			PRIVARAGlobalSettings.PrimaryDatabase?.Close();
			System.IO.Directory.Delete(Directory, true);
		}
	}

	/// <summary>The main window with a config editor tab, as the menu handlers add it.</summary>
	private sealed class Editor : IDisposable
	{
		public readonly PRIVARAMainForm Form;
		public readonly ConfigTabPage Page;
		public readonly ModalDialogs Dialogs = new ModalDialogs();

		/// <summary>
		/// With null the window has no editor tab, as the audit tests need.
		/// </summary>
		public Editor(AbstractConfiguration configuration)
		{
			Form = new PRIVARAMainForm();
			Form.Show();
			if (configuration != null)
			{
				Page = new ConfigTabPage(configuration.DocType.ToString(), configuration, false) { Text = configuration.DocType.ToString() };
				Form.AddTabPage(Page);
			}
		}

		/// <summary>
		/// Fails when the tree has no root.
		/// </summary>
		public string Xml => Page.Root.ToXML();

		/// <summary>
		/// Child indices from the root. No index gives the root itself.
		/// </summary>
		public XMLTreeNode Node(params int[] path)
		{
			XMLTreeNode node = Page.Root;
			foreach (int i in path)
			{
				node = (XMLTreeNode)node.Nodes[i];
			}
			return node;
		}

		public Editor Select(XMLTreeNode node)
		{
			node.TreeView.SelectedNode = node;
			return this;
		}

		/// <summary>A toolbar command, as the main window runs it: only when the tab enables it.</summary>
		public void Do(ToolStripCommandEnum command)
		{
			Assert.True(Page.IsEnabled(command), command + " is disabled");
			Page.HandleCommand(command);
			// RefreshToolBar runs so that IsEnabled reflects the command's effect.
			Page.RefreshToolBar();
		}

		public void Paste(string xml)
		{
			// Goes through the clipboard as the Paste command does, and expects a root afterwards.
			Clipboard.SetText(xml);
			Do(ToolStripCommandEnum.Paste);
			Assert.NotNull(Page.Root);
		}

		/// <summary>Opens the name list and picks a name, as the user does.</summary>
		public void ChooseName(string name)
		{
			ComboBox names = Field<ComboBox>("configNameCombo");
			// OnDropDown is protected. The list is opened before the pick.
			typeof(ComboBox).GetMethod("OnDropDown", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(names, new object[] { EventArgs.Empty });
			names.SelectedItem = name;
		}

		public T Field<T>(string name) => (T)typeof(ConfigTabPage).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Page);

		public void Dispose()
		{
			Dialogs.Dispose();
			Form.Dispose();
		}
	}

	/// <summary>
	/// Answers the modal dialogs the program opens while it is on: message boxes with their first button (OK/Yes),
	/// file dialogs with <see cref="FileName"/>, other dialogs with OK. Records the title and the texts of the controls of each.
	/// </summary>
	internal sealed class ModalDialogs : IDisposable
	{
		/// <summary>
		/// A WinForms timer ticks on the UI thread, including inside the message loop of a modal
		/// dialog.
		/// </summary>
		private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
		public readonly List<string> Texts = new List<string>();
		public string FileName { get; set; }

		public ModalDialogs()
		{
			timer.Tick += OnTick;
			timer.Start();
		}

		private static IEnumerable<Control> All(Control control)
		{
			foreach (Control child in control.Controls)
			{
				yield return child;
				foreach (Control grandChild in All(child))
				{
					yield return grandChild;
				}
			}
		}

		private void OnTick(object sender, EventArgs e)
		{
			// Only modal forms are handled. The list is copied because answering closes forms.
			foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
			{
				var buttons = All(form).OfType<Button>().ToList();
				// A file dialog is recognised by its Open or Save button and is not recorded in
				// Texts.
				Button open = buttons.FirstOrDefault(b => b.Text == "Open" || b.Text == "Save");
				if (open != null)
				{
					// The file name goes into the first editable drop-down combo.
					All(form).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = FileName;
					open.PerformClick();
					continue;
				}
				Texts.Add(form.Text + ": " + string.Join(" ", All(form).Select(c => c.Text)));
				Button first = buttons.FirstOrDefault(b => b.Text == "OK" || b.Text == "Yes");
				if (first != null)
				{
					first.PerformClick();
				}
				else
				{
					// Without an OK or Yes button, setting DialogResult closes the modal form as
					// OK.
					form.DialogResult = DialogResult.OK;
				}
			}
		}

		public void Dispose()
		{
			timer.Dispose();
		}
	}

	#endregion
}
