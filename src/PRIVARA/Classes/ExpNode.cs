/*
 * Defines the common base for nodes of an expression syntax tree. Each node holds a typed value
 * (boolean, number, string or query list), left and right child links, a link back to its tree,
 * and a box on screen. CountLevels stores each node's level, and SetVisibleDepth, ComputeCoords,
 * Hit and FindTraceVariables all read it, so CountLevels must run before them. ComputeCoords
 * places children before their parent and measures each node's text, then Hit walks the placed
 * boxes to find the node under a point. Subclasses can call DetectTreeEvalSuspend to block on the
 * tree's monitor while the tree is suspended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;

namespace PRIVARA
{
    public abstract class ExpNode
    {
        // Node type enumeration
        public enum NodeType { OPERATION_TYPE, DATA_TYPE };

        // Node data fields
        public DataType                                                node_type;  // data type by DataType enumeration
        public bool                                                    Bdata;      // boolean data
        public double                                                  Ndata;      // numeric data
        public string                                                  Sdata;      // string data
        public List<KeyValuePair<string, int>>                         query;      // multiple query data

        // Node text position/length
        public int text_position;
        public int text_length;

        // Reference pointers to left and right child node in syntax tree
        public ExpNode left;
        public ExpNode right;

        // Reference pointer to the parent tree
        public ExpTree tree;

        // Node position and sizes in the display coordinate space
        public int x_pos;
        /// <summary>
        /// With x_pos, this is the centre of the node's box, set by ComputeCoords. X and Y below
        /// turn it into the top-left corner.
        /// </summary>
        public int y_pos;
        /// <summary>
        /// Depth from the node CountLevels was started on. CountLevels writes it, and layout,
        /// visibility and FindTraceVariables read it.
        /// </summary>
        public int level;
        /// <summary>
        /// A false flag hides that child's subtree, so CountLevels and Hit skip it.
        /// </summary>
        public bool left_visible;
        public bool right_visible;
        public bool selected;
        /// <summary>
        /// Width and Height are stored through these halves, so odd sizes lose one pixel: setting
        /// Width to 41 stores halfwidth 20, and Width then reads 40.
        /// </summary>
        public int halfheight;
        public int halfwidth;
        /// <summary>
        /// FindTraceVariables stops descending below a node that has this set, but only if the node
        /// sits at the level it is given.
        /// </summary>
        public bool breakpoint;
        public bool break_active;

        public abstract ExpNode.NodeType GetNodeType();

        public abstract string GetInfoText();

        public abstract void Evaluate(DomainTable dtable, bool nested, int nestlevel);

        public abstract void Draw(Graphics g, AppOptions gprops, bool onlybody);

        public abstract void DrawBody(Graphics g, AppOptions gprops, bool selected);

        public int Y
        {
            get
            {
                return y_pos - halfheight;
            }
        }

        public int X
        {
            get
            {
                return x_pos - halfwidth;
            }
        }

        public int HalfHeight
        {
            get
            {
                return halfheight;
            }
            set
            {
                halfheight = value;
            }
        }

        public int HalfWidth
        {
            get
            {
                return halfwidth;
            }
            set
            {
                halfwidth = value;
            }
        }

        public int Height
        {
            get
            {
                return 2 * halfheight;
            }
            set
            {
                halfheight = value / 2;
            }
        }

        public int Width
        {
            get
            {
                return 2 * halfwidth;
            }
            set
            {
                halfwidth = value / 2;
            }
        }

        /// <summary>
        /// Sorts nodes shallow first. A null on either side gives 0, and -1 comes back only when x
        /// is strictly shallower than y.
        /// </summary>
        public static int CompareDepth(ExpNode x, ExpNode y)
        {
            if (x == null || y == null)
            {
                return 0;
            }
            else if (x.level < y.level)
            {
                return -1;
            }
            else
            {
                return 1;
            }
        }

        public ExpNode()
        {
            left = null;
            right = null;
            left_visible = true;
            right_visible = true;
            selected = false;
            breakpoint = false;
            break_active = false;
            // tree starts as null and must be set before DetectTreeEvalSuspend or
            // FindTraceVariables run, because both dereference it.
            tree = null;

            text_position = -1;
            text_length = 0;
        }

        /// <summary>
        /// Writes depth into level for this node and every visible descendant, and returns the
        /// number of levels counted down to the deepest visible leaf. A root with one visible leaf
        /// child, called with 0, gets 2 from the leaf and returns 2.
        /// </summary>
        public int CountLevels(int depth)
        {
            int depth_left = 0, depth_right = 0;

            level = depth;
            
            if (left != null && left_visible)
                depth_left = left.CountLevels(depth + 1);
            if (right != null && right_visible)
                depth_right = right.CountLevels(depth + 1);

            int max_depth = Math.Max(depth_left, depth_right);

            // depth + 1 counts this node's own level, so a lone root called with 0 returns 1.
            return Math.Max(max_depth, depth + 1);
        }

        public void SetVisibleDepth(int border_level)
        {
            // Uses the levels from the last CountLevels call. Nodes at border_level hide both
            // children, which collapses everything below them.
            if (level == border_level)
            {
                left_visible = false;
                right_visible = false;
            }
            else
            {
                // Children of shallower nodes are shown again, which undoes an earlier collapse.
                // Nodes below border_level are not visited, so they keep their old flags.
                if (left != null)
                {
                    left_visible = true;
                    left.SetVisibleDepth(border_level);
                }
                if (right != null)
                {
                    right_visible = true;
                    right.SetVisibleDepth(border_level);
                }
            }
        }

        public ExpNode Hit(int x, int y, AppOptions gprops)
        {
            // The test is strict against the box widened on every side by the hit tolerance.
            if (x_pos - halfwidth - (int)gprops.dimensions["Hit tolerance"] < x && x_pos + halfwidth + (int)gprops.dimensions["Hit tolerance"] > x
                        && y_pos - halfheight - (int)gprops.dimensions["Hit tolerance"] < y && y_pos + halfheight + (int)gprops.dimensions["Hit tolerance"] > y)
            {
                return this;
            }
            else
            {
                ExpNode hit_node = null;

                // Children are drawn lower than their parent, so a point above the child row
                // cannot hit any descendant and the search stops here.
                if (y < y_pos + (int)gprops.dimensions["Node max halfheight"] + (int)gprops.dimensions["Vertical dist"] - (int)gprops.dimensions["Hit tolerance"])
                    return hit_node;

                // The left subtree is searched first, so when boxes overlap the left match wins.
                if (left != null && left_visible)
                {
                    hit_node = left.Hit(x, y, gprops);

                    if (hit_node != null)
                    {
                        return hit_node;
                    }
                }

                if (right != null && right_visible)
                {
                    hit_node = right.Hit(x, y, gprops);

                    if (hit_node != null)
                    {
                        return hit_node;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Follows right links, using the left link only where a node has no right child, and
        /// returns the node where both links run out.
        /// </summary>
        public ExpNode MostRight()
        {
            if (right != null)
                return right.MostRight();
            else if (left != null)
                return left.MostRight();
            else
                return this;
        }

        public bool IdenticalType(ExpNode other)
        {
            return node_type == other.node_type;
        }

        public bool IdenticalType(DataType t)
        {
            return node_type == t;
        }

        /// <summary>
        /// Takes the next free x position and returns the next free x after this subtree. Children
        /// are laid out first, left then right, so the parent can be placed relative to their
        /// positions. Hidden children are still laid out.
        /// </summary>
        public int ComputeCoords(int offset, AppOptions gprops)
        {
            Size size;

	    if ( GetNodeType() == NodeType.OPERATION_TYPE )
	    {
		    // Predicate nodes measure their infotext in the data-node font. Other operators
		    // measure their symbol in the symbol font.
		    if ( ((OperNode)this).op == OperationType.PREDICATE )
			    size = TextRenderer.MeasureText( ((OperNode)this).infotext, (Font)gprops.pens["Data node info font"], new Size(Int32.MaxValue, Int32.MaxValue) );
		    else
			    size = TextRenderer.MeasureText( GetInfoText(), (Font)gprops.pens["Symbol font"], new Size(Int32.MaxValue, Int32.MaxValue) );
	    }
	    else
		    size = TextRenderer.MeasureText( GetInfoText(), (Font)gprops.pens["Data node info font"], new Size(Int32.MaxValue, Int32.MaxValue) );

            // Clamps the measured size to the configured minimum and maximum node dimensions.
            size.Width = Math.Min(Math.Max((int)gprops.NodeMinWidth, size.Width), (int)gprops.NodeMaxWidth);
            size.Height = Math.Min(Math.Max((int)gprops.NodeMinHeight, size.Height), (int)gprops.NodeMaxHeight);

            Width = size.Width;
            Height = size.Height;

            
            int xlayout = offset;

            if (left != null)
                xlayout = left.ComputeCoords(xlayout, gprops);
            if (right != null)
                xlayout = right.ComputeCoords(xlayout, gprops);

            if (left == null && right == null)
            {
                // The row depends only on level. Each level is Vertical dist plus twice Node max
                // halfheight further down, so with 20 and 15 a level-2 node's centre sits 100
                // below the level-0 row.
                y_pos = halfheight + ((int)gprops.dimensions["Vertical dist"] + (int)gprops.dimensions["Node max halfheight"] * 2) * level + (int)gprops.dimensions["Y offset"];
                x_pos = xlayout + halfwidth;

                // A leaf takes its own slot and moves the cursor past its width plus Horizontal
                // dist.
                return xlayout + Width + (int)gprops.dimensions["Horizontal dist"];
            }
            else if (left != null && right != null)
            {
                y_pos = halfheight + ((int)gprops.dimensions["Vertical dist"] + (int)gprops.dimensions["Node max halfheight"] * 2) * level + (int)gprops.dimensions["Y offset"];
                // Centres the parent over the span from the left child's left edge to the right
                // child's right edge. With edges at 10 and 50, x_pos is 30.
                x_pos = left.x_pos - left.halfwidth + (right.x_pos + right.halfwidth - (left.x_pos - left.halfwidth)) / 2;
                // When the parent is too wide for that span, it is aligned to the left child's
                // left edge. With halfwidth 25 and a left edge at 10, x_pos becomes 35.
                if (x_pos - halfwidth < left.x_pos - left.halfwidth)
                {// two subnodes, parent node too big for center
                    x_pos = left.x_pos - left.halfwidth + halfwidth;
                    return x_pos + halfwidth + (int)gprops.dimensions["Vertical dist"];
                }
                else
                {// two subnodes, parent node still fits into center
                    return xlayout;
                }
            }
            else
            {
                y_pos = halfheight + ((int)gprops.dimensions["Vertical dist"] + (int)gprops.dimensions["Node max halfheight"] * 2) * level + (int)gprops.dimensions["Y offset"];
                // With one child, the parent is centred above it. The test below is true only when
                // the parent is wider, and then their left edges are aligned.
                ExpNode child = right ?? left;
                x_pos = child.x_pos;
                if (x_pos - halfwidth < child.x_pos - child.halfwidth)
                {
                    x_pos = child.x_pos - child.halfwidth + halfwidth;
                    return x_pos + halfwidth + (int)gprops.dimensions["Vertical dist"];
                }
                else
                {
                   return xlayout;
                }
            }
        }

        /// <summary>
        /// Monitor.Wait releases the lock while waiting, so this returns only after Suspended is
        /// false and a Pulse on the tree has woken the thread.
        /// </summary>
        protected void DetectTreeEvalSuspend()
        {
            lock (tree)
            {
                while (tree.Suspended)
                    Monitor.Wait(tree);
            }
        }

        /// <summary>
        /// Walks the tree and marks, in the tree's domain table, the variables bound by EXISTS and
        /// FOREACH nodes as trace variables. A VARIABLE child supplies one name from Sdata.
        /// </summary>
        public void FindTraceVariables(int deep_break_level)
        {
            if (GetNodeType() == NodeType.OPERATION_TYPE)
            {
                if (((OperNode)this).op == OperationType.EXISTS || ((OperNode)this).op == OperationType.FOREACH)
                {
                    if (left != null)
                    {
                        switch (left.node_type)
                        {
                            case DataType.VARIABLE:
                                {
                                    tree.dtable.SetTraceVariable(left.Sdata, true);
                                    break;
                                }
                            case DataType.MVARIABLE:
                                {
                                    // An MVARIABLE child is read as a DataNode, and each name in
                                    // its Vdata is marked.
                                    foreach (string str in ((DataNode)left).Vdata)
                                        tree.dtable.SetTraceVariable(str, true);
                                    break;
                                }
                        }
                    }
                }
            }

            // The breakpoint node itself is still processed, but its subtree is not.
            if (breakpoint && level == deep_break_level)
                return;
            if (left != null)
                left.FindTraceVariables(deep_break_level);
            if (right != null)
                right.FindTraceVariables(deep_break_level);
        }
    }
}
