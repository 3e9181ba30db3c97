/*
 * Implements value IN (list). The first AddReverse call receives the list, flattened from a
 * SequenceOperator when it holds more than one item, and splits it. Constant items go into a hash
 * set for direct lookup, and the rest go into a list that is evaluated on every call. Evaluate
 * first probes the set and then compares the left value against each evaluated item, treating an
 * int and a double of equal value as equal. A null left value gives false.
 */
using System;

namespace PRIVARA.Core;

internal sealed class OperatorIN : ExpressionOperator
{
    private IExpression left;
    private readonly System.Collections.Generic.List<IExpression> list;
    /// <summary>
    /// Boxed int 3 and double 3.0 are not Equal, so numbers are stored in the forms needed for
    /// lookup, and booleans are also stored as their text "True" or "False".
    /// </summary>
    private readonly System.Collections.Generic.HashSet<object> evalSet;
    private readonly System.Collections.Generic.List<IExpression> evalList;

    public override ExpressionType ReturnType => ExpressionType.BOOL;
    public override int InputExpressionCount => 2;
    public override int Priority => 7;

    internal OperatorIN()
    {
        list = new System.Collections.Generic.List<IExpression>();
        evalSet = new System.Collections.Generic.HashSet<object>();
        evalList = new System.Collections.Generic.List<IExpression>();
    }

    public override void AddReverse(IExpression expression)
    {
        if (list.Count == 0)
        {
            if (expression is SequenceOperator seq)
            {
                list.AddRange(seq.AsList());
            }
            else
            {
                // A single item arrives without a sequence wrapper.
                list.Add(expression);
            }
            foreach (IExpression iE in list)
            {
                // Constant leaves whose value is null or of another type go into neither
                // collection, so they can never match.
                if (iE is ExpressionLeaf leaf && leaf.IsConstant)
                {
                    switch (leaf.ConstantValue)
                    {
                        case string s:
                            {
                                evalSet.Add(s);
                                break;
                            }
                        case int i:
                            {
                                evalSet.Add(i);
                                // Storing 3 also as 3.0 lets a double left value of 3.0 match an
                                // int constant.
                                evalSet.Add((double)i);
                                break;
                            }
                        case double d:
                            {
                                evalSet.Add(d);
                                break;
                            }
                        case bool b:
                            {
                                evalSet.Add(b);
                                // Lets a text left value "True" match the constant true.
                                evalSet.Add(b.ToString());
                                break;
                            }
                    }
                }
                else
                {
                    evalList.Add(iE);
                }
            }
        }
        else if (left == null)
        {
            left = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator IN!");
    }

    public override void PerformPostParsingCheck()
    {
        if (left == null || list.Count == 0)
            throw new InvalidOperationException("Expected two arguments for the operator IN ");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        object value = left.Evaluate(provider);
        if (value == null)
        {
            return false;
        }
        // The extra probe lets an int left value of 3 match a double constant 3.0, which is stored
        // only as a double.
        if (evalSet.Contains(value) || (value is int n && evalSet.Contains((double)n)))
        {
            return true;
        }
        // Non-constant items are evaluated in order, and the first match returns true; a bool item
        // matches only a bool left value, and a string item matches only an equal string.
        foreach (IExpression iE in evalList)
        {
            switch (iE.Evaluate(provider))
            {
                case null:
                    break;
                case bool b:
                    {
                        if (b.Equals(value))
                        {
                            return true;
                        }
                        break;
                    }
                case int i:
                    {
                        if (i.Equals(value) || (value is double dv && dv == i))
                        {
                            return true;
                        }
                        break;
                    }
                case double d:
                    {
                        if (d.Equals(value) || (value is int iv && d == iv))
                        {
                            return true;
                        }
                        break;
                    }
                case string s:
                    {
                        if (s.Equals(value))
                        {
                            return true;
                        }
                        break;
                    }
            }
        }
        return false;
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
        ToString(builder, left);
        builder.Append(" IN (");
        foreach (IExpression iE in list)
        {
            ToString(builder, iE);
            builder.Append(", ");
        }
        if (list.Count > 0)
        {
            // Drops the trailing ", " after the last item.
            builder.Length -= 2;
        }
        builder.Append(')');
    }

    /// <summary>
    /// Constant items are left out because they were placed in the set at parse time and add no
    /// keys.
    /// </summary>
    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
        left.GetRequiredKeys(hashSet);
        foreach (IExpression iE in evalList)
        {
            iE.GetRequiredKeys(hashSet);
        }
    }
}
