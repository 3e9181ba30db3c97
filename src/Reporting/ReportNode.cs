/*
 * Builds a tree of report rows over ReportData.ItemList, where each node covers the half-open item
 * range [startIndex, stoppIndex) and holds its column values in a NodeLineItem. The root covers
 * all items. Expanding by a key sorts the node's slice of the item list in place by that column
 * and cuts it into runs of equal values, one aggregated child per run. Expanding without a usable
 * key makes one leaf per item. A key list repeats keyed expansion level by level. Sort and reverse
 * methods reorder only the child lists, never the data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using PRIVARA.Config;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportNode
    {
        /// <summary>
        /// Half-open item range; for a leaf it always spans exactly one item.
        /// </summary>
        internal readonly int startIndex;
        internal readonly int stoppIndex;
        /// <summary>
        /// Null both before any expansion and after Collapse; Children then returns an empty array.
        /// </summary>
        private List<ReportNode> children; // children another level further from the root
        private readonly ColumnCollection columnCollection;

        // --- INDEXERS an OUTPUT ---

        internal ReportNode Parent { get; private set; } // parent one level closer to the root. null = root node
        internal object Value { get; private set; } // content as displayed in DataGridView, should always equal this[-1].ToString()
        internal int Level { get; } // depth from root, root = 0
        internal string Text { get { if (Value != null) return Value.ToString(); return ""; } } // contet as displayed in graph
        internal int Capacity => NodeLineItem.Capacity;
        internal IReadOnlyList<ReportNode> Children => children != null ? children.AsReadOnly() : Array.Empty<ReportNode>();
        // an array of ranks NOT summed over children (except for aggregate nodes), merely the node's own value
        internal object this[int columnIndex] => columnIndex < 0 ? Value : NodeLineItem[columnIndex];
        internal bool HasChildren => children != null && children.Count > 0;
        internal bool IsLeaf { get; private set; }
        internal Key Drilldown { get; private set; }
        internal NodeLineItem NodeLineItem { get; private set; } // node content of all columns not assigned to a report tree level.

        internal static ReportNode CreateRootNode(ReportData reportData, ReportConfiguration configuration)
        {
            ColumnCollection columnCollection = configuration.ColumnCollection;
            // The root's text comes from the reporting tree column. ReportingStructure.Expand then
            // builds the lower levels.
            ReportNode root = new ReportNode(columnCollection.ReportingTreeColumn.ToString(), reportData, columnCollection, Tools.NextOrEqualPowerOfTwo(columnCollection.FieldCapacity));
            configuration.ReportingStructure.Expand(root, reportData);
            return root;
        }

        private ReportNode(string text, ReportData reportData, ColumnCollection columnCollection, int capacity)
        {
            this.columnCollection = columnCollection;
            Value = text;
            Level = 0;
            startIndex = 0;
            stoppIndex = reportData.ItemList.Count;
            Drilldown = null;
            Parent = null;
            NodeLineItem = new NodeLineItem(columnCollection, capacity);
            // Aggregation is skipped for an empty data set, and the root is then marked a leaf so
            // it cannot be expanded.
            if (stoppIndex > 0)
                Aggregate(reportData);
            children = null;
            IsLeaf = reportData.ItemList.Count == 0;
        }

        /// <summary>
        /// Group node for one run of equal key values. IsLeaf stays false so further levels can be
        /// added; Add sets Parent.
        /// </summary>
        private ReportNode(string text, int startIndex, int stoppIndex, ReportData reportData, ColumnCollection columnCollection, int capacity, int level)
        {
            this.columnCollection = columnCollection;
            Value = text;
            Level = level;
            this.startIndex = startIndex;
            this.stoppIndex = stoppIndex;
            Drilldown = null;
            Parent = null;
            children = null;
            IsLeaf = false;
            NodeLineItem = new NodeLineItem(columnCollection, capacity);
            if (stoppIndex > 0)
                Aggregate(reportData);
        }

        /// <summary>
        /// Leaf for a single item. Its line is filled from that item, and the displayed value is
        /// the line's text.
        /// </summary>
        private ReportNode(int index, ReportData reportData, ColumnCollection columnCollection, int capacity, int level)
        {
            this.columnCollection = columnCollection;
            startIndex = index;
            stoppIndex = index + 1;
            Drilldown = null;
            children = null;
            Parent = null;
            IsLeaf = true;
            Level = level;
            NodeLineItem = new NodeLineItem(columnCollection, capacity);
            NodeLineItem.FillLeaf(reportData.ItemList[startIndex], level);
            Value = NodeLineItem.ToString();
        }

        /// <summary>
        /// Shallow copy used by CloneTree: the NodeLineItem reference is shared, and children are
        /// rebuilt by the caller.
        /// </summary>
        private ReportNode(ReportNode other)
        {
            columnCollection = other.columnCollection;
            startIndex = other.startIndex;
            stoppIndex = other.stoppIndex;
            Drilldown = other.Drilldown;
            children = null;
            Parent = null;
            IsLeaf = other.IsLeaf;
            NodeLineItem = other.NodeLineItem;
            Value = other.Value;
            Level = other.Level;
        }

        /// <summary>
        /// Creates a copy of this node and its entire subtree. The copy has no parent (null);
        /// the node line items are shared with the original.
        /// </summary>
        internal ReportNode CloneTree()
        {
            ReportNode clone = new ReportNode(this);
            if (HasChildren)
            {
                // Each cloned child is attached through Add, so parent links point into the new
                // tree, not the original.
                clone.children = new List<ReportNode>(children.Count);
                foreach (ReportNode child in children)
                    clone.Add(child.CloneTree());
            }
            return clone;
        }

        /// <summary>
        /// Parent first gives pre-order, with each node before its descendants. Otherwise
        /// post-order, with each node after them.
        /// </summary>
        internal List<ReportNode> ToList(bool parentFirst)
        {
            List<ReportNode> list = new List<ReportNode>();
            if (parentFirst)
                ToListParentFirst(list);
            else
                ToListParentLast(list);
            return list;
        }

        private void ToListParentFirst(List<ReportNode> list)
        {
            list.Add(this);
            foreach (ReportNode child in Children)
                child.ToListParentFirst(list);
        }

        private void ToListParentLast(List<ReportNode> list)
        {
            foreach (ReportNode child in Children)
                child.ToListParentLast(list);
            list.Add(this);
        }

        /// <summary>
        /// Columns are visited in dependency order so that derived columns find their inputs
        /// already computed for this node.
        /// </summary>
        internal void Aggregate(ReportData data)
        {
            // when data is populated the node line must be updated.
            foreach (ReportingColumn reportingColumn in NodeLineItem.ColumnCollection.GetColumnsOrderedByDependency())
                reportingColumn.Aggregate(this, data);
        }

        internal void AggregateByParent(ReportData data)
        {
            // Runs on the parent after its children exist. Only columns implementing
            // IAggregateByParent with a non-negative DataIndex take part.
            foreach (ReportingColumn reportingColumn in NodeLineItem.ColumnCollection.GetColumnsOrderedByDependency())
                if (reportingColumn is IAggregateByParent aggregateByParent && reportingColumn.DataIndex >= 0)
                    aggregateByParent.AggregateByParent(this, data); // can have dependencies directly, not via GetValue
        }

        internal void EnsureCapacity(int capacity)
        {
            // Capacity only grows. Recursion stops at any node that already has enough, and its
            // subtree is not visited.
            if (capacity > NodeLineItem.Capacity)
            {
                NodeLineItem.EnsureCapacity(capacity);
                foreach (ReportNode child in Children)
                    child.EnsureCapacity(capacity);
            }
        }

        internal void SetText(string text)
        {
            Value = text;
        }

        /// <summary>
        /// Drops the child nodes but keeps Drilldown.
        /// </summary>
        internal void Collapse()
        {
            if (children != null)
                children.Clear();
            children = null;
        }

        public void Expand(ReportData data)
        {
            // when the node is expanded a new tree level is added to the reporting structure, read from data.
            if (IsLeaf)
                return;
            // One leaf per item in the range, each one level deeper; Drilldown is cleared since no
            // key column defines this level.
            children = new List<ReportNode>(stoppIndex - startIndex);
            Drilldown = null;
            for (int index = startIndex; index < stoppIndex; index++)
                Add(new ReportNode(index, data, columnCollection, Capacity, Level + 1));
        }

        public void Expand(List<ReportNode> children, Key relatedKey)
        {
            // this is called when an Undo operation is run, it's a stub that defines the new tree level relative to the node from a saved state.
            this.children = new List<ReportNode>(children);
            Drilldown = relatedKey;
        }

        public void Expand(Key key, ReportData data)
        {
            // when the node is by key it will get its children from a specified data column, which is a reporting part
            if (IsLeaf)
                return;
            // A null key or a key with no data column falls back to one leaf per item.
            if (key is null)
            {
                Expand(data);
                return;
            }
            int keyIndex = data.GetDataIndex(key);
            if (keyIndex < 0)
            {
                Expand(data);
                return;
            }
            children = new List<ReportNode>();
            Drilldown = key;

            List<DataLineItem> reportData = data.ItemList; // sort is needed and now we want to change the actual order of data.ItemList
            // The stable sort touches only this node's slice, so ranges owned by other nodes keep
            // covering the same items, while items with equal keys keep their previous relative
            // order.
            SpanSort.StableSort(CollectionsMarshal.AsSpan(reportData).Slice(startIndex, stoppIndex - startIndex), (a, b) => ContentSorter.Compare(a[keyIndex], b[keyIndex]));

            // Example: sorted key values A, A, B in range [3, 6) give children [3, 5) labelled A
            // and [5, 6) labelled B.
            for (int headIndex = startIndex; headIndex < stoppIndex;)
            {
                int tailIndex = headIndex + 1;
                while (tailIndex < stoppIndex && ContentSorter.Compare(reportData[headIndex][keyIndex], reportData[tailIndex][keyIndex]) == 0)
                    tailIndex++;
                // A null key value gives a null Value, which Text shows as an empty string.
                Add(new ReportNode(reportData[headIndex][keyIndex]?.ToString(), headIndex, tailIndex, data, columnCollection, Capacity, Level + 1));
                headIndex = tailIndex;
            }
            AggregateByParent(data);
        }

        public void Expand(List<Key> keyList, ReportData data)
        {
            // Nothing happens for an empty key list or a leaf.
            if (keyList == null || keyList.Count == 0 || IsLeaf)
                return;
            Expand(keyList, 0, data);
        }

        private void Expand(List<Key> keyList, int indexOfKeyList, ReportData data)
        {
            // Each level is built before descending. Leaf children made by a fallback expansion
            // return immediately at their IsLeaf check.
            Expand(keyList[indexOfKeyList], data);
            indexOfKeyList++; // the next level
            if (indexOfKeyList == keyList.Count) // but no more levels...
                return;
            foreach (ReportNode child in Children) // and continue another level...
                child.Expand(keyList, indexOfKeyList, data);
        }

        private void Add(ReportNode childNode)
        {
            childNode.Parent = this;
            children.Add(childNode);
        }

        /// <summary>
        /// The node itself is not counted; the walk starts at its parent.
        /// </summary>
        internal bool IsDescendantFrom(ReportNode parent)
        {
            ReportNode node = Parent;
            while (node != null)
            {
                if (ReferenceEquals(node, parent))
                    return true;
                node = node.Parent;
            }
            return false;
        }

        internal HashSet<Key> GetParentKeys()
        {
            HashSet<Key> parentKeys = new HashSet<Key>();
            // Every ancestor adds its Drilldown, so nodes expanded without a key add null.
            for (ReportNode node = Parent; node != null; node = node.Parent)
                parentKeys.Add(node.Drilldown);
            return parentKeys;
        }

        /// <summary>
        /// Requires children to be non-null; callers check HasChildren first.
        /// </summary>
        private bool AllChildrenAreChildless()
        {
            foreach (ReportNode node in children)
                if (node.HasChildren)
                    return false;
            return true;
        }

        internal void SortLeafs(Key sortKey, SortOrder sortOrder)
        {
            SortLeafs(columnCollection.GetNodeItemIndex(sortKey));
            if (sortOrder == SortOrder.Descending)
                ReverseLeafs();
        }

        /// <summary>
        /// Only the lowest sibling lists are sorted. Any child list in which some child has
        /// children is left in order, and the method recurses into it.
        /// </summary>
        internal void SortLeafs(int nodeIndex)
        {
            // Speciell sortering som enbart sorterar lövnoderna
            if (!HasChildren)
                return;
            if (AllChildrenAreChildless())
                SpanSort.StableSort(children, (a, b) => ContentSorter.Compare(a.NodeLineItem[nodeIndex], b.NodeLineItem[nodeIndex]));
            else
                foreach (ReportNode child in children)
                    child.SortLeafs(nodeIndex);
        }

        internal void SortTree(int nodeIndex)
        {
            // Speciell sortering som sorterar en hel gren
            if (!HasChildren)
                return;
            // Sorts the siblings at every level of the branch.
            SpanSort.StableSort(children, (a, b) => ContentSorter.Compare(a.NodeLineItem[nodeIndex], b.NodeLineItem[nodeIndex]));
            foreach (ReportNode child in children)
                child.SortTree(nodeIndex);
        }

        internal void SortChildren(int nodeIndex, bool ascending)
        {
            // Sortering av direkta noder i grenen
            if (!HasChildren)
                return;
            // The span views the list's backing array, so the sort and reverse act on children
            // directly. Descending order is the ascending stable sort reversed, so equal entries
            // end up in reverse of their previous order.
            Span<ReportNode> span = CollectionsMarshal.AsSpan(children);
            SpanSort.StableSort(span, (a, b) => ContentSorter.Compare(a.NodeLineItem[nodeIndex], b.NodeLineItem[nodeIndex]));
            if (!ascending)
                span.Reverse();
        }

        internal void ReverseLeafs()
        {
            // Vänd på löv-nodernas ordning, används vid descending sort
            if (!HasChildren)
                return;
            // Same level rule as SortLeafs: only the lowest sibling lists are reversed.
            if (AllChildrenAreChildless())
                CollectionsMarshal.AsSpan(children).Reverse();
            else
                foreach (ReportNode child in children)
                    child.ReverseLeafs();
        }

        internal void ReverseTree()
        {
            if (!HasChildren)
                return;
            // Reverses every level of the branch.
            CollectionsMarshal.AsSpan(children).Reverse();
            foreach (ReportNode child in children)
                child.ReverseTree();
        }
    }
}
