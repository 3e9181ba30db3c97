/*
 * Implements rtrim for one text argument, checked after parsing. The value's string form loses its
 * trailing whitespace through TrimEnd, leading whitespace is kept, and a null argument yields null
 * instead of an empty string.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionRTrim : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.TEXT;

        protected override int NumberOfArguments => 1;

        internal FunctionRTrim() => Name = "rtrim";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsText())
            {
                throw new InvalidOperationException("First argument of rtrim must be a text type!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return argList[0].Evaluate(provider) is object x
                ? x.ToString()?.TrimEnd()
                : null;
        }
    }
}
