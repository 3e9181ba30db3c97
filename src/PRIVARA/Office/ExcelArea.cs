/*
 * Describes a rectangle of cells by its top-left CellReference plus row and column offsets, where
 * a single cell has offsets of zero. It enumerates its cells row by row. It also parses and
 * formats references like "B2:D5", slices out single rows or columns, intersects two areas and
 * converts letter-digit names to numbers. Validity depends only on the top-left cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using PRIVARA.Core;

namespace PRIVARA.Office
{
    internal readonly struct ExcelArea : IEnumerable<CellReference>
    {
        private readonly CellReference firstCell;
        private readonly int columns;
        /// <summary>
        /// Offsets are the extent minus one, so Rows and Columns add 1. Example: "B2:D5" stores
        /// rows 3 and columns 2, giving 4 rows, 3 columns and LastColumn 4.
        /// </summary>
        private readonly int rows;
        internal CellReference FirstCell { get => firstCell; }
        internal int Columns { get => columns + 1; }
        internal int Rows { get => rows + 1; }
        internal bool IsValid { get => firstCell.IsValid; }
        internal bool IsCell { get => firstCell.IsValid && rows == 0 && columns == 0; }
        internal int FirstColumn { get => firstCell.Column; }
        internal int LastColumn { get => firstCell.Column + columns; }
        internal int FirstRow { get => firstCell.Row; }
        internal int LastRow { get => firstCell.Row + rows; }

        public ExcelArea()
        {
            firstCell = new CellReference();
            rows = columns = 0;
        }

        /// <summary>
        /// Offsets are the second cell minus the first; more than one ':' yields the default,
        /// invalid area.
        /// </summary>
        internal ExcelArea(string s)
        {
            string[] parts = Tools.RemoveChar(s.AsSpan(), '$').Split(':');
            switch (parts.Length)
            {
                case 1:
                    firstCell = new CellReference(parts[0]);
                    rows = columns = 0;
                    break;
                case 2:
                    firstCell = new CellReference(parts[0]);
                    CellReference secondCell = new CellReference(parts[1]);
                    rows = secondCell.Row - firstCell.Row;
                    columns = secondCell.Column - firstCell.Column;
                    break;
                default:
                    firstCell = new CellReference();
                    rows = columns = 0;
                    break;
            }
        }

        internal ExcelArea(int col, int row)
        {
            firstCell = new CellReference(col, row);
            rows = columns = 0;
        }

        /// <summary>
        /// Takes the column before the row for each corner. Reversed corners clamp to zero offsets,
        /// so (3, 5, 1, 2) gives just C5.
        /// </summary>
        internal ExcelArea(int col1, int row1, int col2, int row2)
        {
            firstCell = new CellReference(col1, row1);
            rows = Math.Max(0, row2 - row1);
            columns = Math.Max(0, col2 - col1);
        }

        /// <summary>
        /// A count of 0 gives an offset of −1, so enumeration yields no cells.
        /// </summary>
        internal ExcelArea(CellReference cellReference, int columnCount, int rowCount)
        {
            firstCell = cellReference;
            columns = columnCount - 1;
            rows = rowCount - 1;
        }

        /// <summary>
        /// Rows are the outer loop and columns the inner: B2:C3 yields B2, C2, B3, C3.
        /// </summary>
        public IEnumerator<CellReference> GetEnumerator()
        {
            for (int r = 0; r <= rows; r++)
                for (int c = 0; c <= columns; c++)
                    yield return new CellReference(FirstCell.Column + c, FirstCell.Row + r);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// The offset is zero-based from the first column, and the slice keeps the full height: for
        /// B2:D5, Column(1) is C2:C5 and Row(0) is B2:D2.
        /// </summary>
        internal ExcelArea Column(int col)
        {
            return new ExcelArea(new CellReference(firstCell.Column + col, firstCell.Row), 1, rows + 1);
        }

        internal ExcelArea Row(int row)
        {
            return new ExcelArea(new CellReference(firstCell.Column, firstCell.Row + row), columns + 1, 1);
        }

        public override string ToString()
        {
            if (!IsValid)
                return "";
            if (rows == 0 && columns == 0)
                return firstCell.ToString();
            return firstCell.ToString() + ":" + new CellReference(LastColumn, LastRow).ToString();
        }

        /// <summary>
        /// The overlap runs from the larger first corner to the smaller last corner: B2:D5 with
        /// C4:F9 gives C4:D5. No overlap returns the default, invalid area.
        /// </summary>
        internal static ExcelArea Intersection(ExcelArea area1, ExcelArea area2)
        {
            int tmpC1 = Math.Max(area1.firstCell.Column, area2.firstCell.Column);
            int tmpR1 = Math.Max(area1.firstCell.Row, area2.firstCell.Row);
            int tmpC2 = Math.Min(area1.LastColumn, area2.LastColumn);
            int tmpR2 = Math.Min(area1.LastRow, area2.LastRow);
            if (tmpC2 < tmpC1 || tmpR2 < tmpR1)
                return new ExcelArea();
            return new ExcelArea(tmpC1, tmpR1, tmpC2, tmpR2);
        }

        /// <summary>
        /// Returns (column, row): the local named row accumulates the letters and col indexes past
        /// them. Example: "ab12" becomes "AB12", giving (28, 12). A remainder that is not a number
        /// makes int.Parse throw.
        /// </summary>
        internal static Tuple<int, int> CellToInt(string cellName)
        {
            int col = 0;
            int row = 0;
            cellName = cellName.ToUpper(CultureInfo.InvariantCulture).Trim();
            while (char.IsLetter(cellName, col))
            {
                row *= 26;
                row += (cellName[col] - 64);
                col++;
            }
            int resultRow = int.Parse(cellName.Substring(col));
            return new Tuple<int, int>(row, resultRow);
        }

        /// <summary>
        /// Any non-letter makes the result 0, e.g. "A1"; "AB" gives 28.
        /// </summary>
        internal static int ColumnToInt(string columnName)
        {
            int columnNumber = 0;
            columnName = columnName.ToUpper(CultureInfo.InvariantCulture).Trim();
            for (int i = 0; i < columnName.Length; i++)
            {
                if (!char.IsLetter(columnName, i))
                    return 0;
                columnNumber *= 26;
                columnNumber += (columnName[i] - 64);
            }
            return columnNumber;
        }
    }
}
