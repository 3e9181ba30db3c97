/*
 * Holds SQL statements and a transaction flag read from an ExecuteSQL element, and runs them
 * against a Database. FromXML fills the list, ToXML writes it back, and saving runs the statements
 * through Execute instead of storing them. With the flag set, all statements commit or roll back
 * together; otherwise each one takes effect as it runs. In both modes an error is reported to the
 * user and not rethrown.
 */
using System;
using System.Collections.Generic;

using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Properties;

namespace PRIVARA.Databases
{
    /// <summary>
    /// SQL statements of a database package (document type ExecuteSQL), executed when the package is loaded
    /// (once the private class ExecuteSQL_alt of DatabasePackage).
    /// </summary>
    internal sealed class ExecuteSQLConfiguration : AbstractConfiguration
    {
        #region fields

        /// <summary>
        /// Read from the transaction attribute; true makes Execute use ExecuteAsTransaction instead
        /// of ExecuteDirect.
        /// </summary>
        private bool asTransaction;
        /// <summary>
        /// The non-blank statement texts, in document order.
        /// </summary>
        private readonly List<string> sqlStatementList;

        #endregion

        #region properties

        public override string DTD
        {
            get
            {
                return "<!DOCTYPE ExecuteSQL [\r\n                <!ELEMENT ExecuteSQL (SQL*)>\r\n                <!ATTLIST ExecuteSQL transaction (True|False) \"False\">\r\n                <!ELEMENT SQL ANY>\r\n            ]>";
            }
        }

        public override DocumentTypeEnum DocType => DocumentTypeEnum.ExecuteSQL;

        public override string? Name { get; set; }
        #endregion

        #region methods

        internal ExecuteSQLConfiguration()
        {
            asTransaction = false;
            sqlStatementList = new List<string>();
        }

        public override void Clear()
        {
            asTransaction = false;
            sqlStatementList.Clear();
        }

        public override void FromXML(System.Xml.XmlElement root)
        {
            // The list is emptied so a reload replaces rather than appends; asTransaction is
            // overwritten on the next line, and Name is not touched.
            sqlStatementList.Clear();

            // bool.Parse accepts True or False in any letter case and throws for any other text.
            asTransaction = bool.Parse(root.Attributes["transaction"].Value);
            // GetElementsByTagName finds SQL elements at any depth below the root, in document
            // order.
            foreach (System.Xml.XmlElement sqlNode in root.GetElementsByTagName("SQL"))
            {
                if (!string.IsNullOrWhiteSpace(sqlNode.InnerText))
                    sqlStatementList.Add(sqlNode.InnerText);
            }
        }

        public override void ToXML(XMLBuilder xmlBuilder)
        {
            // bool.ToString gives True or False, the two values the DTD allows.
            xmlBuilder.WriteStartTag("ExecuteSQL", "transaction", asTransaction.ToString());
            foreach (string sql in sqlStatementList)
                xmlBuilder.WriteContent("SQL", sql);
            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Executes the statements; nothing is stored in a configuration table
        /// </summary>
        protected override ConfigurationInfo SaveToDBinternal(string newXML, Database db)
        {
            // The statements run first; the returned info only carries the document type and the
            // new XML.
            Execute(db);
            return new ConfigurationInfo(DocType) { XML = newXML };
        }

        internal void Execute(Database db)
        {
            if (asTransaction)
                ExecuteAsTransaction(db);
            else
                ExecuteDirect(db);
        }

        private void ExecuteAsTransaction(Database db)
        {
            try
            {
                // The first failing statement stops the loop; Rollback then undoes the statements
                // already run, and the error is shown.
                db.BeginTransaction();
                foreach (string sql in sqlStatementList)
                    using (var sqlCommand = db.CreateCommand(sql))
                        sqlCommand.ExecuteNonQuery();
                db.Commit();
            }
            catch (Exception ex)
            {
                db.Rollback();
                PRIVARAApplication.Message(PRIVARARes.ExceptionError, ex);
            }
        }

        private void ExecuteDirect(Database db)
        {
            try
            {
                // Without a transaction, statements before a failing one stay applied, and those
                // after it never run.
                foreach (string sql in sqlStatementList)
                    using (var sqlCommand = db.CreateCommand(sql))
                        sqlCommand.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message(PRIVARARes.ExceptionError, ex);
            }
        }
        #endregion
    }
}
