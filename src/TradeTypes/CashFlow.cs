namespace PRIVARA.Core
{


    /// <summary>
    /// A cash flow with an amount and a payment date in a certain currency.
    /// </summary>
    internal class CashFlow : ICashFlow
    {

        public string Currency { get; }

        public CashFlowType FlowType { get; }

        public Date FlowDate { get; }

        public double FlowAmount { get; }


        /// <summary>
        /// Parameters in order are currency, flow type, date and amount.
        /// </summary>
        internal CashFlow(string c, CashFlowType t, Date d, double a)
        {
            Currency = c;
            FlowType = t;
            FlowDate = d;
            FlowAmount = a;
        }


        /// <summary>
        /// Copy constructor.
        /// </summary>
        internal CashFlow(CashFlow other)
        {
            Currency = other.Currency;
            FlowType = other.FlowType;
            FlowDate = other.FlowDate;
            FlowAmount = other.FlowAmount;
        }


        public ICashFlow Clone(double factor)
        {
            // Only the amount is scaled, and the currency, type and date are kept.
            return new CashFlow(Currency, FlowType, FlowDate, factor * FlowAmount);
        }


        /// <summary>
        /// Calculate the NPV for this flow.
        /// </summary>
        internal double GetNPV(MarketDataContainer marketData, Trade trade)
        {
            // Flows on or before the market reference date, and zero amounts, contribute nothing,
            // and no curve is fetched for them.
            if (FlowDate <= marketData.ReferenceDate || FlowAmount == 0.0)
            {
                return 0.0;
            }
            return FlowAmount * marketData.GetDiscountCurve(Currency, trade).GetNPV(FlowDate);
        }


    }
}
