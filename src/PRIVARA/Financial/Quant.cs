using System;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
    /// <summary>
    /// This class is an interface to the Quantitative Library, and performs calculations that do not belong to any other class.
    /// </summary>
    internal static class Quant
    {
        private const double TEN_BASIS_POINTS = 0.001;
        private const double BASIS_POINT_PRECISION = 0.00001;
        private const int ITERATION_MAXIMUM = 100;

        /// <summary>
        /// Estimate the duration of a bond paying a periodic coupon
        /// </summary>
        /// <param name="bondPrice">The NPV of the bond for which we would like to know the yield-to-maturity</param>
        /// <param name="timeToMaturity">The maturity measured in years</param>
        /// <param name="coupon">The coupon rate of the bond</param>
        /// <param name="timeOfPeriod">The length of a coupon period measured in years</param>
        internal static double EstimatedDuration(double bondPrice, double timeToMaturity, double coupon, double timeOfPeriod)
        {
            // A non-positive maturity or period length gives 0.
            if (timeToMaturity <= 0.0 || timeOfPeriod <= 0.0)
                return 0.0;
            // E.g. 2.3 years with 0.5-year periods gives ceil(4.6) = 5 cash flows.
            int periodsRemaining = (int)Math.Ceiling(timeToMaturity / timeOfPeriod);
            if (periodsRemaining < 2)	// There is only one period left, and it is not more than one period away
                return timeToMaturity;
            Span<double> ttms = stackalloc double[periodsRemaining];
            Span<double> amounts = stackalloc double[periodsRemaining];
            // E.g. price 0.98, coupon 0.05 and 4 years gives 0.05 + 0.02 / 4 = 0.055. Price is per
            // unit of face value.
            double a = coupon + (1.0 - bondPrice) / timeToMaturity;	// Shortcut for getting a close idea of what the yield may be
            double originalYield = a;
            double upYield = originalYield + TEN_BASIS_POINTS;
            double up = 0.0, down = 0.0;
            // ttms holds cash flows and amounts holds times. Index 0 is the final flow: the coupon
            // plus principal 1.0, at maturity.
            ttms[0] = (timeOfPeriod * coupon + 1.0);        // Create the initial vector for time to maturity and cash-flows
            amounts[0] = timeToMaturity;
            // Continuous compounding: each flow is discounted by exp(-t * y).
            up = ttms[0] * Math.Exp(-amounts[0] * upYield);
            down = ttms[0] * Math.Exp(-amounts[0] * originalYield);
            for (int i = 1; i < periodsRemaining; i++)
            {
                ttms[i] = timeOfPeriod * coupon;
                // Times step back one period each, e.g. 2.3, 1.8, 1.3, 0.8, 0.3. All stay positive
                // because the count was rounded up.
                amounts[i] = amounts[i - 1] - timeOfPeriod;	// Create the rest of the initial vector.
                up = (ttms[i] * Math.Exp(-amounts[i] * upYield) + up);
                down = (ttms[i] * Math.Exp(-amounts[i] * originalYield) + down);
            }
            int iter = 0;
            // Stops when the price is within 1e-5 of bondPrice or the yield step falls below 1e-5.
            while (Math.Abs(down - bondPrice) > BASIS_POINT_PRECISION && Math.Abs(upYield - originalYield) > BASIS_POINT_PRECISION)
            {
                // The slope comes from the two most recent yield/price pairs, not from a
                // derivative.
                double mult = (upYield - originalYield) / (up - down);	// This is basic Newton-Raphson approach.
                // The current point becomes the previous one before the yield is updated.
                up = down;
                upYield = originalYield;
                originalYield -= mult * (down - bondPrice);
                // After 100 iterations the latest yield is kept and a warning is shown.
                if (++iter == ITERATION_MAXIMUM)
                {
                    PRIVARAApplication.Message(string.Format(PRIVARARes.WarningTooMuchImpliedCreditSpreadIterations, nameof(EstimatedDuration)));
                    break;
                }
                down = ttms[0] * Math.Exp(-amounts[0] * originalYield);
                for (int i = 1; i < periodsRemaining; i++)
                {
                    down = (ttms[i] * Math.Exp(-amounts[i] * originalYield) + down);
                }
            }
            // Converts each flow to its present value at the solved yield.
            for (int i = 0; i < periodsRemaining; i++)
                ttms[i] *= Math.Exp(-amounts[i] * originalYield);
            a = ttms[0];    // Returned out of this for loop is essentially what the formula for the 'unified' duration looks like.
            up = ttms[0] * amounts[0];	// weighted ttm gives the duration
            for (int i = 1; i < periodsRemaining; i++)
            {
                a += ttms[i];
                up = (ttms[i] * amounts[i] + up);
            }
            // Present-value-weighted average time of the flows: sum of PV * t divided by sum of
            // PV.
            return up / a;
        }
    }
}
