using System;
using System.Collections.Generic;
using System.Text;

namespace PRIVARA.Core {
  /// <summary>
  /// Priority 16 is the highest here, so ToString puts any operator operand other than a function
  /// in parentheses, as in -(a+b) or -(-x).
  /// </summary>
  internal sealed class DoubleOperatorPrefixMinus : ExpressionOperator {
    private IExpression leaf;
    public override int Priority { get { return 16; } }
    /// <summary>
    /// Declares both numeric flags because the result type follows whatever the operand turns out
    /// to be at run time.
    /// </summary>
    public override ExpressionType ReturnType { get { return ExpressionType.INT | ExpressionType.DOUBLE; } }
    public override int InputExpressionCount { get { return 1; } }
    internal DoubleOperatorPrefixMinus() {
      this.leaf = null;
    }
    /// <summary>
    /// Unlike the binary operators, no numeric type check is made here or in
    /// PerformPostParsingCheck; only the operand count is enforced.
    /// </summary>
    public override void AddReverse(IExpression expression) {
      if (this.leaf == null) {
        this.leaf = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for prefix - !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.leaf == null) {
        throw new InvalidOperationException("Expected one argument for the operator prefix -");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      object l = this.leaf.Evaluate(provider);
      // An int stays an int and a double stays a double, so the int 3 becomes the int -3; any
      // other value, including a text or null, yields null.
      return l switch
      {
        double d => -d,
        int i => -i,
        _ => null
      };
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, null, "-", leaf);
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.leaf.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Addition has priority 12, the same as subtraction, so the tree (a+b)-c prints as a+b-c, while
  /// a-(b+c) keeps its parentheses because an equal-priority right operand is always bracketed.
  /// </summary>
  internal sealed class DoubleOperatorPlus : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 12; } }
    /// <summary>
    /// Declared DOUBLE even for int operands, matching Evaluate, which returns 2+3 as the double
    /// 5.0.
    /// </summary>
    public override ExpressionType ReturnType { get { return ExpressionType.DOUBLE; } }
    public override int InputExpressionCount { get { return 2; } }
    internal DoubleOperatorPlus() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      // Checked before a slot is filled, so an operand whose declared type lacks both numeric
      // flags fails during parsing rather than evaluating to null later.
      if (!expression.ReturnType.IsNumerical()) {
        throw new ArgumentException("Numerical Expression expected for operator + !");
      }
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator + !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator +");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      double? l = Expression.ToDouble(left.Evaluate(provider));
      if (l.HasValue) {
        double? r = Expression.ToDouble(right.Evaluate(provider));
        if (r.HasValue) {
          return l + r;
        }
      }
      return null;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "+", right);
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Subtraction shares the priority and evaluation rules of +; the ints 5 and 7 give the double
  /// -2.0.
  /// </summary>
  internal sealed class DoubleOperatorMinus : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 12; } }
    public override ExpressionType ReturnType { get { return ExpressionType.DOUBLE; } }
    public override int InputExpressionCount { get { return 2; } }
    internal DoubleOperatorMinus() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (!expression.ReturnType.IsNumerical()) {
        throw new ArgumentException("Numerical Expression expected for operator - !");
      }
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator - !");
      }
    }

    public override void PerformPostParsingCheck() {
      if (this.left == null || this.right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator -");
      }
    }

    /// <summary>
    /// Operand order matters here: left is the value that was filled second by AddReverse, and
    /// right the one filled first.
    /// </summary>
    public override object Evaluate(IExpressionValueProvider provider) {
      double? l = Expression.ToDouble(left.Evaluate(provider));
      if (l.HasValue) {
        double? r = Expression.ToDouble(right.Evaluate(provider));
        if (r.HasValue) {
          return l - r;
        }
      }
      return null;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "-", right);
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Priority 14 binds tighter than + and -, so (a+b)*c keeps its parentheses in ToString and a*b+c
  /// needs none.
  /// </summary>
  internal sealed class DoubleOperatorMult : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 14; } }
    public override ExpressionType ReturnType { get { return ExpressionType.DOUBLE; } }
    public override int InputExpressionCount { get { return 2; } }
    internal DoubleOperatorMult() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (!expression.ReturnType.IsNumerical()) {
        throw new ArgumentException("Numerical Expression expected for operator * !");
      }
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator * !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (left == null || right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator *");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      double? l = Expression.ToDouble(left.Evaluate(provider));
      if (l.HasValue) {
        double? r = Expression.ToDouble(right.Evaluate(provider));
        if (r.HasValue) {
          return l * r;
        }
      }
      return null;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "*", right);
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }

  /// <summary>
  /// Division has the priority of *, so a/(b*c) is printed with parentheses and a/b*c without.
  /// </summary>
  internal sealed class DoubleOperatorDiv : ExpressionOperator {
    private IExpression left;
    private IExpression right;
    public override int Priority { get { return 14; } }
    public override ExpressionType ReturnType { get { return ExpressionType.DOUBLE; } }
    public override int InputExpressionCount { get { return 2; } }
    internal DoubleOperatorDiv() {
      this.left = null;
      this.right = null;
    }
    public override void AddReverse(IExpression expression) {
      if (!expression.ReturnType.IsNumerical()) {
        throw new ArgumentException("Numerical Expression expected for operator / !");
      }
      if (this.right == null) {
        this.right = expression;
      }
      else if (this.left == null) {
        this.left = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator / !");
      }
    }
    public override void PerformPostParsingCheck() {
      if (left == null || right == null) {
        throw new InvalidOperationException("Expected two arguments for the operator / ");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      double? l = Expression.ToDouble(left.Evaluate(provider));
      if (l.HasValue) {
        double? r = Expression.ToDouble(right.Evaluate(provider));
        // A zero divisor yields null instead of an infinity or NaN, so 1/0 and 0/0 both evaluate
        // to null; 7/2 gives 3.5 because both sides are doubles.
        if (r.HasValue && r != 0.0) {
          return l / r;
        }
      }
      return null;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, left, "/", right);
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.left.GetRequiredKeys(hashSet);
      this.right.GetRequiredKeys(hashSet);
    }
  }
}
