/*
 * Keeps the ordered list of report columns and a map from each column's key to its node field
 * index. After a reset, the first entry is the tree column. A column that arrives with node index
 * -1 gets the next value of FieldCapacity, so FieldCapacity counts the node fields handed out and
 * does not go down on removal. The dependency ordering places every column after the columns whose
 * keys it requires. Calculation uses that ordering directly, and GetColumnsToUpdate uses it to
 * find what must be recomputed after one column changes. FromXML rebuilds the collection from XML
 * child elements, and ToXML writes it back under a Columns element.
 */
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Config;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    class ColumnCollection : IEnumerable<ReportingColumn>
    {
        internal ReportingColumn this[int index] => columnList[index];
        /// <summary>
        /// Null when the first column is not a tree column.
        /// </summary>
        internal ReportingTreeColumn? ReportingTreeColumn => columnList[0] as ReportingTreeColumn;
        internal int Count => columnList.Count;
        internal int FieldCapacity { get; private set; }
        internal IReadOnlyCollection<Key> Keys => nodeLineItemIndexDictionary.Keys;

        /// <summary>
        /// Maps each key to its node field index. When two columns share a key, Add and Insert keep
        /// the first entry, while Replace overwrites it.
        /// </summary>
        private readonly Dictionary<Key, int> nodeLineItemIndexDictionary;
        private readonly List<ReportingColumn> columnList;

        internal ColumnCollection()
        {
            columnList = [];
            nodeLineItemIndexDictionary = [];
            Clear();
        }

        internal void Add(ReportingColumn column)
        {
            columnList.Add(column);
            if (column.NodeIndex == -1)
            {
                column.NodeIndex = FieldCapacity++;
            }
            nodeLineItemIndexDictionary.TryAdd(column.Key, column.NodeIndex);
        }

        internal void Replace(ReportingColumn oldColumn, ReportingColumn newColumn)
        {
            for (int i = 0; i < columnList.Count; i++)
            {
                // Every occurrence of oldColumn is replaced, not only the first.
                if (columnList[i] == oldColumn)
                {
                    if (newColumn.NodeIndex == -1)
                    {
                        newColumn.NodeIndex = FieldCapacity++;
                    }
                    nodeLineItemIndexDictionary[newColumn.Key] = newColumn.NodeIndex;
                    columnList[i] = newColumn;
                }
            }
        }

        private void Clear()
        {
            columnList.Clear();
            nodeLineItemIndexDictionary.Clear();
            // The tree column takes position 0 and node index 0, so FieldCapacity restarts at 1.
            ReportingTreeColumn treeColumn = new() { NodeIndex = 0 };
            columnList.Add(treeColumn);
            nodeLineItemIndexDictionary.Add(treeColumn.Key, 0);
            FieldCapacity = 1;
        }

        internal void SetHeaderName(string? treeName)
        {
            if (!string.IsNullOrEmpty(treeName))
            {
                ReportingTreeColumn!.SetHeaderName(treeName);
            }
        }

        internal int GetNodeItemIndex(Key key)
        {
            return nodeLineItemIndexDictionary.TryGetValue(key, out var index) ? index : -1;
        }

        internal List<ReportingColumn> GetColumnsOrderedByDependency()
        {
            List<ReportingColumn> orderedList = new(columnList.Count);
            HashSet<Key> remainingKeys = new(columnList.Count);
            HashSet<Key> orderedKeys = [];
            var requiredKeys = new HashSet<Key>[columnList.Count];
            for (int i = 0; i < columnList.Count; i++)
            {
                remainingKeys.Add(columnList[i].Key);
                // GetRequiredKeys may return null for a column that needs nothing.
                requiredKeys[i] = columnList[i].GetRequiredKeys()!;
            }
            for (int i = 0; i < columnList.Count; i++)
            {
                if (requiredKeys[i] is not null)
                {
                    // Keys that no column in the collection produces are dropped here, so only
                    // dependencies between these columns constrain the order.
                    requiredKeys[i].IntersectWith(remainingKeys);
                    if (requiredKeys[i].Count == 0) 
                    {
                        requiredKeys[i] = null!;
                    }
                }
            }
            bool changed;
            // Each pass appends every column whose requirements are all met and removes its key
            // from the other columns' sets. With columns Tree, B needing C, and C needing nothing,
            // the first pass yields Tree and C, because B is checked before C is placed. The
            // second pass yields B, giving Tree, C, B.
            do
            {
                changed = false;
                for (int j = 0; j < columnList.Count; j++)
                {
                    if (!orderedKeys.Contains(columnList[j].Key) && requiredKeys[j] is null)
                    {
                        orderedKeys.Add(columnList[j].Key);
                        orderedList.Add(columnList[j]);
                        changed = true;
                        for (int i = 0; i < requiredKeys.Length; i++)
                        {
                            if (requiredKeys[i] is not null && requiredKeys[i].Remove(columnList[j].Key) && requiredKeys[i].Count == 0)
                            {
                                requiredKeys[i] = null!;
                            }
                        }
                    }
                }
            }
            while (changed && orderedKeys.Count < remainingKeys.Count);
            // Leftover columns mean two columns need each other, or a column requires its own key.
            // A message names each key still missing, and then the columns are appended in
            // collection order.
            if (orderedKeys.Count < remainingKeys.Count)
            {
                for (int j = 0; j < columnList.Count; j++)
                {
                    if (requiredKeys[j] is not null)
                    {
                        foreach (var key in requiredKeys[j])
                        {
                            PRIVARAApplication.Message(string.Format(Properties.PRIVARARes.UnresolvedColumnDependency, columnList[j].ToString(), key.ToString()));
                        }
                    }
                    orderedList.Add(columnList[j]);
                }
            }
            return orderedList;
        }

        internal List<ReportingColumn> GetColumnsToUpdate(ReportingColumn modifiedColumn)
        {
            List<ReportingColumn> columns = [modifiedColumn];
            List<ReportingColumn> orderedList = GetColumnsOrderedByDependency();
            int i = 0;
            // Finds the modified column in dependency order, since only columns after it can
            // depend on it. If it is not found, i passes the end and only the modified column is
            // returned.
            while (i < orderedList.Count && orderedList[i] != modifiedColumn)
            {
                ++i;
            }
            ++i;
            while (i < orderedList.Count)
            {
                HashSet<Key>? keys = orderedList[i].GetRequiredKeys();
                // A column joins if it requires the key of any column already collected, which
                // makes the result transitive: if C needs B and B needs A, modifying A returns A,
                // B, C.
                if (keys is not null && columns.Exists(c => keys.Contains(c.Key)))
                {
                    columns.Add(orderedList[i]);
                }
                ++i;
            }

            return columns;
        }

        public IEnumerator<ReportingColumn> GetEnumerator()
        {
            return columnList.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal void FromXML(XmlElement element)
        {
            Clear();
            foreach (var node in element.ChildNodes)
            {
                if (node is XmlElement e)
                {
                    ReportingColumn column = ReportingColumn.CreateFrom(e);
                    Add(column);
                    nodeLineItemIndexDictionary.TryAdd(column.Key, column.NodeIndex);
                }
            }
        }

        internal void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("Columns");
            foreach (var column in columnList)
            {
                column.ToXML(xmlBuilder);
            }
            xmlBuilder.WriteCloseTag();
        }

        internal int GetIndex(ReportingColumn reportingColumn) 
        {
            return columnList.IndexOf(reportingColumn);
        }

        internal void SetVisible(bool visible)
        {
            for (int i = 0; i < columnList.Count; i++)
            {
                columnList[i].IsVisible = visible;
            }
        }

        /// <summary>
        /// Acts like a remove followed by an insert, shifting the items in between by one. For
        /// [A,B,C,D], moving 0 to 2 gives [B,C,A,D], and moving 3 to 1 gives [A,D,B,C].
        /// </summary>
        internal void MoveColumn(int fromIndex, int toIndex)
        {
            if (fromIndex < toIndex)
            {
                ReportingColumn column = columnList[fromIndex];
                for (int i = fromIndex; i < toIndex; ++i)
                {
                    columnList[i] = columnList[i + 1];
                }
                columnList[toIndex] = column;
            }
            else if (fromIndex > toIndex)
            {
                ReportingColumn column = columnList[fromIndex];
                for (int i = fromIndex; i > toIndex; --i)
                {
                    columnList[i] = columnList[i - 1];
                }
                columnList[toIndex] = column;
            }
        }

        internal void Insert(int index, ReportingColumn column)
        {
            columnList.Insert(index, column);
            // Assigns a node index the same way as Add, but at a chosen position.
            if (column.NodeIndex == -1)
            {
                column.NodeIndex = FieldCapacity++;
            }
            nodeLineItemIndexDictionary.TryAdd(column.Key, column.NodeIndex);
        }

        internal void Remove(int index)
        {
            columnList.RemoveAt(index);
        }

        internal void Remove(ReportingColumn? column)
        {
            // The tree column is never removed this way, and the key's node index entry and
            // FieldCapacity stay as they are.
            if (column is not null && column.ColumnType != ColumnType.TreeColumn)
            {
                columnList.Remove(column);
            }
        }
    }
}
