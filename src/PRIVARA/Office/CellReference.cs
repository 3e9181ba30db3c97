/*
 * Represents one cell position as a one-based column and row. It parses and formats A1-style
 * references and orders positions row by row. The default value, row 0 and column 0, is invalid
 * and formats as an empty string. IsValid also rejects anything past the sheet limits of 1,048,576
 * rows and 16,384 columns.
 */
using System;

namespace PRIVARA.Office
{
    internal readonly struct CellReference
    {
        /// <summary>
        /// Index 0 holds 'Z' so that a remainder of 0 in ColumnToString maps to Z; indexes 1 to 26
        /// are A to Z.
        /// </summary>
        private const string LETTERS = "ZABCDEFGHIJKLMNOPQRSTUVWXYZ";

        internal const int MAX_EXCEL_ROW = 1024 * 1024;
        internal const int MAX_EXCEL_COL = 16 * 1024;

        private readonly int row;
        private readonly int col;
        internal int Row { get => row; }
        internal int Column { get => col; }
        internal bool IsValid { get => row > 0 && col > 0 && row <= MAX_EXCEL_ROW && col <= MAX_EXCEL_COL; }

        public CellReference()
        {
            row = col = 0;
        }

        /// <summary>
        /// Letters of either case build the column in base 26 with A as 1, digits build the row,
        /// and '$' or any lower character is skipped. Example: "$AB$12" gives column 1 × 26 + 2 =
        /// 28 and row 12. A letter after a nonzero row throws, as does any other character above
        /// '$'.
        /// </summary>
        internal CellReference(string s)
        {
            col = 0;
            row = 0;
            foreach (char c in s)
            {
                if (c >= 'A' && c <= 'Z')
                {
                    if (row != 0)
                        throw new ArgumentException("Letter occured after digit in Excel cell reference.");
                    col *= 26;
                    col += (c - 64);
                }
                else if (c >= '0' && c <= '9')
                {
                    row = 10 * row + (c - '0');
                }
                else if (c >= 'a' && c <= 'z')
                {
                    if (row != 0)
                        throw new ArgumentException("Lettor occured after digit in Excel cell reference.");
                    col *= 26;
                    col += c - 96;
                }
                else if (c > '$')
                    throw new ArgumentException("Invalid character for Excel cell reference.");
            }
        }

        internal CellReference(int col, int row)
        {
            this.row = row;
            this.col = col;
        }

        internal static string Get(int col, int row)
        {
            return new CellReference(col, row).ToString();
        }

        public override string ToString()
        {
            if (row == 0)
                return string.Empty;
            return ColumnToString(col) + row.ToString();
        }

        public override bool Equals(object obj)
        {
            if (obj is not CellReference)
                return false;
            CellReference cellReference = (CellReference)obj;
            return row == cellReference.row && col == cellReference.col;
        }

        /// <summary>
        /// Column and row take different weights so swapped coordinates usually differ: (1, 2)
        /// hashes to 23745 and (2, 1) to 23733.
        /// </summary>
        public override int GetHashCode()
        {
            return 7907 * col + 7919 * row;
        }

        public static bool operator ==(CellReference a, CellReference b)
        {
            return a.row == b.row && a.col == b.col;
        }

        public static bool operator !=(CellReference a, CellReference b)
        {
            return a.row != b.row || a.col != b.col;
        }

        /// <summary>
        /// Orders by row first, then column, matching ExcelArea's enumeration, so B1 &lt; A2.
        /// </summary>
        public static bool operator <(CellReference a, CellReference b)
        {
            if (a.row < b.row)
                return true;
            if (a.row > b.row)
                return false;
            if (a.col < b.col)
                return true;
            return false;
        }

        public static bool operator <=(CellReference a, CellReference b)
        {
            if (a.row < b.row)
                return true;
            if (a.row > b.row)
                return false;
            if (a.col <= b.col)
                return true;
            return false;
        }

        public static bool operator >(CellReference a, CellReference b)
        {
            if (a.row < b.row)
                return false;
            if (a.row > b.row)
                return true;
            if (a.col <= b.col)
                return false;
            return true;
        }

        public static bool operator >=(CellReference a, CellReference b)
        {
            if (a.row < b.row)
                return false;
            if (a.row > b.row)
                return true;
            if (a.col < b.col)
                return false;
            return true;
        }

        /// <summary>
        /// Returns null below 1. Two-letter columns take the first letter from (col − 1) / 26 and
        /// the last from col % 26: 28 gives A and B, "AB"; 52 gives A and index 0, "AZ". Among
        /// three-letter columns, 16384 gives "XFD".
        /// </summary>
        internal static string ColumnToString(int col)
        {
            if (col < 1)
                return null;
            if (col < 27)
                return LETTERS[col].ToString();
            if (col < 703) // 26*26+26+1
                return LETTERS[(col - 1) / 26].ToString() + LETTERS[(col % 26)];
            return LETTERS[(col - 27) / 676].ToString() + LETTERS[((col - 1) / 26) % 26] + LETTERS[col % 26];
        }
    }
}
