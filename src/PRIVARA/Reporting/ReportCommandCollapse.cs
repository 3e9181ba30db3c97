/*
 * Undoable command that collapses one expanded report node. The constructor snapshots the node's
 * children and drilldown key. Execute collapses the node and removes its rows from the table at
 * the given row, and Undo re-expands it with the same snapshot. A node that had no children when
 * the command was built makes both steps do nothing.
 */
using System.Collections.Generic;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportCommandCollapse : ReportCommand
    {
        private readonly List<ReportNode> children;
        private readonly int rowOfNode;
        private readonly ReportNode node;
        private readonly SortState oldSortState;
        private readonly Key oldKey;

        internal ReportCommandCollapse(ReportNode node, int rowIndex)
        {
            oldKey = node.Drilldown;
            rowOfNode = rowIndex;
            this.node = node;
            if (node.HasChildren)
                children = [.. node.Children];
            oldSortState = new SortState();
        }

        public override void Execute()
        {
            if (!IsNoOperation())
            {
                node.Collapse();
                ReportTabPage.ReportTable.Collapse(node, rowOfNode);
            }
        }

        public override bool IsNoOperation()
        {
            return children == null || children.Count == 0;
        }

        public override void Undo()
        {
            if (!IsNoOperation())
            {
                node.Expand(children, oldKey);
                ReportTabPage.ReportTable.Expand(node, rowOfNode);
            }
        }
    }
}
