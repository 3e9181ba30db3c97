/*
 * Turns query text into positioned tokens and splits those tokens into the parts the expression
 * tree is built from. SplitSpaces scans characters into (token, start position) pairs.
 * SplitPRIVARAQuery calls it, checks the outer braces and divides the body at the single '|';
 * ParseLeftSide then reads the left part as variables, each with an optional bracketed list of
 * columns. SplitOp divides a token list at an operator that lies outside any brackets. The
 * positions carried in every pair feed the err_pos/err_len outputs and GetLineNumber, while the
 * other helpers translate between OperationType, its names and its special characters.
 */
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System;
using System.Drawing.Drawing2D;
using System.Collections;


namespace PRIVARA
{
    public class Parser
    {
        /// <summary>
        /// Этот метод убирает все переводы строк - нужен, чтобы зафиксировать положение каждого выражения в массиве PRIVARA_Query (для трассировки)
        /// </summary>
        /// <param name="input">Входное выражение</param>
        /// <returns></returns>
        public static string RemoveNewLines(string input)
        {
            // Null or empty input returns empty text. Each special operator character is replaced
            // by its name with no spaces added, unlike ConvertSpecCharsToOper; newlines become
            // single spaces and tabs are removed.
            if (input == null || input == "") return "";
            string output = input;
            output = output.Replace(Parser.OperTypeToChar(OperationType.AND), "AND");
            output = output.Replace(Parser.OperTypeToChar(OperationType.OR), "OR");
            output = output.Replace(Parser.OperTypeToChar(OperationType.NOT), "NOT");
            output = output.Replace(Parser.OperTypeToChar(OperationType.LOGIMP), "LOGIMP");
            output = output.Replace(Parser.OperTypeToChar(OperationType.LOGEQ), "LOGEQ");
            output = output.Replace(Parser.OperTypeToChar(OperationType.EXISTS), "EXISTS");
            output = output.Replace(Parser.OperTypeToChar(OperationType.FOREACH), "FOREACH");
            output = output.Replace('\n', ' ');
            output = output.Replace("\t", "");
            return output;
        }
        /// <summary>
        /// Перевод массива (в терминах C#) в строку
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static string StrArrayToStr(List<KeyValuePair<string, int>> input)
        {
            // Every token gets a leading space, so tokens a and b give " a b"; a null list gives
            // empty text.
            string output = "";
            if (input != null)
                foreach (KeyValuePair<string, int> tmp in input) output += " " + tmp.Key;
            return output;
        }
        
        /// <summary>
        /// Разделить по правому оператору выражения. В левом и правом наборе нет скобок, входящих в них.
        /// </summary>
        /// <param name="input">Входной набор токенов</param>
        /// <param name="operation">Оператор - типа "AND"</param>
        /// <param name="l_output">Левый набор</param>
        /// <param name="r_output">Правый набор</param>
        /// <returns></returns>
        public static int SplitOp(List<KeyValuePair<string, int>> input, string operation, out List<KeyValuePair<string, int>> l_output, out List<KeyValuePair<string, int>> r_output, out int err_pos, out int err_len)
        {
            // Return codes: -2 for an empty operation, 0 for empty input or no split, 1 after a
            // split, and -1 when there is no split but the whole list is one bracketed group. Both
            // outputs are always assigned and stay empty unless a split happens.
            List<KeyValuePair<string, int>> l_output_tmp = new List<KeyValuePair<string, int>>();
            List<KeyValuePair<string, int>> r_output_tmp = new List<KeyValuePair<string, int>>();
            l_output = l_output_tmp; r_output = r_output_tmp;
            err_len = 0;
            err_pos = -1;
            if (operation.CompareTo("") == 0) return -2;
            if (input.Count == 0) return 0;
            IEnumerator<KeyValuePair<string, int>> it1 = input.GetEnumerator();
            int bracket_count = 0;
            int output1_count = 0;
            int open_out = 0; //считаем токены, принадлежащие внешней паре скобок
            bool splited = false;
            // Scans for the first occurrence of operation at bracket depth zero, and output1_count
            // ends as its index. For ( a AND b ) OR c split on OR, the five bracketed tokens are
            // counted, OR sits at index 5, the left side is those five tokens and the right side
            // is c.
            while (it1.MoveNext() && !splited)
            {
                if (it1.Current.Key.CompareTo("(") == 0)
                {
                    bracket_count++;
                    output1_count++;
                    continue;
                }
                if (it1.Current.Key.CompareTo(")") == 0)
                {
                    bracket_count--;
                    output1_count++;
                    // open_out counts bracket groups that close at depth zero; the first ( and the
                    // last ) can belong to the same pair only when it is 1.
                    if (bracket_count == 0) open_out++;
                    continue;
                }
                if (bracket_count == 0 && it1.Current.Key.CompareTo(operation) == 0)
                {
                    splited = true;
                    continue;
                }
                output1_count++;
            }
            if (splited)
            {
                for (int i = 0; i < output1_count; i++)  l_output_tmp.Add(input[i]); //создать левый набор
                // The operator token at index output1_count goes into neither side.
                for (int i = output1_count + 1; i < input.Count; i++) r_output_tmp.Add(input[i]); //создать правый набор
                l_output = l_output_tmp; r_output = r_output_tmp;
                // err_pos and err_len point at the operator token itself.
                err_pos = input[output1_count].Value; err_len = 1;
                return 1;
            }
            l_output = l_output_tmp; r_output = r_output_tmp;
            // For ( a AND b ) split on OR nothing splits and open_out is 1, so the result is -1.
            // For ( a ) AND ( b ) split on OR, open_out is 2 and the result is 0.
            if (input[0].Key.CompareTo("(") == 0) if(input[input.Count - 1].Key.CompareTo(")") == 0 && open_out == 1) return -1;
            return 0;
        }
        /// <summary>
        /// Разбить строку на токены
        /// </summary>
        /// <param name="input"></param>
        /// <returns></returns>
        public static List<KeyValuePair<string, int>> SplitSpaces(string input)
        {
            // mode is 0 between tokens, 1 inside a word, 2 inside a quoted string, 3 after a <,
            // and 4 after a >. position is where the pending token began and is stored with it.
            List<KeyValuePair<string, int>> output = new List<KeyValuePair<string, int>>();
            int position = 0;
            string token = ""; // очередной токен
            int mode = 0; // режим разбора: считывание нового токена
            for (int i = 0; i < input.Length; i++)
            {
                switch (input[i])
                {
                    case '\t': case ' ': //пробелы и отступы в бою
                        // Whitespace ends a pending word or a lone < or >; inside a string it is
                        // kept as part of the token.
                        switch (mode)
                        {
                            case 0: break;
                            case 1: case 3: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 0;
                                break;
                            case 2: if (token != null) token += input[i]; break;
                        }
                        break;
                    case '\n': case '\r': //перевод строки внутри строки-константы недопустим
                        switch (mode)
                        {
                            case 0: break;
                            case 1: case 3: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 0;
                                break;
                            // A line break inside a quoted string is reported as
                            // E_QUERY_MALFORMED_BAD_STRING at the string's start.
                            case 2: ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_STRING, position, token.Length); break;
                        }
                        break;
                    // Outside strings these characters always become one-character tokens at their
                    // own index, after any pending word is emitted.
                    case '(': case ')': case '+': case '-': case '*': case '/': case ',': case '.':
                    case '[': case ']': case '{': case '|': case '}':
                        if (mode == 0) { output.Add(new KeyValuePair<string, int>(input.Substring(i, 1), i)); break; }
                        switch (mode)
                        {
                            case 1: case 3: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 0;
                                output.Add(new KeyValuePair<string, int>(input.Substring(i, 1), i));
                                break;
                            case 2: if (token != null) token += input.Substring(i, 1); break;
                        }
                        break;
                    // An opening quote starts a string token at its index, and the closing quote
                    // is appended before the token is emitted, so 'a b' stays one token with its
                    // quotes. A quote right after a word emits the word first.
                    case '\'':
                        if (mode == 0)
                        { mode = 2; token = "'"; position = i; break; }
                        switch (mode)
                        {
                            case 1: case 3: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 2; token = "'"; position = i;
                                break;
                            case 2:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token + "'", position));
                                mode = 0;
                                break;
                        }
                        break;
                    // < is held in mode 3 to see whether > or = follows it; a pending word or
                    // operator is emitted first.
                    case '<':
                        if (mode == 0) { mode = 3; token = "<"; position = i; break; }
                        switch (mode)
                        {
                            case 1: case 3: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 3; token = "<"; position = i;
                                break;
                            default: if (mode != 2 || token == null) break; else token += "<"; break;
                        }
                        break;
                    case '>':
                        if (mode == 0) { mode = 4; token = ">"; position = i; break; }
                        switch (mode)
                        {
                            case 1: case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 4; token = ">"; position = i;
                                break;
                            // < directly followed by > yields one <> token at the position of the
                            // <.
                            case 3:
                                if (token != null) output.Add(new KeyValuePair<string, int>("<>", position));
                                mode = 0;
                                break;
                            default: if (mode != 2 || token == null) break; else token += ">"; break;
                        }
                        break;
                    // A lone = is its own token, and after < or > it merges into <= or >=. So a<=5
                    // yields a at 0, <= at 1 and 5 at 3.
                    case '=':
                        if (mode == 0) { output.Add(new KeyValuePair<string, int>("=", i)); break; }
                        switch (mode)
                        {
                            case 1:
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 0;
                                output.Add(new KeyValuePair<string, int>("=", i));
                                break;
                            case 3:
                                if (token != null) output.Add(new KeyValuePair<string, int>("<=", position));
                                mode = 0;
                                break;
                            case 4:
                                if (token != null) output.Add(new KeyValuePair<string, int>(">=", position));
                                mode = 0;
                                break;
                            default: if (mode != 2 || token == null) break; else token += "="; break;
                        }
                        break;
                    default:
                        // Any other character starts or extends a word. After a pending < or >
                        // that operator is emitted first, so a<b yields a, < and b.
                        if (mode == 0) { mode = 1; position = i; token = input.Substring(i, 1); continue; }
                        else
                        {
                            if (mode == 1 || mode == 2) { if (token != null) token += input.Substring(i, 1); continue; }
                            if (mode == 3 || mode == 4)
                            {
                                if (token != null) output.Add(new KeyValuePair<string, int>(token, position));
                                mode = 1; position = i; token = input.Substring(i, 1);
                            }
                            continue;
                        }
                }
            }
            // Flushes a word or lone operator left at the end of the input; a string that was
            // never closed is reported instead of emitted.
            switch (mode)
            {
                case 1: case 3: case 4: if (token != null) output.Add(new KeyValuePair<string, int>(token, position)); break;
                default: break;
            }
            if (mode == 2) ApplicationErrors.error(ApplicationErrors.ErrorName.E_QUERY_MALFORMED_BAD_STRING, position, token.Length);
            return output;
        }

        public static bool IsIdentifier(string input)
        {
            // The first character must be an ASCII letter or underscore and the rest letters,
            // digits or underscores; an empty string does not match.
            Regex r = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");
            return r.IsMatch(input);
        }

        /// <summary>
        /// Разделить входную строку-выражение на две компоненты и распознать токены, входящие в входную строку
        /// </summary>
        /// <param name="input">Строка</param>
        /// <param name="l_output">1ая компонента в формере токенов</param>
        /// <param name="r_output">2ая компонента в формере токенов</param>
        /// <returns></returns>
        public static bool SplitPRIVARAQuery(string input, out List<KeyValuePair<string, int>> l_output, out List<KeyValuePair<string, int>> r_output, out int err_pos, out int err_len)
        {
            // The outputs share the lists being filled, so after a false return they may hold some
            // tokens; after a true return they are the two sides.
            List<KeyValuePair<string, int>> l_output_tmp = new List<KeyValuePair<string, int>>();
            List<KeyValuePair<string, int>> r_output_tmp = new List<KeyValuePair<string, int>>();
            l_output = l_output_tmp;
            r_output = r_output_tmp;
            err_pos = -1; err_len = 0;
            List<KeyValuePair<string, int>> output1 = SplitSpaces(input);
            // Text with no tokens fails with err_pos left at -1.
            if (output1.Count == 0) return false;
            // The token list must start with { and end with }; otherwise err_pos is the first
            // token's position with length 0.
            if(output1[0].Key != "{" || output1[output1.Count - 1].Key != "}")
            {
                err_pos = output1[0].Value; err_len = 0;
                return false;
            } 
            // Both braces are dropped before splitting, and the remaining tokens keep their
            // positions in the original text.
            if(output1.Count >= 2) { output1.RemoveAt(0); output1.RemoveAt(output1.Count - 1); }
            IEnumerator<KeyValuePair<string, int>> it1 = output1.GetEnumerator(); //итератор по созданной последовательности
            bool splited = false;
            bool left = true;
            int parcount = 0;
            int sep_pos = -1;
            while (it1.MoveNext())
            {
                // Every | switches to the right side. sep_pos keeps the position of the last one,
                // which is reported when there is more than one.
                if (it1.Current.Key.CompareTo("|") == 0) { sep_pos = it1.Current.Value; parcount++; splited = true; left = false; continue; }
                if (left) l_output_tmp.Add(it1.Current); else r_output_tmp.Add(it1.Current);
            }
            // A missing separator or an empty side fails without setting err_pos, which stays -1.
            if (!splited) //нет разделителя
            {
                return false;
            } 
            if (l_output_tmp.Count == 0 || r_output_tmp.Count == 0)
            {
                return false;
            }
            // есть несколько разделителей
            if (parcount != 1)
            {
                if (sep_pos >= 0) { err_pos = sep_pos; err_len = 1; }// лишний разделитель
                return false;
            }
            l_output = l_output_tmp;
            r_output = r_output_tmp;
            return true;
        }

        /// <summary>
        /// Распарсить левую сторону и перевести её из формы токенов в форму: переменные, столбцы. Sample: {T(X1, X2, X3) | T(Y1, Y2[X1], Y3)} -> В строке запроса split уже убрал {}
        /// </summary>
        /// <param name="input">Вход</param>
        /// <param name="var">Переменные</param>
        /// <param name="column">Столбцы</param>
        /// <returns></returns>
        public static bool ParseLeftSide(List<KeyValuePair<string, int>> input, out List<string> var, out List<List<string>> column, out int err_pos, out int err_len)
        {
            // Accepts identifiers separated by commas, each optionally followed by a bracketed,
            // comma-separated list of column names. X1, X2[A, B], X3 gives var [X1, X2, X3] and
            // column [null, [A, B], null]; parentheses or any other token fail at that token.
            List<List<string>> tmp_column = new List<List<string>>();
            List<string> tmp_var = new List<string>();
            IEnumerator<KeyValuePair<string, int>> it1 = input.GetEnumerator();
            var = null; column = null;
            err_pos = -1; err_len = 0;
            // makedimcol is 1 while inside brackets. i indexes the last variable read, so names
            // inside brackets attach to that variable.
            int makedimcol = 0;
            int readtokencode = 1; //0 все ок, 1 ждем название (первое или после запятой), 2 ждем название или ] (сразу после [), 3 ждем запятую или ], запятую или конец после ]
            int i = -1;
            while (it1.MoveNext())
            {
                if (IsIdentifier(it1.Current.Key))
                {
                    // Two names in a row with no comma between them fail at the second name.
                    if (readtokencode == 0) { err_pos = it1.Current.Value; err_len = it1.Current.Key.Length; return false; }
                    if (makedimcol == 0)
                    {
                        i++;
                        tmp_var.Add(it1.Current.Key);
                        tmp_column.Add(null);
                    }
                    else
                    {
                        if (tmp_column[i] == null)
                        {
                            tmp_column[i] = new List<string>();
                            tmp_column[i].Add(it1.Current.Key);
                        }
                        else tmp_column[i].Add(it1.Current.Key);
                    }
                    readtokencode = 0;
                    continue;
                }
                if (it1.Current.Key == ",")
                {
                    // A comma fails at the start, right after another comma, or right after [.
                    if (readtokencode == 1 || readtokencode == 2 || readtokencode == 3 && makedimcol == 1) { err_pos = it1.Current.Value; err_len = it1.Current.Key.Length; return false; }
                    else readtokencode = 1;
                    continue;
                }
                if (it1.Current.Key == "[")
                {
                    // [ is allowed only directly after a name outside brackets, and ] only
                    // directly after a name inside brackets, so X[] fails at the ].
                    if (readtokencode > 0 || makedimcol == 1) { err_pos = it1.Current.Value; err_len = it1.Current.Key.Length; return false; }
                    else { makedimcol = 1; readtokencode = 2; }
                    continue;
                }
                if (it1.Current.Key == "]")
                {
                    if (readtokencode > 0 || makedimcol == 0) { err_pos = it1.Current.Value; err_len = it1.Current.Key.Length; return false; }
                    else { makedimcol = 0; readtokencode = 3; }
                    continue;
                }
                err_pos = it1.Current.Value; err_len = it1.Current.Key.Length;
                return false;
            }
            // Success needs brackets to be closed and the input to end with a name or ]. A
            // trailing comma or an open bracket fails at the last token, and empty input returns
            // false with err_pos -1.
            if (makedimcol == 0 && (readtokencode == 0 || readtokencode == 3)) { var = tmp_var; column = tmp_column; return true; }
            else if (input.Count > 0) { err_len = input[input.Count - 1].Key.Length; err_pos = input[input.Count - 1].Value; return false; }
            return false;
        }

        /// <summary>
        /// Вернуть название посылки по её типу
        /// </summary>
        /// <param name="type">Тип посылки</param>
        /// <returns></returns>
        public static string OperTypeToStr(OperationType type)
        {
            // Values not listed give empty text; PROJECTION is the dot.
            switch (type)
            {
                case OperationType.PROJECTION: return "."; 
                case OperationType.EQ: return "=";
                case OperationType.NE: return "<>";
                case OperationType.GT: return ">";
                case OperationType.GE: return ">=";
                case OperationType.LT: return "<";
                case OperationType.LE: return "<=";
                case OperationType.AND: return "AND";
                case OperationType.OR: return "OR";
                case OperationType.NOT: return "NOT";
                case OperationType.LOGIMP: return "LOGIMP";
                case OperationType.LOGEQ: return "LOGEQ";
                case OperationType.EXISTS: return "EXISTS";
                case OperationType.FOREACH: return "FOREACH";
                case OperationType.PREDICATE: return "PREDICATE";
                case OperationType.PLUS: return "+";
                case OperationType.MINUS: return "-";
                case OperationType.MULTI: return "*";
                case OperationType.DIV: return "/";
                default: return "";
            }
        }

        /// <summary>
        /// Вернуть спец. символ посылки по её типу
        /// </summary>
        /// <param name="type">Тип посылки</param>
        /// <returns></returns>
        public static string OperTypeToChar(OperationType type)
        {
            // PROJECTION maps to the two-character [] and the arithmetic members to their usual
            // signs. The other members map to single characters, which RemoveNewLines,
            // ConvertSpecCharsToOper and ConvertSpecCharsToOperInList replace with names.
            char sign = '\0';
            switch (type)
            {
                case OperationType.PROJECTION: return "[]";
                case OperationType.EQ: sign = '='; return sign.ToString();
                case OperationType.NE: sign = '¹'; return sign.ToString();
                case OperationType.GT: sign = '>'; return sign.ToString();
                case OperationType.GE: sign = '³'; return sign.ToString();
                case OperationType.LT: sign = '<'; return sign.ToString();
                case OperationType.LE: sign = '£'; return sign.ToString();
                case OperationType.AND: sign = 'Ù'; return sign.ToString();
                case OperationType.OR: sign = 'Ú'; return sign.ToString();
                case OperationType.NOT: sign = 'Ø'; return sign.ToString();
                case OperationType.LOGIMP: sign = 'Þ'; return sign.ToString();
                case OperationType.LOGEQ: sign = 'Û'; return sign.ToString();
                case OperationType.EXISTS: sign = '$'; return sign.ToString();
                case OperationType.FOREACH: sign = '"'; return sign.ToString();
                case OperationType.PREDICATE: sign = 'R'; return sign.ToString();
                case OperationType.PLUS: return "+";
                case OperationType.MINUS: return "-";
                case OperationType.MULTI: return "*";
                case OperationType.DIV: return "/";
                default: return "";
            }
        }
        /// <summary>
        /// Записать в строку спец. символы посылок их SQL-названиями
        /// </summary>
        /// <param name="input">Входная строка</param>
        /// <returns></returns>
        public static string ConvertSpecCharsToOper(string input)
        {
            if (input == null || input == "") return "";
            string output = input;
            // Names are padded with spaces, so each one splits off as its own token in
            // SplitSpaces. FOREACH's character is the double quote, so every double quote in the
            // input becomes FOREACH.
            output = output.Replace(OperTypeToChar(OperationType.AND), " AND ");
            output = output.Replace(OperTypeToChar(OperationType.OR), " OR ");
            output = output.Replace(OperTypeToChar(OperationType.NOT), " NOT ");
            output = output.Replace(OperTypeToChar(OperationType.LOGIMP), " LOGIMP ");
            output = output.Replace(OperTypeToChar(OperationType.LOGEQ), " LOGEQ ");
            output = output.Replace(OperTypeToChar(OperationType.EXISTS), " EXISTS ");
            output = output.Replace(OperTypeToChar(OperationType.FOREACH), " FOREACH ");
            return output;
        }
        /// <summary>
        /// Записать в массив токенов спец. символы посылок их SQL-названиями
        /// </summary>
        /// <param name="input">Входной массив токенов</param>
        /// <returns></returns>
        public static List<KeyValuePair<string, int>> ConvertSpecCharsToOperInList(List<KeyValuePair<string, int>> input)
        {
            // Null or empty input is returned as the same object. Otherwise the result is a new
            // list in which each key has its special characters replaced and each position is
            // kept.
            if (input == null || input.Count == 0) return input;
            List<KeyValuePair<string, int>> output = new List<KeyValuePair<string, int>>();
            string tmp;
            foreach (KeyValuePair<string, int> t in input)
            {
                tmp = t.Key.Replace(OperTypeToChar(OperationType.AND), "AND");
                tmp = tmp.Replace(OperTypeToChar(OperationType.OR), "OR");
                tmp = tmp.Replace(OperTypeToChar(OperationType.NOT), "NOT");
                tmp = tmp.Replace(OperTypeToChar(OperationType.LOGIMP), "LOGIMP");
                tmp = tmp.Replace(OperTypeToChar(OperationType.LOGEQ), "LOGEQ");
                tmp = tmp.Replace(OperTypeToChar(OperationType.EXISTS), "EXISTS");
                tmp = tmp.Replace(OperTypeToChar(OperationType.FOREACH), "FOREACH");
                output.Add(new KeyValuePair<string, int>(tmp, t.Value));
            }
            return output;
        }
        /// <summary>
        /// Возвращает последнюю часть строки после разделения по sep (не более двух частей)
        /// </summary>
        /// <param name="input"></param>
        /// <param name="sep"></param>
        /// <returns></returns>
        public static string GetLeftFromSep(string input, string sep)
        {
            // Splits into at most two parts, drops empty ones and returns the last part. So a.b.c
            // with separator . gives b.c, text without the separator comes back whole, and empty
            // input gives empty text.
            string[] tmp = input.Split(new string[] { sep }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (tmp.Length > 0) return tmp[tmp.Length - 1];
            return "";
        }
        /// <summary>
        /// Возвращает номер строки и позицию символа в ней для позиции pos в тексте, иначе возвращает {-1, -1}
        /// </summary>
        /// <param name="pos">Позиция токена, для которого делается запрос</param>
        /// <param name="text">Текст программы</param>
        /// <returns></returns>
        public static KeyValuePair<int, int> GetLineNumber(int pos, string text) 
        {
            // A null text or a position outside it gives (-1, -1). Lines count from 1 and columns
            // from 0: for ab\ncd and pos 4, the newline subtracts 3 from chpos and the result is
            // (2, 1).
            if(text == null || pos < 0 || pos >= text.Length) return new KeyValuePair<int,int>(-1, -1);
            int line = 0;
            int tmp = 0;
            int chpos = pos; 
            for(int i = 0; i < text.Length; i++)
            {
                tmp++;
                if(i == pos) // обнаружен знак в позиции pos
                {
                    return new KeyValuePair<int, int>(line + 1, chpos); 
                }
                if(text[i] == '\n') { line++; chpos -= tmp; tmp = 0; }
            }
            return new KeyValuePair<int, int>(-1, -1);
        }
    }
}
