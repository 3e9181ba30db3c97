/*
 * Implements instr, a 1-based substring search over two text arguments that returns the position
 * of the second argument inside the first.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionInstr : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.INT;

        protected override int NumberOfArguments => 2;

        internal FunctionInstr() => Name = "instr";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            for (int i = 0; i < argList.Count; i++)
            {
                if (!argList[i].ReturnType.IsText())
                {
                    throw new InvalidOperationException(
                        "Argument of instr must have a text type!");
                }
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (argList[0].Evaluate(provider) is not object x)
                return null;

            if (argList[1].Evaluate(provider) is not object y)
                return null;

            // IndexOf returns -1 when the text is absent, so no match gives 0; instr("hello", "l")
            // gives 2 + 1 = 3, and a null argument yields null.
            return 1 + x.ToString()?.IndexOf(y.ToString() ?? string.Empty);
        }
    }
}
