/*
 * Holds one aggregated net interest income figure for a period ending at EndDate, and merges
 * another result into it by summing notional and interest and weight-averaging the rate.
 */
namespace PRIVARA.Reporting {
    internal class NIIResult {
        internal double   Notional     { get; private set; }
        internal double   Interest     { get; private set; }
        internal double   Rate         { get; private set; }
        internal PRIVARA.Core.Date EndDate      { get; private set; }

        /// <summary>
        /// In case of quarterly and annually results Weight may be the number of days between startdate and enddate.
        /// </summary>
        internal double   Weight       { get; private set; }

        internal NIIResult(double notional, double interest, double rate, PRIVARA.Core.Date endDate, double weight) {
            Notional = notional;
            Interest = interest;
            Rate = rate;
            EndDate = endDate;
            Weight = weight;
        }

        internal void Join(NIIResult other) {
            double newWeight = Weight + other.Weight;

            Notional += other.Notional;
            Interest += other.Interest;
            // Example: weights 30 and 60 with rates 2 and 5 give (60 + 300) / 90 = 4. Two zero
            // weights give NaN. EndDate keeps this instance's value.
            Rate = (Weight * Rate + other.Weight * other.Rate) / newWeight;
            Weight = newWeight;
        }
    }
}
