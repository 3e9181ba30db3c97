/*
 * An equity trade valued as its quantity times the market price of its asset. It loads its name
 * and quantity from BUS_EQUITY by DetailID and produces no cash flows.
 */
using PRIVARA.Databases;

namespace PRIVARA.Core
{
	internal class EquityTrade : Trade
	{
		#region Properties


		internal double Quantity { get; set; }

		public override double TradeStatusQuantity => Quantity;

		#endregion Properties

		#region Constructor

		internal EquityTrade()
			: base(TradeType.Equity)
		{

		}

		internal EquityTrade(EquityTrade other)
			: base(other)
		{
			this.Quantity = other.Quantity;
		}

		#endregion Constructor

		#region Methods

		/// <summary>
		/// Works on a copy and scales both quantity and key figures: 100 at factor 0.5 gives 50.
		/// </summary>
		internal override Trade Clone(double factor)
		{
			EquityTrade newTrade = new(this);
			newTrade.Quantity *= factor;
			newTrade.ScaleKeyFigues(factor);
			return newTrade;
		}

		protected override void LoadDetails(PRIVARA.Databases.Database db)
		{
			using (var cmd = db.CreateCommand("SELECT NAME, QUANTITY FROM BUS_EQUITY WHERE DETAIL_ID=@D"))
			{
				cmd.CreateAndAddParameter(ContentType.Int, "@D").Set(DetailID);
				using (var rdr = cmd.ExecuteReader())
				{
					// Only the first row is read; if there is no row, the method throws.
					if (rdr.Read())
					{
						this.Name = rdr.GetString(0);
						this.Quantity = rdr.GetDouble(1);
					}
					else
						throw new ArgumentException("No details for Equity trade (DetailID=" + this.DetailID.ToString() + ") avaliable for " + ToString());
				}
			}
		}

		public override IEnumerator<ICashFlow> GetEnumerator()
		{
			yield break;
		}

		internal override double GetNPV(MarketDataContainer marketData)
		{
			// For example, 50 shares at price 20 give 1000.
			return Quantity * marketData.GetEquityPrice(AssetID);
		}

		#endregion Methods
	}
}
