/*
 * Implements logical NOT of one boolean-typed operand. Evaluate negates a bool result and returns
 * null when the operand yields anything else, such as null.
 */
using System;

namespace PRIVARA.Core;

internal sealed class BooleanOperatorNOT : ExpressionOperator
{
    private IExpression leaf;

    public override int Priority => 6;
    public override ExpressionType ReturnType => ExpressionType.BOOL;
    public override int InputExpressionCount => 1;

    internal BooleanOperatorNOT()
    {
        leaf = null;
    }

    public override void AddReverse(IExpression expression)
    {
        // Unlike AND and OR, a non-boolean operand here raises InvalidOperationException rather
        // than ArgumentException.
        if (!expression.ReturnType.IsBool())
            throw new InvalidOperationException("Expected boolean argument for operator NOT !");
        if (leaf == null)
        {
            leaf = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator NOT !");
    }

    public override void PerformPostParsingCheck()
    {
        if (leaf == null)
            throw new InvalidOperationException("Missing argument for operator NOT !");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        object evaluatedLeafValue = leaf.Evaluate(provider);
        if (evaluatedLeafValue is bool evaluatedBool)
            return !evaluatedBool;
        return null;
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
        // A null left side writes just " NOT " followed by the operand.
        ToString(builder, null, " NOT ", leaf);
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        leaf.GetRequiredKeys(hashSet);
    }
}
