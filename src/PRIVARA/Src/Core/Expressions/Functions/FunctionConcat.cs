/*
 * Implements the concat expression function. After parsing, every argument must return text and at
 * least one must be present. Evaluation then turns each argument into a string in order and joins
 * them into one string.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionConcat : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.TEXT;

        protected override int NumberOfArguments => -1;

        internal FunctionConcat() => Name = "concat";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            // The base check runs first; an empty argument list is then rejected here.
            if (argList.Count == 0)
            {
                throw new InvalidOperationException("At least one argument for concat expected!");
            }
            for (int i = 0; i < argList.Count; i++)
            {
                if (!argList[i].ReturnType.IsText())
                {
                    throw new InvalidOperationException(
                        "Argument of concat must have a text type!");
                }
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            // An argument that evaluates to null leaves its slot null, which string.Concat treats
            // as empty, so concat("a", null, "b") yields "ab".
            string[] args = new string[argList.Count];
            for (int i = 0; i < argList.Count; i++)
            {
                if (argList[i].ReturnType.IsText())
                {
                    object? x;
                    if ((x = argList[i].Evaluate(provider)) is not null)
                        args[i] = x.ToString() ?? string.Empty;
                }
            }
            return string.Concat(args);
        }
    }
}
