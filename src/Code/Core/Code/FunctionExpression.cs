/*
 * Implements the named functions of the expression language. An abstract base collects argument
 * sub-expressions, prints a call as name(arg, ...), gathers the keys its arguments need, and
 * checks how many arguments were given. A static Create factory turns a case-insensitive, trimmed
 * name, including several aliases, into a new instance of a sealed subclass. The parser is
 * expected to obtain a node from Create, feed it arguments through AddReverse, and then call
 * PerformPostParsingCheck, which each subclass extends with checks on its arguments' declared
 * return types. Evaluate then runs against a value provider; most subclasses convert their inputs
 * and return null when a value is missing or outside the range they guard.
 */
using System;
using System.Collections.Generic;
using System.Text;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    /// <summary>
    /// Base for every function node. It reports one input expression to the operator machinery, and
    /// AddReverse unpacks that input into individual arguments. The arguments are stored in argList
    /// in the order they were written in the call.
    /// </summary>
    internal abstract class FunctionExpression : ExpressionOperator
    {
        /// <summary>
        /// Arguments in call order. AddReverse fills the list, and every subclass reads it by
        /// position in Evaluate and PerformPostParsingCheck. Each instance owns its own list, which
        /// is why Create always builds a new object.
        /// </summary>
        protected readonly List<IExpression> argList;

        /// <summary>
        /// Lower-case display name assigned by each subclass constructor. ToString and the
        /// argument-count error message both use it.
        /// </summary>
        public string Name { get; protected set; }
        /// <summary>
        /// int.MinValue is the lowest value an int can hold, so no other operator can report a
        /// priority that compares lower than a function call.
        /// </summary>
        public override int Priority => int.MinValue;
        /// <summary>
        /// The whole parenthesised argument list arrives as one expression. When the call has
        /// several arguments, that expression is a SequenceOperator, and AddReverse splits it into
        /// separate arguments.
        /// </summary>
        public override int InputExpressionCount => 1;


        /// <summary>
        /// Every subclass must declare the type it produces. Checks in other functions read this to
        /// validate their own arguments during PerformPostParsingCheck.
        /// </summary>
        public abstract override ExpressionType ReturnType { get; }

        public abstract override object Evaluate(IExpressionValueProvider provider);

        protected FunctionExpression() : base()
        {
            argList = new List<IExpression>();
        }

        /// <summary>
        /// Receives arguments from last to first. On the first call, while argList is empty, a
        /// SequenceOperator is flattened into its elements, so a single sequence a, b, c becomes
        /// three arguments. Any later expression is inserted at index 0, so it ends up before the
        /// arguments already stored. For example, receiving c and then b gives [b, c]. A sequence
        /// that arrives after the first call is kept whole as a single argument.
        /// </summary>
        public override void AddReverse(IExpression expression)
        {
            if (argList.Count == 0)
            {
                if (expression is SequenceOperator sequence)
                {
                    argList.AddRange(sequence.AsList());
                }
                else
                {
                    argList.Add(expression);
                }
            }
            else
            {
                argList.Insert(0, expression);
            }
        }

        /// <summary>
        /// Writes name(a, b, c). The flag starts false and turns true after the first argument is
        /// written, so the comma separator goes before every argument except the first. An empty
        /// argument list prints name().
        /// </summary>
        public override void ToString(StringBuilder builder)
        {
            bool first = false;

            builder.Append(Name).Append('(');
            foreach (IExpression e in argList)
            {
                if (first)
                {
                    builder.Append(", ");
                }
                e.ToString(builder);
                first = true;
            }
            builder.Append(')');
        }

        /// <summary>
        /// Adds the keys needed by each argument into the caller's set. The function adds no keys
        /// of its own, so the result is the union over all arguments.
        /// </summary>
        public override void GetRequiredKeys(HashSet<Key> hashSet)
        {
            foreach (IExpression e in argList)
            {
                e.GetRequiredKeys(hashSet);
            }
        }

        /// <summary>
        /// A negative NumberOfArguments accepts any count. Otherwise the count must match exactly:
        /// atan2 given three arguments throws, with a message reporting 3 provided and 2 expected.
        /// Subclasses call this before their own checks, so for fixed-count functions their
        /// argList[0] or argList[1] lookups cannot go out of range.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            if (NumberOfArguments < 0)
            {
                return;
            }
            if (NumberOfArguments != argList.Count)
            {
                throw new InvalidOperationException("Number of provided arguments for " + Name + " is " + argList.Count.ToString() + ". Expected number of arguments is " + NumberOfArguments.ToString());
            }
        }

        /// <summary>
        /// Exact number of arguments required, or -1 for variadic functions such as coalesce,
        /// lookup and min. Those variadic functions must guard against an empty list themselves
        /// where they need one.
        /// </summary>
        protected abstract int NumberOfArguments { get; }

        /// <summary>
        /// Shortcut for subclasses to the shared nullable conversion in Expression. The math
        /// functions treat a null result as no value and return null.
        /// </summary>
        protected static double? ToDouble(object obj) => Expression.ToDouble(obj);

        protected static int? ToInt(object obj) => Expression.ToInt(obj);

        /// <summary>
        /// Maps a function name to a new instance. The name is trimmed and upper-cased with
        /// invariant rules, so ' Sqrt ' and 'SQRT' both produce a square-root node. A null name
        /// throws at Trim. An unknown name throws ArgumentException, and its message quotes the
        /// name as it was passed in, before trimming.
        /// </summary>
        public static FunctionExpression Create(string name)
        {
            switch (name.Trim().ToUpperInvariant())
            {
                // All four of these names build the same first-non-null function; none of them
                // compares its arguments.
                case "IFNULL":
                case "ISNULL":
                case "NULLIF":
                case "COALESCE":
                    return new FunctionCoalesce();
                case "IIF":
                    return new FunctionIIF();
                case "LOOKUP":
                    return new FunctionLookup();
                case "YEAR":
                    return new FunctionYear();
                case "MONTH":
                    return new FunctionMonth();
                case "DAY":
                    return new FunctionDay();
                case "ADDTENOR":
                    return new FunctionAddTenor();
                case "ABS":
                    return new FunctionAbs();
                case "ACOS":
                    return new FunctionAcos();
                case "ACOSH":
                    return new FunctionAcosh();
                case "ASIN":
                    return new FunctionAsin();
                case "ASINH":
                    return new FunctionAsinh();
                case "ATAN":
                    return new FunctionAtan();
                case "ATAN2":
                    return new FunctionAtan2();
                case "ATANH":
                    return new FunctionAtanh();
                // Several aliases share one class: CEIL/CEILING, POW/POWER, SGN/SIGN, SQR/SQRT,
                // SUBSTR/SUBSTRING and LENGTH/LEN. Each alias prints under the single Name its
                // class sets.
                case "CEIL":
                case "CEILING":
                    return new FunctionCeil();
                case "CND":
                    return new FunctionCnd();
                case "COS":
                    return new FunctionCos();
                case "COSH":
                    return new FunctionCosh();
                case "DEGREES":
                    return new FunctionDegrees();
                case "EXP":
                    return new FunctionExp();
                case "FLOOR":
                    return new FunctionFloor();
                case "ICND":
                    return new FunctionInverseCnd();
                case "LOG10":
                    return new FunctionLog10();
                case "LOG2":
                    return new FunctionLog2();
                case "LN":
                    return new FunctionLn();
                case "MIN":
                    return new FunctionMin();
                case "MAX":
                    return new FunctionMax();
                case "ND":
                    return new FunctionNd();
                case "PI":
                    return new FunctionPi();
                case "POW":
                case "POWER":
                    return new FunctionPow();
                case "RADIANS":
                    return new FunctionRadians();
                case "ROUND":
                    return new FunctionRound();
                case "SIN":
                    return new FunctionSin();
                case "SINH":
                    return new FunctionSinh();
                case "SGN":
                case "SIGN":
                    return new FunctionSign();
                case "SQR":
                case "SQRT":
                    return new FunctionSqrt();
                case "TAN":
                    return new FunctionTan();
                case "TANH":
                    return new FunctionTanh();
                case "TRUNC":
                    return new FunctionTrunc();
                case "CONCAT":
                    return new FunctionConcat();
                case "SUBSTR":
                case "SUBSTRING":
                    return new FunctionSubstr();
                case "UPPER":
                    return new FunctionUpper();
                case "LOWER":
                    return new FunctionLower();
                case "LENGTH":
                case "LEN":
                    return new FunctionLen();
                case "INSTR":
                    return new FunctionInstr();
                case "LTRIM":
                    return new FunctionLTrim();
                case "RTRIM":
                    return new FunctionRTrim();
                case "TRIM":
                    return new FunctionTrim();
                case "REPLACE":
                    return new FunctionReplace();
                case "ESTIMATEDDURATION":
                    return new FunctionEstimatedDuration();
                case "EXTRACTDOUBLE":
                    return new FunctionExtractDouble();
                case "NUMBER":
                    return new FunctionNumber();
                default:
                    throw new ArgumentException("Unknown function name " + name);
            }
        }
    }

    //<function>
    //<name>COALESCE(value, ...)</name>
    //<alt>IFNULL(value1, value2, ...)</alt>
    //<alt>ISNULL(value1, value2, ...)</alt>
    //<alt>NULLIF(value1, value2, ...)</alt>
    //<returns>First of supplied values that is not null</returns>
    //<params>
    //  <param>value1, value2, ... - list of values (of any type), minimum 1 value required</param>
    //</params>
    //<example>IFNULL(?High Value Volume Energy, 0)</example>
    //<example>IFNULL(Trade Time, Price Time)</example>
    //</function>
    internal sealed class FunctionCoalesce : FunctionExpression
    {
        /// <summary>
        /// ANY because the result takes the type of whichever argument is the first to be non-null.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.ANY;
        /// <summary>
        /// -1 disables the base count check, so even a call with no arguments passes parsing and
        /// then evaluates to null.
        /// </summary>
        protected override int NumberOfArguments => -1;

        internal FunctionCoalesce() : base()
        {
            Name = "coalesce";
        }

        /// <summary>
        /// Evaluates arguments left to right and returns the first non-null result, so the
        /// arguments after it are never evaluated. For example, (null, 0, 5) returns 0, because 0
        /// is not null. The result is null when every argument is null or the list is empty.
        /// </summary>
        public override object Evaluate(IExpressionValueProvider provider)
        {
            for (int i = 0; i < argList.Count; i++)
            {
                object? res = argList[i].Evaluate(provider);
                if (res != null)
                {
                    return res;
                }
            }
            return null;
        }
    }

    //<function>
    //<name>IIF(condition, value1, value2)</name>
    //<returns>If condition is true value1, otherwise value2.</returns>
    //<params>
    //  <param>condition - condition that is always evaluated as boolean. All argument types are allowed.</param>
    //  <param>value1 - any value that will be returned if condition is true</param>
    //  <param>value2 - any value that will be returned if condition is false</param>
    //</params>
    //<example>IIF(IsDealCancellation, ?Cancelled High Value Volume Energy,?High Value Volume Energy)</example>
    //</function>
    internal sealed class FunctionIIF : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.ANY;
        protected override int NumberOfArguments => 3;

        internal FunctionIIF() : base()
        {
            Name = "iif";
        }

        /// <summary>
        /// The base count check runs first, which guarantees that argList[0] exists before the
        /// condition's declared type is tested. The condition must be declared as boolean.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsBool() == false)
            {
                throw new InvalidOperationException("First argument of iif must be boolean!");
            }
        }

        /// <summary>
        /// Only a boxed bool equal to true selects the second argument. False, null or any non-bool
        /// result selects the third. Only the chosen branch is evaluated, so iif(false, x, y) never
        /// evaluates x.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? conditionRes = argList[0].Evaluate(provider);
            if (conditionRes is bool c && c)
            {
                return argList[1].Evaluate(provider);
            }
            return argList[2].Evaluate(provider);
        }
    }

    //<function>
    //<name>Lookup(query, value)</name>
    //<returns>Value of first returned row.</returns>
    //<params>
    //  <param>query - SQL query.</param>
    //  <param>value - value that should be added to query.</param>
    //</params>
    //<example>Lookup('Select ''x'' from Mentor where name like ?')</example>
    //<example>Lookup('Select ''x'' from Mentor where name like ?', "user['change-username']")</example>
    //</function>
    internal sealed class FunctionLookup : FunctionExpression
    {
        /// <summary>
        /// The first argument is the query text. Any further arguments fill the query's ?
        /// placeholders in order.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.ANY;
        protected override int NumberOfArguments => -1;

        internal FunctionLookup() : base()
        {
            Name = "lookup";
        }

        /// <summary>
        /// The base check does nothing when the count is -1, so an explicit empty-list check is
        /// needed before argList[0] is read. The query argument must be declared as text.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList.Count == 0)
            {
                throw new InvalidOperationException("Function lookup requires at least one argument!");
            }
            if (argList[0].ReturnType.IsText() == false)
            {
                throw new InvalidOperationException("First argument of lookup must be text!");
            }
        }

        /// <summary>
        /// Turns the first argument into query text and runs it, with parameters when more
        /// arguments were given. Any exception is caught and becomes a null result. That includes a
        /// null query value failing at ToString and any database error, so callers cannot tell a
        /// failed lookup from an empty one.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            try
            {
                string sql = argList[0].Evaluate(provider).ToString()!;
                if (argList.Count == 1)
                {
                    return Evaluate(sql);
                }
                else
                {
                    // Parameter values are evaluated in argument order, so args[0] binds to the
                    // first placeholder, @P0.
                    object[] args = new object[argList.Count - 1];
                    for (int i = 1; i < argList.Count; i++)
                    {
                        args[i - 1] = argList[i].Evaluate(provider);
                    }
                    return Evaluate(sql, args);
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Runs the text as-is on the primary database from the global settings. It returns the
        /// first column of the first row, or null when the command is not a query or returns no
        /// rows. The using blocks dispose of the reader and the command even on the early return.
        /// </summary>
        internal static object? Evaluate(string sql)
        {
            using (var command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(sql))
            {
                if (!command.IsNonQuery())
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.Get(0);
                        }
                    }
                }
                return null;
            }
        }
        internal static object? Evaluate(string sql, object[] args)
        {
            StringBuilder builder = new StringBuilder(sql.Length + 32);
            int numParams = 0;
            // Holds the character that will close the literal currently being scanned, or a space
            // when outside any literal. A '[' is closed by ']', while single and double quotes
            // close themselves.
            char isInLiteral = ' ';
            for (int c = 0; c < sql.Length; c++)
            {
                // The literal state is updated before the ? test, so opening and closing quotes
                // and brackets are copied through unchanged. A doubled quote such as '' inside a
                // string closes the literal and immediately reopens it, so its contents stay
                // protected.
                if (isInLiteral == ' ')
                {
                    switch (sql[c])
                    {
                        case '\'': isInLiteral = '\''; break;
                        case '\"': isInLiteral = '\"'; break;
                        case '[': isInLiteral = ']'; break;
                    }
                }
                else
                {
                    if (sql[c] == isInLiteral)
                    {
                        isInLiteral = ' ';
                    }
                }
                if (isInLiteral == ' ' && sql[c] == '?')
                {
                    // The trailing space keeps the generated name apart from whatever follows the
                    // placeholder, so text written directly after ? cannot merge into @P0.
                    builder.Append("@P").Append(numParams).Append(' ');
                    numParams++;
                }
                else
                {
                    builder.Append(sql[c]);
                }
            }

            using (var command = PRIVARAGlobalSettings.PrimaryDatabase.CreateCommand(builder.ToString()))
            {
                // Binds one parameter for each placeholder found, not for each argument supplied.
                // Arguments beyond numParams are ignored. A placeholder with no matching argument
                // is bound as a null text value, so two ? with one argument leave @P1 null.
                for (int i = 0; i < numParams; i++)
                {
                    if (i < args.Length)
                    {
                        // The parameter's content type comes from the value itself through
                        // GetContentType, and SetObject then stores the value.
                        command.CreateAndAddParameter(args[i].GetContentType(), "@P" + i.ToString()).SetObject(args[i]);
                    }
                    else
                    {
                        command.CreateAndAddParameter(PRIVARA.Databases.ContentType.Text, "@P" + i.ToString()).Set((string?)null);
                    }
                }

                // Same result rule as the single-argument form: first column of the first row, or
                // null.
                if (!command.IsNonQuery())
                {
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            return reader.Get(0);
                        }
                    }
                }
                return null;
            }
        }
    }

    //<function>
    //<name>Year(value)</name>
    //<returns>Returns year of specified date.</returns>
    //<params>
    //  <param>value - value that should represent Excel date (integer value).</param>
    //</params>
    //<example>Year(43504) -> 2019</example>
    //</function>
    internal sealed class FunctionYear : FunctionExpression
    {
        /// <summary>
        /// The result is the year component as an int, or null.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.INT;
        protected override int NumberOfArguments => 1;

        internal FunctionYear() : base()
        {
            Name = "year";
        }

        /// <summary>
        /// Only the count is checked. The argument's declared type is not restricted, because both
        /// numbers and text are handled at evaluation.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
        }

        /// <summary>
        /// Tries the int conversion first and treats the result as a serial day number for Date.
        /// Only when that conversion gives no value is a string argument parsed by Date's string
        /// constructor. A Date reporting IsNull, or a value of any other type, yields null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? value = argList[0].Evaluate(provider);
            if (Expression.ToInt(value) is int i)
            {
                Date date = new Date(i);
                if (!date.IsNull)
                {
                    return date.Year;
                }
            }
            else if (value is string date2)
            {
                Date date = new Date(date2);
                if (!date.IsNull)
                {
                    return date.Year;
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Month(value)</name>
    //<returns>Returns month of specified date.</returns>
    //<params>
    //  <param>value - value that should represent Excel date (integer value).</param>
    //</params>
    //<example>Month(43504) -> 2</example>
    //</function>
    internal sealed class FunctionMonth : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.INT;
        protected override int NumberOfArguments => 1;

        internal FunctionMonth() : base()
        {
            Name = "month";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
        }

        /// <summary>
        /// Same conversion order as year: the int serial number first, then a string. It returns
        /// the Date's Month, or null when neither path gives a non-null Date.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? value = argList[0].Evaluate(provider);
            if (Expression.ToInt(value) is int i)
            {
                Date date = new Date(i);
                if (!date.IsNull)
                {
                    return date.Month;
                }
            }
            else if (value is string date2)
            {
                Date date = new Date(date2);
                if (!date.IsNull)
                {
                    return date.Month;
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Day(value)</name>
    //<returns>Returns day of specified date.</returns>
    //<params>
    //  <param>value - value that should represent Excel date (integer value).</param>
    //</params>
    //</function>
    internal sealed class FunctionDay : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.INT;
        protected override int NumberOfArguments => 1;

        internal FunctionDay() : base()
        {
            Name = "day";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
        }

        /// <summary>
        /// Same conversion order as year and month: the int serial number first, then a string. It
        /// returns the Date's Day, or null when neither path gives a non-null Date.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? value = argList[0].Evaluate(provider);
            if (Expression.ToInt(value) is int i)
            {
                Date date = new Date(i);
                if (!date.IsNull)
                {
                    return date.Day;
                }
            }
            else if (value is string date2)
            {
                Date date = new Date(date2);
                if (!date.IsNull)
                {
                    return date.Day;
                }
            }
            return null;
        }
    }

    //<function>
    //<name>AddTenor(date, tenor)</name>
    //<returns>Returns Date if provided value represets Excel date.</returns>
    //<params>
    //  <param>value - value that should represent Excel date (integer value).</param>
    //  <param>tenor - tenor to add.</param>
    //</params>
    //<example>AddTenor(Contracts.?Delivery Start, 1d) -> 2019/03/02</example>
    //</function>
    internal sealed class FunctionAddTenor : FunctionExpression
    {
        /// <summary>
        /// Declared INT because the result is the serial number of the shifted date, not a Date
        /// object.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.INT;
        protected override int NumberOfArguments => 2;

        internal FunctionAddTenor() : base()
        {
            Name = "addtenor";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
        }

        /// <summary>
        /// Both values start as defaults, and the later IsNull tests decide what happens with them.
        /// The date is accepted only as an int serial number; unlike year, a string date is not
        /// parsed here. The date is tested before the tenor is evaluated, so a missing date skips
        /// evaluating the tenor. A tenor that is not a string leaves the default and gives null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            Date date = new Date();
            Tenor tenor = new Tenor();

            object? d = argList[0].Evaluate(provider);
            if (Expression.ToInt(d) is int i)
            {
                date = new Date(i);
            }

            if (date.IsNull)
            {
                return null;
            }

            string? t = argList[1].Evaluate(provider) as string;
            if (t != null)
            {
                tenor = Parser.ParseTenor(t);
            }

            if (tenor.IsNull)
            {
                return null;
            }

            // Applies Date's + operator with the parsed tenor and converts the shifted date back
            // to its serial number.
            return (date + tenor).ExcelDate;
        }
    }

    //<function>
    //<name>Abs(value)</name>
    //<returns>Absolute value of the specified value - |Value|</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>Abs(|ZWPDAYTTRADE[state='NOT_EXERCISED', location='PJMW', productType='DALMP']. Not Status|)</example>
    //</function>
    internal sealed class FunctionAbs : FunctionExpression
    {
        /// <summary>
        /// The combined INT and DOUBLE flags say the result keeps whichever of those two numeric
        /// types came in.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.INT | ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAbs() : base()
        {
            Name = "abs";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of abs must be numerical!");
            }
        }

        /// <summary>
        /// Matches the boxed value directly instead of converting it. An int stays an int and a
        /// double stays a double; values of any other type give null. Math.Abs(int.MinValue) throws
        /// OverflowException, because the positive value does not fit in an int.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            object? value = argList[0].Evaluate(provider);
            if (value is int i)
            {
                return Math.Abs(i);
            }
            if (value is double d)
            {
                return Math.Abs(d);
            }
            return null;
        }
    }

    //<function>
    //<name>Acos(value)</name>
    //<returns>Trigonometric arccosine of the specified value - acos(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>acos(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAcos : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAcos() : base()
        {
            Name = "acos";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of acos must be numerical!");
            }
        }

        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Acos(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Acosh(value)</name>
    //<returns>Hyperbolic arccosine of the specified value - acosh(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>acosh(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAcosh : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAcosh() : base()
        {
            Name = "acosh";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of acosh must be numerical!");
            }
        }

        /// <summary>
        /// Computes ln(x + sqrt(x*x - 1)). For example, x = 1 gives ln(1 + 0) = 0. For x below 1
        /// the square root is NaN, so the result is NaN.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Log(arg + Math.Sqrt(arg * arg - 1));
            }
            return null;
        }
    }

    //<function>
    //<name>Asin(value)</name>
    //<returns>Trigonometric arc sine of the specified value - asin(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>asin(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAsin : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAsin() : base()
        {
            Name = "asin";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of asin must be numerical!");
            }
        }

        /// <summary>
        /// Math.Asin returns radians and gives NaN for inputs outside [-1, 1].
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Asin(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Asinh(value)</name>
    //<returns>Hyperbolic arc sine of the specified value - asinh(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>asinh(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAsinh : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAsinh() : base()
        {
            Name = "asinh";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of asinh must be numerical!");
            }
        }

        /// <summary>
        /// Computes ln(x + sqrt(x*x + 1)), which has a finite value for any finite x. For example,
        /// x = 0 gives ln(1) = 0.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Log(arg + Math.Sqrt(arg * arg + 1));
            }
            return null;
        }
    }

    //<function>
    //<name>Atan(value)</name>
    //<returns>Trigonometric arctangent of the specified value - atan(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>atan(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAtan : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAtan() : base()
        {
            Name = "atan";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of atan must be numerical!");
            }
        }

        /// <summary>
        /// Math.Atan returns the angle in radians between -pi/2 and pi/2.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Atan(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Atan2(dividend, divisor)</name>
    //<returns>Trigonometric arctangent2 of the specified value - atan2(dividend, divisor)</returns>
    //<params>
    //  <param>dividend - value that should represent numerical value (int, long or double).</param>
    //  <param>divisor - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>atan2(ATRADESENERGY[*].mw, ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAtan2 : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 2;

        internal FunctionAtan2() : base()
        {
            Name = "atan2";
        }

        /// <summary>
        /// Both arguments must be declared numerical, and each is checked with its own error
        /// message.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of atan2 must be numerical!");
            }
            if (argList[1].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("Second argument of atan2 must be numerical!");
            }
        }

        /// <summary>
        /// The second argument is evaluated only when the first converts, and either one failing
        /// gives null. Math.Atan2 takes the y value first and the x value second, so atan2(1, 1)
        /// returns pi/4 and atan2(1, -1) returns 3*pi/4, using the signs to pick the quadrant.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg1)
            {
                if (Expression.ToDouble(argList[1].Evaluate(provider)) is double arg2)
                {
                    return Math.Atan2(arg1, arg2);
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Atanh(value)</name>
    //<returns>Hyperbolic arctangent of the specified value - atanh(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>atanh(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionAtanh : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionAtanh() : base()
        {
            Name = "atanh";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of atanh must be numerical!");
            }
        }

        /// <summary>
        /// Computes 0.5 * ln((1 + x) / (1 - x)). For example, x = 0.5 gives 0.5 * ln(3), about
        /// 0.549. At x = 1 the result is +Infinity and at x = -1 it is -Infinity. For |x| &gt; 1
        /// the ratio is negative, so the result is NaN.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return 0.5 * Math.Log((1 + arg) / (1 - arg));
            }
            return null;
        }
    }

    //<function>
    //<name>Ceil(value), Ceiling(value)</name>
    //<returns>Rounds the specified number up to the nearest whole number - ceil(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>ceil(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionCeil : FunctionExpression
    {
        /// <summary>
        /// The type is DOUBLE even though the value is whole, because Math.Ceiling returns a
        /// double.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionCeil() : base()
        {
            Name = "ceil";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of ceil must be numerical!");
            }
        }

        /// <summary>
        /// Rounds toward positive infinity: 2.1 gives 3.0 and -2.1 gives -2.0.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Ceiling(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>CND(value)</name>
    //<returns>Returns the cumulative distribution function (CDF) of the standard normal distribution at value x - cnd(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>cnd((ATRADESENERGY[*].mw + calc($1)) / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionCnd : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionCnd() : base()
        {
            Name = "cnd";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of cnd must be numerical!");
            }
        }

        /// <summary>
        /// Passes the converted double to Tools.CND and returns its result unchanged; null input
        /// gives null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Tools.CND(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Cos(value)</name>
    //<returns>Trigonometric cosine of the specified value - cos(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>cos(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionCos : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionCos() : base()
        {
            Name = "cos";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of cos must be numerical!");
            }
        }

        /// <summary>
        /// Math.Cos reads its argument as radians, so cos(pi) gives -1.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Cos(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Cosh(value)</name>
    //<returns>Hyperbolic cosine of the specified value - cosh(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>cosh(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionCosh : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionCosh() : base()
        {
            Name = "cosh";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of cosh must be numerical!");
            }
        }

        /// <summary>
        /// Math.Cosh overflows to +Infinity for arguments of large magnitude instead of throwing.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Cosh(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Degrees(value)</name>
    //<returns>Converts radians to degrees - 180 * value / pi</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>degrees(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionDegrees : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionDegrees() : base()
        {
            Name = "degrees";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of degrees must be numerical!");
            }
        }

        /// <summary>
        /// Multiplies before dividing: pi gives 180.0 and 1 radian gives about 57.2958.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return arg * 180.0 / Math.PI;
            }
            return null;
        }
    }

    //<function>
    //<name>Exp(value)</name>
    //<returns>Returns e raised to the specified power - exp(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>exp(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionExp : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionExp() : base()
        {
            Name = "exp";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of exp must be numerical!");
            }
        }

        /// <summary>
        /// Large positive arguments give +Infinity and large negative ones give 0, without
        /// throwing.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Exp(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>Floor(value)</name>
    //<returns>Rounds the specified number down to the nearest whole number - floor(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>floor(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionFloor : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionFloor() : base()
        {
            Name = "floor";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of floor must be numerical!");
            }
        }

        /// <summary>
        /// Rounds toward negative infinity: 2.7 gives 2.0 and -2.1 gives -3.0.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                return Math.Floor(arg);
            }
            return null;
        }
    }

    //<function>
    //<name>ICND(value)</name>
    //<returns>Returns the inverse of the cumulative distribution function (CDF) of the standard normal distribution at value x - icnd(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double) between 0 and 1.</param>
    //</params>
    //<example>icnd(AccumulatorDensity)</example>
    //</function>
    internal sealed class FunctionInverseCnd : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionInverseCnd() : base()
        {
            Name = "icnd";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of icnd must be numerical!");
            }
        }

        /// <summary>
        /// Only arguments strictly between 0 and 1 reach Tools.InverseCND. The values 0 and 1,
        /// anything outside that range and NaN all return null; NaN fails both comparisons.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                if (arg > 0.0 && arg < 1.0)
                {
                    return Tools.InverseCND(arg);
                }
            }
            return null;
        }
    }

    //<function>
    //<name>LN(value)</name>
    //<returns>Returns the natural logarithm of a specified number - ln(value).</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>ln(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionLn : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionLn() : base()
        {
            Name = "ln";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of ln must be numerical!");
            }
        }

        /// <summary>
        /// Non-positive inputs return null instead of the -Infinity that Math.Log gives at 0 or the
        /// NaN it gives below 0. NaN also fails the arg &gt; 0 test and returns null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                if (arg > 0)
                {
                    return Math.Log(arg);
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Log10(value)</name>
    //<returns>Returns the logarithm of a specified number that is base 10 - log10(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>log10(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionLog10 : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionLog10() : base()
        {
            Name = "log10";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of log10 must be numerical!");
            }
        }

        /// <summary>
        /// Same positivity guard as ln. For example, 100 gives 2 and 0.01 gives -2.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                if (arg > 0)
                {
                    return Math.Log10(arg);
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Log2(value)</name>
    //<returns>Returns the logarithm of a specified number that is base 2 - log2(value)</returns>
    //<params>
    //  <param>value - value that should represent numerical value (int, long or double).</param>
    //</params>
    //<example>log2(ATRADESENERGY[*].mw / ATRADESENERGY[*].smw)</example>
    //</function>
    internal sealed class FunctionLog2 : FunctionExpression
    {
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => 1;

        internal FunctionLog2() : base()
        {
            Name = "log2";
        }

        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            if (argList[0].ReturnType.IsNumerical() == false)
            {
                throw new InvalidOperationException("First argument of log2 must be numerical!");
            }
        }

        /// <summary>
        /// Math.Log with base 2 divides natural logarithms, so 8 gives 3 up to floating-point
        /// rounding. Zero, negative and NaN inputs return null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            if (Expression.ToDouble(argList[0].Evaluate(provider)) is double arg)
            {
                if (arg > 0)
                {
                    return Math.Log(arg, 2);
                }
            }
            return null;
        }
    }

    //<function>
    //<name>Min(value1, value2, ...)</name>
    //<returns>Returns the smallest number of specified values - min(value1, ...)</returns>
    //<params>
    //  <param>value1, ... - list of values with minimum 1 value required. Values should represent numerical values (int, long or double). NaN values are skipped, e.g. min(1, NaN) would return 1.</param>
    //</params>
    //<example>min(ATRADESENERGY[*].mw, 0)</example>
    //</function>
    internal sealed class FunctionMin : FunctionExpression
    {
        /// <summary>
        /// DOUBLE because every argument is converted to double before it is compared, so integer
        /// inputs come back as doubles.
        /// </summary>
        public override ExpressionType ReturnType => ExpressionType.DOUBLE;
        protected override int NumberOfArguments => -1;

        internal FunctionMin() : base()
        {
            Name = "min";
        }

        /// <summary>
        /// Every argument must be declared numerical. An empty list passes both this check and the
        /// base check.
        /// </summary>
        public override void PerformPostParsingCheck()
        {
            base.PerformPostParsingCheck();
            foreach (var arg in argList)
            {
                if (arg.ReturnType.IsNumerical() == false)
                {
                    throw new InvalidOperationException("Arguments of min must be numerical!");
                }
            }
        }

        /// <summary>
        /// Keeps the running minimum in a nullable double. Arguments that do not convert or are NaN
        /// are skipped, so min(3, NaN, 1) returns 1.0 and min(2, 5) returns 2.0. An empty list, or
        /// one where nothing is usable, returns null.
        /// </summary>
        public override object? Evaluate(IExpressionValueProvider provider)
        {
            double? minim = null;
            for (int i = 0; i < argList.Count; i++)
            {
                if (Expression.ToDouble(argList[i].Evaluate(provider)) is double arg)
                {
                    if (!double.IsNaN(arg))
                    {
#pragma warning disable IDE0074 // Use compound assignment
                        // The first usable value seeds the minimum, because Math.Min cannot
                        // compare against a missing value. Each later value is compared with the
                        // current minimum.
                        if (minim == null)
                        {
                            minim = arg;
                        }
                        else
                        {
                            minim = Math.Min(minim.Value, arg);
                        }
#pragma warning restore IDE0074 // Use compound assignment
                    }
                }
            }
            return minim;
        }
    }
}
