/*
 * Implements tan for one numeric argument taken in radians, so tan(pi()/4) is close to 1.0. The
 * argument is checked to be numerical after parsing, and a value that does not convert yields
 * null.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionTan : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionTan() => Name = "tan";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of tan must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return ToDouble(argList[0].Evaluate(provider)) is double x
                ? Math.Tan(x)
                : null;
        }
    }
}
