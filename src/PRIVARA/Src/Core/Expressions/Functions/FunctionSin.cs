/*
 * Implements sin for one numeric argument taken in radians, so sin(pi()/2) gives 1.0. A degree
 * value can be passed through radians first, and a value that does not convert to a double yields
 * null.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionSin : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionSin() => Name = "sin";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of sin must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return ToDouble(argList[0].Evaluate(provider)) is double x
                ? Math.Sin(x)
                : null;
        }
    }
}
