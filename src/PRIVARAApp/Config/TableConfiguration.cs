/*
 * Describes a database table as a name, column definitions keyed by column key, an optional
 * primary key and named indices, read from and written to a Table XML element. FromXML goes
 * through AddColumn, SetPrimaryKey and AddIndex, which reject duplicates, unknown columns and
 * nullable key columns, so columns must be added before keys and indices. SaveToDBinternal
 * compares the definition with the table currently in the database, then creates, rebuilds,
 * reindexes or drops it before storing the XML as a ConfigurationInfo.
 * GetCurrentTableConfiguration chooses between the database's own schema and the stored document.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Properties;

namespace PRIVARA.Config
{
    internal class TableConfiguration : AbstractConfiguration
    {
        #region Document type definition

        /// <summary>
        /// FromXML reads the nullable and unique attributes by name, so it relies on them being
        /// present. ToXML always writes both, which is what the declared False defaults would
        /// otherwise supply.
        /// </summary>
        const string DocumentTypeDefinition = @"<!DOCTYPE Table [
            <!ELEMENT Table (ColumnDefinition*, PrimaryKey?, Index*)>
            <!ATTLIST Table name CDATA #REQUIRED>

            <!ELEMENT ColumnDefinition EMPTY>
            <!ATTLIST ColumnDefinition name CDATA #REQUIRED>
            <!ATTLIST ColumnDefinition content (Boolean|Int|AutoIndex|Double|Date|DateTime|Text|Tenor|Rating|Dictionary|XML|Blob|Hash) #REQUIRED>
            <!ATTLIST ColumnDefinition nullable (True|False) ""False"">
            <!ATTLIST ColumnDefinition default CDATA #IMPLIED>

            <!ELEMENT PrimaryKey (Column+)>

            <!ELEMENT Index (Column+)>
            <!ATTLIST Index name CDATA #IMPLIED>
            <!ATTLIST Index unique (True|False) ""False"">

            <!ELEMENT Column EMPTY>
            <!ATTLIST Column name CDATA #REQUIRED>
            ]>";
        #endregion

        #region Variables and properties

        public override string DTD => DocumentTypeDefinition;

        public override DocumentTypeEnum DocType => DocumentTypeEnum.Table;

        public override string Name { get; set; }

        /// <summary>
        /// The primaryKey object always exists, so whether a key is defined is decided by its
        /// column count.
        /// </summary>
        public bool HasPrimaryKey => primaryKey.ColumnCount > 0;

        public string PrimaryKeyName => primaryKey.Name;

        public IndexDefinition PrimaryKey => primaryKey;

        public int ColumnCount => columnList.Count;

        public IEnumerable<ColumnDefinition> Columns => columnList.Values;

        public IEnumerable<IndexDefinition> Indices => indexList.Values;

        public int IndexCount => indexList.Count;
        #endregion

        #region Variables
        /// <summary>
        /// Columns are looked up both by key (GetColumnDefinition(Key), Contains) and by position
        /// (GetColumnDefinition(int)). A duplicate key is refused by Add returning false.
        /// </summary>
        private readonly IndexedList<Key, ColumnDefinition> columnList;
        /// <summary>
        /// A single instance that SetPrimaryKey and Clear refill in place rather than replace.
        /// </summary>
        private readonly IndexDefinition primaryKey;
        private readonly IndexedList<string, IndexDefinition> indexList;
        #endregion

        #region Constructor
        public TableConfiguration()
        {
            columnList = new IndexedList<Key, ColumnDefinition>(0);
            primaryKey = new IndexDefinition();
            indexList = new IndexedList<string, IndexDefinition>(0);
        }

        #endregion

        /// <summary>
        /// Name is not reset here; FromXML assigns it right after clearing.
        /// </summary>
        public override void Clear()
        {
            columnList.Clear();
            primaryKey.Clear();
            indexList.Clear();
        }

        /// <summary>
        /// Writes columns, then the primary key, then the indices, matching the DTD's content
        /// order. Index names are always written, so a generated name such as IX_T_1 becomes an
        /// explicit name on the next load.
        /// </summary>
        public override void ToXML(XMLBuilder xmlBuilder)
        {
            xmlBuilder.WriteStartTag("Table", "name", Name);

            foreach (ColumnDefinition cd in Columns)
            {
                // Default already holds the normalized form made by ColumnDefinition, for example
                // 'abc' with quotes. Reading it back keeps it unchanged, because a value that
                // already starts and ends with a single quote is left as is.
                if (string.IsNullOrEmpty(cd.Default))
                    xmlBuilder.WriteEmptyTag("ColumnDefinition", "name", cd.ToString(), "content", cd.ContentType.ToString(), "nullable", cd.IsNullable.ToString());
                else
                    xmlBuilder.WriteEmptyTag("ColumnDefinition", "name", cd.ToString(), "content", cd.ContentType.ToString(), "nullable", cd.IsNullable.ToString(), "default", cd.Default);
            }

            if (HasPrimaryKey)
            {
                xmlBuilder.WriteStartTag("PrimaryKey");
                foreach (Key c in PrimaryKey)
                {
                    xmlBuilder.WriteEmptyTag("Column", "name", c.ToString());
                }
                xmlBuilder.WriteCloseTag();
            }

            foreach (IndexDefinition idx in Indices)
            {
                xmlBuilder.WriteStartTag("Index", "name", idx.Name, "unique", idx.Unique.ToString());
                foreach (Key c in idx.Columns)
                {
                    xmlBuilder.WriteEmptyTag("Column", "name", c.ToString());
                }
                xmlBuilder.WriteCloseTag();
            }

            xmlBuilder.WriteCloseTag();
        }


        /// <summary>
        /// Clears first, then requires a root named Table and throws XmlException otherwise. The
        /// table name is upper-cased and trimmed before validation; an empty result or one starting
        /// with BAK_ is rejected.
        /// </summary>
        public override void FromXML(XmlElement element)
        {
            KeyContainer indexColumns = new KeyContainer();

            Clear();

            if (element.Name == "Table")
            {
                Name = element.Attributes.GetNamedItem("name").Value.ToUpperInvariant().Trim();

                if (string.IsNullOrEmpty(Name) || Name.StartsWith("sqlite_") || Name.StartsWith("BAK_"))
                    throw new ArgumentException(string.Format(PRIVARARes.ErrorInvalidTableName, Name));

                //parse columns
                foreach (XmlElement columnElement in element.GetElementsByTagName("ColumnDefinition"))
                {
                    // Column names are upper-cased here too, so column keys built from the XML do
                    // not depend on the letter case used in the document.
                    string name = columnElement.Attributes.GetNamedItem("name").Value.ToUpperInvariant();
                    ContentType content = Parser.ParseEnum<ContentType>(columnElement.Attributes.GetNamedItem("content").Value);
                    bool nullable = bool.Parse(columnElement.Attributes.GetNamedItem("nullable").Value);
                    string defaultValue = null;
                    if (columnElement.HasAttribute("default"))
                        defaultValue = columnElement.GetAttribute("default");

                    AddColumn(name, content, nullable, defaultValue);
                }

                //parse primary key
                XmlNodeList primaryKeyList = element.GetElementsByTagName("PrimaryKey");

                // A primary key is set only when exactly one PrimaryKey element is found anywhere
                // under the root; with zero or several, the table gets none.
                if (primaryKeyList.Count == 1)
                {
                    foreach (XmlElement pkElement in primaryKeyList)
                    {
                        foreach (XmlElement columnElement in pkElement.GetElementsByTagName("Column"))
                        {
                            Key column = Key.New(columnElement.Attributes.GetNamedItem("name").Value);
                            // KeyContainer.Add returns false for a column already listed, which
                            // turns a repeated column into an error. indexColumns is reused below
                            // and cleared for each index.
                            if (!indexColumns.Add(column))
                                throw new ArgumentException(string.Format(PRIVARARes.ErrorDuplicateColumnInPK, column.ToString(), Name));
                        }
                    }
                    SetPrimaryKey(indexColumns);
                }

                //parse indexes
                foreach (XmlElement indexElement in element.GetElementsByTagName("Index"))
                {
                    indexColumns.Clear();
                    string indexName = null;
                    if (indexElement.HasAttribute("name"))
                        indexName = indexElement.Attributes.GetNamedItem("name").Value;
                    // The unique attribute is read directly, so it must be present in the element;
                    // ToXML always writes it.
                    bool unique = bool.Parse(indexElement.Attributes.GetNamedItem("unique").Value);

                    foreach (XmlElement columnElement in indexElement.GetElementsByTagName("Column"))
                    {
                        Key column = Key.New(columnElement.Attributes["name"].Value);
                        if (!indexColumns.Add(column))
                            throw new ArgumentException(string.Format(PRIVARARes.ErrorDuplicateColumnInIndex, column.ToString(), Name));
                    }

                    AddIndex(indexName, unique, indexColumns);
                }
            }
            else
                throw new XmlException(PRIVARARes.ErrorTableRoot);
        }

        /// <summary>
        /// A non-empty column list means create or alter the table; an empty one means back up the
        /// table and then drop it. Any exception from those schema calls propagates before the
        /// ConfigurationInfo is saved, so the XML is recorded only after the schema step succeeds.
        /// </summary>
        protected override ConfigurationInfo SaveToDBinternal(string newXML, Database db)
        {
            if (columnList.Count > 0)
            {
                TableConfiguration tableXML = db.GetTableConfiguration(Name);

                if (tableXML != null && tableXML.ColumnCount > 0)   //table exists
                {
                    switch (db.Compare(this, tableXML))
                    {
                        case TableDifference.NoDifference:
                            break;
                        case TableDifference.RecreateDifference:
                            db.RebuildTable(this);
                            break;
                        // An index-only difference first tries to recreate just the indices. If
                        // that throws for any reason, the whole table is rebuilt instead.
                        case TableDifference.IndexDifference:
                            try
                            {
                                db.RecreateIndices(this);
                            }
                            catch { db.RebuildTable(this); }
                            break;
                        default:
                            break;
                    }
                }
                else        //new table
                    db.CreateTable(this);
            }
            else        //drop table
            {
                // The backup is taken before the drop so the table's data is not simply discarded.
                db.BackupTable(Name);
                db.DropTable(Name);
            }

            // The recorded entry stores the new XML under this table's name; ValidFrom is derived
            // from the entry's DateTime1.
            ConfigurationInfo cfgInfo = new ConfigurationInfo(DocType)
            {
                Name = Name,
                XML = newXML,
            };
            cfgInfo.ValidFrom = new Date(cfgInfo.DateTime1);
            cfgInfo.Save(db);

            return cfgInfo;
        }

        /// <summary>
        /// For example, Name " trades" gives "PK_TRADES". Upper-casing and trimming cover names
        /// assigned directly rather than through FromXML.
        /// </summary>
        private string GetPKDefaultName()
        {
            return "PK_" + Name.ToUpperInvariant().Trim();
        }

        /// <summary>
        /// The number is based on the current count: with two indices already defined, the result
        /// is IX_TRADES_3. If an explicit index already uses that name, AddIndex throws a duplicate
        /// error.
        /// </summary>
        private string GetIndexDefaultName()
        {
            return "IX_" + Name.ToUpperInvariant().Trim() + "_" + (indexList.Count + 1);
        }

        public ColumnDefinition GetColumnDefinition(int index)
        {
           return columnList.GetValue(index);
        }

        public ColumnDefinition GetColumnDefinition(Key key)
        {
            return columnList.GetValueFor(key);
        }

        public IndexDefinition GetIndexDefinition(int index)
        {
            return indexList.GetValue(index);
        }

        public void AddColumn(string name, ContentType content, bool nullable, string defaultValue)
        {
            ColumnDefinition cd = new ColumnDefinition(name, content, nullable, defaultValue);
            AddColumn(cd);
        }

        /// <summary>
        /// A null definition or a null ColumnID is reported as an empty column name. A column key
        /// that already exists raises the duplicate-column error.
        /// </summary>
        public void AddColumn(ColumnDefinition cd)
        {
            if (cd == null || cd.ColumnID == null)         //probably spaces in column name
                throw new ArgumentException(string.Format(PRIVARARes.ErrorColumnNameEmpty, Name));

            if (!columnList.Add(cd.ColumnID, cd))
                throw new ArgumentException(string.Format(PRIVARARes.ErrorDuplicateColumnInTable, cd.ColumnID.ToString(), Name));
        }

        /// <summary>
        /// Replaces the whole key, and its name is always the PK_ default. Every column must
        /// already be defined and must not be nullable. If a check fails partway through,
        /// primaryKey keeps the columns added before the failure.
        /// </summary>
        public void SetPrimaryKey(IEnumerable<Key> columns)
        {
            primaryKey.Clear();
            primaryKey.Name = GetPKDefaultName();

            foreach (Key c in columns)
            {
                ColumnDefinition cd = columnList.GetValueFor(c);
                if (cd == null)
                    throw new ArgumentException(string.Format(PRIVARARes.ErrorColumnNotInTable, c.ToString(), Name));
                if (cd.IsNullable)
                    throw new ArgumentException(string.Format(PRIVARARes.ErrorColumnNullableNotPKSuitable, c.ToString(), Name));

                primaryKey.AddColumn(c);
            }
        }

        /// <summary>
        /// The default name is chosen before validation. An index needs at least one column, every
        /// column must exist in the table, and a name already used by another index throws.
        /// </summary>
        public void AddIndex(string indexName, bool unique, KeyContainer columns)
        {
            if (string.IsNullOrEmpty(indexName))
                indexName = GetIndexDefaultName();

            if (columns.Count == 0)
                throw new ArgumentException(PRIVARARes.ErrorColumnExpectedForIndex);

            foreach (Key c in columns)
            {
                if (!columnList.Contains(c))
                    throw new ArgumentException(string.Format(PRIVARARes.ErrorColumnNotInTable, c.ToString(), Name));
            }

            IndexDefinition idx = new IndexDefinition(indexName, unique, columns);

            if (!indexList.Add(idx.Name, idx))
                throw new ArgumentException(PRIVARARes.ErrorDuplicateIndex);
        }

        /// <summary>
        /// Reads both the live schema and the stored document. With no stored document, the live
        /// schema is returned. Otherwise the comparison relies on the numeric order of
        /// TableDifference: when the difference exceeds the tolerated level, the document no longer
        /// describes the real table and the live schema wins; otherwise the document is returned.
        /// </summary>
        internal static TableConfiguration GetCurrentTableConfiguration(Database db, string tableName, TableDifference toleratedDifference)
        {

            TableConfiguration dbTC = db.GetTableConfiguration(tableName);
            ConfigurationInfo cfgInfo = ConfigurationInfo.GetCurrentConfigurationInfo(DocumentTypeEnum.Table, tableName);
            
            if (cfgInfo == null)
                return dbTC;

            TableConfiguration docTC = new TableConfiguration();
            docTC.FromXML(XMLFile.Parse(cfgInfo.XML));

            if (db.Compare(dbTC, docTC) > toleratedDifference)
                return dbTC;
            else
                return docTC;
        }
    }
}
