using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Reflection;
using System.Text;

namespace PRIVARA.Core {
  /// <summary>
  /// Represents an expression of different operators and functions that hold text, boolean, number or null values
  /// </summary>
  internal class Expression {
    /// <summary>
    /// Checks if this expression holds any computations
    /// </summary>
    internal bool IsEmpty { get {
        return this.root == null;
      } }
    /// <summary>
    /// Gets the expected type that the expression will return
    /// </summary>
    internal ExpressionType ReturnType { get {
        return this.IsEmpty ? ExpressionType.NULL : this.root.ReturnType;
      } }
    private readonly IExpression root;
    private readonly string stringRepresentation;

    /// <summary>
    /// Constructor for a empty expression
    /// </summary>
    internal Expression() {
      this.root = null;
      this.stringRepresentation = string.Empty;
    }
    /// <summary>
    /// Constructor for general expression by parsing the expression string
    /// </summary>
    /// <param name="expressionString">string representation of the expression</param>
    internal Expression(string expressionString) : this() {
      if (!string.IsNullOrEmpty(expressionString)) {
        stringRepresentation = expressionString;
        this.root = Parser.ParseExpression(expressionString);
        // Single-line input is replaced by the text printed from the parsed tree, so equality and
        // hashing compare the normalized form. Multi-line input keeps its original text, including
        // line breaks.
        if (this.root != null && !expressionString.Contains(Environment.NewLine)) {
          var sb = new StringBuilder();
          this.root.ToString(sb);
          stringRepresentation = sb.ToString();
        }
      }
    }
    /// <summary>
    /// Equality is decided only by the stored text, not by the parsed tree. Two empty expressions
    /// are equal because both hold string.Empty.
    /// </summary>
    public static bool operator ==(Expression a, Expression b) {
      if (ReferenceEquals(a, b)) {
        return true;
      }
      // Casting to object avoids calling this operator recursively.
      if ((object)a == null || (object)b == null) {
        return false;
      }
      return string.Equals(a.stringRepresentation, b.stringRepresentation);

    }
    public static bool operator !=(Expression a, Expression b) {
      if (ReferenceEquals(a, b)) {
        return false;
      }
      if ((object)a == null || (object)b == null) {
        return true;
      }
      return !string.Equals(a.stringRepresentation, b.stringRepresentation);

    }
    public override bool Equals(object obj) {
      if (ReferenceEquals(this, obj)) {
        return true;
      }
      if (!(obj is Expression a)) {
        return false;
      }
      return string.Equals(this.stringRepresentation, a.stringRepresentation);
    }
    /// <summary>
    /// The hash is built from the same text that Equals compares, so the two stay consistent. The
    /// text is never null because the constructor starts from string.Empty.
    /// </summary>
    public override int GetHashCode() {
      return this.stringRepresentation.GetHashCode();
    }

    /// <summary>
    /// Evaluates the expression and provides the result
    /// </summary>
    /// <param name="provider">the provider of possible key values for this expression</param>
    /// <returns>the evaluated expression</returns>
    internal object Evaluate(IExpressionValueProvider provider) {
      if (this.root == null) {
        return null;
      }
      return this.root.Evaluate(provider);
    }
    public override string ToString() {
      return this.stringRepresentation;
    }
    /// <summary>
    /// Aggregates all Keys that are required for the expression to be evaluated successfully.
    /// </summary>
    public HashSet<Key> GetRequiredKeys() {
      // An empty expression returns null rather than an empty set, so callers must check for null.
      if (this.root == null) {
        return null;
      }
      var hashSet = new HashSet<Key>();
      this.root.GetRequiredKeys(hashSet);
      return hashSet;
    }
    /// <summary>
    /// converts an object to a double, if possible
    /// </summary>
    /// <param name="obj">the object</param>
    /// <returns>the double if this could be retrieved</returns>
    internal static double? ToDouble(object obj) {
      // Ints are widened to double and strings are parsed. An empty string, or a parse result of
      // NaN, gives null, so "abc" counts as "not a number" rather than as NaN.
      if (obj is double d) {
        return d;
      }
      if (obj is int i) {
        return i;
      }
      if (obj is string s) {
        if (string.IsNullOrEmpty(s)) {
          return null;
        }
        double n = Parser.ParseDouble(s, true, true);
        if (!double.IsNaN(n)) {
          return n;
        }
        return null;
      }
      return null;
    }
    /// <summary>
    /// Converts an object to an int, if possible
    /// </summary>
    /// <param name="obj">the object</param>
    /// <returns>the int if this could be retrieved</returns>
    internal static int? ToInt(object obj) {
      if (obj is int n) {
        return n;
      }
      if (obj is double d) {
        return (int)d;
      }
      return null;
    }

    internal static List<string> GetListOfFunctions() {
      var result = new List<string>();

      // Only assemblies with an entry point are scanned.
      foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
        if (a.EntryPoint == null) {
          continue;
        }
        Type[] types;
        try {
          types = a.GetTypes();
        }
        catch (ReflectionTypeLoadException ex) {
          types = ex.Types;
        }
        if (types == null) {
          continue;
        }

        for (int i = 0; i < types.Length; i++) {
          if (types[i] == null) {
            continue;
          }
          Type t = types[i];
          // General Expressions       
          if (t.IsSubclassOf(typeof(FunctionExpression))) {
            // An instance is created only to read its Name, so every FunctionExpression subclass
            // needs a parameterless constructor, which may be non-public.
            var ex = (FunctionExpression)Activator.CreateInstance(t, nonPublic: true);
            if (ex != null) {
              result.Add(ex.Name);
            }
          }
          // Sqlite Functions
          else if (t.IsSubclassOf(typeof(SQLiteFunction))) {
            var name = t.GetCustomAttribute<SQLiteFunctionAttribute>();
            // SQLite functions with no name or marked Obsolete are left out of the list.
            if (name != null && !string.IsNullOrEmpty(name.Name) && t.GetCustomAttribute<ObsoleteAttribute>() == null) {
              result.Add(name.Name);
            }
          }
        }
      }

      return result;
    }
  }
}
