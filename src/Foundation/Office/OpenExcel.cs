/*
 * Reads and writes .xlsx workbooks through the Open XML SDK behind the ISpreadsheet interface,
 * keeping one open document, one worksheet and two helper containers that every later call uses.
 * Callers first open or create a file with OpenForReading, OpenForReadWrite or CreateNew. Each of
 * these sets Filename, the worksheet, the cell container and the shared-string table, and the
 * other members rely on that. Values come in through the indexer or the Export overloads, which
 * turn .NET and IContent values into typed cells. Styling calls clone a cell's CellFormat, change
 * the copy and store it through index lookups that reuse equal entries in the stylesheet. Cells
 * stay in the cell container until Save pushes them into the worksheet's SheetData; Show then
 * opens the file in Excel, in Explorer or in a dialog.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using PRIVARA.Core;
using PRIVARA.GUI;
using PRIVARA.Properties;
using PRIVARA.Reporting;
using PRIVARA.PRIVARAForms;
using Color = DocumentFormat.OpenXml.Spreadsheet.Color;
using Font = DocumentFormat.OpenXml.Spreadsheet.Font;
using Label = PRIVARA.PRIVARAForms.Label;
using DataGridView = System.Windows.Forms.DataGridView;

namespace PRIVARA.Office
{
    /// <summary>
    /// Wraps one spreadsheet document and one of its worksheets; Dispose releases the document, and
    /// Save must be called before that or written cells are lost.
    /// </summary>
    internal class OpenExcel : ISpreadsheet, IDisposable
    {
        /// <summary>
        /// Starts true in the constructor and becomes false only in OpenForReadWrite and CreateNew;
        /// the Export, ClearContent and Save methods do nothing while it is true.
        /// </summary>
        public bool ReadOnly { get; private set; }
        /// <summary>
        /// Full path with an .xlsx extension as normalised by SetFilename; it stays empty until one
        /// of the open or create methods runs.
        /// </summary>
        public string Filename { get; private set; }
        #region implementation
        /// <summary>
        /// The open package; it is null before an open or create call and again after Dispose.
        /// </summary>
        protected SpreadsheetDocument spreadsheetDocument;
        /// <summary>
        /// The one sheet that all cell, format, column and named-range operations refer to.
        /// </summary>
        protected Worksheet worksheet;
        /// <summary>
        /// In-memory cell grid addressed by row and column; reads and writes go here, and the
        /// worksheet's SheetData is only updated from it in Save.
        /// </summary>
        protected CellContainer cellContainer;
        /// <summary>
        /// Shared-string table of the workbook; SetStringValue stores strings here and GetValue
        /// resolves shared-string indices through it.
        /// </summary>
        protected StringTableContainer stringTableContainer;
        #endregion

        public object? this[int row, int column]
        {
            get
            {
                // The container returns null for a position without a cell, and GetValue maps that
                // to null.
                Cell? cell = cellContainer[row, column];
                return GetValue(cell);
            }

            set
            {
                // A new cell is created only when a real value arrives; writing null or a null
                // IContent to an empty position leaves it without a cell, so empty input does not
                // grow the grid.
                Cell? cell = cellContainer[row, column];
                if (cell is null)
                {
                    if (value is null)
                    {
                        return;
                    }

                    if (value is IContent content && content.IsNull)
                    {
                        return;
                    }

                    cell = new Cell();
                    cellContainer[row, column] = cell;
                }

                // An existing cell is always passed to SetValue, so writing null there clears its
                // type and value but keeps the cell object.
                SetValue(cell, value);
            }
        }

        internal OpenExcel()
        {
            // Read-only until a file is opened for writing or created, so an unopened instance
            // ignores Export and Save calls.
            ReadOnly = true;
            Filename = string.Empty;

            // An empty grid so the indexer works before any file is opened; stringTableContainer
            // and spreadsheetDocument stay unset until an open or create call.
            cellContainer = new CellContainer();
        }

        #region Interface
        void IDisposable.Dispose()
        {
            // Clearing the field after disposing makes a second Dispose call a no-op.
            if (spreadsheetDocument is not null)
            {
                spreadsheetDocument.Dispose();
                spreadsheetDocument = null!;
            }
        }

        /// <summary>
        /// Setze Filename, einen Dateinamen mit kompletten Pfad.
        /// </summary>
        private void SetFilename(string? filename)
        {
            // A null or empty name yields a random file in the settings folder; the loop draws new
            // random names until one does not exist yet, so an existing file is never reused.
            if (string.IsNullOrEmpty(filename))
            {
                // Pfad aus PRIVARAGlobalSettings mit zufälligem Namen
                do
                {
                    filename = Path.Combine(PRIVARAGlobalSettings.GetFilename(null),
                        $"{Path.GetFileNameWithoutExtension(Path.GetRandomFileName())}.xlsx");
                }
                while (File.Exists(filename));
            }
            else
            {
                // Kein Pfad angegeben, PRIVARAGlobalSettings.GetFilename()
                if (!filename.Contains(":"))
                {
                    // A name without a colon is taken as relative and placed in the settings
                    // folder, e.g. "report" becomes that folder combined with "report" before the
                    // extension is added.
                    filename = Path.Combine(PRIVARAGlobalSettings.GetFilename(null), filename);
                }

                // The extension check ignores case, so "Data.XLSX" is kept as is while "Data"
                // becomes "Data.xlsx".
                if (!filename.EndsWith(".xlsx", StringComparison.InvariantCultureIgnoreCase))
                {
                    filename += ".xlsx";
                }
            }

            Filename = filename;
        }

        /// <summary>
        /// Opens an existing file without write access and selects either its first worksheet part
        /// or the sheet with the given name; ReadOnly stays true.
        /// </summary>
        void ISpreadsheet.OpenForReading(string filename, string? sheetName)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }

            SetFilename(filename);
            // The second argument false opens the package read-only, so nothing done through this
            // instance can change the file.
            spreadsheetDocument = SpreadsheetDocument.Open(Filename, false);
            if (string.IsNullOrEmpty(sheetName))
            {
                // With no sheet name the first worksheet part of the workbook part is used.
                worksheet = spreadsheetDocument.WorkbookPart!.WorksheetParts.FirstOrDefault()!.Worksheet!;
                if (worksheet is null)
                {
                    throw new ArgumentException($"No Worksheet available in {Filename}");
                }
            }
            else
            {
                // A named sheet is found through its Sheet entry in the workbook, whose Id is the
                // relationship id of the worksheet part; an unknown name throws an
                // ArgumentException.
                string? id = spreadsheetDocument.WorkbookPart!.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name!.Equals(sheetName))?.Id;
                if (id is null)
                {
                    throw new ArgumentException($"Sheet {sheetName} not found!");
                }

                worksheet = ((WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(id)).Worksheet!;
                if (worksheet is null)
                {
                    throw new ArgumentException($"Sheet {sheetName} not found!");
                }
            }

            // The cell container is filled from the chosen worksheet, and the shared-string table
            // from the workbook part, so both must be built after the worksheet is known.
            cellContainer = new CellContainer(worksheet);
            stringTableContainer = new StringTableContainer(spreadsheetDocument.WorkbookPart);
        }

        /// <summary>
        /// Opens a non-empty existing file for editing, or creates a fresh workbook when the file
        /// is missing or has zero length; a missing sheet name picks the first sheet, and an
        /// unknown name adds a new sheet.
        /// </summary>
        void ISpreadsheet.OpenForReadWrite(string filename, string? sheetName)
        {
            if (string.IsNullOrEmpty(filename))
            {
                throw new ArgumentNullException(nameof(filename));
            }

            SetFilename(filename);

            /* read/write spreadsheetDocument */

            ReadOnly = false;

            // Refresh makes sure Exists and Length reflect the file as it is now, so an empty file
            // left by an earlier failed write is detected.
            FileInfo info = new FileInfo(Filename);
            info.Refresh();
            if (info.Exists && info.Length > 0)
            {
                spreadsheetDocument = SpreadsheetDocument.Open(Filename, true);

                if (string.IsNullOrEmpty(sheetName))
                {
                    // Without a sheet name the first Sheet entry in the workbook decides which
                    // part is edited, following the order of the Sheet entries.
                    string? id = spreadsheetDocument.WorkbookPart!.Workbook.Descendants<Sheet>().FirstOrDefault(s => true)!.Id;
                    if (id is null)
                    {
                        throw new ArgumentException($"No Worksheet available in {Filename}");
                    }

                    worksheet = ((WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(id)).Worksheet!;
                }
                else
                {
                    string? id = spreadsheetDocument.WorkbookPart!.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name!.Equals(sheetName))?.Id;
                    // An unknown sheet name adds a new worksheet part with empty SheetData and
                    // registers it in the Sheets list under that name.
                    if (string.IsNullOrEmpty(id))
                    {
                        // Neue Sheet anlegen
                        WorksheetPart newWorksheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorksheetPart>();
                        SheetData sheetData = new SheetData();
                        worksheet = new Worksheet(sheetData);
                        newWorksheetPart.Worksheet = worksheet;

                        Sheets sheets = spreadsheetDocument.WorkbookPart.Workbook.GetFirstChild<Sheets>()!;
                        id = spreadsheetDocument.WorkbookPart.GetIdOfPart(newWorksheetPart);

                        // Give the new worksheet a name.
                        uint sheetId = 1;
                        if (sheets.Elements<Sheet>().Any())
                        {
                            // The new SheetId is one above the highest existing one, e.g. sheets
                            // with ids 1 and 3 give 4; with no sheets it stays 1.
                            sheetId = sheets.Elements<Sheet>().Select(s => s.SheetId?.Value).Max() ?? 0;
                            sheetId++;
                        }

                        Sheet sheet = new Sheet()
                        {
                            Id = id,
                            Name = sheetName,
                            SheetId = sheetId
                        };
                        sheets.Append(sheet);
                    }
                    else
                    {
                        worksheet = ((WorksheetPart)spreadsheetDocument.WorkbookPart.GetPartById(id)).Worksheet!;
                    }
                }

                // Built only in the branch that opened the existing file; the other branch gets
                // its containers from CreateNew.
                cellContainer = new CellContainer(worksheet);
                stringTableContainer = new StringTableContainer(spreadsheetDocument.WorkbookPart);
            }
            else
            {
                if (info.Exists)
                {
                    // A zero-length file is deleted first so that SpreadsheetDocument.Create can
                    // write a new package at the same path.
                    File.Delete(Filename);
                }

                ((ISpreadsheet)this).CreateNew(Filename, sheetName);
            }
        }

        /// <summary>
        /// Builds a new package with a workbook, one worksheet with empty SheetData and one Sheet
        /// entry with SheetId 1, and makes the instance writable.
        /// </summary>
        void ISpreadsheet.CreateNew(string filename, string? sheetName)
        {
            ReadOnly = false;
            SetFilename(filename);

            // The last argument false turns auto-save off, so the workbook only reaches the disk
            // through Save.
            spreadsheetDocument = SpreadsheetDocument.Create(Filename, SpreadsheetDocumentType.Workbook, false);

            WorkbookPart workbookPart = spreadsheetDocument.AddWorkbookPart();
            workbookPart.Workbook = new Workbook();

            WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
            SheetData sheetData = new SheetData();
            worksheet = new Worksheet(sheetData);
            worksheetPart.Worksheet = worksheet;

            Sheets sheets = workbookPart.Workbook.AppendChild(new Sheets());
            Sheet sheet = new Sheet()
            {
                Id = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheetPart),
                SheetId = 1,
                Name = string.IsNullOrEmpty(sheetName) ? PRIVARARes.DefaultSheetName + "1" : sheetName
            };
            sheets.Append(sheet);

            // A new document has no cells yet, so the container starts empty instead of being read
            // from the worksheet.
            cellContainer = new CellContainer();
            stringTableContainer = new StringTableContainer(spreadsheetDocument.WorkbookPart);
        }

        /// <summary>
        /// Reads a rectangle row by row into one object array per row, with nulls for empty cells.
        /// </summary>
        List<object?[]> ISpreadsheet.ReadAsList(ExcelArea area)
        {
            List<object?[]> list = new List<object?[]>();
            // Both bounds are inclusive, e.g. columns 2 to 4 give width 3 and tuple[0] holds
            // column 2.
            int width = area.LastColumn - area.FirstColumn + 1;
            for (int row = area.FirstRow; row <= area.LastRow; row++)
            {
                int column = 0;
                object?[] tuple = new object?[width];
                for (int col = area.FirstColumn; col <= area.LastColumn; col++)
                {
                    tuple[column] = this[row, col];
                    column++;
                }

                list.Add(tuple);
            }

            return list;
        }

        /// <summary>
        /// Writes the visible columns of a grid in display order: the header texts go in row 1 and
        /// each visible grid row in the next sheet row; ReportTable grids also get indentation,
        /// colours, number formats and level styles, and all columns are auto-fitted at the end.
        /// </summary>
        void ISpreadsheet.Export(DataGridView? dataGridView)
        {
            // Returns quietly on a read-only document, and any exception below is reported through
            // PRIVARAApplication.Message instead of being thrown to the caller.
            if (ReadOnly)
            {
                return;
            }

            try
            {
                if (dataGridView is null || dataGridView.ColumnCount == 0)
                {
                    return;
                }

                // prepare
                Span<int> columnIndices = stackalloc int[dataGridView.ColumnCount];
                // Shrinks the span to the visible columns, so columnIndices.Length can be smaller
                // than ColumnCount from here on.
                DetermineColumnOrder(ref columnIndices, dataGridView);
                // One extra row for the header and one extra column because sheet positions start
                // at 1.
                cellContainer.EnsureCapacity(dataGridView.RowCount + 1, columnIndices.Length + 1);

                // export headers
                int rowIndex = 1;
                for (int colIndex = 0; colIndex < columnIndices.Length; colIndex++)
                {
                    Cell cell = new Cell();
                    SetStringValue(cell, dataGridView.Columns[columnIndices[colIndex]].HeaderText);

                    // Sheet columns are 1-based, so display position 0 goes to column 1.
                    cellContainer[rowIndex, colIndex + 1] = cell;
                }

                // export rows
                for (int row = 0; row < dataGridView.RowCount; row++)
                {
                    // Hidden grid rows are skipped without leaving gaps, so sheet row numbers
                    // count only visible rows; the formatting below rebuilds the same mapping from
                    // visibleRows.
                    if (dataGridView.Rows[row].Visible)
                    {
                        rowIndex++;

                        if (rowIndex > 1048576) // hard limit for excel rows
                        {
                            PRIVARAApplication.Message(PRIVARARes.WarningTooMuchDataForExcel);
                            break;
                        }

                        for (int colIndex = 0; colIndex < columnIndices.Length; colIndex++)
                        {
                            // Cells are indexed by grid column, taken from columnIndices, and grid
                            // row.
                            object? value = dataGridView[columnIndices[colIndex], row].Value;
                            if (value is not null)
                            {
                                Cell cell = new Cell();
                                SetValue(cell, value);
                                // A value that SetValue turns into no CellValue, such as an empty
                                // string or a null IContent, is not stored, so the position stays
                                // empty.
                                if (cell.CellValue is not null)
                                {
                                    cellContainer[rowIndex, colIndex + 1] = cell;
                                }
                            }
                        }
                    }
                }

                // reporting table: formats
                if (dataGridView is ReportTable table)
                {
                    // Built from the exported column count and the last written row index before
                    // rowIndex is reused as a loop counter in the formatting code below.
                    ExcelArea area = new ExcelArea(1, 1, columnIndices.Length, rowIndex);
                    // Recomputes the visible grid rows in order, so position k in this list is
                    // sheet row k + 2: one for the 1-based rows and one for the header.
                    List<int> visibleRows = Enumerable.Range(0, table.RowCount).Where(row => table.Rows[row].Visible).ToList();   // the exported rows
                    int firstTreeTextColumn = -1;
                    for (int i = 0; i < columnIndices.Length; i++)
                    {
                        int col = columnIndices[i];
                        // Only columns whose Tag holds a ReportingColumn get formatting; other
                        // columns keep the plain values.
                        if (dataGridView.Columns[col].Tag is ReportingColumn rc)
                        {
                            switch (rc.ContentType)
                            {
                                case PRIVARA.Databases.ContentType.TreeText:
                                    {
                                        // TreeText -> indentation and style
                                        firstTreeTextColumn = col;
                                        int colIndex = i + 1;
                                        for (rowIndex = 0; rowIndex < visibleRows.Count; rowIndex++)
                                        {
                                            int gridRow = visibleRows[rowIndex];
                                            if (table[col, gridRow].Value is TreeText treeText)
                                            {
                                                ((ISpreadsheet)this).Indent(rowIndex + 2, colIndex, treeText.Level);
                                            }
                                        }

                                        break;
                                    }

                                case PRIVARA.Databases.ContentType.LimitText:
                                    {
                                        int colIndex = i + 1;
                                        for (rowIndex = 0; rowIndex < visibleRows.Count; rowIndex++)
                                        {
                                            int gridRow = visibleRows[rowIndex];
                                            if (table[col, gridRow].Value is LimitText limitText)
                                            {
                                                // Without a colour of its own, the limit result
                                                // chooses one of the fixed pairs of ARGB hex
                                                // strings, foreground first and background second.
                                                if (limitText.Color.IsEmpty)
                                                {
                                                    switch (limitText.LimitResult)
                                                    {
                                                        case LimitResultEnum.Null:
                                                            {
                                                                ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                                    "FF000000", "FFFFFFFF");
                                                                break;
                                                            }

                                                        case LimitResultEnum.OK:
                                                            {
                                                                ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                                    "FF006100", "FFC6EFCE");
                                                                break;
                                                            }

                                                        case LimitResultEnum.Warning:
                                                            {
                                                                // A warning whose icon carries the tag "OK" gets the
                                                                // same colour pair as an OK result.
                                                                if (Equals(limitText.Icon.Tag, "OK"))
                                                                {
                                                                    ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                                        "FF006100", "FFC6EFCE");
                                                                }
                                                                else
                                                                {
                                                                    ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                                        "FF9C5700", "FFFFEB9C");
                                                                }

                                                                break;
                                                            }

                                                        case LimitResultEnum.Error:
                                                            {
                                                                ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                                    "FF9C0006", "FFFFC7CE");
                                                                break;
                                                            }
                                                    }
                                                }
                                                else
                                                {
                                                    // With a colour of its own, that colour becomes the
                                                    // foreground as eight hex digits of its ARGB value;
                                                    // the background is "FFFFFFFF" when the colour's
                                                    // brightness is at most 0.5 and "FF000000"
                                                    // otherwise, e.g. black with brightness 0 gets
                                                    // "FFFFFFFF".
                                                    string color2 = limitText.Color.GetBrightness() <= 0.5 ? "FFFFFFFF" : "FF000000";
                                                    ((ISpreadsheet)this).SetColors(rowIndex + 2, colIndex,
                                                        limitText.Color.ToArgb().ToString("X8"), color2);
                                                }
                                            }
                                        }

                                        break;
                                    }

                                case PRIVARA.Databases.ContentType.Date:
                                    // Date and DateTime columns without a formatter of their own
                                    // get the default date or date-time format, so their numeric
                                    // serial values still show as dates.
                                    if (rc.Formatter is null)
                                    {
                                        ((ISpreadsheet)this).SetFormat(area.Column(i), ContentFormatter.GetDefaultDateFormatter());
                                    }
                                    else
                                    {
                                        ((ISpreadsheet)this).SetFormat(area.Column(i), rc.Formatter);
                                    }

                                    break;

                                case PRIVARA.Databases.ContentType.DateTime:
                                    if (rc.Formatter is null)
                                    {
                                        ((ISpreadsheet)this).SetFormat(area.Column(i), ContentFormatter.GetDefaultDateTimeFormatter());
                                    }
                                    else
                                    {
                                        ((ISpreadsheet)this).SetFormat(area.Column(i), rc.Formatter);
                                    }

                                    break;

                                default:
                                    ((ISpreadsheet)this).SetFormat(area.Column(i), rc.Formatter);
                                    break;
                            }
                        }
                    }

                    // reporting table: styles
                    if (firstTreeTextColumn >= 0 && table.ReportingStyle.HasStyle())
                    {
                        for (rowIndex = 0; rowIndex < visibleRows.Count; rowIndex++)
                        {
                            int gridRow = visibleRows[rowIndex];
                            if (table[firstTreeTextColumn, gridRow].Value is TreeText cell)
                            {
                                // GetStyle may return null for a level, and such rows keep their
                                // format.
                                ReportingStyleItem? style = table.ReportingStyle.GetStyle(cell.Level);
                                if (style is not null)
                                {
                                    area.Row(rowIndex);
                                    ((ISpreadsheet)this).SetFormat(area.Row(rowIndex + 1), style);
                                }
                            }
                        }
                    }
                }

                ((ISpreadsheet)this).AutoFitColumns();
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(e);
            }
        }

        /// <summary>
        /// Writes an optional header row and then one sheet row per array in the list, starting in
        /// column 1.
        /// </summary>
        void ISpreadsheet.Export(string[]? header, List<object?[]> list)
        {
            if (ReadOnly)
            {
                return;
            }

            try
            {
                int rowIndex = 0;
                // Reserves room for two rows more than the list; with no header 8 columns are
                // reserved, otherwise one more than the header length.
                cellContainer.EnsureCapacity(list.Count + 2, header is null ? 8 : header.Length + 1);

                // A null or empty header writes no header row, so the first list row lands in
                // sheet row 1 instead of row 2.
                if (header is not null && header.Length > 0)
                {
                    rowIndex++;
                    for (int colIndex = 0; colIndex < header.Length; colIndex++)
                    {
                        Cell cell = new Cell();
                        SetStringValue(cell, header[colIndex]);
                        cellContainer[rowIndex, colIndex + 1] = cell;
                    }
                }

                for (int i = 0; i < list.Count; i++)
                {
                    rowIndex++;
                    for (int colIndex = 0; colIndex < list[i].Length; colIndex++)
                    {
                        // Goes through the indexer, so null entries create no cells.
                        this[rowIndex, colIndex + 1] = list[i][colIndex];
                    }
                }

                ((ISpreadsheet)this).AutoFitColumns();
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(e);
            }
        }

        /// <summary>
        /// Copies a two-dimensional array into the sheet starting at the area's first row and
        /// column; the first array dimension runs along rows and the second along columns.
        /// </summary>
        void ISpreadsheet.Export(ExcelArea excelArea, object[,] arrayData)
        {
            if (ReadOnly)
            {
                return;
            }

            try
            {
                int rowIndex = excelArea.FirstRow;
                int colIndex = excelArea.FirstColumn;
                // Reserves up to the first row plus the array's row count and the first column
                // plus its column count.
                cellContainer.EnsureCapacity(rowIndex + arrayData.GetLength(0), colIndex + arrayData.GetLength(1));

                for (int i = 0; i < arrayData.GetLength(0); i++)
                {
                    int row = rowIndex + i;
                    for (int j = 0; j < arrayData.GetLength(1); j++)
                    {
                        // Element [i, j] lands at row FirstRow + i, column FirstColumn + j, e.g. a
                        // start at row 5, column 3 puts [1, 2] at row 6, column 5.
                        this[row, colIndex + j] = arrayData[i, j];
                    }
                }

                ((ISpreadsheet)this).AutoFitColumns();
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(e);
            }
        }

        /// <summary>
        /// Writes each tuple as one row, starting at the area's first row and column; a null or
        /// empty list returns without change.
        /// </summary>
        void ISpreadsheet.Export(ExcelArea excelArea, IReadOnlyList<ITuple> list)
        {
            if (ReadOnly || list is null || list.Count == 0)
            {
                return;
            }

            try
            {
                // größte Tupellänge bestimmen
                int max = 0;
                // The longest tuple sets the column capacity, since tuples may differ in length.
                foreach (var tuple in list)
                {
                    max = Math.Max(max, tuple.Length);
                }

                // Alle Tuppel exportieren
                int rowIndex = excelArea.FirstRow;
                int colIndex = excelArea.FirstColumn;
                cellContainer.EnsureCapacity(rowIndex + list.Count, colIndex + max);

                for (int i = 0; i < list.Count; i++)
                {
                    int row = rowIndex + i;
                    // Each row writes only its own tuple's length, so shorter tuples leave the
                    // cells to their right untouched.
                    for (int j = 0; j < list[i].Length; j++)
                    {
                        this[row, colIndex + j] = list[i][j];
                    }
                }

                ((ISpreadsheet)this).AutoFitColumns();
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(e);
            }
        }

        ExcelArea ISpreadsheet.GetAreaForTable(CellReference cellInHeader)
        {
            // The area search is left entirely to the cell container.
            return cellContainer.GetAreaForTable(cellInHeader);
        }

        /// <summary>
        /// Converts the formatter to an Excel number format string; a null formatter leaves the
        /// cells as they are.
        /// </summary>
        void ISpreadsheet.SetFormat(ExcelArea excelArea, ContentFormatter? formatter)
        {
            if (formatter is null)
            {
                return;
            }

            ((ISpreadsheet)this).SetFormat(excelArea, formatter.ExcelFormatString());
        }
        /// <summary>
        /// Gives every existing cell in the area the number format, then saves the stylesheet once
        /// for the whole area.
        /// </summary>
        void ISpreadsheet.SetFormat(ExcelArea excelArea, string? formatString)
        {
            Stylesheet stylesheet = GetStyleSheet();
            // Clipping to the used range keeps the loop from walking large empty regions, e.g. a
            // whole-column area.
            excelArea = ExcelArea.Intersection(excelArea, cellContainer.UsedRange);
            foreach (CellReference pos in excelArea)
            {
                // Positions without a cell are skipped inside the static SetFormat.
                SetFormat(stylesheet, cellContainer[pos.Row, pos.Column], formatString);
            }

            stylesheet.Save();
        }

        /// <summary>
        /// Gives every existing cell in the area the style's font (bold, italic, size and colour)
        /// and a solid fill in its back colour; a null or default style changes nothing.
        /// </summary>
        void ISpreadsheet.SetFormat(ExcelArea excelArea, ReportingStyleItem? style)
        {
            if (style is null || style.IsDefault)
            {
                return;
            }

            Stylesheet stylesheet = GetStyleSheet();
            excelArea = ExcelArea.Intersection(excelArea, cellContainer.UsedRange);
            foreach (CellReference pos in excelArea)
            {
                Cell? cell = cellContainer[pos.Row, pos.Column];
                if (cell is null)
                {
                    continue;
                }

                // Works on a copy, so other cells sharing the old CellFormat index keep their
                // look.
                CellFormat cellFormat = CopyOfCellFormat(stylesheet, cell);

                // the level's font and its solid back colour
                Font font = new Font();
                if (style.Bold) font.Append(new Bold());
                if (style.Italic) font.Append(new Italic());
                font.Append(new FontSize() { Val = style.Size }, new Color() { Rgb = style.Color.ToArgb().ToString("X8") });
                // Equal fonts and fills are looked up before being appended, so repeated calls
                // with the same style reuse one entry each instead of growing the stylesheet.
                cellFormat.FontId = GetFontIndex(stylesheet.Fonts!, font);
                cellFormat.ApplyFont = true;
                Fill fill = new Fill(new PatternFill(new ForegroundColor() { Rgb = style.BackColor.ToArgb().ToString("X8") })
                {
                    PatternType = PatternValues.Solid
                });
                cellFormat.FillId = GetFillIndex(stylesheet.Fills!, fill);
                cellFormat.ApplyFill = true;
                // The changed copy is stored or matched in CellFormats and the cell points to its
                // index.
                cell.StyleIndex = GetCellFormatIndex(stylesheet, cellFormat);
            }

            stylesheet.Save();
        }

        // Einrücken
        void ISpreadsheet.Indent(int row, int col, int indentLevel)
        {
            // Cells that do not exist are not created, so empty positions get no indentation.
            Cell? cell = cellContainer[row, col];
            if (cell is null)
            {
                return;
            }

            // The level is clamped to 0 to 15, e.g. level 20 gives indent 15 and a negative level
            // gives 0.
            indentLevel = Math.Clamp(indentLevel, 0, 15);
            Stylesheet stylesheet = GetStyleSheet();
            CellFormat cellFormat = CopyOfCellFormat(stylesheet, cell);

            // An unstyled cell's new CellFormat has no Alignment, so one is created before
            // Horizontal and Indent are set.
            cellFormat.Alignment ??= new Alignment();
            cellFormat.Alignment.Horizontal = HorizontalAlignmentValues.Left;
            cellFormat.Alignment.Indent = (uint)indentLevel;
            cell.StyleIndex = GetCellFormatIndex(stylesheet, cellFormat);
            stylesheet.Save();
        }

        /// <summary>
        /// Reads the indent of a cell's CellFormat and returns 0 when the cell has no style, the
        /// workbook has no styles part or the format has no indent.
        /// </summary>
        private int GetIndent(Cell cell)
        {
            int index = GetInt(cell.StyleIndex!);
            if (index < 0)
            {
                return 0;
            }

            WorkbookStylesPart? stylesPart = spreadsheetDocument.WorkbookPart!.WorkbookStylesPart;
            if (stylesPart is null)
            {
                return 0;
            }

            // Looks up the CellFormat at the cell's style index and reads its Alignment indent; a
            // missing alignment gives -1 from GetInt, which falls through to 0.
            int value = GetInt(stylesPart.Stylesheet!.CellFormats!.ElementAt(index) is CellFormat cellFormat ? cellFormat.Alignment?.Indent! : null!);
            if (value >= 0)
            {
                return value;
            }

            return 0;
        }

        /// <summary>
        /// Sets the font colour and the solid fill colour of one existing cell as ARGB hex strings;
        /// an empty string leaves that part unchanged.
        /// </summary>
        void ISpreadsheet.SetColors(int row, int col, string foreColor, string backColor)
        {
            Cell? cell = cellContainer[row, col];
            if (cell is null)
            {
                return;
            }

            Stylesheet stylesheet = GetStyleSheet();
            CellFormat cellFormat = CopyOfCellFormat(stylesheet, cell);

            // foreColor
            if (!string.IsNullOrEmpty(foreColor))
            {
                Font font;
                int fontIndex = GetInt(cellFormat.FontId!);
                if (fontIndex < 0)
                {
                    font = new Font();
                }
                else
                {
                    // The cell's current font is cloned so bold, size and other settings survive
                    // and only the colour changes.
                    font = stylesheet.Fonts!.ElementAt(fontIndex).Clone() as Font ?? throw new CloneNotSupportedException();
                }

                font.Color = new Color() { Rgb = foreColor };
                cellFormat.FontId = GetFontIndex(stylesheet.Fonts!, font);
                cellFormat.ApplyFont = true;
            }

            // backColor
            if (!string.IsNullOrEmpty(backColor))
            {
                // The fill is replaced by a solid pattern whose foreground colour is the back
                // colour.
                Fill fill = new Fill(new PatternFill(new ForegroundColor() { Rgb = backColor })
                {
                    PatternType = PatternValues.Solid
                });
                cellFormat.FillId = GetFillIndex(stylesheet.Fills!, fill);
                cellFormat.ApplyFill = true;
            }

            // The cell's format is matched or appended and the stylesheet saved on each call, so
            // many calls each write the stylesheet once.
            cell.StyleIndex = GetCellFormatIndex(stylesheet, cellFormat);
            stylesheet.Save();
        }

        ExcelArea ISpreadsheet.GetNamedRange(string rangeName)
        {
            // Returns an empty ExcelArea when the workbook has no defined names or none with this
            // name.
            DefinedNames? definedNames = spreadsheetDocument.WorkbookPart!.Workbook.DefinedNames;
            if (definedNames is null)
            {
                return new ExcelArea();
            }

            DefinedName? definedName = definedNames.Elements<DefinedName>().
                FirstOrDefault((DefinedName n) => (string?)n.Name == rangeName);
            if (definedName is null)
            {
                return new ExcelArea();
            }

            // For a reference of the form "Sheet1!$A$1:$B$4" only "$A$1:$B$4" is passed to
            // ExcelArea, so the returned area carries no sheet.
            int exclamationPos = definedName.Text.IndexOf('!');
            if (exclamationPos >= 0)
            {
                string relationshipId = spreadsheetDocument.WorkbookPart.GetIdOfPart(worksheet.WorksheetPart!);
                string? targetSheet = spreadsheetDocument.WorkbookPart.Workbook.Descendants<Sheet>().
                    FirstOrDefault(s => s.Id!.Value == relationshipId)?.
                    Name?.Value;

                return new ExcelArea(definedName.Text.Substring(exclamationPos + 1));
            }
            else
            {
                return new ExcelArea(definedName.Text);
            }
        }

        /// <summary>
        /// Scans row by row from row 1, column 1 and returns the first cell whose value's text
        /// matches the pattern, or an empty CellReference when none does.
        /// </summary>
        CellReference ISpreadsheet.SearchFor(string patternStringToSearchFor)
        {
            // Leading and trailing spaces of the search text are removed before it is compiled.
            Pattern.Matcher pattern = Pattern.Compile(patternStringToSearchFor.Trim());
            for (int row = 1; row <= cellContainer.MaxRow; row++)
            {
                for (int col = 1; col <= cellContainer.MaxColumn; col++)
                {
                    Cell? cell = cellContainer[row, col];
                    if (cell is not null)
                    {
                        object? value = GetValue(cell);
                        if (value is not null && pattern(value.ToString()!))
                        {
                            // CellReference takes the column first and the row second here.
                            return new CellReference(col, row);
                        }
                    }
                }
            }

            return new CellReference();
        }

        /// <summary>
        /// Clears the whole grid unless the document is read-only; the change reaches the file only
        /// through Save.
        /// </summary>
        void ISpreadsheet.ClearContent()
        {
            if (ReadOnly)
            {
                return;
            }

            cellContainer.ClearContent();
        }

        void ISpreadsheet.ClearContent(CellReference cellReference)
        {
            if (ReadOnly)
            {
                return;
            }

            cellContainer.ClearContent(cellReference);
        }

        void ISpreadsheet.ClearContent(ExcelArea excelArea)
        {
            if (ReadOnly)
            {
                return;
            }

            cellContainer.ClearContent(excelArea);
        }

        /// <summary>
        /// Rebuilds the Columns element with one width per used column, measured from the first 100
        /// rows only.
        /// </summary>
        void ISpreadsheet.AutoFitColumns()
        {
            // find columns
            Columns? columns = worksheet.Elements<Columns>().FirstOrDefault();
            if (columns is null)
            {
                columns = new Columns();
                SheetData? sheetData = worksheet.GetFirstChild<SheetData>();
                if (sheetData is null)
                {
                    // The Open XML worksheet schema puts the Columns element before SheetData, so
                    // it is inserted in front of SheetData when that exists.
                    worksheet.Append(columns);
                }
                else
                {
                    worksheet.InsertBefore(columns, sheetData);
                }
            }
            else
            {
                // Old column entries are removed so repeated calls do not pile up duplicate Column
                // elements for the same range.
                columns.RemoveAllChildren<Column>();
            }

            for (int column = 1; column <= cellContainer.MaxColumn; column++)
            {
                // sammmle die Breite des Inhalts
                int maxLength = 0;
                for (int row = 1; row <= cellContainer.MaxRow && row <= 100; row++)
                {
                    object? value = GetValue(cellContainer[row, column]);
                    if (value is not null)
                    {
                        string content = value.ToString()!;
                        if (!string.IsNullOrEmpty(content))
                        {
                            // Each indent level counts as 3 characters, e.g. "Total" at indent 2
                            // gives 6 + 5 = 11.
                            int length = 3 *
                                GetIndent(cellContainer[row, column]!);
                            length += content.Length;
                            if (length > maxLength)
                            {
                                maxLength = length;
                            }
                        }
                    }
                }

                // Ergebnis mit Rand in Spalten eintragen
                double width = maxLength + 2;
                Column newColumn = new Column()
                {
                    Min = (uint)column,
                    Max = (uint)column,
                    Width = width,
                    CustomWidth = true
                };
                columns.Append(newColumn);
            }
        }

        /// <summary>
        /// Tries to open the file in Excel first, then to show it in Explorer, then falls back to a
        /// dialog; a missing file returns silently, and a failure in the dialog is reported with
        /// the file name.
        /// </summary>
        void ISpreadsheet.Show()
        {
            try
            {
                if (!File.Exists(Filename))
                {
                    return;
                }

                // Each helper returns false on any exception, which lets the next way of showing
                // the file be tried.
                if (PRIVARAGlobalSettings.IsExcelInstalled() && ShowInExcel())
                {
                    return;
                }

                if (PRIVARAGlobalSettings.HasFileExplorer() && ShowInExplorer())
                {
                    return;
                }

                ShowInDialog();
            }
            catch (Exception)
            {
                PRIVARAApplication.Message(string.Format(PRIVARARes.ExportFeedbackFailed, Filename));
            }
        }

        private bool ShowInExcel()
        {
            try
            {
                // With UseShellExecute the shell opens the file with whatever program is
                // associated with .xlsx.
                Process process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = true,
                        FileName = Filename
                    }
                };
                process.Start();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private bool ShowInExplorer()
        {
            try
            {
                Process process = new Process
                {
                    StartInfo =
                    {
                        UseShellExecute = true,
                        FileName = "explorer.exe",
                        ArgumentList = { "/select,", Filename }
                    }
                };
                process.Start();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private void ShowInDialog()
        {
            Dialog dialog = new Dialog()
            {
                Title = PRIVARARes.ExportSuccessful
            };

            Label label = new Label()
            {
                Text = Filename,
                Image = PRIVARAForms.Icon.Get(GUI.ToolStripCommandEnum.Excel),
                TextAlign = ContentAlignment.MiddleLeft
            };

            dialog.SetCenter(label);

            // The Explorer button is offered only when feature flag 1 is set.
            if (PRIVARAGlobalSettings.HasFeatureFlag(1))
            {
                dialog.AddButton(DialogResult.Retry, "Windows Explorer");
            }

            dialog.AddButton(DialogResult.Yes, PRIVARARes.CopyFilename);
            dialog.AddButton(DialogResult.OK);
            switch (dialog.ShowDialog())
            {
                case DialogResult.Yes:
                    // The Yes button puts the directory of the file on the clipboard, not the full
                    // path.
                    Clipboard.SetText(Path.GetDirectoryName(Filename)!);
                    break;

                case DialogResult.Retry:
                    ShowInExplorer();
                    break;
            }
        }

        /// <summary>
        /// Pushes the container's cells into SheetData and saves worksheet and workbook; returns
        /// false when read-only, when no document is open, or after reporting a failure.
        /// </summary>
        bool ISpreadsheet.Save()
        {
            if (!ReadOnly)
            {
                if (spreadsheetDocument is not null)
                {
                    try
                    {
                        // read/write already open
                        SheetData? sheetData = worksheet.GetFirstChild<SheetData>();
                        // The worksheet is written only after the cell container has been copied
                        // into SheetData, because cell changes exist only in the container until
                        // then.
                        cellContainer.PushInto(sheetData);

                        worksheet.Save();

                        spreadsheetDocument.WorkbookPart!.Workbook.Save();

                        return true;
                    }
                    catch (Exception e)
                    {
                        PRIVARAApplication.Message(string.Format(PRIVARARes.FileCannotBeSaved, Filename), e);
                    }
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Returns the workbook stylesheet, creating the styles part and any missing collection
        /// with one default entry, so index 0 is valid for fonts, borders, cell style formats and
        /// cell formats, and fills start with two default entries.
        /// </summary>
        private Stylesheet GetStyleSheet()
        {
            bool hasChanged = false;
            Stylesheet styleSheet;

            // WorkbookStylesPart und Stylesheet vorbereiten.
            WorkbookStylesPart? stylesheetPart = spreadsheetDocument.WorkbookPart!.WorkbookStylesPart;
            if (stylesheetPart is null)
            {
                // no workbook part, create a blank stylesheets.xml
                stylesheetPart = spreadsheetDocument.WorkbookPart.AddNewPart<WorkbookStylesPart>();
                styleSheet = new Stylesheet();
                stylesheetPart.Stylesheet = styleSheet;
                hasChanged = true;
            }
            else
            {
                // read the content of the existing stylesheets.xml
                styleSheet = stylesheetPart.Stylesheet!;
            }

            // Es gibt sicherlich Stylesheets mit ShortChild, die nicht die elementaren Dinge enthalten
            if (styleSheet.Fonts is null)
            {
                // Creating missing collections marks the stylesheet as changed, so it is saved
                // once at the end only when something was added.
                styleSheet.Fonts = new Fonts(new Font()) { Count = 1 };
                hasChanged = true;
            }

            if (styleSheet.Fills is null)
            {
                Fill fill1 = new Fill(new PatternFill() { PatternType = PatternValues.None });
                Fill fill2 = new Fill(new PatternFill() { PatternType = PatternValues.Gray125 });
                styleSheet.Fills = new Fills(fill1, fill2) { Count = 2 };
                hasChanged = true;
            }

            if (styleSheet.Borders is null)
            {
                styleSheet.Borders = new Borders(new Border()) { Count = 1 };
                hasChanged = true;
            }

            if (styleSheet.CellStyleFormats is null)
            {
                CellFormat cellFormat = new CellFormat();
                styleSheet.CellStyleFormats = new CellStyleFormats(cellFormat) { Count = 1 };
                hasChanged = true;
            }

            if (styleSheet.CellStyles is null)
            {
                //  <CellStyles Count="1">
                //    <CellStyle Name="Normal" FormatId="0" BuiltinId="0" />
                //  </CellStyles>
                CellStyle cellStyle = new CellStyle()
                {
                    Name = "Normal",
                    FormatId = 0,
                    BuiltinId = 0
                };
                styleSheet.CellStyles = new CellStyles(cellStyle) { Count = 1 };
                hasChanged = true;
            }

            if (styleSheet.DifferentialFormats is null)
            {
                styleSheet.DifferentialFormats = new DifferentialFormats() { Count = 0 };
                hasChanged = true;
            }

            if (styleSheet.TableStyles is null)
            {
                styleSheet.TableStyles = new TableStyles()
                {
                    Count = 0,
                    DefaultTableStyle = "TableStyleMedium9",
                    DefaultPivotStyle = "PivotStyleLight16"
                };
                hasChanged = true;
            }

            if (styleSheet.CellFormats is null)
            {
                styleSheet.CellFormats = new CellFormats(new CellFormat()) { Count = 1 };
                hasChanged = true;
            }

            // Only runs if CellStyleFormats is still null; the same check above has already filled
            // it in normal runs.
            if (styleSheet.CellStyleFormats is null)
            {
                styleSheet.CellStyleFormats = new CellStyleFormats() { Count = 1 };
                styleSheet.CellStyleFormats.Append(new CellFormat());
                hasChanged = true;
            }

            if (hasChanged)
            {
                styleSheet.Save();
            }

            return styleSheet;
        }

        /// <summary>
        /// Ermittelt auf Basis der <see cref="DataGridView.Columns"/> und <see cref="DataGridViewColumn.DisplayIndex"/> die Reihenfolge.
        /// </summary>
        private static void DetermineColumnOrder(ref Span<int> columnOrder, DataGridView dataGridView)
        {
            int columnCount = dataGridView.ColumnCount;
            List<int> columns = new List<int>(columnCount);
            for (int i = 0; i < columnCount; i++)
            {
                // One slot per display position, -1 meaning no visible column shows there.
                columns.Add(-1);
            }

            for (int i = 0; i < dataGridView.ColumnCount; i++)
            {
                if (dataGridView.Columns[i].Visible && dataGridView.Columns[i].DisplayIndex >= 0)
                {
                    // E.g. three columns with column 0 hidden, column 1 at DisplayIndex 2 and
                    // column 2 at DisplayIndex 1 give [-1, 2, 1], which becomes [2, 1] below.
                    columns[dataGridView.Columns[i].DisplayIndex] = i;
                }
            }

            // Dropping the empty slots closes gaps left by hidden columns.
            columns.RemoveAll(x => x == -1);

            columnCount = columns.Count;
            columnOrder = columnOrder.Slice(0, columnCount);
            for (int i = 0; i < columnCount; i++)
            {
                columnOrder[i] = columns[i];
            }
        }

        /// <summary>
        /// Looks a cell up directly in the worksheet's SheetData by row index and by the reference
        /// string from CellReference.Get, bypassing the cell container; returns null when the row
        /// or cell is missing.
        /// </summary>
        private Cell? GetCell(int row, int column)
        {
            uint urow = (uint)row;
            Row? rowObj = worksheet.GetFirstChild<SheetData>()!.Elements<Row>().FirstOrDefault(r => r.RowIndex! == urow);
            if (rowObj is null)
            {
                return null;
            }

            string cellReference = CellReference.Get(column, row);
            Cell? cell = rowObj.Elements<Cell>().FirstOrDefault(c => c.CellReference! == cellReference);
            return cell;
        }

        /// <summary>
        /// Turns a cell into a .NET value: null for no cell or blank text, int or double for
        /// numeric cells, bool for boolean cells and a trimmed string for the rest, with
        /// shared-string indices resolved first.
        /// </summary>
        private object? GetValue(Cell? cell)
        {
            string? text = cell?.CellValue?.Text ?? cell?.InnerText; // a formula cell holds its formula and its value
            if (cell is null || string.IsNullOrWhiteSpace(text))
            {
                return null;
            }

            // A cell without a data type is treated as a number; text that fits an int, such as
            // "42", returns an int, and anything else, such as "4.5", goes to Parser.ParseDouble.
            if (cell.DataType is null || cell.DataType! == CellValues.Number)
            {
                if (int.TryParse(text, out int result))
                {
                    return result;
                }
                else
                {
                    return Parser.ParseDouble(text, true, true);
                }
            }

            if (cell.DataType! == CellValues.Boolean)
            {
                // Boolean cells hold "1" or "0", so every text except "0" reads as true.
                return text != "0";
            }

            string? value;
            if (cell.DataType! == CellValues.SharedString)
            {
                // A shared-string cell holds an index into the shared-string table, which is
                // resolved here before decoding.
                value = stringTableContainer.Get(text);
            }
            else
            {
                value = text;
            }

            // Strings are decoded from the _xHHHH_ escape form before Tools.Trim.
            return Tools.Trim(Replace_x(value));
        }

        /// <summary>
        /// Replaces every _xHHHH_ token with the one character it encodes, e.g. "a_x0041_b" becomes
        /// "aAb"; a null or empty input gives an empty string and a string without a token is
        /// returned unchanged.
        /// </summary>
        private static string Replace_x(string? excelString)
        {
            if (string.IsNullOrEmpty(excelString))
            {
                return string.Empty;
            }

            ReadOnlySpan<char> source = excelString.AsSpan();
            int pos = Find_x(source, out char replacementChar);
            if (pos < 0)
            {
                return excelString;
            }

            // Each 7-character token becomes a single character, so the result never grows longer
            // than the source and a buffer of source length is enough.
            Span<char> replaced = stackalloc char[source.Length];
            int destOffset = 0;
            do
            {
                source.Slice(0, pos).CopyTo(replaced.Slice(destOffset));
                // Moves past the whole 7-character token, so the next search starts right after
                // it.
                source = source.Slice(pos + 7);
                destOffset += pos;
                replaced[destOffset++] = replacementChar;
                pos = Find_x(source, out replacementChar);
            }
            while (pos != -1);

            // Copies whatever follows the last token.
            source.CopyTo(replaced.Slice(destOffset));
            destOffset += source.Length;
            return replaced.Slice(0, destOffset).ToString();
        }

        /// <summary>
        /// Returns the position of the first 7-character token that starts with "_x" and ends with
        /// "_", together with the character built from its four hex digits, or -1 and '\0' when
        /// there is none.
        /// </summary>
        private static int Find_x(ReadOnlySpan<char> s, out char replacementChar)
        {
            // The bound s.Length - 6 keeps s[i + 6] inside the span, so spans shorter than 7
            // characters are never searched.
            for (int i = 0; i < s.Length - 6; i++)
            {
                if (s[i] == '_' && s[i + 1] == 'x' && s[i + 6] == '_')
                {
                    int codePoint = 0;
                    for (int j = 2; j < 6; j++)
                    {
                        if (!CharHelper.IsHexDigit(s[i + j], out int nextDigit))
                        {
                            break;
                        }

                        // Each hex digit shifts the value left by four bits, e.g. "0041" builds
                        // 0x41.
                        codePoint <<= 4;
                        codePoint |= nextDigit;
                    }

                    replacementChar = (char)codePoint;
                    return i;
                }
            }

            replacementChar = '\0';
            return -1;
        }

        /// <summary>
        /// Stores a value as a typed cell: IContent values by their content type, plain values by
        /// their TypeCode; null and null content clear type and value, and anything unmatched is
        /// stored as a shared string.
        /// </summary>
        private void SetValue(Cell cell, object? obj)
        {
            if (obj is null)
            {
                cell.DataType = null;
                cell.CellValue = null;
                return;
            }

            if (obj is IContent content)
            {
                if (content.IsNull)
                {
                    cell.DataType = null;
                    cell.CellValue = null;
                    return;
                }
                else
                {
                    switch (content.ContentType)
                    {
                        case PRIVARA.Databases.ContentType.Boolean:
                            cell.DataType = CellValues.Boolean;
                            cell.CellValue = new CellValue((bool)content.ExcelValue() ? 1 : 0); // a cell of type b holds 1 or 0
                            break;

                        case PRIVARA.Databases.ContentType.Int:
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue((int)content.ExcelValue());
                            break;

                        case PRIVARA.Databases.ContentType.AutoIndex:
                            // AutoIndex values that fit an int are stored as numbers; larger ones
                            // and non-ContentLong contents are stored as text.
                            if (content is ContentLong clong && clong.Value >= int.MinValue && clong.Value <= int.MaxValue)
                            {
                                cell.DataType = CellValues.Number;
                                cell.CellValue = new CellValue(Convert.ToInt32(clong.Value));
                            }
                            else
                            {
                                SetStringValue(cell, content.ExcelValue().ToString()!);
                            }

                            break;

                        case PRIVARA.Databases.ContentType.Hash:
                            SetStringValue(cell, content.ExcelValue().ToString()!);
                            break;

                        case PRIVARA.Databases.ContentType.Double:
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue((double)content.ExcelValue());
                            break;

                        case PRIVARA.Databases.ContentType.Date:
                            cell.DataType = CellValues.Number;
                            // Dates are written as an int from ExcelValue and date-times as a
                            // double, so the number format set by Export decides how they look.
                            cell.CellValue = new CellValue((int)content.ExcelValue());
                            break;

                        case PRIVARA.Databases.ContentType.DateTime:
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue((double)content.ExcelValue());
                            break;

                        default:
                            SetStringValue(cell, content.ExcelValue().ToString()!);
                            break;
                    }
                }
            }
            else
            {
                switch (Type.GetTypeCode(obj.GetType()))
                {
                    case TypeCode.SByte:
                    case TypeCode.Byte:
                    case TypeCode.Int16:
                    case TypeCode.UInt16:
                    case TypeCode.Int32:
                    case TypeCode.UInt32:
                        // Enum values share their TypeCode with their underlying integer type and
                        // are checked first so they are written by name, not by number.
                        if (obj is Enum)
                        {
                            SetStringValue(cell, obj.ToString()!);
                        }
                        else
                        {
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue(Convert.ToInt32(obj));
                        }

                        break;

                    case TypeCode.Int64:
                    case TypeCode.UInt64:
                        // A ulong above long.MaxValue cannot go through Convert.ToInt64, so it is
                        // written straight as hex text.
                        if (obj is ulong uv && uv > long.MaxValue)
                        {
                            SetStringValue(cell, uv.ToString("X"));
                            break;
                        }

                        long lv = Convert.ToInt64(obj);
                        // Values outside the int range become hex text, e.g. 5000000000 is written
                        // as "12A05F200", while values within the range stay numbers.
                        if (lv > int.MaxValue || lv < int.MinValue)
                        {
                            // no integer! (so pass as string format "ffffffffffffffff" for hex presentation)
                            SetStringValue(cell, lv.ToString("X"));
                        }
                        else
                        {
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue(Convert.ToInt32(lv));
                        }

                        break;

                    case TypeCode.Single:
                    case TypeCode.Double:
                    case TypeCode.Decimal:
                        // NaN is stored as the text "NaN", since a numeric cell cannot hold it.
                        if (double.IsNaN(Convert.ToDouble(obj)))
                        {
                            SetStringValue(cell, "NaN");
                        }
                        else
                        {
                            cell.DataType = CellValues.Number;
                            cell.CellValue = new CellValue(Convert.ToDouble(obj));
                        }

                        break;

                    case TypeCode.DateTime:
                        cell.DataType = CellValues.Number;
                        // DateTime values become OLE Automation serial numbers, the form Excel
                        // uses for dates, with the time of day as the fraction, e.g. noon adds
                        // 0.5.
                        cell.CellValue = new CellValue(((DateTime)obj).ToOADate());
                        break;

                    case TypeCode.Boolean:
                        cell.DataType = CellValues.Boolean;
                        cell.CellValue = new CellValue((bool)obj ? 1 : 0);
                        break;

                    default:
                        SetStringValue(cell, obj.ToString()!);
                        break;
                }
            }
        }

        /// <summary>
        /// Stores text through the shared-string table and writes the returned index as the cell
        /// value; null or empty text clears the cell, so an empty string never gets a table entry.
        /// </summary>
        private void SetStringValue(Cell cell, string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                cell.DataType = null;
                cell.CellValue = null;
            }
            else
            {
                cell.DataType = CellValues.SharedString;
                cell.CellValue = new CellValue(stringTableContainer.Add(value).ToString());
            }
        }

        /// <summary>
        /// Turns a missing attribute into -1, which the callers treat as no style, font or indent.
        /// </summary>
        private static int GetInt(UInt32Value value)
        {
            return (int?)value?.Value ?? -1;
        }

        // a copy of the cell's CellFormat to change, or a new one for a cell without style
        private static CellFormat CopyOfCellFormat(Stylesheet stylesheet, Cell cell)
        {
            int index = GetInt(cell.StyleIndex!);
            if (index < 0)
            {
                return new CellFormat();
            }

            // The style index is used as a position in CellFormats, matching the order in which
            // GetCellFormatIndex returns indices.
            return stylesheet.CellFormats!.ElementAt(index).Clone() as CellFormat ?? throw new CloneNotSupportedException();
        }

        // Index des CellFormat ermitteln, ggf. anhängen; stylesheet.Save() muss aufgerufen werden.
        private static uint GetCellFormatIndex(Stylesheet stylesheet, CellFormat format)
        {
            uint index = 0;
            IEqualityComparer<CellFormat> comparer = OpenXmlElementComparers.Default;
            foreach (CellFormat e in stylesheet.CellFormats!.Elements<CellFormat>())
            {
                if (comparer.Equals(e, format))
                {
                    return index;
                }

                index += 1;
            }

            stylesheet.CellFormats.Append(format);
            stylesheet.CellFormats.Count = (uint)stylesheet.CellFormats.ChildElements.Count;
            return index;
        }

        /// <summary>
        /// Returns the position of an equal font, or appends the font and returns its new position
        /// while updating Count.
        /// </summary>
        private static uint GetFontIndex(Fonts fonts, Font font)
        {
            uint index = 0;
            IEqualityComparer<Font> comparer = OpenXmlElementComparers.Default;
            foreach (Font e in fonts.Elements<Font>())
            {
                if (comparer.Equals(e, font))
                {
                    return index;
                }

                index += 1;
            }

            fonts.Append(font);
            fonts.Count = (uint)fonts.ChildElements.Count;
            return index;
        }

        /// <summary>
        /// Returns the position of an equal fill, or appends the fill and returns its new position
        /// while updating Count.
        /// </summary>
        private static uint GetFillIndex(Fills fills, Fill fill)
        {
            uint index = 0;
            IEqualityComparer<Fill> comparer = OpenXmlElementComparers.Default;
            foreach (Fill e in fills.Elements<Fill>())
            {
                if (comparer.Equals(e, fill))
                {
                    return index;
                }

                index += 1;
            }

            fills.Append(fill);
            fills.Count = (uint)fills.ChildElements.Count;
            return index;
        }

        /// <summary>
        /// Returns the id of an existing numbering format with the same code, or appends one with a
        /// new id; with no custom formats the first id is 164 (163 + 1).
        /// </summary>
        private static uint GetNumberFormatIndex(NumberingFormats numberingFormats, string formatString)
        {
            uint maxId = 163;
            foreach (var element in numberingFormats)
            {
                var numberingFormat = (NumberingFormat)element;
                if ((string?)numberingFormat.FormatCode == formatString)
                {
                    return numberingFormat.NumberFormatId!;
                }
                else if (numberingFormat.NumberFormatId! > maxId)
                {
                    maxId = numberingFormat.NumberFormatId! + 1;
                }
            }

            maxId++;
            numberingFormats.Append(new NumberingFormat()
            {
                FormatCode = formatString,
                NumberFormatId = maxId
            });
            return maxId;
        }

        /// <summary>
        /// Gives one cell the number format, keeping the rest of its CellFormat; a cell without a
        /// style gets a fresh format that is also right-aligned, and a null cell is skipped.
        /// </summary>
        private static void SetFormat(Stylesheet stylesheet, Cell? cell, string? formatString)
        {
            if (cell is null)
            {
                return;
            }

            CellFormat cellFormat;
            int index = GetInt(cell.StyleIndex!);
            if (index < 0)
            {
                cellFormat = new CellFormat()
                {
                    Alignment = new Alignment()
                    {
                        Horizontal = HorizontalAlignmentValues.Right
                    }
                };
            }
            else
            {
                cellFormat = stylesheet.CellFormats!.ElementAt(index).Clone() as CellFormat ?? throw new CloneNotSupportedException();
            }

            // The NumberingFormats collection is created on first use, since GetStyleSheet does
            // not create it.
            stylesheet.NumberingFormats ??= new NumberingFormats();
            uint formatId = GetNumberFormatIndex(stylesheet.NumberingFormats, formatString!);
            cellFormat.NumberFormatId = formatId;
            // The caller saves the stylesheet after all cells of its area are done, so this only
            // changes the in-memory tree.
            cell.StyleIndex = GetCellFormatIndex(stylesheet, cellFormat);
        }
    }
}
