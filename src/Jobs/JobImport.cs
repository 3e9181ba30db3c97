/*
 * Reads rows from a zip archive, an Excel workbook, a CSV text file, an XML document or an SQL
 * query, reshapes them to the column layout of one table, and writes them into the primary
 * database. FromXML builds exactly one IDataSource from the job element's first child and an
 * IntoTableConverter from its IntoTable child. Run then drives a fixed sequence: open the source,
 * read its header, let the converter map source columns to table columns, read all rows, convert
 * them in place and write them. Sources that open a file call back into GetFilenameToOpen, which
 * may ask the user for a replacement file on the UI thread. The Excel and CSV sources write header
 * warnings into the job's Message and exitCode, which Run returns.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Data;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using System.Text;
using PRIVARA.Office;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.PRIVARAForms;
using PRIVARA.Config;
using PRIVARA.Properties;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Imports data from Excel files or CSV files or XML files or ZIP archives.
    /// </summary>
    class JobImport : AbstractJob
    {
        /// <summary>
        /// Each member must equal an element name, because FromXML parses the name of the job
        /// element's first child into this enum to choose the source kind.
        /// </summary>
        private enum ImportSourceEnum { Zip, Excel, CSV, XML, Query }
        /// <summary>
        /// Set only by FromXML; Run and ToXML use it without a null check, so FromXML must have run
        /// first.
        /// </summary>
        private IDataSource dataSource;
        /// <summary>
        /// Taken from the "userdialog" attribute; when true, GetFilenameToOpen may show a dialog
        /// instead of failing on a missing file.
        /// </summary>
        private bool showDialogIfFileNotExists;
        private IntoTableConverter converter;
        /// <summary>
        /// Run resets this to 0 and returns it on success. Duplicate headers in the Excel and CSV
        /// sources set it to 33, and an empty import sets it to 36. An exception bypasses it,
        /// because Run then returns 1 directly.
        /// </summary>
        private int exitCode;

        public JobImport() : base() { Clear(); }

        /// <summary>
        /// Resets the configuration but not exitCode or Message; Run resets exitCode itself.
        /// </summary>
        private void Clear()
        {
            dataSource = null;
            converter = null;
            showDialogIfFileNotExists = false;
        }

        /// <summary>
        /// see <see cref="IXML"/>
        /// </summary>
        /// <param name="element"></param>
        /// <exception cref="XmlException"></exception>
        public override void FromXML(XmlElement element)
        {
            // Clearing first keeps nothing from an earlier configuration when the same job is read
            // again.
            Clear();
            // bool.Parse accepts only the texts true or false, in any letter case; any other value
            // throws FormatException.
            showDialogIfFileNotExists = bool.Parse(element.GetAttribute("userdialog"));
            // The source element must be the very first child node, because the as-cast yields
            // null for any other node kind.
            XmlElement e = element.FirstChild as XmlElement;
            ImportSourceEnum pe = Parser.ParseEnum<ImportSourceEnum>(e.Name);
            switch (pe)
            {
                case ImportSourceEnum.Zip:
                    {
                        // Every case has the same shape: the specification reads its own element,
                        // and the source receives this job as its parent so that it can resolve
                        // file names and report messages.
                        SpecificationZip spec = new();
                        spec.FromXML(e);
                        dataSource = new SourceZip(spec, this);
                        break;
                    }
                case ImportSourceEnum.Excel:
                    {
                        SpecificationExcel spec = new();
                        spec.FromXML(e);
                        dataSource = new SourceExcel(spec, this);
                        break;
                    }
                case ImportSourceEnum.CSV:
                    {
                        SpecificationCSV spec = new();
                        spec.FromXML(e);
                        dataSource = new SourceCSV(spec, this);
                        break;
                    }
                case ImportSourceEnum.XML:
                    {
                        SpecificationXML spec = new();
                        spec.FromXML(e);
                        dataSource = new SourceXML(spec, this);
                        break;
                    }
                case ImportSourceEnum.Query:
                    {
                        SpecificationQuery spec = new();
                        spec.FromXML(e);
                        dataSource = new SourceQuery(spec, this);
                        break;
                    }
                default:
                    // A parsed value that matches none of the cases is reported as a
                    // SwitchException.
                    throw new SwitchException(typeof(ImportSourceEnum), pe.ToString());
            }

            // The XPath "IntoTable" selects a direct child of the job element; without one the job
            // cannot be built.
            XmlElement n = element.SelectSingleNode("IntoTable") as XmlElement;
            if (n != null)
            {
                converter = new IntoTableConverter();
                converter.FromXML(n);
            }
            else throw new XmlException("IntoTable expected!");
        }

        /// <summary>
        /// see <see cref="IXML"/>
        /// </summary>
        /// <param name="xmlBuilder"></param>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            // The attribute is written only when the flag is set.
            if (showDialogIfFileNotExists)
                xmlBuilder.WriteStartTag("Import", "userdialog", "True");
            else xmlBuilder.WriteStartTag("Import");
            // The source element is written before IntoTable, the same order FromXML expects,
            // because it reads the source from the first child.
            dataSource.Specification.ToXML(xmlBuilder);
            converter.ToXML(xmlBuilder);
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// see <see cref="IJob"/>
        /// </summary>
        /// <returns></returns>
        public override int Run()
        {
            try
            {
                exitCode = 0;
                // Two configurations of the destination table are obtained: one loaded through
                // LoadFromDB, and one from the primary database. When Compare reports
                // RecreateDifference, the primary database's configuration is used as the target
                // layout.
                TableConfiguration newTable = new TableConfiguration { Name = converter.Tablename };
                newTable.LoadFromDB();
                TableConfiguration oldTable = PRIVARAGlobalSettings.PrimaryDatabase.GetTableConfiguration(converter.Tablename);
                if (PRIVARAGlobalSettings.PrimaryDatabase.Compare(newTable, oldTable) == TableDifference.RecreateDifference)
                    newTable = oldTable;

                // The order matters. SetHeaderAndTable builds the converter array that the decimal
                // and date setters then walk. DecimalDot and DateFormat are read after Open
                // because SourceZip only creates its inner source there.
                dataSource.Open();
                KeyContainer header = dataSource.GetHeader();
                converter.SetHeaderAndTable(header, newTable);
                converter.SetDecimalDot(dataSource.DecimalDot);
                converter.SetDateFormat(dataSource.DateFormat);

                List<object[]> data = dataSource.GetData();
                // Close runs here and again in the finally block, so on success each source's
                // Close is called twice.
                dataSource.Close();
                // An empty result only sets code 36 and a message. Convert and WriteIntoTable
                // still run, with the empty list.
                if (data == null || data.Count == 0)
                {
                    exitCode = 36;
                    Message += PRIVARARes.NoDataToImport + Environment.NewLine;
                }

                // Convert replaces every row of the list in place with one ordered like the
                // destination columns.
                converter.Convert(data);
                // converter.Append, read from the IntoTable element, is passed to the database
                // write.
                PRIVARAGlobalSettings.PrimaryDatabase.WriteIntoTable(data, newTable, converter.Append);
                return exitCode;
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by a source, the converter or the database, is
                // appended to Message and ends the job with code 1, discarding any warning code
                // collected so far.
                Message += ex.Message + Environment.NewLine;
                return 1;
            }
            finally
            {
                // Runs after both success and failure, so the source also releases its file,
                // reader or archive when an exception was thrown.
                dataSource.Close();
            }
        }

        /// <summary>
        /// If showDialogIfFileNotExists, this function will show the RetrieveFileDialog 
        /// if the specified file does not exists.
        /// </summary>
        /// <param name="filespec">The file specification</param>
        /// <returns>
        /// The filename in the local filesystem (possibly obtained through a shortcut)
        /// </returns>
        /// <exception cref="ArgumentException"></exception>
        private string GetFilenameToOpen(string filespec)
        {
            // An empty or null specification is rejected before any lookup.
            if (string.IsNullOrEmpty(filespec))
                throw new ArgumentException("No file specified to open the import file!");
            string filename = PRIVARAGlobalSettings.GetFilename(filespec);
            // The dialog appears only when the flag is set, a main form exists and the resolved
            // file is missing; otherwise the name is returned unchecked.
            if (showDialogIfFileNotExists && PRIVARAApplication.MainForm != null && !File.Exists(filename))
            {
                // BeginInvoke runs the lambda on the main form's UI thread, and EndInvoke below
                // blocks the calling thread until it has finished. Because the lambda captures the
                // local filename, the value it assigns is the one returned.
                var requester = PRIVARAApplication.MainForm.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        RetrieveFileDialog dlg = new RetrieveFileDialog(filename);
                        switch (dlg.ShowDialog())
                        {
                            // The file name stays unchanged; each caller checks File.Exists again
                            // afterwards.
                            case RetrieveFileDialog.ResultEnum.FileAction:
                                dlg.PerformFileAction();
                                break;
                            case RetrieveFileDialog.ResultEnum.OpenOnly:
                                // The user picked another file. Message is replaced here, not
                                // appended to.
                                filename = dlg.Filename;
                                Message = "Alternative file " + filename + " imported";
                                break;
                            case RetrieveFileDialog.ResultEnum.Abort:
                                // An empty name makes the callers' File.Exists check fail, so they
                                // throw their file-not-found error.
                                filename = string.Empty;
                                break;
                            default:
                                throw new SwitchException(typeof(RetrieveFileDialog.ResultEnum), dlg.Result.ToString());
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions are caught inside the UI callback so that they are not
                        // rethrown through EndInvoke. File.Exists(null) is false, so a null name
                        // also ends in the callers' file-not-found error.
                        Message = ex.Message;
                        filename = null;
                    }
                }));
                PRIVARAApplication.MainForm.EndInvoke(requester);
            }
            return filename;
        }

        /// <summary>
        /// Run calls the members in the order Open, GetHeader, GetData, Close. A null DecimalDot or
        /// DateFormat means the source specifies none, and the converters then use their own
        /// defaults.
        /// </summary>
        private interface IDataSource
        {
            JobImport Parent { get; }
            IXML Specification { get; }
            char? DecimalDot { get; }
            string DateFormat { get; }
            void Open();
            KeyContainer GetHeader();
            List<object[]> GetData();
            void Close();
        }

        /// <summary>
        /// Implemented by the sources that can read an archive entry's stream in place of a file of
        /// their own; SourceZip calls it instead of Open.
        /// </summary>
        private interface IZipFileContent
        {
            void OpenWithZipFileContent(Stream zipFileContent);
        }

        /// <summary>
        /// Reads rows from an SQL statement. Open only picks the database, GetHeader executes the
        /// statement and keeps the reader open, and GetData reads all rows and releases everything.
        /// </summary>
        private class SourceQuery : IDataSource
        {
            private readonly SpecificationQuery specificationQuery;
            public JobImport Parent { get; }
            private Database database;
            private Command command;
            private DataReader dataReader;

            public IXML Specification => specificationQuery;
            public char? DecimalDot => null;
            public string DateFormat => null;

            internal SourceQuery(SpecificationQuery spec, JobImport parent)
            {
                specificationQuery = spec;
                Parent = parent;
            }

            public void Open()
            {
                // With an empty connection string the shared primary database is used and is never
                // closed here. Otherwise a new connection is created, owned by this source and
                // closed by GetData or Close.
                if (string.IsNullOrEmpty(specificationQuery.ConnectionString))
                    database = PRIVARAGlobalSettings.PrimaryDatabase;
                else database = new Database("QUERY", specificationQuery.DatabaseType, specificationQuery.ConnectionString);
            }
            public KeyContainer GetHeader()
            {
                // The statement runs here, not in Open; the header names are the reader's column
                // names in result order.
                command = database.CreateCommand(specificationQuery.SQL);
                dataReader = command.ExecuteReader();
                KeyContainer header = new KeyContainer();
                for (int i = 0; i < dataReader.FieldCount; i++)
                    header.Add(Key.New(dataReader.GetName(i)));
                return header;
            }
            public List<object[]> GetData()
            {
                List<object[]> result = new List<object[]>();
                // A result without rows still reaches the cleanup below and returns an empty list.
                if (dataReader != null && dataReader.HasRows)
                {
                    int l = dataReader.FieldCount;
                    while (dataReader.Read())
                    {
                        object[] rowData = new object[l];
                        for (int i = 0; i < l; i++)
                            rowData[i] = dataReader.Get(i);
                        result.Add(rowData);
                    }
                }
                // GetData releases the reader, the command and any owned connection at once, so
                // the Close that follows finds command null and does nothing.
                dataReader.Close();
                command.Close();
                if (!string.IsNullOrEmpty(specificationQuery.ConnectionString))
                    database.Close();
                dataReader = null;
                command = null;
                database = null;
                return result;
            }
            public void Close()
            {
                // A non-null command marks the state between GetHeader and GetData, for example
                // when Run failed after reading the header.
                if (command != null)
                {
                    dataReader.Close();
                    command.Close();
                    dataReader = null;
                    command = null;
                    if (!string.IsNullOrEmpty(specificationQuery.ConnectionString))
                        database.Close();
                    database = null;
                }
            }
        }

        /// <summary>
        /// Opens an archive, picks one entry and hands its stream to an inner CSV, Excel or XML
        /// source built from the child specification. Header and data calls are passed through to
        /// the inner source, and DecimalDot and DateFormat are null until Open has created it.
        /// </summary>
        private class SourceZip : IDataSource
        {
            private readonly SpecificationZip specification;
            public JobImport Parent { get; }
            private ZipFile zipFile;
            private Stream stream;
            private IDataSource dataSource;

            public IXML Specification => specification;
            public char? DecimalDot => dataSource?.DecimalDot;
            public string DateFormat => dataSource?.DateFormat;

            internal SourceZip(SpecificationZip spec, JobImport parent)
            {
                Parent = parent;
                specification = spec;
                dataSource = null;
            }

            public void Open()
            {
                // The resolved name is checked with File.Exists again, which also covers a name
                // returned from the dialog.
                string filename = Parent.GetFilenameToOpen(specification.FileSpec);
                if (File.Exists(filename))
                    zipFile = new ZipFile(filename, System.IO.Compression.ZipArchiveMode.Read);
                else throw new ArgumentException(string.Format(PRIVARARes.ErrorFileNotFound, filename));
                // Without an entry name, the first name in GetFiles order is used. An archive
                // without files makes files[0] throw, and Run reports that error with code 1.
                if (string.IsNullOrEmpty(specification.Entry))
                {
                    List<string> files = zipFile.GetFiles();
                    stream = zipFile.GetFileAsStream(files[0]);
                }
                else stream = zipFile.GetFileAsStream(specification.Entry);
                // Any other child specification leaves dataSource null, which fails the
                // IZipFileContent test below.
                if (specification.ChildSpecification is SpecificationCSV spec1)
                    dataSource = new SourceCSV(spec1, Parent);
                else if (specification.ChildSpecification is SpecificationExcel spec2)
                    dataSource = new SourceExcel(spec2, Parent);
                else if (specification.ChildSpecification is SpecificationXML spec3)
                    dataSource = new SourceXML(spec3, Parent);
                // The inner source receives the entry stream instead of running its own Open, so
                // it never looks up a file.
                if (dataSource is IZipFileContent source)
                    source.OpenWithZipFileContent(stream);
                else throw new ArgumentException("Cannot provide data from the zip file!");
            }
            public KeyContainer GetHeader()
            {
                return dataSource.GetHeader();
            }
            public List<object[]> GetData()
            {
                return dataSource.GetData();
            }
            public void Close()
            {
                // The inner source is closed before the archive and the entry stream. Setting
                // dataSource to null makes a second call do nothing.
                if (dataSource != null)
                {
                    dataSource.Close();
                    dataSource = null;
                    zipFile.Close();
                    stream.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads a rectangular area from a worksheet through the spreadsheet object supplied by the
        /// global settings. The area is located in Open, its first row may serve as the header, and
        /// the rows below it are the data.
        /// </summary>
        private class SourceExcel : IDataSource, IZipFileContent
        {
            private readonly SpecificationExcel specification;
            public JobImport Parent { get; }
            private readonly ISpreadsheet spreadSheet;
            private ExcelArea area;
            private string tempFileName;

            public IXML Specification => specification;
            public char? DecimalDot => null;
            public string DateFormat => null;

            internal SourceExcel(SpecificationExcel spec, JobImport parent)
            {
                Parent = parent;
                specification = spec;
                // The spreadsheet object is obtained at construction, so a source wrapped by
                // SourceZip also owns its own instance.
                spreadSheet = PRIVARAGlobalSettings.GetSpreadsheetObject();
                tempFileName = null;
            }

            public void OpenWithZipFileContent(Stream stream)
            {
                // The entry is copied to a uniquely named temporary file because the spreadsheet
                // is opened by file name; Close deletes that file.
                tempFileName = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xlsx"); // OpenExcel opens only .xlsx names
                using (FileStream fileStream = new FileStream(tempFileName, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    stream.CopyTo(fileStream);
                    // The file stream is closed before opening the spreadsheet so that the data
                    // are flushed and the FileShare.None lock is released.
                    fileStream.Close();
                    Open(tempFileName);
                }
            }
            public void Open()
            {
                string filename = Parent.GetFilenameToOpen(specification.FileSpec);
                if (!File.Exists(filename))
                    throw new ArgumentException(string.Format(PRIVARARes.ErrorFileNotFound, filename));
                Open(filename);
            }
            /// <summary>
            /// Without a range name, the table area is found around the cell holding FindName, or
            /// around cell (1,1) when no FindName is given. With a range name, the named range is
            /// used, and a single-cell range is widened to the table area starting at that cell.
            /// </summary>
            private void Open(string filename)
            {
                spreadSheet.OpenForReading(filename, specification.SheetName);
                if (string.IsNullOrEmpty(specification.RangeName))
                {
                    if (!string.IsNullOrEmpty(specification.FindName))
                    {
                        // FindName is searched for as header text, so the search requires a header
                        // row.
                        if (!specification.Header)
                            throw new ArgumentException("Cannot search for a header, if no header is available!");
                        CellReference cref = spreadSheet.SearchFor(specification.FindName);
                        if (!cref.IsValid)
                            throw new ArgumentException(specification.FindName + " not found in Excel file!");
                        area = spreadSheet.GetAreaForTable(cref);
                    }
                    else area = spreadSheet.GetAreaForTable(new CellReference(1, 1));
                }
                else
                {
                    area = spreadSheet.GetNamedRange(specification.RangeName);
                    if (area.IsCell)
                        area = spreadSheet.GetAreaForTable(area.FirstCell);
                    // Validity is checked only after a single-cell range has been widened.
                    if (!area.IsValid)
                        throw new ArgumentException("Range specified cannot be found or resolved!");
                }
            }
            /// <summary>
            /// One key is produced per column from FirstColumn to LastColumn, so the header width
            /// always equals the area width.
            /// </summary>
            public KeyContainer GetHeader()
            {
                KeyContainer header = new KeyContainer();
                if (specification.Header)
                {
                    for (int c = area.FirstColumn; c <= area.LastColumn; c++)
                    {
                        // An empty header cell falls back to the name CellReference.ColumnToString
                        // gives its column.
                        string s = spreadSheet[area.FirstRow, c]?.ToString() ?? CellReference.ColumnToString(c);
                        s = s.DeepTrim();
                        // A duplicate name gets a warning and the suffix _DUPLICATE_n with the
                        // smallest n not yet taken. For example, the headers Price, Price, Price
                        // become Price, Price_DUPLICATE_1 and Price_DUPLICATE_2.
                        if (!header.Add(Key.New(s)))
                        {
                            Parent.Message += string.Format(PRIVARARes.WarningDuplicateHeader, s.DeepTrim()) + Environment.NewLine;
                            // Codes 1 to 32 are kept. Code 0 and any code above 32 become 33.
                            if (Parent.exitCode == 0 || Parent.exitCode > 32)
                                Parent.exitCode = 33;
                            for (int n = 1; !header.Add(Key.New(s.DeepTrim() + "_DUPLICATE_" + n)); n++) { }
                        }
                    }
                    return header;
                }
                else
                {
                    // Without a header row, the column names come only from the column positions.
                    for (int c = area.FirstColumn; c <= area.LastColumn; c++)
                        header.Add(Key.New(CellReference.ColumnToString(c)));
                    return header;
                }
            }
            public List<object[]> GetData()
            {
                if (specification.Header)
                {
                    // With a header, the data area starts one row below the header row and spans
                    // the same columns.
                    ExcelArea dataArea = new ExcelArea(area.FirstColumn, area.FirstRow + 1, area.LastColumn, area.LastRow);
                    return spreadSheet.ReadAsList(dataArea);
                }
                else return spreadSheet.ReadAsList(area);
            }
            public void Close()
            {
                // Disposes the spreadsheet on every call, and deletes the temporary file only if
                // one was created from an archive entry.
                if (spreadSheet != null)
                    spreadSheet.Dispose();
                if (!string.IsNullOrEmpty(tempFileName) && File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }

        /// <summary>
        /// Reads delimited text. GetHeader creates the reader, skips leading lines and optionally
        /// takes a header line. GetData turns every remaining line into a row of trimmed strings,
        /// split on the separator and, when the specification says so, aware of quotes.
        /// </summary>
        private class SourceCSV : IDataSource, IZipFileContent
        {
            private readonly SpecificationCSV specification;
            public JobImport Parent { get; }
            private Stream stream;
            private PeekableStreamReader textReader;

            public IXML Specification => specification;
            /// <summary>
            /// These values come from the CSV specification and are passed to the double and date
            /// converters.
            /// </summary>
            public char? DecimalDot => specification.DecimalDot;
            public string DateFormat => specification.DateFormat;

            internal SourceCSV(SpecificationCSV spec, JobImport parent)
            {
                Parent = parent;
                specification = spec;
                textReader = null;
            }

            public void OpenWithZipFileContent(Stream zipFileContent)
            {
                // Storing the entry stream makes Open skip the file lookup, because Open only
                // opens a file while stream is null.
                stream = zipFileContent;
            }

            public void Open()
            {
                if (stream == null)
                {
                    string filename = Parent.GetFilenameToOpen(specification.FileSpec);
                    if (File.Exists(filename))
                        stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    else throw new ArgumentException(string.Format(PRIVARARes.ErrorFileNotFound, filename));
                }
            }
            public KeyContainer GetHeader()
            {
                KeyContainer header = new KeyContainer();
                // The reader is created here rather than in Open, so GetHeader must run before
                // GetData even when the file has no header line.
                textReader = new PeekableStreamReader(stream, specification.Encoding);
                SkipLines();
                if (specification.Header)
                {
                    string[] headerList = SplitLine(textReader.ReadLine());
                    for (int i = 0; i < headerList.Length; i++)
                    {
                        string ds = headerList[i].DeepTrim();
                        // An empty header cell is named by its 1-based position; for example, an
                        // empty third cell becomes COL_3.
                        if (string.IsNullOrEmpty(ds))
                            ds = "COL_" + (i+1).ToString();
                        // Duplicates are handled as in the Excel source: a warning, exit code 33
                        // unless the code is already 1 to 32, and a _DUPLICATE_n suffix.
                        if (!header.Add(Key.New(ds)))
                        {
                            Parent.Message += string.Format(PRIVARARes.WarningDuplicateHeader, ds.DeepTrim()) + Environment.NewLine;
                            if (Parent.exitCode == 0 || Parent.exitCode > 32)
                                Parent.exitCode = 33;
                            for (int n = 1; !header.Add(Key.New(ds + "_DUPLICATE_" + n)); n++) { }
                        }
                    }
                }
                return header;
            }
            public List<object[]> GetData()
            {
                List<object[]> result = new List<object[]>();
                // Every remaining line becomes a row, and a blank line becomes a row with one
                // empty field. Rows may differ in length, because the converters check each column
                // index against the row length.
                while (!textReader.EndOfStream)
                    result.Add(Array.ConvertAll<string, string>(SplitLine(textReader.ReadLine()), Tools.Trim));
                return result;
            }
            public void Close()
            {
                if (textReader != null)
                {
                    // Acts only once GetHeader has created the reader. Dropping the stream
                    // reference also keeps a later call from doing anything.
                    textReader.Close();
                    textReader = null;
                    stream = null;
                }
            }

            private string[] SplitLine(string line)
            {
                // Without quoting, Split keeps empty fields; for example, "a;;b" with separator
                // ';' gives "a", "", "b".
                if (!specification.IsQuoted)
                    return line.Split(specification.Separator, StringSplitOptions.None);
                // a quoted field may hold the separator, its quotes are no part of the value ("" is one quote)
                List<string> fields = new List<string>();
                StringBuilder field = new StringBuilder();
                bool inQuotes = false;
                for (int i = 0; i < line.Length; i++)
                {
                    // Example with separator ';': the line "x;y";"a""b";c yields the fields x;y,
                    // then a"b, then c. The doubled quote is recognised only inside quotes and
                    // only when a next character exists.
                    if (line[i] == '"' && inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                        field.Append(line[++i]);
                    else if (line[i] == '"')
                        inQuotes = !inQuotes;
                    else if (line[i] == specification.Separator && !inQuotes)
                    {
                        fields.Add(field.ToString());
                        field.Clear();
                    }
                    else
                        field.Append(line[i]);
                }
                // The last field is added after the loop, so n unquoted separators always give n+1
                // fields, and an empty line gives one empty field.
                fields.Add(field.ToString());
                return fields.ToArray();
            }

            /// <summary>
            /// First drops a fixed number of lines, stopping early at the end of the stream. Then,
            /// if SkipUntil is set, lines are consumed while the compiled matcher rejects the
            /// current line; the loop ends at the first line the matcher accepts or when no line is
            /// left.
            /// </summary>
            private void SkipLines()
            {
                if (specification.NumberOfLinesToSkip > 0)
                {
                    for (int i = 0; i < specification.NumberOfLinesToSkip; i++)
                    {
                        textReader.ReadLine();
                        if (textReader.EndOfStream) break;
                    }
                }
                if (!string.IsNullOrEmpty(specification.SkipUntil))
                {
                    Pattern.Matcher matcher = Pattern.Compile(specification.SkipUntil);
                    string line = textReader.PeekLine();
                    while (line != null && !matcher(line))
                        line = textReader.ReadAndPeekLine();
                }
            }
        }

        /// <summary>
        /// Parses the whole document into a DOM. The header is the set of data-tag fields found
        /// anywhere in the tree, and rows are assembled by a recursive walk that emits a row when
        /// an element that contributed values closes.
        /// </summary>
        private class SourceXML : IDataSource, IZipFileContent
        {
            private readonly SpecificationXML specification;
            public JobImport Parent { get; }
            private XmlElement root;
            private readonly KeyContainer header;

            public IXML Specification => specification;
            public char? DecimalDot => specification.DecimalDot;
            public string DateFormat => specification.DateFormat;

            internal SourceXML(SpecificationXML spec, JobImport parent)
            {
                Parent = parent;
                specification = spec;
                header = new KeyContainer();
            }

            public void OpenWithZipFileContent(Stream zipFileContent)
            {
                try
                {
                    // The archive content is read completely into a string and parsed in memory.
                    using (StreamReader reader = new StreamReader(zipFileContent))
                    {
                        string val = reader.ReadToEnd();
                        XmlDocument xmlDocument = new XmlDocument();
                        xmlDocument.LoadXml(val);
                        root = xmlDocument.DocumentElement;
                    }
                }
                catch (XmlException ex)
                {
                    // A parse error is reported and leaves root null instead of propagating.
                    PRIVARAApplication.Message(PRIVARARes.ErrorXMLParsing, ex);
                    root = null;
                }
            }
            /// <summary>
            /// <para>If root is not null, does nothing.</para>
            /// <para>Otherwise obtains the filename to parse...</para>
            /// </summary>
            /// <exception cref="XmlException"></exception>
            /// <exception cref="ArgumentException"></exception>
            public void Open()
            {
                if (root == null)
                {
                    // Runs only when no archive content was loaded; the name may come from the
                    // user dialog.
                    string filename = Parent.GetFilenameToOpen(specification.FileSpec);
                    root = XMLFile.ParseFile(filename);
                }
            }
            /// <summary>
            /// Scans the loaded XML-DOM for header items.
            /// </summary>
            /// <returns>The applicable header items.</returns>
            public KeyContainer GetHeader()
            {
                // header is a field that GetData uses to place values, so it is cleared so that
                // repeated calls do not accumulate names.
                header.Clear();
                ReadHeader(header, root);
                return header;
            }
            /// <summary>
            /// DataTags maps tag names to a flag. A true flag makes each attribute a field named
            /// tag.attribute, and a false flag makes the element's text a field named after the
            /// tag. A name met again is refused by Add, whose bool result the Excel and CSV headers
            /// use to detect duplicates, so each name gets one column in first-seen, depth-first
            /// order.
            /// </summary>
            private void ReadHeader(KeyContainer header, XmlElement element)
            {
                if (specification.DataTags.Contains(element.Name))
                {
                    if (specification.DataTags.GetValueFor(element.Name))
                        foreach (XmlAttribute attribute in element.Attributes)
                            header.Add(Key.New(element.Name + '.' + attribute.Name));
                    else header.Add(Key.New(element.Name));
                }
                foreach (var node in element.ChildNodes)
                    if (node is XmlElement childElement)
                        ReadHeader(header, childElement);
            }
            /// <summary>
            /// Scans the loaded XML-DOM for data items depending on <see cref="header"/>.
            /// </summary>
            /// <returns>List of datasets as object arrays.</returns>
            public List<object[]> GetData()
            {
                List<object[]> list = new List<object[]>();
                // Without a loaded document there are no rows.
                if (root == null)
                    return list;
                bool modified = false;
                // The row is sized from the header, so GetHeader must have run first.
                object[] currentDataset = new object[header.Count];
                ReadData(list, root, ref modified, ref currentDataset);
                return list;
            }
            /// <summary>
            /// Example with DataTags Row=true and Name=false, on the document &lt;Rows&gt;&lt;Row
            /// id="1"&gt;&lt;Name&gt;A&lt;/Name&gt;&lt;/Row&gt;&lt;Row
            /// id="2"&gt;&lt;Name&gt;B&lt;/Name&gt;&lt;/Row&gt;&lt;/Rows&gt;. The header is Row.id,
            /// Name. Each Row sets Row.id, its child Name sets Name, and the Row then closes with
            /// new data, giving the rows [1,A] and [2,B]. InnerText includes the text of all
            /// descendants.
            /// </summary>
            private void ReadData(List<object[]> list, XmlElement element, ref bool modified, ref object[] currentDataset)
            {
                bool isTextValue = false;
                if (specification.DataTags.Contains(element.Name))
                {
                    if (specification.DataTags.GetValueFor(element.Name))
                        foreach (XmlAttribute attribute in element.Attributes)
                        {
                            int i = header.IndexOf(Key.New(element.Name + '.' + attribute.Name));
                            currentDataset[i] = attribute.Value;
                            modified = true;
                        }
                    else
                    {
                        int i = header.IndexOf(Key.New(element.Name));
                        currentDataset[i] = element.InnerText;
                        modified = true;
                        isTextValue = true;
                    }
                }
                int rowCount = list.Count;
                foreach (var node in element.ChildNodes)
                    if (node is XmlElement childElement)
                        ReadData(list, childElement, ref modified, ref currentDataset);
                // a row ends with the innermost element that brought new data, a text value is a field of it
                if (!isTextValue && modified && list.Count == rowCount)
                {
                    // The stored row is cloned so that later writes do not change it. Fields that
                    // the next record does not set keep the previous record's values. For example,
                    // with Order=true and Item=true, <Order no="7"><Item sku="a"/><Item
                    // sku="b"/></Order> gives [7,a] and [7,b], and Order itself emits nothing
                    // because its children already added rows.
                    list.Add(currentDataset);
                    currentDataset = (object[])currentDataset.Clone();
                    modified = false;
                }
            }

            public void Close()
            {
                // Dropping the DOM means a later Open parses the file again.
                root = null;
            }
        }

        /// <summary>
        /// Holds the Column definitions of the IntoTable element. SetHeaderAndTable resolves them
        /// against the actual source header and destination table into one IConverter per
        /// non-AutoIndex table column, and Convert applies those converters to every row.
        /// </summary>
        private sealed class IntoTableConverter
        {
            internal string Tablename { get; private set; }
            internal bool Append { get; private set; }
            /// <summary>
            /// The definitions as configured and as written back by ToXML. SetHeaderAndTable works
            /// on copies, so wildcard expansion never changes them.
            /// </summary>
            private readonly List<ConverterItem> definitionList = new();
            /// <summary>
            /// Indexed like the destination columns without AutoIndex, in table order, and filled
            /// by SetHeaderAndTable.
            /// </summary>
            private IConverter[] converterArray;

            internal IntoTableConverter()
            {
                Append = false;
            }

            internal void FromXML(XmlElement element)
            {
                definitionList.Clear();
                if (element.Name != "IntoTable")
                    throw new XmlException("IntoTable expected to define the data converter!");
                Tablename = element.GetAttribute("name");
                // The append attribute is required here, because bool.Parse rejects the empty
                // string GetAttribute returns for a missing attribute.
                Append = bool.Parse(element.GetAttribute("append"));
                // GetElementsByTagName returns all descendant Column elements in document order,
                // not only direct children.
                foreach (XmlElement column in element.GetElementsByTagName("Column"))
                {
                    ConverterItem item = new ConverterItem();
                    if (column.HasAttribute("name"))
                        item.Name = Key.New(column.Attributes["name"].Value);
                    if (column.HasAttribute("id"))
                    {
                        // id is 1-based and Column is 0-based, so id="3" selects Column 2.
                        int id = int.Parse(column.Attributes["id"].Value);
                        item.Id = id;
                        item.Column = id - 1;
                    }
                    if (column.HasAttribute("as"))
                        item.As = column.Attributes["as"].Value.DeepTrim();
                    if (column.HasAttribute("like"))
                        item.Like = column.Attributes["like"].Value;
                    if (column.HasAttribute("into"))
                        item.Into = Key.New(column.Attributes["into"].Value);
                    // Rejects a column with no source at all, and one that has both as and like.
                    item.Check();
                    definitionList.Add(item);
                }
            }

            internal void ToXML(XMLBuilder xmlBuilder)
            {
                // The append attribute is written only when true.
                if (Append)
                    xmlBuilder.WriteStartTag("IntoTable", "name", Tablename, "append", "True");
                else xmlBuilder.WriteStartTag("IntoTable", "name", Tablename);
                foreach (ConverterItem item in definitionList)
                    xmlBuilder.WriteEmptyTag("Column", item.GetAttributeList());
                xmlBuilder.WriteCloseTag();
            }

            internal void SetHeaderAndTable(KeyContainer sourceHeader, TableConfiguration destinationTable)
            {
                // Each item is copied, so the assignments to Name, Like, Id and Column below leave
                // the configured definitions untouched. This local list shadows the field.
                List<ConverterItem> definitionList = this.definitionList.ConvertAll(d => new ConverterItem { Name = d.Name, Id = d.Id, As = d.As, Like = d.Like, Into = d.Into, Column = d.Column });
                IndexedList<Key, ColumnDefinition> destinationColumns = new();
                foreach (ColumnDefinition column in destinationTable.Columns)
                {
                    // AutoIndex columns get no slot, so an into that names one fails below as not
                    // found.
                    if (column.ContentType != ContentType.AutoIndex)
                        destinationColumns.Add(column.ColumnID, column);
                }
                if (sourceHeader != null && sourceHeader.Count > 0)
                {
                    // at first: resolve all named columns in source and table
                    HashSet<Key> done = new();
                    foreach (ConverterItem item in definitionList)
                    {
                        // A like value containing *, ? or # is a wildcard and keeps only Like and
                        // Into for the expansion below. Any other like value is just an exact
                        // name; for example, like="Price" becomes Name Price.
                        if (!string.IsNullOrEmpty(item.Like))
                        {
                            if (item.Like.Contains('*') || item.Like.Contains('?') || item.Like.Contains('#'))
                            {
                                item.Name = null;
                                item.As = null;
                                item.Id = null;
                                continue; // to wildcard column
                            }
                            else
                            {
                                item.Name = Key.New(item.Like);
                                item.Like = null;
                            }
                        }
                        if (item.Name == null)
                        {
                            // With no name, the name is taken from header position id-1, and an id
                            // outside the header is reported as ErrorNoHeaderNoID. Recording the
                            // name in done keeps wildcards from claiming it again.
                            if (item.Id != null)
                            {
                                int id = item.Id.Value;
                                try { item.Name = sourceHeader[id - 1]; }
                                catch (Exception) { throw new ArgumentException(string.Format(PRIVARARes.ErrorNoHeaderNoID, destinationTable.Name)); }
                                done.Add(item.Name);
                            }
                            else throw new ArgumentException(string.Format(PRIVARARes.ErrorNoHeaderNoID, destinationTable.Name));
                        }
                        else
                        {
                            // With both a name and an id, the header at that position must carry
                            // the name. For example, name Amount with id 2 passes for the header
                            // [Date, Amount] and fails for [Amount, Date]. With a name only, its
                            // position is looked up.
                            done.Add(item.Name);
                            if (item.Id != null)
                            {
                                int id = item.Id.Value;
                                item.Column = id - 1;
                                if (item.Name != sourceHeader[id - 1])
                                    throw new ArgumentException(string.Format(PRIVARARes.ErrorImportHeaderIdMissmatch, item.Name, id.ToString(), destinationTable.Name));
                            }
                            else
                            {
                                item.Column = sourceHeader.IndexOf(item.Name);
                                if (item.Column < 0)
                                    throw new ArgumentException(string.Format(PRIVARARes.ErrorNameNotFound, item.Name, destinationTable.Name));
                            }
                        }
                    }
                    // in each iteration removes one wildcard column from definition list
                    while (true)
                    {
                        int wildCardIndex = 0;
                        for (; wildCardIndex < definitionList.Count; wildCardIndex++)
                            if (!string.IsNullOrEmpty(definitionList[wildCardIndex].Like))
                                break;
                        if (wildCardIndex == definitionList.Count)
                            break;
                        Pattern.Matcher matcher = Pattern.Compile(definitionList[wildCardIndex].Like);
                        for (int i = 0; i < sourceHeader.Count; i++)
                        {
                            Key name = sourceHeader[i];
                            if (!done.Contains(name) && matcher(name.ToString()))
                            {
                                definitionList.Add(new ConverterItem()
                                {
                                    Name = name,
                                    Id = null,
                                    Column = i,
                                    As = null,
                                    Like = null,
                                    Into = definitionList[wildCardIndex].Into
                                });
                                done.Add(name);
                            }
                        }
                        definitionList.RemoveAt(wildCardIndex);
                    }
                }
                else
                {
                    // Without a header, every item needs an id, so wildcards and name-only items
                    // fail here.
                    foreach (ConverterItem item in definitionList)
                        if (item.Id != null)
                            item.Column = item.Id.Value - 1;
                        else throw new ArgumentException(string.Format(PRIVARARes.ErrorNoHeaderNoID, destinationTable.Name));
                }
                // then: allocate converters
                converterArray = new IConverter[destinationColumns.Count];
                foreach (ConverterItem item in definitionList)
                {
                    // Items without into only take part in name resolution; naming a column this
                    // way still removes it from later wildcard matches.
                    if (item.Into != null)
                    {
                        int index = destinationColumns.GetIndex(item.Into);
                        if (index < 0)
                            throw new ArgumentException(string.Format(PRIVARARes.ErrorColumnNotFound, item.Into, destinationTable.Name));
                        ColumnDefinition desc = destinationColumns.GetValue(index);
                        // The first item targeting a column creates a converter for its content
                        // type. A nullable column defaults to null, and any other column to a
                        // fixed non-null value such as false, 0, NaN, "" or an empty array.
                        if (converterArray[index] == null)
                        {
                            switch (desc.ContentType)
                            {
                                case ContentType.Boolean: converterArray[index] = new ConverterBool
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : (bool?)false
                                }; break;
                                case ContentType.Int: converterArray[index] = new ConverterInt
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : (int?)0
                                }; break;
                                case ContentType.Double: converterArray[index] = new ConverterDouble
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : (double?)double.NaN
                                }; break;
                                case ContentType.Date: converterArray[index] = new ConverterDate
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : new Date()
                                }; break;
                                case ContentType.DateTime: converterArray[index] = new ConverterDateTime
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : DateTime.MinValue
                                }; break;
                                case ContentType.Text: converterArray[index] = new ConverterText
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : "",
                                    Header = string.IsNullOrEmpty(item.As) ? item.Name.ToString() : item.As
                                }; break;
                                case ContentType.Tenor: converterArray[index] = new ConverterTenor
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : ""
                                }; break;
                                case ContentType.Rating: converterArray[index] = new ConverterRating
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : new Rating()
                                }; break;
                                // A Dictionary column gathers named source columns, keyed by as or
                                // else by the source name.
                                case ContentType.Dictionary: converterArray[index] = new ConverterDictionary
                                {
                                    Default = desc.IsNullable ? null : "{}"
                                };
                                    ((ConverterDictionary)converterArray[index]).Add(
                                        string.IsNullOrEmpty(item.As) ? item.Name.ToString() : item.As, item.Column);
                                    break;
                                case ContentType.XML:
                                    converterArray[index] = new ConverterXML
                                    {
                                        ColumnIndex = item.Column,
                                        Default = desc.IsNullable ? null : ""
                                    };
                                    break;
                                case ContentType.Blob:
                                    var b = new ConverterBlob
                                    {
                                        Default = desc.IsNullable ? null : Array.Empty<byte>()
                                    };
                                    b.ColumnIndexList.Add(item.Column);
                                    converterArray[index] = b;
                                    break;
                                case ContentType.Hash: converterArray[index] = new ConverterHash
                                {
                                    ColumnIndex = item.Column,
                                    Default = desc.IsNullable ? null : 0L
                                }; break;
                                case ContentType.AutoIndex:
                                    throw new ArgumentException(string.Format(PRIVARARes.ErrorAutoIndexImport,
                                        item.Name, destinationTable.Name));
                                default: throw new SwitchException(typeof(ContentType), desc.ContentType.ToString());
                            }
                        }
                        else switch (converterArray[index])
                            {
                                case ConverterDictionary cd:
                                    cd.Add(string.IsNullOrEmpty(item.As) ? item.Name.ToString() : item.As, item.Column);
                                    break;
                                case ConverterBlob cb:
                                    cb.ColumnIndexList.Add(item.Column);
                                    break;
                                case ConverterText cx:
                                    PRIVARAApplication.Message(
                                        string.Format(PRIVARARes.AssumingDictionary, destinationTable.Name) + Environment.NewLine);
                                    var dictionary = new ConverterDictionary
                                    {
                                        Default = desc.IsNullable ? null : "{}"
                                    };
                                    dictionary.Add(cx.Header, cx.ColumnIndex);
                                    dictionary.Add(
                                        string.IsNullOrEmpty(item.As) ? item.Name.ToString() : item.As, item.Column);
                                    converterArray[index] = dictionary;
                                    break;
                                default: throw new ArgumentException(
                                    string.Format(PRIVARARes.DuplicateInto, destinationTable.Name));
                            }
                    }
                }
                // Table columns that no item targets get a constant, so every converted row has
                // exactly one value per slot, in table order.
                for (int i = 0; i < converterArray.Length; i++)
                    if (converterArray[i] == null)
                    {
                        ColumnDefinition desc = destinationColumns.GetValue(i);
                        ConverterDefault result = new ConverterDefault();
                        if (desc.IsNullable)
                            result.Default = null;
                        else switch (desc.ContentType)
                        {
                            case ContentType.Boolean: result.Default = false; break;
                            case ContentType.Int: result.Default = 0; break;
                            case ContentType.AutoIndex:
                                throw new ArgumentException("AutoIndex unexpected in this context!");
                            case ContentType.Double: result.Default = double.NaN; break;
                            case ContentType.Date: result.Default = new Date(); break;
                            case ContentType.DateTime: result.Default = DateTime.MinValue; break;
                            case ContentType.Text:
                            case ContentType.Tenor:
                            case ContentType.XML: result.Default = ""; break;
                            case ContentType.Rating: result.Default = new Rating(); break;
                            case ContentType.Dictionary: result.Default = "{}"; break;
                            case ContentType.Blob: result.Default = Array.Empty<byte>(); break;
                            case ContentType.Hash: result.Default = 0L; break;
                            default: throw new SwitchException(typeof(ContentType), desc.ContentType.ToString());
                        }
                        converterArray[i] = result;
                    }
            }

            /// <summary>
            /// Affects only the double converters and must follow SetHeaderAndTable, which creates
            /// them.
            /// </summary>
            internal void SetDecimalDot(char? decimalDot)
            {
                foreach (IConverter item in converterArray)
                {
                    if (item is ConverterDouble converter)
                        converter.DecimalSeparator = decimalDot;
                }
            }

            internal void SetDateFormat(string dateFormat)
            {
                foreach (IConverter item in converterArray)
                {
                    if (item is ConverterDate date)
                        date.DateFormat = dateFormat;
                    else if (item is ConverterDateTime dateTime)
                        dateTime.DateFormat = dateFormat;
                }
            }

            /// <summary>
            /// Each row is replaced in place by one value per destination column, read from the
            /// source row through each converter's column index.
            /// </summary>
            internal void Convert(List<object[]> data)
            {
                for (int i = 0; i < data.Count; i++)
                {
                    object[] dataRow = data[i];
                    object[] newRow = new object[converterArray.Length];
                    for (int j = 0; j < converterArray.Length; j++)
                        newRow[j] = converterArray[j].Convert(dataRow);
                    data[i] = newRow;
                }
            }

            /// <summary>
            /// A single Column definition. Name and Id identify the source column (Id 1-based), As
            /// is the key used for text and dictionary columns, Like is an exact name or a
            /// wildcard, Into is the destination column, and Column is the resolved 0-based source
            /// index.
            /// </summary>
            private class ConverterItem
            {
                internal Key Name { get; set; }
                internal int? Id { get; set; }
                internal string As { get; set; }
                internal string Like { get; set; }
                internal Key Into { get; set; }
                internal int Column { get; set; }
                /// <summary>
                /// Only the values that are set are written; Column is derived from Id and is never
                /// written.
                /// </summary>
                internal IndexedList<string, string> GetAttributeList()
                {
                    IndexedList<string, string> result = new();
                    if (Name != null)
                        result.Add("name", Name.ToString());
                    if (Id != null)
                        result.Add("id", Id.ToString());
                    if (!string.IsNullOrEmpty(As))
                        result.Add("as", As);
                    if (!string.IsNullOrEmpty(Like))
                        result.Add("like", Like);
                    if (Into != null)
                        result.Add("into", Into.ToString());
                    return result;
                }
                /// <summary>
                /// A source is required: a name, an id or a like pattern. Combining as with like is
                /// rejected.
                /// </summary>
                internal void Check()
                {
                    if (Name == null)
                    {
                        if (Id == null && string.IsNullOrEmpty(Like))
                            throw new ArgumentException(PRIVARARes.ErrorJobImportNoSourceSpecified);
                    }
                    if (!string.IsNullOrEmpty(As) && !string.IsNullOrEmpty(Like))
                        throw new ArgumentException(PRIVARARes.ErrorJobImportAsAndLike);
                }
            }
            /// <summary>
            /// Fills destination columns that no definition targets with the same value for every
            /// row.
            /// </summary>
            private class ConverterDefault : IConverter
            {
                internal object Default { get; set; }
                public object Convert(object[] dataRow)
                {
                    return Default;
                }
            }
            private class ConverterBool : IConverter
            {
                internal bool? Default { get; set; }
                internal int ColumnIndex { get; set; }
                /// <summary>
                /// A bool is kept as is, and an int is true when nonzero, so 2 becomes true. Other
                /// values go through Parser.ParseBool. An unparsable value, a null value or an
                /// index past the row's end gives Default.
                /// </summary>
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        switch (dataRow[ColumnIndex])
                        {
                            case bool bv: return bv;
                            case int iv: return (iv != 0);
                            default:
                                bool? bf = Parser.ParseBool(dataRow[ColumnIndex].ToString());
                                return bf.HasValue ? bf : Default;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterInt : IConverter
            {
                internal int? Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        // A long is returned as a long, not narrowed to int. A Date becomes its
                        // ExcelDate and a Rating its Value. Text is parsed by int.TryParse with
                        // the current culture, so " 12 " gives 12 while "12.0" falls back to
                        // Default.
                        switch (dataRow[ColumnIndex])
                        {
                            case int iv: return iv;
                            case long lv: return lv;
                            case Date dv: return dv.ExcelDate;
                            case Rating rv: return rv.Value;
                            case bool bv: return bv ? 1 : 0;
                            default:
                                if (int.TryParse(dataRow[ColumnIndex].ToString(), out int iw))
                                    return iw;
                                else return Default;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterDouble : IConverter
            {
                internal double? Default { get; set; }
                internal int ColumnIndex { get; set; }
                /// <summary>
                /// Each flag allows its separator; both true means either a dot or a comma is
                /// accepted.
                /// </summary>
                private bool dotdecimalSeparator, commaDecimalSeparator;
                internal ConverterDouble()
                {
                    dotdecimalSeparator = commaDecimalSeparator = true;
                }
                internal char? DecimalSeparator
                {
                    get
                    {
                        if (!dotdecimalSeparator) return ',';
                        if (!commaDecimalSeparator) return '.';
                        return null;
                    }
                    set
                    {
                        // Only ',' and '.' restrict parsing; null or any other character leaves
                        // both separators allowed. For example, ',' disables the dot, and the
                        // getter then returns ','.
                        dotdecimalSeparator = commaDecimalSeparator = true;
                        if (value != null)
                        {
                            switch (value.Value)
                            {
                                case ',': dotdecimalSeparator = false; break;
                                case '.': commaDecimalSeparator = false; break;
                            }
                        }
                    }
                }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        // Numbers are widened and a DateTime becomes its OLE Automation date. Text
                        // that Parser.ParseDouble turns into NaN gives Default, which is itself
                        // NaN for a non-nullable column.
                        switch (dataRow[ColumnIndex])
                        {
                            case double dv: return dv;
                            case DateTime dt: return dt.ToOADate();
                            case int iv: return (double)iv;
                            case long lv: return (double)lv;
                            default:
                                double d = Parser.ParseDouble(dataRow[ColumnIndex].ToString(), dotdecimalSeparator, commaDecimalSeparator);
                                return double.IsNaN(d) ? Default : d;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterDate : IConverter
            {
                internal string DateFormat { get; set; }
                internal Date? Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        // An int is taken as a Date serial, and a double is floored first, so
                        // 45000.75 becomes new Date(45000). A DateTime keeps only its year, month
                        // and day.
                        switch (dataRow[ColumnIndex])
                        {
                            case Date dv: return dv;
                            case int iv: return new Date(iv);
                            case DateTime dt: return new Date(dt.Year, dt.Month, dt.Day);
                            case double dv: return new Date((int)Math.Floor(dv));
                            default:
                                string s = dataRow[ColumnIndex].ToString();
                                if (!string.IsNullOrEmpty(DateFormat))
                                {
                                    // With a format set, only an exact match, parsed with the
                                    // current culture because the provider is null, is accepted;
                                    // Date.Parse is then never tried.
                                    if (DateTime.TryParseExact(s, DateFormat, null, DateTimeStyles.None, out DateTime result))
                                        return new Date(result);
                                    else return Default;
                                }
                                Date r = Date.Parse(s);
                                return r.IsNull ? Default : r;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterDateTime : IConverter
            {
                internal string DateFormat { get; set; }
                internal DateTime? Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        // A double is read as an OLE Automation date and an int as a Date serial.
                        // Text must match DateFormat exactly when one is set; otherwise
                        // DateTime.TryParse uses the current culture.
                        switch (dataRow[ColumnIndex])
                        {
                            case DateTime dv: return dv;
                            case Date dd: return dd.ToDateTime();
                            case int iv: return new Date(iv).ToDateTime();
                            case double dv: return DateTime.FromOADate(dv);
                            default:
                                string s = dataRow[ColumnIndex].ToString();
                                if (!string.IsNullOrEmpty(DateFormat))
                                {
                                    if (DateTime.TryParseExact(s, DateFormat, null, DateTimeStyles.None, out DateTime result))
                                        return result;
                                    else return Default;
                                }
                                if (DateTime.TryParse(s, out DateTime res))
                                    return res;
                                else return Default;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterText : IConverter
            {
                internal string Default { get; set; }
                internal string Header { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        string sv = dataRow[ColumnIndex].ToString();
                        // An empty string counts as missing and gives Default, which is null or ""
                        // depending on the column.
                        return string.IsNullOrEmpty(sv) ? Default : sv;
                    }
                    else return Default;
                }
            }
            private class ConverterTenor : IConverter
            {
                internal string Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        // Tenor values are kept; anything else is passed on as its text, and empty
                        // text gives Default.
                        switch (dataRow[ColumnIndex])
                        {
                            case Tenor tv: return tv;
                            default:
                                string sv = dataRow[ColumnIndex].ToString();
                                return string.IsNullOrEmpty(sv) ? Default : sv;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterRating : IConverter
            {
                internal Rating? Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                    {
                        switch (dataRow[ColumnIndex])
                        {
                            case Rating rv: return rv;
                            default:
                                Rating r = new Rating(dataRow[ColumnIndex].ToString());
                                // Text is parsed by the Rating constructor. An unparsable value
                                // gives Default, unwrapped to its value, or null.
                                return r.IsNull ? Default == null ? null : Default.Value : r;
                        }
                    }
                    else return Default;
                }
            }
            private class ConverterDictionary : IConverter
            {
                /// <summary>
                /// Maps each key to the source column index that supplies its value.
                /// </summary>
                private readonly IndexedList<string, int> columnList;
                internal string Default { get; set; }
                private bool isSorted;

                internal ConverterDictionary()
                {
                    columnList = new();
                    isSorted = true;
                }
                internal void Add(string name, int id)
                {
                    columnList.Add(name.DeepTrim(), id);
                    // Adding a second or later entry marks the list unsorted, so Convert sorts it
                    // once on first use.
                    isSorted = columnList.Count < 2;
                }
                public object Convert(object[] dataRow)
                {
                    if (columnList.Count == 0)
                        return Default;
                    if (!isSorted)
                    {
                        // Entries are sorted by key with string.CompareTo, so values are inserted
                        // in key order whatever the definition order was.
                        columnList.Sort((a, b) => a.Key.CompareTo(b.Key));
                        isSorted = true;
                    }
                    DrillDownDictionary result = new();
                    foreach (var item in columnList)
                    {
                        // An index past the row's end counts as missing. A DrillDownDictionary
                        // value is merged with Patch, and any other value is inserted as text
                        // under its key.
                        object child = item.Value < dataRow.Length ? dataRow[item.Value] : null;
                        if (child != null)
                        {
                            if (child is DrillDownDictionary ddchild)
                                result.Patch(ddchild);
                            else result.Insert(item.Key, dataRow[item.Value].ToString());
                        }
                    }
                    // A row with no value in any listed column gives Default.
                    if (result.Count == 0)
                        return Default;
                    else return result;
                }
            }
            private class ConverterXML : IConverter
            {
                internal string Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    // Any value is stored as its text, without parsing it as XML.
                    if (ColumnIndex < dataRow.Length && dataRow[ColumnIndex] != null)
                        return dataRow[ColumnIndex].ToString();
                    else return Default;
                }
            }
            private class ConverterBlob : IConverter
            {
                internal byte[] Default { get; set; }
                internal List<int> ColumnIndexList { get; } = new();
                /// <summary>
                /// Concatenates the listed columns in list order. A double contributes its 8
                /// BitConverter bytes and a byte array its bytes, so two double columns give 16
                /// bytes. Null values are skipped, and any other type throws, which Run reports
                /// with code 1.
                /// </summary>
                public object Convert(object[] dataRow)
                {
                    if (ColumnIndexList.Count == 0)
                        return Default;
                    using (MemoryStream stream = new())
                    {
                        foreach (int index in ColumnIndexList)
                        {
                            var v = index < dataRow.Length ? dataRow[index] : null;
                            if (v != null)
                            {
                                if (v is double d)
                                    stream.Write(BitConverter.GetBytes(d));
                                else if (v is byte[] ba)
                                    stream.Write(ba);
                                else throw new ArgumentException("Cannot push " + dataRow[index].GetType().Name + " into blob!");
                            }
                        }
                        if (stream.Length == 0)
                            return Default;
                        else return stream.ToArray();
                    }
                }
            }
            private class ConverterHash : IConverter
            {
                internal long? Default { get; set; }
                internal int ColumnIndex { get; set; }
                public object Convert(object[] dataRow)
                {
                    // Missing values give Default, and a long is kept. Anything else is parsed
                    // from its text, so an int 5 becomes 5L; unparsable text gives Default.
                    switch (ColumnIndex < dataRow.Length ? dataRow[ColumnIndex] : null)
                    {
                        case null: return Default;
                        case long lv: return lv;
                    }
                    if (long.TryParse(dataRow[ColumnIndex].ToString(), out long v))
                        return v;
                    return Default;
                }
            }

            private interface IConverter
            {
                /// <summary>
                /// Produces the value of one destination column from a whole source row.
                /// </summary>
                object Convert(object[] dataRow);
            }
        }
    }
}
