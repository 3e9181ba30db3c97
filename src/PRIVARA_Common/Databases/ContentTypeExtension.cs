/*
 * Translates between type names, CLR values, the ContentType enum and ADO.NET DbType. Text
 * identifiers go through ParseContentType, and runtime values and reader field types go through
 * GetContentType and GetContent_Type. GetDBDataType then picks the DbType used for the target
 * database. GetContent_Type and GetContentType call each other: primitive types are instantiated
 * and classified by value, and Type objects passed as values are routed back to the type path.
 * IsSuitableForDrilldown is a fixed per-content-type table.
 */
using System;
using System.Collections.Generic;

namespace PRIVARA.Databases {
   internal static class ContentTypeExtension {
      /// <summary>
      /// Matching ignores surrounding whitespace and case, so " nvarchar " gives Text. Several
      /// synonyms map to one content type: BIGINT and HASH both give Hash, and UNIQUEIDENTIFIER
      /// gives AutoIndex. TreeText has no identifier here. Unknown names throw ArgumentException
      /// with the input in the message.
      /// </summary>
      public static ContentType ParseContentType(this string s) {
         switch (s.Trim().ToUpperInvariant()) {
         case "BOOL":
         case "BIT":
         case "BOOLEAN":
            return ContentType.Boolean;
         case "INT":
         case "INTEGER":
            return ContentType.Int;
         case "UNIQUEIDENTIFIER":
         case "AUTOINDEX":
            return ContentType.AutoIndex;
         case "REAL":
         case "NUMERIC":
         case "DECIMAL":
         case "DOUBLE":
         case "FLOAT":
            return ContentType.Double;
         case "DATE":
            return ContentType.Date;
         case "TIME":
         case "DATETIME":
            return ContentType.DateTime;
         case "TEXT":
         case "VARCHAR":
         case "STRING":
         case "NCHAR":
         case "NVARCHAR":
            return ContentType.Text;
         case "TENOR":
            return ContentType.Tenor;
         case "RATING":
            return ContentType.Rating;
         case "DICT":
         case "DICTIONARY":
            return ContentType.Dictionary;
         case "XML":
            return ContentType.XML;
         case "LIMITTEXT":
            return ContentType.LimitText;
         case "BLOB":
         case "NONE":
         case "BINARY":
         case "VARBINARY":
            return ContentType.Blob;
         case "HASH":
         case "BIGINT":
            return ContentType.Hash;
         default:
            throw new ArgumentException(s + " is invalid identifier for content type");
         }
      }

      /// <summary>
      /// The SQLite branch stores Boolean, Int, Date, Rating and Hash as Int64 and stores DateTime
      /// as Double. SQL Server gets native Boolean, Int32, Date, DateTime and Xml types instead.
      /// For either database an unlisted content type throws, and an unlisted database throws
      /// before the content type is looked at.
      /// </summary>
      public static System.Data.DbType GetDBDataType(this ContentType contentType, DatabaseType databaseType) {
         switch (databaseType) {
         case DatabaseType.SQLite:
            switch (contentType) {
            case ContentType.Boolean: return System.Data.DbType.Int64;
            case ContentType.Int: return System.Data.DbType.Int64;
            case ContentType.AutoIndex: return System.Data.DbType.Int64;
            case ContentType.Double: return System.Data.DbType.Double;
            case ContentType.Date: return System.Data.DbType.Int64;
            case ContentType.DateTime: return System.Data.DbType.Double;
            case ContentType.Text: return System.Data.DbType.String;
            case ContentType.TreeText: return System.Data.DbType.String;
            case ContentType.LimitText: return System.Data.DbType.String;
            case ContentType.Tenor: return System.Data.DbType.String;
            case ContentType.Rating: return System.Data.DbType.Int64;
            case ContentType.Dictionary: return System.Data.DbType.String;
            case ContentType.XML: return System.Data.DbType.String;
            case ContentType.Blob: return System.Data.DbType.Binary;
            case ContentType.Hash: return System.Data.DbType.Int64;
            default:
               throw new PRIVARA.Core.SwitchException(typeof(ContentType), contentType.ToString());
            }
         case DatabaseType.SQLServer:
            switch (contentType) {
            case ContentType.Boolean: return System.Data.DbType.Boolean;
            case ContentType.Int: return System.Data.DbType.Int32;
            case ContentType.AutoIndex: return System.Data.DbType.Int64;
            case ContentType.Double: return System.Data.DbType.Double;
            case ContentType.Date: return System.Data.DbType.Date;
            case ContentType.DateTime: return System.Data.DbType.DateTime;
            case ContentType.Text: return System.Data.DbType.String;
            case ContentType.TreeText: return System.Data.DbType.String;
            case ContentType.LimitText: return System.Data.DbType.String;
            case ContentType.Tenor: return System.Data.DbType.String;
            case ContentType.Rating: return System.Data.DbType.Int32;
            case ContentType.Dictionary: return System.Data.DbType.String;
            case ContentType.XML: return System.Data.DbType.Xml;
            case ContentType.Blob: return System.Data.DbType.Binary;
            case ContentType.Hash: return System.Data.DbType.Int64;
            default:
               throw new PRIVARA.Core.SwitchException(typeof(ContentType), contentType.ToString());
            }
         default:
            throw new PRIVARA.Core.SwitchException(typeof(DatabaseType), databaseType.ToString());
         }
      }

      /// <summary>
      /// A primitive type is instantiated with its default value and classified by GetContentType:
      /// typeof(long) yields a boxed 0L with TypeCode.Int64, hence Hash. Other types fall back to
      /// the short type name. For example, typeof(decimal) has FullName System.Decimal, the part
      /// after the last '.' is Decimal, and ParseContentType maps that to Double. A short name with
      /// no match throws ArgumentException.
      /// </summary>
      public static ContentType GetContent_Type(this Type type) {
         // field types of a DbDataReader without a content type name (SQLite: Int64, Byte[], Object)
         if (type.IsPrimitive) return GetContentType(Activator.CreateInstance(type));
         if (type == typeof(byte[])) return ContentType.Blob;
         if (type == typeof(object)) return ContentType.Text;
         var name = type.FullName;
         int index = name.LastIndexOf(Type.Delimiter);
         if (index != -1) name = name.Substring(index + 1);
         return ParseContentType(name);
      }

      /// <summary>
      /// Classifies by the value's TypeCode. Null gives TypeCode.Empty and thus Blob, as does
      /// DBNull. Object-coded values are tested against the known content classes in order, then
      /// IContent supplies its own content type, and a Type is resolved by GetContent_Type.
      /// Anything else becomes Blob. Integers up to 32 bits, signed or not, give Int, and 64-bit
      /// ones give Hash.
      /// </summary>
      public static ContentType GetContentType(this object obj) {
         switch (Type.GetTypeCode(obj?.GetType())) {
         case TypeCode.Empty: return ContentType.Blob;
         case TypeCode.Object:
            if (obj is Core.Date) return ContentType.Date;
            if (obj is Core.Tenor) return ContentType.Tenor;
            if (obj is Core.Rating) return ContentType.Rating;
            if (obj is Core.DrillDownDictionary) return ContentType.Dictionary;
            if (obj is Core.IContent content) return content.ContentType;
            if (obj is Type type) return GetContent_Type(type);
            return ContentType.Blob;
         case TypeCode.DBNull: return ContentType.Blob;
         case TypeCode.Boolean: return ContentType.Boolean;
         case TypeCode.Char: return ContentType.Text;
         case TypeCode.SByte:
         case TypeCode.Byte:
         case TypeCode.Int16:
         case TypeCode.UInt16:
         case TypeCode.Int32:
         case TypeCode.UInt32:
            return ContentType.Int;
         case TypeCode.Int64:
         case TypeCode.UInt64:
            return ContentType.Hash;
         case TypeCode.Single:
         case TypeCode.Double:
         case TypeCode.Decimal:
            return ContentType.Double;
         case TypeCode.DateTime: return ContentType.DateTime;
         case TypeCode.String: return ContentType.Text;
         default:
            throw new Core.SwitchException(typeof(TypeCode), Type.GetTypeCode(obj?.GetType()).ToString());
         }
      }

      /// <summary>
      /// A narrower and stricter lookup than ParseContentType. The name is upper-cased but not
      /// trimmed, and fewer synonyms are accepted: there is no DATE, VARCHAR or FLOAT. An unknown
      /// name throws SwitchException rather than ArgumentException.
      /// </summary>
      public static ContentType GetDefaultContentType(string dbTypeName) {
         switch (dbTypeName.ToUpperInvariant()) {
         case "BIT":
         case "BOOL":
         case "BOOLEAN":
            return ContentType.Boolean;
         case "INT":
         case "INTEGER":
            return ContentType.Int;
         case "REAL":
         case "NUMERIC":
         case "DOUBLE":
            return ContentType.Double;
         case "TEXT":
         case "STRING":
            return ContentType.Text;
         case "XML":
            return ContentType.XML;
         case "BLOB":
            return ContentType.Blob;
         default:
            throw new Core.SwitchException(typeof(System.Data.DbType), dbTypeName);
         }
      }

      /// <summary>
      /// Returns true for Boolean, Int, Date, the three text kinds, Tenor and Rating. Returns false
      /// for AutoIndex, Double, DateTime, Dictionary, XML, Blob and Hash. Any other value throws.
      /// </summary>
      public static bool IsSuitableForDrilldown(this ContentType contentType) {
         switch (contentType) {
         case ContentType.Boolean: return true;
         case ContentType.Int: return true;
         case ContentType.AutoIndex: return false;
         case ContentType.Double: return false;
         case ContentType.Date: return true;
         case ContentType.DateTime: return false;
         case ContentType.Text: return true;
         case ContentType.TreeText: return true;
         case ContentType.LimitText: return true;
         case ContentType.Tenor: return true;
         case ContentType.Rating: return true;
         case ContentType.Dictionary: return false;
         case ContentType.XML: return false;
         case ContentType.Blob: return false;
         case ContentType.Hash: return false;
         default:
            throw new Core.SwitchException(typeof(ContentType), contentType.ToString());
         }
      }
   }
}
