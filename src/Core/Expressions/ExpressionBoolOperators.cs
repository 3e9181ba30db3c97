/*
 * Implements the postfix IS NULL test as a node of the expression tree. The parser hands it its
 * single operand through AddReverse, PerformPostParsingCheck confirms the operand arrived, and
 * Evaluate turns that operand's value into a boolean.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PRIVARA.Core {
  internal sealed class BooleanOperatorISNULL : ExpressionOperator {
    private IExpression leaf;
    /// <summary>
    /// Priority 7 is below every other operator priority in these classes, so ToString brackets the
    /// operand only if its priority is lower still.
    /// </summary>
    public override int Priority { get { return 7; } }
    public override ExpressionType ReturnType { get { return ExpressionType.BOOL; } }
    public override int InputExpressionCount { get { return 1; } }
    internal BooleanOperatorISNULL() {
      this.leaf = null;
    }
    public override void AddReverse(IExpression expression) {
      if (this.leaf == null) {
        this.leaf = expression;
      }
      else {
        throw new ArgumentException("Too much arguments for operator IS NULL !");
      }
    }

    public override void PerformPostParsingCheck() {
      if (this.leaf == null) {
        throw new InvalidOperationException("Missing argument for IS NULL");
      }
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      // Gives true or false even when the operand is null, so unlike the comparisons this operator
      // never passes null upward.
      return this.leaf.Evaluate(provider) == null;
    }
    public override void ToString(StringBuilder builder) {
      ToString(builder, leaf, " IS NULL ", null);
    }

    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      this.leaf.GetRequiredKeys(hashSet);
    }
  }
}
