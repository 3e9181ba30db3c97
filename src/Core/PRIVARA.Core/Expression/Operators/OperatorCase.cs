/*
 * Represents a CASE expression in two forms: the simple form compares a main value against each
 * WHEN value, and the searched form tests boolean WHEN conditions. Arguments are kept as one flat
 * list in source order. The simple form is laid out as [main, when1, then1, ..., else?] and the
 * searched form as [cond1, then1, ..., else?]. PerformPostParsingCheck validates counts and types,
 * and Evaluate returns the THEN of the first match, otherwise the ELSE if present, otherwise null.
 */
using System;

namespace PRIVARA.Core;

internal sealed class OperatorCase : ExpressionOperator
{
    internal bool EqualMode { get; }
    private readonly System.Collections.Generic.List<IExpression> argumentList;

    public override int Priority => int.MinValue + 1;
    public override int InputExpressionCount => -1;
    public override ExpressionType ReturnType => ExpressionType.ANY;

    /// <summary>
    /// When simpleCase is true, the form with a leading main value is selected.
    /// </summary>
    internal OperatorCase(bool simpleCase)
    {
        EqualMode = simpleCase;
        argumentList = new System.Collections.Generic.List<IExpression>();
    }

    public override void AddReverse(IExpression expression)
    {
        // Inserting at index 0 keeps source order even though arguments arrive last first.
        argumentList.Insert(0, expression);
    }

    public override void PerformPostParsingCheck()
    {
        if (EqualMode)
        {
            if (argumentList.Count < 3)
            {
                throw new ArgumentException("Too few arguments for CASE!");
            }
            // Each WHEN value at an odd index must share at least one ExpressionType flag with the
            // main value; the loop stops before the last index because that slot holds a THEN or
            // an ELSE.
            ExpressionType checkFirstArgType = argumentList[0].ReturnType;
            for (int i = 1; i < argumentList.Count - 1; i += 2)
            {
                if ((checkFirstArgType & argumentList[i].ReturnType) == 0)
                {
                    throw new ArgumentException("Type mismatch in CASE!");
                }
            }
        }
        else
        {
            if (argumentList.Count < 2)
            {
                throw new ArgumentException("Too few arguments for CASE!");
            }
            // Even indices below the last one are WHEN conditions and must be boolean-typed.
            for (int i = 0; i < argumentList.Count - 1; i += 2)
            {
                if (!argumentList[i].ReturnType.IsBool())
                {
                    throw new ArgumentException("Boolean type expected in CASE WHEN Clause!");
                }
            }
        }
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        int i;
        // final is the index an ELSE would occupy; a pair loop that ends exactly on it means an
        // ELSE is present.
        int final = argumentList.Count - 1;
        if (EqualMode)
        {
            object mainValue = argumentList[0].Evaluate(provider);
            i = 1;
            while (i < final)
            {
                object value = argumentList[i].Evaluate(provider);
                // A WHEN value matches by Equals, or numerically when both values are int or
                // double, so WHEN 2 matches a main value of 2.0; a null WHEN value never matches.
                if (value != null && (value.Equals(mainValue) || (value is int or double && mainValue is int or double && Expression.ToDouble(value) == Expression.ToDouble(mainValue))))
                {
                    return argumentList[i + 1].Evaluate(provider);
                }
                i += 2;
            }
        }
        else
        {
            i = 0;
            while (i < final)
            {
                object value = argumentList[i].Evaluate(provider);
                // Only a true bool selects the branch; null or non-boolean results fall through to
                // the next pair.
                if (value is bool b && b)
                {
                    return argumentList[i + 1].Evaluate(provider);
                }
                i += 2;
            }
        }
        //i == final   <=>   else belongs and has not returned already
        if (i == final)
        {
            // With [main, w1, t1, else], final is 3 and the loop stops at i = 3, so the ELSE is
            // chosen; with [main, w1, t1], final is 2 and i ends at 3, so null is returned.
            return argumentList[i].Evaluate(provider);
        }
        //otherwise no else and nothing returned
        return null;
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        foreach (IExpression expr in argumentList)
        {
            expr.GetRequiredKeys(hashSet);
        }
    }

    /// <summary>
    /// Rebuilds the CASE text by walking the WHEN/THEN pairs from the same start index as Evaluate;
    /// a single leftover argument is written as the ELSE.
    /// </summary>
    public override void ToString(System.Text.StringBuilder builder)
    {
        int i;
        if (EqualMode)
        {
            i = 1;
            ToString(builder, null, " CASE ", argumentList[0]);
        }
        else
        {
            i = 0;
            builder.Append(" CASE");
        }
        while (i < argumentList.Count - 1)
        {
            builder.Append(" WHEN ");
            ToString(builder, argumentList[i], " THEN ", argumentList[i + 1]);
            i += 2;
        }
        if (i < argumentList.Count)
        {
            ToString(builder, null, " ELSE ", argumentList[i]);
        }
        builder.Append(" END ");
    }
}
