/*
 * Implements text LIKE pattern. Both operands must be text-typed at parse time. When the pattern
 * is a constant string it is compiled once in AddReverse and reused; otherwise Evaluate compiles
 * the evaluated pattern on every call. Null operands are matched as empty strings.
 */
using System;

namespace PRIVARA.Core;

internal sealed class StringOperatorLike : ExpressionOperator
{
    private IExpression left;
    private IExpression right;
    private Pattern.Matcher matcher;

    public override ExpressionType ReturnType => ExpressionType.BOOL;
    public override int InputExpressionCount => 2;
    public override int Priority => 7;

    internal StringOperatorLike()
    {
        left = null;
        right = null;
        matcher = null;
    }

    /// <summary>
    /// The type check runs for both operands before a slot is chosen; the first call receives the
    /// pattern.
    /// </summary>
    public override void AddReverse(IExpression expression)
    {
        if (!expression.ReturnType.IsText())
            throw new ArgumentException("Text Expression expected for operator LIKE!");
        if (right == null)
        {
            right = expression;
            if (expression is ExpressionLeaf leave && leave.IsConstant)
            {
                if (leave.ConstantValue is string pattern)
                {
                    matcher = Pattern.Compile(pattern);
                }
            }
        }
        else if (left == null)
        {
            left = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator LIKE!");
    }

    public override void PerformPostParsingCheck()
    {
        if (left == null || right == null)
            throw new InvalidOperationException("Expected two arguments for the operator (,) ");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        string lhsValue = left.Evaluate(provider)?.ToString() ?? string.Empty;
        if (matcher is not null)
        {
            return matcher.Invoke(lhsValue);
        }
        // Compiles on every call for patterns that come from keys or other expressions.
        string rhsValue = right.Evaluate(provider)?.ToString() ?? string.Empty;
        return Pattern.Compile(rhsValue).Invoke(lhsValue);
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
        ToString(builder, left, " LIKE ", right);
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        left.GetRequiredKeys(hashSet);
        right.GetRequiredKeys(hashSet);
    }
}
