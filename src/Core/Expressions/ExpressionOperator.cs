/*
 * Base for operator nodes in the expression tree: it fixes the contract that the parser fills and
 * checks (AddReverse, PerformPostParsingCheck) and supplies the shared rendering, which decides
 * where parentheses go by comparing Priority values.
 */
using System.Collections.Generic;
using System.Text;

namespace PRIVARA.Core {
  /// <summary>
  /// Provides a abstract fundamental class for all operators available in the parser
  /// </summary>
  internal abstract class ExpressionOperator : IExpression {
    public abstract ExpressionType ReturnType { get; }
    public abstract int Priority { get; }
    public abstract int InputExpressionCount { get; }

    public abstract object Evaluate(IExpressionValueProvider provider);
    /// <summary>
    /// Receives operands in reverse order; each subclass decides which slot each call fills and
    /// when to throw.
    /// </summary>
    public abstract void AddReverse(IExpression expression);
    public abstract void PerformPostParsingCheck();
    public abstract void ToString(StringBuilder builder);
    public abstract void GetRequiredKeys(HashSet<Key> hashSet);
    /// <summary>
    /// Renders left operand, then operator, then right operand. An operator on the right with the
    /// same priority is bracketed, so the tree a-(b-c) keeps its parentheses while a-b-c, built
    /// left-first, prints none.
    /// </summary>
    protected void ToString(StringBuilder builder, IExpression left, string operatorString, IExpression right) {
      if (left != null) {
        ToString(builder, left);
      }
      builder.Append(operatorString);
      if (right is ExpressionOperator op && right is not FunctionExpression && op.Priority == this.Priority) {
        builder.Append('(');
        right.ToString(builder);
        builder.Append(')');
      }
      else if (right != null) {
        ToString(builder, right);
      }
    }

    protected void ToString(StringBuilder builder, IExpression expression) {
      if (expression is FunctionExpression) {
        expression.ToString(builder);
        return;
      }
      // Only a strictly lower priority is bracketed here: a+b under * becomes (a+b); function
      // nodes print unchanged.
      if (expression is ExpressionOperator op && op.Priority < this.Priority) {
        builder.Append('(');
        expression.ToString(builder);
        builder.Append(')');
      }
      else {
        expression.ToString(builder);
      }
    }
  }
}
