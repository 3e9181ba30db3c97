/*
 * Holds one report tree row: slot 0 is the tree text, and the other slots hold cell contents at
 * each column's node index.
 */
using System;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    class NodeLineItem: IExpressionValueProvider
    {
        /// <summary>
        /// Not a column key; GetExpressionValue answers it with the row's tree level.
        /// </summary>
        internal static Key LevelKey = Key.New("@Level");

        IContent[] content;

        internal IContent this[int index] { get => content[index]; set => content[index] = value; }

        internal ColumnCollection ColumnCollection { get; }
        internal int Capacity => content.Length;

        internal NodeLineItem(ColumnCollection columnCollection, int capacity)
        {
            this.ColumnCollection = columnCollection;
            this.content = new IContent[capacity];
        }
        public override string ToString() => content[0].ToString();

        /// <summary>
        /// Non-tree columns copy the data line's entry at their data index into their node index
        /// slot.
        /// </summary>
        internal void FillLeaf(DataLineItem dataLineItem, int level)
        {
            content[0] = new TreeText(dataLineItem.LeafString, level);
            foreach (ReportingColumn reportingColumn in ColumnCollection)
                if (reportingColumn.ColumnType != ColumnType.TreeColumn)
                    content[reportingColumn.NodeIndex] = dataLineItem[reportingColumn.DataIndex];
        }
        /// <summary>
        /// Column keys take precedence over LevelKey; unknown keys, empty slots and a slot 0 that
        /// is not TreeText all give null.
        /// </summary>
        public object GetExpressionValue(Key key)
        {
            int i = ColumnCollection.GetNodeItemIndex(key);
            if(i >= 0)
                return content[i]?.ExpressionValue;
            else if(key.Equals(LevelKey))
            {
                if(content[0] is TreeText t)
                    return t.Level;
            }
            return null;
        }

        /// <summary>
        /// Grows to the next power of two at or above the request, keeping existing entries, and
        /// never shrinks; e.g. asking for 5 on a 4-slot row gives 8.
        /// </summary>
        internal void EnsureCapacity(int capacity)
        {
            if(content.Length < capacity)
            {
                var tmp = content;
                capacity = Tools.NextOrEqualPowerOfTwo(capacity);
                content = new IContent[capacity];
                Array.Copy(tmp, content,tmp.Length);
            }
        }
    }
}
