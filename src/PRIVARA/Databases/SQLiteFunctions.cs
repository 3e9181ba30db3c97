/*
 * Defines scalar functions and a collation for use in SQLite statements. Each is a
 * System.Data.SQLite.SQLiteFunction subclass whose attribute gives its SQL name, kind, argument
 * count and flags, and Export lists those classes in an XML file. The functions convert between
 * stored forms, chiefly integer day serials for dates, byte rating ids and tenor text, and their
 * readable forms, and they extract numbers or names from free text. Most return null, which SQLite
 * sees as NULL, for input they cannot convert, and estimatedDuration also depends on the global
 * reference date.
 */
using System;
using System.Data.SQLite;
using System.Reflection;
using System.Text;

using PRIVARA.Core;
using PRIVARA.Config;

namespace PRIVARA.Databases
{
    /// <summary>
    /// Provide methods related to the user defined functions for the SQLite database.
    /// </summary>
    public static class SQLiteFunctions
    {
        /// <summary>
        /// Writes the list only when the primary database is SQLite. Each type in the entry
        /// assembly whose direct base class is SQLiteFunction becomes an empty Function element.
        /// Its XML attributes are the named arguments of its custom attributes, such as Name and
        /// Arguments, written with ToString.
        /// </summary>
        internal static void Export(string filename)
        {
            XMLBuilder xml = new XMLBuilder();

            if (PRIVARAGlobalSettings.PrimaryDatabase.Type == DatabaseType.SQLite)
            {
                xml.WriteStartTag("SQLiteFunction");
                foreach (Type t in Assembly.GetEntryAssembly()!.GetTypes())
                {
                    if (t.BaseType == typeof(System.Data.SQLite.SQLiteFunction))
                    {
                        IndexedList<string, string> attributes = new IndexedList<string, string>();
                        foreach (CustomAttributeData cad in t.CustomAttributes)
                            foreach (CustomAttributeNamedArgument cana in cad.NamedArguments)
                                attributes.Add(cana.MemberName, cana.TypedValue.Value!.ToString()!);

                        xml.WriteEmptyTag("Function", attributes);
                    }
                }
                xml.WriteCloseTag();
            }
            xml.WriteCloseTag();

            XMLFile.WriteToFile(filename, xml);
        }
    }


    #region SQLiteFunctions
    [SQLiteFunction(Name = "rating", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_Rating : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Maps text to a rating id through Parser.GetRatingID; an id of 0 means the text was not
        /// recognized and yields NULL.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1 && args[0] != null)
            {
                var res = Parser.GetRatingID(args[0]!.ToString()!);
                return res == 0 ? null! : res;
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "ratingStr", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_RatingStr : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Only integer arguments, which are matched as long, are turned into rating text after a
        /// cast to byte. Real or text values give NULL.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1 && args[0] != null)
            {
                var x = args[0]!;
                if (x is long id)
                {
                    Rating rating = new Rating((byte)id);
                    return rating.ToString();
                }
                else
                    return null;
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "tenorSort", FuncType = FunctionType.Collation, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_TenorSort : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Collation for ordering tenor text: strings that do not parse sort after all valid tenors
        /// and compare equal to each other. When CompareTo reports two tenors as equal, their units
        /// are still compared and separate them if they differ.
        /// </summary>
        public override int Compare(string? s1, string? s2)
        {
            Tenor tenor1 = Parser.ParseTenor(s1, 0);
            Tenor tenor2 = Parser.ParseTenor(s2, 0);
            if (tenor1.IsNull || tenor2.IsNull)
            {
                if (tenor1.IsNull && tenor2.IsNull) return 0;
                return tenor1.IsNull ? 1 : -1;
            }

            int res = tenor1.CompareTo(tenor2);
            if (res != 0)
                return res;

            return tenor1.Unit.CompareTo(tenor2.Unit);
        }
    }

    [SQLiteFunction(Name = "estimatedDuration", FuncType = FunctionType.Scalar, Arguments = 4, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_EstimatedDuration : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// The arguments are yield (real), maturity as an integer day serial, coupon (real), and
        /// coupon frequency as an integer per year or as tenor text. Maturity becomes years from
        /// the global reference date on a 365-day year, e.g. a serial 730 days after it gives 2.0.
        /// A yield or coupon passed as an integer arrives as long and yields NULL, as does a
        /// maturity that is not an integer.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 4)
            {
                object x = args[0]!;
                if (x is double ytm)
                {
                    double Tmaturity;
                    x = args[1]!;
                    if (x is long maturity)
                        Tmaturity = maturity;                    
                    else
                        return null;
                    Tmaturity -= PRIVARAGlobalSettings.ReferenceDate.ExcelDate;

                    x = args[2]!;
                    if (x is double coupon)
                    {
                        double Couponperiod = 1;
                        x = args[3]!;
                        if (x is long frequenz)
                        {
                            // Coupon period in years: 1 gives 1, 2 gives 0.5, 4 gives 0.25, and 3,
                            // 6, 12 and 13 give 1/f (12 gives about 0.0833). Any other integer is
                            // reported and treated as annual, and a frequency that is neither
                            // integer nor text also keeps the annual period.
                            switch (frequenz)
                            {
                                case 1:
                                    break;
                                case 2:
                                    Couponperiod = 0.5;
                                    break;
                                case 4:
                                    Couponperiod = 0.25;
                                    break;
                                case 3:
                                case 6:
                                case 12:
                                case 13:
                                    Couponperiod = 1.0 / frequenz;
                                    break;
                                default:
                                    PRIVARAApplication.Message("Invalid Frequency for EstimatedDuration - annually assumed!");
                                    break;
                            }
                        }
                        else if (x is string frequenz_)
                        {
                            Couponperiod = Parser.ParseTenor(frequenz_, 0).YearFraction();
                        }

                        return Quant.EstimatedDuration(ytm, Tmaturity / 365.0, coupon, Couponperiod);
                    }
                }
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "number", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_Number : System.Data.SQLite.SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            // Parses the trimmed text of the first argument; a NaN result is returned as NULL.
            double d = Parser.Number(args![0]!.ToString()!.Trim());
            return double.IsNaN(d) ? null : d;
        }
    }

    [SQLiteFunction(Name = "extractDouble", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_ExtractDouble : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Splits on single spaces and returns the first token that parses as a number, scaled by
        /// the token after it. A % divides by 100; BP, BP. or anything starting with BASISP, in any
        /// case, divides by 10000. For example, "spread 25 bp" gives 0.0025, and text without a
        /// number gives NULL.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            var tokens = args![0]!.ToString()!.Split(' ');
            for (int i = 0; i < tokens.Length; i++)
            {
                double d = Parser.ParseDouble(tokens[i], true, true);
                if (!double.IsNaN(d))
                {
                    if (i < tokens.Length - 1)
                    {
                        string suffix = tokens[i + 1].Trim().ToUpperInvariant();
                        if (suffix == "%") d /= 100.0;
                        if (suffix == "BP") d /= 10000.0;
                        if (suffix == "BP.") d /= 10000.0;
                        if (suffix.StartsWith("BASISP")) d /= 10000.0;
                    }
                    return d;
                }
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "extractCounterparty", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_ExtractCounterparty : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Keeps the words before the first marker token (FRN, A/S, EMTN, S.A., AG, AB, SE, REG.S.,
        /// compared upper-case). It drops that marker, every token after it and every token without
        /// a letter. For example, "ALPHA 2.5 BETA AG 2031" gives "ALPHA  BETA": the blanked tokens
        /// are joined back in and only the ends are trimmed, so gaps inside remain as repeated
        /// spaces.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            var tokens = args![0]!.ToString()!.Split(' ');
            bool endFlag = false;
            for (int i = 0; i < tokens.Length; i++)
            {
                if (endFlag)
                {
                    tokens[i] = string.Empty;
                    continue;
                }

                switch (tokens[i].ToUpperInvariant())
                {
                        case "FRN":
                        case "A/S":
                        case "EMTN":
                        case "S.A.":
                        case "AG":
                        case "AB":
                        case "SE":
                        case "REG.S.":
                            tokens[i] = string.Empty;
                            endFlag = true;
                            break;
                }

                bool containsLetters = false;
                for (int j = 0; j < tokens[i].Length; j++)
                {
                    if (char.IsLetter(tokens[i], j))
                    {
                        containsLetters = true;
                        break;
                    }
                }
                
                if (!containsLetters) 
                   tokens[i] = string.Empty;
            }
            return string.Join(' ', tokens).Trim();
        }
    }

    [SQLiteFunction(Name = "date", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_Date : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Parses date text to its ExcelDate serial number; unparseable text or a NULL argument
        /// gives NULL.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1 && args[0] != null)
            {
                Date date = Parser.ParseDate(args[0]!.ToString()!);
                if (!date.IsNull)
                    return date.ExcelDate;
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "dateStr", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_DateStr : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Turns a day serial back into date text, where 0 means no date and gives NULL.
        /// Convert.ToInt32 rounds a real argument to the nearest integer, with halves going to the
        /// even neighbour.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            int d = Convert.ToInt32(args![0]!);
            if (d != 0)
            {
                Date date = new Date(d);
                return date.ToString();
            }
            return null;
        }
    }

    [SQLiteFunction(Name = "dateTimeStr", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_DateTimeStr : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// A real argument is read as a day serial plus a fraction of a day. A zero day part gives
        /// the time alone, a zero fraction gives the date alone, and otherwise both are returned
        /// separated by a space. Any other argument is treated as an integer day serial, with 0
        /// giving NULL.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1)
            {
                if (args[0] is double)
                {
                    double d = (double)args[0]!;

                    double time = Split(d, out int date);
                    if (date != 0)
                    {
                        Date v = new Date(date);
                        if (time != 0)
                            return v.ToString() + " " + TimeString(time);
                        else
                            return v.ToString();
                    }
                    else
                        return TimeString(time);
                }
                else
                    {
                    int d = Convert.ToInt32(args[0]!);
                    if (d != 0)
                    {
                        Date date = new Date(d);
                        return date.ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Splits into the integer part, truncated toward zero, and the remaining fraction, e.g.
        /// 45000.25 gives n = 45000 and 0.25.
        /// </summary>
        private static double Split(double x, out int n)
        {
            double date = Math.Truncate(x);
            n = (int)date;
            return x - date;
        }

        /// <summary>
        /// Formats a fraction of a day as HH:mm:ss from whole seconds, e.g. 0.75 gives 64800 s and
        /// 18:00:00. The cap at 86399 shows a fraction that rounds up to a full day as 23:59:59
        /// instead of 24:00:00.
        /// </summary>
        private static string TimeString(double time)
        {
            StringBuilder sb = new StringBuilder(10);
            int totalS = Math.Min((int)Math.Round(86400.0 * time), 86399);
            int timeH = totalS / 3600;
            if (timeH < 10) sb.Append('0');
            sb.Append(timeH);
            sb.Append(':');
            int timeM = totalS / 60 % 60;
            if (timeM < 10) sb.Append('0');
            sb.Append(timeM);
            sb.Append(':');
            int timeS = totalS % 60;
            if (timeS < 10) sb.Append('0');
            sb.Append(timeS);
            return sb.ToString();
        }
    }
    [SQLiteFunction(Name = "year", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_INNOCUOUS | SQLiteFunctionFlags.SQLITE_DETERMINISTIC)]
    public sealed class SQLiteFunction_Year : System.Data.SQLite.SQLiteFunction
    {
        /// <summary>
        /// Converts an integer day serial to a Date and returns its calendar year.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            int d = Convert.ToInt32(args![0]!);
            Date date = new Date(d);
            return date.Year;
        }
    }
    #endregion
}
