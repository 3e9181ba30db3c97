/*
 * Implements replace with two or three text arguments. Every occurrence of the second argument
 * inside the first is replaced by the third, or removed when the third is absent or null.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionReplace : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.TEXT;

        protected override int NumberOfArguments => -1;

        internal FunctionReplace() => Name = "replace";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList.Count < 2)
            {
                throw new InvalidOperationException(
                    "At least two arguments for replace expected!");
            }
            if (argList.Count > 3)
            {
                throw new InvalidOperationException(
                    "At most three arguments for replace expected!");
            }

            for (int i = 0; i < argList.Count; i++)
            {
                if (!argList[i].ReturnType.IsText())
                {
                    throw new InvalidOperationException(
                        "Argument of replace must be a text type!");
                }
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? x = argList[0].Evaluate(provider);
            // A null source, or a missing, null or empty search text, returns the first argument's
            // value unchanged. This also keeps string.Replace from throwing on an empty search
            // string.
            if (x is null || argList.Count == 1)
                return x;

            if (argList[1].Evaluate(provider) is not object y)
                return x;

            if (string.IsNullOrEmpty(y.ToString()))
                return x;

            object? z = null;
            if (argList.Count == 3)
                z = argList[2].Evaluate(provider);

            // replace("a-b-c", "-") gives "abc", while replace("a-b-c", "-", "+") gives "a+b+c".
            if (z is null)
                return x.ToString()?.Replace(y.ToString() ?? string.Empty, string.Empty);

            return x.ToString()?.Replace(y.ToString() ?? string.Empty, z.ToString() ?? string.Empty);
        }
    }
}
