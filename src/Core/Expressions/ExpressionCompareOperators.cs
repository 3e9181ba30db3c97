using System;
using System.Collections.Generic;
using System.Text;

namespace PRIVARA.Core {
  /// <summary>
  /// Equality has priority 9, one above the ordering comparisons at 8, so under the bracketing
  /// rules in ExpressionOperator.ToString an ordering comparison nested inside = or &lt;&gt; is
  /// printed in parentheses.
  /// </summary>
  internal sealed class CompareOperatorEqual : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 9; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorEqual() {
      this.left = null;
      this.right = null;
    }
    /// <summary>
    /// Operands arrive in reverse order: the first call fills right, the second fills left, and a
    /// third call throws. For a = b the parser must hand over b first, then a.
    /// </summary>
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator = !");
      }
    }
    /// <summary>
    /// Both operands must be present, and their ReturnType flags must share at least one bit; INT
    /// against INT|DOUBLE passes because they share INT, while two types with no common flag are
    /// rejected before any evaluation happens.
    /// </summary>
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator = ");
      }
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (=)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      // A null left value returns null without evaluating the right operand, so callers receive
      // null rather than false when a value is missing.
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      // Two ints compare exactly here, before any conversion to double can take place.
      if (l is int a && r is int b) {
        return a == b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 == d2;
        }
      }
      // Reached when either side does not convert, for example a bool or an unparsable text. If
      // the left is 5 and the right is "x", the left converts but the right does not, so "5" and
      // "x" are compared as texts. string.Equals is ordinal and case-sensitive, so "abc" and "ABC"
      // differ.
      return l.ToString().Equals(r.ToString());
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, this.left, "=", right);
    }

    /// <summary>
    /// Needs both operands filled, which PerformPostParsingCheck ensures; keys are added to the
    /// caller's set, left operand first.
    /// </summary>
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Mirrors CompareOperatorEqual with each result negated; a null operand still yields null, never
  /// true.
  /// </summary>
  internal sealed class CompareOperatorNotEqual : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 9; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorNotEqual() {
      this.left = null;
      this.right = null;
    }
    /// <summary>
    /// Same reverse filling as =: right operand first, then left, and a third operand throws.
    /// </summary>
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator <> !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator <> ");
      }
      // The operand types must share a flag, exactly as for =.
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (<>)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      if (l is int a && r is int b) {
        return a != b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 != d2;
        }
      }
      // The text fallback negates ordinal equality, so 5 against "x" gives true and "a" against
      // "a" gives false.
      return !l.ToString().Equals(r.ToString());
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "<>" , right);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Ordering comparison at priority 8; the three ordering classes after it repeat its structure
  /// and differ only in the operator applied.
  /// </summary>
  internal sealed class CompareOperatorLess : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 8; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorLess() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator < !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator < ");
      }
      // The shared-flag rule applies here too, so mismatched operand types fail during parsing,
      // not during evaluation.
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (<)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      if (l is int a && r is int b) {
        return a < b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 < d2;
        }
      }
      // string.CompareTo uses the current culture, not ordinal order; for two unparsable texts
      // such as "apple" and "banana" the result is true.
      return l.ToString().CompareTo(r.ToString()) < 0;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, this.left, "<", right);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Same as &lt; except that ties count as true.
  /// </summary>
  internal sealed class CompareOperatorLessEqual : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 8; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorLessEqual() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator <= !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator <= ");
      }
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (<=)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      // 3 <= 3 is true on this int path, and equal texts such as "b" <= "b" are true on the text
      // path below.
      if (l is int a && r is int b) {
        return a <= b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 <= d2;
        }
      }
      return l.ToString().CompareTo(r.ToString()) <= 0;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "<=", right);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Greater-than at priority 8, built the same way as &lt;.
  /// </summary>
  internal sealed class CompareOperatorGreater : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 8; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorGreater() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator > !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator > ");
      }
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (>)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      if (l is int a && r is int b) {
        return a > b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 > d2;
        }
      }
      // On the text path "b" against "a" compares positive, so the result is true; bool values are
      // compared through their texts "True" and "False".
      return l.ToString().CompareTo(r.ToString()) > 0;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, ">", right);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Greater-or-equal at priority 8; ties count as true on every path.
  /// </summary>
  internal sealed class CompareOperatorGreaterEqual : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 8; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 2; } }
    internal CompareOperatorGreaterEqual() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator >= !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator >= ");
      }
      if ((this.left.ReturnType & this.right.ReturnType) == 0) {
        throw new ArgumentException("Incompatible data types for a comparison (>=)!");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      var l = this.left.Evaluate(provider);
      if (l == null) {
        return null;
      }
      var r = this.right.Evaluate(provider);
      if (r == null) {
        return null;
      }
      if (l is int a && r is int b) {
        return a >= b;
      }
      double? d1 = Expression.ToDouble(l);
      if (d1.HasValue) {
        double? d2 = Expression.ToDouble(r);
        if (d2.HasValue) {
          return d1 >= d2;
        }
      }
      // Culture-sensitive text comparison as in <; equal texts give true.
      return l.ToString().CompareTo(r.ToString()) >= 0;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, ">=", right);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }
}
