/*
 * Wraps a possibly null DbDataReader and converts its columns into the program's own value types:
 * Date, Tenor, Rating, ContentDouble, XML and string dictionaries. Callers call Read to step to
 * each row, then call the typed getters with a zero-based column index. Most getters turn a
 * database NULL into null or an empty value rather than throwing. HasRows and FieldCount cope with
 * a missing reader, but Read and the getters dereference it directly. None of them may therefore
 * be called after Close or Dispose, which close the reader and forget it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SQLite;
using System.Text.Json;
using System.Xml;

using PRIVARA.Core;

namespace PRIVARA.Databases
{
    /// <summary>
    /// A wrapper for DbDataReader to ease the reading of generic data.
    /// 
    /// Concurrency considerations ...
    ///   It is only possible to read data while DbDataReader is in reading mode
    /// 
    /// </summary>
    internal sealed class DataReader : IDisposable
    {
        #region fields

        /// <summary>
        /// Null when none was given or after Dispose; only HasRows, FieldCount and Dispose check
        /// for that.
        /// </summary>
        private DbDataReader? reader;

        #endregion

        #region control

        public DataReader(DbDataReader? reader)
        {
            this.reader = reader;
        }
        #endregion

        #region properties and methods

        public bool HasRows
        {
            get
            {
                return reader != null && reader.HasRows;
            }
        }

        public int FieldCount
        {
            get
            {
                return reader != null ? reader.FieldCount : 0;
            }
        }

        /// <summary>
        /// Closes the reader and then clears the field, so later Dispose or Close calls do nothing.
        /// </summary>
        public void Dispose()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
        }

        public void Close()
        {
            Dispose();
        }

        public bool Read()
        {
            return reader!.Read();
        }

        public bool IsNull(int column)
        {
            return reader!.IsDBNull(column);
        }


        /// <summary>
        /// Booleans are stored as integers: any nonzero value, e.g. 1 or -1, gives true.
        /// </summary>
        public bool GetBool(int column)
        {
            return reader!.GetInt32(column) != 0;
        }

        public int GetInt(int column)
        {
            return reader!.GetInt32(column);
        }

        public long GetLong(int column)
        {
            return reader!.GetInt64(column);
        }

        public double GetDouble(int column)
        {
            return reader!.GetDouble(column);
        }

        public ContentDouble? GetContentDouble(int column)
        {
            return reader!.IsDBNull(column) ? null : new ContentDouble(reader.GetDouble(column));
        }

        public string? GetString(int column)
        {
            return reader!.IsDBNull(column) ? null : reader.GetString(column);
        }

        /// <summary>
        /// Chooses the conversion from the column's .NET type name. Text goes through Date.Parse,
        /// and any Int... type is taken as a day serial. Anything else is read as DateTime and its
        /// OLE Automation value is truncated, so 45000.75 becomes day 45000 and the time is lost.
        /// NULL gives an empty Date, which Parameter.Set(Date) writes back as null.
        /// </summary>
        public Date GetDate(int column)
        {
            if (reader!.IsDBNull(column))
                return new Date();

            if (reader.GetFieldType(column).Name == "String")
                return Date.Parse(reader.GetString(column));
            else if (reader.GetFieldType(column).Name.StartsWith("Int"))
                return new Date(reader.GetInt32(column));
            else
                return new Date((int)reader.GetDateTime(column).ToOADate());
        }

        /// <summary>
        /// NULL yields default(DateTime), which equals DateTime.MinValue and is what
        /// Parameter.Set(DateTime) turns back into null. Double columns hold OLE Automation dates;
        /// text is parsed with DateTime.Parse under the current culture.
        /// </summary>
        public DateTime GetDateTime(int column)
        {
            if (reader!.IsDBNull(column))
                return new DateTime();

            if (reader.GetFieldType(column).Name == "String")
                return DateTime.Parse(reader.GetString(column));
            else if (reader.GetFieldType(column).Name == "Double")
                return DateTime.FromOADate(reader.GetDouble(column));
            else
                return reader.GetDateTime(column);
        }

        internal Tenor GetTenor(int column)
        {
            return reader!.IsDBNull(column) ? new Tenor() : Tenor.Parse(reader.GetString(column));
        }

        /// <summary>
        /// Uses the untyped indexer because a rating may be stored as an integer or as text. Byte,
        /// long and int values are cast to the byte rating id; any other value is passed through
        /// its string form. NULL gives default(Rating).
        /// </summary>
        internal Rating GetRating(int column)
        {
            var value = reader![column];
            if (value != null && value is not DBNull)
            {
                if (value is byte b)
                    return new Rating(b);
                else if (value is long i)
                    return new Rating((byte)i);
                else if (value is int j)
                    return new Rating((byte)j);
                else
                    return new Rating(value.ToString() ?? string.Empty);
            }
            return default;
        }

        public XmlElement? GetXML(int column)
        {
            return reader!.IsDBNull(column) ? null : XMLFile.Parse(reader.GetString(column));
        }

        public XmlElement? GetXML(int column, string DTD)
        {
            return reader!.IsDBNull(column) ? null : XMLFile.Parse(reader.GetString(column), DTD);
        }

        /// <summary>
        /// Expects the column to hold a JSON object of string values, the form
        /// Parameter.Set(Dictionary) writes.
        /// </summary>
        public Dictionary<string, string>? GetDictionary(int column)
        {
            return reader!.IsDBNull(column) ? null : JsonSerializer.Deserialize<Dictionary<string, string>>(reader.GetString(column));
        }

        public Span<byte> GetBlob(int column)
        {
            throw new NotImplementedException("GetBlob is not implemented yet");
        }

        public object? Get(int column)
        {
            return reader![column];
        }

        /// <summary>
        /// Columns without a name get a placeholder built from the index, e.g. "Column 3" for
        /// column 3.
        /// </summary>
        public string GetName(int column)
        {
            var name = reader!.GetName(column);
            return string.IsNullOrEmpty(name) ? "Column " + column.ToString() : name;
        }

        /// <summary>
        /// Maps the column's .NET field type to a ContentType through the GetContent_Type
        /// extension.
        /// </summary>
        public ContentType GetContentType(int column)
        {
            return reader!.GetFieldType(column).GetContent_Type();
        }
        #endregion
    }
}
