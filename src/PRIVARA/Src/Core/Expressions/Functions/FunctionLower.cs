/*
 * Implements lower for one text argument. The value's string form is converted with
 * ToLowerInvariant, so the result does not depend on the current culture, and a null argument
 * yields null instead of an empty string.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionLower : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.TEXT;

        protected override int NumberOfArguments => 1;

        internal FunctionLower() => Name = "lower";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsText())
            {
                throw new InvalidOperationException("First argument of lower must be a text type!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return argList[0].Evaluate(provider) is object x
                ? x.ToString()?.ToLowerInvariant()
                : null;
        }
    }
}
