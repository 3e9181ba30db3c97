namespace PRIVARA.Core
{
    internal sealed class FunctionNd : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 1;

        internal FunctionNd() => Name = "nd";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of nd must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            // When the argument does not convert to a double, the function yields null and
            // Tools.ND is not called.
            return ToDouble(argList[0].Evaluate(provider)) is double value
                ? Tools.ND(value)
                : null;
        }
    }
}
