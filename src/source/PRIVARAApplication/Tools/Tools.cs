/*
 * Static helpers used across the application: file name and shortcut handling, date placeholder
 * substitution, whitespace trimming and collapsing, encoding lookup by name, power-of-two
 * rounding, and normal distribution functions. The file helpers report failures through
 * PRIVARAApplication.Message instead of throwing. The span-based string helpers share Trim_ and
 * LeftTrim, which narrow a ReadOnlySpan in place and report whether anything was cut, so callers
 * can return the original string without allocating. The normal distribution functions evaluate
 * their polynomials with Polynom.
 */
using System;
using System.IO;
using System.Text;
using PRIVARA.Properties;
using WindowsShortcutFactory;

namespace PRIVARA.Core
{

    internal static class Tools
    {
        #region file functions

        /// <summary>
        /// The part from the last dot onward is cut off and suffix is appended as given, so it must
        /// carry its own dot. For example, "a.txt" with ".xml" gives "a.xml", and "report" gives
        /// "report.xml". A dot at index 0 is not treated as a suffix.
        /// </summary>
        internal static string ExchangeSuffix(string filename, string suffix)
        {
            var fname = new StringBuilder(filename);
            var p = filename.LastIndexOf('.');
            if (p > 0)
                fname.Length -= filename.Length - p;
            fname.Append(suffix);
            return fname.ToString();
        }

        /// <summary>
        /// Creates a shortcut that starts this executable with "/x" and the given xml file. An
        /// existing shortcut is never overwritten; the user is told instead, and any exception is
        /// reported rather than thrown.
        /// </summary>
        internal static void CreateLinkFile(string lnkFileName, string xmlFile)
        {
            try
            {
                if (File.Exists(lnkFileName))
                {
                    PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorFileExists, lnkFileName));
                    return;
                }
                var progPath = Application.ExecutablePath;
                var link = new WindowsShortcut
                {
                    Path = progPath,
                    Arguments = "/x " + (xmlFile.Contains(' ') ? "\"" + xmlFile + "\"" : xmlFile),
                    Description = "Treasury Risk Cockpit",
                    IconLocation = PRIVARAApplication.IconFile,
                    WorkingDirectory = "%CD%"
                };
                link.Save(lnkFileName);
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message(null, ex);
            }
        }

        /// <summary>
        /// Returns false after showing the exception to the user, so callers can continue without a
        /// try block.
        /// </summary>
        internal static bool Delete(string filename)
        {
            try
            {
                File.Delete(filename);
                return true;
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(string.Format(PRIVARARes.FileCannotBeDeleted, filename, e.ToString()));
                return false;
            }
        }

        #endregion

        #region string functions

        internal static string ReplaceDateVariables(this string specString, Date refDate)
        {
            const string SPEC_DD = "DD";
            const string SPEC_MM = "MM";
            const string SPEC_YYYY = "YYYY";
            const string SPEC_YY = "YY";
            const string SPEC_Q = "Q";

            if (!string.IsNullOrEmpty(specString) && specString.Contains('@'))
            {
                var sb = new StringBuilder(100 + specString.Length);
                var span = specString.AsSpan();
                for (int i = 0; i < span.Length; ++i)
                {
                    // A '@' in the last position has no token after it and is copied literally.
                    if (span[i] == '@' && i + 1 < span.Length)
                    {
                        var rest = span[(i + 1)..];
                        if (rest.StartsWith(SPEC_DD, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // The index now points at the token's last character, and the loop's
                            // ++i moves past it.
                            i += 2;
                            sb.Append(refDate.Day.ToString("D2"));
                        }
                        else if (rest.StartsWith(SPEC_MM, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 2;
                            sb.Append(refDate.Month.ToString("D2"));
                        }
                        else if (rest.StartsWith(SPEC_YYYY, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 4;
                            sb.Append(refDate.Year.ToString("D4"));
                        }
                        else if (rest.StartsWith(SPEC_YY, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 2;
                            sb.Append((refDate.Year % 100).ToString("D2"));
                        }
                        else if (rest.StartsWith(SPEC_Q, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ++i;
                            // Quarter from month: month 11 gives (11 - 1) / 3 + 1 = 4.
                            sb.Append((refDate.Month - 1) / 3 + 1);
                        }
                        else
                        {
                            // An unknown token keeps its '@', and the characters after it are
                            // copied on the following iterations.
                            sb.Append(specString[i]);
                        }
                    }
                    else
                        sb.Append(specString[i]);
                }
                return sb.ToString();
            }
            return specString;
        }

        /// <summary>
        /// Same scan as the refDate overload, but each placeholder becomes the given character
        /// repeated to the width the digits would have, so the result has the same length as a
        /// filled-in name.
        /// </summary>
        internal static string ReplaceDateVariables(this string specString, char questionmark)
        {
            const string SPEC_DD = "DD";
            const string SPEC_MM = "MM";
            const string SPEC_YYYY = "YYYY";
            const string SPEC_YY = "YY";
            const string SPEC_Q = "Q";

            if (!string.IsNullOrEmpty(specString) && specString.Contains('@'))
            {
                var sb = new StringBuilder(100 + specString.Length);
                var span = specString.AsSpan();
                for (int i = 0; i < span.Length; ++i)
                {
                    if (span[i] == '@' && i + 1 < span.Length)
                    {
                        var rest = span[(i + 1)..];
                        if (rest.StartsWith(SPEC_DD, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 2;
                            sb.Append(questionmark, 2);
                        }
                        else if (rest.StartsWith(SPEC_MM, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 2;
                            sb.Append(questionmark, 2);
                        }
                        else if (rest.StartsWith(SPEC_YYYY, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 4;
                            sb.Append(questionmark, 4);
                        }
                        else if (rest.StartsWith(SPEC_YY, StringComparison.InvariantCultureIgnoreCase))
                        {
                            i += 2;
                            sb.Append(questionmark, 2);
                        }
                        else if (rest.StartsWith(SPEC_Q, StringComparison.InvariantCultureIgnoreCase))
                        {
                            ++i;
                            sb.Append(questionmark);
                        }
                        else
                        {
                            sb.Append(specString[i]);
                        }
                    }
                    else
                        sb.Append(specString[i]);
                }
                return sb.ToString();
            }
            return specString;
        }

        /// <summary>
        /// Converts whichever separator the platform does not use into Path.DirectorySeparatorChar;
        /// on a platform using neither '/' nor '\' both are converted.
        /// </summary>
        internal static string NormalizeDirectorySeparatorChar(this string filename)
        {
            if (!string.IsNullOrEmpty(filename))
            {
                if (Path.DirectorySeparatorChar == '\\')
                    filename = filename.Replace('/', Path.DirectorySeparatorChar);
                else if (Path.DirectorySeparatorChar == '/')
                    filename = filename.Replace('\\', Path.DirectorySeparatorChar);
                else
                {
                    filename = filename.Replace('/', Path.DirectorySeparatorChar);
                    filename = filename.Replace('\\', Path.DirectorySeparatorChar);
                }
            }
            return filename;
        }

        /// <summary>
        /// Copies every character other than c into a stack buffer the size of the input, then
        /// builds one string from the filled prefix.
        /// </summary>
        internal static string RemoveChar(ReadOnlySpan<char> s, char c)
        {
            if (s.Length == 0)
                return string.Empty;

            Span<char> dest = stackalloc char[s.Length];

            int p = 0;
            for (int i = 0; i < s.Length; ++i)
            {
                if (s[i] != c)
                    dest[p++] = s[i];
            }

            return dest[..p].ToString();
        }

        /// <summary>
        /// Returns the original instance when there is no leading or trailing whitespace, so
        /// nothing is allocated; a string made only of whitespace gives string.Empty.
        /// </summary>
        internal static string Trim(string s)
        {
            if (s == null)
                return null;
            if (s.Length == 0)
                return string.Empty;

            var span = s.AsSpan();
            if (Trim_(ref span))
                return span.Length == 0 ? string.Empty : span.ToString();
            return s;
        }

        /// <summary>
        /// Narrows span to drop leading and trailing whitespace and returns true only if something
        /// was removed. The span must not be empty, because span[0] is read straight away.
        /// </summary>
        private static bool Trim_(ref ReadOnlySpan<char> span)
        {
            if (char.IsWhiteSpace(span[0]))
            {
                int pos = 1;
                while (pos < span.Length && char.IsWhiteSpace(span[pos]))
                    ++pos;
                if (pos == span.Length)
                {
                    span = [];
                    return true;
                }

                // Once leading whitespace is found, the string is known to hold a non-whitespace
                // character, so the backward scan stops before index 0.
                span = span[pos..];
                pos = span.Length;
                while (char.IsWhiteSpace(span[pos - 1]))
                    --pos;
                if (pos < span.Length)
                    span = span[..pos];
                return true;
            }
            else if (char.IsWhiteSpace(span[^1]))
            {
                // The last character is whitespace but the first is not, so the backward scan ends
                // at the latest at index 1.
                int pos = span.Length - 1;
                while (char.IsWhiteSpace(span[(pos - 1)]))
                    --pos;
                span = span[..pos];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Trims both ends and collapses each inner run of whitespace into one space; for example,
        /// "  a \t b " becomes "a b". Input that already has this form is returned as the same
        /// instance.
        /// </summary>
        internal static string DeepTrim(this string s)
        {
            if (s == null)
                return null;
            if (s.Length == 0)
                return string.Empty;

            var span = s.AsSpan();
            if (Trim_(ref span))
            {
                if (span.Length > 0)
                {
                    Span<char> dest = stackalloc char[span.Length];
                    int start, wantedLen = 0;
                    // Each round copies one word, skips the whitespace after it, and writes a
                    // single space only if more text follows, so no trailing space is ever
                    // written.
                    while (true)
                    {
                        start = 0;
                        while (start < span.Length && !char.IsWhiteSpace(span[start]))
                            ++start;
                        span[..start].CopyTo(dest[wantedLen..]);
                        wantedLen += start;
                        span = span[start..];

                        LeftTrim(ref span);
                        if (span.Length == 0)
                            break;
                        dest[wantedLen++] = ' ';
                    }
                    return dest[..wantedLen].ToString();
                }
                return string.Empty;
            }
            else
            {
                // No whitespace sits at either end here, so a copy is needed only when an inner
                // run is longer than one character or contains something other than ' '.
                bool isWS = false;
                int start;
                for (start = 0; start < span.Length; ++start)
                {
                    if (char.IsWhiteSpace(span[start]))
                    {
                        // A single ' ' is allowed; a second whitespace in a row, or any other
                        // whitespace character, triggers the rebuild.
                        if (!isWS && span[start] == ' ')
                            isWS = true;
                        else
                        {
                            Span<char> dest = stackalloc char[span.Length];
                            // When the previous character was an accepted space, end steps back
                            // before it. For example, in "a  b" the second space gives end = 1, so
                            // only "a" is copied, and the rebuild then adds one space and "b".
                            int end = isWS ? start - 1 : start;
                            span[..end].CopyTo(dest);
                            span = span[end..];
                            LeftTrim(ref span);
                            int wantedLen = end;
                            while (span.Length > 0)
                            {
                                dest[wantedLen++] = ' ';
                                start = 0;
                                while (start < span.Length && !char.IsWhiteSpace(span[start]))
                                    ++start;
                                span[..start].CopyTo(dest[wantedLen..]);
                                wantedLen += start;
                                span = span[start..];
                                LeftTrim(ref span);
                            }
                            return dest[0..wantedLen].ToString();
                        }
                    }
                    else
                        isWS = false;
                }
                return s;
            }
        }

        /// <summary>
        /// Drops leading whitespace and returns true only if some was removed; an empty span is
        /// left as it is.
        /// </summary>
        private static bool LeftTrim(ref ReadOnlySpan<char> span)
        {
            int start = 0;
            while (start < span.Length && char.IsWhiteSpace(span[start]))
                ++start;
            if (start > 0)
            {
                span = span[start..];
                return true;
            }
            return false;
        }

        #endregion

        #region Encoding

        /// <summary>
        /// The name is trimmed and matched case-insensitively, so it must not be null. "UNICODE"
        /// gives little-endian UTF-16 and "UTF16" gives big-endian UTF-16. An unknown name warns
        /// the user and falls back to Encoding.Default.
        /// </summary>
        internal static Encoding GetEncoding(string name)
        {
            switch (name.Trim().ToUpperInvariant())
            {
                case "LATIN1": return Encoding.Latin1;
                case "UNICODE": return Encoding.Unicode;
                case "UTF8": return Encoding.UTF8;
                case "UTF16": return Encoding.BigEndianUnicode;
                case "UTF32": return Encoding.UTF32;
                case "ASCII": return Encoding.ASCII;
                default:
                    PRIVARAApplication.Message("Unknown Encoding " + name + " occured. Using some default instead!");
                    return Encoding.Default;
            }
        }

        #endregion

        #region Power functions

        /// <summary>
        /// Smears the highest set bit into every lower bit, then adds one. For example, 5 (101)
        /// becomes 111 = 7, which gives 8. A power of two such as 8 is returned as it is, and 0
        /// returns 0.
        /// </summary>
        internal static int NextOrEqualPowerOfTwo(int n)
        {

            if ((n & (n - 1)) == 0) // is empty when (n == 0)
                return n;

            n |= n >> 1;
            n |= n >> 2;
            n |= n >> 4;
            n |= n >> 8;
            n |= n >> 16;
            return n + 1;
        }

        /// <summary>
        /// Like NextOrEqualPowerOfTwo, except that a power of two is doubled, so 8 gives 16. For 0
        /// the shift still gives 0.
        /// </summary>
        internal static int NextPowerOfTwo(int n)
        {
            if ((n & (n - 1)) == 0) // is empty when (n == 0)
                return n << 1;

            n |= n >> 1;
            n |= n >> 2;
            n |= n >> 4;
            n |= n >> 8;
            n |= n >> 16;
            return n + 1;
        }

        #endregion Power functions

        #region Math funktions

        // Density function of the standard normal distribution
        internal static double ND(double x)
        {
            // At x = 0 this gives the peak value 0.39894; the result is symmetric in x.
            return 0.398942280401433 /* 1/sqrt(2 * PI) */ * Math.Exp(-0.5 * x * x);
        }

        // Refined approximation for the cumulative normal distribution function
        // Implementation based on the following literature:
        // V. AGRA: "A Corporate Finance Laboratory With Derivatives and Real Options in Matlab and Excel"
        internal static double CND(double x)
        {
            // k is built from |x|, and the sign is applied at the end, so CND(-x) = 1 - CND(x).
            double tmp, k = (x >= 0) ? x * 0.7071067811865476 : -x * 0.7071067811865476;
            double t2 = 1 / (1 + 0.5 * k);

            // Polynom takes its coefficients highest degree first, so the last value in the list
            // is the constant term.
            tmp = t2 * Math.Exp(-k * k + Polynom(t2, 
                0.1708727776812103, -0.8221522344377202, 1.4885158892764265, -1.135204000415476, 0.2788680844967003, -0.1862880616801241, 0.0967841894935354, 0.3740919597181277, 1.0000236801578348, -1.265512225141606));

            return (x >= 0) ? 1 - 0.5 * tmp : 0.5 * tmp;
        }

        // Refined approximation of the inverse cumulative normal distribution function
        // Implementation based on the following literature:
        // V. AGRA: "A Corporate Finance Laboratory With Derivatives and Real Options in Matlab and Excel"
        // note: solves for 0 < p < 1
        internal static double InverseCND(double p)
        {
            // Values outside (0, 1) are clamped to the largest finite negative or positive double
            // instead of infinities.
            if (p <= 0)
                return double.MinValue;
            if (p >= 1)
                return double.MaxValue;

            double w;
            // Both tails share one coefficient set through a log-log transform, and the lower tail
            // negates the result by symmetry.
            if (p <= 0.08)
            {
                w = Math.Log(-Math.Log(p));
                return -Polynom(w, 3.960315187E-07, 2.888167364E-07, 0.0000321767881768, 0.0003951896511919, 0.0038405729373609, 0.0276438810333863, 0.1607979714918209, 0.9761690190917186, 0.3374754822726147);
            }
            if (p >= 0.92)
            {
                w = Math.Log(-Math.Log(1 - p));
                return Polynom(w, 3.960315187E-07, 2.888167364E-07, 0.0000321767881768, 0.0003951896511919, 0.0038405729373609, 0.0276438810333863, 0.1607979714918209, 0.9761690190917186, 0.3374754822726147);
            }
            // The central region uses a rational function of (p - 0.5) squared multiplied by (p -
            // 0.5), so p = 0.5 returns exactly 0.
            double temp = p - 0.5;
            w = temp * temp;
            return temp * Polynom(w, -25.44106049637, 41.39119773534, -18.61500062529, 2.50662823884) / Polynom(w, 3.13082909833, -21.06224101826, 23.08336743743, -8.4735109309, 1);
        }

        /// <summary>
        /// Horner evaluation with coeff[0] as the highest-degree coefficient; at least two
        /// coefficients are required. For example, Polynom(2, 1, 3, 5) = (1 * 2 + 3) * 2 + 5 = 15.
        /// </summary>
        private static double Polynom(double x, params double[] coeff)
        {
            double p = (coeff[0] * x + coeff[1]);
            for (int i = 2; i < coeff.Length; ++i)
                p = (p * x + coeff[i]);
            return p;
        }

        #endregion Math funktions
    }
}
