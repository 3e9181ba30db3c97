/*
 * Models a fund position as a quota applied to a list of constituent trades. Its value is the
 * quota times the summed values of the constituents. Its cash flows and constituent trades are
 * enumerated through the constituents with the quota applied.
 */
using System.Collections;
using System.Collections.Generic;

namespace PRIVARA.Core
{
    internal class FundTrade : Trade, IEnumerable<Trade>
    {
        internal double Quota { get; set; }

        public override double TradeStatusQuantity => Quota;

        internal List<Trade> ConstituentList { get; }

        internal FundTrade() : base(TradeType.Fund)
        {
            ConstituentList = new List<Trade>();
        }

        protected FundTrade(FundTrade other) : base(other)
        {
            Quota = other.Quota;
            // The new list holds the same constituent trade references. Adding or removing
            // constituents on a clone leaves the source list untouched, while the trades
            // themselves are shared.
            ConstituentList = new List<Trade>(other.ConstituentList);
        }

        internal override Trade Clone(double factor)
        {
            var tr = new FundTrade(this);
            tr.Quota *= factor;
            tr.ScaleKeyFigues(factor);
            return tr;
        }
        protected override void LoadDetails(PRIVARA.Databases.Database db)
        {
            throw new NotImplementedException("Fund Trade is not implemented yet!");
        }

        internal override double GetNPV(MarketDataContainer marketData)
        {
            double result = 0.0;
            foreach (Trade trade in ConstituentList)
            {
                result += trade.GetNPV(marketData);
            }
            return Quota * result;
        }

        public override IEnumerator<ICashFlow> GetEnumerator()
        {
            // A zero quota yields no flows, and a quota of one yields the constituents' flows
            // unchanged. Any other quota yields new CashFlow copies with scaled amounts, so quota
            // 0.25 turns a flow of 400 into 100.
            if (Quota == 0.0)
            {
                yield break;
            }
            if (Quota == 1.0)
            {
                foreach (var trade in ConstituentList)
                {
                    foreach (var cashFlow in trade)
                    {
                        yield return cashFlow;
                    }
                }
                yield break;
            }
            foreach (var trade in ConstituentList)
            {
                foreach (var cashFlow in trade)
                {
                    yield return new CashFlow(cashFlow.Currency, cashFlow.FlowType, cashFlow.FlowDate, Quota * cashFlow.FlowAmount);
                }
            }
        }

        IEnumerator<Trade> IEnumerable<Trade>.GetEnumerator()
        {
            // With a quota of one, the constituents are returned as they are; otherwise each is
            // combined with the quota through the Trade multiplication operator.
            if (Quota == 1.0)
            {
                foreach (var trade in ConstituentList)
                {
                    yield return trade;
                }
                yield break;
            }
            foreach (var trade in ConstituentList)
            {
                yield return Quota * trade;
            }
        }
    }
}
