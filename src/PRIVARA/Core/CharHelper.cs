/*
 * Classifies characters through two 128-entry lookup tables built once in the static constructor:
 * flags holds bit masks (whitespace, digit, letter, name letter, hex digit, math operator) and
 * numValue holds digit values. ASCII input is answered from the tables. The digit, letter and case
 * methods fall back to System.Char for codes 128 and above, while IsMathOperator, IsHexDigit and
 * IsNameLetter return false there.
 */
using System;

namespace PRIVARA.Core
{
    /// <summary>Performs character classification operations using extended ASCII.</summary>
    internal static class CharHelper
    {
        private const byte WHITESPACE = 0x1;
        private const byte DIGIT = 0x2;
        private const byte LETTER = 0x4;
        private const byte NAMELETTER = 0x8;
        private const byte HEXDIGIT = 0x10;
        private const byte MATHOPERATOR = 0x20;

        /// <summary>
        /// Digit values by character code: '0' to '9' give 0 to 9, and both cases of 'A' to 'F'
        /// give 10 to 15. A value is meaningful only when the matching test also returns true.
        /// </summary>
        private static readonly int[] numValue = new int[128];
        private static readonly byte[] flags = new byte[128];

        static CharHelper()
        {
            int d;
            for (d = 0; d < 10; d++)
            {
                numValue[48 + d] = d;
                flags[48 + d] = DIGIT | NAMELETTER | HEXDIGIT;
            }
            for (d = 10; d < 26; d++)
                numValue[55 + d] = d;
            // Codes 0 to 32, the control characters and space, count as whitespace; this runs
            // after the digit loop and touches no digit entries.
            for (d = 0; d < 33; d++)
                flags[d] = WHITESPACE;
            for (d = 65; d < 71; d++)
            {
                // OR-ing 32 turns an uppercase code into its lowercase one, so 'A' (65) and 'a'
                // (97) get the same flags and the value 10.
                flags[d | 32] = flags[d] = HEXDIGIT | NAMELETTER | LETTER;
                numValue[d | 32] = numValue[d] = d - 55;
            }
            for (d = 71; d < 91; d++)
                flags[d | 32] = flags[d] = NAMELETTER | LETTER;
            flags[95] = NAMELETTER;   // underscore "_" is a valid name character
            flags[45] |= MATHOPERATOR;   // "-" is a math operator
            flags[43] |= MATHOPERATOR;   // "+" is a math operator
            flags[42] |= MATHOPERATOR;   // "*" is a math operator
            flags[47] |= MATHOPERATOR;   // "/" is a math operator
            flags[94] |= MATHOPERATOR;   // "^" is a math operator
            flags[33] |= MATHOPERATOR;   // "!" is a math operator
        }

        public static bool IsAscii(char c)
        {
            return c < 128;
        }

        public static bool IsDigit(char c)
        {
            return c < 128 ? (flags[c] & DIGIT) == DIGIT : Char.IsDigit(c);
        }

        public static bool IsMathOperator(char c)
        {
            return c < 128 && (flags[c] & MATHOPERATOR) == MATHOPERATOR;
        }

        /// <summary>
        /// For ASCII the value comes from numValue even when the result is false, so 'B' yields 11
        /// together with false. Beyond ASCII, Char.GetNumericValue supplies the value, which gives
        /// -1 for non-numeric characters.
        /// </summary>
        public static bool IsDigit(char c, out int value)
        {
            if (c < 128)
            {
                value = numValue[c];
                return (flags[c] & DIGIT) == DIGIT;
            }
            value = (int)Char.GetNumericValue(c);
            return Char.IsDigit(c);
        }

        public static bool IsHexDigit(char c, out int value)
        {
            if (c < 128)
            {
                value = numValue[c];
                return (flags[c] & HEXDIGIT) == HEXDIGIT;
            }
            value = 0;
            return false;
        }

        public static bool IsLetter(char c)
        {
            return c < 128 ? (flags[c] & LETTER) == LETTER : Char.IsLetter(c);
        }

        /// <summary>
        /// For ASCII letters, clearing bit 0x20 gives the uppercase code, so 'q' (113) becomes 'Q'
        /// (81); without the letter check '_' (95) would turn into '?' (63).
        /// </summary>
        public static char UCase(char c)
        {
            if (c < 128)
                return (flags[c] & LETTER) != LETTER ? c : (char)(c & ~0x20);
            else return Char.ToUpper(c);
        }

        public static char LCase(char c)
        {
            if (c < 128)
                return (flags[c] & LETTER) != LETTER ? c : (char)(c | 0x20);
            else return Char.ToLower(c);
        }

        /// <summary>
        /// True for ASCII digits, letters and underscore only.
        /// </summary>
        public static bool IsNameLetter(char c)
        {
            return c < 128 && (flags[c] & NAMELETTER) == NAMELETTER;
        }
    }
}
