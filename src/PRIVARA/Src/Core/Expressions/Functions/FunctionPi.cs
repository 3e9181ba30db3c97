/*
 * Supplies the constant pi to expressions; it takes no arguments, ignores the provider and returns
 * Math.PI on every evaluation.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionPi : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        public override int InputExpressionCount => 0;

        protected override int NumberOfArguments => 0;

        internal FunctionPi() => Name = "pi";

        public override object? Evaluate(IExpressionValueProvider provider) => Math.PI;
    }
}
