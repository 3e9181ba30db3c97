/*
 * Represents a comma between expressions. It evaluates to null and serves only as a parse-time
 * container, with each node holding two operands. AsList walks nested nodes depth-first, left
 * before right, to produce the items in source order, and OperatorIN uses that list to build its
 * values.
 */
using System;

namespace PRIVARA.Core;

/// <summary>
/// Sequenz-Operator!
/// </summary>
internal sealed class SequenceOperator : ExpressionOperator
{
    private IExpression left;
    private IExpression right;

    public override ExpressionType ReturnType => ExpressionType.NULL;
    public override int InputExpressionCount => 2;
    public override int Priority => 0;

    internal SequenceOperator()
    {
        left = null;
        right = null;
    }

    public override void AddReverse(IExpression expression)
    {
        if (right == null)
        {
            right = expression;
        }
        else if (left == null)
        {
            left = expression;
        }
        else
            throw new ArgumentException("Too much arguments for sequence operator (,) !");
    }

    public override void PerformPostParsingCheck()
    {
        if (left == null || right == null)
            throw new InvalidOperationException("Expected two arguments for the operator (,) ");
    }

    /// <summary>
    /// A sequence has no value of its own; its items are read through AsList.
    /// </summary>
    public override object Evaluate(IExpressionValueProvider provider)
    {
        return null;
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
        ToString(builder, left, ", ", right);
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        left.GetRequiredKeys(hashSet);
        right.GetRequiredKeys(hashSet);
    }

    /// <summary>
    /// Both (a, b), c and a, (b, c) give [a, b, c]; nested sequences on either side are flattened.
    /// </summary>
    internal System.Collections.Generic.List<IExpression> AsList()
    {
        System.Collections.Generic.List<IExpression> list = new System.Collections.Generic.List<IExpression>();
        AsList(list);

        return list;
    }

    /// <summary>
    /// Recursive helper that appends into one shared list so the items keep their left-to-right
    /// order.
    /// </summary>
    private void AsList(System.Collections.Generic.List<IExpression> list)
    {
        if (left is SequenceOperator leftSeq)
        {
            leftSeq.AsList(list);
        }
        else
        {
            list.Add(left);
        }
        if (right is SequenceOperator rightSeq)
        {
            rightSeq.AsList(list);
        }
        else
        {
            list.Add(right);
        }
    }
}
