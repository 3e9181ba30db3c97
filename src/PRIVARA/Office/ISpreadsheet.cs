/*
 * Declares a disposable spreadsheet abstraction over an Open XML workbook sheet. Three members
 * open a file for reading, open it for read and write, or create it, each by filename and sheet
 * name; ReadOnly and Filename expose that state. Cells are reached through a row and column
 * indexer, areas are read into object rows, and the Export overloads write a grid view, a header
 * with rows, a 2-D array or tuples. Formatting, indenting, colours, named ranges, search,
 * clearing, column fitting, Show and Save complete the surface.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

using DocumentFormat.OpenXml.Office2010.ExcelAc;
using DocumentFormat.OpenXml.Office2013.Word;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Wordprocessing;

using PRIVARA.Core;
using PRIVARA.Properties;

namespace PRIVARA.Office
{
    internal interface ISpreadsheet : IDisposable
    {
        // ReSharper disable InconsistentNaming



        // ReSharper restore InconsistentNaming

        internal bool ReadOnly { get; }

        internal string Filename { get; }

        internal object this[int row, int column] { get; set; }

        internal void OpenForReading(string filename, string sheetName);

        internal void OpenForReadWrite(string filename, string sheetName);

        internal void CreateNew(string filename, string sheetName);

        internal List<object[]> ReadAsList(ExcelArea area);

        internal void Export(DataGridView dataGridView);

        internal void Export(string[] header, List<object[]> list);

        internal void Export(ExcelArea excelArea, object[,] data);

        /// <summary>
        /// ITuple lets each row's items be read by index whatever the tuple's arity.
        /// </summary>
        internal void Export(ExcelArea excelArea, IReadOnlyList<ITuple> data);

        internal ExcelArea GetAreaForTable(CellReference cellInHeader);

        internal void SetFormat(ExcelArea excelArea, ContentFormatter formatter);

        internal void SetFormat(ExcelArea excelArea, string formatString);

        internal void SetFormat(ExcelArea excelArea, Reporting.ReportingStyleItem style);

        internal void Indent(int row, int col, int indentLevel);

        internal void SetColors(int row, int col, string foreColor, string backColor);

        internal ExcelArea GetNamedRange(string rangeName);

        internal CellReference SearchFor(string valueToSearchFor);

        internal void ClearContent();

        internal void ClearContent(CellReference cellreference);

        internal void ClearContent(ExcelArea excelArea);

        internal void AutoFitColumns();

        internal void Show();

        /// <summary>
        /// Reports success or failure as a bool.
        /// </summary>
        internal bool Save();
    }
}
