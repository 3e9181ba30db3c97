/*
 * Holds a tree of report levels read from XML and applies it in two steps.
 * ComputeReportingStructureFor tags each data row with a TreeText per level, walking down from the
 * root into the first child level whose condition accepts the row. Expand later splits a report
 * node by the level key those tags were stored under, or, at a level without children, by its
 * Expand keys and optional sort. With no structure loaded, the name is Total, the depth is 0 and
 * both steps do nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    /// <summary>
    /// A <see cref="Class"/> that provides a tree structure of the information from the database
    /// </summary>
    internal class ReportingStructure
    {
        #region Fields

        private ReportLevel ReportLevelRoot;

        #endregion
        #region Constructors
        
        internal ReportingStructure()
        {
            ReportLevelRoot = null;
        }

        /// <summary>
        /// One node of the level tree. A level has either child levels or, as a leaf, Expand keys
        /// and an Order; FromXML never reads both for the same level.
        /// </summary>
        private class ReportLevel
        {
            internal string                 Name        { get; set; }
            internal Expression             Condition   { get; set; }
            internal List<ReportLevel>      Children    { get; private set; }
            internal List<Key>              ExpandBy    { get; private set; }
            internal Key                    SortKey     { get; private set; }
            internal SortOrder              SortOrder   { get; private set; }
            internal ReportLevel()
            {
                Clear();
            }

            /// <summary>
            /// Resets everything except Name, which FromXML sets right after calling this.
            /// </summary>
            internal void Clear()
            {
                Condition = null;
                Children  = null;
                ExpandBy  = null;
                SortKey   = null;
                SortOrder = SortOrder.None;
            }

            internal void FromXML(XmlElement element)
            {
                Clear();
                Name = element.GetAttribute("name");
                XmlElement eStructureCondition = element.SelectSingleNode("Condition") as XmlElement;
                if (eStructureCondition != null)
                {
                    Condition = new Expression(eStructureCondition.InnerText);
                }
                // SelectNodes with a plain name finds only direct ReportLevel children; deeper
                // levels are read recursively by their own parents.
                XmlNodeList nodeList = element.SelectNodes("ReportLevel");
                int cnt = nodeList.Count;
                if (cnt > 0)
                {
                    Children = new List<ReportLevel>(cnt);
                    foreach (XmlElement eReportLevel in nodeList)
                    {
                        ReportLevel level = new ReportLevel();
                        level.FromXML(eReportLevel);
                        Children.Add(level);
                    }
                }
                else
                {
                    // Expand and Order are read only when the level has no child levels.
                    nodeList = element.GetElementsByTagName("Expand");
                    cnt = nodeList.Count;
                    if (cnt > 0)
                    {
                        ExpandBy = new List<Key>(cnt);
                        foreach (XmlElement eExpand in element.GetElementsByTagName("Expand"))
                        {
                            ExpandBy.Add(Key.New(eExpand.GetAttribute("name")));
                        }
                    }
                    XmlElement eOrder = element.SelectSingleNode("Order") as XmlElement;
                    if (eOrder != null)
                    {
                        SortKey   = Key.New(eOrder.GetAttribute("name"));
                        // A missing or unparsable asc attribute leaves the order ascending; ToXML
                        // matches this by writing asc only for descending order.
                        SortOrder = SortOrder.Ascending;
                        if (bool.TryParse(eOrder.GetAttribute("asc"), out bool asc))
                        {
                            SortOrder = asc ? SortOrder.Ascending : SortOrder.Descending;
                        }
                    }
                }
            }
            internal void ToXML(string tagName, XMLBuilder xmlBuilder)
            {
                xmlBuilder.WriteStartTag(tagName, "name", Name);
                if (Condition != null)
                {
                    string expression = Condition.ToString();
                    if (!String.IsNullOrEmpty(expression))
                    {
                        xmlBuilder.WriteContent("Condition", expression);
                    }
                }
                if (Children != null && Children.Count > 0)
                {
                    foreach (ReportLevel level in Children)
                    {
                        level.ToXML("ReportLevel", xmlBuilder);
                    }
                }
                if (ExpandBy != null && ExpandBy.Count > 0)
                {
                    foreach (Key key in ExpandBy)
                    {
                        xmlBuilder.WriteEmptyTag("Expand", "name", key.ToKeyString());
                    }
                }
                if (SortOrder != SortOrder.None)
                {
                    if (SortOrder == SortOrder.Ascending)
                    {
                        xmlBuilder.WriteEmptyTag("Order", "name", SortKey.ToKeyString());
                    }
                    else // desc
                    {
                        xmlBuilder.WriteEmptyTag("Order", "name", SortKey.ToKeyString(), "asc", "False");
                    }
                }
                xmlBuilder.WriteCloseTag();
            }

            /// <summary>
            /// Returns the depth of the deepest level, counting this level as rootLevel. Example: a
            /// root with one child that itself has a child, called with 1, returns 3.
            /// </summary>
            internal int GetMaxLevel(int rootLevel)
            {
                if (Children == null || Children.Count == 0)
                    return rootLevel;

                int maxLevel = rootLevel;
                foreach (ReportLevel level in Children)
                {
                    maxLevel = Math.Max(maxLevel, level.GetMaxLevel(rootLevel + 1));
                }
                return maxLevel;
            }

            /// <summary>
            /// Stores this level's name under Key(level) in the row, then hands the row to the
            /// first child whose condition is empty or evaluates to true. That child receives its
            /// 1-based position among its siblings as sortRank. Example: with children [A whose
            /// condition is false for the row, B without a condition], the row goes to B with rank
            /// 2. A non-bool result counts as false, and if no child accepts the row, it stops at
            /// this level.
            /// </summary>
            internal void ComputeReportingStructureFor(DataLineItem item, int level, int sortRank)
            {
                Key key = new Key(level);
                item.Set(key, new TreeText(Name, level, sortRank));
                if (Children != null)
                {
                    sortRank = 0;
                    foreach (ReportLevel child in Children)
                    {
                        ++sortRank;
                        if (child.Condition == null || child.Condition.IsEmpty)
                        {
                            child.ComputeReportingStructureFor(item, level + 1, sortRank);
                            return;
                        }
                        else
                        {
                            bool addIt;
                            object result = child.Condition.Evaluate(item);
                            if (result is bool)
                            {
                                addIt = (bool)result;
                            }
                            else
                            {
                                addIt = false;
                            }
                            if (addIt)
                            {
                                child.ComputeReportingStructureFor(item, level + 1, sortRank);
                                return;
                            }
                        }
                    }
                }
            }
            /// <summary>
            /// A level with children splits the node by the TreeText stored under Key(level). A
            /// leaf splits by its Expand keys and then sorts the resulting leaves if an order was
            /// given. A leaf without Expand keys leaves the node unchanged.
            /// </summary>
            internal void Expand(ReportNode node, int level, ReportData data)
            {
                if (Children != null && Children.Count > 0)
                {
                    Key key = new Key(level);
                    node.Expand(key, data);
                }
                else if (ExpandBy != null)
                {
                    node.Expand(ExpandBy, data);
                    if (SortOrder != SortOrder.None)
                    {
                        node.SortLeafs(SortKey, SortOrder);
                    }
                }
            }
        }

        #endregion
        #region Properties

        internal string Name
        {
            get
            {
                return ReportLevelRoot?.Name ?? "Total";
            }
        }

        #endregion
        #region Methods

        internal void Clear()
        {
            ReportLevelRoot = null;
        }

        internal void FromXML(XmlElement element)
        {
            ReportLevelRoot = new ReportLevel();
            ReportLevelRoot.FromXML(element);
        }
        /// <summary>
        /// Writes nothing when the name is empty; with no tree loaded, it writes an empty
        /// ReportStructure tag named Total.
        /// </summary>
        internal void ToXML(XMLBuilder xmlBuilder)
        {
            if (String.IsNullOrEmpty(Name))
            { 
                return;
            }
            if (ReportLevelRoot == null)
            {
                xmlBuilder.WriteEmptyTag("ReportStructure", "name", Name);
            }
            else
            {
                ReportLevelRoot.ToXML("ReportStructure", xmlBuilder);
            }
        }

        internal int GetMaxLevel()
        {
            if (ReportLevelRoot == null)
            {
                return 0;
            }
            return ReportLevelRoot.GetMaxLevel(1);
        }
        internal void ComputeReportingStructureFor(DataLineItem item)
        {
            // The root is stored at level 0 with rank 1, so child levels start at Key(1), the key
            // Expand starts with below.
            ReportLevelRoot?.ComputeReportingStructureFor(item, 0, 1);
        }
        internal void Expand(ReportNode root, ReportData data)
        {
            ReportLevelRoot?.Expand(root, 1, data);
        }

        #endregion
    }

}
