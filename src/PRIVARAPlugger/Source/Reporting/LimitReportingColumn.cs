/*
 * Sorts each data line into not checked, OK, warning or error by evaluating a chain of
 * expressions, then rolls those results up the report tree. CheckLine decides one line: it tries
 * the optional CheckIf gate first, then the OK condition, then the warnings in list order, and
 * falls back to the Error entry or a built-in error. CalculateDataField stores one result per line
 * at DataIndex. Aggregate reads those stored results for a node's line range and writes the
 * combined value at NodeIndex, and AggregateByParent afterwards merges each parent's value with
 * its children's. The nested CheckIf, OK, Warning and Error types each hold text, color and icon,
 * are read from and written to XML elements of the same name, and define the value equality that
 * the column's Equals and GetHashCode build on.
 */
using System.Xml;
using System.Drawing;
using PRIVARA.Core;
using PRIVARA.Databases;
using PRIVARA.Properties;
using PRIVARA.PRIVARAForms;

namespace PRIVARA.Reporting
{
    /// <summary>
    /// Implements IAggregateByParent so that a parent node can merge the results of its children,
    /// which are already aggregated, in a second pass.
    /// </summary>
    internal class LimitReportingColumn : ReportingColumn, IAggregateByParent
    {
        /// <summary>
        /// Optional gate. When it evaluates to false for a line, the line gets a Null result and no
        /// other condition is tried; null here means every line passes the gate.
        /// </summary>
        internal CheckIf? checkIf;
        /// <summary>
        /// Warning conditions in evaluation order. The first one that yields true decides the
        /// result, so this order matters and is kept through cloning, XML and equality.
        /// </summary>
        internal readonly List<Warning> warningList;
        /// <summary>
        /// Condition tested after the gate. FromXML requires an OK element, so after loading this
        /// is set, though the clone constructor carries over whatever the source holds.
        /// </summary>
        internal OK? ok;
        /// <summary>
        /// Null means CheckLine falls back to the resource error text and the Error icon.
        /// </summary>
        internal Error? error;

        internal override ColumnType ColumnType => ColumnType.LimitColumn;
        internal override bool IsSuitableForDrilldown => false;
        internal override ContentType ContentType => ContentType.LimitText;

        internal LimitReportingColumn()
            : base()
        {
            checkIf = null;
            // A new column starts with a default OK entry whose expression is the literal NULL,
            // with no warnings, no gate and no custom error.
            ok = new OK(PRIVARARes.OK, Color.Empty, PRIVARAForms.Icon.Get("OK"), new Expression("NULL"));
            warningList = [];
            error = null;
        }

        internal LimitReportingColumn(LimitReportingColumn columnToClone)
            : base(columnToClone)
        {
            // The list is readonly, so it is created here and filled with copies instead of being
            // shared with the source column.
            warningList = [];

            // Each part is rebuilt through its copy constructor. The copied OK and Error entries
            // still refer to the same Bitmap icons as the source.
            checkIf = columnToClone.checkIf is not null ? new CheckIf(columnToClone.checkIf) : null;
            ok = columnToClone.ok is not null ? new OK(columnToClone.ok) : null;
            error = columnToClone.error is not null ? new Error(columnToClone.error) : null;

            foreach (var w in columnToClone.warningList)
            {
                warningList.Add(new(w));
            }
        }

        public override bool Equals(object? obj)
        {
            // Because obj is typed as object, this is a reference check, a shortcut for comparing
            // the column with itself.
            if (this == obj)
                return true;

            // Compares only the limit definitions declared in this class, using the value
            // operators of the nested types.
            if (obj is LimitReportingColumn other)
            {
                if (checkIf != other.checkIf)
                    return false;
                if (ok != other.ok)
                    return false;
                if (error != other.error)
                    return false;
                // Warnings are compared pairwise by position, so the same warnings in a different
                // order make the columns unequal.
                if (warningList.Count != other.warningList.Count)
                    return false;

                for (int i = 0; i < warningList.Count; i++)
                {
                    if (warningList[i] != other.warningList[i])
                        return false;
                }

                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Combines the same parts that Equals compares, with the warnings in list order; each
            // nested hash depends only on its expression, or on the text for Error.
            HashCode hash = new();

            hash.Add(checkIf);
            hash.Add(ok);
            hash.Add(error);

            foreach (Warning w in warningList)
                hash.Add(w);

            return hash.ToHashCode();
        }

        internal override void FromXML(XmlElement element)
        {
            // The key and visibility come from attributes. GetAttribute returns an empty string
            // for a missing attribute, so bool.Parse throws FormatException when visible is absent
            // or not true/false.
            SetKey(Key.New(element.GetAttribute("name")));
            IsVisible = bool.Parse(element.GetAttribute("visible"));

            // SelectSingleNode looks only at direct children named CheckIf, so a missing element
            // clears any earlier gate instead of keeping it.
            if (element.SelectSingleNode("CheckIf") is XmlElement checkIfElement)
            {
                checkIf = new CheckIf();
                checkIf.FromXML(checkIfElement);
            }
            else
                checkIf = null;

            // OK is the one mandatory part; without it, loading stops with an XmlException that
            // names the element.
            if (element.SelectSingleNode("OK") is XmlElement okElement)
            {
                ok = new OK();
                ok.FromXML(okElement);
            }
            else
                throw new XmlException($"Error parsing XML: Element OK required for {element.Name}");

            // Cleared first so that loading into an existing column replaces the warnings instead
            // of adding to them; document order becomes evaluation order.
            warningList.Clear();
            foreach (XmlElement warningElement in element.GetElementsByTagName("Warning"))
            {
                Warning warning = new();
                warning.FromXML(warningElement);
                warningList.Add(warning);
            }

            // As with CheckIf, a missing element resets error to null, which makes CheckLine use
            // the built-in error text.
            if (element.SelectSingleNode("Error") is XmlElement errorElement)
            {
                error = new Error();
                error.FromXML(errorElement);
            }
            else
                error = null;
        }
        internal override void ToXML(XMLBuilder xmlBuilder)
        {
            // The element name is the ColumnType, so a limit column is written as a LimitColumn
            // element. Its children follow in the order gate, OK, warnings, error, and FromXML
            // finds each one by name.
            xmlBuilder.WriteStartTag(ColumnType.ToString(),
                                      "name", Key.ToString(),
                                      "visible", IsVisible.ToString());

            if (checkIf is not null)
                checkIf.ToXML(xmlBuilder);
            if (ok is not null)
                ok.ToXML(xmlBuilder);
            foreach (Warning warning in warningList)
                warning.ToXML(xmlBuilder);
            if (error is not null)
                error.ToXML(xmlBuilder);

            xmlBuilder.WriteCloseTag();
        }

        /// <summary>
        /// Collects the keys read by the gate, OK and warning expressions. Error has no expression
        /// and adds nothing.
        /// </summary>
        internal override HashSet<Key>? GetRequiredKeys()
        {
            HashSet<Key> keyList = [];

            HashSet<Key>? keys = checkIf?.GetRequiredKeys();
            if (keys is not null && keys.Count > 0)
                keyList.UnionWith(keys);

            keys = ok?.GetRequiredKeys();
            if (keys is not null && keys.Count > 0)
                keyList.UnionWith(keys);

            foreach (var w in warningList)
            {
                keys = w.GetRequiredKeys();
                if (keys is not null && keys.Count > 0)
                    keyList.UnionWith(keys);
            }

            // An empty set is returned as null, so callers get null both for a column without
            // expressions and for expressions that need no keys.
            if (keyList.Count > 0)
                return keyList;
            else
                return null;
        }

        /// <summary>
        /// The content is always LimitText, so a requested change of content type is ignored.
        /// </summary>
        internal override void UpdateContentType(ContentType contentType) { }
        internal override DataGridViewCellStyle GetCellStyle() => DefaultTextFormat;

        /// <summary>
        /// Writes the CheckLine result into each line at DataIndex. Aggregate later reads these
        /// values, so this must run first for the lines to count.
        /// </summary>
        internal override void CalculateDataField(IEnumerable<DataLineItem> data)
        {
            foreach (var item in data)
            {
                item[DataIndex] = CheckLine(item);
            }
        }

        internal override void Aggregate(ReportNode node, ReportData data)
        {
            LimitContentAggregator aggregator = new();

            aggregator.Add(CheckLine(node.NodeLineItem));

            for (int i = node.startIndex; i < node.stoppIndex; ++i)
            {
                // Lines whose slot holds anything other than LimitText, such as a line not yet
                // calculated, are skipped.
                if (data.ItemList[i][DataIndex] is LimitText text)
                {
                    aggregator.Add(text);
                }
            }

            node.NodeLineItem[NodeIndex] = aggregator.GetResult();
        }

        /// <summary>
        /// Second pass: merges the parent's aggregated value with that of each direct child. Each
        /// of these nodes must already hold a LimitText at NodeIndex, because a value of any other
        /// type throws InvalidCastException at the cast.
        /// </summary>
        void IAggregateByParent.AggregateByParent(ReportNode parent, ReportData data)
        {
            LimitContentAggregator aggregator = new();

            aggregator.Add((LimitText)parent.NodeLineItem[NodeIndex]!);

            foreach (var child in parent.Children)
            {
                aggregator.Add((LimitText)child.NodeLineItem[NodeIndex]!);
            }

            parent.NodeLineItem[NodeIndex] = aggregator.GetResult();
        }

        /// <summary>
        /// Decides one line's result in a fixed order. Example: gate true, OK false, and warnings
        /// false then true gives the second warning's text, icon and color; if both warnings were
        /// false and error were null, the result would be the resource error text with the Error
        /// icon.
        /// </summary>
        private LimitText CheckLine(IExpressionValueProvider lineItem)
        {
            if (checkIf is not null)
            {
                object? result = checkIf.Evaluate(lineItem);
                // Only an explicit false stops here. A true or a non-bool result lets the line go
                // on to the other checks.
                if (result is bool b)
                {
                    if (!b)
                    {
                        // A gated-out line carries the gate's text but no icon and no color.
                        return new LimitText(LimitResultEnum.Null, checkIf.Text, null, Color.Empty);
                    }
                }
            }

            // Only a bool true counts as passing; null or any other value falls through to the
            // warnings.
            if (ok is not null && ok.Evaluate(lineItem) is bool okResult && okResult == true)
            {
                return new LimitText(LimitResultEnum.OK, ok.Text, ok.Icon, ok.Color);
            }

            // The first warning that evaluates to true wins, and later warnings are not evaluated.
            foreach (Warning w in warningList)
            {
                if (w.Evaluate(lineItem) is bool warningResult && warningResult == true)
                {
                    return new LimitText(LimitResultEnum.Warning, w.Text, w.Icon, w.Color);
                }
            }

            // Reaching this point means nothing matched, so the line is an error even when no
            // Error entry is configured.
            if (error is null)
            {
                return new LimitText(LimitResultEnum.Error, PRIVARARes.Error, PRIVARAForms.Icon.Get("Error"), Color.Empty);
            }

            return new LimitText(LimitResultEnum.Error, error.Text, error.Icon, error.Color);

        }

        /// <summary>
        /// Shared shape of the four entries: display text, color, icon and the expression that
        /// selects them.
        /// </summary>
        internal interface IReportingColumnItem
        {
            Color Color { get; }

            string Text { get; }

            Expression? Expression { get; }

            Bitmap? Icon { get; }
        }

        /// <summary>
        /// The gate entry. Its icon is always null, and it is written to XML without an icon
        /// attribute.
        /// </summary>
        internal class CheckIf : IReportingColumnItem
        {
            public Color Color { get; private set; }

            public string Text { get; private set; }

            public Expression? Expression { get; private set; }

            public Bitmap? Icon { get => null; }
            /// <summary>
            /// Value equality over color, text, icon and expression: two nulls are equal and one
            /// null is unequal. Icons are compared through Icon.EqualsInTagString rather than by
            /// reference.
            /// </summary>
            public static bool operator ==(CheckIf? a, CheckIf? b)
            {
                if (ReferenceEquals(a, b))
                    return true;

                if (a is null || b is null)
                    return false;

                if (a.Color != b.Color)
                    return false;
                if (a.Text != b.Text)
                    return false;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return false;

                return a.Expression == b.Expression;
            }

            /// <summary>
            /// Mirrors the == operator step for step, returning the opposite answer at each exit.
            /// </summary>
            public static bool operator !=(CheckIf? a, CheckIf? b)
            {
                if (ReferenceEquals(a, b))
                    return false;

                if (a is null || b is null)
                    return true;
                if (a.Color != b.Color)
                    return true;
                if (a.Text != b.Text)
                    return true;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return true;
                if (a.Expression != b.Expression)
                    return true;

                return false;
            }
            internal CheckIf(CheckIf toClone)
            {
                Text = toClone.Text;
                Color = toClone.Color;
                Expression = toClone.Expression;
            }

            internal CheckIf(string text, Color color, Expression expression)
            {
                Text = text;
                Color = color;
                Expression = expression;
            }

            /// <summary>
            /// Used before FromXML; Expression stays null until then.
            /// </summary>
            internal CheckIf()
            {
                Color = Color.Empty;
                Text = string.Empty;
            }

            public override bool Equals(object? obj)
            {
                var other = obj as CheckIf;
                // Delegates to the == operator, so Equals and == agree for CheckIf values.
                return other is not null && this == other;
            }

            /// <summary>
            /// Only the expression feeds the hash, so entries that differ only in text or color get
            /// the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                if (Expression is not null)
                    return Expression.GetHashCode();

                return 0;
            }

            internal void FromXML(XmlElement element)
            {
                // A missing or blank comment leaves Text empty rather than setting a resource
                // default.
                Text = string.Empty;
                string comment = element.GetAttribute("comment");
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    Text = comment;
                }

                string colorString = element.GetAttribute("color");
                Color = Color.Empty;
                if (!string.IsNullOrWhiteSpace(colorString))
                {
                    Color = Parser.ParseColor(colorString);
                }
                // The element's inner text is the expression source.
                Expression = new Expression(element.InnerText);
            }

            internal void ToXML(XMLBuilder xmlbuilder)
            {
                IndexedList<string, string> attributes = new();

                // Empty text and an empty color are left out, and FromXML reads them back as the
                // same empty values.
                if (!string.IsNullOrEmpty(Text))
                {
                    attributes.Add("comment", Text);
                }

                if (!Color.IsEmpty)
                {
                    attributes.Add("color", ColorDictionary.ToString(Color));
                }

                // Requires Expression to be set, as it is after FromXML or the three-argument
                // constructor; the expression text becomes the element content.
                xmlbuilder.WriteContent(nameof(CheckIf),
                                        attributes,
                                        Expression!.ToString());

            }

            /// <summary>
            /// Returns null when no expression is set, which CheckLine treats like a passed gate.
            /// </summary>
            internal object? Evaluate(IExpressionValueProvider lineItem)
            {
                return Expression?.Evaluate(lineItem);
            }

            internal HashSet<Key>? GetRequiredKeys()
            {
                return Expression?.GetRequiredKeys();
            }
        }

        internal class OK : IReportingColumnItem
        {
            public string Text { get; private set; }

            public Color Color { get; private set; }

            public Bitmap? Icon { get; private set; }

            public Expression? Expression { get; private set; }

            internal OK(string text, Color color, Bitmap? icon, Expression expression)
            {
                Text = text;
                Color = color;
                Icon = icon;
                Expression = expression;
            }

            internal OK(OK toClone)
            {
                Text = toClone.Text;
                Color = toClone.Color;
                Icon = toClone.Icon;
                Expression = toClone.Expression;
            }

            /// <summary>
            /// Default text and OK icon. Expression stays null, so this entry does not mark lines
            /// OK until FromXML sets one.
            /// </summary>
            internal OK()
            {
                Text = PRIVARARes.OK;
                Color = Color.Empty;
                Icon = PRIVARAForms.Icon.Get("OK");
            }

            public static bool operator ==(OK? a, OK? b)
            {
                if (ReferenceEquals(a, b))
                    return true;
                if (a is null || b is null)
                    return false;
                if (a.Color != b.Color)
                    return false;
                if (a.Text != b.Text)
                    return false;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return false;

                return a.Expression == b.Expression;
            }

            public static bool operator !=(OK? a, OK? b)
            {
                if (ReferenceEquals(a, b))
                    return false;
                if (a is null || b is null)
                    return true;
                if (a.Color != b.Color)
                    return true;
                if (a.Text != b.Text)
                    return true;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return true;
                if (a.Expression != b.Expression)
                    return true;

                return false;
            }

            public override bool Equals(object? obj)
            {
                var other = obj as OK;
                return other is not null && this == other;
            }

            public override int GetHashCode()
            {
                if (Expression is not null)
                    return Expression.GetHashCode();

                return 0;
            }

            internal void FromXML(XmlElement element)
            {
                Text = string.Empty;
                string comment = element.GetAttribute("comment");
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    Text = comment;
                }

                string colorString = element.GetAttribute("color");
                Color = Color.Empty;
                if (!string.IsNullOrWhiteSpace(colorString))
                {
                    Color = Parser.ParseColor(colorString);
                }
                Expression = new Expression(element.InnerText);

                string iconString = element.GetAttribute("icon");
                if (!string.IsNullOrWhiteSpace(iconString))
                {
                    // bool.TryParse ignores case, so false in any casing turns the icon off; any
                    // other non-blank value, or no attribute, keeps the OK icon.
                    if (bool.TryParse(iconString, out bool parsedIcon) && parsedIcon == false)
                        Icon = null;
                    else
                        Icon = PRIVARAForms.Icon.Get("OK");
                }
                else
                    Icon = PRIVARAForms.Icon.Get("OK");
            }

            internal void ToXML(XMLBuilder xmlbuilder)
            {
                IndexedList<string, string> attributes = new();

                if (!string.IsNullOrEmpty(Text))
                {
                    attributes.Add("comment", Text);
                }

                if (!Color.IsEmpty)
                {
                    attributes.Add("color", ColorDictionary.ToString(Color));
                }

                // Only a missing icon is recorded, written as False, which FromXML maps back to
                // null.
                if (Icon is null)
                {
                    attributes.Add("icon", "False");
                }

                xmlbuilder.WriteContent(nameof(OK),
                                        attributes,
                                        Expression!.ToString());
            }

            internal object? Evaluate(IExpressionValueProvider lineItem)
            {
                return Expression?.Evaluate(lineItem);
            }

            internal HashSet<Key>? GetRequiredKeys()
            {
                return Expression?.GetRequiredKeys();
            }
        }

        internal class Warning : IReportingColumnItem
        {
            public string Text { get; set; }

            public Color Color { get; set; }

            public Bitmap? Icon { get; set; }

            public Expression? Expression { get; internal set; }

            /// <summary>
            /// Warning text and icon by default. Expression stays null, so such a warning never
            /// matches until an expression is loaded or set.
            /// </summary>
            internal Warning()
            {
                Color = Color.Empty;
                Text = PRIVARARes.Warning;
                Icon = PRIVARAForms.Icon.Get("Warning");
            }

            /// <summary>
            /// The copy refers to the same Bitmap icon as the source.
            /// </summary>
            internal Warning(Warning toClone)
            {
                Text = toClone.Text;
                Color = toClone.Color;
                Icon = toClone.Icon;
                Expression = toClone.Expression;
            }

            public static bool operator ==(Warning? a, Warning? b)
            {
                if (ReferenceEquals(a, b))
                    return true;
                if (a is null || b is null)
                    return false;

                if (a.Color != b.Color)
                    return false;
                if (a.Text != b.Text)
                    return false;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return false;

                return a.Expression == b.Expression;
            }

            public static bool operator !=(Warning? a, Warning? b)
            {
                if (ReferenceEquals(a, b))
                    return false;
                if (a is null || b is null)
                    return true;
                if (a.Color != b.Color)
                    return true;
                if (a.Text != b.Text)
                    return true;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return true;
                if (a.Expression != b.Expression)
                    return true;

                return false;
            }

            public override bool Equals(object? obj)
            {
                var other = obj as Warning;
                return other is not null && this == other;
            }

            public override int GetHashCode()
            {
                if (Expression is not null)
                    return Expression.GetHashCode();

                return 0;
            }

            internal void FromXML(XmlElement element)
            {
                Text = string.Empty;
                string comment = element.GetAttribute("comment");
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    Text = comment;
                }

                string colorString = element.GetAttribute("color");
                Color = Color.Empty;
                if (!string.IsNullOrWhiteSpace(colorString))
                {
                    Color = Parser.ParseColor(colorString);
                }
                Expression = new Expression(element.InnerText);

                string iconString = element.GetAttribute("icon");
                if (!string.IsNullOrWhiteSpace(iconString))
                {
                    // Accepts False in any case to drop the icon and OK to use the OK icon; every
                    // other value falls back to the Warning icon.
                    if (iconString.Equals("False", StringComparison.InvariantCultureIgnoreCase))
                        Icon = null;
                    else if (iconString.Equals(nameof(OK), StringComparison.InvariantCultureIgnoreCase))
                        Icon = PRIVARAForms.Icon.Get("OK");
                    else
                        Icon = PRIVARAForms.Icon.Get("Warning");
                }
                else
                    Icon = PRIVARAForms.Icon.Get("Warning");
            }

            internal void ToXML(XMLBuilder xmlbuilder)
            {
                IndexedList<string, string> attributes = new();

                if (!string.IsNullOrEmpty(Text))
                {
                    attributes.Add("comment", Text);
                }

                if (!Color.IsEmpty)
                {
                    attributes.Add("color", ColorDictionary.ToString(Color));
                }

                // The OK icon is recognised by its Bitmap Tag string and written as icon=OK so
                // that FromXML restores it; the default Warning icon needs no attribute.
                if (Icon is null)
                {
                    attributes.Add("icon", "False");
                }
                else if (Icon.Tag?.ToString() == nameof(OK))
                {
                    attributes.Add("icon", nameof(OK));
                }

                xmlbuilder.WriteContent(nameof(Warning),
                                        attributes,
                                        Expression!.ToString());
            }

            internal object? Evaluate(IExpressionValueProvider lineItem)
            {
               return Expression?.Evaluate(lineItem);
            }

            internal HashSet<Key>? GetRequiredKeys()
            {
                return Expression?.GetRequiredKeys();
            }
        }

        /// <summary>
        /// Fallback entry used when nothing else matched. It has no expression, so its Expression
        /// is always null.
        /// </summary>
        internal class Error : IReportingColumnItem
        {
            public string Text { get; set; }

            public Color Color { get; set; }

            public Bitmap? Icon { get; set; }

            public Expression? Expression { get => null; }

            internal Error(string text, Color color, Bitmap? icon)
            {
                Text = text;
                Color = color;
                Icon = icon;
            }

            internal Error()
            {
                Color = Color.Empty;
                Text = PRIVARARes.Error;
                Icon = PRIVARAForms.Icon.Get("Error");
            }

            internal Error(Error toClone)
            {
                Text = toClone.Text;
                Color = toClone.Color;
                Icon = toClone.Icon;
            }

            public static bool operator ==(Error? a, Error? b)
            {
                if (ReferenceEquals(a, b))
                    return true;
                if (a is null || b is null)
                    return false;
                if (a.Color != b.Color)
                    return false;
                if (a.Text != b.Text)
                    return false;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return false;

                // Error has no expression, so equality ends after the icon check.
                return true;
            }

            public static bool operator !=(Error? a, Error? b)
            {
                if (ReferenceEquals(a, b))
                    return false;
                if (a is null || b is null)
                    return true;
                if (a.Color != b.Color)
                    return true;
                if (a.Text != b.Text)
                    return true;
                if (!PRIVARAForms.Icon.EqualsInTagString(a.Icon, b.Icon))
                    return true;

                return false;
            }

            public override bool Equals(object? obj)
            {
                var other = obj as Error;
                return other is not null && this == other;
            }

            /// <summary>
            /// Hashes by text because there is no expression to hash.
            /// </summary>
            public override int GetHashCode()
            {
                if (!string.IsNullOrEmpty(Text))
                    return Text.GetHashCode();

                return 0;
            }

            internal void FromXML(XmlElement element)
            {
                Text = string.Empty;
                string comment = element.GetAttribute("comment");
                if (!string.IsNullOrWhiteSpace(comment))
                {
                    Text = comment;
                }

                string colorString = element.GetAttribute("color");
                Color = Color.Empty;
                if (!string.IsNullOrWhiteSpace(colorString))
                {
                    Color = Parser.ParseColor(colorString);
                }

                // As with OK, false in any casing removes the icon; anything else gives the Error
                // icon.
                string iconString = element.GetAttribute("icon");
                if (!string.IsNullOrWhiteSpace(iconString))
                {
                    if (bool.TryParse(iconString, out bool parsedIcon) && parsedIcon == false)
                        Icon = null;
                    else
                        Icon = PRIVARAForms.Icon.Get("Error");
                }
                else
                    Icon = PRIVARAForms.Icon.Get("Error");
            }

            internal void ToXML(XMLBuilder xmlbuilder)
            {
                IndexedList<string, string> attributes = new();

                if (!string.IsNullOrEmpty(Text))
                {
                    attributes.Add("comment", Text);
                }

                if (!Color.IsEmpty)
                {
                    attributes.Add("color", ColorDictionary.ToString(Color));
                }

                if (Icon is null)
                {
                    attributes.Add("icon", "False");
                }
                else if (Icon.Tag?.ToString() == nameof(OK))
                {
                    attributes.Add("icon", nameof(OK));
                }

                // Written as an empty element because there is no expression to put inside.
                xmlbuilder.WriteEmptyTag(nameof(Error),
                                        attributes);
            }
        }

    }
}
