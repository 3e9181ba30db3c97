/*
 * Registers scalar functions with System.Data.SQLite so SQL statements can call date helpers, a
 * pattern-based LIKE, string concatenation, DrillDownDictionary editing and numeric helpers. Each
 * class is bound by its SQLiteFunction attribute to a SQL name and an argument count, where -1
 * means any number. Invoke receives the SQL arguments as an object array. The dictionary functions
 * work on text: they parse the first argument into a DrillDownDictionary, apply one operation and
 * return the serialized result, so between calls a dictionary lives in a column as a string. Each
 * older name and its newer counterpart share an identical body.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using PRIVARA.Core;
using PRIVARA.Databases;

namespace PRIVARA.Databases
{
    /// <summary>
    /// SQLITE_DETERMINISTIC tells SQLite that equal inputs give equal outputs, which also permits
    /// use in index expressions. SQLITE_INNOCUOUS permits use from triggers and views even when the
    /// schema is not trusted.
    /// </summary>
    [SQLiteFunction(Name = "month", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_Month : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // The argument is converted to an int and wrapped in a Date, and the month is read
            // from that Date. day below works the same way.
            int t = Convert.ToInt32(args[0]);
            Date d = new Date(t);
            return d.Month;
        }
    }

    [SQLiteFunction(Name = "day", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_Day : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            int t = Convert.ToInt32(args[0]);
            Date d = new Date(t);
            return d.Day;
        }
    }

    [SQLiteFunction(Name = "addTenor", FuncType = FunctionType.Scalar, Arguments = 2, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_AddTenor : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // The date comes from the first argument and the tenor from the second argument's text
            // via Parser.ParseTenor. A date whose ExcelDate is 0, or a tenor that parses as null,
            // gives SQL NULL; otherwise the result is the ExcelDate of d + t.
            if (args.Length != 2) return null;
            Date d = new Date(Convert.ToInt32(args[0]));
            Tenor t = Parser.ParseTenor(args[1].ToString(), 0);
            if (d.ExcelDate == 0 || t.IsNull) return null;
            return (d + t).ExcelDate;
        }
    }

    [SQLiteFunction(Name = "concat", FuncType = FunctionType.Scalar, Arguments = -1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_Concat : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // string.Concat over an object array writes null elements as empty text, so the result
            // joins all arguments in order.
            if (args == null) return null;
            return string.Concat(args);
        }
    }

    /// <summary>
    /// A function named like replaces the built-in LIKE operator. SQLite rewrites "X LIKE Y" as
    /// like(Y, X) and "X LIKE Y ESCAPE Z" as like(Y, X, Z), which is why args[0] is compiled as the
    /// pattern and args[1] is the text tested.
    /// </summary>
    [SQLiteFunction(Name = "like", FuncType = FunctionType.Scalar, Arguments = -1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_Like : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            if (args == null) return null;
            if (args.Length == 2)
            {
                if (args[0] == null || args[1] == null) return null;
                return Pattern.Compile(args[0].ToString()).Invoke(args[1].ToString());
            }
            else if (args.Length == 3)
            {
                if (args[0] == null || args[1] == null) return null;
                // The third argument's text is passed to Pattern.Compile as its second parameter;
                // a null third argument is passed on as null.
                return Pattern.Compile(args[0].ToString(), args[2]?.ToString()).Invoke(args[1].ToString());
            }
            else
            {
                // Any argument count other than 2 or 3 returns null.
                return null;
            }
        }
    }
    
    [Obsolete("DDGet is replaced by dd_get; will be preserved for historic runs")]
    [SQLiteFunction(Name = "DDGet", FuncType = FunctionType.Scalar, Arguments = 2, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_DDGet : SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            // Returns null for a wrong argument count or a null argument. Otherwise it returns the
            // text of whatever the dictionary indexer yields for the key built by Key.New, or null
            // when the indexer yields null.
            if (args.Length != 2 || args[0] == null || args[1] == null)
                return null;

            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            return ddd[k]?.ToString();
        }
    }

    [SQLiteFunction(Name = "dd_get", FuncType = FunctionType.Scalar, Arguments = 2, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_get : SQLiteFunction
    {
        /// <summary>
        /// Same lookup as DDGet, under the newer name.
        /// </summary>
        public override object? Invoke(object?[]? args)
        {
            if (args.Length != 2 || args[0] == null || args[1] == null)
                return null;

            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            return ddd[k]?.ToString();
        }
    }
    
    [Obsolete("DDAdd is replaced by dd_insert; will be preserved for historic runs")]
    [SQLiteFunction(Name = "DDAdd", FuncType = FunctionType.Scalar, Arguments = 3, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_DDAdd : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            string v = string.Copy(args[2].ToString());
            // When Insert returns true, the updated dictionary is serialized. When it returns
            // false, the first argument's text comes back as given. string.Copy gives the stored
            // value its own string instance.
            if (ddd.Insert(k, v))
                return ddd.ToString();
            return args[0].ToString();
        }
    }
    
    [SQLiteFunction(Name = "dd_insert", FuncType = FunctionType.Scalar, Arguments = 3, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_insert : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            // Same body as DDAdd: the input text is returned unchanged when Insert returns false.
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            string v = string.Copy(args[2].ToString());
            if (ddd.Insert(k, v))
                return ddd.ToString();
            return args[0].ToString();
        }
    }
    
    [Obsolete("DDFill is replaced by dd_set; will be preserved for historic runs")]
    [SQLiteFunction(Name = "DDFill", FuncType = FunctionType.Scalar, Arguments = 3, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_DDFill : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            string v = string.Copy(args[2].ToString());
            // Set is applied without checking any outcome, and the dictionary is always
            // re-serialized. The insert functions, by contrast, can hand back the input text.
            ddd.Set(k, v);
            return ddd.ToString();
        }
    }
    
    [SQLiteFunction(Name = "dd_set", FuncType = FunctionType.Scalar, Arguments = 3, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_set : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            string v = string.Copy(args[2].ToString());
            // Same body as DDFill.
            ddd.Set(k, v);
            return ddd.ToString();
        }
    }
    
    [SQLiteFunction(Name = "dd_replace", FuncType = FunctionType.Scalar, Arguments = 3, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_replace : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            string v = string.Copy(args[2].ToString());
            // Replace goes through the same parse, apply and serialize round trip as dd_set; any
            // return value it has is not used.
            ddd.Replace(k, v);
            return ddd.ToString();
        }
    }
    
    [SQLiteFunction(Name = "dd_remove", FuncType = FunctionType.Scalar, Arguments = 2, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_remove : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            Key k = Key.New(args[1].ToString());
            // The output always comes from ToString after Remove, so the text is re-serialized
            // even when the key was not present.
            ddd.Remove(k);
            return ddd.ToString();
        }
    }
    
    [SQLiteFunction(Name = "dd_patch", FuncType = FunctionType.Scalar, Arguments = 2, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_dd_patch : SQLiteFunction
    {
        public override object Invoke(object[] args)
        {
            DrillDownDictionary ddd = new DrillDownDictionary(args[0].ToString());
            // Both arguments are parsed as dictionaries, and the second is applied to the first
            // through Patch. Only the patched first dictionary is returned.
            DrillDownDictionary overwrite = new DrillDownDictionary(args[1].ToString());
            ddd.Patch(overwrite);
            return ddd.ToString();
        }
    }
    
    [SQLiteFunction(Name = "nd", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_nd : SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            // Only a single argument already boxed as double is evaluated; anything else,
            // including a wrong count or a null array, returns null.
            if (args != null && args.Length == 1)
            {
                if (args[0] is double d)
                {
                    return PRIVARA.Core.Tools.ND(d);
                }
            }
            return null;
        }
    }
    
    [SQLiteFunction(Name = "cnd", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_cnd : SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1)
            {
                // Same guard as nd: only a boxed double reaches Tools.CND.
                if (args[0] is double d)
                {
                    return PRIVARA.Core.Tools.CND(d);
                }
            }
            return null;
        }
    }
    
    [SQLiteFunction(Name = "icnd", FuncType = FunctionType.Scalar, Arguments = 1, FuncFlags = SQLiteFunctionFlags.SQLITE_DETERMINISTIC | SQLiteFunctionFlags.SQLITE_INNOCUOUS)]
    public sealed class SQLiteFunction_icnd : SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            if (args != null && args.Length == 1)
            {
                if (args[0] is double d)
                {
                    // Only values strictly between 0 and 1 reach Tools.InverseCND. 0, 1, values
                    // outside that range and non-double arguments give null.
                    if (d > 0d && d < 1d)
                    {
                        return PRIVARA.Core.Tools.InverseCND(d);
                    }
                }
            }
            return null;
        }
    }
    
    /// <summary>
    /// SQLITE_DIRECTONLY makes SQLite reject calls from triggers, views and other schema objects,
    /// so lookup runs only from top-level SQL. Unlike the others, it is not marked deterministic.
    /// </summary>
    [SQLiteFunction(Name = "lookup", FuncType = FunctionType.Scalar, Arguments = -1, FuncFlags = SQLiteFunctionFlags.SQLITE_DIRECTONLY)]
    public sealed class SQLiteFunction_lookup : SQLiteFunction
    {
        public override object? Invoke(object?[]? args)
        {
            try
            {
                // A first argument that is a string names what FunctionLookup.Evaluate resolves,
                // and any further arguments are passed on in order. Any exception, including the
                // one from indexing an empty argument array, is swallowed and the call returns
                // null.
                if (args != null && args[0] is string functionName)
                    return args.Length == 1 ? FunctionLookup.Evaluate(functionName) : FunctionLookup.Evaluate(functionName, args.Skip(1).ToArray());
            }
            catch { }

            return null;
        }
    }
}
