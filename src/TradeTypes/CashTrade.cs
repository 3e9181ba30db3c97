/*
 * Represents a plain cash position, an amount in one currency. LoadDetails fills it from one
 * database row, enumeration yields it as a single principal flow dated on ReferenceDate, and its
 * NPV is the amount converted into the reporting currency with no discounting.
 */
using System;
using System.Collections.Generic;


namespace PRIVARA.Core
{

    /// <summary>
    /// Cash trade type - Simple cash position.
    /// </summary>
    internal class CashTrade : Trade, ISingleCurrencyTrade
    {

        internal double Amount { get; set; }

        public string Currency { get; set; }

        public override double TradeStatusQuantity => Amount;


        internal CashTrade() : base(TradeType.Cash) { }


        internal CashTrade(CashTrade other) : base(other)
        {
            Amount = other.Amount;
            Currency = other.Currency;
        }


        /// <inheritdoc/>
        internal override Trade Clone(double factor)
        {
            // Scales the balance and applies ScaleKeyFigues with the same factor.
            CashTrade other = new(this)
            {
                Amount = (Amount * factor)
            };
            other.ScaleKeyFigues(factor);
            return other;
        }


        protected override void LoadDetails(PRIVARA.Databases.Database db)
        {
            string comStr = "SELECT NAME, CURRENCY, AMOUNT FROM BUS_CASH WHERE DETAIL_ID=@D";
            using (PRIVARA.Databases.Command com = db.CreateCommand(comStr))
            {
                com.CreateAndAddParameter(PRIVARA.Databases.ContentType.Int, "@D").Set(DetailID);

                using PRIVARA.Databases.DataReader rdr = com.ExecuteReader();
                if (rdr.Read())
                {
                    Name = rdr.GetString(0);
                    Currency = rdr.GetString(1);
                    Amount = rdr.GetDouble(2);
                }
                else
                {
                    // This message names AssetID, where the other trade types use ToString().
                    throw new ArgumentException("No cash details (DetailID=" + DetailID
                        + ") avaliable for " + AssetID);
                }
            }
        }


        public override IEnumerator<ICashFlow> GetEnumerator()
        {
            // The flow is dated on the trade's ReferenceDate, so it always falls on the reference
            // day.
            yield return new CashFlow(Currency, CashFlowType.Principal, ReferenceDate, Amount);
        }


        internal override double GetNPV(MarketDataContainer marketData)
        {
            // Cash has no payment date, so no discount curve is involved.
            return marketData.ConvertIntoReportingCurrency(Currency, Amount);
        }



    }
}
