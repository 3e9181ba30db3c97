/*
 * Implements extractdouble, which turns any single value into a double. Ints are widened, doubles
 * pass through, booleans map to 1.0 or 0.0, and anything else is parsed from its ToString text
 * with Parser.ParseDouble.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionExtractDouble : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionExtractDouble() => Name = "extractdouble";

        public override void PerformPostParsingCheck()
            => base.PerformPostParsingCheck();

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (argList[0].Evaluate(provider) is not object x)
            {
                return null;
            }
            if (x is int y) return (double)y;
            if (x is double z)
                return z;

            if (x is bool t)
            {
                return t ? 1.0 : 0.0;
            }
            double numX = Parser.ParseDouble(x.ToString()!, true, true);
            // A NaN parse result is returned as null rather than as NaN.
            if (!double.IsNaN(numX))
            {
                return numX;
            }
            return null;
        }
    }
}
