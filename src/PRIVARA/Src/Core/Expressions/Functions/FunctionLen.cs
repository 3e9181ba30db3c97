/*
 * Implements len for one text argument: the value is turned into a string and its character count
 * is returned as an int, so len("abc") is 3. A null argument yields null rather than 0.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionLen : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.INT;

        protected override int NumberOfArguments => 1;

        internal FunctionLen() => Name = "len";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsText())
            {
                throw new InvalidOperationException("First argument of len must be a text type!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            return argList[0].Evaluate(provider) is object x
                ? x.ToString()?.Length
                : null;
        }
    }
}
