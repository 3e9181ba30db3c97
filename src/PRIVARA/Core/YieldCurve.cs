using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    /// <summary>
    /// Parallel arrays hold maturity dates, tenors and zero rates. Only the first N slots are used,
    /// dates strictly increase, and lastIndex is always N - 1, or -1 when empty.
    /// </summary>
    internal sealed class YieldCurve
    {
        private int N;
        private int lastIndex;
        private int[] excelDateArray;
        private Tenor[] tenorArray;
        private YieldCurvePoint[] yieldCurvePoint;

        /// <summary>
        /// Accessor for the name, the ctor YieldCurve(Date referenceDate, int capacity) sets this one to be null,
        /// and the proper initialization has to happen from outside!
        /// </summary>
        internal string? Name { get; private set; } = null;

        /// <summary>
        /// Accessor for the currency, the ctor YieldCurve(Date referenceDate, int capacity) sets this one to be null,
        /// and the proper initialization has to happen from outside!
        /// </summary>
        internal string? Currency { get; private set; } = null;

        internal Date ReferenceDate { get; }

        internal double LongTermZeroRate
        {
            // With points, this is the rate of the last point; an empty curve reads 0.
            get => N == 0 ? 0.0 : yieldCurvePoint[lastIndex].ZeroRate;
            set
            {
                if (N > 0)
                    yieldCurvePoint[lastIndex] = new YieldCurvePoint(yieldCurvePoint[lastIndex].TimeToDate, value);
                else
                    Append_(ReferenceDate.ExcelDate + 1, value, tenorArray[0]);
            }
        }
        internal int Count { get => N; }

        /// <summary>
        /// Create a yield curve from data in the primary database
        /// </summary>
        /// <param name="name">The name of the yield curve</param>
        /// <returns>The fully initialized YieldCurve</returns>
        /// <exception cref="ArgumentException"></exception>
        internal static YieldCurve LoadYieldCurve(string name)
        {
            return LoadYieldCurve(name, PRIVARAGlobalSettings.ReferenceDate);
        }

        /// <summary>
        /// Create a yield curve from data in the primary database at a given reference date
        /// </summary>
        /// <param name="name">The name of the yield curve</param>
        /// <param name="refDate">The reference date of the yield curve</param>
        /// <returns>The fully initialized YieldCurve</returns>
        /// <exception cref="ArgumentException"></exception>
        internal static YieldCurve LoadYieldCurve(string name, Date refDate)
        {
            // Capacity equals the row count, so no growth happens while loading. With no rows the
            // curve stays empty and Currency stays null. Currency is taken from the first row
            // only.
            List<Tuple<Date, double, string>> yieldCurvePoints = [];
            const string SQLstr = "SELECT MATURITY, ZERO_RATE, TENOR, CURRENCY FROM MD_IR_CURVE WHERE DATE=@D AND CURVE_NAME=@N ORDER BY MATURITY";
            using (Command sqlInsertCmd = PRIVARAGlobalSettings.PrimaryDatabase!.CreateCommand(SQLstr))
            {
                sqlInsertCmd.CreateAndAddParameter(ContentType.Date, "@D").Set(refDate);
                sqlInsertCmd.CreateAndAddParameter(ContentType.Text, "@N").Set(name);
                using var reader = sqlInsertCmd.ExecuteReader();
                string? currency = null;
                // The query is ordered by maturity, so no sorting needed here!
                if (reader.Read())
                {
                    currency = reader.GetString(3);
                    do
                    {
                        yieldCurvePoints.Add(new Tuple<Date, double, string>(
                                    reader.GetDate(0),
                                    reader.GetDouble(1),
                                    reader.GetString(2)));
                    } while (reader.Read());
                }
                YieldCurve ret = new(refDate, yieldCurvePoints.Count)
                {
                    Currency = currency,
                    Name = name,
                };
                for (int i = 0; i < yieldCurvePoints.Count; i++)
                {
                    // Append_ skips the order checks and relies on the query's ORDER BY MATURITY.
                    ret.Append_(yieldCurvePoints[i].Item1.ExcelDate, yieldCurvePoints[i].Item2, Tenor.Parse(yieldCurvePoints[i].Item3));
                }
                return ret;
            }
        }

        /// <summary>
        /// Creates a yield curve for a given reference date. Either calling Append after that or setting 
        /// LongTermZeroRate is required to make the curve fully operational.
        /// </summary>
        /// <param name="referenceDate">The reference date of the yield curve</param>
        internal YieldCurve(Date referenceDate) : this(referenceDate, 8)
        {
        }

        /// <summary>
        /// Creates a yield curve for a given reference date. Either calling Append after that or setting 
        /// LongTermZeroRate is required to make the curve fully operational.
        /// </summary>
        /// <param name="referenceDate">The reference date of the yield curve</param>
        /// <param name="capacity">Initial capacity of the yield curve</param>
        internal YieldCurve(Date referenceDate, int capacity)
        {
            // Zero or negative capacity falls back to 8, so the arrays are never empty.
            if (capacity <= 0)
                capacity = 8;
            N = 0;
            lastIndex = -1;
            ReferenceDate = referenceDate;
            excelDateArray = new int[capacity];
            tenorArray = new Tenor[capacity];
            yieldCurvePoint = new YieldCurvePoint[capacity];
        }
        internal YieldCurve(YieldCurve other)
        {
            Name = other.Name;
            Currency = other.Currency;
            ReferenceDate = other.ReferenceDate;
            N = other.N;
            lastIndex = other.lastIndex;
            // Arrays are cloned so that spreading the copy leaves the source curve unchanged.
            excelDateArray = (int[])other.excelDateArray.Clone();
            tenorArray = (Tenor[])other.tenorArray.Clone();
            yieldCurvePoint = (YieldCurvePoint[])other.yieldCurvePoint.Clone();
        }
        /// <summary>
        /// Returns a shifted copy and leaves the operand untouched; a null curve gives null.
        /// </summary>
        public static YieldCurve? operator +(YieldCurve? curve, double zeroSpread)
        {
            if (curve == null)
                return null;
            YieldCurve result = new(curve);
            result.AddZeroSpread(zeroSpread);
            return result;
        }
        public static YieldCurve? operator -(YieldCurve? curve, double zeroSpread)
        {
            if (curve == null)
                return null;
            YieldCurve result = new(curve);
            result.AddZeroSpread(-zeroSpread);
            return result;
        }
        public List<Tenor> GetTenorList()
        {
            // Slots beyond N are unused capacity and are excluded.
            return new List<Tenor>(tenorArray.Take(N));
        }
        internal void Append(Date date, double zeroRate, Tenor tenor)
        {
            if (date <= ReferenceDate)
                throw new ArgumentException("YieldCurve Append must be called with date larger than its reference date!");
            // Dates must be strictly increasing because GetZeroRate_ binary searches
            // excelDateArray.
            if (N > 0 && date.ExcelDate <= excelDateArray[N - 1])
                throw new ArgumentException("YieldCurve Append must be called in increasing order of dates!");

            IncreaseCapacity();
            Append_(date.ExcelDate, zeroRate, tenor);
        }
        internal void AddZeroSpread(double zeroSpread)
        {
            for (int i = 0; i < N; ++i)
                yieldCurvePoint[i] += zeroSpread;
        }
        /// <summary>
        /// Shifts from the shortest tenor up to and including upToTenor, assuming tenors ascend
        /// along with the dates. Everything after the first larger tenor stays unshifted.
        /// </summary>
        internal void AddZeroSpread(double zeroSpread, Tenor upToTenor)
        {
            for (int i = 0; i < N; ++i)
            {
                if (tenorArray[i].CompareTo(upToTenor) > 0)
                    break;    // Note that the comparison operator returns 2 if the values can't be compared
                yieldCurvePoint[i] += zeroSpread;
            }
        }
        internal YieldCurve GetForwardCurve(Date forwardDate)
        {
            if (forwardDate < ReferenceDate)
                throw new ArgumentException("Forward curve computation needs forwardDate after Reference date!");
            int i = Array.BinarySearch(excelDateArray, 0, this.N, forwardDate.ExcelDate);
            if (i < 0)
                i = ~i;
            else
                i = i + 1;

            // Beyond the last point the forward curve is flat at the long-term rate. An empty
            // curve gives 0.
            if (i >= N)
            {
                // Use the last zero data
                YieldCurve fwdCurve = new(forwardDate, 1);
                fwdCurve.Append_(forwardDate.ExcelDate + 1, LongTermZeroRate, tenorArray[lastIndex >= 0 ? lastIndex : tenorArray.Length - 1]);
                return fwdCurve;
            }
            else
            {
                // We need to adapt zero rates including one for the forwardDate itself!!!
                YieldCurve fwdCurve = new(forwardDate, N - i);
                // Forward zero rate = (z(T)*T - z(f)*f) / (T - f). E.g. z(f)=2% at 1y and z(T)=3%
                // at 2y give (0.06 - 0.02) / 1 = 4%.
                double zeroFwd = GetZeroRate_(forwardDate.ExcelDate) * TimeToDate(forwardDate.ExcelDate);
                for (; i < N; ++i)
                {
                    int date = excelDateArray[i];
                    double tmp = GetZeroRate_(date) * TimeToDate(date);
                    fwdCurve.Append_(date, (tmp - zeroFwd) / fwdCurve.TimeToDate(date), tenorArray[i]);
                }
                return fwdCurve;
            }
        }
        /// <summary>
        /// Dates before the reference date give 0 and the reference date itself gives 1. GetNPV
        /// instead returns 0 on the reference date as well.
        /// </summary>
        internal double GetPV(Date date)
        {
            if (date < ReferenceDate)
                return 0.0;
            if (date == ReferenceDate)
                return 1.0;
            return GetPV_(date.ExcelDate);
        }
        internal double GetNPV(Date date)
        {
            if (date <= ReferenceDate)
                return 0.0;
            return GetPV_(date.ExcelDate);
        }
        internal double GetZeroRate(Date date)
        {
            if (N == 0)
                return 0.0;
            return GetZeroRate_(date.ExcelDate);
        }
        internal double GetLibor(Date startDate, Date endDate)
        {
            // Without a day count the year fraction is ACT/360; e.g. 90 days give 0.25.
            return GetLibor(startDate, endDate, (endDate.ExcelDate - startDate.ExcelDate) / 360.0);
        }
        internal double GetLibor(Date startDate, Date endDate, DayCountConvention? dcc)
        {
            return dcc == null ? GetLibor(startDate, endDate) : GetLibor(startDate, endDate, dcc.YearFraction(startDate, endDate));
        }
        internal double GetLibor(Date startDate, Date endDate, double yearFraction)
        {
            if (startDate < ReferenceDate || endDate <= startDate)
                throw new ArgumentException("Invalid call of YieldCurve.GetLibor");
            if (yearFraction <= 0.0)
                throw new ArgumentException("YearFraction must be positive in YieldCurve.GetLibor");
            if (startDate == ReferenceDate)
            {
                // P(0,T) = 1 / (1 + L(0,T) * ACT(360)(T-t))!!!
                double tmp = GetPV_(endDate.ExcelDate);
                // Simple rate from the discount factor. E.g. P=0.99 and yf=0.25 give 0.01/0.2475 =
                // 4.04%.
                return (1.0 - tmp) / (tmp * yearFraction);
            }
            // L(t,T) = (P(t)/P(T)-1) / YF(t,T) = (P(t)/P(T-t)-1)/YF(t,T)
            return GetLibor_(startDate.ExcelDate, endDate.ExcelDate, yearFraction);
        }
        public double TimeToDate(Date date)
        {
            return TimeToDate(date.ExcelDate);
        }

        private void Append_(int excelDate, double zeroRate, Tenor tenor)
        {
            excelDateArray[N] = excelDate;
            yieldCurvePoint[N] = new YieldCurvePoint(TimeToDate(excelDate), zeroRate);
            tenorArray[N] = tenor;
            lastIndex = N++;
        }
        private double GetLibor_(int startExcelDate, int endExcelDate, double yearFraction)
        {
            double tmp = GetZeroRate_(startExcelDate) * TimeToDate(startExcelDate);
            // exp(z2*t2 - z1*t1) equals P(start)/P(end) under continuous compounding.
            return (Math.Exp(GetZeroRate_(endExcelDate) * TimeToDate(endExcelDate) - tmp) - 1.0) / yearFraction;
        }
        private double TimeToDate(int excelDate)
        {
            // ACT/365 from the reference date; e.g. 73 days give 0.2.
            return (excelDate - ReferenceDate.ExcelDate) / 365.0;
        }
        private double GetPV_(int excelDate)
        {
            // Continuous compounding: z=5% at t=2 gives exp(-0.1) = 0.9048.
            return Math.Exp(-GetZeroRate_(excelDate) * TimeToDate(excelDate));
        }
        /// <summary>
        /// Requires at least one point. Rates are held flat before the first and after the last
        /// point and are interpolated linearly in time between neighbours.
        /// </summary>
        private double GetZeroRate_(int excelDate)
        {
            if (excelDate <= excelDateArray[0])
                return yieldCurvePoint[0].ZeroRate;
            if (excelDate >= excelDateArray[lastIndex])
                return yieldCurvePoint[lastIndex].ZeroRate;
            // Just linear interpolation
            int index = Array.BinarySearch(excelDateArray, 0, this.N, excelDate);
            if (index < 0)
            {
                index = ~index;
                double alpha = (TimeToDate(excelDate) - yieldCurvePoint[index - 1].TimeToDate) / (yieldCurvePoint[index].TimeToDate - yieldCurvePoint[index - 1].TimeToDate);
                Debug.Assert(alpha >= 0.0 && alpha <= 1.0);
                return (1.0 - alpha) * yieldCurvePoint[index - 1].ZeroRate + alpha * yieldCurvePoint[index].ZeroRate;
            }
            // There was an entry for a date previously
            return yieldCurvePoint[index].ZeroRate;
        }
        private void IncreaseCapacity()
        {
            if (N == excelDateArray.Length)
            {
                int capacity;
                // When full, lastIndex = N - 1, so N & (N - 1) is 0 exactly for powers of two.
                if ((N & lastIndex) == 0)
                {
                    // N is power of two
                    capacity = N << 1;
                }
                else
                {
                    // Sets all bits below N's top bit, then adds 1 to reach the next power of two:
                    // N=6 gives 6|1|2|4 = 7, then 8.
                    capacity = N;
                    for (int p = 1; p < N; p <<= 1)
                        capacity |= p;
                    ++capacity;
                }

                int[] tmpExcelDates = new int[capacity];
                YieldCurvePoint[] tmpZeroRates = new YieldCurvePoint[capacity];
                Tenor[] tmpTenors = new Tenor[capacity];
                Array.Copy(excelDateArray, tmpExcelDates, N);
                Array.Copy(yieldCurvePoint, tmpZeroRates, N);
                Array.Copy(tenorArray, tmpTenors, N);
                excelDateArray = tmpExcelDates;
                yieldCurvePoint = tmpZeroRates;
                tenorArray = tmpTenors;
            }
        }
        private readonly struct YieldCurvePoint
        {
            internal readonly double TimeToDate;
            internal readonly double ZeroRate;

            internal YieldCurvePoint(double t, double z)
            {
                TimeToDate = t;
                ZeroRate = z;
            }
            public static YieldCurvePoint operator +(YieldCurvePoint point, double zeroSpread)
            {
                return new YieldCurvePoint(point.TimeToDate, point.ZeroRate + zeroSpread);
            }
        }
    }
}
