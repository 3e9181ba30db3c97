/*
 * Classifies free-text balance-sheet categories for reports. HGBCategory.Parse normalizes a string
 * and returns the category of the first wildcard pattern that matches, trying the patterns from
 * most to least specific. HGBAktivPassiv maps such a category to an asset side, a liability side
 * or neither. Both are IContent text values that sort by enum order among themselves and by string
 * against anything else.
 */
using System;
using System.Collections.Generic;
using PRIVARA.Core;
using PRIVARA.Databases;
using static PRIVARA.Core.Expression;
using static PRIVARA.Core.Pattern;

namespace PRIVARA.Reporting
{
    /// <summary>
    /// Asset or liability side derived from an HGBCategory; categories not listed in the switch,
    /// such as None and the internal and non-HGB ones, become NonHGB.
    /// </summary>
    internal class HGBAktivPassiv: IContent, IComparable, IFormattable
    {
        private enum HGBAktivPassivEnum
        {
            Aktiv,
            Passiv,
            NonHGB
        }

        private readonly HGBAktivPassivEnum value;

        public ContentType ContentType => ContentType.Text;

        public bool IsNull => false;

        /// <summary>
        /// Expressions see the enum name, such as Aktiv or Passiv.
        /// </summary>
        public object ExpressionValue => value.ToString();

        internal HGBAktivPassiv(HGBCategory hgbCategory)
        {
            switch (hgbCategory.Value)
            {
                case HGBCategory.HGBCategoryEnum.Handelsbuch:
                case HGBCategory.HGBCategoryEnum.Liquiditätsbestand:
                case HGBCategory.HGBCategoryEnum.Umlaufvermoegen:
                case HGBCategory.HGBCategoryEnum.Anlagevermoegen:
                case HGBCategory.HGBCategoryEnum.Bewertungseinheiten:
                case HGBCategory.HGBCategoryEnum.SonstigeAktiv:
                    value = HGBAktivPassivEnum.Aktiv;
                    break;
                case HGBCategory.HGBCategoryEnum.Kundeneinlagen:
                case HGBCategory.HGBCategoryEnum.TermingelderBanken:
                case HGBCategory.HGBCategoryEnum.TermingelderInstitutionelleNichtBanken:
                case HGBCategory.HGBCategoryEnum.Pfandbriefe:
                case HGBCategory.HGBCategoryEnum.Schuldscheindarlehen:
                case HGBCategory.HGBCategoryEnum.Foerderdarlehen:
                case HGBCategory.HGBCategoryEnum.Inhaberschuldverschreibungen:
                case HGBCategory.HGBCategoryEnum.NachrangigeVerbindlichkeiten:
                case HGBCategory.HGBCategoryEnum.Eigenkapital:
                case HGBCategory.HGBCategoryEnum.SonstigePassiv:
                    value = HGBAktivPassivEnum.Passiv;
                    break;
                default:
                    value = HGBAktivPassivEnum.NonHGB;
                    break;
            }
        }

        public override string ToString() => value.ToString();

        public string ToString(string? format, IFormatProvider? formatProvider) => value.ToString();

        /// <summary>
        /// Equality and hash use only the enum value, so instances built from different categories
        /// on the same side are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return (int)value;
        }

        public override bool Equals(object? obj)
        {
            return obj is HGBAktivPassiv && value == ((HGBAktivPassiv)obj).value;
        }
        public object ExcelValue()
        {
            return value.ToString();
        }

        public double? ToDouble()
        {
            return null;
        }

        /// <summary>
        /// A null argument gives -1, placing this instance before null. Another HGBAktivPassiv
        /// compares by enum order (Aktiv, Passiv, NonHGB), and any other object by comparing names
        /// as strings.
        /// </summary>
        public int CompareTo(object? other)
        {
            if (other == null)
            {
                return -1;
            }
            HGBAktivPassiv? hgbAP = other as HGBAktivPassiv;
            if (hgbAP != null)
            {
                return value.CompareTo(hgbAP.value);
            }
            return value.ToString().CompareTo(other.ToString());
        }
    }
    /// <summary>
    /// A category parsed from text; None counts as null.
    /// </summary>
    internal class HGBCategory : IContent, IComparable, IFormattable
    {
        internal enum HGBCategoryEnum
        {
            None,
            Handelsbuch,
            Liquiditätsbestand,
            Umlaufvermoegen,
            Anlagevermoegen,
            Bewertungseinheiten,
            InternesGeschaeftAktiv,
            SonstigeNonHGBAktiv,
            SonstigeAktiv,
            Kundeneinlagen,
            TermingelderBanken,
            TermingelderInstitutionelleNichtBanken,
            Pfandbriefe,
            Schuldscheindarlehen,
            Foerderdarlehen,
            Inhaberschuldverschreibungen,
            NachrangigeVerbindlichkeiten,
            Eigenkapital,
            InternesGeschaeftPassiv,
            SonstigeNonHGBPassiv,
            SonstigePassiv,
        }

        /// <summary>
        /// Pairs of category and compiled pattern, built once and ordered most specific first;
        /// Parse returns on the first match.
        /// </summary>
        private static readonly List<(HGBCategoryEnum, Pattern.Matcher)> hgbMatcherList;

        static HGBCategory()
        {
            List<(HGBCategoryEnum, string)> list =
                    [
                        (HGBCategoryEnum.None, "*"),

                        (HGBCategoryEnum.None, "INTERN*"),

                        (HGBCategoryEnum.Handelsbuch, "H*B*"),
                        (HGBCategoryEnum.Liquiditätsbestand, "LIQUI*"),
                        (HGBCategoryEnum.Umlaufvermoegen, "U*V*"),
                        (HGBCategoryEnum.Anlagevermoegen, "A*V*"),
                        (HGBCategoryEnum.Bewertungseinheiten, "B*E*"),


                        (HGBCategoryEnum.InternesGeschaeftAktiv, "INTERN*AKT*"),
                        (HGBCategoryEnum.SonstigeNonHGBAktiv, "NONHGB*AKT*"),
                        (HGBCategoryEnum.SonstigeAktiv, "*AKT*"),

                        (HGBCategoryEnum.Kundeneinlagen, "KUNDENE*"),
                        (HGBCategoryEnum.TermingelderBanken, "TERM*BANK*"),
                        (HGBCategoryEnum.TermingelderInstitutionelleNichtBanken, "TERM*INST*"),
                        (HGBCategoryEnum.Pfandbriefe, "COV*"),
                        (HGBCategoryEnum.Pfandbriefe, "PFAND*"),
                        (HGBCategoryEnum.Schuldscheindarlehen, "SSD"),
                        (HGBCategoryEnum.Schuldscheindarlehen, "SCHULDS*"),
                        (HGBCategoryEnum.Schuldscheindarlehen, "NAMENSS*"),
                        (HGBCategoryEnum.Foerderdarlehen, "F*"),
                        (HGBCategoryEnum.Inhaberschuldverschreibungen, "REFI*"),
                        (HGBCategoryEnum.NachrangigeVerbindlichkeiten, "N*R*"),
                        (HGBCategoryEnum.Eigenkapital, "EK*"),
                        (HGBCategoryEnum.Eigenkapital, "EIGEN*"),

                        (HGBCategoryEnum.InternesGeschaeftPassiv, "INTERN*PAS*"),
                        (HGBCategoryEnum.SonstigeNonHGBPassiv, "NONHGB*PAS*"),
                        (HGBCategoryEnum.SonstigePassiv, "*PAS*"),
                    ];

            // Sorts by descending score so patterns with more literal text are tried before
            // broader ones; the catch-all * has the lowest score and is tried last.
            SpanSort.Sort(list, (x, y) => PatternCompareValue(y.Item2).CompareTo(PatternCompareValue(x.Item2)));

            hgbMatcherList = new(list.Count);
            foreach (var x in list)
            {
                hgbMatcherList.Add((x.Item1, Pattern.Compile(x.Item2)));
            }

            // The score is pattern length minus 2 per * and minus 1 per ? or #. Net, each literal
            // counts +1, each * counts -1, and ? or # count 0. For example, INTERN*AKT* scores 7,
            // INTERN* 5, *AKT* 1, A*V* 0 and * -1, so INTERN*AKT* is tried before INTERN*, and
            // *AKT* before A*V*.
            static int PatternCompareValue(string pattern)
            {
                int value = 0;
                foreach (char c in pattern)
                {
                    switch (c)
                    {
                        case '*':
                            value -= 2;
                            break;
                        case '?':
                        case '#':
                            value -= 1;
                            break;
                        default:
                            break;
                    }
                }
                return value + pattern.Length;
            }
        }

        public ContentType ContentType => ContentType.Text;

        public bool IsNull => Value == HGBCategoryEnum.None;

        public object ExpressionValue => valueString;

        internal HGBCategoryEnum Value { get; }
        private readonly string valueString;

        /// <summary>
        /// The enum name must also exist in StaticDataEnum, or Enum.Parse throws ArgumentException;
        /// the display text comes from that key.
        /// </summary>
        private HGBCategory(HGBCategoryEnum value)
        {
            Value = value;
            StaticDataEnum key = Enum.Parse<StaticDataEnum>(value.ToString());
            valueString = key.ToKey().ToString();
        }
        public override string ToString() => valueString;

        public string ToString(string? format, IFormatProvider? formatProvider) => valueString;

        public object ExcelValue()
        {
            return valueString;
        }

        public double? ToDouble()
        {
            return null;
        }

        /// <summary>
        /// Follows the same ordering rules as HGBAktivPassiv.CompareTo: null gives -1, the same
        /// type compares by enum order, anything else by string.
        /// </summary>
        public int CompareTo(object? other)
        {
            if (other == null)
            {
                return -1;
            }
            HGBCategory? hgbCat = other as HGBCategory;
            if (hgbCat != null)
            {
                return Value.CompareTo(hgbCat.Value);
            }
            return valueString.CompareTo(other.ToString());
        }

        /// <summary>
        /// The input is cleaned with DeepTrim and upper-cased to meet the upper-case patterns
        /// whatever its case; empty input or no match gives None.
        /// </summary>
        public static HGBCategory Parse(string s)
        {
            s = Tools.DeepTrim(s).ToUpperInvariant();
            if (!string.IsNullOrEmpty(s))
            {
                foreach ((HGBCategoryEnum, Matcher) p in hgbMatcherList)
                {
                    if (p.Item2(s))
                    {
                        return new HGBCategory(p.Item1);
                    }
                }
            }
            return new HGBCategory(HGBCategoryEnum.None);
        }
    }
}
