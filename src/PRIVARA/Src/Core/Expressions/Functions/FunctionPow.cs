namespace PRIVARA.Core
{
    internal sealed class FunctionPow : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 2;

        internal FunctionPow() => Name = "pow";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of pow must be numerical!");
            }
            if (!argList[1].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("Second argument of pow must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            // Null arguments and NaN results yield null, so pow(-8, 0.5) gives null. Infinite
            // results such as pow(0, -1) are returned as they are.
            if (ToDouble(argList[0].Evaluate(provider)) is double x
                && ToDouble(argList[1].Evaluate(provider)) is double y
                && Math.Pow(x, y) is double value && !double.IsNaN(value))
            {
                return value;
            }
            return null;
        }
    }
}
