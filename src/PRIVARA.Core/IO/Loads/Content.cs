/*
 * Turns raw database values into typed IContent objects and defines several content classes:
 * booleans, ints, longs, doubles, date-times, limit results, numeric blobs and hierarchical text.
 * The one-argument Create picks a class from the value's runtime type alone. The two-argument
 * Create converts to a requested ContentType, parsing the value's string form when no direct cast
 * applies, and returns null when it cannot. Each content class reports its ContentType, a value
 * for expressions, a value for Excel, a nullable double and its own null state. Most of them
 * compare with their own kind, numeric kinds compare across types, and other contents are ordered
 * by ContentType. LimitContentAggregator folds many LimitText values into the single worst result
 * of a group.
 */
using System;
using PRIVARA.Databases;

namespace PRIVARA.Core
{
    internal static class ContentFactory
    {
        /// <summary>
        /// Create an IContent from a database field.
        /// This is used in ExecuteReader to create a content structure out of a database query.
        /// Conversion to content type must not be performed here.
        /// The different objects are treated by specific handlers.
        /// </summary>
        /// <returns>null if the content cannot be created. The calling function should log an error</returns>
        internal static IContent Create(object obj)
        {
            // An existing IContent is returned before any other type test, so an already-built
            // content passes straight through.
            if(obj is IContent)
                return (IContent)obj;

            // A database NULL arrives as DBNull and yields no content, the same as an unsupported
            // type.
            if(obj is DBNull)
                return null;

            // Booleans reuse the two shared instances instead of allocating one per row.
            if(obj is bool)
            {
                bool b = (bool)obj;
                return b ? ContentBoolean.TRUE : ContentBoolean.FALSE;
            }

            if(obj is int)
                return new ContentInt((int)obj);

            if(obj is long)
                return new ContentLong((long)obj);

            if(obj is double)
                return new ContentDouble((double)obj);

            if(obj is string)
                return UniqueString.New((string)obj);

            if(obj is DateTime)
                return new ContentDateTime((DateTime)obj);

            // The array is stored by reference in the blob, so later changes to it show through
            // the content.
            if(obj is double[])
                return new ContentBlob((double[])obj);

            // Every other runtime type, such as float, decimal, short, byte or a null reference,
            // ends here with null.
            return null;
        }

        /// <summary>
        /// Converts obj to the content of contentType. Returns null for a null obj or a value that
        /// cannot be converted, and throws SwitchException for a ContentType with no case.
        /// </summary>
        internal static IContent Create(object obj, ContentType contentType)
        {
            if(obj == null)
                return null;

            // An IContent is returned whatever contentType asks for, so a ContentInt requested as
            // Date stays a ContentInt. A content whose IsNull is true becomes a null reference.
            if(obj is IContent)
            {
                IContent content = (IContent)obj;

                return content.IsNull ? null : content;
            }

            switch(contentType)
            {
                // Numbers map to TRUE when nonzero, so 2.5 gives TRUE and 0L gives FALSE. Any
                // other value goes to Parser.ParseBool on its text, and an unparsed text gives
                // null.
                case ContentType.Boolean:
                    {
                        bool b;

                        if(obj is bool)
                            b = (bool)obj;
                        else if(obj is int)
                            b = ((int)obj) != 0;
                        else if(obj is long)
                            b = ((long)obj) != 0;
                        else if(obj is double)
                            b = ((double)obj) != 0;
                        else
                        {
                            bool? parsedBool = Parser.ParseBool(obj.ToString());
                            return parsedBool.HasValue ? parsedBool.Value ? ContentBoolean.TRUE : ContentBoolean.FALSE : (IContent)null;
                        }

                        return b ? ContentBoolean.TRUE : ContentBoolean.FALSE;
                    }

                case ContentType.Int:
                    {
                        // Only a boxed int is taken directly. A long or a double goes through its
                        // text, so 3.0 prints as "3" and becomes 3, while 2.5 or a long beyond int
                        // range fails to parse and gives null.
                        if(obj is int)
                            return new ContentInt((int)obj);

                        int i;

                        if(int.TryParse(obj.ToString(), out i))
                            return new ContentInt(i);

                        return null;
                    }

                // Both types produce a ContentLong, whose ContentType always reports Hash, even
                // when AutoIndex was requested.
                case ContentType.AutoIndex:
                case ContentType.Hash:
                    {
                        long l;

                        if(obj is int)
                            l = (int)obj;
                        else if(obj is long)
                            l = (long)obj;
                        else
                        {
                            if(long.TryParse(obj.ToString(), out l))
                                return new ContentLong(l);

                            return null;
                        }

                        return new ContentLong(l);
                    }

                case ContentType.Double:
                    double x;

                    // Double, float, int and long are widened directly. A double NaN is kept and
                    // gives a ContentDouble whose IsNull is true, not a null reference.
                    if(obj is double)
                        x = (double)obj;
                    else if(obj is float)
                        x = (double)(float)obj;
                    else if(obj is int)
                        x = (double)(int)obj;
                    else if(obj is long)
                        x = (double)(long)obj;
					else
					{
						// ParseDouble signals failure with NaN, which is turned into a null result
						// below.
						x = Parser.ParseDouble(obj.ToString(), true, true);

						if(!double.IsNaN(x))
							return new ContentDouble(x);

						return null;
					}

                    return new ContentDouble(x);

                case ContentType.Date:
                    {
                        Date d;

                        // Int and double are passed to the Date(int) constructor; a double is
                        // truncated first, so 45000.75 becomes 45000. A long goes through
                        // Convert.ToInt32, which throws OverflowException outside the int range.
                        if(obj is Date)
                            d = (Date)obj;
                        else if(obj is DateTime)
                            d = new Date((DateTime)obj);
                        else if(obj is int)
                            d = new Date((int)obj);
                        else if(obj is long)
                            d = new Date(Convert.ToInt32((long)obj));
                        else if(obj is double)
                            d = new Date((int)(double)obj);
                        else
                        {
                            // Parsed text whose Date IsNull is true is reported as null.
                            d = Parser.ParseDate(obj.ToString());

                            if(!d.IsNull)
                                return d;

                            return null;
                        }

                        return d;
                    }

                case ContentType.DateTime:
                    {
                        DateTime dt;

                        if(obj is DateTime)
                            dt = (DateTime)obj;
                        else if(obj is double)
                            dt = DateTime.FromOADate((double)obj);
                        else
                        {
                            // Every other value, ints included, is parsed from its text with
                            // DateTime.TryParse under the current culture.
                            if(DateTime.TryParse(obj.ToString(), out dt))
                                return new ContentDateTime(dt);

                            return null;
                        }

                        return new ContentDateTime(dt);
                    }

                // Text and XML both become a UniqueString built from the value's text.
                case ContentType.Text:
                case ContentType.XML:
					return UniqueString.New(obj.ToString());

                case ContentType.TreeText:
					// The one-argument constructor leaves level and sortRank at -1.
					return new TreeText(obj.ToString());

                case ContentType.LimitText:
                    // The result is LimitResultEnum.Null, so the new content reports IsNull as
                    // true even though it carries the text.
                    return new LimitText(LimitResultEnum.Null, obj.ToString(), null, System.Drawing.Color.Empty);

                case ContentType.Tenor:
                    {
                        if(obj is Tenor)
                            return (Tenor)obj;

                        // A value that is not already a Tenor is parsed from its text, and an
                        // unparsed tenor gives null.
                        Tenor tenor = Tenor.Parse(obj.ToString());

                        if(!tenor.IsNull)
                            return tenor;

                        return null;
                    }

                case ContentType.Rating:
                    {
                        Rating r;

                        // Byte is used directly. Int and double are narrowed with plain casts,
                        // while long uses Convert.ToByte, which throws OverflowException outside 0
                        // to 255.
                        if(obj is Rating)
                            r = (Rating)obj;
                        else if(obj is byte)
                            r = new Rating((byte)obj);
                        else if(obj is int)
                            r = new Rating((byte)(int)obj);
                        else if(obj is long)
                            r = new Rating(Convert.ToByte((long)obj));
                        else if(obj is double)
                            r = new Rating((byte)(double)obj);
                        else
                        {
                            // Any other value is handed to the Rating string constructor, and a
                            // rating whose IsNull is true gives null.
                            r = new Rating(obj.ToString());

                            if(!r.IsNull)
                                return r;

                            return null;
                        }

                        return r;
                    }

                case ContentType.Dictionary:
                	{
                		// This case never returns null: any value that is not a
                		// DrillDownDictionary goes to the parsing constructor as text.
                		DrillDownDictionary drillDownDictionary = obj as DrillDownDictionary;
                		
                		if (drillDownDictionary != null)
                			return new DrillDownDictionary(drillDownDictionary); //copy

                		return new DrillDownDictionary(obj.ToString()); //parse	
                	}
                    
               	case ContentType.Blob:
					// Only a double array is accepted. Text is not parsed into a blob, so any
					// other value gives null.
					double[] doubles = obj as double[];
					
					if (doubles != null)
                        return new ContentBlob (doubles);
										
                    return null;
                  
                default:
                    // A ContentType without a case above lands here, so each new enum member needs
                    // its own case.
                    throw new SwitchException(typeof(ContentType), contentType.ToString());
            }
        }
    }

    /// <summary>
    /// The constructor is private and only TRUE and FALSE are ever created. Every boolean content
    /// is therefore one of these two objects.
    /// </summary>
    internal class ContentBoolean : IContent, IComparable, IFormattable
    {
        public static readonly ContentBoolean FALSE = new ContentBoolean(false);
        public static readonly ContentBoolean TRUE = new ContentBoolean(true);

        public ContentType ContentType
        {
            get { return ContentType.Boolean; }
        }

        public object ExpressionValue
        {
            get { return this.Value; }
        }

        public bool IsNull
        {
            get { return false; }
        }

        public bool Value
        {
            get;
            private set;
        }

        private ContentBoolean(bool b)
        {
            this.Value = b;
        }

        public object ExcelValue()
        {
            return Value;
        }

        public double? ToDouble()
        {
            return this.Value ? 1 : 0;
        }

        public override string ToString()
        {
            return this.Value.ToString();
        }

        /// <summary>
        /// The format and provider are ignored, so the result is always the bool's own text.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return this.Value.ToString();
        }

        /// <summary>
        /// The sign is negated, so TRUE sorts before FALSE: TRUE.CompareTo(FALSE) is
        /// -(true.CompareTo(false)) = -1. Other contents are ordered by ContentType. A null
        /// reference sorts after this value, and any non-content throws ArgumentException.
        /// </summary>
        public int CompareTo(object other)
        {
            ContentBoolean thisBoolean = other as ContentBoolean;
            if(!ReferenceEquals(thisBoolean, null))
                return -this.Value.CompareTo(thisBoolean.Value);

            var content = other as IContent;

            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        /// <summary>
        /// Only another ContentBoolean with the same Value is equal; a bool or another content type
        /// never is.
        /// </summary>
        public override bool Equals(object obj)
        {
            var thisBoolean = obj as ContentBoolean;

            return !ReferenceEquals(thisBoolean, null) && this.Value == thisBoolean.Value;
        }

        public static bool operator ==(ContentBoolean a, ContentBoolean b)
        {
            if(ReferenceEquals(a, b))
                return true;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Value == b.Value;
        }

        public static bool operator !=(ContentBoolean a, ContentBoolean b)
        {
            if(ReferenceEquals(a, b))
                return false;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return true;

            return a.Value != b.Value;
        }
    }

    /// <summary>
    /// Holds an int whose Value can be changed after construction. Its hash code follows Value.
    /// </summary>
    internal class ContentInt : IContent, IComparable, IFormattable
    {
        public ContentType ContentType
        {
            get { return ContentType.Int; }
        }

        public object ExpressionValue
        {
            // Expressions receive the value widened to double, so 5 is seen as 5.0.
            get { return (double)this.Value; }
        }

        public int Value
        {
            get;
            set;
        }

        public bool IsNull
        {
            get { return false; }
        }

        public ContentInt(int i)
        {
            this.Value = i;
        }

		public object ExcelValue()
		{
			return Value;
		}

		public double? ToDouble()
        {
            return Value;
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return this.Value.ToString(format, formatProvider);
        }

        /// <summary>
        /// A long is compared after widening this value to long, and a double after widening to
        /// double, so ContentInt(3) against ContentDouble(2.5) gives 1. Other contents fall back to
        /// ContentType order.
        /// </summary>
        public int CompareTo(object other)
        {
            ContentInt thisContentInt = other as ContentInt;
            if(!ReferenceEquals(thisContentInt, null))
                return this.Value.CompareTo(thisContentInt.Value);

            ContentLong thisContentLong = other as ContentLong;
            if(!ReferenceEquals(thisContentLong, null))
                return ((long)this.Value).CompareTo(thisContentLong.Value);

            ContentDouble thisContentDouble = other as ContentDouble;
            if(!ReferenceEquals(thisContentDouble, null))
                return ((double)this.Value).CompareTo(thisContentDouble.Value);

            var content = other as IContent;
            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var thisContentInt = obj as ContentInt;

            return !ReferenceEquals(thisContentInt, null) && this.Value == thisContentInt.Value;
        }

        public static bool operator ==(ContentInt a, ContentInt b)
        {
            if(ReferenceEquals(a, b))
                return true;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Value == b.Value;
        }

        public static bool operator !=(ContentInt a, ContentInt b)
        {
            if(ReferenceEquals(a, b))
                return false;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return true;

            return a.Value != b.Value;
        }
    }

    /// <summary>
    /// Holds a long that reports the Hash content type and shows itself in hexadecimal.
    /// </summary>
    internal class ContentLong : IContent, IComparable, IFormattable
    {
        public ContentType ContentType
        {
            get { return ContentType.Hash; }
        }

        public object ExpressionValue
        {
            // Widening to double loses precision above 2^53, so very large values reach
            // expressions rounded.
            get { return (double)this.Value; }
        }

        public long Value
        {
            get;
            set;
        }

        public bool IsNull
        {
            get { return false; }
        }

        public ContentLong(long l)
        {
            this.Value = l;
        }

		public object ExcelValue()
		{
			// Excel and ToString show uppercase hexadecimal without a prefix, so 255 becomes "FF"
			// and -1 becomes "FFFFFFFFFFFFFFFF".
			return Value.ToString("X");
		}

		public double? ToDouble()
        {
            return this.Value;
        }

        public override string ToString()
        {
            return this.Value.ToString("X");
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Unlike ToString(), this overload uses the caller's format, so it is decimal unless
            // "X" is passed.
            return this.Value.ToString(format, formatProvider);
        }

        public int CompareTo(object other)
        {
            ContentLong thisContentLong = other as ContentLong;
            if(!ReferenceEquals(thisContentLong, null))
                return this.Value.CompareTo(thisContentLong.Value);

            // The int is widened implicitly to long before comparing.
            ContentInt thisContentInt = other as ContentInt;
            if(!ReferenceEquals(thisContentInt, null))
                return this.Value.CompareTo(thisContentInt.Value);

            ContentDouble thisContentDouble = other as ContentDouble;
            if(!ReferenceEquals(thisContentDouble, null))
                return ((double)this.Value).CompareTo(thisContentDouble.Value);

            var content = other as IContent;
            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var thisContentLong = obj as ContentLong;

            return !ReferenceEquals(thisContentLong, null) && this.Value == thisContentLong.Value;
        }

        public static bool operator ==(ContentLong a, ContentLong b)
        {
            if(ReferenceEquals(a, b))
                return true;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Value == b.Value;
        }

        public static bool operator !=(ContentLong a, ContentLong b)
        {
            if(ReferenceEquals(a, b))
                return false;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return true;

            return a.Value != b.Value;
        }
    }

    /// <summary>
    /// Holds a double where NaN stands for "no value": Empty is NaN and IsNull tests for it.
    /// </summary>
    internal class ContentDouble : IContent, IComparable, IFormattable
    {
        public static double Empty
        {
            get { return double.NaN; }
        }

        public object ExpressionValue
        {
            get { return this.Value; }
        }

        public double Value
        {
            get;
            set;
        }

        public bool IsNull
        {
            get { return double.IsNaN(this.Value); }
        }

        public ContentType ContentType
        {
            get { return ContentType.Double; }
        }

        public ContentDouble()
        {
            this.Value = Empty;
        }

        public ContentDouble(double x)
        {
            // A negative zero compares equal to 0, so it is stored as positive zero.
            this.Value = (x == 0) ? 0 : x;
        }

		public object ExcelValue()
		{
			if(IsNull)
				return null;

			return Value;
		}

		public double? ToDouble()
        {
            if(this.IsNull)
                return null;

            return this.Value;
        }

        public override string ToString()
        {
            if(this.IsNull)
                return null;

            return this.Value.ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            if(this.IsNull)
                return null;

            return this.Value.ToString(format, formatProvider);
        }

        /// <summary>
        /// Formats with the invariant culture and then swaps the '.' for the given separator. With
        /// ',' the value 1234.5 becomes "1234,5"; no group separators are ever written.
        /// </summary>
        public string ToString(char decimalSepatator)
        {
            if(this.IsNull)
                return null;

            if(decimalSepatator == '.')
                return this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);

            return this.Value.ToString(System.Globalization.CultureInfo.InvariantCulture).Replace('.', decimalSepatator);
        }

        /// <summary>
        /// Numeric contents are compared on their double value. double.CompareTo places NaN below
        /// every number, so a null ContentDouble sorts first here, while ContentSorter moves nulls
        /// last before calling this.
        /// </summary>
        public int CompareTo(object other)
        {
            ContentDouble thisContentDouble = other as ContentDouble;
            if(!ReferenceEquals(thisContentDouble, null))
                return this.Value.CompareTo(thisContentDouble.Value);

            ContentLong thisContentLong = other as ContentLong;
            if(!ReferenceEquals(thisContentLong, null))
                return this.Value.CompareTo(thisContentLong.Value);

            ContentInt thisContentInt = other as ContentInt;
            if(!ReferenceEquals(thisContentInt, null))
                return this.Value.CompareTo(thisContentInt.Value);

            var content = other as IContent;
            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            // A null reference counts as equal to a NaN-valued instance.
            if(obj == null && this.IsNull)
                return true;

            var thisContentDouble = obj as ContentDouble;

            return !ReferenceEquals(thisContentDouble, null) && this.Value == thisContentDouble.Value;
        }

        /// <summary>
        /// A null reference and a NaN value are both treated as null, so two of them are equal and
        /// null never equals a number.
        /// </summary>
        public static bool operator ==(ContentDouble a, ContentDouble b)
        {
            bool isNullA = ReferenceEquals(a, null) || a.IsNull;
            bool isNullB = ReferenceEquals(b, null) || b.IsNull;

            if(isNullA ^ isNullB)
                return false;

            if(isNullA)
                return true;

            return a.Value == b.Value;
        }

        public static bool operator !=(ContentDouble a, ContentDouble b)
        {
            bool isNullA = ReferenceEquals(a, null) || a.IsNull;
            bool isNullB = ReferenceEquals(b, null) || b.IsNull;

            if(isNullA ^ isNullB)
                return true;

            if(isNullA)
                return false;

            return a.Value != b.Value;
        }
    }

    internal class ContentDateTime : IContent, IComparable, IFormattable
    {
        public ContentType ContentType
        {
            get { return ContentType.DateTime; }
        }

        public object ExpressionValue
        {
            get { return this.Value.ToOADate(); }
        }

        public DateTime Value
        {
            get;
            set;
        }

        public bool IsNull
        {
            get { return false; }
        }

        public ContentDateTime(DateTime dt)
        {
            this.Value = dt;
        }

        public ContentDateTime(double x)
        {
            this.Value = DateTime.FromOADate(x);
        }

		public object ExcelValue()
		{
			return Value.ToOADate();
		}

		public double? ToDouble()
        {
            return this.Value.ToOADate();
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return this.Value.ToString(format, formatProvider);
        }

        /// <summary>
        /// Against another ContentDateTime the sign is negated, so the later date-time comes first.
        /// A Date is converted with ToDateTime and compared directly. Other contents are ordered by
        /// ContentType.
        /// </summary>
        public int CompareTo(object other)
        {
            ContentDateTime thisContentDateTime = other as ContentDateTime;
            if(!ReferenceEquals(thisContentDateTime, null))
                return -this.Value.CompareTo(thisContentDateTime.Value);

            if(other is Date)
            {
                Date thisDate = (Date)other;

                return this.Value.CompareTo(thisDate.ToDateTime());
            }

            var content = other as IContent;
            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        public override int GetHashCode()
        {
            return this.Value.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            var thisContentDateTime = obj as ContentDateTime;

            return !ReferenceEquals(thisContentDateTime, null) && this.Value == thisContentDateTime.Value;
        }

        public static bool operator ==(ContentDateTime a, ContentDateTime b)
        {
            if(ReferenceEquals(a, b))
                return true;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return false;

            return a.Value == b.Value;
        }

        public static bool operator !=(ContentDateTime a, ContentDateTime b)
        {
            if(ReferenceEquals(a, b))
                return false;

            if(ReferenceEquals(a, null) || ReferenceEquals(b, null))
                return true;

            return a.Value != b.Value;
        }
    }

    /// <summary>
    /// Pairs a text with a limit result, an icon and a colour. IsNull depends only on the result,
    /// not on the text.
    /// </summary>
    internal class LimitText : IContent, IComparable, IFormattable
    {
        internal readonly string Text;
        internal readonly LimitResultEnum LimitResult;
        internal readonly System.Drawing.Bitmap Icon;
        internal readonly System.Drawing.Color Color;

        public ContentType ContentType
        {
			get{ return ContentType.LimitText; }
		}

        public object ExpressionValue
        {
            get { return (this.LimitResult == LimitResultEnum.Null) ? null : Text; }
        }

        public bool IsNull
        {
            get { return this.LimitResult == LimitResultEnum.Null; }
        }

        public LimitText(LimitResultEnum limitResult, string text, System.Drawing.Bitmap icon, System.Drawing.Color color)
        {
            this.LimitResult = limitResult;
            this.Text = text;
			this.Color = color;
            this.Icon = icon;
        }

        /// <summary>
        /// Excel gets the text prefixed with a localised label for the result. For Warning the icon
        /// must be set because its Tag is read, and a Tag of "OK" labels the warning as OK.
        /// </summary>
        public object ExcelValue()
        {
			switch(LimitResult)
			{
				case LimitResultEnum.Null:
					return Text;
				case LimitResultEnum.OK:
					return Properties.PRIVARARes.OK + ": " + Text;
				case LimitResultEnum.Warning:
					return (object.Equals(Icon.Tag, "OK")) ? Properties.PRIVARARes.OK + ": " + Text : Properties.PRIVARARes.Warning + ": " + Text;
				case LimitResultEnum.Error:
					return Properties.PRIVARARes.Error + ": " + Text;
			}

			throw new SwitchException(typeof(LimitResultEnum), LimitResult.ToString());
		}

        public double? ToDouble()
        {
            if(this.LimitResult == LimitResultEnum.Null)
                return null;

            // The enum's numeric value, so the result level can be used as a number.
            return (double)this.LimitResult;
		}

        /// <summary>
        /// A non-empty text always wins. Otherwise the localised label for the result is used, and
        /// a Null result gives null.
        /// </summary>
        public override string ToString()
        {
			if(!string.IsNullOrEmpty(Text))
				return Text;

			switch(LimitResult)
			{
				case LimitResultEnum.Null:
					return null;
				case LimitResultEnum.OK:
					return Properties.PRIVARARes.OK;
				case LimitResultEnum.Warning:
					return Properties.PRIVARARes.Warning;
				case LimitResultEnum.Error:
					return Properties.PRIVARARes.Error;
			}

			throw new SwitchException(typeof(LimitResultEnum), LimitResult.ToString());
		}

        /// <summary>
        /// Returns the raw text whatever the format, even when it is empty or null.
        /// </summary>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            return Text;
        }

        public virtual int CompareTo(object other)
        {
            LimitText thisLimitText = other as LimitText;
            if(!ReferenceEquals(thisLimitText, null))
				return this.LimitResult.CompareTo(thisLimitText.LimitResult);//Here the limit results are sorted from better to worse

            UniqueString thisUniqueString = other as UniqueString;
            // Against a UniqueString only the text matters, compared without case in the invariant
            // culture.
            if(!ReferenceEquals(thisUniqueString, null))
				return String.Compare(Text, thisUniqueString.ToString(), StringComparison.InvariantCultureIgnoreCase);

            var content = other as IContent;
            if(content != null)
                return this.ContentType.CompareTo(content.ContentType);

            if(other == null)
            {
                if(!this.IsNull)
                    return -1;

                return 0;
            }

            throw new ArgumentException("Comparison failed for (" + GetType().FullName + " compareTo " + other.GetType().FullName);
        }

        /// <summary>
        /// Hashing, Equals and both operators use LimitResult alone. Two limit texts with different
        /// texts but the same result are equal.
        /// </summary>
        public override int GetHashCode()
        {
            return this.LimitResult.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if(obj == null && this.IsNull)
                return true;

            var thisLimitText = obj as LimitText;

            return !ReferenceEquals(thisLimitText, null) && this.LimitResult == thisLimitText.LimitResult;
        }

        //Comparison operations purposely omit limit error, wich is not an Enumeration element
        public static bool operator ==(LimitText a, LimitText b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && !ReferenceEquals(b, null) && a.LimitResult == b.LimitResult);
        }

        public static bool operator !=(LimitText a, LimitText b)
        {
            return !ReferenceEquals(a, b) && (ReferenceEquals(a, null) || ReferenceEquals(b, null) || a.LimitResult != b.LimitResult);
        }
    }

    /// <summary>
    /// Aggregates LimitGroup cell contents into the GroupResults
    /// </summary>
    internal class LimitContentAggregator
    {
        /// <summary>
        /// Holds the merge state: 0 means nothing has been added at the current level, 1 means all
        /// texts seen so far agree, and 2 means they differ.
        /// </summary>
        int status;
        string text;
        LimitResultEnum limitResult;
        System.Drawing.Color color;
        System.Drawing.Bitmap icon;

        internal LimitContentAggregator()
		{
			Clear();
		}

        internal void Clear()
		{
			status = 0;
			text = string.Empty;
			limitResult = LimitResultEnum.Null;
			color = System.Drawing.Color.Empty;
			icon = null;
		}

        /// <summary>
        /// A result greater than the current one clears everything and restarts from it, while a
        /// lesser one is ignored. For example, adding OK "a", then Warning "b", then Warning "c"
        /// ends at Warning with status 2. The icon and colour come from the first content added at
        /// the final level.
        /// </summary>
        internal void Add(LimitText content)
        {
            if(ReferenceEquals(content, null))
                return;

            if(content.LimitResult > limitResult)
                Clear();
            else if(content.LimitResult < limitResult)
                return; // only the worst result counts

            switch(status)
            {
                case 0:
                    status = 1;
                    this.text = content.Text;
                    this.limitResult = content.LimitResult;
                    this.color = content.Color;
                    this.icon = content.Icon;
                    break;

                case 1:
                    // An empty text is replaced by the first later non-empty text. Two different
                    // non-empty texts move the state to 2, where it stays until a worse result
                    // clears it.
                    if(string.IsNullOrEmpty(this.text))
                    {
                        this.text = content.Text;
                    }
                    else if(!string.IsNullOrEmpty(content.Text) && this.text != content.Text)
                        status = 2;

                    break;
            }
        }

        /// <summary>
        /// Builds the LimitText for the group. With status 0 the result is the current level with
        /// empty text, and right after Clear that level is Null.
        /// </summary>
        internal LimitText GetResult()
        {
            switch(status)
            {
                case 0: return new LimitText(limitResult, string.Empty, icon, color);
                case 1: return new LimitText(limitResult, text, icon, color);
                // A single space is non-empty, so ToString on the result shows a blank instead of
                // the localised result label.
                case 2: return new LimitText(limitResult, " ", icon, color);
            }

			throw new ArgumentOutOfRangeException("staus must be in [0...2]");
		}
    }

	/// <summary>
	/// Wraps a double array held by reference. A null or empty array counts as null.
	/// </summary>
	internal class ContentBlob: IContent, IComparable, IFormattable
	{
		public double[] Value
		{
			get;
			set;
		}

		public ContentType ContentType
		{
			get { return ContentType.Blob; }
		}

		public object ExpressionValue
		{
			get { return Value; }
		}

		public bool IsNull
		{
			get { return Value == null || Value.Length == 0; }
		}

		public ContentBlob(double[] a)
		{
            Value = a;
		}

        /// <summary>
        /// Excel receives the array object itself, not a copy or a text.
        /// </summary>
        public object ExcelValue()
        {
            return Value;
        }

        public double? ToDouble()
        {
            return null;
        }

        public override string ToString()
        {
            return null;
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return null;
        }

        /// <summary>
        /// Always returns 0, so blobs have no order against any value.
        /// </summary>
        public int CompareTo(object other)
        { 
            return 0;
        }

        /// <summary>
        /// Only the first element feeds the hash, so arrays that start alike collide, but Equals
        /// still checks every element.
        /// </summary>
        public override int GetHashCode()
        {
            if (IsNull)
                return 0;

            return Value[0].GetHashCode();
        }

        /// <summary>
        /// A null reference equals a null blob, and two null blobs are equal. Otherwise both arrays
        /// must match element by element.
        /// </summary>
        public override bool Equals(object obj)
        {
            if(obj == null)
                return IsNull;

            ContentBlob thisContentBlob = obj as ContentBlob;
            if (thisContentBlob != null)
            {
                if (IsNull && thisContentBlob.IsNull)
                    return true;

                if (IsNull || thisContentBlob.IsNull)
                    return false;

                return new ReadOnlySpan<double>(Value).SequenceEqual(thisContentBlob.Value);
            }

            return false;
        }

		/// <summary>
		/// Requires both blobs to be non-null with the same length and every element equal under
		/// ==.
		/// </summary>
		public static bool operator ==(ContentBlob a, ContentBlob b)
		{
			if(ReferenceEquals(a, b))
				return true;

            if(ReferenceEquals(a, null) || a.IsNull)
                return false;

			if(ReferenceEquals(b, null) || b.IsNull)
                return false;

			if(a.Value.Length != b.Value.Length)
				return false;

			for(int i = 0; i < a.Value.Length; i++)
				if(a.Value[i] != b.Value[i])
					return false;

			return true;
		}

		public static bool operator !=(ContentBlob a, ContentBlob b)
		{
            if (ReferenceEquals(a, b))
                return false;

            if (ReferenceEquals(a, null) || a.IsNull)
                return true;

            if (ReferenceEquals(b, null) || b.IsNull)
                return true;

            if (a.Value.Length != b.Value.Length)
                return true;

            for (int i = 0; i < a.Value.Length; i++)
                if (a.Value[i] != b.Value[i])
                    return true;

            return false;
        }
	}

    /// <summary>
    /// TreeText: hierarchical string 
	/// Examples: 
	/// Level|CompoundSortRank|UniqueString
	/// 0|0.01|C Vanilla 
	/// 1|0.01.01|F2014
	/// 1|0.01.02|λ1.5(64)
	/// 1|0.01.03|Portes
	/// 1|0.01.04|Refi CIB
	/// 2|0.01.02.01|1 month
	/// 2|0.01.02.07|2 months
    /// </summary>
    internal class TreeText : IContent, IComparable, IFormattable
    {
        private readonly UniqueString uniqueString;
        private readonly int level; //max level is 32 for a tenor format Y,M,W,D,H,m,s levels is from 0 to 6 use no value: -1
        /// <summary>
        /// Defaults to -1 when no rank is given.
        /// </summary>
        private readonly int sortRank;

        public ContentType ContentType
        {
            get { return ContentType.TreeText; }
        }

        public object ExpressionValue
        {
            get { return this.uniqueString.ExpressionValue; }
        }

        public bool IsNull
        {
            // A null inner string or a UniqueString whose IsNull is true makes the whole tree text
            // null.
            get { return ReferenceEquals(this.uniqueString, null) || this.uniqueString.IsNull; }
        }

        internal int Level
        {
            get { return level; }
        }

		internal TreeText(string s)
		{
			uniqueString = UniqueString.New(s);
			level = -1;
			sortRank = -1;
		}

		internal TreeText(string s, int level)
		{
            this.uniqueString = UniqueString.New(s);
			this.level = level;
            sortRank = -1;
		}

        internal TreeText(string s, int level, int sortRank)
        {
            this.uniqueString = UniqueString.New(s);
            this.level = level;
            this.sortRank = sortRank;
        }

        public override string ToString()
        {
            return this.uniqueString?.ToString(); //return a tree structure ('|' separated) ans not level separated by TABs
        }

        public string ToString(string format, IFormatProvider formatProvider)
        {
            return this.uniqueString.ToString();
        }

        public override int GetHashCode()
        {
            return this.uniqueString.GetHashCode();
        }

        /// <summary>
        /// A null argument matches only a null tree text. Otherwise the inner strings are compared
        /// with the UniqueString == operator.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return IsNull;

            if(this.IsNull)
               return false;

            var thisTreeText = obj as TreeText;

            return thisTreeText != null && this.uniqueString == thisTreeText.uniqueString;
        }

		public object ExcelValue()
		{
            return uniqueString?.ExcelValue();
		}

		public double? ToDouble()
        {
            return null;
        }

        /// <summary>
        /// Orders by sortRank first and by text only on a tie. Ranks 3 and 5 give -1 whatever the
        /// texts, and an unranked entry (-1) sorts before every ranked one. A null argument sorts
        /// after this value, and non-TreeText values are compared by the inner string.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (ReferenceEquals(this,obj)) return 0;

            if (obj == null) return -1;

            if (obj is TreeText other)
            {
                if (this.sortRank < other.sortRank) return -1;
                if (this.sortRank > other.sortRank) return 1;
                return this.uniqueString.CompareTo(other.uniqueString);
            }

            return this.uniqueString.CompareTo(obj);
        }

        /// <summary>
        /// Has no null or same-reference check, so other must not be null. Otherwise it orders the
        /// same way as the object overload.
        /// </summary>
        public int CompareTo(TreeText other)
        {
            if (this.sortRank < other.sortRank) return -1;
            if (this.sortRank > other.sortRank) return 1;

            return this.uniqueString.CompareTo(other.uniqueString);
        }
    }
}
