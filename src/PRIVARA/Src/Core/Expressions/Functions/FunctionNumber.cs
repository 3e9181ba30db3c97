/*
 * Implements number, which turns one value of any type into a double. Ints are widened, doubles
 * are returned unchanged, booleans become 1.0 or 0.0, and other values are parsed from their
 * string form by Parser.Number.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionNumber : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionNumber() => Name = "number";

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
            double numX = Parser.Number(x.ToString()!);
            // A NaN from Parser.Number is returned as null.
            if (!double.IsNaN(numX))
            {
                return numX;
            }
            return null;
        }
    }
}
