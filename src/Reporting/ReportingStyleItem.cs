/*
 * Holds one reporting style: a font, a text color, two background colors and an IsDefault flag.
 * Clear resets it to the global font and black on white. FromXML overlays the attributes present
 * in an element onto the current values and always rebuilds the font. ToXML writes only the values
 * that differ from a given parent style, plus backcolor2 when it differs from this style's own
 * BackColor.
 */
using System.Drawing;
using System.Xml;

using PRIVARA.Core;

namespace PRIVARA.Reporting
{
    internal class ReportingStyleItem
    {
        internal Font Font { get; private set; }
        internal Color Color { get; set; }
        internal Color BackColor { get; set; }
        internal Color BackColor2 { get; set; }
        /// <summary>
        /// Size, Bold and Italic are read from Font, so they change only when Font is replaced.
        /// </summary>
        internal float Size { get { return Font.Size; } }
        internal bool Bold { get { return Font.Bold; } }
        internal bool Italic { get { return Font.Italic; } }
        /// <summary>
        /// Set to true by Clear and to false by every SetFont call, and therefore by every FromXML
        /// call.
        /// </summary>
        internal bool IsDefault { get; set; }

        internal ReportingStyleItem()
        {
            Clear();
        }

        internal void Clear()
        {
            Font = PRIVARAGlobalSettings.Font;
            Color = Color.Black;
            BackColor = Color.White;
            // Equal background colors mean ToXML writes no backcolor2.
            BackColor2 = BackColor;
            IsDefault = true;
        }

        internal ReportingStyleItem(ReportingStyleItem other)
        {
            // The Font object is shared with the other style, not recreated.
            Font = other.Font;
            Color = other.Color;
            BackColor = other.BackColor;
            BackColor2 = other.BackColor2;
            IsDefault = other.IsDefault;
        }

        internal void SetFont(string fontName, float size, bool bold, bool italic)
        {
            FontStyle fontStyle = FontStyle.Regular;
            if (bold) fontStyle |= FontStyle.Bold;
            if (italic) fontStyle |= FontStyle.Italic;
            Font = new Font(fontName, size, fontStyle);
            IsDefault = false;
        }

        internal void FromXML(XmlElement element)
        {
            string font = element.GetAttribute("font");
            // Each missing attribute keeps the current font's name, size, bold or italic value.
            if (string.IsNullOrEmpty(font)) font = Font.Name;
            string s = element.GetAttribute("size");
            float size = Font.Size;
            if (!string.IsNullOrEmpty(s))
                size = (float)Parser.ParseDouble(s, true, true);
            s = element.GetAttribute("color");
            if (!string.IsNullOrEmpty(s))
                Color = Parser.ParseColor(s, Color.Black);
            s = element.GetAttribute("backcolor");
            // Setting backcolor also resets BackColor2, giving a flat background unless a
            // backcolor2 attribute follows; it is read afterwards for that reason.
            if (!string.IsNullOrEmpty(s))
                BackColor = BackColor2 = Parser.ParseColor(s, Color.White);
            s = element.GetAttribute("backcolor2");
            if (!string.IsNullOrEmpty(s))
                BackColor2 = Parser.ParseColor(s, Color.White);
            bool bold = Font.Bold;
            s = element.GetAttribute("bold");
            // bool.Parse accepts only true or false, ignoring case, and throws on any other text.
            if (!string.IsNullOrEmpty(s))
                bold = bool.Parse(s);
            bool italic = Font.Italic;
            s = element.GetAttribute("italic");
            if (!string.IsNullOrEmpty(s))
                italic = bool.Parse(s);
            // Called even when the element has no font attributes, so IsDefault ends up false.
            SetFont(font, size, bold, italic);
        }

        internal void ToXML(XMLBuilder xmlBuilder, string nodeName, ReportingStyleItem parent)
        {
            IndexedList<string, string> properties = new IndexedList<string, string>();
            if (Font.Name != parent.Font.Name)
                properties.Add("font", Font.Name);
            if (Font.Size != parent.Font.Size)
                properties.Add("size", Font.Size.ToString());
            if (Color != parent.Color)
                properties.Add("color", ColorDictionary.ToString(Color));
            if (BackColor != parent.BackColor)
                properties.Add("backcolor", ColorDictionary.ToString(BackColor));
            // Compared with this style's own BackColor rather than the parent's, matching FromXML,
            // where backcolor also sets BackColor2.
            if (BackColor != BackColor2)
                properties.Add("backcolor2", ColorDictionary.ToString(BackColor2));
            if (Font.Bold != parent.Font.Bold)
                properties.Add("bold", Font.Bold.ToString());
            if (Font.Italic != parent.Font.Italic)
                properties.Add("italic", Font.Italic.ToString());
            // The tag is written even when no property differs, as an element with no attributes.
            xmlBuilder.WriteEmptyTag(nodeName, properties);
        }
    }
}
