/*
 * Implements tanh, the hyperbolic tangent, for one numeric argument. Math.Tanh gives results
 * between -1 and 1 and tanh(0) is 0, while a value that does not convert to a double yields null.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionTanh : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionTanh() => Name = "tanh";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of tanh must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return ToDouble(argList[0].Evaluate(provider)) is double x
                ? Math.Tanh(x)
                : null;
        }
    }
}
