/*
 * Implements radians for one numeric argument, converting degrees to radians by multiplying by pi
 * over 180, so radians(180) gives Math.PI and radians(90) about 1.5708. A value that does not
 * convert to a double yields null.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionRadians : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionRadians() => Name = "radians";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of radians must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return ToDouble(argList[0].Evaluate(provider)) is double x ? (x * Math.PI / 180.0) : null;
        }
    }
}
