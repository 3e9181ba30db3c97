/*
 * Tests day counts, calendars, yield-curve bootstrapping, curve assignment and trade loading.
 * xUnit creates one instance per test, so the constructor opens a fresh database for each test and
 * Dispose closes it. Dispose also restores the global reference date that was read when the
 * instance was built. Configurations are read from XML by Load and written with SaveToDB before
 * the code under test reads them back by name. Raw rows go in through Execute and AddTrade, and
 * Count reads tables back.
 */
using PRIVARA.Config;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Jobs;

namespace PRIVARA.Tests;

// The finance core: day counts, calendars, the IR curve configuration, the curve assignment, the bootstrapping
// job and the trades the report engines load, each on a fresh SQLite database made by Database.CreateSQLiteDB.
[Collection("PRIVARA")]
public class FinanceTests : IDisposable
{
	/// <summary>
	/// Fest falls on a Saturday, 9 Nov 2024, and Following moves it to Monday 11 Nov. Assumption
	/// moves to the nearest working day and applies only from 2020. Easter 2024 is 31 March, so the
	/// offsets -2 and 1 give 29 March and 1 April.
	/// </summary>
	private const string TargetXml = "<Calendar name=\"TARGET\"><DayOfWeek name=\"Saturday\"/><DayOfWeek name=\"Sunday\"/>"
		+ "<DayOfYear name=\"New Year\" day=\"1\" month=\"1\"/><EasterOffset name=\"Good Friday\" offset=\"-2\"/>"
		+ "<EasterOffset name=\"Easter Monday\" offset=\"1\"/><DayOfYear name=\"Labour Day\" day=\"1\" month=\"5\"/>"
		+ "<DayOfYear name=\"Christmas\" day=\"25\" month=\"12\"/><DayOfYear name=\"Boxing Day\" day=\"26\" month=\"12\"/>"
		+ "<DayOfYear name=\"Fest\" day=\"9\" month=\"11\" floating=\"Following\"/><DayOfYear name=\"Assumption\" day=\"15\" month=\"8\" floating=\"Nearest\" since=\"2020\"/></Calendar>";

	/// <summary>
	/// One 6M deposit and 1Y, 2Y and 3Y swaps with yearly fixed and half-yearly floating legs, all
	/// two days spot; the job looks up each instrument's rate in MD_IR_QUOTE by its quote_id.
	/// </summary>
	private const string CurveXml = "<IRCurve name=\"EUR_6M\" currency=\"EUR\" calendar=\"TARGET\"><Instruments>"
		+ "<Loan quote_id=\"EUR_DEP_6M\" tenor=\"6M\" daycount=\"ACT/360\" spot=\"2\"/>"
		+ "<Swap quote_id=\"EUR_SW_1Y\" tenor=\"1Y\" fix_leg_tenor=\"1Y\" float_leg_tenor=\"6M\" fix_daycount=\"30/360\" float_daycount=\"ACT/360\" spot=\"2\"/>"
		+ "<Swap quote_id=\"EUR_SW_2Y\" tenor=\"2Y\" fix_leg_tenor=\"1Y\" float_leg_tenor=\"6M\" fix_daycount=\"30/360\" float_daycount=\"ACT/360\" spot=\"2\"/>"
		+ "<Swap quote_id=\"EUR_SW_3Y\" tenor=\"3Y\" fix_leg_tenor=\"1Y\" float_leg_tenor=\"6M\" fix_daycount=\"30/360\" float_daycount=\"ACT/360\" spot=\"2\"/>"
		+ "</Instruments></IRCurve>";

	private readonly TestDatabase test = new();
	/// <summary>
	/// Read when the instance is created, before the test changes the global, so Dispose can write
	/// it back for the next test.
	/// </summary>
	private readonly Date savedReferenceDate = PRIVARAGlobalSettings.ReferenceDate;
	private readonly Database db;

	public FinanceTests() => db = test.Open("finance");

	public void Dispose()
	{
		PRIVARAGlobalSettings.ReferenceDate = savedReferenceDate;
		test.Dispose();
	}

	/// <summary>
	/// Generic, so the caller keeps the concrete configuration type and can chain SaveToDB or read
	/// its members.
	/// </summary>
	private static T Load<T>(T config, string xml) where T : AbstractConfiguration
	{
		config.FromXML(xml);
		return config;
	}

	private void Execute(string sql)
	{
		using Command command = db.CreateCommand(sql);
		command.ExecuteNonQuery();
	}

	/// <summary>
	/// The Excel serial number of a date, the form in which the SQL strings write DATE and
	/// MATURITY.
	/// </summary>
	private static int D(int y, int m, int d) => new Date(y, m, d).ExcelDate;

	/// <summary>
	/// GetHolidayList gives tuples whose first item is the date; only the year's dates are kept,
	/// sorted, so they compare in order with the expected arrays.
	/// </summary>
	private static List<Date> HolidaysOf(CalendarConfig config, int year)
		=> Calendar.GetHolidayList(config).Select(t => t.Item1).Where(d => d.Year == year).OrderBy(d => d).ToList();

	/// <summary>
	/// 15 Jan to 15 Jul 2024 is 182 days: 182/360 = 0.505556 and 182/365 = 0.498630. 31 Jan to 29
	/// Feb is 29 actual days: 29/360 = 0.080556 and 29/365 = 0.079452. Of the two 30-day counts,
	/// 30/360 counts that span as 30 days (0.083333) and 30E/360 as 29 days (0.080556).
	/// </summary>
	[Theory]
	[InlineData("ACT/360", 0.505556, 0.080556)]
	[InlineData("ACT/365", 0.498630, 0.079452)]
	[InlineData("30/360", 0.5, 0.083333)]
	[InlineData("30E/360", 0.5, 0.080556)]
	public void YearFractionOfTwoDates(string name, double halfYear, double endOfFebruary)
	{
		DayCountConvention dcc = DayCountConvention.CreateFromName(name, new Calendar());
		Assert.Equal(name, dcc.ToString());
		// Compared to 6 decimal places.
		Assert.Equal(halfYear, dcc.YearFraction(new Date(2024, 1, 15), new Date(2024, 7, 15)), 6);
		Assert.Equal(endOfFebruary, dcc.YearFraction(new Date(2024, 1, 31), new Date(2024, 2, 29)), 6);
	}

	[Fact]
	public void HolidaysOfACalendarStayTheSameAfterSavingAndReloading()
	{
		CalendarConfig config = Load(new CalendarConfig(), TargetXml);
		var expected = new[] { new Date(2024, 1, 1), new Date(2024, 3, 29), new Date(2024, 4, 1), new Date(2024, 5, 1),
			new Date(2024, 8, 15), new Date(2024, 11, 11), new Date(2024, 12, 25), new Date(2024, 12, 26) };
		Assert.Equal(expected, HolidaysOf(config, 2024));
		// 2021-08-15 is a Sunday: the nearest working day is the Monday; 2021-11-09 a Tuesday stays
		Assert.Contains(new Date(2021, 8, 16), HolidaysOf(config, 2021));
		Assert.Contains(new Date(2020, 8, 14), HolidaysOf(config, 2020));   // a Saturday: the Friday before
		Assert.Contains(new Date(2021, 11, 9), HolidaysOf(config, 2021));
		// Assumption carries since="2020", so 2019 has no 15 August holiday.
		Assert.DoesNotContain(new Date(2019, 8, 15), HolidaysOf(config, 2019));

		// The calendars are saved before they are read back or built by name with new
		// Calendar(name) below.
		config.SaveToDB(db);
		CalendarConfig reloaded = CalendarConfig.GetCurrentConfiguration("TARGET");
		Assert.Equal(expected, HolidaysOf(reloaded, 2024));
		Assert.Equal(HolidaysOf(config, 2021), HolidaysOf(reloaded, 2021));

		var calendar = new Calendar("TARGET");
		Assert.True(calendar.IsHoliday(new Date(2024, 3, 29)));
		Assert.True(calendar.IsHoliday(new Date(2024, 11, 11)));
		// One business day after 28 March skips Good Friday, the weekend and Easter Monday,
		// landing on 2 April.
		Assert.Equal(new Date(2024, 4, 2), new Date(2024, 3, 28).AddBusinessDays(1, calendar));

		// a working ultimo since 2024: the Sunday 2024-03-31 is a business day, the Sunday 2023-12-31 is not
		Load(new CalendarConfig(), "<Calendar name=\"ULTIMO\"><DayOfWeek name=\"Sunday\"/><WorkOnUltimo since=\"2024\"/></Calendar>").SaveToDB(db);
		var ultimo = new Calendar("ULTIMO");
		Assert.False(ultimo.IsHoliday(new Date(2024, 3, 31)));
		Assert.True(ultimo.IsHoliday(new Date(2023, 12, 31)));
	}

	[Fact]
	public void BootstrappingJobWritesTheDiscountFactorsOfTheQuotes()
	{
		PRIVARAGlobalSettings.ReferenceDate = new Date(2024, 1, 2);
		Load(new CalendarConfig(), TargetXml).SaveToDB(db);
		Load(new YieldCurveConfiguration(), CurveXml).SaveToDB(db);
		// InvariantCulture keeps a decimal point in the SQL literal whatever the current culture
		// is.
		foreach (var (id, rate) in new[] { ("EUR_DEP_6M", 0.039), ("EUR_SW_1Y", 0.036), ("EUR_SW_2Y", 0.032), ("EUR_SW_3Y", 0.03) })
			Execute($"INSERT INTO MD_IR_QUOTE (DATE, QUOTE_ID, RATE) VALUES ({D(2024, 1, 2)}, '{id}', {rate.ToString(System.Globalization.CultureInfo.InvariantCulture)})");

		AbstractJob job = JobManager.Create(XMLFile.Parse("<Bootstrapping md=\"IR\"/>"));
		Assert.Equal(PRIVARAExitCode.OK, job.Run());

		var points = new List<(Date Maturity, double Pv, string Tenor)>();
		using (Command command = db.CreateCommand("SELECT MATURITY, PV, TENOR FROM MD_IR_CURVE WHERE CURVE_NAME='EUR_6M' ORDER BY MATURITY"))
		using (DataReader reader = command.ExecuteReader())
			while (reader.Read())
				points.Add((reader.GetDate(0), reader.GetDouble(1), reader.GetString(2)));
		// Spot is 4 Jan, two TARGET days after 2 Jan; each maturity is spot plus the tenor, moved
		// onto a business day: 4 Jan 2025 is a Saturday and 4 Jan 2026 a Sunday, so they become 6
		// Jan and 5 Jan.
		Assert.Equal(new[] { new Date(2024, 7, 4), new Date(2025, 1, 6), new Date(2026, 1, 5), new Date(2027, 1, 4) }, points.Select(p => p.Maturity));
		// The job writes the tenors in lower case.
		Assert.Equal(new[] { "6m", "1y", "2y", "3y" }, points.Select(p => p.Tenor));
		double[] expected = { 0.980454, 0.964858, 0.938781, 0.915214 };
		for (int i = 0; i < expected.Length; i++)
			Assert.Equal(expected[i], points[i].Pv, 6);

		// the deposit reprices: P(spot)/P(6M) - 1 = 3.9 % x 182/360
		YieldCurve curve = YieldCurve.LoadYieldCurve("EUR_6M", new Date(2024, 1, 2));
		Assert.Equal(0.039 * 182 / 360, curve.GetPV(new Date(2024, 1, 4)) / curve.GetPV(new Date(2024, 7, 4)) - 1, 9);
	}

	[Fact]
	public void BootstrappingAMissingQuoteWarnsAndAnEmptyDayClearsTheCurve()
	{
		PRIVARAGlobalSettings.ReferenceDate = new Date(2024, 1, 2);
		Load(new YieldCurveConfiguration(), CurveXml).SaveToDB(db);
		// Only the deposit is quoted. The job still returns OK, names the missing EUR_SW_1Y in its
		// message and writes the deposit's single point.
		Execute($"INSERT INTO MD_IR_QUOTE (DATE, QUOTE_ID, RATE) VALUES ({D(2024, 1, 2)}, 'EUR_DEP_6M', 0.039)");
		// A 3 Jan point that the second run, on a day without quotes, has to remove.
		Execute($"INSERT INTO MD_IR_CURVE (DATE, CURVE_NAME, MATURITY, ZERO_RATE, CURRENCY) VALUES ({D(2024, 1, 3)}, 'EUR_6M', {D(2025, 1, 3)}, 0.05, 'EUR')");
		AbstractJob job = JobManager.Create(XMLFile.Parse("<Bootstrapping md=\"IR\"/>"));

		Assert.Equal(PRIVARAExitCode.OK, job.Run());
		Assert.Contains("EUR_SW_1Y", job.Message);
		Assert.Equal(1L, Count("MD_IR_CURVE WHERE DATE=" + D(2024, 1, 2)));

		// no quotes on 2024-01-03: the old points of the day go, and the delete is committed
		PRIVARAGlobalSettings.ReferenceDate = new Date(2024, 1, 3);
		Assert.Equal(PRIVARAExitCode.OK, job.Run());
		Assert.Equal(0L, Count("MD_IR_CURVE WHERE DATE=" + D(2024, 1, 3)));
		Execute($"INSERT INTO MD_IR_QUOTE (DATE, QUOTE_ID, RATE) VALUES ({D(2024, 1, 4)}, 'EUR_DEP_6M', 0.04)");
		// If the job had left its transaction open, this rollback would take the 4 Jan insert with
		// it; a count of 1 shows that it did not.
		db.Rollback();
		Assert.Equal(1L, Count("MD_IR_QUOTE WHERE DATE=" + D(2024, 1, 4)));
	}

	[Fact]
	public void BootstrappingTakesTheDiscountCurveFirstAndStopsAtACircle()
	{
		PRIVARAGlobalSettings.ReferenceDate = new Date(2024, 1, 2);
		Load(new CalendarConfig(), TargetXml).SaveToDB(db);
		// EUR_6M now names EUR_OIS as its discount curve, so EUR_OIS has to be bootstrapped before
		// it.
		Load(new YieldCurveConfiguration(), CurveXml.Replace("<Instruments>", "<DiscountCurve name=\"EUR_OIS\"/><Instruments>")).SaveToDB(db);
		Load(new YieldCurveConfiguration(), "<IRCurve name=\"EUR_OIS\" currency=\"EUR\" calendar=\"TARGET\"><Instruments>"
			+ "<IndexSwap quote_id=\"EUR_OIS_1Y\" tenor=\"1Y\" fix_leg_tenor=\"1Y\" float_leg_tenor=\"1Y\" fix_daycount=\"ACT/360\" float_daycount=\"ACT/360\" spot=\"2\"/>"
			+ "</Instruments></IRCurve>").SaveToDB(db);
		// The rates are given as text, so no number formatting is involved.
		foreach (var (id, rate) in new[] { ("EUR_OIS_1Y", "0.035"), ("EUR_DEP_6M", "0.039"), ("EUR_SW_1Y", "0.036"), ("EUR_SW_2Y", "0.032"), ("EUR_SW_3Y", "0.03") })
			Execute($"INSERT INTO MD_IR_QUOTE (DATE, QUOTE_ID, RATE) VALUES ({D(2024, 1, 2)}, '{id}', {rate})");
		AbstractJob job = JobManager.Create(XMLFile.Parse("<Bootstrapping md=\"IR\"/>"));

		Assert.Equal(PRIVARAExitCode.OK, job.Run());
		// EUR_OIS's one point: 1Y from spot 4 Jan 2024 is 4 Jan 2025, a Saturday, which moves to
		// Monday 6 Jan.
		Assert.Equal(1L, Count($"MD_IR_CURVE WHERE CURVE_NAME='EUR_OIS' AND MATURITY={D(2025, 1, 6)}"));
		// the deposit's forward does not depend on the discount curve; the swaps are discounted on EUR_OIS
		YieldCurve curve = YieldCurve.LoadYieldCurve("EUR_6M", new Date(2024, 1, 2));
		Assert.Equal(0.980454, curve.GetPV(new Date(2024, 7, 4)), 6);
		Assert.NotEqual(0.964858, curve.GetPV(new Date(2025, 1, 6)), 6);

		// EUR_OIS is saved again, now discounted on EUR_6M, while EUR_6M still discounts on
		// EUR_OIS. Each curve waits for the other, and the job returns UNEXPECTED with the circle
		// message.
		Load(new YieldCurveConfiguration(), CurveXml.Replace("EUR_6M", "EUR_OIS").Replace("<Instruments>", "<DiscountCurve name=\"EUR_6M\"/><Instruments>")).SaveToDB(db);
		Assert.Equal(PRIVARAExitCode.UNEXPECTED, job.Run());
		Assert.Equal(Properties.PRIVARARes.ErrorBootstrapCircle, job.Message);
	}

	/// <summary>
	/// Appends the caller's table and optional WHERE clause to COUNT(*) and reads the single row it
	/// returns.
	/// </summary>
	private long Count(string from)
	{
		using Command command = db.CreateCommand("SELECT COUNT(*) FROM " + from);
		using DataReader reader = command.ExecuteReader();
		reader.Read();
		return reader.GetLong(0);
	}

	/// <summary>
	/// Writes one trade dated 15 Mar 2024: BUS_TRADE_ID with PRIVARA_ID id, BUS_TRADE with
	/// TRADE_DATE_ID 100 + id, an optional detail row under that TRADE_DATE_ID, and a BOOK_VALUE of
	/// id + 0.5 (id 1 gives 1.5). A null detailTable skips the detail row. The optional arguments
	/// are pasted into the SQL as they are, so text needs its own quotes and a missing value stays
	/// the word NULL.
	/// </summary>
	private void AddTrade(int id, string type, string detailTable, string detailValues, string detailId = "NULL", string drilldown = "NULL", string ddId = "NULL")
	{
		Execute($"INSERT INTO BUS_TRADE_ID (PRIVARA_ID, SYSTEM_ID, TRADE_ID) VALUES ({id}, 'TEST', 'T{id}')");
		Execute($"INSERT INTO BUS_TRADE (TRADE_DATE_ID, PRIVARA_ID, DATE, TRADE_TYPE, TRADE_DETAIL_ID, DRILLDOWN, DD_ID) VALUES ({100 + id}, {id}, {D(2024, 3, 15)}, '{type}', {detailId}, {drilldown}, {ddId})");
		if (detailTable != null)
			Execute($"INSERT INTO {detailTable} VALUES ({100 + id}, {detailValues})");
		Execute($"INSERT INTO BUS_TRADE_FIGURE (TRADE_DATE_ID, NAME, CURRENCY, VALUE) VALUES ({100 + id}, 'BOOK_VALUE', NULL, {id}.5)");
	}

	/// <summary>
	/// Finds the single content entry whose key has this name and renders its expression value as
	/// text; Single throws if the key is missing or repeated.
	/// </summary>
	private static string Content(Trade trade, string key)
		=> trade.GetContentDictionaryInSingleCurrencyCase().Single(p => p.Key.ToString() == key).Value.ExpressionValue.ToString();

	[Fact]
	public void GetTradesLoadsEachStoredTradeType()
	{
		Load(new CalendarConfig(), TargetXml).SaveToDB(db);
		AddTrade(1, "Cash", "BUS_CASH", "'Cash', 'EUR', 500", drilldown: "'{\"COUNTRY\":\"DE\"}'");
		Execute("INSERT INTO BUS_DRILLDOWN (DD_ID, DRILLDOWN) VALUES (7, '{\"COUNTRY\":\"FR\"}')");
		// Trade 10 has no detail row; TRADE_DETAIL_ID 101 points it at trade 1's detail, and DD_ID
		// 7 takes its drilldown from the BUS_DRILLDOWN row.
		AddTrade(10, "Cash", null, null, detailId: "101", ddId: "7");
		AddTrade(2, "CashFlow", "BUS_CASHFLOW", $"'Fee', 'EUR', 'Fee', {D(2024, 6, 28)}, -250");
		AddTrade(3, "CashAccount", "BUS_CASHACCOUNT", "'Account', 'EUR', 1000000, 0.02, 'ACT/360', NULL, '3M'");
		AddTrade(4, "MoneyMarket", "BUS_MONEYMARKET", $"'Deposit', 'EUR', 1000000, {D(2024, 1, 15)}, {D(2024, 7, 15)}, NULL, 0.03, 'ACT/360', 'TARGET'");
		AddTrade(5, "Loan", "BUS_LOAN_SD", $"'Loan', 'EUR', 1000000, {D(2026, 3, 15)}, 'BANK', NULL, 'TARGET', 'ACT/360', 0, 'MF', 0.04, '1Y', 1, NULL, NULL, NULL, NULL, NULL");
		AddTrade(6, "Bond", "BUS_BOND_SD", $"'Bond', 'EUR', 1000000, {D(2027, 1, 15)}, NULL, NULL, 'ISSUER', 'AA', 'TARGET', '30/360', 0, 'F', 0.04, '1Y', 1, NULL, NULL, NULL, NULL, NULL");
		AddTrade(7, "Swap", "BUS_SWAP_SD", $"'Swap', 'EUR', 1000000, {D(2026, 3, 15)}, 1, 'BANK', NULL, 'TARGET', 0, 'MF', 0.03, '30/360', '1Y', NULL, '6M', 'ACT/360', NULL, 0.035, NULL, NULL");
		AddTrade(8, "Equity", "BUS_EQUITY", "'Share', 100");
		AddTrade(9, "FundShare", "BUS_FUNDSHARE", "'Fund', 50");

		List<Trade> trades = Trade.GetTrades(db, new Date(2024, 3, 15));

		// Sorted by PRIVARA_ID, so trade 10 comes last.
		Assert.Equal(new[] { typeof(CashTrade), typeof(CashFlowTrade), typeof(CashAccountTrade), typeof(MoneyMarketTrade), typeof(LoanTrade),
			typeof(BondTrade), typeof(SwapTrade), typeof(EquityTrade), typeof(FundShareTrade), typeof(CashTrade) }, trades.OrderBy(t => t.PRIVARA_ID).Select(t => t.GetType()));
		Trade Get(int id) => trades.Single(t => t.PRIVARA_ID == id);
		Assert.All(trades, t => Assert.Equal("TEST", t.SystemID));

		// the drilldown from the row or from BUS_DRILLDOWN, the figures by the trade's own TRADE_DATE_ID, shared details
		Assert.Equal(("DE", "1.5"), (Content(Get(1), "COUNTRY"), Content(Get(1), "BOOK_VALUE")));
		Assert.Equal(("FR", "10.5"), (Content(Get(10), "COUNTRY"), Content(Get(10), "BOOK_VALUE")));
		// Through the shared detail, trade 10 has trade 1's amount of 500.
		Assert.Equal(500, Get(10).Single().FlowAmount);

		var account = Get(3).ToList();
		Assert.Equal(new Date(2024, 3, 31), account[0].FlowDate);
		Assert.Equal(1000000, account[0].FlowAmount);
		// 1e6 × 2% × 91 / 360 = 5055.56, compared to 2 decimal places.
		Assert.Equal(1000000 * 0.02 * 91 / 360, account[1].FlowAmount, 2);
		Assert.Equal(new Date(2024, 7, 15), ((IMaturingTrade)Get(4)).Maturity);

		// a loan without BUS_LOAN_CF rows: yearly periods back to the reference date, then the principal
		var loan = Get(5).ToList();
		Assert.Equal(4, loan.Count);
		Assert.Equal(new[] { CashFlowType.Interest, CashFlowType.Interest, CashFlowType.Interest, CashFlowType.Principal }, loan.Select(f => f.FlowType).ToArray());
		// 15 Mar 2026 is a Sunday, and MF moves the maturity to Monday 16 Mar.
		Assert.Equal(new Date(2026, 3, 16), loan.Max(f => f.FlowDate));
		Assert.Equal(1000000, loan[3].FlowAmount);

		var bond = Get(6).ToList();
		Assert.Equal(new Date(2027, 1, 15), ((IMaturingTrade)Get(6)).Maturity);
		Assert.Equal(1000000, bond.Single(f => f.FlowType == CashFlowType.Principal).FlowAmount);
		// The first coupon is a full 30/360 year at 4% on 1m: 40000.
		Assert.Equal(40000, bond.First(f => f.FlowType == CashFlowType.Interest).FlowAmount, 6);

		// the payer swap: a receiver and a payer leg of one currency
		var swap = (SwapTrade)Get(7);
		Assert.Equal(2, ((IInterestTrade)swap).Legs.Count());
		Assert.Equal("EUR", swap.Currency);
		Assert.Equal(new Date(2026, 3, 16), swap.Maturity);
		Assert.All(((IInterestTrade)swap).Legs, leg => Assert.Equal("EUR", leg.Currency));
	}

	[Fact]
	public void ATradeWithAnEmptyPayTenorLoadsOnePeriod()
	{
		Load(new CalendarConfig(), TargetXml).SaveToDB(db);
		AddTrade(5, "Loan", "BUS_LOAN_SD", $"'Loan', 'EUR', 1000000, {D(2026, 3, 16)}, NULL, NULL, 'TARGET', 'ACT/360', 0, 'MF', 0.04, '', 1, NULL, NULL, NULL, NULL, NULL");
		// This FXSwap row is not among the loaded trades: only the loan comes back.
		AddTrade(1, "FXSwap", "BUS_CASH", "'Cash', 'EUR', 500");

		// The load runs on a task with a 60-second wait, so a loop that never ends over the empty
		// pay tenor fails the test instead of hanging the run.
		Task<List<Trade>> task = Task.Run(() => Trade.GetTrades(db, new Date(2024, 3, 15)));

		Assert.True(task.Wait(TimeSpan.FromSeconds(60)));
		Trade loan = Assert.Single(task.Result);
		Assert.Equal(new[] { CashFlowType.Interest, CashFlowType.Principal }, loan.Select(f => f.FlowType).ToArray());
	}

	[Fact]
	public void CurveAssignmentIsSavedAndReadBack()
	{
		// EUR has two forward entries that differ by tenor: 6M and none.
		var config = Load(new CurveAssignmentConfig(), "<CurveAssignment name=\"STD\"><Discount currency=\"EUR\" curve=\"FLAT3\"/>"
			+ "<Forward currency=\"EUR\" tenor=\"6M\" curve=\"EUR_6M\"/><Forward currency=\"EUR\" curve=\"FLAT3\"/><Forward currency=\"USD\" tenor=\"3M\" curve=\"USD_3M\"/></CurveAssignment>");
		config.SaveToDB(db);

		// Only the name is set; LoadFromDB fills the rest from the saved rows.
		var reloaded = new CurveAssignmentConfig { Name = "STD" };
		reloaded.LoadFromDB();

		Assert.Equal(3, reloaded.ForwardCurveDictionary.Count);
		Assert.True(reloaded.ForwardCurveDictionary.TryGetValue("EUR", Tenor.Parse("6M"), out string curve));
		Assert.Equal("EUR_6M", curve);
		// The EUR entry saved without a tenor is found under Tenor.NULL.
		Assert.True(reloaded.ForwardCurveDictionary.TryGetValue("EUR", Tenor.NULL, out curve));
		Assert.Equal("FLAT3", curve);
		Assert.True(reloaded.ForwardCurveDictionary.TryGetValue("USD", Tenor.Parse("3M"), out curve));
		Assert.Equal("USD_3M", curve);
		// Discount entries are tuples of currency, Tenor.NULL and curve name.
		Assert.Equal(new[] { Tuple.Create("EUR", Tenor.NULL, "FLAT3") }, reloaded.DiscountCurveDictionary);
	}
}
