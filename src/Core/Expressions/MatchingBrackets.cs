/*
 * Defines opening and closing bracket nodes that carry no operands and no value: AddReverse
 * ignores what it is given, Evaluate returns null, no keys are added, and ToString writes only the
 * bracket character.
 */
using System.Collections.Generic;
using System.Text;

namespace PRIVARA.Core {
  internal sealed class ExpressionOpeningBracket : ExpressionOperator {
    /// <summary>
    /// int.MinValue ranks the bracket below every priority used by the other operators, and an
    /// input count of zero means it takes no operands.
    /// </summary>
    public override int Priority { get { return int.MinValue; } }
    public override int InputExpressionCount { get { return 0; } }
    public override ExpressionType ReturnType { get { return ExpressionType.ANY; } }
    public override void AddReverse(IExpression expression) {
      return;
    }
    public override void PerformPostParsingCheck() {
      return;
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      return null;
    }
    public override void ToString(StringBuilder builder) {
      builder.Append('(');
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      return;
    }
  }
  /// <summary>
  /// Closing counterpart to ExpressionOpeningBracket, identical except that ToString writes ')'.
  /// </summary>
  internal sealed class ExpressionClosingBracket : ExpressionOperator {
    public override int Priority { get { return int.MinValue; } }
    public override int InputExpressionCount { get { return 0; } }
    public override ExpressionType ReturnType { get { return ExpressionType.ANY; } }
    public override void AddReverse(IExpression expression) {
      return;
    }
    public override void PerformPostParsingCheck() {
      return;
    }
    public override object Evaluate(IExpressionValueProvider provider) {
      return null;
    }
    public override void ToString(StringBuilder builder) {
      builder.Append(')');
    }
    public override void GetRequiredKeys(HashSet<Key> hashSet) {
      return;
    }
  }
}
