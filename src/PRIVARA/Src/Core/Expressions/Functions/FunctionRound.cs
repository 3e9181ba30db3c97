/*
 * Implements round with a numeric value and an optional numeric digit count, both checked after
 * parsing, and rounds with Math.Round.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionRound : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => -1;

        internal FunctionRound() => Name = "round";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList.Count < 1)
            {
                throw new InvalidOperationException("At least one argument for round must be supplied!");
            }
            if (!argList[0].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("First argument of round must be numerical!");
            }
            if (argList.Count == 2 && !argList[1].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("Second argument of round must be numerical!");
            }
            if (argList.Count > 2)
            {
                throw new InvalidOperationException("Too much arguments for function round supplied!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            var valueX = argList[0].Evaluate(provider);
            object? digits = null;
            if (argList.Count == 2)
                digits = argList[1].Evaluate(provider);
            double? x;
            // When the digit count is present and converts with ToInt, the value is rounded to
            // that many decimals, so round(2.345, 1) gives 2.3. Math.Round throws
            // ArgumentOutOfRangeException for counts outside 0 to 15.
            if ((x = ToDouble(valueX)).HasValue && ToInt(digits) is int y)
                return Math.Round(x.Value, y);
            // Without a usable digit count, the value is rounded to a whole number using the
            // default midpoint-to-even rule, so round(2.5) is 2 and round(3.5) is 4.
            if (x.HasValue)
                return Math.Round(x.Value);
            return null;
        }
    }
}
