/*
 * Placeholder operator that stands for the WHEN, THEN, ELSE and END keywords of a CASE. It takes
 * no operands, writes no text, reports no keys and evaluates to null. Its working part is
 * CanFollow, which tells which operator each keyword may come after.
 */
using System;

namespace PRIVARA.Core;

internal sealed class OperatorCaseHelp : ExpressionOperator
{
    internal enum ModeEnum
    {
        WHEN,
        THEN,
        ELSE,
        END
    }

    internal ModeEnum Mode { get; private set; }

    public override int Priority => int.MinValue + 1;
    public override int InputExpressionCount => 1;
    public override ExpressionType ReturnType => ExpressionType.NULL;

    internal OperatorCaseHelp(ModeEnum mode)
    {
        Mode = mode;
    }

    /// <summary>
    /// Receiving an operand means the CASE keywords were not consumed as expected, so parsing is
    /// aborted.
    /// </summary>
    public override void AddReverse(IExpression expression)
    {
        throw new NotSupportedException("Error during parsing CASE");
    }

    public override void ToString(System.Text.StringBuilder builder)
    {
    }

    public override void PerformPostParsingCheck()
    {
    }

    public override void GetRequiredKeys(System.Collections.Generic.HashSet<Key> hashSet)
    {
    }

    public override object Evaluate(IExpressionValueProvider provider)
    {
        return null;
    }

    /// <summary>
    /// WHEN may follow a CASE or a THEN, THEN only a WHEN, ELSE only a THEN, and END either a THEN
    /// or an ELSE; any other pairing returns false.
    /// </summary>
    internal bool CanFollow(ExpressionOperator expression)
    {
        switch (Mode)
        {
            case ModeEnum.WHEN:
                {
                    return (expression is OperatorCase || (expression is OperatorCaseHelp h && h.Mode == ModeEnum.THEN));
                }
            case ModeEnum.THEN:
                {
                    return (expression is OperatorCaseHelp h && h.Mode == ModeEnum.WHEN);
                }
            case ModeEnum.ELSE:
                {
                    return (expression is OperatorCaseHelp h && h.Mode == ModeEnum.THEN);
                }
            case ModeEnum.END:
                {
                    return (expression is OperatorCaseHelp h && (h.Mode == ModeEnum.THEN || h.Mode == ModeEnum.ELSE));
                }
            default:
                // Reached only for a Mode value outside the defined enum members.
                throw new SwitchException(typeof(ModeEnum), Mode.ToString());
        }
    }
}
