/*
 * Turns text into typed values: enum members, sort orders, dates, tenors, rating ranks, nullable
 * booleans, numbers with either decimal separator, colours, DTD declarations and filter
 * expressions. Most parsers wrap their input in the private Tokenizer, a ref struct holding a span
 * and a read position, and advance it with Skip, Parse and Move calls; helpers that must continue
 * at the caller's position receive it by ref. DTD content models are assembled in ParseDTDElement
 * with a node stack and an operator stack, and conditions go through ExpressionShuntingYard, which
 * turns tokens pushed in source order into one IExpression tree. The simple parsers return an
 * empty or default value on bad input, DTD parsing throws ArgumentException, and ParseExpression
 * catches every exception, reports it and returns null.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Drawing;
using PRIVARA.Config;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
    /// <summary>
    /// This is basically a namespace that encapsulates the DTD parsing and float format 
    /// parsing capabilities
    /// </summary>
    internal static class Parser
    {
        /// <summary>
        /// The tags recognised after "&lt;!" in a DTD; ParseDTDTag maps the exact upper-case
        /// keywords DOCTYPE, ELEMENT and ATTLIST to these values and throws for anything else.
        /// </summary>
        private enum DTDTag
        {
            DOCTYPE, ELEMENT, ATTLIST
        }

        /// <summary>
        /// Internal representation to parse rating strings.
        /// </summary>
        private static readonly Dictionary<string, int> RatingDict = new Dictionary<string, int>
        {
            { "AAA", 23 }, { "AA", 21 }, { "A", 18 },
            { "BBB", 15 }, {"BAA", 15 }, {"BB", 12 }, { "BA", 12 }, { "B", 9 },
            { "CCC", 6 }, { "CAA", 6 }, {"CC", 4 }, {"CA", 4 }, { "C", 3},
            { "SD", 2 }, { "RD", 2 }, { "D", 1 }
        };

        /// <summary>
        /// Alpha byte 255 in an ARGB int; ParseColor ORs it into the parsed hex value, so the
        /// resulting colour is always fully opaque. The unchecked cast is required because
        /// 0xFF000000 exceeds int.MaxValue and only fits as a negative int.
        /// </summary>
        private const int FULL_OPAQUE = unchecked((int)0xFF000000);

        /// <summary>
        /// Parses enumerations where values are different from their string representation
        /// </summary>
        /// <typeparam name="E">The enumeration that should be parsed.</typeparam>
        /// <param name="s">The string representation of the object.</param>
        /// <returns>The result of parsing.</returns>
        public static E ParseEnum<E>(string s) where E : struct, Enum
        {
            // Matching ignores case, and numeric text such as "2" is accepted as well, as
            // Enum.TryParse does. When parsing fails, including for a null string, default(E) is
            // returned instead of throwing, so a failed parse cannot be told apart from the member
            // whose value is zero.
            if (Enum.TryParse(s, true, out E result)) return result;
            else return default;
        }

        public static SortOrder ParseSortOrder(string s)
        {
            // Upper-casing before the prefix checks makes "asc", "Ascending" and " DESC " all
            // match. Only the start is compared, so "ASCX" still counts as Ascending, while any
            // text beginning with neither prefix, including an empty one, gives SortOrder.None.
            s = s.ToUpperInvariant().Trim();
            if (s.StartsWith("ASC")) return SortOrder.Ascending;
            else if (s.StartsWith("DESC")) return SortOrder.Descending;
            else return SortOrder.None;
        }

        public static Date ParseDate(string s)
        {
            // Reads up to three unsigned integers separated by one repeated separator character,
            // then picks the argument order from that separator and from which value exceeds 99.
            // Blank input gives new Date(), a single number gives new Date(first), and a second
            // separator that differs from the first gives new Date().
            Tokenizer t = new Tokenizer(s);
            t.SkipWhiteSpace();
            if (t.EndOfStream) return new Date();

            // ParsePositiveInt reads digits only and returns 0 without moving when none are
            // present, so a non-digit right after the whitespace is taken as the separator below.
            int first = t.ParsePositiveInt();
            if (t.EndOfStream) return new Date(first);
            char sepChar = t.Pop();
            int second = t.ParsePositiveInt();
            // The second separator must equal the first: "5-6.7" is rejected with an empty Date.
            if (t.EndOfStream || sepChar != t.Pop()) return new Date();
            int third = t.ParsePositiveInt();
            t.SkipWhiteSpace();

            switch (sepChar)
            {
                // With '-' the large value can stand at either end: "300-6-5" gives Date(300, 6,
                // 5) because third is 5, and "5-6-300" also gives Date(300, 6, 5) because first
                // and third are swapped when third exceeds 99.
                case '-':
                    if (third <= 99) return new Date(first, second, third);
                    else             return new Date(third, second, first);
                // With '.' a small leading value is moved to the end: "5.6.300" gives Date(300, 6,
                // 5), while a leading value above 99 keeps the order as written.
                case '.':
                    if (first <= 99) return new Date(third, second, first);
                    else             return new Date(first, second, third);
                // With '/' and a leading value of 99 or less, the third value goes first and the
                // other two keep their order: "6/5/300" gives Date(300, 6, 5).
                case '/':
                    if (first <= 99) return new Date(third, first, second);
                    else             return new Date(first, second, third);
                // Any other separator character yields an empty Date. Text after the third number
                // is never examined, so trailing characters do not cause a rejection.
                default: return new Date();//maybe we just have wrong tokens here
            }
        }

        public static Tenor ParseTenor(string s, int flags = 0)
        {
            // Accepts a signed count followed by a unit letter, or one of three letters on their
            // own. The unit letter is matched case-insensitively after optional whitespace, so
            // "3M" and "3 m" both give Tenor(3, Month, flags).
            Tokenizer t = new Tokenizer(s);
            t.SkipWhiteSpace();
            if (t.EndOfStream) return new Tenor();
            // A leading '-' negates the count: "-2w" gives Tenor(-2, Week, flags). Digits are not
            // required, so "-D" gives a count of 0.
            if (t.Current == '-')
            {
                t.Move(1);
                int num = t.ParsePositiveInt();
                t.SkipWhiteSpace();
                switch (CharHelper.UCase(t.Current))
                {
                    // Both D and T map to days, and both J and Y map to years; any other letter,
                    // or nothing at all after the number, gives an empty Tenor.
                    case 'D': return new Tenor(-num, Tenor.TenorUnit.Day, flags);
                    case 'T': return new Tenor(-num, Tenor.TenorUnit.Day, flags);
                    case 'W': return new Tenor(-num, Tenor.TenorUnit.Week, flags);
                    case 'M': return new Tenor(-num, Tenor.TenorUnit.Month, flags);
                    case 'Q': return new Tenor(-num, Tenor.TenorUnit.Quarter, flags);
                    case 'J': return new Tenor(-num, Tenor.TenorUnit.Year, flags);
                    case 'Y': return new Tenor(-num, Tenor.TenorUnit.Year, flags);
                    default: return new Tenor();
                }
            }
            else if (CharHelper.IsDigit(t.Current))
            {
                // Same unit table as the negative branch, without the sign: "10 y" gives Tenor(10,
                // Year, flags), and a count with no unit letter, such as "3", gives an empty
                // Tenor.
                int num = t.ParsePositiveInt();
                t.SkipWhiteSpace();
                switch (CharHelper.UCase(t.Current))
                {
                    case 'D': return new Tenor(num, Tenor.TenorUnit.Day, flags);
                    case 'T': return new Tenor(num, Tenor.TenorUnit.Day, flags);
                    case 'W': return new Tenor(num, Tenor.TenorUnit.Week, flags);
                    case 'M': return new Tenor(num, Tenor.TenorUnit.Month, flags);
                    case 'Q': return new Tenor(num, Tenor.TenorUnit.Quarter, flags);
                    case 'J': return new Tenor(num, Tenor.TenorUnit.Year, flags);
                    case 'Y': return new Tenor(num, Tenor.TenorUnit.Year, flags);
                    default: return new Tenor();
                }
            }
            else switch (CharHelper.UCase(t.Current))
            {
                // A letter with no count maps to a fixed number of days and ORs its own bit into
                // the caller's flags: O gives 1 day with bit 1, T gives 2 days with bit 2, S gives
                // 3 days with bit 4. Only the first character is examined, so longer words
                // starting with these letters match too.
                case 'O': return new Tenor(1, Tenor.TenorUnit.Day, 1 | flags);
                case 'T': return new Tenor(2, Tenor.TenorUnit.Day, 2 | flags);
                case 'S': return new Tenor(3, Tenor.TenorUnit.Day, 4 | flags);
                default: return new Tenor();
            }
        }
        
        /// <summary>
        /// Maps a rating string to a rank on the RatingDict scale, where AAA is 23 and D is 1, and
        /// letter groups sharing a value are treated alike. The letters are looked up in upper
        /// case, and an optional qualifier then moves the rank by one step.
        /// </summary>
        internal static int GetRatingID(string s)
        {
            Tokenizer t = new Tokenizer(s);
            // ParseLetter stops at the first non-letter and skips whitespace after it, so "AA+",
            // "AA +" and "aa+" all read the letters AA.
            string letter = t.ParseLetter().ToUpper();
            if (RatingDict.TryGetValue(letter, out int res))
            {
                // A grade with nothing after it returns its base value: "BBB" gives 15.
                if (t.EndOfStream) return res;
                // AAA (23), and every grade with a value of 4 or less, give 0 when anything
                // follows them, so "AAA-" and "CC+" both give 0.
                if (res == 23 || res <= 4) return 0;//only unqualified or positive ratings can be qualified
                // A '+' or '1' raises the rank by one, a '-' or '3' lowers it, and a '2' keeps it:
                // "AA+" gives 22, "BAA1" gives 16 and "BB-" gives 11.
                switch (t.Pop())
                {
                    case '+':
                    case '1':
                        return res + 1;//this is exploiting that these ratings are defined with gap 3 in the dictionary
                    case '-':
                    case '3':
                        return res - 1;
                    case '2':
                        return res;
                    // Any other qualifier character leaves the switch and falls through to the D
                    // check below, instead of returning a rank.
                    default:
                        break;
                }
            }
            // An unknown letter group that begins with D, such as "DD" or "dd", counts as the
            // lowest rank 1; everything else, including an empty string, gives 0.
            if (letter.StartsWith('D')) return 1;
            return 0;
        }

        /// <summary>
        /// Returns a nullable boolean value or null if parsing fails.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        internal static bool? ParseBool(string s)
        {
            // Null or empty input gives null. The exact strings "True" and "False" produced by
            // bool.ToString are matched first, with no trimming or case change. Every other value
            // is trimmed and upper-cased, so " yes ", "Ja" and "1" become true and "n" becomes
            // false, while unknown text stays null.
            if (string.IsNullOrEmpty(s)) return null;

            if (s == bool.FalseString) return false;
            else if (s == bool.TrueString) return true;
            else switch (s.Trim().ToUpperInvariant())
                {
                    case "YES":
                    case "JA":
                    case "TRUE":
                    case "WAHR":
                    case "1":
                    case "J":
                    case "Y":
                        return true;
                    case "NO":
                    case "NEIN":
                    case "FALSE":
                    case "FALSCH":
                    case "0":
                    case "N":
                        return false;
                    default: return null;
                }
        }

        internal static double Number(string s)
        {
            // Works out from the text itself which separator is the decimal one, then parses with
            // that choice: "1.234,56" and "1,234.56" both give 1234.56.
            CheckSeparator(s, out bool dotdecimalSeparator, out bool commaDecimalSeparator);
            return ParseDouble(s, dotdecimalSeparator, commaDecimalSeparator);
        }

        /// <summary>
        /// Check whether in this text number string dot or comma specify a decimal separator.
        /// </summary>
        /// <param name="span">The text string.</param>
        /// <param name="dotdecimalSeparator">Whether dots in this string are used as the decimal separator.</param>
        /// <param name="commaDecimalSeparator">Whether commas in this string are used as the decimal separator.</param>
        private static void CheckSeparator(ReadOnlySpan<char> span, out bool dotdecimalSeparator, out bool commaDecimalSeparator)
        {
            // Each counter is paired with the index of the last dot or comma seen; indexes are
            // compared only when a count is exactly one, and in that case the last index equals
            // the first. For "1.234,56" the single comma at index 5 follows the single dot at
            // index 1, so comma is the decimal separator and dot is not. For "1,234,567" there are
            // two commas and no dot, so both flags are false and ParseDouble skips every
            // separator, giving 1234567.
            int numberOfDots = 0, numberOfCommas = 0, loc_FirstDot = -1, loc_FirstComma = -1;
            for (int i = 0; i < span.Length; i++)
            {
                switch (span[i])
                {
                    case ',': numberOfCommas++; loc_FirstComma = i; break;
                    case '.': numberOfDots++; loc_FirstDot = i; break;
                }
            }
            if (numberOfDots == 1 && //if we have exactly one dot and this is behind a comma or there is no comma at all we assume decimal dot otherwise the decimal point
                (numberOfCommas != 1 || loc_FirstDot > loc_FirstComma)) dotdecimalSeparator = true;
            else                                             dotdecimalSeparator = false;
            if (numberOfCommas == 1 && //if we have exactly one comma and this is behind a dot or there is no dot at all we assume decimal comma otherwise the decimal point
                (numberOfDots != 1 || loc_FirstComma > loc_FirstDot)) commaDecimalSeparator = true;
            else                                             commaDecimalSeparator = false;
        }

        internal static double ParseDouble(string s, bool dotdecimalSeparator, bool commaDecimalSeparator)
        {
            // Runs the tokenizer's signed reader from the start of s with the separator choice
            // given by the caller. A null s becomes an empty span through AsSpan and therefore
            // gives NaN.
            Tokenizer t = new Tokenizer(s);
            return t.ParseDouble(dotdecimalSeparator, commaDecimalSeparator);
        }
        
        internal static Color ParseColor(string s, Color defaultColor)
        {
            // Falls back to defaultColor whenever the single-argument overload yields Color.Empty,
            // which includes the text "EMPTY" in any case.
            Color ret = ParseColor(s);
            if (!ret.IsEmpty) return ret;
            else return defaultColor;
        }

        internal static Color ParseColor(string s)
        {
            int a, r, g, b;
            // Four notations are accepted: a hex value after "0x", "0X" or "#"; three integers
            // inside ( or [; three bare integers; or a colour name. In the two integer forms the
            // values go to Color.FromArgb(int, int, int) as red, green and blue, and that call
            // throws ArgumentException for values outside 0 to 255.
            Tokenizer t = new Tokenizer(s);
            t.SkipWhiteSpace();
            if (t.StartsWith("0x") || t.StartsWith("0X") || t.StartsWith("#"))
            {
                // '#' is one character and the two hex prefixes are two, so the length of the move
                // depends on which prefix matched.
                t.Move(t.Current == '#' ? 1 : 2);
                b = t.ParseHex();
                // Alpha is always 255: "#FF8800" parses to 0xFF8800, and OR-ing FULL_OPAQUE sets
                // the top byte, overriding any alpha digits in an eight-digit value.
                return Color.FromArgb(FULL_OPAQUE | b);
            }
            else if (t.Current == '(' || t.Current == '[')
            {
                // Each Move(1) skips exactly one character without checking it, first the bracket
                // and then whatever separates the numbers. So "(255, 128, 0)" and "[255;128;0]"
                // both give red 255, green 128 and blue 0, and the final Move(1) steps over the
                // closing bracket.
                t.Move(1);
                a = t.ParseInt();
                t.SkipWhiteSpace();
                t.Move(1);
                r = t.ParseInt();
                t.SkipWhiteSpace();
                t.Move(1);
                b = t.ParseInt();
                t.SkipWhiteSpace();
                t.Move(1);
                return Color.FromArgb(a, r, b);
            }
            else if (CharHelper.IsDigit(t.Current))
            {
                // Same as the bracketed form but without brackets: "255,128,0" gives the same
                // colour, and anything after the third number is ignored.
                a = t.ParseInt();
                t.SkipWhiteSpace();
                t.Move(1);
                r = t.ParseInt();
                t.SkipWhiteSpace();
                t.Move(1);
                b = t.ParseInt();
                return Color.FromArgb(a, r, b);
            }
            else
            {
                // ParseColorName joins letter runs across whitespace, so "Light Blue" is looked up
                // as "LightBlue". "EMPTY" in any case returns Color.Empty before the dictionary
                // lookup.
                string sc = t.ParseColorName();
                if (sc.Equals("EMPTY", StringComparison.InvariantCultureIgnoreCase)) return Color.Empty;
                return ColorDictionary.GetColorByName(sc);
            }
        }

        internal static DTDInfo ParseDTD(string DTD)
        {
            // Reads a whole DTD of the form <!DOCTYPE name [ declarations ]> with nothing but
            // whitespace after it, and throws ArgumentException on any deviation. The document
            // type name must match a DocumentTypeEnum member exactly, because Enum.Parse is called
            // without ignoring case and throws for unknown names.
            Tokenizer t = new Tokenizer(DTD);
            t.SkipWhiteSpace();
            // '<' and '!' must come directly after the leading whitespace. Pop returns '\0' at the
            // end of the text, so input that is too short also fails these checks.
            if (t.Pop() != '<') throw new ArgumentException("Missing opening Tag in DTD");
            if (t.Pop() != '!') throw new ArgumentException("Missing opening Tag in DTD");
            if (t.ParseDTDTag() != DTDTag.DOCTYPE) throw new ArgumentException("Invalid DTD to parse!" + DTD);
            DTDInfo d = new DTDInfo(Enum.Parse<DocumentTypeEnum>(t.ParseName()));
            // The '[' must follow at once, because ParseName has already skipped the whitespace
            // after the document type name.
            if (t.Pop() != '[') throw new ArgumentException("Invalid DTD to parse!" + DTD);
            t.SkipWhiteSpace();
            DTDTag dtdTag;
            string attribute;
            // Each pass consumes one declaration or one comment that starts with "<!". The loop
            // stops at the first other character, which must then be the closing ']'.
            while (t.StartsWith("<!"))
            {
                if (t.StartsWith("<!--"))
                {
                    // A comment is skipped whole. MoveBehind leaves the position at the end of the
                    // text when "-->" is missing, and that end-of-stream state is how an
                    // unterminated comment is detected.
                    t.Move(4);
                    t.MoveBehind("-->");
                    if (t.EndOfStream) throw new ArgumentException("Missing comment closing --> in " + DTD);
                    t.SkipWhiteSpace();
                    continue;
                }
                t.Move(2);
                dtdTag = t.ParseDTDTag();
                switch (dtdTag)
                {
                    // An ELEMENT declaration reads the element name, then its content model up to
                    // and including the closing '>'. The tokenizer is passed by ref because it is
                    // a struct: a copy would advance only its own position and leave this loop
                    // where it was.
                    case DTDTag.ELEMENT:
                        DTDElement dtdElement = new DTDElement(t.ParseName());//name!
                        dtdElement.SetRoot(ParseDTDElement(ref t, dtdElement));
                        d.Add(dtdElement);
                        break;
                    // An ATTLIST declaration reads the name that follows ATTLIST, then exactly one
                    // attribute definition ending in '>', and stores the definition under that
                    // name. Several attributes therefore need several ATTLIST declarations.
                    case DTDTag.ATTLIST:
                        attribute = t.ParseName();
                        d.Add(attribute, ParseDTDAttribute(ref t));
                        break;
                    default: throw new ArgumentException("Invalid DTD Tag!" + DTD);
                }
                t.SkipWhiteSpace();
            }
            t.SkipWhiteSpace();
            // After the declarations, only "]", optional whitespace, ">" and trailing whitespace
            // are accepted; any other ending falls through to the exception.
            if (t.Pop() == ']')
            {
                t.SkipWhiteSpace();
                if (t.Pop() == '>')
                {
                    t.SkipWhiteSpace();
                    if (t.EndOfStream) return d;
                }
            }
            throw new ArgumentException("Invalid DTD to parse!" + DTD);
        }

        internal static string ParseDocType(string DTD)
        {
            // Returns the first name after the first "<!DOCTYPE" and checks nothing else, so it
            // also works on text that ParseDTD would reject.
            Tokenizer t = new Tokenizer(DTD);
            t.MoveBehind("<!DOCTYPE");
            t.SkipWhiteSpace();
            return t.ParseName();
        }

        internal static bool IsName(string s)
        {
            // A name must be non-empty, must not start with a digit, and must consist only of
            // characters that CharHelper.IsNameLetter accepts, right up to the end of the string.
            if (string.IsNullOrEmpty(s)) return false;
            Tokenizer t = new Tokenizer(s);
            return t.IsName();
        }

        private static DTDAttribute ParseDTDAttribute(ref Tokenizer t)
        {
            // Reads one attribute definition in this order: the attribute name; an enumeration in
            // brackets or the keyword CDATA; an optional #REQUIRED, #IMPLIED or #FIXED; an
            // optional quoted default; and the closing '>'. Without a # keyword the type stays
            // HasDefault.
            string attributeName = t.ParseName();
            string attributeDefault = null;
            StringContainer stringContainer = null;
            DTDAttributeType attributeType = DTDAttributeType.HasDefault;
            // Each Move(1) steps over the '(' or '|' in front of the next value. ParseAttribute
            // also accepts digits and characters for which CharHelper.IsMathOperator is true, so
            // "(yes|no|1)" yields a container with three values.
            if (t.Current == '(')
            {
                stringContainer = new StringContainer();
                do
                {
                    t.Move(1);
                    stringContainer.Add(t.ParseAttribute());
                } while (t.Current == '|');
                if (t.Current != ')') throw new ArgumentException(") expected in DTD argument parsing! ");//error this must be ')'!
                t.Move(1);
                t.SkipWhiteSpace();
            }
            else if (t.ParseName() != "CDATA") throw new ArgumentException("CDATA or ( expected! ");//error this must be cdata!
            // The move lengths 9, 8 and 6 are the lengths of #REQUIRED, #IMPLIED and #FIXED. Only
            // #FIXED skips the whitespace after it, so only #FIXED can be followed by a spaced
            // quoted default; after #REQUIRED or #IMPLIED, a space and then a quote reaches the
            // '>' check and throws.
            if (t.Current == '#')
            {
                if (t.StartsWith("#REQUIRED"))
                {
                    attributeType = DTDAttributeType.IsRequired;
                    t.Move(9);
                }
                else if (t.StartsWith("#IMPLIED"))
                {
                    attributeType = DTDAttributeType.IsImplied;
                    t.Move(8);
                }
                else if (t.StartsWith("#FIXED"))
                {
                    attributeType = DTDAttributeType.IsFixed;
                    t.Move(6);
                    t.SkipWhiteSpace();
                }
                else throw new ArgumentException("#REQUIRED, #IMPLIED or #FIXED expected!");
            }
            // ParseQuotedContent also skips the whitespace after the closing quote, so "'x' >" is
            // accepted.
            if (t.Current == '\'' || t.Current == '"') attributeDefault = t.ParseQuotedContent();
            t.SkipWhiteSpace();
            if (t.Current != '>') throw new ArgumentException("> expected at end of attribute definition!");
            t.Move(1);
            return new DTDAttribute(attributeName, attributeType, attributeDefault, stringContainer);
        }

        private static IDTDElementNode ParseDTDElement(ref Tokenizer t, DTDElement element)
        {
            // Parses a content model such as "(a,b)*" up to the closing '>' using two stacks: the
            // nodes built so far and the pending operators. '(' pushes the marker 0, ',' pushes
            // OP_JOINEDALT and '|' pushes OP_CHOICE. Each reduction joins the two topmost nodes,
            // so "(a,b,c)" becomes a sequence of a and the sequence of b and c.
            const byte OP_JOINEDSEQ = 0;//join two elements with zero or more Comma or up to one Or operators for exact alternative in following order
            const byte OP_JOINEDALT = 4;//join two elements with zero or more Or or up to one Comma operators for exact sequence in following order
            const byte OP_CHOICE = 8;//the choice operator |

            bool prevIsElementLeaf = false; //This is to differentiate quantifiers on single elements and not sets of elements

            Stack<IDTDElementNode> mStack = new Stack<IDTDElementNode>(); byte tmp;//the node stack
            Stack<byte> opStack = new Stack<byte>();//the operator stack

            while (!t.EndOfStream && t.Current != '>')
            {
                switch (t.Current)
                {
                    // Postfix quantifiers wrap the node on top of the stack: '*' allows zero and
                    // repetition, '+' allows repetition but not zero, and '?' allows zero but not
                    // repetition. Clearing prevIsElementLeaf afterwards rejects a second
                    // quantifier, so "a**" throws.
                    case '*':
                        if (!prevIsElementLeaf) throw new ArgumentException("Unexpected Postfix operator *");
                        mStack.Push(element.Create(zeroIsAllowed: true, repeat: true, mStack.Pop()));
                        t.Move(1); prevIsElementLeaf = false;
                        break;
                    case '+':
                        if (!prevIsElementLeaf) throw new ArgumentException("Unexpected Postfix operator +");
                        mStack.Push(element.Create(zeroIsAllowed: false, repeat: true, mStack.Pop()));
                        t.Move(1); prevIsElementLeaf = false;
                        break;
                    case '?':
                        if (!prevIsElementLeaf) throw new ArgumentException("Unexpected Postfix operator +");
                        mStack.Push(element.Create(zeroIsAllowed: true, repeat: false, mStack.Pop()));
                        t.Move(1); prevIsElementLeaf = false;
                        break;
                    case '(':
                        // The 0 pushed for '(' is the lowest value on the operator stack, so it
                        // stops every reduction loop and marks where the group began.
                        opStack.Push(0);//push set separator
                        t.Move(1); prevIsElementLeaf = false;
                        break;
                    case ')':
                        // A closing bracket reduces every operator above the group's marker, from
                        // the top down: OP_JOINEDALT builds a sequence and OP_CHOICE builds a
                        // choice, each from the two topmost nodes in source order. For "(a|b)" the
                        // choice of a and b replaces both nodes. Setting prevIsElementLeaf lets a
                        // quantifier apply to the whole group, and a one-element group such as
                        // "(a)" keeps the flag its element set.
                        t.Move(1);
                        if (opStack.Count == 0) throw new ArgumentException("Error on DTD Parsing: No matching ( found!");
                        while (opStack.Count > 0 && opStack.Peek() > OP_JOINEDSEQ)
                        {
                            if (mStack.Count < 2) throw new ArgumentException("Too many operators while DTD Element Parsing!");
                            IDTDElementNode ep2 = mStack.Pop(); IDTDElementNode ep1 = mStack.Pop();
                            tmp = opStack.Pop();
                            if (tmp == OP_JOINEDALT) mStack.Push(element.CreateSequence(new IDTDElementNode[] { ep1, ep2 }));//earlier in sequence
                            else                     mStack.Push(element.CreateCoice(new IDTDElementNode[] { ep1, ep2 }));
                            prevIsElementLeaf = true;
                        }
                        if (opStack.Count == 0 || opStack.Pop() != 0) throw new ArgumentException("Error on DTD Parsing: No matching ( found!");//this should not happen anyway because we are checking at firstplace
                        break;
                    case ','://are case sensitive ...
                        t.Move(1);
                        while (opStack.Count > 0 && opStack.Peek() > OP_JOINEDALT)
                        {
                            if (mStack.Count < 2) throw new ArgumentException("Too many operators while DTD Element Parsing!");
                            IDTDElementNode ep2 = mStack.Pop(); IDTDElementNode ep1 = mStack.Pop();
                            mStack.Push(element.CreateCoice(new IDTDElementNode[] { ep1, ep2 }));
                        }
                        prevIsElementLeaf = false;
                        opStack.Push(OP_JOINEDALT);
                        break;
                    case '|':
                        t.Move(1);
                        while (opStack.Count > 0 && opStack.Peek() > OP_CHOICE)
                        {
                            throw new NotSupportedException("There is no operator with higher priority than | !");
                        }
                        prevIsElementLeaf = false;
                        opStack.Push(OP_CHOICE);
                        break;
                    default:
                        // Any other character starts an element name. ParseName throws if the name
                        // starts with a digit, and words such as EMPTY arrive here as ordinary
                        // leaves.
                        mStack.Push(element.Create(t.ParseName()));
                        prevIsElementLeaf = true;
                        break;
                }
                t.SkipWhiteSpace();
            }
            // Success needs the closing '>', an empty operator stack (every '(' matched) and
            // exactly one node. For example, "(a,b>" leaves operators on the stack and "a b>"
            // leaves two nodes, so both throw.
            if (t.Current == '>')
            {
                t.Move(1);
                if (opStack.Count == 0 && mStack.Count == 1) return mStack.Pop();
            }
            throw new ArgumentException("Error parsing DTD Element");
        }

        internal static IExpression ParseExpression(string condition)
        {
            try
            {
                // Reads the condition left to right and pushes each token, in source order, into
                // the shunting yard, which applies priorities and brackets. found records whether
                // the last token completed an operand: it decides whether '+' and '-' are binary
                // or prefix, and it makes an operand in operator position, or an infix operator in
                // operand position, throw.
                ExpressionShuntingYard operandStack = new ExpressionShuntingYard();
                bool found = false;
                Tokenizer t = new Tokenizer(condition);
                t.SkipWhiteSpace();
                while (!t.EndOfStream)
                {
                    switch (t.Current)
                    {
                        //irrelevant operators
                        case '(':
                            // An opening bracket directly after an operand is rejected. A function
                            // call therefore goes through the name branch below, which pushes the
                            // function and consumes its '(' itself.
                            if (found) throw new ArgumentException("Unexpected opening bracket (");
                            t.Move(1);
                            operandStack.Push(new ExpressionOpeningBracket()); found = false;
                            break;
                        case ')':
                            t.Move(1);
                            // The closing bracket completes an operand, so an operator is expected
                            // next.
                            operandStack.Push(new ExpressionClosingBracket());
                            found = true;
                            break;
                        case ',':
                        case ';':
                            // Comma and semicolon are interchangeable separators, and both need a
                            // completed operand before them.
                            t.Move(1);
                            if (!found) throw new ArgumentException("Unexpected Infix operator ,");
                            operandStack.Push(new SequenceOperator()); found = false;
                            break;
                        //arithmetic operators
                        case '+':
                            // A '+' after an operand is addition. In prefix position it is
                            // dropped, and found is still cleared so that an operand must follow:
                            // "+5" parses as 5.
                            t.Move(1);
                            if (found) operandStack.Push(new DoubleOperatorPlus());
                            found = false;
                            //else ignore it since +xyz is an absolue value 
                            break;
                        case '-':
                            // A '-' after an operand is subtraction; otherwise it is a prefix
                            // minus. So "3 - -2" pushes a subtraction and then a prefix minus that
                            // applies to 2.
                            t.Move(1);
                            if (found) operandStack.Push(new DoubleOperatorMinus());
                            else operandStack.Push(new DoubleOperatorPrefixMinus());//correct that we do not set found to negate without any sense (negate a negation)
                            found = false;
                            break;
                        case '*':
                            t.Move(1);
                            if (!found) throw new ArgumentException("Unexpected Infix operator *");
                            operandStack.Push(new DoubleOperatorMult()); found = false;
                            break;
                        case '/':
                            t.Move(1);
                            if (!found) throw new ArgumentException("Unexpected Infix operator /");
                            operandStack.Push(new DoubleOperatorDiv()); found = false;
                            break;
                        //expression terms
                        case '"':
                        case '\'':
                            if (found) throw new ArgumentException("Operator expected instead of quoted string!");
                            // Quoted text becomes a literal leaf, and a doubled quote inside it
                            // stands for one quote character, as ParseQuotedContent handles it.
                            operandStack.Push(new ExpressionLeaf(t.ParseQuotedContent()));
                            found = true;
                            break;
                        case '[':
                            if (found) throw new ArgumentException("Operator expected instead of field specifier!");
                            // [Name] becomes a field key, with the bracket content taken as
                            // written, so names containing spaces or reserved words can be
                            // referenced.
                            operandStack.Push(new ExpressionLeaf(Key.New(t.ParseSquareBracketContent())));
                            found = true;
                            break;
                        case '@':
                            if (found) throw new ArgumentException("Operator expected instead of @variable!");
                            t.Move(1);
                            string vname = t.ParseName();
                            if (!string.IsNullOrEmpty(vname))
                            {
                                if (vname.Equals("REFDATE", StringComparison.InvariantCultureIgnoreCase))
                                {
                                    operandStack.Push(new ExpressionLeaf(Key.New("@REFDATE"), (object)PRIVARAGlobalSettings.ReferenceDate.ToDouble()));
                                    found = true;
                                }
                                else
                                {
                                    operandStack.Push(new ExpressionLeaf(Key.New("@" + vname.ToUpperInvariant())));
                                    found = true;
                                }
                            }
                            else throw new ArgumentException("Missing variable name after @!");
                            break;
                        //comparison operators 
                        case '<'://<>|<=|<
                            // The character after '<' decides between <>, <= and <; both
                            // two-character forms are consumed before the operand check.
                            t.Move(1);
                            if (t.Current == '>')
                            {
                                t.Move(1);
                                if (!found) throw new ArgumentException("Unexpected Infix comparison operator <>");
                                operandStack.Push(new CompareOperatorNotEqual()); found = false;
                            }
                            else if (t.Current == '=')
                            {
                                t.Move(1);
                                if (!found) throw new ArgumentException("Unexpected Infix comparison operator <=");
                                operandStack.Push(new CompareOperatorLessEqual()); found = false;
                            }
                            else
                            {
                                if (!found) throw new ArgumentException("Unexpected Infix comparison operator <");
                                operandStack.Push(new CompareOperatorLess()); found = false;
                            }
                            break;
                        case '>':
                            t.Move(1);
                            if (t.Current == '=')
                            {
                                t.Move(1);
                                if (!found) throw new ArgumentException("Unexpected Infix comparison operator >=");
                                operandStack.Push(new CompareOperatorGreaterEqual()); found = false;
                            }
                            else
                            {
                                if (!found) throw new ArgumentException("Unexpected Infix comparison operator >");
                                operandStack.Push(new CompareOperatorGreater()); found = false;
                            }
                            break;
                        case '!':
                            // '!' is valid only as part of !=, which pushes the same not-equal
                            // operator as <>.
                            t.Move(1);
                            if (t.Current == '=')
                            {
                                t.Move(1);
                                operandStack.Push(new CompareOperatorNotEqual()); found = false;
                            }
                            else throw new ArgumentException("[=] expected after [!] to define an [!=]");
                            break;
                        case '=':
                            t.Move(1);
                            if (!found) throw new ArgumentException("Unexpected Infix operator =");
                            operandStack.Push(new CompareOperatorEqual()); found = false;
                            break;
                        default:
                            // Numbers are read without a sign, because a leading '-' has already
                            // become a prefix minus. ParseNonNegativeDouble accepts one '.' and an
                            // exponent, so "1.5e3" gives 1500.
                            if (CharHelper.IsDigit(t.Current))
                            {
                                if (found) throw new ArgumentException("Operator expected instead of number!");
                                //nonnegative integers or doubles
                                operandStack.Push(new ExpressionLeaf(t.ParseNonNegativeDouble()));
                                found = true;
                            }
                            else
                            {
                                // Keywords are compared case-insensitively in the current culture
                                // and are checked before field names; a plain word that matches
                                // none of them becomes a field key at the end of this chain.
                                string opName = t.ParseName();
                                if (string.IsNullOrEmpty(opName)) throw new ArgumentException("Name or reserved keyword expected!");
                                if (opName.Equals("CASE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    if (found) throw new ArgumentException("Operator expected instead of CASE!");
                                    // CASE looks one name ahead on a copy of the tokenizer,
                                    // without consuming it. "CASE WHEN ..." is the form without a
                                    // subject (simpleCase false), while "CASE x WHEN ..." has a
                                    // subject (simpleCase true). Either way, the main loop reads
                                    // WHEN again.
                                    Tokenizer t2 = new Tokenizer(t);//copy this to look forward one keyword
                                    string two = t2.ParseName();
                                    if (two.Equals("WHEN", StringComparison.CurrentCultureIgnoreCase))
                                        operandStack.Push(new OperatorCase(simpleCase: false));
                                    else operandStack.Push(new OperatorCase(simpleCase: true));
                                    found = false;
                                }
                                else if (opName.Equals("WHEN", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // WHEN, THEN and ELSE only push markers. The CASE tree is
                                    // assembled when END arrives, and END completes an operand, so
                                    // an operator may follow it.
                                    operandStack.Push(new OperatorCaseHelp(OperatorCaseHelp.ModeEnum.WHEN));
                                    found = false;
                                }
                                else if (opName.Equals("THEN", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    operandStack.Push(new OperatorCaseHelp(OperatorCaseHelp.ModeEnum.THEN));
                                    found = false;
                                }
                                else if (opName.Equals("ELSE", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    operandStack.Push(new OperatorCaseHelp(OperatorCaseHelp.ModeEnum.ELSE));
                                    found = false;
                                }
                                else if (opName.Equals("END", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    operandStack.Push(new OperatorCaseHelp(OperatorCaseHelp.ModeEnum.END));
                                    found = true;
                                }
                                else if (opName.Equals("CAST", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // CAST requires '(' right after the keyword (ParseName has
                                    // already skipped whitespace). The bracket is consumed here,
                                    // and OperatorCast stays on the operator stack as the opener
                                    // that the ')' after AS reduces to.
                                    if (t.Current != '(') throw new ArgumentException("Opening bracket ( expected after CAST expected!");
                                    operandStack.Push(new OperatorCast());
                                    t.Move(1);
                                    found = false;
                                }
                                else if (opName.Equals("AS", StringComparison.CurrentCultureIgnoreCase))
                                {
                                    // AS is valid only inside CAST and after a complete operand.
                                    // IsContextCast first reduces the pending operators of the
                                    // subject, so "CAST(a + b AS X)" casts the sum. The type name
                                    // becomes a string leaf, and the required ')' is pushed as a
                                    // closing bracket that completes the cast.
                                    if (operandStack.IsContextCast() && found)
                                    {
                                        string subjectName = t.ParseName();
                                        if (t.Current != ')') throw new ArgumentException("Closing bracket ) expected after AS TYPENAME in cast Expression !");
                                        operandStack.Push(new ExpressionLeaf(subjectName));
                                        t.Move(1);
                                        operandStack.Push(new ExpressionClosingBracket());
                                        found = true;
                                    }
                                    else throw new ArgumentException("Unexpected AS occured! Is the cast Expression complete?");
                                }
                                else
                                {
                                    // IS and NOT are resolved before the operator branches. "x IS
                                    // NULL", "x IS NOT NULL", "x NOT LIKE y", "x NOT IN (...)" and
                                    // "x NOT BETWEEN a AND b" all end with opName set to the
                                    // actual operator and hasNot recording the negation.
                                    bool hasIs = opName.Equals("IS", StringComparison.CurrentCultureIgnoreCase);
                                    if (hasIs) opName = t.ParseName();
                                    bool hasNot = opName.Equals("NOT", StringComparison.CurrentCultureIgnoreCase);
                                    if (hasNot)
                                    {
                                        Tokenizer t2 = new Tokenizer(t);//look forward: NOT before a field or bracket is the plain negation
                                        string next = t2.ParseName();
                                        // The lookahead copy is adopted with t = t2 always after
                                        // IS, or otherwise when the next word is LIKE, IN or
                                        // BETWEEN. A NOT followed by anything else leaves the
                                        // position unchanged, so the next word is parsed in the
                                        // next pass.
                                        if (hasIs || next.Equals("LIKE", StringComparison.CurrentCultureIgnoreCase) || next.Equals("IN", StringComparison.CurrentCultureIgnoreCase) || next.Equals("BETWEEN", StringComparison.CurrentCultureIgnoreCase))
                                        {
                                            opName = next;
                                            t = t2;
                                        }
                                    }

                                    // IS NULL takes its operand at once: PushAndPop wraps the leaf
                                    // already on the stack, so found stays true. With IS NOT NULL,
                                    // a NOT operator is pushed just before it.
                                    if (hasIs && opName.Equals("NULL", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (hasNot) operandStack.Push(new BooleanOperatorNOT());
                                        operandStack.PushAndPop(new BooleanOperatorISNULL());
                                        found = true;
                                    }
                                    else if (opName.Equals("LIKE", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (hasNot) operandStack.Push(new BooleanOperatorNOT());
                                        operandStack.Push(new StringOperatorLike());
                                        found = false;
                                    }
                                    else if (opName.Equals("IN", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // IN requires an opening bracket after optional
                                        // whitespace. The bracket is not consumed here; the next
                                        // pass handles it as an ordinary '('.
                                        if (hasNot) operandStack.Push(new BooleanOperatorNOT());
                                        operandStack.Push(new OperatorIN());
                                        found = false;
                                        t.SkipWhiteSpace();
                                        if (t.Current != '(') throw new ArgumentException("Expected ( after operator IN!");
                                    }
                                    else if (opName.Equals("BETWEEN", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        if (hasNot) operandStack.Push(new BooleanOperatorNOT());
                                        operandStack.Push(new OperatorBetween());
                                        found = false;
                                    }
                                    else if (opName.Equals("AND", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        // In "x BETWEEN 1 AND 5", the first AND after BETWEEN is
                                        // absorbed: IsContextBetween completes the lower bound,
                                        // marks the BETWEEN as having its AND and returns true, so
                                        // no AND operator is pushed. A later AND, as in "x BETWEEN
                                        // 1 AND 5 AND y", is an ordinary conjunction.
                                        if (!operandStack.IsContextBetween()) operandStack.Push(new BooleanOperatorAND());//ignore AND for BETWEEN expression since the operator is already existent
                                        found = false;
                                    }
                                    else if (hasNot)
                                    {
                                        // Here NOT negates no keyword and acts as a prefix
                                        // operator, so found stays false and an operand must
                                        // follow.
                                        operandStack.Push(new BooleanOperatorNOT());//we need in infix to shunting-yard language a term here
                                        found = false;
                                    }
                                    else if (opName.Equals("OR", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        operandStack.Push(new BooleanOperatorOR()); found = false;
                                    }
                                    else if (opName.Equals("XOR", StringComparison.CurrentCultureIgnoreCase))
                                    {
                                        operandStack.Push(new BooleanOperatorXOR()); found = false;
                                    }
                                    else
                                    {
                                        // A name followed by '(' is a function call:
                                        // FunctionExpression.Create builds the operator from the
                                        // name, and the '(' is consumed so that no separate
                                        // bracket is pushed. Otherwise the name is a field key,
                                        // and the word NULL becomes an ExpressionLeaf created
                                        // without arguments.
                                        t.SkipWhiteSpace();
                                        if (t.Current == '(')
                                        {//opening brackets
                                            operandStack.Push(FunctionExpression.Create(opName));//Push Function or function operator onto the operator stack
                                            t.Move(1);
                                            found = false;
                                        }
                                        else
                                        {//transform to a pure string specifier for the database query without damaging it with field specifier brackets
                                            if (opName.Equals("NULL", StringComparison.CurrentCultureIgnoreCase)) operandStack.Push(new ExpressionLeaf());
                                            else operandStack.Push(new ExpressionLeaf(Key.New(opName)));
                                            found = true;
                                        }
                                    }
                                }
                            }
                            break;
                    }
                    t.SkipWhiteSpace();
                }
                // GetResult reduces every pending operator and throws unless exactly one tree
                // remains, so an empty condition or leftover operands end in an error.
                return operandStack.GetResult();
            }
            catch (Exception e)
            {
                // Any exception raised while parsing, including those from the tokenizer, is
                // reported through PRIVARAApplication.Message with the condition text and the
                // exception message. The method then returns null, so callers receive null rather
                // than an exception.
                PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorExpressionParsing, condition, e.Message));
                return null;
            }
        }

        /// <summary>
        /// A parser sort that allows you to push leaf or operator objects in the order that they
        /// appear in the parsed string and get a tree of expressions created.
        /// Created object should be of homogeneous type, i.e. when subclassing care only
        /// for objects of the same type 
        /// </summary>
        private class ExpressionShuntingYard
        {
            /// <summary>
            /// Completed operands and subtrees wait on leafStack. Operators wait on operatorStack
            /// until a later operator of equal or lower priority, a closing bracket or the end of
            /// input makes them take their operands from leafStack.
            /// </summary>
            private readonly Stack<IExpression> leafStack;
            private readonly Stack<ExpressionOperator> operatorStack;

            /// <summary>
            /// Constructs an Instance of the parser sort.
            /// </summary>
            internal ExpressionShuntingYard()
            {
                leafStack = new Stack<IExpression>();
                operatorStack = new Stack<ExpressionOperator>();
            }

            /// <summary>
            /// Adds a leaf to the collection intended to use them as parameters for operators.
            /// </summary>
            internal void Push(IExpression expression)
            {
                // The order of the type tests matters: openers and CASE markers are tested before
                // the generic ExpressionOperator branch, so pushing them does not reduce earlier
                // operators the way an ordinary operator does.
                if (expression is ExpressionLeaf) leafStack.Push(expression);
                else if (expression is ExpressionClosingBracket)
                {
                    //due to sort algorithm all we need to do is pop following operators till we meet an opening bracket.
                    if (operatorStack.Count == 0) throw new ArgumentException("Missing an opening bracket!");
                    // A closing bracket reduces every operator whose Priority is above
                    // int.MinValue, then one more: the operator that stopped the loop. PopOperator
                    // drops a plain ExpressionOpeningBracket, but any other operator found there
                    // takes its arguments and becomes a leaf.
                    int prio = operatorStack.Peek().Priority;
                    while (prio > int.MinValue)
                    {
                        if (operatorStack.Count == 0) throw new ArgumentException("Missing an opening bracket!");
                        PopOperator();
                        prio = operatorStack.Peek().Priority;
                    }
                    //throw away the already popped opening bracket
                    if (operatorStack.Count == 0) throw new ArgumentException("Missing an opening bracket!");
                    PopOperator();
                }
                else if (expression is ExpressionOpeningBracket) operatorStack.Push((ExpressionOperator)expression);
                else if (expression is FunctionExpression || expression is OperatorCast || expression is OperatorCase) operatorStack.Push((ExpressionOperator)expression);
                else if (expression is OperatorCaseHelp caseHelp)
                {
                    //first remove any operation with the same or higher priority
                    while (operatorStack.Count > 0 && caseHelp.Priority < operatorStack.Peek().Priority) PopOperator();
                    // Before this push, CASE markers pop only operators of strictly higher
                    // priority, unlike the <= test used for other operators. Markers of equal
                    // priority therefore stay stacked until END collects them.
                    operatorStack.Push(caseHelp);
                    if (caseHelp.Mode == OperatorCaseHelp.ModeEnum.END)
                    {
                        //this is not defined in SQL standard and needs a different handling
                        //CASE [eq|search] [WHEN test THEN] (result) {WHEN test THEN (result) } {templateoperands} [ELSE (result)] END
                        OperatorCaseHelp corrector = caseHelp;//we may change on ELSE operator correct path so save a reference here that is overwritten using templateOperator.CanFollow(operatorStack.Peek())
                        List<IExpression> operands = new List<IExpression>();//has to be reverted
                        operatorStack.Pop();//throw away the END operator again
                        // Walking down the stack, each WHEN, THEN or ELSE marker that corrector
                        // accepts takes one leaf, and reaching the OperatorCase ends the walk. In
                        // EqualMode one more leaf, the subject, is taken; all collected leaves are
                        // then passed in through AddReverse, and the finished CASE goes onto
                        // leafStack. Any other operator, or a marker that cannot follow, throws.
                        while (corrector.CanFollow(operatorStack.Peek()))
                        {
                            ExpressionOperator op = operatorStack.Pop();
                            if (op is OperatorCaseHelp helper)
                            {
                                corrector = helper;
                                operands.Add(leafStack.Pop());
                            }
                            else if (op is OperatorCase opCase)
                            {
                                if (opCase.EqualMode) operands.Add(leafStack.Pop());
                                foreach (IExpression iExpr in operands) opCase.AddReverse(iExpr);
                                leafStack.Push(opCase);
                                opCase.PerformPostParsingCheck();
                                return;
                            }
                            else throw new ArgumentException("Error in CASE ... WHEN ... THEN ... ELSE ... END sequence!");
                        }
                        throw new ArgumentException("Error in CASE ... WHEN ... THEN ... ELSE ... END sequence!");
                    }
                }
                else if (expression is ExpressionOperator expressionOperator)
                {
                    //first remove any operation with the same or higher priority
                    while (operatorStack.Count > 0 && expressionOperator.Priority <= operatorStack.Peek().Priority) PopOperator();
                    operatorStack.Push(expressionOperator);
                }
            }

            /// <summary>
            /// IS NULL is postfix: after operators of equal or higher priority are reduced, its
            /// operand is the leaf just completed, and the wrapped result goes straight back on
            /// leafStack as an operand instead of waiting on the operator stack.
            /// </summary>
            internal void PushAndPop(BooleanOperatorISNULL isNullExpression)
            {
                //first remove any operation with the same or higher priority
                while (operatorStack.Count > 0 && isNullExpression.Priority <= operatorStack.Peek().Priority) PopOperator();
                if (leafStack.Count == 0) throw new ArgumentException("Missing argument to check IS NULL!");
                isNullExpression.AddReverse(leafStack.Pop());//pop the argument off the stack!
                leafStack.Push(isNullExpression);//put the argument + operator on the stack
            }

            /// <summary>
            /// Use this method to determine whether we are parsing expressions in the context of BETWEEN mode.
            /// Allows the parser to handle BETWEEN_AND_AND ambiguity.
            /// </summary>
            internal bool IsContextBetween()
            {
                //the lower bound may be an expression: complete it first (AND would pop these operators anyway)
                while (operatorStack.Count > 0 && operatorStack.Peek().Priority > 7) PopOperator();
                // Operators with priority above 7 are reduced even when the result is false.
                // Setting HasAnd makes this return true only for the first AND after a given
                // BETWEEN.
                if (operatorStack.Count > 0 && operatorStack.Peek() is OperatorBetween between && !between.HasAnd)
                {
                    between.HasAnd = true;
                    return true;
                }
                return false;
            }

            internal bool IsContextCast()
            {
                //the cast subject may be an expression: complete it first up to the bracket-like operator
                while (operatorStack.Count > 0 && operatorStack.Peek().Priority > int.MinValue) PopOperator();
                // Performs the same reduction as a closing bracket but leaves the opener in place.
                // It is true only when that opener is an OperatorCast, so an AS whose nearest
                // opener is a plain bracket or a function is rejected by the caller.
                return operatorStack.Count > 0 && operatorStack.Peek() is OperatorCast;
            }

            /// <summary>
            /// Gets the final result. This must be only one expression object and an exception is thrown if not.
            /// </summary>
            internal IExpression GetResult()
            {
                while (operatorStack.Count > 0) PopOperator();
                // Any operators still pending are reduced from the top first; if more than one
                // leaf, or none, remains afterwards, an exception is thrown.
                if (leafStack.Count == 1) return leafStack.Pop();
                else throw new ArgumentException("Unexpected end while parsing an Expression!");
            }

            private void PopOperator()
            {
                // Leaves come off the stack right operand first, and AddReverse receives them in
                // that order. Because a new operator first reduces operators of equal priority, "a
                // - b - c" is built as (a - b) - c.
                if (operatorStack.Count == 0) throw new ArgumentException("Missing operator while parsing an Expression!");
                ExpressionOperator worker = operatorStack.Pop();
                if (leafStack.Count < worker.InputExpressionCount) throw new ArgumentException("Missing arguments while parsing an Expression!");
                for (int k = 0; k < worker.InputExpressionCount; k++) worker.AddReverse(leafStack.Pop());//always correct order - as long as no change in Micro operators is included (e.g. and...and construction or less == greater etc.)
                // PerformPostParsingCheck runs only once every operand is attached. An
                // ExpressionOpeningBracket is dropped here instead of becoming a leaf.
                worker.PerformPostParsingCheck();
                //this may reduce any two leaf nodes of an arithmetical expression to all in one, something we only can determine once we have both child nodes
                if (worker is not ExpressionOpeningBracket) leafStack.Push(worker);
            }

            /// <summary>
            /// Prints all elements of lists without order. Only use for debugging purpose!
            /// </summary>
            public override string ToString()
            {
                // Lists both stacks from top to bottom, one entry per line, each indented by four
                // spaces.
                StringBuilder stringBuilder = new StringBuilder();
                stringBuilder.AppendLine("Leaf : ");
                foreach (IExpression le in leafStack) stringBuilder.Append(' ', 4).AppendLine(le.ToString());
                stringBuilder.AppendLine("Operator : ");
                foreach (IExpression op in operatorStack) stringBuilder.Append(' ', 4).AppendLine(op.ToString());
                return stringBuilder.ToString();
            }
        }

        /// <summary>
        /// Helper Object to Sequentialize parsing of Descriptor or expression strings.
        /// </summary>
        private ref struct Tokenizer
        {
            /// <summary>
            /// A read position over a span of the input. As a ref struct it can live only on the
            /// stack and is copied by value: the copy constructor and plain assignment give an
            /// independent position over the same characters. ParseExpression uses such a copy to
            /// look ahead one word, and helpers that must advance the caller's position take the
            /// tokenizer by ref.
            /// </summary>
            private readonly ReadOnlySpan<char> span;
            private int pos;

            /// <summary>
            /// Past the end, Current returns '\0', a character none of the parsers handle as a
            /// token, so reading beyond the input reaches their default branches instead of
            /// throwing.
            /// </summary>
            public readonly char Current => (pos < span.Length) ? span[pos] : '\0';
            public readonly bool EndOfStream => pos >= span.Length;

            /// <summary>
            /// Constructs an instance of the tokenizer that works on the given string.
            /// </summary>
            /// <param name="s">The string to tokenize.</param>
            public Tokenizer(string s)
            {
                pos = 0;
                // AsSpan on a null string gives an empty span, so null input behaves like empty
                // input.
                span = s.AsSpan();
            }

            public Tokenizer(Tokenizer t)
            {
                pos = t.pos;
                span = t.span;
            }

            public readonly bool StartsWith(string s)
            {
                // The remaining-length check keeps Slice from throwing near the end. The
                // comparison is ordinal, so case matters: "<!doctype" does not match "<!DOCTYPE".
                return span.Length - pos >= s.Length && span.Slice(pos, s.Length).Equals(s.AsSpan(), StringComparison.Ordinal);
            }

            public void SkipWhiteSpace()
            {
                while (pos < span.Length && char.IsWhiteSpace(span[pos])) pos++;
            }

            /// <summary>
            /// Returns the current character and moves behind it.
            /// The character received will be the '\0' character if end of string has already been reached.
            /// </summary>
            public char Pop()
            {
                if (pos >= span.Length) return '\0';
                return span[pos++];
            }

            /// <summary>
            /// Move does no bounds check. Stepping past the end is harmless for Current and
            /// EndOfStream, because both compare pos against the length.
            /// </summary>
            public void Move(int characters) =>
                pos += characters;

            public void MoveBehind(string stopString)
            {
                // Scans for the first character of stopString and checks the whole string there;
                // on a mismatch it steps one character and goes on. Afterwards pos is just behind
                // the first match, or at the end of the text when there is none: in "a-->b" it
                // stops before "b".
                char firstChar = stopString[0];
                while (pos < span.Length)
                {
                    while (pos < span.Length && span[pos] != firstChar) pos++;
                    if (pos < span.Length && StartsWith(stopString))
                    {
                        pos += stopString.Length; break;
                    }
                    if (pos < span.Length) pos++;
                }
            }

            /// <summary>
            /// Parses a quoted string.
            /// </summary>
            public string ParseQuotedContent()
            {
                // Starts on the opening quote, which may be ' or " and is also the only closing
                // mark. Text is copied in chunks split at doubled marks: for 'it''s' the first
                // chunk is "it'", which keeps one mark of the pair, and the second is "s", giving
                // it's. Whitespace after the closing mark is skipped.
                char quotationMark = span[pos];//'"' or '\'' for xml or sql string
                if (quotationMark != '\'' && quotationMark != '"') throw new ArgumentException(PRIVARARes.QuotationMarkMissing);
                StringBuilder b = new StringBuilder();
                for (int i = ++pos; i < span.Length;)
                {
                    if (span[i] == quotationMark)
                    {
                        if (i + 1 < span.Length && span[i + 1] == quotationMark)//Admit quotation marks inside the string masked by a second mark
                        {
                            b.Append(span[pos..(++i)]);
                            pos = ++i;
                        }
                        else
                        {
                            b.Append(span[pos..i]);
                            pos = i + 1; break;
                        }
                    }
                    else i++;
                }
                SkipWhiteSpace();
                return b.ToString();
            }

            public string ParseSquareBracketContent()
            {
                // The content between [ and ] is returned as written, spaces included. A nested [
                // or a missing ] throws, and the closing bracket is consumed.
                for (int i = ++pos; i < span.Length; i++)
                {
                    if (span[i] == '[') throw new ArgumentException("Nested [ are invalid to mask an indentifier!");
                    if (span[i] == ']')
                    {
                        string ret = span[pos..i].ToString();
                        pos = i + 1; return ret;
                    }
                }
                throw new ArgumentException("Missing ] !");
            }

            /// <summary>
            /// Parses the name property of an xml tag reference. This will be the identifier to link 
            /// the source string to an actual value within the database.
            /// </summary>
            public string ParseName()
            {
                // Skips whitespace on both sides. A leading digit throws; a current character that
                // is not a name letter gives an empty string without moving, and callers such as
                // ParseExpression treat that as an error.
                SkipWhiteSpace();
                int ie = pos;
                if (CharHelper.IsDigit(span[pos])) throw new ArgumentException(PRIVARARes.ErrorNameStartsWithDigit);
                while (ie < span.Length && CharHelper.IsNameLetter(span[ie])) ie++;
                string ret = span[pos..ie].ToString();
                pos = ie;
                SkipWhiteSpace();
                return ret;
            }

            public bool IsName()
            {
                // Consumes name letters from the current position and succeeds only if they reach
                // the end of the text, so "ab c" fails at the space.
                if (CharHelper.IsDigit(span[pos])) return false;
                while (pos < span.Length && CharHelper.IsNameLetter(span[pos])) pos++;
                return pos == span.Length;
            }

            /// <summary>
            /// Parses the attribute. Taken from ParseName since attributes can contain some more letters (like +*)
            /// </summary>
            /// <returns>The resulting string.</returns>
            public string ParseAttribute()
            {
                // Unlike ParseName, a leading digit is allowed here, and an empty result is
                // returned without error.
                SkipWhiteSpace();
                int ie = pos;
                while (ie < span.Length && (CharHelper.IsNameLetter(span[ie]) || CharHelper.IsDigit(span[ie]) || CharHelper.IsMathOperator(span[ie]))) ie++;
                string ret = span[pos..ie].ToString();
                pos = ie;
                SkipWhiteSpace();
                return ret;
            }

            /// <summary>
            /// Parses a sequence of letters. 
            /// </summary>
            /// <returns>The letter.</returns>
            public string ParseLetter()
            {
                // Reads the longest run of CharHelper.IsLetter characters, which may be empty,
                // then skips trailing whitespace; GetRatingID relies on this to find its qualifier
                // after the letters.
                SkipWhiteSpace();
                int ie = pos;
                while (ie < span.Length && CharHelper.IsLetter(span[ie])) ie++;
                string ret = span[pos..ie].ToString();
                pos = ie;
                SkipWhiteSpace();
                return ret;
            }

            /// <summary>
            /// Parses a name of a color.
            /// </summary>
            public string ParseColorName()
            {
                // Concatenates letter runs separated by whitespace and stops at the first other
                // character, so "Dark Red 2" yields "DarkRed".
                StringBuilder b = new StringBuilder();
                SkipWhiteSpace();
                while (pos < span.Length && CharHelper.IsLetter(span[pos]))
                {
                    b.Append(ParseLetter());
                    SkipWhiteSpace();
                }
                return b.ToString();
            }

            /// <summary>
            /// Parses a positive or a negative hex or decimal number (0x- or # - Prefix have to be hex, anything else has to be decimal).
            /// </summary>
            public int ParseInt()
            {
                // The hex prefixes are checked first, so "0x1F" is not read as decimal 0. A lone
                // sign at the very end of the text throws. The current character is indexed
                // directly, so this must not be called at the end of the text.
                SkipWhiteSpace();
                if (pos + 1 < span.Length && span[pos] == '0' && (span[pos + 1] == 'x' || span[pos + 1] == 'X'))
                {
                    pos += 2;
                    return ParseHex();
                }
                if (span[pos] == '#')
                {
                    pos++;
                    return ParseHex();
                }
                if (span[pos] == '+')
                {
                    if (++pos == span.Length) throw new ArgumentException(PRIVARARes.ErrorEndOfStreamWhileReadingNumber);
                    return ParsePositiveInt();
                }
                if (span[pos] == '-')
                {
                    if (++pos == span.Length) throw new ArgumentException(PRIVARARes.ErrorEndOfStreamWhileReadingNumber);
                    return ParseNegativeInt();
                }
                return ParsePositiveInt();
            }

            /// <summary>
            /// Parses integers as sequences of digits.
            /// </summary>
            public int ParsePositiveInt()
            {
                // Reads decimal digits only, with no sign. If there are no digits it returns 0 and
                // leaves the position unchanged, as for "-D" in ParseTenor.
                int d, result = 0;
                while (pos < span.Length && CharHelper.IsDigit(span[pos], out d))
                {
                    result = 10 * result + d;
                    pos++;
                }
                return result;
            }

            private int ParseNegativeInt()
            {
                // Accumulating downwards lets the full negative range fit: "-2147483648" ends
                // exactly at int.MinValue, whose magnitude is one more than int.MaxValue.
                int d, result = 0;
                while (pos < span.Length && CharHelper.IsDigit(span[pos], out d))
                {
                    result = 10 * result - d;
                    pos++;
                }
                return result;
            }

            public int ParseHex()
            {
                // Each hex digit shifts the result four bits left: "FF8800" gives 0xFF8800. No
                // digits gives 0.
                int d, result = 0;
                while (pos < span.Length && CharHelper.IsHexDigit(span[pos], out d))
                {
                    result = (result << 4) | d;//insert it as lowest hexadecimal digit 
                    pos++;
                }
                return result;
            }

            public double ParseNonNegativeDouble()
            {
                // Reads digits, at most one '.', and an optional exponent. It stops without
                // consuming at any other character, which the caller then parses as the next
                // token. Digits after the point decrement expo, and scaling happens once at the
                // end: "12.5" collects 125 with expo -1 and returns 12.5, and "12.5e2" scales by
                // 10^1 to 1250.
                double r = 0;
                int expo = 0;
                bool fraction = false;
                while (pos < span.Length)
                {
                    char c = span[pos];
                    if (c >= '0' && c <= '9')
                    {
                        r = (10 * r + c - '0');
                        if (fraction) expo--;
                        pos++;
                    }
                    else if (c == '.' && !fraction)
                    {
                        pos++;
                        fraction = true;
                    }
                    else if (c == 'e' || c == 'E')
                    {
                        pos++;
                        TimesPowerOfTen(expo + ParseExponent(), ref r);
                        return r;
                    }
                    else
                    {
                        TimesPowerOfTen(expo, ref r);
                        return r;
                    }
                }
                TimesPowerOfTen(expo, ref r);
                return r;
            }

            /// <summary>
            /// Reads the next positive floating point from the stack. That means the next signed number, this can be integer or
            /// floating point number either one can be appended by E or e and a signed Int exponent. If no number can be 
            /// read from stack NaN is returned.
            /// </summary>
            internal double ParseDouble(bool dotdecimalSeparator, bool commaDecimalSeparator)
            {
                // Unlike ParseNonNegativeDouble, this reader accepts a sign, either separator and
                // a trailing percent, and it returns NaN for empty input or any other character,
                // including trailing whitespace. A separator the caller marked as non-decimal is
                // skipped as a grouping mark and leaves fraction false, so a later decimal
                // separator is still accepted. Once a decimal separator has been seen, any further
                // separator gives NaN.
                double r = 0;
                int expo = 0;
                bool minus = false;
                bool fraction = false;
                SkipWhiteSpace();
                if (pos < span.Length)
                {
                    if (span[pos] == '+') pos++;
                    else if (span[pos] == '-')
                    {
                        pos++;
                        minus = true;
                    }
                }
                else return double.NaN;

                while (pos < span.Length)
                {
                    char c = span[pos];
                    if (c >= '0' && c <= '9')
                    {
                        r = (10 * r + c - '0');
                        if (fraction) expo--;
                        pos++;
                    }
                    else if (!fraction && (c == '.' || c == ','))
                    {
                        pos++;//omit this character 
                        fraction = c == '.' ? dotdecimalSeparator : commaDecimalSeparator;
                    }
                    //possibly exponent
                    else if (c == 'e' || c == 'E')
                    {
                        pos++;
                        TimesPowerOfTen(expo + ParseExponent(), ref r);
                        if (!minus) return r; else return -r;
                    }
                    //percent handling just after '%'
                    else if (c == '%')
                    {
                        // A percent sign divides by 100 and ends the number: "50%" gives 0.5, and
                        // "12.5%" scales 125 by 10^-3 to 0.125. Anything after the '%' is ignored.
                        if (!fraction)
                        {
                            pos++;
                            r = 0.01 * r;
                        }
                        else TimesPowerOfTen(expo - 2, ref r);
                        if (!minus) return r; else return -r;
                    }
                    else return double.NaN;
                }
                TimesPowerOfTen(expo, ref r);
                if (!minus) return r; else return -r;
            }

            /// <summary>
            /// Reads the signed exponent behind an exponent marker.
            /// </summary>
            private int ParseExponent()
            {
                // Reads an optional sign followed by digits; "1e" and "1e+" both give an exponent
                // of 0.
                bool expNegative = false;
                int num = 0;
                if (pos < span.Length)
                {
                    if (span[pos] == '+') pos++;
                    else if (span[pos] == '-')
                    {
                        pos++;
                        expNegative = true;
                    }
                }
                while (pos < span.Length && CharHelper.IsDigit(span[pos], out int d))
                {
                    num = 10 * num + d;
                    pos++;
                }
                return expNegative ? -num : num;
            }

            //fast power scaling without error accumulation
            private static void TimesPowerOfTen(int n, ref double x)
            {
                // Negative powers divide by an exact power of ten instead of multiplying by a
                // rounded reciprocal such as 0.1, so "0.1" is computed as 1 / 10 and rounds only
                // once to the nearest double.
                if (n < 0) x = x / PowerOfTen(-n);
                else if (n > 0) x = x * PowerOfTen(n);
            }

            /// <summary>
            /// Holds 10^0 through 10^15, each exactly representable as a double because it is below
            /// 2^53; larger exponents use Math.Pow instead.
            /// </summary>
            private static readonly double[] POWER_OF_TEN = new double[16];

            static Tokenizer()
            {
                POWER_OF_TEN[0] = 1.0;
                for (int k = 1; k < POWER_OF_TEN.Length; k++)
                    POWER_OF_TEN[k] = POWER_OF_TEN[k - 1] * 10.0;
            }

            private static double PowerOfTen(int n)
            {
                if (n < POWER_OF_TEN.Length) return POWER_OF_TEN[n];//fast lookup
                return Math.Pow(10.0, n);//integer power
            }

            public DTDTag ParseDTDTag()
            {
                SkipWhiteSpace();
                // Matches only exact upper-case keywords after whitespace, chosen by their first
                // letter and compared over seven characters. If fewer than seven characters
                // remain, Slice throws ArgumentOutOfRangeException instead of reaching the
                // ArgumentException below.
                switch (span[pos])
                {
                    case 'A':
                        if (span.Slice(pos, 7).Equals("ATTLIST".AsSpan(), StringComparison.Ordinal))
                        {
                            pos += 7;
                            return DTDTag.ATTLIST;
                        }
                        break;
                    case 'E':
                        if (span.Slice(pos, 7).Equals("ELEMENT".AsSpan(), StringComparison.Ordinal))
                        {
                            pos += 7;
                            return DTDTag.ELEMENT;
                        }
                        break;
                    case 'D':
                        if (span.Slice(pos, 7).Equals("DOCTYPE".AsSpan(), StringComparison.Ordinal))
                        {
                            pos += 7;
                            return DTDTag.DOCTYPE;
                        }
                        break;
                }
                throw new ArgumentException("No DTDTag found!");
            }
        }
    }
}
