/*
 * Implements CAST(value AS type). The type name arrives first through AddReverse as a constant
 * string leaf. It is parsed into a ContentType and mapped to the ExpressionType that becomes
 * ReturnType, so the target type is fixed at parse time. Evaluate then converts the evaluated
 * value for that target, trying direct type checks before parsing text. Null input and failed
 * conversions give null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIVARA.Databases;

namespace PRIVARA.Core;

internal sealed class OperatorCast : ExpressionOperator
{
    private IExpression left;
    /// <summary>
    /// Kept only so ToString can print the type name as written.
    /// </summary>
    private ExpressionLeaf right;
    private ExpressionType returnType;

    public override ExpressionType ReturnType => returnType;
    public override int InputExpressionCount => 2;
    public override int Priority => int.MinValue;

    internal OperatorCast()
    {
        returnType = ExpressionType.NULL;
        left = null;
        right = null;
    }

    public override void AddReverse(IExpression expression)
    {
        if (right == null)
        {
            // Anything other than a constant string leaf after AS is rejected, for example a
            // number or a key looked up through the provider.
            if (expression is ExpressionLeaf leave && leave.IsConstant)
            {
                if (leave.ConstantValue is string s)
                {
                    ContentType ct = s.ParseContentType();
                    returnType = ct.AsExpressionType();
                    right = leave;
                    return;
                }
            }
            throw new ArgumentException("Invalid argument in CAST after AS");
        }
        else if (left == null)
        {
            left = expression;
        }
        else
            throw new ArgumentException("Too much arguments for operator CAST( ... AS ...) ");
    }

    public override void PerformPostParsingCheck()
    {
        if (left == null || right == null)
            throw new InvalidOperationException("Expected two arguments for the operator CAST( ... AS ...) ");
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        object value = left.Evaluate(provider);
        if (value == null)
        {
            return null;
        }
        switch (returnType)
        {
            case ExpressionType.NULL:
                {
                    return null;
                }
            case ExpressionType.BOOL:
                {
                    if (value is bool b)
                    {
                        return b;
                    }
                    if (value is int i)
                    {
                        return i != 0;
                    }
                    if (value is double d)
                    {
                        return d != 0;
                    }
                    // Text falls back to Parser.ParseBool; unparseable text breaks out of the
                    // switch and yields null.
                    bool? res = Parser.ParseBool(value.ToString());
                    if (res.HasValue)
                    {
                        return res.Value;
                    }
                    break;
                }
            case ExpressionType.INT:
                {
                    if (value is bool b)
                    {
                        return b ? 1 : 0;
                    }
                    if (value is int i)
                    {
                        return i;
                    }
                    if (value is double d)
                    {
                        // The cast truncates toward zero, so 2.7 becomes 2 and -2.7 becomes -2.
                        return (int)d;
                    }
                    if (int.TryParse(value.ToString(), out int r))
                    {
                        return r;
                    }
                    // Text that is not an integer is tried as a Date and, when that is not null,
                    // returned as its ExcelDate.
                    Date date = new Date(value.ToString());
                    if (!date.IsNull)
                    {
                        return date.ExcelDate;
                    }
                    break;
                }
            case ExpressionType.DOUBLE:
                {
                    if (value is bool b)
                    {
                        return b ? 1.0 : 0.0;
                    }
                    if (value is int i)
                    {
                        return (double)i;
                    }
                    if (value is double d)
                    {
                        return d;
                    }
                    // Parser.ParseDouble signals failure with NaN; the text is then tried with
                    // DateTime.TryParse under the current culture and returned as an OLE
                    // Automation date number.
                    d = Parser.ParseDouble(value.ToString(), true, true);
                    if (!double.IsNaN(d))
                    {
                        return d;
                    }
                    if (DateTime.TryParse(value.ToString(), out DateTime res))
                    {
                        return res.ToOADate();
                    }
                    break;
                }
            case ExpressionType.TEXT:
                {
                    return value.ToString();
                }
            // ANY passes the value through unchanged.
            case ExpressionType.ANY:
                {
                    return value;
                }
            default:
                throw new SwitchException(typeof(ExpressionType), returnType.ToString());
        }
        // Reached when a BOOL, INT or DOUBLE conversion fails.
        return null;
    }

    public override void ToString(StringBuilder builder)
    {
        builder.Append("CAST(");
        this.ToString(builder, left);
        builder.Append(" AS ");
        // Appends the type name as it appeared in the source text.
        builder.Append(right.ConstantValue);
        builder.Append(')');
    }

    /// <summary>
    /// The type-name leaf is constant, so only the converted operand can need keys.
    /// </summary>
    public override void GetRequiredKeys(HashSet<Key> hashSet)
    {
        left.GetRequiredKeys(hashSet);
    }
}
