/*
 * Helpers over the ExpressionType flags: bit tests used by the operators' type checks, and a
 * mapping in both directions to the database ContentType. The mapping is not symmetric, since
 * several content types collapse onto one expression type.
 */
using System.Diagnostics.CodeAnalysis;
using PRIVARA.Databases;

namespace PRIVARA.Core {
  internal static class ExpressionTypeExtension {
    /// <summary>
    /// All bits of BOOL must be present, so a combined type that includes BOOL also passes.
    /// </summary>
    internal static bool IsBool(this ExpressionType expressionType) {
      return (expressionType & ExpressionType.BOOL) == ExpressionType.BOOL;
    }
    internal static bool IsInt(this ExpressionType expressionType) {
      return (expressionType & ExpressionType.INT) == ExpressionType.INT;
    }
    internal static bool IsDouble(this ExpressionType expressionType) {
      return (expressionType & ExpressionType.DOUBLE) == ExpressionType.DOUBLE;
    }
    /// <summary>
    /// One of the two numeric flags is enough, so INT, DOUBLE and INT|DOUBLE all count as
    /// numerical.
    /// </summary>
    internal static bool IsNumerical(this ExpressionType expressionType) {
      return (expressionType & (ExpressionType.INT | ExpressionType.DOUBLE)) != 0;
    }
    internal static bool IsText(this ExpressionType expressionType) {
      return (expressionType & ExpressionType.TEXT) == ExpressionType.TEXT;
    }
    internal static ContentType ContentType(this ExpressionType expressionType) {
      // Only single values match. A combined type such as the INT|DOUBLE of prefix minus falls to
      // Blob, and NULL is stored as Text.
      return expressionType switch {
        ExpressionType.NULL => Databases.ContentType.Text,
        ExpressionType.BOOL => Databases.ContentType.Boolean,
        ExpressionType.INT => Databases.ContentType.Int,
        ExpressionType.DOUBLE => Databases.ContentType.Double,
        ExpressionType.TEXT => Databases.ContentType.Text,
        _ => Databases.ContentType.Blob,
      };
    }
    internal static ExpressionType AsExpressionType (this ContentType contentType) {
      // Date maps to INT, DateTime to DOUBLE, Hash to INT and Blob to ANY; mapping back turns INT
      // into Int, so Date does not survive a round trip. A content type not listed throws
      // SwitchException.
      return contentType switch {
        Databases.ContentType.Boolean => ExpressionType.BOOL,
        Databases.ContentType.Int => ExpressionType.INT,
        Databases.ContentType.AutoIndex => ExpressionType.INT,
        Databases.ContentType.Double => ExpressionType.DOUBLE,
        Databases.ContentType.Date => ExpressionType.INT,
        Databases.ContentType.DateTime => ExpressionType.DOUBLE,
        Databases.ContentType.Text      
        or Databases.ContentType.TreeText
        or Databases.ContentType.LimitText => ExpressionType.TEXT,
        Databases.ContentType.Tenor => ExpressionType.TEXT,
        Databases.ContentType.Rating => ExpressionType.TEXT,
        Databases.ContentType.Dictionary => ExpressionType.TEXT,
        Databases.ContentType.XML => ExpressionType.TEXT,
        Databases.ContentType.Blob => ExpressionType.ANY,
        Databases.ContentType.Hash => ExpressionType.INT,
        _ => throw new SwitchException(typeof(ContentType), contentType.ToString()),
      };
    }
  }  
}
