/*
 * Holds a worksheet's cells in a jagged array indexed by one-based row and column, so cells can be
 * read, written and cleared by position. The worksheet constructor sizes the array from SheetData,
 * places each Cell by its parsed reference, and then copies the first value of each merged range
 * across that range. EnsureCapacity grows the array whenever a larger position is needed. Changes
 * reach the sheet only when PushInto rebuilds SheetData from the array.
 */
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Linq;

namespace PRIVARA.Office
{
    internal class CellContainer
    {
        private int maxRow;
        private int maxCol;
        /// <summary>
        /// Row 0 is never allocated and column 0 of each row stays unused, so the array lengths are
        /// maxRow + 1 and maxCol + 1.
        /// </summary>
        private Cell[][] cellArray;

        internal int MaxRow { get => maxRow; }
        internal int MaxColumn { get => maxCol; }
        /// <summary>
        /// With nothing loaded, the far corner clamps to the first cell, so the range is just A1.
        /// </summary>
        internal ExcelArea UsedRange { get => new ExcelArea(1, 1, maxCol, maxRow); }

        internal Cell this[int row, int column]
        {
            // Positions outside the used range return null. With nothing loaded maxRow is 0, so
            // every read returns null.
            get => row > maxRow || row == 0 || column > maxCol ? null : cellArray[row][column];
            set
            {
                // Writes past the bounds grow the array first. The cell's CellReference is then
                // rewritten to match its slot, e.g. row 3, column 2 gives "B3".
                if(row > maxRow || column > maxCol)
                    EnsureCapacity(row, column);
                cellArray[row][column] = value;
                cellArray[row][column].CellReference = CellReference.Get(column, row);
            }
        }

        internal CellContainer()
        {
            maxRow = 0;
            maxCol = 0;
            cellArray = null;
        }

        internal CellContainer(Worksheet worksheet)
            : this()
        {
            SheetData sheetData = worksheet.GetFirstChild<SheetData>();
            EnsureCapacity(sheetData);
            foreach (Row row in sheetData.Elements<Row>())
            {
                foreach (Cell cell in row.Elements<Cell>())
                {
                    CellReference cellReference = new CellReference(cell.CellReference);
                    cellArray[cellReference.Row][cellReference.Column] = cell;
                }
            }
            // Each cell covered by a merge is created if missing. It gets the first cell's
            // DataType and its own CellValue copy, since one element cannot sit in two parents. If
            // the first cell is absent, every covered cell is left with no value.
            MergeCells mergedCellsContainer = worksheet.Elements<MergeCells>().FirstOrDefault();
            if(mergedCellsContainer != null)
            {
                foreach (MergeCell mergedCell in mergedCellsContainer.Cast<MergeCell>())
                {
                    ExcelArea area = new ExcelArea(mergedCell.Reference);
                    if (area.IsValid)
                    {
                        EnsureCapacity(area.LastRow, area.LastColumn);
                        Cell firstCell = cellArray[area.FirstRow][area.FirstColumn];
                        foreach (CellReference cr in area)
                        {
                            if(cellArray[cr.Row][cr.Column] == null)
                                cellArray[cr.Row][cr.Column] = new Cell() { CellReference = cr.ToString() };
                            cellArray[cr.Row][cr.Column].DataType = firstCell?.DataType;
                            cellArray[cr.Row][cr.Column].CellValue = (CellValue)firstCell?.CellValue?.CloneNode(false);
                        }
                    }
                }
            }
        }

        internal void EnsureCapacity(SheetData sheetData)
        {
            // Row bounds come from each Row's RowIndex, while column bounds must be parsed from
            // each cell's reference, e.g. "AB7" gives 28.
            int row = 0;
            int column = 0;
            foreach (Row tempRow in sheetData.Elements<Row>())
            {
                uint tempRowIndex = tempRow.RowIndex;
                row = Math.Max(row, (int)tempRowIndex);
                foreach (Cell tempCell in tempRow.Elements<Cell>())
                {
                    CellReference cr = new CellReference(tempCell.CellReference);
                    column = Math.Max(column, cr.Column);
                }
            }
            EnsureCapacity(row, column);
        }

        /// <summary>
        /// Grows only. Example: a 3 × 2 array asked for (5, 4) adds rows 4 and 5 at the old width
        /// of 3 slots, then widens all five rows to 5 slots. On an empty container, (0, 0) returns
        /// at once and leaves cellArray null.
        /// </summary>
        internal void EnsureCapacity(int row, int col)
        {
            if (row <= maxRow && col <= maxCol) 
                return;
            if (cellArray == null)
            {
                cellArray = new Cell[row + 1][];
                for (int index = 1; index <= row; index++)
                    cellArray[index] = new Cell[col + 1];
                maxRow = row;
                maxCol = col;
                return;
            }
            if (row > maxRow)
            {
                Array.Resize(ref cellArray, row + 1);
                for (int index = maxRow + 1; index <= row; index++)
                    cellArray[index] = new Cell[maxCol + 1];
                maxRow = row;
            }
            if (col <= maxCol)
                return;
            for (int index = 1; index <= maxRow; index++)
                Array.Resize(ref cellArray[index], col + 1);
            maxCol = col;
        }

        internal void ClearContent()
        {
            ClearContent(1, 1, maxRow, maxCol);
        }

        internal void ClearContent(CellReference cellReference)
        {
            // Clears from this cell to the bottom-right corner of the used range, not just the one
            // cell. From C5, that is rows 5 to maxRow and columns C to maxCol.
            ClearContent(cellReference.Row, cellReference.Column, maxRow, maxCol);
        }

        internal void ClearContent(ExcelArea excelArea)
        {
            // Only the far corner is clamped; a first cell beyond the used range leaves the loops
            // empty.
            ClearContent(excelArea.FirstRow, excelArea.FirstColumn, Math.Min(maxRow, excelArea.LastRow), Math.Min(maxCol, excelArea.LastColumn));
        }

        private void ClearContent(int firstRowIndex, int firstColumnIndex, int lastRowIndex, int lastColumnIndex)
        {
            for (int rowIndex = firstRowIndex; rowIndex <= lastRowIndex; rowIndex++)
            {
                Cell[] tempRow = cellArray[rowIndex];
                for (int colIndex = firstColumnIndex; colIndex <= lastColumnIndex; colIndex++)
                {
                    if (tempRow[colIndex] != null)
                    {
                        // Only DataType and CellValue are reset. The Cell element stays in the
                        // array with its reference and other attributes, so PushInto still writes
                        // it out.
                        tempRow[colIndex].DataType = null;
                        tempRow[colIndex].CellValue = null;
                    }
                }
            }
        }

        /// <summary>
        /// Grows left and right along the header row while neighbouring cells are non-empty, then
        /// down while the next row has any non-empty cell in that span; it never grows upward.
        /// Example: with B3 to E3 filled and A3 and F3 empty, the columns are B to E, running down
        /// to the row before one whose B to E cells are all empty.
        /// </summary>
        internal ExcelArea GetAreaForTable(CellReference cellInHeader)
        {
            if (!cellInHeader.IsValid)
                return new ExcelArea();
            int firstColumn = cellInHeader.Column;
            int lastColumn = firstColumn;
            int firstRow = cellInHeader.Row;
            int lastRow = firstRow;
            while (firstColumn > 1)
            {
                if (IsEmpty(firstRow, firstColumn - 1))
                    break;
                firstColumn--;
            }
            while (lastColumn < maxCol)
            {
                if (IsEmpty(firstRow, lastColumn + 1))
                    break;
                lastColumn++;
            }
            while (lastRow < maxRow)
            {
                if (IsRowEmpty(lastRow + 1, firstColumn, lastColumn))
                    break;
                lastRow++;
            }
            return new ExcelArea(firstColumn, firstRow, lastColumn, lastRow);
        }

        private bool IsEmpty(int row, int col)
        {
            // A cell that carries only formatting counts as empty.
            return cellArray[row][col] == null || cellArray[row][col].CellValue == null && cellArray[row][col].InlineString == null; // an inline string holds no CellValue
        }

        private bool IsRowEmpty(int row, int col1, int col2)
        {
            for (int col = col1; col <= col2; col++)
                if (!IsEmpty(row, col))
                    return false;
            return true;
        }

        internal void PushInto(SheetData sheetData)
        {
            // Every row index from 1 to maxRow is recreated, including rows with no cells, so rows
            // and cells are appended in ascending order.
            sheetData.RemoveAllChildren();
            for (int rowIndex = 1; rowIndex <= maxRow; rowIndex++)
            {
                DocumentFormat.OpenXml.Spreadsheet.Row openXmlRow = new DocumentFormat.OpenXml.Spreadsheet.Row() { RowIndex = (uint)rowIndex };
                Cell[] tmp_row = cellArray[rowIndex];
                for (int columnIndex = 1; columnIndex <= maxCol; columnIndex++)
                    if (tmp_row[columnIndex] != null)
                    {
                        // Cells loaded from the sheet are still children of the old Rows that
                        // RemoveAllChildren detached, and an element already in a tree cannot be
                        // appended to another parent.
                        tmp_row[columnIndex].Parent?.RemoveChild(tmp_row[columnIndex]);
                        openXmlRow.Append(tmp_row[columnIndex]);
                    }
                sheetData.Append(openXmlRow);
            }
        }
    }
}
