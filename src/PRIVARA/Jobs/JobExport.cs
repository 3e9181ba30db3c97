/*
 * Copies rows from a configured source into a file or spreadsheet, as one export job. FromXML
 * builds one data source (table, report or SQL query) from the first child element and one
 * exporter (Excel or CSV) from the second, and ToXML writes them back in the same order. Run
 * drives a fixed sequence over them: open the source, open the exporter, pass content types,
 * formats and header, stream every line, then close both. The source's ToString value becomes the
 * exporter's default content name. The Excel exporter buffers all lines in memory and writes,
 * formats and saves the workbook only in Close.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Reporting;
using PRIVARA.Office;
using PRIVARA.Config;
using PRIVARA.Properties;

namespace PRIVARA.Jobs
{
    /// <summary>
    /// Run reports its outcome as an integer code plus the Message text; the shared Message keeps
    /// the first error seen.
    /// </summary>
    internal class JobExport : AbstractJob
    {
        /// <summary>
        /// Set by FromXML from the first child element; Run returns code 1 while it is null.
        /// </summary>
        private IDataSource dataSource;
        /// <summary>
        /// Set by FromXML from the second child element; Run returns code 2 while it is null.
        /// </summary>
        private IExporter exporter;

        internal JobExport()
        {
            this.exporter = null;
            this.dataSource = null;
        }

        /// <summary>
        /// Child position, not child name, decides the role: position 0 must name a DataSourceEnum
        /// member and position 1 an ExporterEnum member. The element names must match the enum
        /// names exactly, for example &lt;Table name="X"/&gt; followed by &lt;CSV .../&gt;.
        /// </summary>
        public override void FromXML(XmlElement element)
        {
            // Counts children seen; it is incremented before the switch, so a third child makes it
            // 3 and throws at once.
            int cnt = 0;
            foreach (XmlElement childElement in element.ChildNodes)
            {
                switch (cnt++)
                {
                    case 0:
                        // Enum.Parse throws an ArgumentException when the element name is not a
                        // member name, which stops the load.
                        DataSourceEnum dse = Enum.Parse<DataSourceEnum>(childElement.Name);
                        switch (dse)
                        {
                            case DataSourceEnum.Table:
                                this.dataSource = new TableSource();
                                dataSource.FromXML(childElement);
                                break;
                            case DataSourceEnum.Report:
                                this.dataSource = new ReportSource();
                                dataSource.FromXML(childElement);
                                break;
                            case DataSourceEnum.Query:
                                this.dataSource = new QuerySource();
                                dataSource.FromXML(childElement);
                                break;
                            default:
                                throw new SwitchException(typeof(DataSourceEnum), dse.ToString());
                        }
                        break;
                    case 1:
                        // Same parsing rule as the data source: the second child's element name
                        // selects the exporter class.
                        ExporterEnum ee = Enum.Parse<ExporterEnum>(childElement.Name);
                        switch (ee)
                        {
                            case ExporterEnum.Excel:
                                this.exporter = new ExcelExporter();
                                exporter.FromXML(childElement);
                                break;
                            case ExporterEnum.CSV:
                                this.exporter = new CSVExporter();
                                exporter.FromXML(childElement);
                                break;
                            default:
                                throw new SwitchException(typeof(ExporterEnum), ee.ToString());
                        }
                        break;
                    default:
                        throw new XmlException("Too much children in <Export>!");
                }
            }
            // Zero or one child leaves the count at 0 or 1 and ends here; exactly two children
            // give 2 and pass.
            if (cnt != 2)
            {
                throw new XmlException("Too few children in <Export>!");
            }
        }

        /// <summary>
        /// Writes the same shape FromXML reads, source before exporter, so a saved job loads back
        /// into the same roles. Both fields must be set, as they are after a successful FromXML.
        /// </summary>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("Export");
            this.dataSource.ToXML(xmlBuilder);
            this.exporter.ToXML(xmlBuilder);
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Return codes: 0 success, 1 no source, 2 no exporter, 3 an exception while opening or
        /// transferring, 4 the source failed to close, 5 the exporter failed to close. A later
        /// close failure overwrites an earlier code, so if both closes fail the result is 5.
        /// </summary>
        public override int Run()
        {
            int retval = 0;
            // These checks come before the try block, so the finally block never runs with a null
            // source or exporter.
            if (this.dataSource == null)
            {
                this.Message = "DataSource is not available for export!";
                return 1;
            }
            if (this.exporter == null)
            {
                this.Message = "Export destination is not available for export!";
                return 2;
            }
            // The exporter is opened after the source so that the source's name, for example the
            // table name, can serve as the default sheet name.
            try
            {
                this.dataSource.Open();
                // Each source gives its own name here: the table name, the report name, or the
                // fixed text "SQL Query".
                this.exporter.Open(this.dataSource.ToString());
                // Content types go in before formats. In the Excel exporter both calls set the
                // column count, and a null format array leaves the count taken from the types.
                this.exporter.SetContentTypes(this.dataSource.GetContentTypes());
                this.exporter.SetFormats(this.dataSource.GetFormats());
                // Header and metadata are read only after Open, because every source fills these
                // arrays inside Open.
                string[] header = this.dataSource.GetHeader();
                if (header != null && header.Length > 0)
                {
                    this.exporter.ExportHeader(header, this.dataSource.LineStyle);
                }
                // A null line marks the end of data; an empty array would still be exported as a
                // row.
                IContent?[]? contentDataLine = this.dataSource.GetLine();
                while (contentDataLine != null)
                {
                    this.exporter.Export(contentDataLine, this.dataSource.LineStyle);
                    contentDataLine = this.dataSource.GetLine();
                }
            }
            catch (Exception ex)
            {
                // Message is overwritten here, so an exception during transfer takes precedence
                // over any earlier text.
                this.Message = ex.Message;
                retval = 3;
            }
            finally
            {
                // Both closes run even after a failure in Open, so a partly opened source or
                // exporter is still released; each Close must therefore handle fields that were
                // never set.
                try
                {
                    this.dataSource.Close();
                }
                catch (Exception ex)
                {
                    // Keeps the first error message; a close error is recorded only when nothing
                    // failed before it.
                    if (string.IsNullOrEmpty(this.Message))
                    {
                        this.Message = ex.Message;
                    }
                    // Replaces code 3 if the transfer had also failed, so the code reflects the
                    // last failing step.
                    retval = 4;
                }
                try
                {
                    this.exporter.Close();
                }
                catch (Exception ex)
                {
                    if (string.IsNullOrEmpty(this.Message))
                    {
                        this.Message = ex.Message;
                    }
                    // Overrides 3 or 4; the Excel exporter writes and saves its file in Close, so
                    // a save failure surfaces here.
                    retval = 5;
                }
            }
            return retval;
        }

        /// <summary>
        /// Call order assumed by Run: Open, then the metadata getters, then GetLine repeatedly
        /// until it returns null, then Close.
        /// </summary>
        interface IDataSource : IXML
        {
            ReportingStyleItem LineStyle { get; }
            void Open();
            ContentFormatter[]? GetFormats();
            ContentType[] GetContentTypes();
            string[] GetHeader();
            /// <summary>
            /// Returns one array per row with one entry per exported column, or null when no rows
            /// remain.
            /// </summary>
            IContent?[]? GetLine();
            void Close();
        }

        /// <summary>
        /// Exports every column of one table in the primary database, with column keys as the
        /// header and the table configuration's content types.
        /// </summary>
        private class TableSource : IDataSource
        {
            private string TableName;
            private string[]? header;
            private ContentType[]? contentTypes;
            /// <summary>
            /// Command and reader stay open between GetLine calls and are released in Close.
            /// </summary>
            private Command? command;
            private DataReader? reader;

            public ReportingStyleItem? LineStyle { get; }

            internal TableSource()
            {
                TableName = string.Empty;
                LineStyle = null;
            }

            public void FromXML(XmlElement element)
            {
                this.TableName = element.GetAttribute("name");
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                xmlBuilder.WriteEmptyTag("Table", "name", this.TableName);
            }

            public override string ToString() => this.TableName;

            /// <summary>
            /// The header, the content types and the SELECT list all come from the same column
            /// definitions in the same order, so reader field i matches contentTypes[i].
            /// </summary>
            public void Open()
            {
                // The shared primary database is used but not owned here; Close releases only the
                // command and reader.
                Database database = PRIVARAGlobalSettings.PrimaryDatabase;
                TableConfiguration tableDefinition = TableConfiguration.GetCurrentTableConfiguration(database, this.TableName, TableDifference.IndexDifference);
                this.header = new string[tableDefinition.ColumnCount];
                this.contentTypes = new ContentType[tableDefinition.ColumnCount];
                for (int i = 0; i < this.header.Length; i++)
                {
                    this.header[i] = tableDefinition.GetColumnDefinition(i).ColumnID.ToKeyString();
                    this.contentTypes[i] = tableDefinition.GetColumnDefinition(i).ContentType;
                }
                // Builds the column list with a trailing comma after each bracketed name, for
                // example " [ID], [Name],".
                var strbld = new StringBuilder();
                for (int i = 0; i < this.header.Length; i++)
                {
                    strbld.Append(" [").Append(this.header[i]).Append("],");
                }
                // Removes the final comma, turning " [ID], [Name]," into " [ID], [Name]".
                strbld.Length -= 1;

                // The list already starts with a space, so the example gives "SELECT [ID], [Name]
                // FROM T".
                string sqlQuery = $"SELECT{strbld} FROM {this.TableName}";
                this.command = database.CreateCommand(sqlQuery);
                this.reader = this.command.ExecuteReader();
            }

            public ContentFormatter[]? GetFormats() => null;

            public ContentType[] GetContentTypes() => this.contentTypes!;

            public string[] GetHeader() => this.header!;

            /// <summary>
            /// Each call advances the reader by one row; the field count equals the selected column
            /// count, so the contentTypes index stays in range.
            /// </summary>
            public IContent?[]? GetLine()
            {
                if (this.reader!.Read())
                {
                    IContent?[] retval = new IContent?[this.reader.FieldCount];
                    for (int i = 0; i < retval.Length; i++)
                    {
                        // Converts the raw reader value into typed content using the type declared
                        // by the table configuration.
                        retval[i] = ContentFactory.Create(this.reader.Get(i), this.contentTypes![i]);
                    }
                    return retval;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Nulls each handle after closing it, so repeated calls, or a call after a failed
            /// Open, do nothing more.
            /// </summary>
            public void Close()
            {
                if (this.reader != null)
                {
                    this.reader.Close();
                    this.reader = null;
                }
                if (this.command != null)
                {
                    this.command.Close();
                    this.command = null;
                }
            }
        }

        /// <summary>
        /// Exports a computed report: the report's node tree is flattened into a list once in Open
        /// and served one node per line, showing only the visible columns.
        /// </summary>
        private class ReportSource : IDataSource
        {
            private string ReportName;
            /// <summary>
            /// Formatki az exportálandó oszlopokra.
            /// </summary>
            private ContentFormatter[]? formatter;
            private string[]? header;
            private ContentType[]? contentTypes;
            /// <summary>
            /// A riport nodok és a export vonalak összerendelése.
            /// </summary>
            private int[]? indexMapping;
            /// <summary>
            /// Position of the next node to return from nodeList; Open resets it to 0.
            /// </summary>
            private int index;
            /// <summary>
            /// Holds every report line in memory between Open and the last GetLine call.
            /// </summary>
            private readonly List<ReportNode> nodeList;

            public ReportingStyleItem? LineStyle { get; private set; }

            internal ReportSource()
            {
                this.ReportName = string.Empty;
                this.nodeList = [];
            }

            public void FromXML(XmlElement element)
            {
                this.ReportName = element.GetAttribute("name");
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                xmlBuilder.WriteEmptyTag("Report", "name", this.ReportName);
            }

            public override string ToString() => this.ReportName;

            /// <summary>
            /// Two passes over the column collection: the first counts visible columns to size the
            /// arrays, the second fills them in the same order.
            /// </summary>
            public void Open()
            {
                // Clearing first lets the same source be opened again without duplicating lines.
                this.nodeList.Clear();
                ReportConfiguration? reportConfiguration = ReportConfiguration.GetCurrentConfiguration(this.ReportName);
                if (reportConfiguration == null)
                {
                    throw new Exception(string.Format(PRIVARARes.ErrorReportNotFound, this.ReportName));
                }
                ReportData reportData = reportConfiguration.ProvideData();
                // A null root produces an empty list, so GetLine returns null at once and only the
                // header is exported.
                ReportNode? rootNode = ReportNode.CreateRootNode(reportData, reportConfiguration);
                if (rootNode != null)
                {
                    this.nodeList.AddRange(rootNode.ToList(reportConfiguration.IsParentFirst));
                }
                // Rewinds the read position so GetLine starts again from the first flattened node.
                this.index = 0;
                int column = 0;
                foreach (ReportingColumn column1 in reportConfiguration.ColumnCollection)
                {
                    if (column1.IsVisible)
                    {
                        column++;
                    }
                }
                this.header = new string[column];
                this.contentTypes = new ContentType[column];
                this.formatter = new ContentFormatter[column];
                this.indexMapping = new int[column];
                // Reused as the write position for the second pass; it ends equal to the visible
                // column count.
                column = 0;
                foreach (ReportingColumn column1 in reportConfiguration.ColumnCollection)
                {
                    if (column1.IsVisible)
                    {
                        // Tree columns use their fixed header text, while the others derive the
                        // header from the column key, with date variables filled in from the
                        // report data.
                        if (column1 is ReportingTreeColumn treeColumn)
                        {
                            this.header[column] = treeColumn.HeaderText;
                        }
                        else
                        {
                            this.header[column] = Tools.ReplaceDateVariables(column1.Key.ToString()!, reportData.GetDate(column1.Key));
                        }
                        this.contentTypes[column] = column1.ContentType;
                        this.formatter[column] = column1.Formatter;
                        // Maps the export column to the node item index. With columns A (visible,
                        // index 0), B (hidden, index 1) and C (visible, index 2), the mapping is
                        // [0, 2].
                        this.indexMapping[column] = column1.NodeIndex;
                        column++;
                    }
                }
            }

            public ContentFormatter[]? GetFormats()
            {
                return this.formatter;
            }

            public ContentType[] GetContentTypes()
            {
                return this.contentTypes!;
            }

            public string[] GetHeader()
            {
                return this.header!;
            }

            /// <summary>
            /// Picks the mapped items from the next node. With mapping [0, 2] the line is [item 0,
            /// item 2], and the hidden item 1 is skipped.
            /// </summary>
            public IContent?[]? GetLine()
            {
                if (this.index < this.nodeList.Count)
                {
                    IContent?[] retval = new IContent?[this.indexMapping!.Length];
                    ReportNode node = this.nodeList[this.index++];
                    for (int i = 0; i < this.indexMapping.Length; i++)
                    {
                        // The items are taken as the node already holds them, with no conversion;
                        // the content types are used by the exporter.
                        retval[i] = node.NodeLineItem[this.indexMapping[i]];
                    }
                    return retval;
                }
                else
                {
                    return null;
                }
            }

            public void Close()
            {
                // leután nem kell semmit csinálni.
            }
        }

        /// <summary>
        /// Runs a user-specified SQL statement against either the primary database or its own
        /// database built from the specification, and exports every result column.
        /// </summary>
        private class QuerySource : IDataSource
        {
            readonly SpecificationQuery Specification;
            private string[]? header;
            private ContentType[]? contentTypes;
            private Database? database;
            private Command? command;
            private DataReader? reader;

            public ReportingStyleItem LineStyle { get; private set; }

            internal QuerySource()
            {
                this.Specification = new SpecificationQuery();
                this.LineStyle = null;
            }

            public void FromXML(XmlElement element)
            {
                this.Specification.FromXML(element);
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                this.Specification.ToXML(xmlBuilder);
            }

            public override string ToString() => "SQL Query";

            /// <summary>
            /// Unlike the table source, header and content types come from the reader's result
            /// columns, so they are known only after the query has been executed.
            /// </summary>
            public void Open()
            {
                // An empty connection string selects the shared primary database.
                if (string.IsNullOrEmpty(this.Specification.ConnectionString))
                {
                    Database dbs = PRIVARAGlobalSettings.PrimaryDatabase;
                    // Leaving the field null means Close will not close the shared primary
                    // database.
                    this.database = null;
                    this.command = dbs.CreateCommand(this.Specification.SQL);
                }
                else
                {
                    // This connection belongs to the source and is closed in Close after the
                    // reader and command.
                    this.database = new Database(
                        "QUERY",
                        this.Specification.DatabaseType,
                        this.Specification.ConnectionString);

                    this.command = database.CreateCommand(this.Specification.SQL);
                }

                // The statement runs here, within Open, so SQL errors surface in Run as code 3.
                this.reader = this.command.ExecuteReader();

                // Column names and content types are read once from the result schema; GetLine
                // relies on contentTypes having one entry per field.
                int n = this.reader.FieldCount;
                this.header = new string[n];
                this.contentTypes = new ContentType[n];
                for (int i = 0; i < n; i++)
                {
                    this.header[i] = this.reader.GetName(i);
                    this.contentTypes[i] = this.reader.GetContentType(i);
                }
            }

            public ContentFormatter[]? GetFormats() => null;

            public ContentType[] GetContentTypes() => this.contentTypes!;

            public string[] GetHeader() => this.header!;

            /// <summary>
            /// Same row-by-row conversion as the table source, using the types read from the reader
            /// schema.
            /// </summary>
            public IContent?[]? GetLine()
            {
                if (this.reader!.Read())
                {
                    IContent?[] retval = new IContent?[this.reader.FieldCount];
                    for (int i = 0; i < retval.Length; i++)
                    {
                        retval[i] = ContentFactory.Create(this.reader.Get(i), this.contentTypes![i]);
                    }
                    return retval;
                }
                else
                {
                    return null;
                }
            }

            /// <summary>
            /// Releases in dependency order: reader, command, then only a database this source
            /// created itself.
            /// </summary>
            public void Close()
            {
                this.reader?.Close();
                this.command?.Close();
                if(this.database!=null)
                    this.database.Close();
            }
        }

        /// <summary>
        /// The member names double as the XML element names that FromXML parses.
        /// </summary>
        private enum DataSourceEnum
        {
            Table,
            Report,
            Query
        }

        /// <summary>
        /// The member names double as the XML element names that FromXML parses.
        /// </summary>
        private enum ExporterEnum
        {
            Excel,
            CSV
        }

        /// <summary>
        /// Run calls Open first, then SetContentTypes and SetFormats, then ExportHeader once (only
        /// for a non-empty header), then Export per line, then Close.
        /// </summary>
        interface IExporter : IXML
        {
            void Open(string defaultContentName);
            void ExportHeader(string[] header, ReportingStyleItem? lineStyle);
            void Export(IContent?[] line, ReportingStyleItem? lineStyle);
            void SetFormats(ContentFormatter?[]? formats);
            void SetContentTypes(ContentType[]? contentTypes);
            void Close();
        }

        /// <summary>
        /// Writes each line straight to a CSV file as it arrives; content types, formats and line
        /// styles are ignored.
        /// </summary>
        private class CSVExporter : IExporter
        {
            readonly SpecificationCSV Specification;
            CSVFile? file;

            internal CSVExporter()
            {
                this.Specification = new SpecificationCSV();
                this.file = null;
            }

            public void FromXML(XmlElement element)
            {
                this.Specification.FromXML(element);
            }
            public void ToXML(XMLBuilder xmlBuilder)
            {
                this.Specification.ToXML(xmlBuilder);
            }

            /// <summary>
            /// The default content name is not used; the file name comes from the specification
            /// after PRIVARAGlobalSettings.GetFilename processes it.
            /// </summary>
            public void Open(string defaultContentName)
            {
                string fileSpecParsed = PRIVARAGlobalSettings.GetFilename(this.Specification.FileSpec);
                // Append mode adds to an existing file, while Create replaces any earlier content.
                this.file = new CSVFile(
                    fileSpecParsed,
                    this.Specification.Append ? FileMode.Append : FileMode.Create);

                // The file's own decimal sign is kept unless the specification sets one.
                if (this.Specification.DecimalDot != null)
                {
                    this.file.DecimalSign = this.Specification.DecimalDot.Value;
                }
                this.file.Separator = this.Specification.Separator;
                this.file.ReportIndentChar = this.Specification.ReportIndentChar;
                this.file.IsQuoted = this.Specification.IsQuoted;
                // The date format is applied only when the specification gives a non-empty one.
                if(!string.IsNullOrEmpty(this.Specification.DateFormat))
                {
                    this.file.DateFormat=this.Specification.DateFormat;
                }
            }

            public void SetFormats(ContentFormatter?[]? formats)
            {
                // nem használjuk
            }

            public void SetContentTypes(ContentType[]? contentTypes)
            {
                // nem használjuk
            }


            /// <summary>
            /// Nothing is written when the specification's Header flag is off, even though the
            /// source supplies a header.
            /// </summary>
            public void ExportHeader(string[] header, ReportingStyleItem? lineStyle)
            {
                if (this.Specification.Header)
                {
                    if (this.Specification.IsQuoted)
                    {
                        // Quotes a copy, because the array passed in is the data source's own
                        // header array. For example, Name becomes "Name" in the file.
                        string[] header1 = (string[])header.Clone();
                        for (int i = 0; i < header1.Length; i++)
                        {
                            header1[i] = '"' + header1[i] + '"';
                        }
                        this.file!.WriteLine(header1);
                    }
                    else
                    {
                        this.file!.WriteLine(header);
                    }
                }
            }
            /// <summary>
            /// Line styles have no meaning in CSV and are dropped.
            /// </summary>
            public void Export(IContent?[] line, ReportingStyleItem? lineStyle)
            {
                this.file!.WriteLine(line);
            }

            /// <summary>
            /// Nulling the file makes a second Close a no-op.
            /// </summary>
            public void Close()
            {
                this.file?.Close();
                this.file = null;
            }
        } // CSVExporter

        /// <summary>
        /// Collects all lines in memory, then writes them in one block in Close, where it also
        /// applies date, column, indent, limit colour and row formats, fits the column widths and
        /// saves.
        /// </summary>
        private class ExcelExporter : IExporter
        {
            /// <summary>
            /// One buffered spreadsheet row with an optional row style.
            /// </summary>
            private class ExcelLine(int N, ReportingStyleItem? style)
            {
                internal ReportingStyleItem? LineFormat { get; set; } = style;
                internal IContent?[] Data { get; set; } = new IContent?[N];

                /// <summary>
                /// Copies the incoming array so that the source can reuse its own array without
                /// changing buffered rows.
                /// </summary>
                internal ExcelLine(IContent?[] line, ReportingStyleItem? style)
                    : this(0, style)
                {
                    this.Data = (IContent[])line.Clone();
                }
            } // ExcelLine

            readonly SpecificationExcel Specification;
            /// <summary>
            /// Rows in output order; the header row, when written, is entry 0.
            /// </summary>
            readonly List<ExcelLine> list;
            private ISpreadsheet? spreadSheet;
            /// <summary>
            /// Starting cell of the output; Close replaces it with an area sized to the buffered
            /// rows and columns.
            /// </summary>
            private ExcelArea excelArea;
            /// <summary>
            /// Width of the written block; set in turn by SetContentTypes, SetFormats and
            /// ExportHeader, so the header length is the last value set.
            /// </summary>
            private int columnCount;
            private ContentFormatter[]? columnFormat;
            private ContentType[]? contentTypes;

            internal ExcelExporter()
            {
                this.Specification = new SpecificationExcel();
                this.list = [];
                this.columnCount = 0;
            }

            public void FromXML(XmlElement element)
            {
                this.Specification.FromXML(element);
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                this.Specification.ToXML(xmlBuilder);
            }

            /// <summary>
            /// Resets the buffer, opens the workbook on the sheet named in the specification (or on
            /// the default name), then finds the start position.
            /// </summary>
            public void Open(string defaultContentName)
            {
                // Clearing lets the same exporter run again without keeping rows from a previous
                // run.
                this.list.Clear();
                columnCount = 0;
                string fileSpecParsed = PRIVARAGlobalSettings.GetFilename(this.Specification.FileSpec);
                this.spreadSheet = PRIVARAGlobalSettings.GetSpreadsheetObject();
                // An empty SheetName falls back to the source name, for example the table name.
                this.spreadSheet.OpenForReadWrite(
                    fileSpecParsed,
                    string.IsNullOrEmpty(this.Specification.SheetName) ?
                    defaultContentName :
                    this.Specification.SheetName);

                // Starts from the default area, so the validity check below chooses the fallback
                // when no range or search term is given.
                this.excelArea = new ExcelArea();

                // A named range takes precedence over a search term; only one of them is used.
                if (!String.IsNullOrEmpty(this.Specification.RangeName))
                {
                    this.excelArea = this.spreadSheet.GetNamedRange(this.Specification.RangeName);
                    if (this.excelArea.IsValid)
                    {
                        if (this.excelArea.IsCell)
                        {
                            this.spreadSheet.ClearContent(this.excelArea.FirstCell);
                        }
                        else
                        {
                            this.spreadSheet.ClearContent(this.excelArea);
                        }
                    }
                }
                else if (!String.IsNullOrEmpty(this.Specification.FindName))
                {
                    // Searches the sheet for the given text; when it is found, that cell is
                    // cleared and becomes the top-left corner of the output.
                    CellReference cr = this.spreadSheet.SearchFor(this.Specification.FindName);
                    if (cr.IsValid) // else A1 as below
                        this.spreadSheet.ClearContent(cr);
                    this.excelArea = new ExcelArea(cr, 0, 0);
                }

                // Reached when no range or search term is configured, the named range is invalid,
                // or the search found nothing.
                if (!this.excelArea.IsValid)
                {
                    this.excelArea = new ExcelArea(1, 1);
                    this.spreadSheet.ClearContent();
                }
            }

            /// <summary>
            /// A null array clears the column formats but keeps the column count set by
            /// SetContentTypes.
            /// </summary>
            public void SetFormats(ContentFormatter?[]? formats)
            {
                // Copies the array so later changes made by the caller do not affect Close.
                if (formats != null)
                {
                    this.columnCount = formats.Length;
                    this.columnFormat = (ContentFormatter?[])formats.Clone();
                }
                else
                {
                    this.columnFormat = null;
                }
            }

            /// <summary>
            /// A null array leaves the existing types and count as they are.
            /// </summary>
            public void SetContentTypes(ContentType[]? contentTypes)
            {
                if (contentTypes != null)
                {
                    this.columnCount = contentTypes.Length;
                    this.contentTypes = (ContentType[])contentTypes.Clone();
                }
            }

            /// <summary>
            /// The header fixes the column count even when the Header flag suppresses writing it.
            /// </summary>
            public void ExportHeader(string[] header, ReportingStyleItem? lineStyle)
            {
                if (header != null)
                {
                    // For a three-column table, types give 3, null formats leave 3, and the header
                    // confirms 3.
                    this.columnCount = header.Length;
                    if (this.Specification.Header)
                    {
                        ExcelLine lib = new(this.columnCount, lineStyle);
                        for (int i = 0; i < this.columnCount; i++)
                        {
                            lib.Data[i] = UniqueString.New(header[i]);
                        }
                        this.list.Add(lib);
                    }
                }
            }

            /// <summary>
            /// Only buffers the row; nothing reaches the spreadsheet until Close.
            /// </summary>
            public void Export(IContent?[] line, ReportingStyleItem? lineStyle)
            {
                ExcelLine lib = new(line, lineStyle);
                this.list.Add(lib);
            }

            /// <summary>
            /// Writing happens here, not in Export, so a failure while writing or saving is raised
            /// from Close and reported by Run as code 5.
            /// </summary>
            public void Close()
            {
                if (this.spreadSheet != null)
                {
                    try
                    {
                        // Rows by columns: with a header and two data lines of three columns, the
                        // array is 3 by 3.
                        object?[,] excelArray = new object[this.list.Count, this.columnCount];
                        for (int n = 0; n < this.list.Count; n++)
                        {
                            IContent?[] line = this.list[n].Data;
                            for (int m = 0; m < this.columnCount; m++)
                            {
                                excelArray[n, m] = line[m]?.ExcelValue();
                            }
                        }
                        // Resizes the area from its first cell to columnCount columns and
                        // list.Count rows, so the later Column and Row calls cover exactly the
                        // written block.
                        this.excelArea = new ExcelArea(this.excelArea.FirstCell, this.columnCount, this.list.Count);
                        this.spreadSheet.Export(this.excelArea, excelArray);

                        // Default date and date-time formats go first; explicit column formatters
                        // are set afterwards, so on a column with both, the explicit formatter is
                        // applied last.
                        if (this.contentTypes != null)
                        {
                            for (int i = 0; i < this.columnCount; i++)
                            {
                                if (this.contentTypes[i] == ContentType.Date)
                                {
                                    ExcelArea ea = this.excelArea.Column(i);
                                    this.spreadSheet.SetFormat(ea, ContentFormatter.GetDefaultDateFormatter());
                                }
                                else if (this.contentTypes[i] == ContentType.DateTime)
                                {
                                    ExcelArea ea = this.excelArea.Column(i);
                                    this.spreadSheet.SetFormat(ea, ContentFormatter.GetDefaultDateTimeFormatter());
                                }
                            }
                        }

                        // Report sources supply formatters per visible column; table and query
                        // sources pass null, so this block is skipped for them.
                        if (this.columnFormat != null)
                        {
                            for (int i = 0; i < this.columnCount; i++)
                            {
                                if (this.columnFormat[i] != null)
                                {
                                    ExcelArea ea = this.excelArea.Column(i);
                                    this.spreadSheet.SetFormat(ea, this.columnFormat[i]!);
                                }
                            }
                        }


                        // List index j maps to sheet row FirstRow + j. With a header at FirstRow
                        // 1, the data row at j = 1 lands on row 2.
                        if (this.contentTypes != null)
                        {
                            for (int i = 0; i < this.columnCount; i++)
                            {
                                if (this.contentTypes[i] == ContentType.TreeText)
                                {
                                    // Absolute sheet column of export column i, offset from the
                                    // area's first column.
                                    int intentCol = this.excelArea.FirstColumn + i;
                                    for (int j = 0; j < this.list.Count; j++)
                                    {
                                        if (this.list[j].Data[i] is TreeText tr)
                                        {
                                            this.spreadSheet.Indent(this.excelArea.FirstRow + j, intentCol, tr.Level);
                                        }
                                    }
                                }
                            }
                        }

                        // Every row in a limit column gets a colour pair, including the header
                        // row, which takes the else branch because its cells are not limit text.
                        if (this.contentTypes != null)
                        {
                            for (int i = 0; i < this.columnCount; i++)
                            {
                                if (this.contentTypes[i] == ContentType.LimitText)
                                {
                                    int intentCol = this.excelArea.FirstColumn + i;
                                    for (int j = 0; j < this.list.Count; j++)
                                    {
                                        if (this.list[j].Data[i] is Core.LimitText lt)
                                        {
                                            switch (lt.LimitResult)
                                            {
                                                case LimitResultEnum.Null:
                                                    // A fixed text and background colour pair for each
                                                    // limit result; an unknown result throws instead of
                                                    // leaving the cell unchanged.
                                                    this.spreadSheet.SetColors(this.excelArea.FirstRow + j, intentCol, "FF000000", "FFFFFFFF");
                                                    break;
                                                case LimitResultEnum.OK:
                                                    this.spreadSheet.SetColors(this.excelArea.FirstRow + j, intentCol, "FF006100", "FFC6EFCE");
                                                    break;
                                                case LimitResultEnum.Warning:
                                                    this.spreadSheet.SetColors(this.excelArea.FirstRow + j, intentCol, "FF9C5700", "FFFFEB9C");
                                                    break;
                                                case LimitResultEnum.Error:
                                                    this.spreadSheet.SetColors(this.excelArea.FirstRow + j, intentCol, "FF9C0006", "FFFFC7CE");
                                                    break;
                                                default:
                                                    throw new SwitchException(typeof(LimitResultEnum), lt.LimitResult.ToString());
                                            }
                                        }
                                        else
                                        {
                                            // Cells that are not limit text get the same pair as
                                            // the Null result.
                                            this.spreadSheet.SetColors(this.excelArea.FirstRow + j, intentCol, "FF000000", "FFFFFFFF");
                                        }
                                    }
                                }
                            }
                        }

                        // Row styles are applied after the column formats and colours, row by row
                        // in list order.
                        for (int s = 0; s < this.list.Count; s++)
                        {
                            if (list[s].LineFormat != null)
                            {
                                ExcelArea ea = this.excelArea.Row(s);
                                this.spreadSheet!.SetFormat(ea, list[s].LineFormat!);
                            }
                        }
                        // Column widths are fitted after all values and formats are in place, then
                        // the workbook is saved.
                        this.spreadSheet.AutoFitColumns();
                        this.spreadSheet.Save();
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                    finally
                    {
                        // Runs whether or not saving succeeded; nulling the field makes a second
                        // Close do nothing.
                        this.spreadSheet.Dispose();
                        this.spreadSheet = null;
                    }
                }
            }
        } // ExcelExporter
    } // JobExport
} // PRIVARA.Jobs
