/*
 * Runs a named list of database checks read from a DataCheck element and stops at the first one
 * that fails. FromXML creates one checker per IsEmpty, NotEmpty or EqualCount child, ignores other
 * children, and lets each checker read its own element; ToXML writes them back in the same order.
 * Each checker wraps its SQL as a subquery of SELECT COUNT(*) and judges the row count. A result
 * of 0 means passed; any other value is returned by Run with a Message naming the checker type,
 * and an exception gives 3.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Jobs
{
    internal class JobDataCheck : AbstractJob
    {
        /// <summary>
        /// Checkers in document order; Run executes them in this order.
        /// </summary>
        private readonly List<IDataChecker> dataCheckList;

        public string Name { get; set; }

        public JobDataCheck()
        {
            this.dataCheckList = new List<IDataChecker>();
        }

        public override void FromXML(XmlElement element)
        {
            // Cleared first so that loading the same job twice does not add the checkers again.
            this.dataCheckList.Clear();
            if (element.Name != "DataCheck") throw new XmlException("CrossCheck expected in XML");
            this.Name = element.Attributes["name"].Value;
            // Each child node is cast to XmlElement, so a comment or text node among the children
            // throws an InvalidCastException.
            foreach (XmlElement child in element.ChildNodes)
            {
                IDataChecker dChk = null;
                switch (child.Name)
                {
                    case "IsEmpty":
                        dChk = new IsEmpty();
                        break;
                    case "NotEmpty":
                        dChk = new NotEmpty();
                        break;
                    case "EqualCount":
                        dChk = new EqualCount();
                        break;
                }
                if (dChk != null)
                {
                    dChk.FromXML(child);
                    this.dataCheckList.Add(dChk);
                }
            }
        }

        public override int Run()
        {
            try
            {
                foreach (IDataChecker dataCheck in this.dataCheckList)
                {
                    int res = dataCheck.Run();
                    // Example: if IsEmpty's query returns 5 rows, it yields 1, and Run returns 1
                    // without running the later checkers.
                    if (res != 0)
                    {
                        // The message names the failing checker's runtime type, not its comment.
                        this.Message = "DataCheck " + this.Name + " failed! (" + dataCheck.GetType().ToString() + ")";
                        return res;
                    }
                }
            }
            catch (Exception e)
            {
                this.Message = e.Message;
                // Any exception from a checker, such as a database error, gives 3 with the
                // exception text as Message.
                return 3;
            }
            return PRIVARAExitCode.OK;
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("DataCheck", "name", this.Name);
            foreach (IDataChecker dataCheck in this.dataCheckList)
            {
                dataCheck.ToXML(xmlBuilder);
            }
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Contract each checker keeps: load from its own element, write it back, and return 0 on
        /// success or a non-zero code.
        /// </summary>
        interface IDataChecker
        {
            void FromXML(XmlElement element);
            void ToXML(XMLBuilder xmlBuilder);
            int Run();
        }

        /// <summary>
        /// Passes when its query returns no rows.
        /// </summary>
        class IsEmpty : IDataChecker
        {
            internal string sql;
            internal string comment;

            public void FromXML(XmlElement element)
            {
                this.sql = null;
                this.comment = element.HasAttribute("comment") ? element.GetAttribute("comment") : null;
                // GetElementsByTagName also finds nested SQL elements. A second one is refused
                // only when the first had non-empty text, and a comment on the SQL element
                // replaces the one on IsEmpty.
                foreach (XmlElement child in element.GetElementsByTagName("SQL"))
                {
                    if (!string.IsNullOrEmpty(this.sql))
                    {
                        throw new XmlException("Only one SQL allowed in IsEmpty");
                    }
                    this.sql = child.InnerText;
                    if (child.HasAttribute("comment"))
                    {
                        this.comment = child.GetAttribute("comment");
                    }
                }
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                if (string.IsNullOrEmpty(this.comment))
                {
                    xmlBuilder.WriteStartTag("IsEmpty");
                }
                else
                {
                    xmlBuilder.WriteStartTag("IsEmpty", "comment", this.comment);
                }
                xmlBuilder.WriteContent("SQL", this.sql);
                xmlBuilder.WriteCloseTag();
            }

            public int Run()
            {
                // The stored SQL goes into the command text unchanged as a subquery, so it has to
                // be a complete SELECT.
                using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("SELECT COUNT(*) FROM (" + this.sql + ")"))
                {
                    using (DataReader dtr = command.ExecuteReader())
                    {
                        if (dtr.Read())
                        {
                            // A count of 0 rows gives 0 and any other count gives 1; the result is
                            // 2 when the count row cannot be read.
                            return dtr.GetInt(0) == 0 ? 0 : 1;
                        }
                        return 2;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of IsEmpty that passes when its query returns at least one row.
        /// </summary>
        class NotEmpty : IDataChecker
        {
            internal string sql;
            internal string comment;

            public void FromXML(XmlElement element)
            {
                this.sql = null;
                this.comment = element.HasAttribute("comment") ? element.GetAttribute("comment") : null;
                foreach (XmlElement child in element.GetElementsByTagName("SQL"))
                {
                    if (!string.IsNullOrEmpty(this.sql))
                    {
                        throw new XmlException("Only one SQL allowed in IsEmpty");
                    }
                    this.sql = child.InnerText;
                    if (child.HasAttribute("comment"))
                    {
                        this.comment = child.GetAttribute("comment");
                    }
                }
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                if (string.IsNullOrEmpty(this.comment))
                {
                    xmlBuilder.WriteStartTag("NotEmpty");
                }
                else
                {
                    xmlBuilder.WriteStartTag("NotEmpty", "comment", this.comment);
                }
                xmlBuilder.WriteContent("SQL", this.sql);
                xmlBuilder.WriteCloseTag();
            }

            public int Run()
            {
                using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("SELECT COUNT(*) FROM (" + this.sql + ")"))
                {
                    using (DataReader dtr = command.ExecuteReader())
                    {
                        if (dtr.Read())
                        {
                            // A count of 0 (or less) gives 1, and a positive count gives 0.
                            return dtr.GetInt(0) <= 0 ? 1 : 0;
                        }
                        return 2;
                    }
                }
            }
        }

        /// <summary>
        /// Compares two groups of queries: the row counts within each group are added up, and the
        /// check passes when both totals are equal.
        /// </summary>
        class EqualCount : IDataChecker
        {
            internal readonly List<string> sqlList1;
            internal readonly List<string> sqlList2;
            /// <summary>
            /// Parallel to the SQL lists: entry i is the comment of query i, or null when that SQL
            /// element had none.
            /// </summary>
            internal readonly List<string> commentList1;
            internal readonly List<string> commentList2;

            internal EqualCount()
            {
                this.sqlList1 = new List<string>();
                this.sqlList2 = new List<string>();
                this.commentList1 = new List<string>();
                this.commentList2 = new List<string>();
            }

            internal void Clear()
            {
                this.sqlList1.Clear();
                this.sqlList2.Clear();
                this.commentList1.Clear();
                this.commentList2.Clear();
            }

            public void FromXML(XmlElement element)
            {
                // Reset so that a reload replaces the groups instead of appending to them.
                this.Clear();
                List<string> sqlList;
                List<string> commentList;
                int idx = 0;
                // The first Sum fills list 1, the second fills list 2, and a third throws; with
                // fewer than two Sum elements, the missing group stays empty and totals 0.
                foreach (XmlElement sum in element.GetElementsByTagName("Sum"))
                {
                    switch (idx)
                    {
                        case 0:
                            sqlList = this.sqlList1;
                            commentList = this.commentList1;
                            break;
                        case 1:
                            sqlList = this.sqlList2;
                            commentList = this.commentList2;
                            break;
                        default:
                            throw new XmlException("Only two Sum tags allowed in EqualCount");
                    }
                    foreach (XmlElement child in sum.GetElementsByTagName("SQL"))
                    {
                        if (child.HasAttribute("comment"))
                        {
                            commentList.Add(child.GetAttribute("comment"));
                        }
                        else
                        {
                            commentList.Add(null);
                        }
                        sqlList.Add(child.InnerText);
                    }
                    idx++;
                }
            }

            public void ToXML(XMLBuilder xmlBuilder)
            {
                // Always writes two Sum elements, so an input with one Sum is written back with an
                // empty second one.
                xmlBuilder.WriteStartTag("EqualCount");
                xmlBuilder.WriteStartTag("Sum");
                for (int i = 0; i < this.sqlList1.Count; i++)
                {
                    // An SQL element with a comment needs an explicit start tag to carry the
                    // attribute; without a comment, WriteContent writes the element in one call.
                    if (string.IsNullOrEmpty(this.commentList1[i]))
                    {
                        xmlBuilder.WriteContent("SQL", this.sqlList1[i]);
                    }
                    else
                    {
                        xmlBuilder.WriteStartTag("SQL", "comment", commentList1[i]);
                        xmlBuilder.WriteContent(this.sqlList1[i]);
                        xmlBuilder.WriteCloseTag();
                    }
                }
                xmlBuilder.WriteCloseTag();
                xmlBuilder.WriteStartTag("Sum");
                for (int i = 0; i < this.sqlList2.Count; i++)
                {
                    if (string.IsNullOrEmpty(this.commentList2[i]))
                    {
                        xmlBuilder.WriteContent("SQL", this.sqlList2[i]);
                    }
                    else
                    {
                        xmlBuilder.WriteStartTag("SQL", "comment", commentList2[i]);
                        xmlBuilder.WriteContent(this.sqlList2[i]);
                        xmlBuilder.WriteCloseTag();
                    }
                }
                xmlBuilder.WriteCloseTag();
                xmlBuilder.WriteCloseTag();
            }

            public int Run()
            {
                int s1 = GetSum(this.sqlList1);
                int s2 = GetSum(this.sqlList2);
                // Example: group 1 counting 3 and 4 rows and group 2 counting 7 rows give 7 = 7
                // and pass; any difference returns 1.
                if (s1 != s2) return 1;
                return PRIVARAExitCode.OK;
            }

            private static int GetSum(List<string> list)
            {
                int sum = 0;
                foreach (string sql in list)
                {
                    using (Command command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand("SELECT COUNT(*) FROM (" + sql + ")"))
                    {
                        using (DataReader dtr = command.ExecuteReader())
                        {
                            // A query whose count row cannot be read adds nothing to the total.
                            if (dtr.Read())
                            {
                                sum += dtr.GetInt(0);
                            }
                        }
                    }
                }
                return sum;
            }
        }
    }
}
