/*
 * Models a trade that holds fund shares, defined by a quantity. Its details are loaded from a
 * database row, it produces no cash flows, and its value is the quantity times the fund share
 * price from market data.
 */
using System.Collections;
using System.Collections.Generic;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    internal class FundShareTrade : Trade
    {
        internal double Quantity { get; set; }

        public override double TradeStatusQuantity => Quantity;

        internal FundShareTrade() : base(TradeType.FundShare)
        {
        }

        internal FundShareTrade(FundShareTrade other) : base(other) => Quantity = other.Quantity;

        internal override Trade Clone(double factor)
        {
            // The copy carries the quantity, which is then multiplied by factor along with the key
            // figures, so a factor of 0.5 turns a 100-share position into 50.
            var tr = new FundShareTrade(this);
            tr.Quantity *= factor;
            tr.ScaleKeyFigues(factor);
            return tr;
        }
        protected override void LoadDetails(Database db)
        {
            using var cmd = db.CreateCommand("SELECT NAME, QUANTITY FROM BUS_FUNDSHARE WHERE DETAIL_ID=@D");
            cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
            using var dr = cmd.ExecuteReader();
            // Only the first matching row is read; if there is no row at all, ArgumentException is
            // raised.
            if (dr.Read())
            {
                Name = dr.GetString(0);
                Quantity = dr.GetDouble(1);
            }
            else
            {
                throw new ArgumentException(
                    "No details for Fund share trade (DetailID=" + DetailID + ") avaliable for " + ToString());
            }
        }

        public override IEnumerator<ICashFlow> GetEnumerator()
        {
            yield break;
        }

        internal override double GetNPV(MarketDataContainer marketData)
        {
            return Quantity * marketData.GetFundSharePrice(AssetID);
        }
    }
}
