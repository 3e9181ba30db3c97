namespace PRIVARA.Core
{
    internal sealed class FunctionMax : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => -1;

        internal FunctionMax() => Name = "max";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            foreach (var expression in argList)
            {
                if (!expression.ReturnType.IsNumerical())
                {
                    throw new InvalidOperationException("Arguments of max must be numerical!");
                }
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            // x stays null until the first usable value, so null and NaN arguments are skipped
            // rather than spoiling the result. For example, max(3, null, NaN, 7) gives 7, and with
            // no usable argument the result is null.
            double? x = null;
            for (int i = 0; i < argList.Count; i++)
            {
                double? a = ToDouble(argList[i].Evaluate(provider));
                if (a.HasValue)
                {
                    double av = a.Value;
                    if (!double.IsNaN(av))
                    {
                        if (x.HasValue)
                            x = Math.Max(x.Value, av);
                        else
                            x = av;
                    }
                }
            }
            return x;
        }
    }
}
