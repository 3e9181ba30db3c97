/*
 * Implements the three-operand test x BETWEEN low AND high, inclusive at both ends. The parser
 * hands in the operands through AddReverse from last to first, and PerformPostParsingCheck then
 * ensures all three arrived. Evaluate compares numerically when every operand converts to a number
 * and falls back to a string comparison otherwise. A null from any operand makes the result false.
 */
using System;

namespace PRIVARA.Core;

internal sealed class OperatorBetween : ExpressionOperator
{
    private IExpression firstArg;
    private IExpression lowerBound;
    private IExpression upperBound;

    public override ExpressionType ReturnType => ExpressionType.BOOL;
    public override int InputExpressionCount => 3;
    public override int Priority => 7;
    internal bool HasAnd { get; set; }

    internal OperatorBetween()
    {
        firstArg = null;
        lowerBound = null;
        upperBound = null;
    }

    /// <summary>
    /// The first call receives the upper bound and the third receives the tested value; a fourth
    /// call throws.
    /// </summary>
    public override void AddReverse(IExpression expression)
    {
        if (upperBound == null)
        {
            upperBound = expression;
        }
        else if (lowerBound == null)
        {
            lowerBound = expression;
        }
        else if (firstArg == null)
        {
            firstArg = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator ... BETWEEN ... AND ... ");
    }

    public override void PerformPostParsingCheck()
    {
        if (firstArg == null || lowerBound == null || upperBound == null)
            throw new InvalidOperationException("Expected three arguments for the operator ... BETWEEN ... AND ... ");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        object evaluatedA = firstArg.Evaluate(provider);
        // Operands are evaluated in order, and each null short-circuits to false, so later
        // operands are not evaluated.
        if (evaluatedA == null)
        {
            return false;
        }
        object evaluatedB = lowerBound.Evaluate(provider);
        if (evaluatedB == null)
        {
            return false;
        }
        object evaluatedC = upperBound.Evaluate(provider);
        if (evaluatedC == null)
        {
            return false;
        }
        // Booleans are mapped to 1.0 and 0.0 so they take part in the numeric comparison; for
        // example, true BETWEEN 0 AND 1 is true.
        if (evaluatedA is bool boolA)
        {
            evaluatedA = boolA ? 1.0 : 0.0;
        }
        if (evaluatedB is bool boolB)
        {
            evaluatedB = boolB ? 1.0 : 0.0;
        }
        if (evaluatedC is bool boolC)
        {
            evaluatedC = boolC ? 1.0 : 0.0;
        }
        double? numberA = Expression.ToDouble(evaluatedA);
        if (numberA.HasValue)
        {
            double a = numberA.GetValueOrDefault();
            double? numberB = Expression.ToDouble(evaluatedB);
            if (numberB.HasValue)
            {
                double b = numberB.GetValueOrDefault();
                double? numberC = Expression.ToDouble(evaluatedC);
                if (numberC.HasValue)
                {
                    double c = numberC.GetValueOrDefault();
                    return a >= b && a <= c;
                }
            }
        }
        // The fallback uses the culture-sensitive string.CompareTo on the ToString forms, so 'b'
        // BETWEEN 'a' AND 'c' is true; mixed number and text operands also land here.
        string compareA = evaluatedA.ToString();
        return compareA.CompareTo(evaluatedB.ToString()) >= 0 && compareA.CompareTo(evaluatedC.ToString()) <= 0;
    }

    /// <summary>
    /// The two calls produce "x BETWEEN low AND high".
    /// </summary>
    public override void ToString(System.Text.StringBuilder builder)
    {
        ToString(builder, firstArg, " BETWEEN ", null);
        ToString(builder, lowerBound, " AND ", upperBound);
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        firstArg.GetRequiredKeys(hashSet);
        lowerBound.GetRequiredKeys(hashSet);
        upperBound.GetRequiredKeys(hashSet);
    }
}
