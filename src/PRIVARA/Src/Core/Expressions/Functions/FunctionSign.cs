/*
 * Implements sign for one numeric argument, returning Math.Sign of its double value as an int: -1
 * for negatives, 0 for zero and 1 for positives. A value that does not convert yields null, and
 * NaN makes Math.Sign throw ArithmeticException.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionSign : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.INT;

        protected override int NumberOfArguments => 1;

        internal FunctionSign() => Name = "sign";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of sign must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return ToDouble(argList[0].Evaluate(provider)) is double x
                ? Math.Sign(x)
                : null;
        }
    }
}
