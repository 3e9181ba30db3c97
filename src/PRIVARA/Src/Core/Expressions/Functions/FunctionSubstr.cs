/*
 * Implements substr with a text value, a 1-based start position and an optional length, and
 * returns the selected part of the value's string form.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionSubstr : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.TEXT;

        protected override int NumberOfArguments => -1;

        internal FunctionSubstr() => Name = "substr";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList.Count < 2)
            {
                throw new InvalidOperationException("At least two arguments for substr expected!");
            }
            if (argList.Count > 3)
            {
                throw new InvalidOperationException("At most three arguments for substr expected!");
            }
            if (!argList[0].ReturnType.IsText())
            {
                throw new InvalidOperationException("First argument of replace must be a text type!");
            }
            if (!argList[1].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("Second argument of replace must be numerical!");
            }
            if (argList.Count == 3 && !argList[2].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException("Third argument of replace must be numerical (or ommitted)!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            // The argument count is checked again here, so a call with the wrong count yields null
            // instead of reading a missing argument.
            if (argList.Count < 2 || argList.Count > 3)
                return null;

            object? x = argList[0].Evaluate(provider);
            if (x is null)
                return x;

            if (ToInt(argList[1].Evaluate(provider)) is int start)
            {
                string? text = x.ToString();
                if (text is null)
                    return null;
                // The start is shifted to 0-based and clamped into the string, so a start of 0 or
                // below reads from the beginning and a start past the end gives an empty string.
                int from = Math.Clamp(start - 1, 0, text.Length);
                if (argList.Count == 3 && ToInt(argList[2].Evaluate(provider)) is int length)
                {
                    // The length is capped at the remaining characters: substr("abcdef", 2, 3)
                    // gives "bcd", and substr("abcdef", 5, 10) gives "ef".
                    return text.Substring(from, Math.Min(length, text.Length - from));
                }

                // A missing or non-integer length returns the rest of the string.
                return text.Substring(from);
            }
            return null;
        }
    }
}
