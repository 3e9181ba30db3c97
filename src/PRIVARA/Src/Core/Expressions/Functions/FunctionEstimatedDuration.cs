/*
 * Implements estimatedduration, which turns four expression arguments into the inputs of
 * Quant.EstimatedDuration: a yield, a settlement time as a year fraction from the global reference
 * date, a maturity, and a coupon period length tau. PerformPostParsingCheck fixes the allowed
 * static types after parsing. Evaluate checks the types again at runtime by pattern matching and
 * returns null whenever a value has an unexpected runtime type.
 */
namespace PRIVARA.Core
{
    internal sealed class FunctionEstimatedDuration : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;

        protected override int NumberOfArguments => 4;

        internal FunctionEstimatedDuration() => Name = "estimatedduration";

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (!argList[0].ReturnType.IsDouble())
            {
                throw new InvalidOperationException(
                    "First argument of EstimatedDuration must be a numerical type!");
            }
            if (!argList[1].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException(
                    "Second argument of EstimatedDuration must be a numerical type!");
            }
            if (!argList[2].ReturnType.IsDouble())
            {
                throw new InvalidOperationException(
                    "Third argument of EstimatedDuration must be a numerical type!");

            }
            if (!argList[3].ReturnType.IsText() && !argList[3].ReturnType.IsNumerical())
            {
                throw new InvalidOperationException(
                    "Fourth argument of EstimatedDuration must be a text (tenor), int (frequency) or  yearfraction (double)!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (argList[0].Evaluate(provider) is double yield)
            {
                double t;
                object? settleDate = argList[1].Evaluate(provider);
                // An int settlement is read as a Date and measured from
                // PRIVARAGlobalSettings.ReferenceDate in Excel serial days divided by 365, so a
                // date 730 days later gives t = 2.0.
                if (settleDate is int settlementDate)
                {
                    t = (new Date(settlementDate).ExcelDate - PRIVARAGlobalSettings.ReferenceDate.ExcelDate) / 365.0;
                }
                else if (settleDate is double excelSettlementDate)
                {
                    // A double below 1000 is taken as a year fraction already, and a larger one as
                    // an Excel serial date, so 1.5 stays 1.5 while a serial 365 days after the
                    // reference gives 1.0.
                    if (excelSettlementDate < 1000.0)
                    {
                        t = excelSettlementDate;
                    }
                    else
                    {
                        t = (excelSettlementDate - PRIVARAGlobalSettings.ReferenceDate.ExcelDate) / 365.0;
                    }
                }
                else
                {
                    return null;
                }
                if (argList[2].Evaluate(provider) is double maturity)
                {
                    // tau defaults to one year and keeps that value for a non-positive frequency
                    // or year fraction. Frequency 4 gives 0.25, a double 0.5 is used as is, and a
                    // text tenor is parsed from position 0 and converted with YearFraction.
                    double tau = 1.0;
                    object? tenor = argList[3].Evaluate(provider);
                    if (tenor is int frequency)
                    {
                        if (frequency > 0)
                        {
                            tau = 1.0 / frequency;
                        }
                    }
                    else if (tenor is double yearFrac)
                    {
                        if (yearFrac > 0)
                        {
                            tau = yearFrac;
                        }
                    }
                    else if (tenor is string tenorString)
                    {
                        tau = Parser.ParseTenor(tenorString, 0).YearFraction();
                    }
                    else
                    {
                        return null;
                    }
                    return Quant.EstimatedDuration(yield, t, maturity, tau);
                }
            }
            return null;
        }
    }
}
