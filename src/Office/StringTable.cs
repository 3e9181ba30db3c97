/*
 * Wraps a workbook's shared string table so that cell values can be turned from index to text and
 * from text to index. The constructor uses the existing part, creates one when the package is not
 * read-only, and otherwise works on a detached empty table. It then loads every item into an
 * ordered list and a text-to-index map. Add reuses a known index or appends the text to the table
 * and saves it.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Linq;
using System.Collections.Generic;

namespace PRIVARA.Office
{
    /// <summary>
    /// The shared string table uses indexes into the string table in the XML.
    /// This wrapper makes it easier to build and query the underlying format.
    /// </summary>
    internal sealed class StringTableContainer
    {
        internal SharedStringTable SharedStringTable { get; }
        /// <summary>
        /// Maps text to the index of its first occurrence, so duplicates in the file keep the
        /// lowest index.
        /// </summary>
        private readonly Dictionary<string, int> dict;
        /// <summary>
        /// Every item in file order, so a position here equals the index stored in a cell.
        /// </summary>
        private readonly List<string> list;
        
        internal StringTableContainer(WorkbookPart workbookPart)
        {
            SharedStringTablePart sharedStringTablePart = workbookPart.GetPartsOfType<SharedStringTablePart>().FirstOrDefault();
            if (null == sharedStringTablePart && workbookPart.OpenXmlPackage.FileOpenAccess != System.IO.FileAccess.Read)
            {
                sharedStringTablePart = workbookPart.AddNewPart<SharedStringTablePart>();
                sharedStringTablePart.SharedStringTable = new SharedStringTable();
            }
            this.SharedStringTable = sharedStringTablePart?.SharedStringTable ?? new SharedStringTable(); // reading needs no part
            this.dict = new Dictionary<string, int>();
            this.list = new List<string>();
            // Build the lookup and reverse lookup tables.
            foreach (SharedStringItem item in this.SharedStringTable.Elements<SharedStringItem>())
            {
                if (!this.dict.ContainsKey(item.InnerText))
                {
                    this.dict.Add(item.InnerText, this.list.Count);
                }
                this.list.Add(item.InnerText);
            }
        }

        /// <summary>
        /// Non-numeric, negative or out-of-range indexes give an empty string; for items a, b, a,
        /// Get("2") gives a.
        /// </summary>
        internal string Get(string indexAsString)
        {
            int idx;
            if (int.TryParse(indexAsString, out idx))
            {
                if (idx < 0)
                {
                    return string.Empty;
                }

                if (idx < list.Count)
                {
                    return list[idx];
                }
            }
            return string.Empty;
        }
        internal int Add(string s)
        {
            
            if (dict.TryGetValue(s, out var idx))
            {
                return idx;
            }

            // New text gets the next index: with items a, b, a, Add("c") returns 3, while Add("a")
            // would return 0.
            idx = this.list.Count;
            this.dict.Add(s, idx);
            this.list.Add(s);
            this.SharedStringTable.AppendChild(new SharedStringItem(new Text(s)));
            this.SharedStringTable.Save();
            return idx;
        }
    }
}
