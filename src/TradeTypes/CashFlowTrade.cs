/*
 * Wraps a single CashFlow as a trade, and every property reads through that one flow. LoadDetails
 * builds the flow from a database row, the two copy constructors copy or scale it, enumeration
 * yields it and the NPV is delegated to it.
 */
using System;
using System.Collections.Generic;


namespace PRIVARA.Core
{

    /// <summary>
    /// CashFlow trade type - A simple trade with one cash flow.
    /// </summary>
    internal class CashFlowTrade : Trade, ISingleCurrencyTrade, IMaturingTrade
    {
        private CashFlow cashFlow;


        public string Currency => cashFlow.Currency;


        public Date Maturity => cashFlow.FlowDate;


        internal double Amount => cashFlow.FlowAmount;


        /// <summary>
        /// Equals the flow amount, sign included.
        /// </summary>
        public override double TradeStatusQuantity => cashFlow.FlowAmount;


        public CashFlowType CashFlowType => cashFlow.FlowType;


        internal CashFlowTrade() : base(TradeType.CashFlow) { }


        internal CashFlowTrade(CashFlowTrade other) : base(other)
        {
            // Builds a new CashFlow so the copy does not share the flow object with the source.
            cashFlow = new CashFlow(other.cashFlow);
        }


        private CashFlowTrade(CashFlowTrade other, double factor) : base(other)
        {
            // Scales the flow amount through CashFlow.Clone and copies Name explicitly.
            cashFlow = (CashFlow)other.cashFlow.Clone(factor);
            Name = other.Name;
        }


        public override IEnumerator<ICashFlow> GetEnumerator()
        {
            yield return cashFlow;
        }


        internal override double GetNPV(MarketDataContainer marketData)
        {
            // CashFlow.GetNPV returns 0 for a zero amount or a flow on or before the market
            // reference date, and otherwise the amount discounted on the currency's curve.
            return cashFlow.GetNPV(marketData, this);
        }


        internal override Trade Clone(double factor)
        {
            CashFlowTrade other = new(this, factor);
            other.ScaleKeyFigues(factor);
            return other;
        }


        protected override void LoadDetails(PRIVARA.Databases.Database db)
        {
            string comStr = "SELECT NAME, CURRENCY, FLOWTYPE, DATE, AMOUNT "
                + "FROM BUS_CASHFLOW WHERE DETAIL_ID=@D";
            using PRIVARA.Databases.Command com = db.CreateCommand(comStr);
            com.CreateAndAddParameter(PRIVARA.Databases.ContentType.Int, "@D").Set(DetailID);

            using PRIVARA.Databases.DataReader rdr = com.ExecuteReader();
            if (rdr.Read())
            {
                Name = rdr.GetString(0);
                // An unknown flow-type name is stored as CashFlowType.Unknown and does not fail
                // the load.
                if (!Enum.TryParse(rdr.GetString(2), out CashFlowType cft))
                {
                    cft = CashFlowType.Unknown;
                }
                cashFlow = new CashFlow(
                    rdr.GetString(1),
                    cft,
                    rdr.GetDate(3),
                    rdr.GetDouble(4));
            }
            else
            {
                // The load fails when no detail row exists.
                throw new ArgumentException("No cash flow trade details (DetailID=" + DetailID
                    + ") avaliable for " + ToString());
            }
        }





    }
}
