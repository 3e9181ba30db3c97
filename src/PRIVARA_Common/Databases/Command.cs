/*
 * Wraps one provider DbCommand together with its owning Database so callers run SQL the same way
 * on SQLite and SQL Server. The Database's Type picks the provider-specific branch for query
 * detection, parameter creation and auto-ID retrieval. Its GetDbType maps content types for new
 * parameters. Readers and parameters are handed out wrapped in DataReader and Parameter.
 */
using System;
using System.Data.Common;

namespace PRIVARA.Databases {
   internal sealed class Command : IDisposable {

      readonly Database db;
      DbCommand command;

      internal Command(Database db, DbCommand command) {
         this.db = db;
         this.command = command;
      }

      /// <summary>
      /// Exceptions from the provider's Dispose are swallowed and command is set to null either
      /// way, so a second Dispose or Close does nothing; after that the wrapper can no longer
      /// execute anything.
      /// </summary>
      public void Dispose() {
         try {
            if (command != null)
               command.Dispose();
         }
         catch (Exception) { }
         finally {
            command = null;
         }
      }

      public void Close() {
         Dispose();
      }

      public static bool IsNonQuery(DatabaseType dbType, string SQL) {
         SQL = Core.Tools.DeepTrim(SQL);
         switch (dbType) {
         case DatabaseType.SQLite:
            if (SQL.StartsWith("SELECT ", StringComparison.InvariantCultureIgnoreCase) || SQL.StartsWith("PRAGMA ", StringComparison.InvariantCultureIgnoreCase))
               return false;
            return true;
         case DatabaseType.SQLServer:
            return !SQL.StartsWith("SELECT ", StringComparison.InvariantCultureIgnoreCase);
         default:
            throw new Core.SwitchException(typeof(DatabaseType), dbType.ToString());
         }
      }

      public bool IsNonQuery() {
         return IsNonQuery(db.Type, command.CommandText);
      }

      public int ExecuteNonQuery() {
         return command.ExecuteNonQuery();
      }

      /// <summary>
      /// autoID stays -1 unless a branch sets it. SQLite reads the connection's last inserted
      /// rowid, narrowed to int. SQL Server scans the parameters for Direction ReturnValue, and the
      /// last such parameter wins.
      /// </summary>
      public int ExecuteNonQuery(out int autoID) {
         autoID = -1;
         int rows = command.ExecuteNonQuery();
         switch (db.Type) {
         case DatabaseType.SQLite:
            autoID = (int)db.LastInsertRowId;
            break;
         case DatabaseType.SQLServer:
            foreach (DbParameter dbParameter in command.Parameters)
               if (dbParameter.Direction == System.Data.ParameterDirection.ReturnValue)
                  autoID = (int)dbParameter.Value;
            break;
         default:
            throw new Core.SwitchException(typeof(DatabaseType), db.Type.ToString());
         }
         return rows;
      }

      public Parameter CreateAndAddParameter(ContentType contentType, string parameterName) {
         DbParameter dbParameter;
         switch (db.Type) {
         case DatabaseType.SQLite:
            // SQLite receives the parameter name upper-cased with the invariant culture, while SQL
            // Server receives it unchanged. Both add the parameter to the command before returning
            // the wrapper.
            dbParameter = new System.Data.SQLite.SQLiteParameter(parameterName.ToUpperInvariant(), db.GetDbType(contentType));
            command.Parameters.Add(dbParameter);
            return new Parameter(dbParameter);
         case DatabaseType.SQLServer:
            dbParameter = new System.Data.SqlClient.SqlParameter(parameterName, db.GetDbType(contentType));
            command.Parameters.Add(dbParameter);
            return new Parameter(dbParameter);
         default:
            throw new Core.SwitchException(typeof(DatabaseType), db.Type.ToString());
         }
      }

      public void AddParameter(Parameter parameter) {
         command.Parameters.Add(parameter.DbParameter);
      }

      public DataReader ExecuteReader() {
         return new DataReader(command.ExecuteReader());
      }
   }
}
