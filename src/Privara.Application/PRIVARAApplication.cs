/*
 * Startup for a Windows Forms application, plus the process-wide settings that the rest of the
 * program reads through static members. Main reads version and licence data, handles an optional
 * /X settings-file argument, and fills the singleton PRIVARAGlobalSettings from a DTD-validated
 * XML file. That load opens one database per Entity element, and it also sets the reference date,
 * root directory and headline used by the file-name helpers and the window title. Main then
 * installs exception handlers and runs the main form. Message buffers text until the form exists
 * and after that forwards it to the form on the UI thread. Main disposes the settings when the
 * message loop ends, which closes every opened database.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.GUI;
using System.Diagnostics;
using PRIVARA.Office;
using PRIVARA.Properties;
using System.Linq;
using System.Threading;
namespace PRIVARA
{
    /// <summary>
    /// Entry point and process-wide helpers; every member is static, so the state here is shared by
    /// the whole process.
    /// </summary>
    internal static class PRIVARAApplication
    {
        private static PRIVARAMainForm mainForm;
        /// <summary>
        /// Text reported through Message before mainForm exists, one line per message; Main shows
        /// it in a LoggingTab once the form is built.
        /// </summary>
        private static string messagesOnStartup;

        /// <summary>
        /// Companion files are found by taking the executable's own path and exchanging its suffix,
        /// so they must sit beside the executable with the same base name.
        /// </summary>
        public static string InitialDatabaseConfiguration
            => Tools.ExchangeSuffix(Application.ExecutablePath, ".zip");
        public static string LicenseFile
            => Tools.ExchangeSuffix(Application.ExecutablePath, ".license");
        public static string IconFile
            => Tools.ExchangeSuffix(Application.ExecutablePath, ".ico");

        public static Icon Icon { get; private set; }
        public static Image Logo { get; private set; }
        public static Version Version { get; private set; }
        public static License License { get; private set; }
        /// <summary>
        /// Captured in Main before any other startup step runs, so it holds the thread culture the
        /// process started with.
        /// </summary>
        public static System.Globalization.CultureInfo StartupCulture { get; private set; }
        public static Font? Font { get; private set; }

        public static PRIVARAMainForm? MainForm => mainForm;

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                // Without /X the settings file is PRIVARA.xml in the working directory, not beside
                // the executable.
                string globalSettingsFilename = Path.Join(Environment.CurrentDirectory, "PRIVARA.xml");

                // Message writes through Trace, so this listener echoes every message to the
                // console.
                Trace.Listeners.Add(new ConsoleTraceListener());
                StartupCulture = Thread.CurrentThread.CurrentCulture;
                FileVersionInfo fileVersionInfo1 = FileVersionInfo.GetVersionInfo(Application.ExecutablePath);
                // The Version constructor throws on a product version that is not purely numeric;
                // the outer catch then ends the process with code 1.
                Version = new Version(fileVersionInfo1.ProductVersion!);

                License = License.LoadLicense(Path.GetDirectoryName(Application.ExecutablePath));
                Icon = LoadIcon();
                Logo = LoadLogo();

                // Only the first argument is examined: it must be /X in any letter case, followed
                // by a file name.
                if (args.Length is not 0)
                {
                    int index = 0;
                    string parmString = args[index].Trim().ToUpperInvariant();

                    if (parmString is "/X")
                    {
                        ++index;
                        if (index < args.Length)
                        {
                            // Path.Combine returns a rooted argument unchanged, so /X accepts both
                            // absolute and working-directory-relative paths.
                            globalSettingsFilename = Path.Combine(Environment.CurrentDirectory, args[index]);
                            ++index;
                        }
                        else
                        {
                            Message("Missing command line parameter after /x !");
                            return 3;
                        }
                    }
                    else
                    {
                        Message("Invalid command line parameter (" + parmString + ") occured!");
                        return 2;
                    }
                }


                string? msg = null;
                var globalSettings = new PRIVARAGlobalSettings();
                try
                {
                    if (File.Exists(globalSettingsFilename))
                    {
                        // The DTD here has the same text as
                        // PRIVARAGlobalSettings.DocumentTypeDefinition, so what ToXML writes is
                        // what this call accepts.
                        XmlElement? xmlRule = XMLFile.ParseFile(globalSettingsFilename,
                                        "<!DOCTYPE PRIVARAGlobalSettings [ \r\n"
                                + "            <!ELEMENT PRIVARAGlobalSettings (System?, RootDirectory?, DefaultDate?, Headline?, Entity+)>\r\n\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_excel (True|False|Auto) \"Auto\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_pdf (True|False) \"False\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_internet (True|False|Auto) \"Auto\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_fileexplorer (True|False) \"False\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings feature_flag CDATA \"0\">\r\n\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings office CDATA #IMPLIED>"
                                + "      <!-- office is unused / depreciated. Will not be read or written. -->\r\n\r\n"
                                + "            <!ELEMENT RootDirectory ANY>\r\n\r\n"
                                + "            <!ELEMENT DefaultDate EMPTY>\r\n"
                                + "            <!ATTLIST DefaultDate tenor CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST DefaultDate calendar CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST DefaultDate eom (True|False) \"False\">\r\n"
                                + "            <!ATTLIST DefaultDate date CDATA #IMPLIED>\r\n\r\n"
                                + "            <!ELEMENT Headline EMPTY>\r\n"
                                + "            <!ATTLIST Headline text CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST Headline color CDATA \"EMPTY\">\r\n\r\n"
                                + "            <!ELEMENT Entity (Database, Connection)>\r\n"
                                + "            <!ATTLIST Entity name CDATA #REQUIRED>\r\n"
                                + "            <!ELEMENT Database EMPTY>\r\n"
                                + "            <!ATTLIST Database type (SQLite|SQLServer) #REQUIRED>\r\n"
                                + "            <!ELEMENT Connection ANY>\r\n"
                                + "        ]>");
                        // A null result means the file did not parse or validate; the error is
                        // kept in msg and startup continues with empty settings.
                        if (xmlRule is null)
                        {
                            msg = string.Format(PRIVARARes.ErrorGlobalSettingsXML, globalSettingsFilename);
                        }
                        else
                        {
                            try
                            {
                                // Errors from FromXML, such as a duplicate entity or a database
                                // that cannot be opened while no form exists, become a startup
                                // message rather than ending the program.
                                globalSettings.FromXML(xmlRule);
                                // Records the path only after a successful load, so
                                // SaveToDBinternal writes back only to a file that loaded cleanly.
                                PRIVARAGlobalSettings.GlobalSettingsFile = globalSettingsFilename;
                            }
                            catch (Exception ex)
                            {
                                msg = ex.Message;
                            }
                        }
                    }

                    // These calls come before the first window is created;
                    // SetCompatibleTextRenderingDefault throws once any window exists.
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(true);
                    Application.ThreadException += OnThreadException;
                    AppDomain.CurrentDomain.UnhandledException += OnThreadException2;
                    // CatchException routes UI-thread exceptions to OnThreadException instead of
                    // ending the process.
                    Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);

                    if (!string.IsNullOrEmpty(msg))
                        Message(msg);   // before the window exists: the startup messages go into its Output tab
                    mainForm = new PRIVARAMainForm();
                    // The licence tab is added on every start; the logging tab is added only when
                    // startup produced messages.
                    mainForm.AddTabPage(new LicenseTabPage(License));
                    if (!string.IsNullOrEmpty(messagesOnStartup))
                    {
                        LoggingTab loggingTab = new LoggingTab();
                        mainForm.AddTabPage(loggingTab);
                        loggingTab.Message(messagesOnStartup);
                    }

                    Application.Run(mainForm);
                }
                finally
                {
                    // Runs after the message loop ends or throws, closing every database the
                    // settings opened.
                    globalSettings?.Dispose();
                }

                return 0;
            }
            catch (Exception ex)
            {
                Message(PRIVARARes.ExceptionError + ex.ToString());
                return 1;
            }
        }

        private static void OnThreadException(object sender, ThreadExceptionEventArgs e)
        {
            Message(e.Exception);
        }
        /// <summary>
        /// Receives exceptions from threads outside the Windows Forms loop; ExceptionObject need
        /// not be an Exception, and other objects are ignored.
        /// </summary>
        private static void OnThreadException2(object sender, UnhandledExceptionEventArgs e)
        {
            if(e.ExceptionObject is Exception ex)
                Message(ex);
        }

        /// <summary>
        /// Either argument may be null. Trace gets the message and the full exception text; the
        /// form, or the startup buffer, gets the message and only the exception's Message.
        /// </summary>
        public static void Message(string? message, Exception? e)
        {
            if(!string.IsNullOrEmpty(message))
                Trace.WriteLine(message);
            if(e != null)
                Trace.WriteLine(PRIVARARes.ExceptionError + e.ToString());
            Trace.Flush();

            if(mainForm is not null)
            {
                // Message may be called from worker threads; Invoke blocks the caller until the UI
                // thread has shown the text.
                if (mainForm.InvokeRequired)
                    mainForm.Invoke(new Action( () => mainForm.Message(message, e)));
                else
                    mainForm.Message(message, e);
            }
            else
            {
                // Before the form exists, both parts are appended as separate lines and are shown
                // later by Main.
                if(!string.IsNullOrEmpty(message))
                    messagesOnStartup = messagesOnStartup + message + Environment.NewLine;
                if (e != null && !string.IsNullOrEmpty(e.Message))
                    messagesOnStartup = messagesOnStartup + e.Message + Environment.NewLine;
            }
        }
        public static void Message(Exception e)
            => Message(null, e);
        public static void Message(string message)
            => Message(message, null);

        public static string GetUserName()
            => Environment.UserName;

        /// <summary>
        /// Returns null when the embedded resource is missing, so Icon can be null.
        /// </summary>
        private static Icon? LoadIcon()
        {
            const string IconName = "PRIVARA.PRIVARA.ico";

            using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(IconName))
            {
                if (stream is null)
                    return null;
                return new Icon(stream);
            }
        }

        private static Image? LoadLogo()
        {
            const string LogoName = "PRIVARA.PRIVARA-Software-Logo.png";

            using (Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(LogoName))
            {
                if (stream is null)
                    return null;
                return new Bitmap(stream);
            }
        }

        #region Pdf Reader
        /// <summary>
        /// Validates the name first: an empty name, a suffix other than .pdf in any letter case, or
        /// a missing file throws before anything is opened.
        /// </summary>
        internal static void StartPdfReader(string filename)
        {
            if (string.IsNullOrEmpty(filename))
                throw new ArgumentNullException(nameof(filename), "No pdf filename specified to open");
            if (!filename.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase))
                throw new ArgumentException("No filename to open does not end with .pdf");
            if (File.Exists(filename) == false)
                throw new FileNotFoundException(filename);

            // Only when the has_pdf setting is True does this try the shell's handler for the
            // file; an unset flag or a failed start falls through to the built-in PdfForm.
            if (PRIVARAGlobalSettings.IsPdfInstalled())
            {
                try
                {
                    Process pdfProcess = new Process()
                    {
                        StartInfo =
                        {
                            UseShellExecute = true,
                            FileName = filename,
                        }
                    };
                    pdfProcess.Start();

                    if(pdfProcess.HasExited == false)
                    { /* keeps Code Analysis happy */ }
                    return;
                }
                catch (Exception)
                { /* to pdf reader in PRIVARA */ }
            }

            PdfForm pdfForm = new PdfForm(filename);
            pdfForm.Show();
        }
        #endregion
    }


    /// <summary>
    /// Singleton holding global settings: its data lives in static fields and is loaded from and
    /// saved to the settings XML through the AbstractConfiguration overrides.
    /// </summary>
    internal class PRIVARAGlobalSettings : Config.AbstractConfiguration, IFormatProvider, IDisposable
    {
        /// <summary>
        /// One configured entity. Database stays null until OpenDatabase runs, and only entries
        /// whose database opened are kept in dbList.
        /// </summary>
        class DatabaseSelection
        {
            public string? Entity { get; set; }
            public string? ConnectionString { get; set; }
            public Databases.DatabaseType Type { get; set; }
            public Databases.Database? Database { get; set; }
            public bool IsPrimary { get; set; }
            public bool ReadAccess { get; set; }

            public void OpenDatabase()
                => Database = new PRIVARA.Databases.Database(Entity, Type, ConnectionString);
        }

        /// <summary>
        /// Bit value tested with HasFeatureFlag against the feature_flag attribute.
        /// </summary>
        internal const int FEATURE_FLAG_TRY_EXPLORER = 1;

        private static PRIVARAGlobalSettings? settings;

        /// <summary>
        /// The single instance set by the constructor, or null before one has been made.
        /// </summary>
        internal static PRIVARAGlobalSettings? The => settings;

        /// <summary>
        /// Base date for date variables in file names and URLs, the window title and IsHoliday; set
        /// by FromXML and CreateInitialConfigFile.
        /// </summary>
        internal static Date ReferenceDate { get; set; }
        /// <summary>
        /// Replaced only when a DefaultDate element is loaded; otherwise it keeps a calendar built
        /// without any configuration.
        /// </summary>
        internal static Calendar Calendar { get; private set; } = new Calendar();

        internal static bool IsHoliday => Calendar.IsHoliday(ReferenceDate);
        internal static string GlobalSettingsFile { get; set; }

        // individual user settings
        internal static UserSettings UserSettings { get; } = new UserSettings();
        internal static Font Font => UserSettings.Font;
        internal static Font ConsoleFont => UserSettings.ConsoleFont;

        // database configuration
        private static readonly List<DatabaseSelection> dbList = new List<DatabaseSelection>();
        /// <summary>
        /// Returns the first entry flagged primary; Update and FromXML leave at most one such
        /// entry.
        /// </summary>
        internal static Databases.Database? PrimaryDatabase
        {
            get
            {
                foreach (var current in dbList)
                    if (current.IsPrimary)
                        return current.Database!;
                return null;
            }
        }
        /// <summary>
        /// Databases with read access, in configuration order; the primary is always among them
        /// because Update and FromXML give it read access.
        /// </summary>
        internal static List<Databases.Database> CurrentDatabases
        {
            get 
            {
                List<Databases.Database> list = new List<Databases.Database>(dbList.Count);
                foreach (var current in dbList)
                    if (current.ReadAccess)
                        list.Add(current.Database!);
                return list;
            }
        }
        /// <summary>
        /// Base for relative paths in GetFilename and GetFilePattern; FromXML always leaves it
        /// non-null.
        /// </summary>
        private static string? RootDirectory { get; set; }

        internal static Color HeaderBackColor => headerBackColor;
        internal static Color HeaderForeColor => headerForeColor;

        #region Initialization and AbstractConfiguration
        /// <summary>
        /// A NumberFormatInfo made by its constructor is culture-independent, so numbers formatted
        /// through GetFormat do not follow the user's culture.
        /// </summary>
        private static readonly System.Globalization.NumberFormatInfo NumberFormat = new System.Globalization.NumberFormatInfo();
        /// <summary>
        /// Dates formatted through GetFormat use day.month.year, weeks start on Monday, and the
        /// AM/PM markers are empty.
        /// </summary>
        private static readonly System.Globalization.DateTimeFormatInfo DateTimeFormat = new System.Globalization.DateTimeFormatInfo()
        {
            AMDesignator = "",
            PMDesignator = "",
            ShortDatePattern = "dd.MM.yyyy",
            FirstDayOfWeek = DayOfWeek.Monday,
        };

        /// <summary>
        /// Makes the single instance; a second construction throws while the first is still
        /// registered in settings.
        /// </summary>
        public PRIVARAGlobalSettings()
        {
            Name = PRIVARARes.GlobalSettings;
            if (settings is null)
            {
                settings = this;
                return;
            }
            throw new System.NotSupportedException("Global Settings may only created once!");
        }

        public const string DocumentType = "PRIVARAGlobalSettings";
        public const string DocumentTypeDefinition = "<!DOCTYPE PRIVARAGlobalSettings [ \r\n"
                                + "            <!ELEMENT PRIVARAGlobalSettings (System?, RootDirectory?, DefaultDate?, Headline?, Entity+)>\r\n\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_excel (True|False|Auto) \"Auto\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_pdf (True|False) \"False\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_internet (True|False|Auto) \"Auto\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings has_fileexplorer (True|False) \"False\">\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings feature_flag CDATA \"0\">\r\n\r\n"
                                + "            <!ATTLIST PRIVARAGlobalSettings office CDATA #IMPLIED>"
                                + "      <!-- office is unused / depreciated. Will not be read or written. -->\r\n\r\n"
                                + "            <!ELEMENT RootDirectory ANY>\r\n\r\n"
                                + "            <!ELEMENT DefaultDate EMPTY>\r\n"
                                + "            <!ATTLIST DefaultDate tenor CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST DefaultDate calendar CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST DefaultDate eom (True|False) \"False\">\r\n"
                                + "            <!ATTLIST DefaultDate date CDATA #IMPLIED>\r\n\r\n"
                                + "            <!ELEMENT Headline EMPTY>\r\n"
                                + "            <!ATTLIST Headline text CDATA #IMPLIED>\r\n"
                                + "            <!ATTLIST Headline color CDATA \"EMPTY\">\r\n\r\n"
                                + "            <!ELEMENT Entity (Database, Connection)>\r\n"
                                + "            <!ATTLIST Entity name CDATA #REQUIRED>\r\n"
                                + "            <!ELEMENT Database EMPTY>\r\n"
                                + "            <!ATTLIST Database type (SQLite|SQLServer) #REQUIRED>\r\n"
                                + "            <!ELEMENT Connection ANY>\r\n"
                                + "        ]>";

        public override string? DTD => DocumentTypeDefinition;
        public override DocumentTypeEnum DocType => DocumentTypeEnum.PRIVARAGlobalSettings;
        public override string Name { get; set; }

        /// <summary>
        /// Builds and saves a first settings file beside a new SQLite database. For
        /// D:\Data\Sales\PRIVARA.xml the name and headline are Sales, the root is D:\Data\Sales,
        /// and the one primary, readable entity uses PRIVARA.xml with its suffix exchanged for
        /// .sqlite3.
        /// </summary>
        internal static PRIVARAGlobalSettings CreateInitialConfigFile(string xmlFile)
        {
            // Clearing the singleton first lets the constructor run again without throwing; the
            // previous instance is dropped without being disposed.
            settings = null;
            settings = new PRIVARAGlobalSettings()
            {
                Name = Path.GetFileName(Path.GetDirectoryName(xmlFile))!,
            };
            ReferenceDate = Date.Today();
            RootDirectory = Path.GetDirectoryName(xmlFile);
            headerText = settings.Name;
            dbList.Clear();

            DatabaseSelection sql = new DatabaseSelection()
            {
                Entity = PRIVARAApplication.License.Name ?? settings.Name,  // no licence: the entity is named after the folder
                ConnectionString = PRIVARA.Core.Tools.ExchangeSuffix(xmlFile, ".sqlite3"),
                Type = Databases.DatabaseType.SQLite,
                IsPrimary = true,
                ReadAccess = true,
            };
            // Opened before the file is written, so a database that cannot be opened throws and no
            // XML is written.
            sql.OpenDatabase();
            dbList.Add(sql);
            GlobalSettingsFile = xmlFile;

            XMLBuilder xmlBuilder = new XMLBuilder();
            settings.ToXML(xmlBuilder);
            XMLFile.WriteToFile(xmlFile, xmlBuilder);

            return settings;
        }

        /// <summary>
        /// Empties only the shared database list; the databases are not closed here, which Dispose
        /// does.
        /// </summary>
        public override void Clear()
        {
            dbList.Clear();
        }
        #endregion

        #region Directory / File Operations
        /// <summary>
        /// Expands %VAR% references, roots a relative path at RootDirectory, unifies separators and
        /// fills date variables from ReferenceDate. A null filespec ends up as RootDirectory
        /// itself. RootDirectory must have been set by FromXML or CreateInitialConfigFile first.
        /// </summary>
        public static string GetFilename(string? filespec)
        {
            if (filespec is null)
                filespec = string.Empty;
            if (filespec.Contains('%'))
                filespec = Environment.ExpandEnvironmentVariables(filespec); // expand environment variables like USERPROFILE
            if (Path.IsPathRooted(filespec) == false)
                filespec = Path.Combine(RootDirectory!, filespec);

            // unifiy DirectorySeparatorChar in path delimiters
            filespec = filespec.NormalizeDirectorySeparatorChar();

            // replace date variable
            filespec = filespec.ReplaceDateVariables(ReferenceDate);

            return filespec;
        }
        /// <summary>
        /// Same steps as GetFilename except the last, which passes '?' instead of ReferenceDate to
        /// ReplaceDateVariables.
        /// </summary>
        public static string GetFilePattern(string? filespec)
        {
            if (filespec is null)
                filespec = string.Empty;
            if (filespec.Contains('%'))
                filespec = Environment.ExpandEnvironmentVariables(filespec); // expand environment variables like USERPROFILE
            if (Path.IsPathRooted(filespec) == false)
                filespec = Path.Combine(RootDirectory!, filespec);

            // unifiy DirectorySeparatorChar in path delimiters
            filespec = filespec.NormalizeDirectorySeparatorChar();

            // replace date variable
            filespec = filespec.ReplaceDateVariables('?');

            return filespec;
        }

        public static string? GetURL(string? urlspec) 
            => urlspec.ReplaceDateVariables(ReferenceDate);
       
        #endregion

        #region Database configuration
        /// <summary>
        /// Names entities by Database.ToString(), the same key Update matches on, so a list
        /// returned here can be edited and passed back.
        /// </summary>
        internal static List<DateDatabaseDialog.Info> GetDatabaseInfo()
        {
            List<DateDatabaseDialog.Info> list = new List<DateDatabaseDialog.Info>();
            foreach (var current in dbList)
            {
                var info = new DateDatabaseDialog.Info()
                {
                    Entity = current.Database!.ToString()!,
                    IsPrimary = current.IsPrimary,
                    IsReading = current.ReadAccess,
                    Connection = current.Database!.ConnectionString!
                };
                list.Add(info);
            }
            return list;
        }

        /// <summary>
        /// Only the first database whose matching info asks for primary becomes primary. Any later
        /// one asking for primary gets read access only if it also asks to read. A database with no
        /// matching info loses both flags. When no primary results, this throws after the flags
        /// have already been changed.
        /// </summary>
        internal static void Update(List<DateDatabaseDialog.Info> list)
        {
            bool flag = true; // true for primary database setting is still open
            // get the settings and store them into dbList
            foreach (var current in dbList)
            {
                current.IsPrimary = false;
                current.ReadAccess = false;
                foreach (var other in list)
                {
                    if (current.Database!.ToString() == other.Entity)
                    {
                        current.IsPrimary = flag && other.IsPrimary;
                        current.ReadAccess = current.IsPrimary || other.IsReading;
                        if (current.IsPrimary == false) break;
                        flag = false;
                        break;
                    }
                }
            }

            if (flag)
                throw new ArgumentException(PRIVARARes.NoPrimaryDatabaseSelected);
        }
        #endregion

        #region Header text and color
        private static string? headerText;
        private static Color headerBackColor;
        private static Color headerForeColor;

        /// <summary>
        /// Builds the title as "PRIVARA - headline : primary, other readable databases @ date",
        /// with the date in the current thread's short date pattern; if there is no primary,
        /// nothing is appended for it.
        /// </summary>
        internal static string GetMainFormText()
        {
            StringBuilder text = new StringBuilder();
            text.Append("PRIVARA - ").Append(headerText).Append(" : ");
            text.Append(PrimaryDatabase);
            foreach (var current in dbList)
            {
                if(current.ReadAccess && current.IsPrimary == false)
                {
                    text.Append(", ");
                    text.Append(current.Database!.ToString());
                }
            }
            text.Append(" @ ").Append(ReferenceDate.ToString(Thread.CurrentThread.CurrentCulture.DateTimeFormat.ShortDatePattern));
            return text.ToString();
        }
        #endregion

        #region General XML parsing
        /// <summary>
        /// Replaces the whole configuration: flags, root directory, headline, databases and
        /// reference date. Attributes left out of the file come back as the DTD defaults, so a
        /// missing value falls to the defaults set below.
        /// </summary>
        public override void FromXML(XmlElement root)
        {
            dbList.Clear();

            string attr;

            {
                attr = root.GetAttribute("has_excel");
                // The DTD default Auto fails bool.TryParse and leaves null, which makes
                // IsExcelInstalled probe at run time; True and False parse in any letter case.
                hasExcel = null;

                if (bool.TryParse(attr, out bool b))
                    hasExcel = b;
            }

            {
                attr = root.GetAttribute("has_pdf");
                hasPdf = false;
                if (bool.TryParse(attr, out bool b))
                    hasPdf = b;
            }

            {
                attr = root.GetAttribute("has_internet");
                hasInternet = null;
                if (bool.TryParse(attr, out bool b))
                    hasInternet = b;
            }

            {
                attr = root.GetAttribute("has_fileexplorer");
                hasFileexplorer = false;
                if (bool.TryParse(attr, out bool b))
                    hasFileexplorer = b;
            }

            {
                attr = root.GetAttribute("feature_flag");
                // A value that is not an integer leaves every feature flag off.
                featureFlag = 0;
                if (int.TryParse(attr, out int i))
                    featureFlag = i;
            }

            RootDirectory = null;
            if (root.SelectSingleNode("RootDirectory") is XmlElement rootDir)
            {
                if (rootDir is not null)
                    RootDirectory = rootDir.InnerText.Trim();
                // An empty RootDirectory element means the directory of the loaded document, taken
                // from its BaseURI.
                if (string.IsNullOrEmpty(RootDirectory))
                {
                    try
                    {
                        string uri = root.OwnerDocument.BaseURI;
                        RootDirectory = string.IsNullOrEmpty(uri) ? null : Path.GetDirectoryName(new Uri(uri).LocalPath);
                    }
                    catch (Exception ex)
                    {
                        RootDirectory = null;
                        PRIVARAApplication.Message(ex);
                    }
                }
            }
            // Reached when the element is absent or the BaseURI gave nothing; relative paths then
            // resolve against the working directory.
            if(RootDirectory is null)
            {
                RootDirectory = Environment.CurrentDirectory;
            }

            headerText = "";
            if (root.SelectSingleNode("Headline") is XmlElement headLine)
            {
                if (headLine.HasAttribute("text"))
                    headerText = headLine.Attributes["text"]!.Value;
                // The DTD gives color a default, so on a validated document the attribute is
                // always present.
                headerBackColor = Parser.ParseColor(headLine.Attributes["color"]!.Value);
                // automatic foreground / font color
                if (headerBackColor.GetBrightness() < 0.5)
                    headerForeColor = Color.White;
                else
                    headerForeColor = Color.Black;
            }

            // Today is the starting point; without a DefaultDate element it stays today even on a
            // holiday.
            ReferenceDate = Date.Today();
            HashSet<string> entityNames = new HashSet<string>();
            foreach (XmlElement entity in root.GetElementsByTagName("Entity"))
            {
                DatabaseSelection sql = new DatabaseSelection()
                {
                    Entity = entity.GetAttribute("name").Trim(),
                };
                // Names are trimmed before comparison, so " A" and "A" count as duplicates.
                if (entityNames.Contains(sql.Entity))
                    throw new ArgumentException(PRIVARARes.DuplicateEntity);
                entityNames.Add(sql.Entity);

                XmlNode? databaseNode = entity.SelectSingleNode("Database");
                sql.Type = Parser.ParseEnum<Databases.DatabaseType>(databaseNode!.Attributes!["type"]!.Value);
                databaseNode = entity.SelectSingleNode("Connection");
                sql.ConnectionString = databaseNode!.InnerText;
                // The first entity added becomes primary and every entity is readable; if the
                // first fails to open while the form exists, the next one that opens becomes
                // primary.
                if(dbList.Count == 0)
                {
                    sql.IsPrimary = true;
                    sql.ReadAccess = true;
                }
                else
                {
                    sql.IsPrimary = false;
                    sql.ReadAccess = true;
                }
                // Once the form exists, as on a reload, an entity whose database fails to open is
                // reported and skipped. During startup the exception propagates to Main and ends
                // the load.
                if (PRIVARAApplication.MainForm is not null)
                {
                    try
                    {
                        sql.OpenDatabase();
                        dbList.Add(sql);
                    }
                    catch (Exception ex)
                    {
                        PRIVARAApplication.Message(ex);
                    }
                }
                else
                {
                    sql.OpenDatabase();
                    dbList.Add(sql);
                }
            }

            if (root.SelectSingleNode("DefaultDate") is XmlElement dateNode)
            {
                Tenor tenor = new Core.Tenor();
                if (dateNode.HasAttribute("tenor"))
                {
                    tenorString = dateNode.Attributes["tenor"]!.Value;
                    tenor = Parser.ParseTenor(tenorString, 0);
                }
                Calendar = new Calendar();
                if (dateNode.HasAttribute("calendar"))
                {
                    calendarName = dateNode.Attributes["calendar"]!.Value;
                    Calendar = new Calendar(Config.CalendarConfig.GetCurrentConfiguration(calendarName));
                }
                eom = false;
                if (dateNode.HasAttribute("eom"))
                {
                    eom = bool.Parse(dateNode.Attributes["eom"]!.Value);
                }
                // Order matters: subtract the tenor, then move to month end if eom is True, then
                // step back one day at a time past holidays in the configured calendar.
                ReferenceDate -= tenor;
                if (eom)
                {
                    ReferenceDate = Date.EndOfMonth(ReferenceDate.Year, ReferenceDate.Month);
                }
                while (Calendar.IsHoliday(ReferenceDate))
                    ReferenceDate = ReferenceDate.PreviousDay();

                // A date attribute that parses to a non-null Date replaces the computed date
                // outright, with no holiday adjustment.
                dateString = dateNode.GetAttribute("date");
                if (!string.IsNullOrEmpty(dateString))
                {
                    Date d = new Date(dateString);
                    if (!d.IsNull)
                        ReferenceDate = d;
                }
            }
        }
        #endregion

        #region Serialization
        /// <summary>
        /// Writes only values that differ from the DTD defaults, relying on the defaults to restore
        /// the rest when read. Child elements go out in the DTD's order RootDirectory, DefaultDate,
        /// Headline, Entity, which validation requires.
        /// </summary>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            IndexedList<string, string?> attrList = new IndexedList<string, string?>();

            if (hasExcel.HasValue)
                attrList.Add("has_excel", hasExcel.Value.ToString());
            if (hasPdf)
                attrList.Add("has_pdf", "True");
            if (hasInternet.HasValue)
                attrList.Add("has_internet", hasInternet.Value.ToString());
            if (hasFileexplorer)
                attrList.Add("has_fileexplorer", "True");
            if (featureFlag != 0)
                attrList.Add("feature_flag", featureFlag.ToString());


            xmlBuilder.WriteStartTag(DocumentType, attrList);

            attrList.Clear();
            if (string.IsNullOrEmpty(RootDirectory) is false)
                xmlBuilder.WriteContent("RootDirectory", RootDirectory!);
            if (!string.IsNullOrEmpty(tenorString))
                attrList.Add("tenor", tenorString);
            if (!string.IsNullOrEmpty(calendarName))
                attrList.Add("calendar", calendarName!);
            if (eom)
                attrList.Add("eom", eom.ToString());
            if (!string.IsNullOrEmpty(dateString))
                attrList.Add("date", dateString);

            if(attrList.Count > 0)
                xmlBuilder.WriteEmptyTag("DefaultDate", attrList);

            attrList.Clear();
            if (!string.IsNullOrEmpty(headerText))
                attrList.Add("text", headerText);
            if (!headerBackColor.IsEmpty)
                attrList.Add("color", ColorDictionary.ToString(headerBackColor)!);
            if (attrList.Count > 0)
                xmlBuilder.WriteEmptyTag("Headline", attrList);

            // Writes one entity per opened database, so entities that failed to open are not saved
            // back.
            foreach (var current in dbList)
            {
                xmlBuilder.WriteStartTag("Entity", ["name", current.Entity!]);
                xmlBuilder.WriteEmptyTag("Database", ["type", current.Type.ToString()]);
                xmlBuilder.WriteContent("Connection", current.ConnectionString!);
                xmlBuilder.WriteCloseTag();
            }

            xmlBuilder.WriteCloseTag();
        }
        #endregion

        #region Database
        /// <summary>
        /// Writes the settings file, not a database. This happens only when a settings file was
        /// loaded, the new XML validates against the DTD and the user confirms. The same
        /// ConfigurationInfo comes back in every case.
        /// </summary>
        protected override PRIVARA.Config.ConfigurationInfo SaveToDBinternal(string newXML, PRIVARA.Databases.Database db)
        {
            if (string.IsNullOrEmpty(GlobalSettingsFile) == false && File.Exists(GlobalSettingsFile))
            {
                XmlElement? xml = XMLFile.Parse(newXML, DTD);
                if (xml is not null)
                {
                    if (MessageBox.Show(PRIVARARes.QuestionOverrideGlobalSettings, PRIVARARes.PleaseConfirm,
                                        MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) == DialogResult.OK)
                    {
                        XMLFile.WriteToFile(GlobalSettingsFile, newXML);
                    }
                }
            }
            return new ConfigurationInfo(DocType);
        }
        #endregion

        #region Office Interactions
        internal static ISpreadsheet GetSpreadsheetObject()
            => new OpenExcel();
        /// <summary>
        /// Reports only the has_pdf setting; nothing is probed.
        /// </summary>
        internal static bool IsPdfInstalled() => hasPdf;
        /// <summary>
        /// An explicit has_excel setting wins; with Auto, the answer depends on whether the
        /// spreadsheet COM class is registered.
        /// </summary>
        internal static bool IsExcelInstalled()
        {
            if (hasExcel.HasValue)
                return hasExcel.Value;
            try
            {
                return Type.GetTypeFromProgID("Excel.Application") is not null;
            }
            catch (NotImplementedException)
            {
                return false;   // Mono has no COM activation
            }
        }
        #endregion
        #region Tests
        internal static bool HasFileExplorer()
            => hasFileexplorer;
        /// <summary>
        /// An explicit has_internet setting wins. Otherwise a network interface must be up and one
        /// of four DNS lookups must succeed; they are tried in turn and the first success ends the
        /// check.
        /// </summary>
        internal static bool HasInternetAccess()
        {
            if (hasInternet.HasValue)
                return hasInternet.Value;
            if (NetworkInterface.GetIsNetworkAvailable())
            {
                if (DnsCheck("www.msftconnecttest.com"))
                    return true;
                if (DnsCheck("google.com"))
                    return true;
                if (DnsCheck("bahn.de"))
                    return true;
                if (DnsCheck("speedtest.net"))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Dns.GetHostEntry throws when a name cannot be resolved, so any exception counts as no
        /// connection.
        /// </summary>
        private static bool DnsCheck(string adress)
        {
            try
            {
                var hostEntry = Dns.GetHostEntry(adress);
                if(hostEntry is not null)
                    return true;
            }
            catch (Exception)
            { }
            return false;
        }

        /// <summary>
        /// True when any bit of flag is set; with featureFlag 1, HasFeatureFlag(3) is true.
        /// </summary>
        internal static bool HasFeatureFlag(int flag)
            => (featureFlag & flag) != 0;
        /// <summary>
        /// True only when every bit is set; with featureFlag 1, HasFeatureFlags(3) is false.
        /// </summary>
        internal static bool HasFeatureFlags(int flags)
            => (featureFlag & flags) == flags;
        #endregion
        #region IFormatProvider
        /// <summary>
        /// Lets formatting calls use this object as a provider; other format types get null, so the
        /// caller falls back to its default.
        /// </summary>
        public virtual object? GetFormat(Type? formatType)
        {
            if (formatType == typeof(System.Globalization.NumberFormatInfo))
                return NumberFormat;
            if (formatType == typeof(System.Globalization.DateTimeFormatInfo))
                return DateTimeFormat;
            return null; // Return null to use default number format
        }
        #endregion
        #region IDisposable
        /// <summary>
        /// A database that fails to close is reported and the loop moves on; dbList keeps its
        /// entries afterwards.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < dbList.Count; i++)
                try
                {
                    dbList[i].Database!.Close();
                }
                catch (Exception ex)
                {
                    PRIVARAApplication.Message(PRIVARARes.ErrorClosingDatabase, ex);
                }
        }
        #endregion
        #region Configuration Settings Information
        /// <summary>
        /// Null means Auto: decided at run time by IsExcelInstalled, and left out of the saved XML.
        /// </summary>
        private static Nullable<bool> hasExcel = null;
        private static bool hasPdf = false;
        private static Nullable<bool> hasInternet = null;
        private static bool hasFileexplorer = false;
        private static int featureFlag = 0;

        /// <summary>
        /// Raw DefaultDate attribute values kept only so ToXML can write them back unchanged.
        /// </summary>
        private static string? tenorString;
        private static string? calendarName;
        private static string? dateString;
        private static bool eom;
        #endregion
    }
}
