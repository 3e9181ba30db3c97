/*
 * Represents the leaf nodes of an expression tree: a null, a literal bool, string, int or double,
 * or a reference to a Key. A private state code picks the behaviour of each member. Evaluate asks
 * the value provider only in state 2 and otherwise returns the stored value, and GetRequiredKeys
 * reports a key only in that state. ToString(StringBuilder) writes the leaf back as expression
 * text. Operators such as CAST, IN and LIKE read IsConstant and ConstantValue at parse time to do
 * work once instead of on every evaluation.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PRIVARA.Core;

internal sealed class ExpressionLeaf : IExpression
{
    /// <summary>
    /// Fixed at construction. State 3 pairs a key with a stored value; because only state 2 counts
    /// as non-constant, a state 3 leaf reports its stored value as ConstantValue and returns it
    /// from Evaluate without consulting the provider.
    /// </summary>
    private readonly int state; //0 null; 1 constant; 2 getValue; 3 getValueWithDefaultValue
    private readonly Key key;
    private readonly object value;

    public ExpressionType ReturnType => ExpressionType.ANY;

    public bool IsConstant => state != 2;
    public object ConstantValue => value;

    internal ExpressionLeaf()
    {
        key = null;
        value = null;
        state = 0;
    }

    internal ExpressionLeaf(bool b)
    {
        key = null;
        value = b;
        state = 1;
    }

    internal ExpressionLeaf(string s)
    {
        key = null;
        value = s;
        state = 1;
    }

    internal ExpressionLeaf(int i)
    {
        key = null;
        value = i;
        state = 1;
    }

    internal ExpressionLeaf(double d)
    {
        key = null;
        value = d;
        state = 1;
    }

    internal ExpressionLeaf(Key k)
    {
        key = k;
        value = null;
        state = 2;
    }

    internal ExpressionLeaf(Key k, object v)
    {
        key = k;
        value = v;
        state = 3;
    }

    public object Evaluate(IExpressionValueProvider provider)
    {
        if (state == 2)
        {
            return provider.GetExpressionValue(key);
        }
        return value;
    }

    /// <summary>
    /// Formats doubles with '.' as the decimal separator whatever the current culture, so 1.5 is
    /// always written as "1.5".
    /// </summary>
    private static readonly NumberFormatInfo numberFormat = new NumberFormatInfo()
    {
        NumberDecimalSeparator = ".",
        NumberGroupSizes = new int[1],
        NumberNegativePattern = 1
    };

    public void ToString(StringBuilder builder)
    {
        switch (state)
        {
            case 0:
                builder.Append("null");
                break;
            case 1:
                switch (value)
                {
                    case null:
                        {
                            builder.Append("null");
                            break;
                        }
                    case bool b:
                        {
                            builder.Append(b);
                            break;
                        }
                    case int i:
                        {
                            builder.Append(i);
                            break;
                        }
                    case double d:
                        {
                            builder.Append(d.ToString(numberFormat));
                            break;
                        }
                    default:
                        {
                            // Strings and any other value are wrapped in single quotes, with
                            // embedded quotes doubled, so it's becomes 'it''s'.
                            builder.Append('\'').Append(value.ToString().Replace("'", "''")).Append('\'');
                            break;
                        }
                }
                break;
            case 2:
                // Key references are written in square brackets.
                builder.Append('[').Append(key.ToString()).Append(']');
                break;
            case 3:
                builder.Append(key.ToKeyString());
                break;
        }
    }

    /// <summary>
    /// Unlike ToString(StringBuilder), this returns the raw value or key text without quotes or
    /// brackets, and "null" when both the key and the value are null.
    /// </summary>
    public override string ToString()
    {
        if (key == null)
        {
            return value?.ToString() ?? "null";
        }
        return key.ToString();
    }

    /// <summary>
    /// Only provider lookups in state 2 need a key; constants and state 3 leaves add nothing.
    /// </summary>
    public void GetRequiredKeys(HashSet<Key> hashSet)
    {
        if (state == 2)
        {
            hashSet.Add(key);
        }
    }
}
