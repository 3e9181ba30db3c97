/*
 * Undoable command that expands a report node by a drilldown key, replacing any children the node
 * already has. The first Execute builds the children from the table's data and caches them. Each
 * later Execute (redo) re-attaches that cached list instead of rebuilding it. Undo collapses the
 * node and restores the children and key captured in the constructor, if there were any. Leaf
 * nodes make every step a no-op.
 */
using System.Collections.Generic;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandExpand : ReportCommand
    {
        private readonly List<ReportNode> oldChildren;
        private List<ReportNode> newChildren;
        private readonly int rowOfNode;
        private readonly ReportNode node;
        private readonly Key oldKey;
        private readonly Key key;

        internal ReportCommandExpand(ReportNode node, int rowIndex, Key key)
        {
            oldKey = node.Drilldown;
            oldChildren = null;
            newChildren = null;
            rowOfNode = rowIndex;
            this.node = node;
            this.key = key;
            if (node.HasChildren)
                oldChildren = [.. node.Children];
        }

        public override void Execute()
        {
            if (!IsNoOperation())
            {
                // An expanded node is collapsed first, so the old children's rows leave the table
                // before the new ones are inserted at the same row.
                if (node.HasChildren)
                {
                    node.Collapse();
                    ReportTabPage.ReportTable.Collapse(node, rowOfNode);
                }
                if (newChildren == null)
                {
                    node.Expand(key, ReportTabPage.ReportTable.data);
                    // Cached so that redo re-attaches these same child objects with the new key.
                    newChildren = [.. node.Children];
                }
                else
                    node.Expand(newChildren, key);

                ReportTabPage.ReportTable.Expand(node, rowOfNode);
            }
        }

        public override bool IsNoOperation()
        {
            return node.IsLeaf;
        }

        public override void Undo()
        {
            if (!IsNoOperation())
            {
                if (node.HasChildren)
                {
                    node.Collapse();
                    ReportTabPage.ReportTable.Collapse(node, rowOfNode);
                }
                // A node that had no children before Execute stays collapsed after Undo.
                if (oldChildren != null && oldChildren.Count > 0)
                {
                    node.Expand(oldChildren, oldKey);
                    ReportTabPage.ReportTable.Expand(node, rowOfNode);
                }
            }
        }
    }
}
