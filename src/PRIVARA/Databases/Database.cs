/*
 * Wraps one open connection, SQLite or SQL Server, and does all database work through it. Commands
 * get the current transaction attached, and the schema methods read a table's layout back into a
 * TableConfiguration, compare two layouts, and create, rebuild or re-index a table to match one.
 * Transactions nest by a counter: BeginTransaction opens a real transaction only at level zero.
 * CreateTable called inside RebuildTable therefore joins the rebuild's transaction, and its Commit
 * only lowers the level. Names are quoted per engine by Quote, and each SQL text that differs
 * between the engines branches on Type.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

using PRIVARA.Config;
using PRIVARA.Core;

namespace PRIVARA.Databases
{
    /// <summary>
    /// The database of an entity: a SQLite file or a SQL Server connection.
    /// Creates the commands, holds the (nested) transaction and does the schema work of the table configurations.
    /// </summary>
    internal sealed class Database : IDisposable
    {
        #region fields

        /// <summary>
        /// The name given at construction; only ToString returns it.
        /// </summary>
        private readonly string entity;
        private readonly DbConnection connection;
        /// <summary>
        /// The one transaction that every command created while it is open is bound to; null when
        /// none is open.
        /// </summary>
        private DbTransaction? transaction;
        /// <summary>
        /// How many BeginTransaction calls are not yet matched by a Commit; 0 whenever transaction
        /// is null.
        /// </summary>
        private int transactionLevel;

        #endregion

        #region control

        public Database(string entity, DatabaseType type, string connectionString)
        {
            this.entity = entity;
            Type = type;
            ConnectionString = connectionString;
            switch (type)
            {
                // "data.db" has no '=' and is wrapped as the Data Source of a built connection
                // string, while "Data Source=a.db" is used as it stands.
                case DatabaseType.SQLite:
                    // a plain file name or a full connection string
                    connection = new SQLiteConnection(connectionString.Contains('=') ? connectionString : new SQLiteConnectionStringBuilder { DataSource = connectionString }.ConnectionString);
                    break;
                case DatabaseType.SQLServer:
                    connection = new SqlConnection(connectionString);
                    break;
                default:
                    throw new SwitchException(typeof(DatabaseType), type.ToString());
            }
            // The connection opens here, so a missing server or an unopenable file throws from the
            // constructor. CreateCommand and BeginTransaction reopen the connection if it was
            // closed later.
            connection.Open();
        }

        /// <summary>
        /// Creates (or opens) a SQLite database file and loads the initial database package into it.
        /// </summary>
        public static void CreateSQLiteDB(string file)
        {
            // By SQLite's default, opening a connection to a missing file creates it empty. The
            // using disposes the database, which rolls back anything left uncommitted.
            using (Database db = new Database(Path.GetFileNameWithoutExtension(file), DatabaseType.SQLite, file))
            {
                // Without the initial package file the database is left as it was opened, possibly
                // with no tables.
                if (File.Exists(PRIVARAApplication.InitialDatabaseConfiguration))
                    DatabasePackage.OpenAndLoadZip(db, PRIVARAApplication.InitialDatabaseConfiguration);
            }
        }

        public DatabaseType Type { get; }

        public string ConnectionString { get; }

        public override string ToString()
        {
            return entity;
        }

        public void Close()
        {
            // The rollback comes first, so closing never commits a transaction that is still open.
            Rollback();
            connection.Close();
        }

        public void Dispose()
        {
            Close();
            connection.Dispose();
        }

        #endregion

        #region commands and transactions

        public Command CreateCommand(StringBuilder sql)
        {
            return CreateCommand(sql.ToString());
        }

        public Command CreateCommand(string sql)
        {
            // A closed connection, for example after Close, is reopened here rather than failing.
            if (connection.State != System.Data.ConnectionState.Open)
                connection.Open();
            DbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // The command keeps the transaction open at its creation. A command created before
            // BeginTransaction has none, and SqlClient refuses to execute such a command while a
            // transaction is pending, so commands must be created after the transaction begins.
            command.Transaction = transaction;
            return new Command(this, command);
        }

        public System.Data.DbType GetDbType(ContentType contentType)
        {
            return contentType.GetDBDataType(Type);
        }

        /// <summary>
        /// SQLite's row id of the last insert on this connection; -1 for SQL Server.
        /// </summary>
        public long LastInsertRowId => connection is SQLiteConnection sqlite ? sqlite.LastInsertRowId : -1;

        /// <summary>
        /// Begins a transaction; nested calls join the open one, which is committed by the outermost Commit.
        /// </summary>
        public void BeginTransaction()
        {
            // Example: Begin opens the transaction and sets the level to 1. A second Begin sets it
            // to 2, the first Commit lowers it to 1 without committing, and the second Commit
            // lowers it to 0 and commits.
            if (transactionLevel == 0)
            {
                if (connection.State != System.Data.ConnectionState.Open)
                    connection.Open();
                transaction = connection.BeginTransaction();
            }
            transactionLevel++;
        }

        public void Commit()
        {
            // A Commit without an open transaction returns before the decrement, so the level
            // never goes below 0.
            if (transaction == null)
                return;
            if (--transactionLevel > 0)
                return;
            // The finally block resets the state even when the commit throws, so the next
            // BeginTransaction starts a new transaction.
            try
            {
                transaction.Commit();
            }
            finally
            {
                transaction.Dispose();
                transaction = null;
                transactionLevel = 0;
            }
        }

        /// <summary>
        /// Rolls back the whole open transaction (all levels); no-op without a transaction.
        /// </summary>
        public void Rollback()
        {
            // Rolling back at any level discards the work of all levels. The outer Commit then
            // finds no transaction and returns, so the outer caller's earlier statements are lost
            // as well.
            if (transaction == null)
                return;
            try
            {
                transaction.Rollback();
            }
            finally
            {
                transaction.Dispose();
                transaction = null;
                transactionLevel = 0;
            }
        }

        private void Execute(string sql)
        {
            // Goes through CreateCommand, so the statement runs inside any open transaction.
            using (Command command = CreateCommand(sql))
                command.ExecuteNonQuery();
        }

        #endregion

        #region table configurations from the schema

        /// <summary>
        /// The table configurations of all user tables (BAK_ tables included)
        /// </summary>
        public List<TableConfiguration> GetTableConfiguration()
        {
            // All names are read and the reader is closed before the per-table queries run.
            // SqlClient refuses a second open reader on one connection without multiple active
            // result sets.
            List<string> names = new List<string>();
            // substr(name, 1, 7) is the seven-character prefix "sqlite_"; it excludes SQLite's own
            // tables such as sqlite_sequence, which AUTOINCREMENT creates.
            string sql = Type == DatabaseType.SQLite
                ? "SELECT name FROM sqlite_master WHERE type='table' AND substr(name, 1, 7) <> 'sqlite_' ORDER BY name"
                : "SELECT TABLE_NAME FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_TYPE='BASE TABLE' ORDER BY TABLE_NAME";
            using (Command command = CreateCommand(sql))
            using (DataReader reader = command.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0)!);

            List<TableConfiguration> list = new List<TableConfiguration>(names.Count);
            foreach (string name in names)
            {
                TableConfiguration? tableConfiguration = GetTableConfiguration(name);
                // A table dropped between both steps yields null and is skipped.
                if (tableConfiguration != null)
                    list.Add(tableConfiguration);
            }
            return list;
        }

        /// <summary>
        /// The table configuration read from the schema, null if the table does not exist
        /// </summary>
        public TableConfiguration? GetTableConfiguration(string table)
        {
            // The configuration's name is upper-cased and trimmed, while the queries below use the
            // name as given. SQLite compares it with COLLATE NOCASE; SQL Server compares it
            // through @N.
            TableConfiguration tableConfiguration = new TableConfiguration { Name = table.ToUpperInvariant().Trim() };
            // Keyed by the column's position in the primary key, so the values come out in key
            // order.
            SortedList<int, Key> primaryKey = new SortedList<int, Key>();
            if (Type == DatabaseType.SQLite)
            {
                string createSQL;
                using (Command command = CreateCommand("SELECT sql FROM sqlite_master WHERE type='table' AND name=@N COLLATE NOCASE"))
                {
                    command.CreateAndAddParameter(ContentType.Text, "@N").Set(table);
                    using (DataReader reader = command.ExecuteReader())
                    {
                        // No row in sqlite_master means the table does not exist.
                        if (!reader.Read())
                            return null;
                        // The CREATE statement is kept only to look for AUTOINCREMENT below.
                        createSQL = reader.GetString(0) ?? "";
                    }
                }
                using (Command command = CreateCommand("PRAGMA table_info(" + Quote(table) + ")"))
                using (DataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string name = reader.GetString(1)!;
                        string declared = reader.GetString(2) ?? "";
                        int pk = reader.GetInt(5);
                        // Only the part before '(' is parsed, so "VARCHAR(50)" is parsed as
                        // "VARCHAR". A column declared without a type becomes Blob.
                        ContentType content = string.IsNullOrWhiteSpace(declared) ? ContentType.Blob : declared.Split('(')[0].ParseContentType();
                        // A primary key column of type Int becomes AutoIndex when AUTOINCREMENT
                        // appears anywhere in the table's CREATE statement.
                        if (pk > 0 && content == ContentType.Int && createSQL.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0)
                            content = ContentType.AutoIndex;
                        // A column is nullable only when it has no NOT NULL and is not part of the
                        // primary key. The default is kept as text, so a default of 0 becomes "0".
                        tableConfiguration.AddColumn(name, content, reader.GetInt(3) == 0 && pk == 0, reader.IsNull(4) ? null : reader.Get(4)!.ToString());
                        // pk is the column's 1-based position in the key and 0 outside it. Columns
                        // A with pk=2 and B with pk=1 give the key (B, A).
                        if (pk > 0)
                            primaryKey.Add(pk, Key.New(name));
                    }
                }
                // The index names are collected first so that index_info runs after this reader is
                // closed.
                List<(string Name, bool Unique)> indices = new List<(string, bool)>();
                using (Command command = CreateCommand("PRAGMA index_list(" + Quote(table) + ")"))
                using (DataReader reader = command.ExecuteReader())
                    while (reader.Read())
                        if (reader.GetString(3) == "c")
                            indices.Add((reader.GetString(1)!, reader.GetInt(2) != 0));
                foreach (var index in indices)
                {
                    KeyContainer columns = new KeyContainer();
                    // Column 2 of index_info is the indexed column's name, read in the index's
                    // column order.
                    using (Command command = CreateCommand("PRAGMA index_info(" + Quote(index.Name) + ")"))
                    using (DataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            columns.Add(Key.New(reader.GetString(2)));
                    tableConfiguration.AddIndex(index.Name, index.Unique, columns);
                }
            }
            else
            {
                // COLUMNPROPERTY returns 1 for an identity column, which is read as AutoIndex.
                // IS_NULLABLE holds "YES" or "NO".
                using (Command command = CreateCommand("SELECT COLUMN_NAME, DATA_TYPE, IS_NULLABLE, COLUMN_DEFAULT, COLUMNPROPERTY(OBJECT_ID(TABLE_NAME), COLUMN_NAME, 'IsIdentity') FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME=@N ORDER BY ORDINAL_POSITION"))
                {
                    command.CreateAndAddParameter(ContentType.Text, "@N").Set(table);
                    using (DataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            ContentType content = reader.Get(4) is int identity && identity == 1 ? ContentType.AutoIndex : reader.GetString(1)!.ParseContentType();
                            tableConfiguration.AddColumn(reader.GetString(0)!, content, reader.GetString(2) == "YES", reader.GetString(3));
                        }
                }
                // INFORMATION_SCHEMA returns no rows for a missing table, which counts as not
                // existing.
                if (tableConfiguration.ColumnCount == 0)
                    return null;
                // Rows come one per index column, ordered by index and key position. The
                // dictionary groups them by index name, so each KeyContainer fills in key order.
                Dictionary<string, (bool Unique, bool IsPK, KeyContainer Columns)> indices = new Dictionary<string, (bool, bool, KeyContainer)>();
                using (Command command = CreateCommand("SELECT I.name, I.is_unique, I.is_primary_key, C.name FROM sys.indexes I INNER JOIN sys.index_columns IC ON I.object_id=IC.object_id AND I.index_id=IC.index_id INNER JOIN sys.columns C ON IC.object_id=C.object_id AND IC.column_id=C.column_id WHERE I.object_id=OBJECT_ID(@N) ORDER BY I.index_id, IC.key_ordinal"))
                {
                    command.CreateAndAddParameter(ContentType.Text, "@N").Set(table);
                    using (DataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            string name = reader.GetString(0)!;
                            if (!indices.ContainsKey(name))
                                indices.Add(name, (reader.GetBool(1), reader.GetBool(2), new KeyContainer()));
                            indices[name].Columns.Add(Key.New(reader.GetString(3)));
                        }
                }
                foreach (var index in indices)
                {
                    // The primary key index's columns are numbered 1, 2, … in that order. Every
                    // other index, including those behind unique constraints, becomes an index
                    // definition.
                    if (index.Value.IsPK)
                        foreach (Key key in index.Value.Columns)
                            primaryKey.Add(primaryKey.Count + 1, key);
                    else
                        tableConfiguration.AddIndex(index.Key, index.Value.Unique, index.Value.Columns);
                }
            }
            if (primaryKey.Count > 0)
                tableConfiguration.SetPrimaryKey(primaryKey.Values);
            return tableConfiguration;
        }

        /// <summary>
        /// Compares two table configurations: columns and primary key need a rebuild, indices only their recreation
        /// </summary>
        public TableDifference Compare(TableConfiguration? a, TableConfiguration? b)
        {
            // A missing configuration on either side or a different column count always needs a
            // rebuild.
            if (a == null || b == null || a.ColumnCount != b.ColumnCount)
                return TableDifference.RecreateDifference;
            // Columns are compared by position, so reordering the same columns also forces a
            // rebuild. Equality depends on the engine through Type.
            for (int i = 0; i < a.ColumnCount; i++)
                if (!a.GetColumnDefinition(i).Equals(b.GetColumnDefinition(i), Type))
                    return TableDifference.RecreateDifference;
            // SequenceEqual makes the key's column order significant: (A, B) differs from (B, A).
            if (!a.PrimaryKey.Columns.SequenceEqual(b.PrimaryKey.Columns))
                return TableDifference.RecreateDifference;
            // Indices are compared as sets, by equal count and each index of a found in b, so
            // their order does not matter.
            if (a.IndexCount != b.IndexCount || a.Indices.Any(index => !b.Indices.Contains(index)))
                return TableDifference.IndexDifference;
            return TableDifference.NoDifference;
        }

        #endregion

        #region schema changes

        public void CreateTable(TableConfiguration table)
        {
            StringBuilder sql = new StringBuilder("CREATE TABLE ").Append(Quote(table.Name)).Append(" (");
            bool autoIndex = false;
            foreach (ColumnDefinition column in table.Columns)
            {
                // Whether a column is used in the key or an index only matters on SQL Server,
                // where such text gets a bounded type that can be indexed.
                bool isKey = table.PrimaryKey.Columns.Contains(column.ColumnID) || table.Indices.Any(index => index.Columns.Contains(column.ColumnID));
                sql.Append(Quote(column.ToString())).Append(' ').Append(GetTypeName(column.ContentType, isKey));
                if (!column.IsNullable)
                    sql.Append(" NOT NULL");
                // An AutoIndex column carries its primary key inline, so no separate key
                // constraint is added for that table.
                if (column.ContentType == ContentType.AutoIndex)
                {
                    autoIndex = true;
                    sql.Append(Type == DatabaseType.SQLite ? " PRIMARY KEY AUTOINCREMENT" : " IDENTITY(1,1) PRIMARY KEY");
                }
                // The default is appended as raw SQL, so text must already carry its quotes, e.g.
                // 'EUR'.
                if (!string.IsNullOrEmpty(column.Default))
                    sql.Append(" DEFAULT ").Append(column.Default);
                sql.Append(", ");
            }
            if (table.HasPrimaryKey && !autoIndex)
                sql.Append("CONSTRAINT ").Append(Quote(table.PrimaryKeyName)).Append(" PRIMARY KEY (").Append(ColumnList(table.PrimaryKey.Columns)).Append("), ");
            // Each column and the constraint end in ", ", so the last two characters are cut
            // before the closing parenthesis.
            sql.Length -= 2;
            sql.Append(')');

            // The table and its indices are created together or not at all. Inside RebuildTable
            // this joins the rebuild's transaction.
            BeginTransaction();
            try
            {
                Execute(sql.ToString());
                CreateIndices(table);
                Commit();
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        /// <summary>
        /// Rebuilds the table in its new configuration; the old content stays in BAK_table and is copied back
        /// </summary>
        public void RebuildTable(TableConfiguration table)
        {
            BeginTransaction();
            try
            {
                // The old layout is read before the drop so that the copy back knows which columns
                // existed.
                TableConfiguration? old = GetTableConfiguration(table.Name);
                BackupTable(table.Name);
                DropTable(table.Name);
                CreateTable(table);
                if (old != null)
                {
                    // Only new columns that also exist in the old layout are copied. Added columns
                    // get their default or null, and dropped columns stay only in BAK_.
                    string columns = ColumnList(table.Columns.Select(c => c.ColumnID).Where(c => old.GetColumnDefinition(c) != null));
                    // Copying AutoIndex values keeps the old ids. SQL Server accepts explicit
                    // identity values only with IDENTITY_INSERT on.
                    bool identityInsert = Type == DatabaseType.SQLServer && table.Columns.Any(c => c.ContentType == ContentType.AutoIndex && old.GetColumnDefinition(c.ColumnID) != null);
                    if (columns.Length > 0)
                    {
                        if (identityInsert)
                            Execute("SET IDENTITY_INSERT " + Quote(table.Name) + " ON");
                        // IDENTITY_INSERT is switched off even when the insert fails. SQL Server
                        // allows it on for only one table per session.
                        try
                        {
                            Execute("INSERT INTO " + Quote(table.Name) + " (" + columns + ") SELECT " + columns + " FROM " + Quote("BAK_" + table.Name));
                        }
                        finally
                        {
                            if (identityInsert)
                                Execute("SET IDENTITY_INSERT " + Quote(table.Name) + " OFF");
                        }
                    }
                }
                Commit();
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        public void RecreateIndices(TableConfiguration table)
        {
            // Read before the transaction: the indices to drop are those the schema reports now.
            // On SQLite only indices made by CREATE INDEX are reported.
            TableConfiguration? current = GetTableConfiguration(table.Name);
            BeginTransaction();
            try
            {
                if (current != null)
                    foreach (IndexDefinition index in current.Indices)
                        Execute(Type == DatabaseType.SQLite
                            ? "DROP INDEX " + Quote(index.Name)
                            : "DROP INDEX " + Quote(index.Name) + " ON " + Quote(table.Name));
                CreateIndices(table);
                Commit();
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        private void CreateIndices(TableConfiguration table)
        {
            // Runs through Execute and so inside the caller's transaction.
            foreach (IndexDefinition index in table.Indices)
                Execute("CREATE " + (index.Unique ? "UNIQUE " : "") + "INDEX " + Quote(index.Name) + " ON " + Quote(table.Name) + " (" + ColumnList(index.Columns) + ")");
        }

        /// <summary>
        /// Copies the table into BAK_table (replacing an older backup)
        /// </summary>
        public void BackupTable(string table)
        {
            // Any older backup is dropped first. The copy has the columns and rows but no primary
            // key or indices.
            DropTable("BAK_" + table);
            if (Type == DatabaseType.SQLite)
                Execute("CREATE TABLE " + Quote("BAK_" + table) + " AS SELECT * FROM " + Quote(table));
            else
                Execute("SELECT * INTO " + Quote("BAK_" + table) + " FROM " + Quote(table));
        }

        public void DropTable(string table)
        {
            if (Type == DatabaseType.SQLite)
                Execute("DROP TABLE IF EXISTS " + Quote(table));
            else
                Execute("IF OBJECT_ID(N'" + table.Replace("'", "''") + "', N'U') IS NOT NULL DROP TABLE " + Quote(table));
        }

        #endregion

        #region content

        /// <summary>
        /// Appends the content of one table to another (columns of both)
        /// </summary>
        public void CopyFullTableContent(string fromTable, string toTable)
        {
            // Both tables must exist, else an ArgumentException names the missing one.
            TableConfiguration from = GetTableConfiguration(fromTable) ?? throw new ArgumentException(fromTable);
            TableConfiguration to = GetTableConfiguration(toTable) ?? throw new ArgumentException(toTable);
            // Rows are appended and existing rows in the target are kept. Only target columns that
            // the source also has are filled, and the copy runs in whatever transaction is open.
            string columns = ColumnList(to.Columns.Select(c => c.ColumnID).Where(c => from.GetColumnDefinition(c) != null));
            Execute("INSERT INTO " + Quote(toTable) + " (" + columns + ") SELECT " + columns + " FROM " + Quote(fromTable));
        }

        /// <summary>
        /// Writes rows into the table: a row holds either all columns or all but the AutoIndex columns
        /// </summary>
        public void WriteIntoTable(List<object[]> rows, TableConfiguration table, bool append)
        {
            // The optional delete and all inserts commit together, so a failing row leaves the
            // table as it was.
            BeginTransaction();
            try
            {
                if (!append)
                    Execute("DELETE FROM " + Quote(table.Name));
                if (rows != null && rows.Count > 0)
                {
                    // The first row's length decides for all rows. For 4 columns, one of them
                    // AutoIndex, rows of 4 values fill every column, while rows of 3 skip the
                    // AutoIndex and let the database number it.
                    List<ColumnDefinition> columns = rows[0].Length == table.ColumnCount
                        ? table.Columns.ToList()
                        : table.Columns.Where(c => c.ContentType != ContentType.AutoIndex).ToList();
                    // One parameterized command (@P0, @P1, …) is built once and executed per row
                    // with new values.
                    StringBuilder sql = new StringBuilder("INSERT INTO ").Append(Quote(table.Name)).Append(" (").Append(ColumnList(columns.Select(c => c.ColumnID))).Append(") VALUES (");
                    for (int i = 0; i < columns.Count; i++)
                        sql.Append(i == 0 ? "@P" : ", @P").Append(i);
                    sql.Append(')');
                    using (Command command = CreateCommand(sql))
                    {
                        Parameter[] parameters = new Parameter[columns.Count];
                        for (int i = 0; i < columns.Count; i++)
                            parameters[i] = command.CreateAndAddParameter(columns[i].ContentType, "@P" + i);
                        foreach (object[] row in rows)
                        {
                            for (int i = 0; i < parameters.Length; i++)
                            {
                                // A row shorter than the column list gets null for its missing
                                // trailing values; extra values are ignored.
                                object value = i < row.Length ? row[i] : null;
                                if (value is IContent content)
                                    parameters[i].SetContent(content);
                                else if (value == null || value is DBNull)
                                    parameters[i].Clear();
                                else
                                    parameters[i].SetObject(value);
                            }
                            command.ExecuteNonQuery();
                        }
                    }
                }
                Commit();
            }
            catch
            {
                Rollback();
                throw;
            }
        }

        #endregion

        #region files, backup and optimization

        /// <summary>
        /// The files of a SQLite database (main and attached)
        /// </summary>
        public IEnumerable<string> Files
        {
            get
            {
                List<string> files = new List<string>();
                // The result columns are seq, name and file. A database without a file, such as an
                // in-memory one, has an empty file name and is skipped; SQL Server gives an empty
                // list.
                if (Type == DatabaseType.SQLite)
                    using (Command command = CreateCommand("PRAGMA database_list"))
                    using (DataReader reader = command.ExecuteReader())
                        while (reader.Read())
                            if (!string.IsNullOrEmpty(reader.GetString(2)))
                                files.Add(reader.GetString(2)!);
                return files;
            }
        }

        public void BackupDatabase(string file)
        {
            // Only a SQLite connection can be copied this way.
            if (connection is not SQLiteConnection sqlite)
                throw new NotSupportedException("Backup of " + Type + " database");
            using (SQLiteConnection destination = new SQLiteConnection(new SQLiteConnectionStringBuilder { DataSource = file }.ConnectionString))
            {
                destination.Open();
                // A page count of -1 copies all pages of the main database in one step.
                sqlite.BackupDatabase(destination, "main", "main", -1, null, 0);
            }
        }

        public void Optimization()
        {
            // VACUUM cannot run inside a transaction, so this must be called with no transaction
            // open.
            if (Type == DatabaseType.SQLite)
            {
                Execute("VACUUM");
                Execute("ANALYZE");
            }
            else
                Execute("EXEC sp_updatestats");
        }

        #endregion

        #region SQL helpers

        private string Quote(string name)
        {
            // Embedded quote characters are doubled: my"t becomes "my""t" on SQLite, and a]b
            // becomes [a]]b] on SQL Server.
            return Type == DatabaseType.SQLite ? "\"" + name.Replace("\"", "\"\"") + "\"" : "[" + name.Replace("]", "]]") + "]";
        }

        private string ColumnList(IEnumerable<Key> columns)
        {
            // Each key's ToString is quoted, giving e.g. "A", "B".
            return string.Join(", ", columns.Select(c => Quote(c.ToString())));
        }

        /// <summary>
        /// Column types that DataReader reads back (SQLite: INTEGER, REAL, TEXT, BLOB; see GetDBDataType)
        /// </summary>
        private string GetTypeName(ContentType contentType, bool isKey)
        {
            switch (Type)
            {
                case DatabaseType.SQLite:
                    // SQLite gets one of its four storage classes, chosen by the .NET type that
                    // GetDBDataType gives.
                    switch (GetDbType(contentType))
                    {
                        // SQLite accepts AUTOINCREMENT only on a column declared INTEGER, so an
                        // AutoIndex column must map to Int64 here for CreateTable to work.
                        case System.Data.DbType.Int64: return "INTEGER";
                        case System.Data.DbType.Double: return "REAL";
                        case System.Data.DbType.Binary: return "BLOB";
                        default: return "TEXT";
                    }
                case DatabaseType.SQLServer:
                    switch (contentType)
                    {
                        case ContentType.Boolean: return "bit";
                        case ContentType.Int: return "int";
                        case ContentType.Rating: return "int";
                        // Matches the IDENTITY(1,1) that CreateTable adds to AutoIndex columns.
                        case ContentType.AutoIndex: return "bigint";
                        case ContentType.Hash: return "bigint";
                        case ContentType.Double: return "float";
                        case ContentType.Date: return "date";
                        case ContentType.DateTime: return "datetime";
                        case ContentType.XML: return "xml";
                        case ContentType.Blob: return "varbinary(max)";
                        // nvarchar(max) cannot be an index key, and 450 characters fill SQL
                        // Server's 900-byte key limit.
                        default: return isKey ? "nvarchar(450)" : "nvarchar(max)";
                    }
                default:
                    // Any other DatabaseType is refused, as in the constructor.
                    throw new SwitchException(typeof(DatabaseType), Type.ToString());
            }
        }

        #endregion
    }
}
