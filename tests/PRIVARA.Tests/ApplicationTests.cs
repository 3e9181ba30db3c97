/*
 * Each test gets a fresh instance, so the constructor and Dispose bracket every test. The
 * constructor rebuilds the state Main would leave: an invalid licence loaded from an empty
 * temporary folder, the product version, the global settings singleton, and a shown main window
 * placed in PRIVARAApplication's static field so the program's static calls reach it. Tests then
 * act only through menu items, tool bar buttons and dialogs, and message boxes are answered on
 * Application.Idle. Dispose undoes each static change so the next test in the same xUnit
 * collection starts alike; that collection is not run in parallel.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using PRIVARA.GUI;

namespace PRIVARA.Tests;

// The start of PRIVARA and the jobs of its App and Help menus, run through the main window's own menus and tool bar.
// No licence file is made: the window starts behind the licence check, as Main starts it.
[Collection("PRIVARA")]
public class ApplicationTests : IDisposable
{
	/// <summary>
	/// The program's assembly serves two purposes: its file version feeds
	/// PRIVARAApplication.Version, and it is the executable launched under mono by the exit-code
	/// test.
	/// </summary>
	private static readonly string ExePath = typeof(PRIVARAApplication).Assembly.Location;
	/// <summary>
	/// A unique temporary folder per test. The licence is looked up in it, and settings, databases
	/// and exports are written into it; Dispose deletes it.
	/// </summary>
	private readonly string folder = Path.Combine(Path.GetTempPath(), "PRIVARA.ApplicationTests." + Guid.NewGuid().ToString("N"));
	private readonly PRIVARAMainForm mainForm;
	/// <summary>
	/// Captured before any test runs so Dispose can restore the global reference date, which the
	/// Date/Database test changes.
	/// </summary>
	private readonly Core.Date referenceDate = PRIVARAGlobalSettings.ReferenceDate;

	/// <summary>
	/// The order matters: the licence and version must be set before the main form is built, and
	/// the form must sit in PRIVARAApplication's static field before tabs are added or messages are
	/// logged. The Idle handler is hooked last, after the window has been shown and its pending
	/// messages processed.
	/// </summary>
	public ApplicationTests()
	{
		Directory.CreateDirectory(folder);
		TestDatabase.InstallPackage();
		SetStatic("License", Core.License.LoadLicense(folder));
		SetStatic("Version", new Version(FileVersionInfo.GetVersionInfo(ExePath).ProductVersion));
		// The settings singleton is created only once per process; later tests reuse it after
		// Dispose has cleared it.
		if (PRIVARAGlobalSettings.The is null)
			_ = new PRIVARAGlobalSettings();
		mainForm = new PRIVARAMainForm();
		typeof(PRIVARAApplication).GetField("mainForm", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, mainForm);
		mainForm.AddTabPage(new LicenseTabPage(PRIVARAApplication.License));
		mainForm.Show();
		Application.DoEvents();
		// From here on, any message box a menu action opens is answered whenever the message loop
		// goes idle.
		Application.Idle += AnswerMessageBoxes;
	}

	/// <summary>Answers the program's message boxes (e.g. "The package ... was loaded") with OK.</summary>
	private void AnswerMessageBoxes(object sender, EventArgs e)
	{
		// Message boxes are matched by type name. The list is copied with ToList because clicking
		// OK closes a box and changes Application.OpenForms during the loop.
		foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f.GetType().Name == "MessageBoxForm").ToList())
		{
			// Counts every answered box; the Global settings test expects exactly one from loading
			// the initial package.
			messageBoxes++;
			Click(box, "OK");
		}
	}

	private int messageBoxes;

	/// <summary>
	/// Teardown runs in reverse: the Idle handler is unhooked first so nothing is clicked while the
	/// form is disposed, then the static form field, open databases, settings and reference date
	/// are reset. A failed folder delete is ignored so teardown cannot fail a test.
	/// </summary>
	public void Dispose()
	{
		Application.Idle -= AnswerMessageBoxes;
		typeof(PRIVARAApplication).GetField("mainForm", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
		mainForm.Dispose();
		foreach (var database in PRIVARAGlobalSettings.CurrentDatabases)
			database.Close();
		PRIVARAGlobalSettings.The!.Clear();
		PRIVARAGlobalSettings.GlobalSettingsFile = null;
		PRIVARAGlobalSettings.ReferenceDate = referenceDate;
		try { Directory.Delete(folder, true); } catch (IOException) { }
	}

	/// <summary>
	/// Sets a static property of PRIVARAApplication by name; a renamed property fails here with a
	/// NullReferenceException.
	/// </summary>
	private static void SetStatic(string property, object value)
		=> typeof(PRIVARAApplication).GetProperty(property)!.SetValue(null, value);

	/// <summary>
	/// Single throws unless the form holds exactly one EnhancedTabControl among its direct
	/// children.
	/// </summary>
	private EnhancedTabControl TabControl => mainForm.Controls.OfType<EnhancedTabControl>().Single();

	/// <summary>
	/// Walks the menu strip one level per text, e.g. ("App", "Global settings", "New ...") picks
	/// the New item under Global settings under App. Each level needs exactly one item with that
	/// exact text.
	/// </summary>
	private ToolStripMenuItem Menu(params string[] path)
	{
		ToolStripItemCollection items = mainForm.MainMenuStrip.Items;
		ToolStripMenuItem item = null;
		foreach (string text in path)
		{
			item = items.OfType<ToolStripMenuItem>().Single(i => i.Text == text);
			items = item.DropDownItems;
		}
		return item!;
	}

	/// <summary>
	/// The enum is boxed for Equals, so a button matches only if its Tag holds that same
	/// ToolStripCommandEnum value.
	/// </summary>
	private ToolStripItem Button(ToolStripCommandEnum command)
		=> mainForm.ToolStrip.Items.Cast<ToolStripItem>().Single(i => command.Equals(i.Tag));

	/// <summary>
	/// Lazily yields every descendant of the given type, depth first, each parent before its
	/// children.
	/// </summary>
	private static IEnumerable<T> Find<T>(Control control) where T : Control
	{
		foreach (Control child in control.Controls)
		{
			if (child is T t)
				yield return t;
			foreach (T grandChild in Find<T>(child))
				yield return grandChild;
		}
	}

	/// <summary>
	/// Ampersands are removed so a caption "&amp;OK" matches "OK"; First throws if no button has
	/// that text.
	/// </summary>
	private static void Click(Form form, string text)
		=> Find<System.Windows.Forms.Button>(form).First(b => b.Text.Replace("&", "") == text).PerformClick();

	/// <summary>Answers WinForms' file dialog (Save As / Open) with <paramref name="file"/>.</summary>
	private static void WithFileDialog(Action open, string file)
		=> TestDialogs.WithDialog(open, f => f.Text is "Save As" or "Open", form =>
		{
			// The dialog is chosen by its caption, "Save As" or "Open". The file name goes into
			// the first control whose exact type is ComboBox and has nothing selected, and the
			// dialog's Open or Save button is then clicked by its caption.
			Find<ComboBox>(form).First(c => c.GetType() == typeof(ComboBox) && c.SelectedIndex < 0).Text = file;
			Click(form, form.Text == "Open" ? "Open" : "Save");
		});

	[Fact]
	public void StartEndsWithExitCode2OnABadArgumentAnd3OnXWithoutAFile()
	{
		// Runs the executable as a separate process and returns its exit code. Standard output is
		// read to the end before waiting so a full output pipe cannot stall the child, and the
		// wait is capped at 60 seconds.
		int Run(string arguments)
		{
			using Process process = Process.Start(new ProcessStartInfo("mono", "\"" + ExePath + "\" " + arguments)
			{
				UseShellExecute = false,
				RedirectStandardOutput = true,
				WorkingDirectory = Path.GetTempPath(),
			})!;
			process.StandardOutput.ReadToEnd();
			Assert.True(process.WaitForExit(60000));
			return process.ExitCode;
		}

		Assert.Equal(2, Run("/y"));
		Assert.Equal(3, Run("/x"));
	}

	[Fact]
	public void MainWindowStartsWithTheLicenceTabAndTheLicensedMenusOff()
	{
		// No licence file exists in the folder, so the licence is invalid: only App and Help stay
		// usable, and all 25 hot-key buttons are off on the licence tab.
		Assert.IsType<LicenseTabPage>(TabControl.SelectedTab);
		Assert.False(PRIVARAApplication.License.IsValid);
		foreach (string menu in new[] { "Config", "Plans", "Reports", "DB" })
			Assert.False(Menu(menu).Enabled, menu);
		Assert.True(Menu("App").Enabled);
		Assert.True(Menu("Help").Enabled);
		Assert.Equal(25, mainForm.ToolStrip.Items.OfType<ToolStripHotKeyButton>().Count());
		Assert.All(mainForm.ToolStrip.Items.OfType<ToolStripHotKeyButton>(), button => Assert.False(button.Enabled));
	}

	[Fact]
	public void GlobalSettingsNewWritesTheFileAndOpenReadsItBack()
	{
		// One New creates three files side by side in the chosen folder: the settings XML, a
		// SQLite database and a .lnk shortcut. It logs nothing, so no Messages tab appears.
		string file = Path.Combine(folder, "PRIVARA.xml");
		WithFileDialog(Menu("App", "Global settings", "New ...").PerformClick, file);

		Assert.Empty(TabControl.TabPages.OfType<LoggingTab>());
		Assert.True(File.Exists(file));
		Assert.True(File.Exists(Path.Combine(folder, "PRIVARA.sqlite3")));
		Assert.True(File.Exists(Path.Combine(folder, "PRIVARA.lnk")));
		Assert.Equal(1, messageBoxes);  // the initial package was loaded into the new database
		Assert.Equal(file, PRIVARAGlobalSettings.GlobalSettingsFile);

		// a second New onto the same file reports it and leaves it alone
		File.AppendAllText(file, "<!-- kept -->");
		// The second New onto the existing file writes its refusal to the Messages tab, which then
		// holds a single TextBox containing the path.
		WithFileDialog(Menu("App", "Global settings", "New ...").PerformClick, file);
		Assert.EndsWith("<!-- kept -->", File.ReadAllText(file));
		Assert.Contains(file, Find<TextBox>(TabControl.TabPages.OfType<LoggingTab>().Single()).Single().Text);

		// The settings are cleared first so the values asserted afterwards can only come from
		// reading the file back.
		PRIVARAGlobalSettings.The!.Clear();
		PRIVARAGlobalSettings.GlobalSettingsFile = null;
		WithFileDialog(Menu("App", "Global settings", "Open ...").PerformClick, file);
		Assert.Equal(file, PRIVARAGlobalSettings.GlobalSettingsFile);
		Assert.Equal(Path.Combine(folder, "PRIVARA.sqlite3"), PRIVARAGlobalSettings.PrimaryDatabase!.ConnectionString);
	}

	[Fact]
	public void GlobalSettingsOpenRefusesAFileAgainstTheDTD()
	{
		string file = Path.Combine(folder, "settings.xml");
		// The written file holds only a RootDirectory element, and Open rejects it as invalid.
		// GlobalSettingsFile stays null and the reason is logged.
		File.WriteAllText(file, "<PRIVARAGlobalSettings><RootDirectory>" + folder + "</RootDirectory></PRIVARAGlobalSettings>");
		PRIVARAGlobalSettings.GlobalSettingsFile = null;
		WithFileDialog(Menu("App", "Global settings", "Open ...").PerformClick, file);
		Assert.Null(PRIVARAGlobalSettings.GlobalSettingsFile);
		Assert.Contains(file + " is not valid", Find<TextBox>(TabControl.TabPages.OfType<LoggingTab>().Single()).Single().Text);
	}

	[Fact]
	public void DateDatabaseSetsTheReferenceDate()
	{
		// A settings file is made first so that confirming the dialog leaves a primary database
		// open.
		PRIVARAGlobalSettings.CreateInitialConfigFile(Path.Combine(folder, "PRIVARA.xml"));
		TestDialogs.WithDialog(Menu("App", "Date/Database ...").PerformClick, f => f is DateDatabaseDialog, dialog =>
		{
			Find<DateTimePicker>(dialog).Single().Value = new DateTime(2025, 6, 30);
			Click(dialog, "OK");
		});
		Assert.Equal(new Core.Date(new DateTime(2025, 6, 30)), PRIVARAGlobalSettings.ReferenceDate);
		Assert.NotNull(PRIVARAGlobalSettings.PrimaryDatabase);
	}

	[Fact]
	public void MessagesTabCopiesExportsAndClearsTheLogAndFollowsTheToolBar()
	{
		// Messages joins logged lines with Environment.NewLine. On this tab Export is enabled but
		// SaveDB is not, and Copy puts the whole log on the clipboard.
		Menu("App", "Messages").PerformClick();
		var loggingTab = Assert.IsType<LoggingTab>(TabControl.SelectedTab);
		PRIVARAApplication.Message("first line");
		PRIVARAApplication.Message("second line");
		TextBox log = Find<TextBox>(loggingTab).Single();
		Assert.Equal("first line" + Environment.NewLine + "second line", log.Text);
		Assert.True(Button(ToolStripCommandEnum.Export).Enabled);
		Assert.False(Button(ToolStripCommandEnum.SaveDB).Enabled);

		Button(ToolStripCommandEnum.CopyItem).PerformClick();
		Assert.Equal(log.Text, Clipboard.GetText());

		string csv = Path.Combine(folder, "log.csv");
		WithFileDialog(Button(ToolStripCommandEnum.Export).PerformClick, csv);
		// The exported CSV has a header line "Output" followed by one line per message.
		Assert.Equal(new[] { "Output", "first line", "second line" }, File.ReadAllLines(csv));

		// Excel writes the log into a workbook in the root directory and says where
		PRIVARAGlobalSettings.CreateInitialConfigFile(Path.Combine(folder, "PRIVARA.xml"));
		TestDialogs.WithDialog(Button(ToolStripCommandEnum.Excel).PerformClick, f => f is PRIVARAForms.Dialog, dialog => Click(dialog, "OK"));
		// The .xlsx file is a zip archive, so its parts are searched as text for a logged line.
		string workbook = Directory.GetFiles(folder, "*_Output.xlsx").Single();
		using (var zip = System.IO.Compression.ZipFile.OpenRead(workbook))
			Assert.Contains(zip.Entries, entry => new StreamReader(entry.Open()).ReadToEnd().Contains("second line"));

		TestDialogs.WithDialog(Button(ToolStripCommandEnum.Print).PerformClick, f => f.Text == "Print", dialog => Click(dialog, "Cancel"));

		// the hot key Ctrl+Del reaches the tab: the log is cleared
		var message = new Message();
		// ProcessCmdKey is protected, so it is called by reflection with an empty Message to
		// deliver Ctrl+Del without real keyboard input.
		typeof(PRIVARAMainForm).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)!
			.Invoke(mainForm, new object[] { message, Keys.Control | Keys.Delete });
		Assert.Equal("", log.Text);

		// back on the licence tab the tool bar is off again
		Menu("App", "Licence").PerformClick();
		Assert.False(Button(ToolStripCommandEnum.Export).Enabled);
	}

	[Fact]
	public void AMessageShowsTheOutputPageOverTheShownTab()
	{
		// No Messages tab exists beforehand; logging opens one and brings it to the front.
		// DoEvents lets the tab switch take effect before visibility is checked.
		PRIVARAApplication.Message("a message");
		Application.DoEvents();
		Assert.True(Assert.IsType<LoggingTab>(TabControl.SelectedTab).Visible);
		Assert.False(TabControl.TabPages.OfType<LicenseTabPage>().Single().Visible);
	}

	[Fact]
	public void LicenceSelectsTheOpenLicenceTabOrOpensANewOne()
	{
		// Licence selects the open licence tab instead of adding a second one; once that tab is
		// removed, Licence opens a new one.
		Menu("App", "Messages").PerformClick();
		Menu("App", "Licence").PerformClick();
		Assert.IsType<LicenseTabPage>(TabControl.SelectedTab);
		Assert.Single(TabControl.TabPages.OfType<LicenseTabPage>());

		TabControl.TabPages.Remove(TabControl.SelectedTab);
		Menu("App", "Licence").PerformClick();
		Assert.IsType<LicenseTabPage>(TabControl.SelectedTab);
	}

	[Fact]
	public void UserSettingsSavesTheChosenFont()
	{
		// The user settings file is saved here and restored in finally, so the test leaves a real
		// user's file as it found it.
		string settingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRIVARA-Software", "UserSettings.xml");
		string? saved = File.Exists(settingsFile) ? File.ReadAllText(settingsFile) : null;
		Font font = PRIVARAGlobalSettings.Font;
		try
		{
			// The size always differs from the current one: a font below 13 pt switches to 14
			// (e.g. 9 becomes 14), otherwise to 10.
			float size = PRIVARAGlobalSettings.Font.Size < 13 ? 14 : 10;
			TestDialogs.WithDialog(Menu("App", "User settings ...").PerformClick, f => f.GetType().Name == "UserSettingsForm", form =>
			{
				TestDialogs.WithDialog(() => Click(form, "Font"), f => f.Text == "Font", fontDialog =>
				{
					// The Font dialog is opened from inside the settings form's callback. Its size
					// list is taken as the first ListBox containing "8", and the wanted size is
					// selected by its text.
					ListBox sizes = Find<ListBox>(fontDialog).First(l => l.Items.Cast<object>().Any(i => i.ToString() == "8"));
					sizes.SelectedIndex = sizes.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(size.ToString());
					Click(fontDialog, "OK");
				});
				Click(form, "OK");
			});
			Assert.Equal(size, PRIVARAGlobalSettings.Font.Size);
			// A newly constructed UserSettings shows the size was written to the file, not just
			// applied in memory.
			Assert.Equal(size, new UserSettings().Font.Size);
		}
		finally
		{
			if (saved is null)
				File.Delete(settingsFile);
			else
				File.WriteAllText(settingsFile, saved);
			// The in-memory font is also put back, through its non-public setter.
			typeof(UserSettings).GetProperty("Font", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(PRIVARAGlobalSettings.UserSettings, font);  // the other tests keep their font
		}
	}

	/// <summary>
	/// A tab that records that it was asked to close and cancels the close while Veto is set.
	/// </summary>
	private sealed class ClosableTab : TabPage, ICancelClose
	{
		internal bool Asked;
		internal bool Veto;

		public void OnClosing(CancelEventArgs e)
		{
			Asked = true;
			e.Cancel = Veto;
		}
	}

	/// <summary>Clicks the close cross that EnhancedTabControl draws on the tab of <paramref name="page"/>.</summary>
	private void ClickCross(TabPage page)
	{
		// Refresh and DoEvents lay out the tabs so GetTabRect is current. With a right edge of
		// 200, a right margin of 3 and a font height of 14, x = 200 - 3 - 7 = 190. The selected
		// tab is drawn 2 pixels lower, so y moves down with it.
		TabControl.Refresh();
		Application.DoEvents();
		Rectangle tab = TabControl.GetTabRect(TabControl.TabPages.IndexOf(page));
		int x = tab.Right - TabControl.Margin.Right - TabControl.Font.Height / 2;
		int y = tab.Y + TabControl.Margin.Top + TabControl.Font.Height / 2 + (TabControl.SelectedTab == page ? 2 : 0);
		// OnClick is protected, so it is invoked by reflection with a left-button MouseEventArgs
		// that carries the computed point.
		typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
			.Invoke(TabControl, new object[] { new MouseEventArgs(MouseButtons.Left, 1, x, y, 0) });
	}

	[Fact]
	public void TheCrossClosesATabUnlessItVetoes()
	{
		var tab = new ClosableTab { Text = "Work", Veto = true };
		mainForm.AddTabPage(tab);
		ClickCross(tab);
		Assert.True(tab.Asked);
		Assert.Contains(tab, TabControl.TabPages.Cast<TabPage>());

		tab.Veto = false;
		ClickCross(tab);
		Assert.DoesNotContain(tab, TabControl.TabPages.Cast<TabPage>());
	}

	[Fact]
	public void ExitAsksEveryTabAndStopsAtAVeto()
	{
		// Only the third tab vetoes. The first two close, and the third is then shown with the
		// window still open.
		var tabs = new[] { new ClosableTab(), new ClosableTab(), new ClosableTab { Veto = true } };
		foreach (var tab in tabs)
			mainForm.AddTabPage(tab);
		var editor = new TextBox();
		tabs[2].Controls.Add(editor);
		TabControl.SelectedTab = tabs[0];   // the closed tabs were shown: the vetoing tab is shown after them
		Menu("App", "Exit").PerformClick();
		Assert.All(tabs, tab => Assert.True(tab.Asked));
		Assert.Equal(new[] { tabs[2] }, TabControl.TabPages.OfType<ClosableTab>());
		Assert.True(mainForm.Visible);
		Assert.Same(tabs[2], TabControl.SelectedTab);
		Assert.True(tabs[2].Visible);

		tabs[2].Veto = false;
		// Focus is placed inside the tab that will close, so the final Exit closes a tab that
		// holds the focus.
		editor.Focus();   // a tab closed with the focus in it
		Menu("App", "Exit").PerformClick();
		Assert.False(mainForm.Visible);
	}

	[Fact]
	public void DocumentationShowsTheManualOfThePackage()
	{
		// The window title is "PRIVARA : " followed by the manual's file name.
		Menu("Help", "Documentation").PerformClick();
		PdfForm pdfForm = Application.OpenForms.OfType<PdfForm>().Single();
		Assert.Equal("PRIVARA : PRIVARA_TechnischeDokumentation.pdf", pdfForm.Text);
		pdfForm.Close();
	}

	[Fact]
	public void SQLiteHelpSaysWhenItCannotOpenTheLink()
	{
		// no program on the PATH opens links: the dialog shows the link to copy
		string path = Environment.GetEnvironmentVariable("PATH");
		// With an empty PATH no program can open the link. The previous PATH is restored in
		// finally so later tests and processes are unaffected.
		Environment.SetEnvironmentVariable("PATH", "");
		try
		{
			TestDialogs.WithDialog(Menu("Help", "SQLite").PerformClick, f => f is CannotOpenLinkDialog, dialog =>
			{
				Assert.Contains(Find<PRIVARAForms.Label>(dialog), label => label.Text == "http://www.sqlite.org/lang.html");
				Click(dialog, "OK");
			});
		}
		finally
		{
			Environment.SetEnvironmentVariable("PATH", path);
		}
	}

	[Fact]
	public void AboutShowsTheVersion()
	{
		TestDialogs.WithDialog(Menu("Help", "About").PerformClick, f => f is AboutDialog, dialog =>
		{
			// The version shown is the one the constructor set from the executable's product
			// version.
			Assert.Contains(Find<PRIVARAForms.Label>(dialog), label => label.Text == PRIVARAApplication.Version.ToString());
			dialog.Close();
		});
	}
}
