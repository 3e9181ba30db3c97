/*
 * Implements logical OR over two boolean-typed operands. The right side is skipped when the left
 * side yields true; otherwise it is evaluated, even when the left side was null or non-boolean.
 * Only a true bool on either side gives true, so null or non-boolean results count as false and
 * the result is always a bool.
 */
using System;

namespace PRIVARA.Core;

internal sealed class BooleanOperatorOR : ExpressionOperator
{
    private IExpression left;
    private IExpression right;

    public override int Priority => 3;
    public override ExpressionType ReturnType => ExpressionType.BOOL;
    public override int InputExpressionCount => 2;

    internal BooleanOperatorOR()
    {
        left = null;
        right = null;
    }

    public override void AddReverse(IExpression expression)
    {
        if (!expression.ReturnType.IsBool())
            throw new ArgumentException("Boolean Expression expected for operator OR !");
        if (right == null)
        {
            right = expression;
        }
        else if (left == null)
        {
            left = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator OR !");
    }

    public override void PerformPostParsingCheck()
    {
        if (left == null || right == null)
            throw new InvalidOperationException("Expected two arguments for the operator OR ");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        object evaluatedLeftValue = left.Evaluate(provider);
        if (evaluatedLeftValue is bool l)
        {
            if (l)
                return true;
        }
        // A left side that is false, null or non-boolean reaches this point; for example, null OR
        // true gives true.
        object evaluatedRightValue = right.Evaluate(provider);
        if (evaluatedRightValue is bool r)
        {
            if (r)
                return true;
        }
        return false;
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
        ToString(builder, left, " OR ", right);
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        left.GetRequiredKeys(hashSet);
        right.GetRequiredKeys(hashSet);
    }
}
