/*
 * Writes and reads the program's XML text. XMLBuilder appends indented markup to a StringBuilder
 * and keeps a stack of open tag names, which sets the indent at four spaces per level and closes
 * tags in reverse order. XMLFile saves such text and parses files or strings into XmlElement
 * trees, optionally validating against DTD text, and strips the builder's indentation from text
 * content. Caught failures are reported through PRIVARAApplication.Message, and the parse methods
 * then return null. XMLTreeNode turns an XmlElement tree into WinForms tree nodes that carry
 * attributes and text and are colored by error state, and writes itself back through XMLBuilder.
 */
using System.Text;
using System.Xml;
using PRIVARA.Properties;

namespace PRIVARA.Core;

public class XMLBuilder
{
    /// <summary>
    /// Names of start tags not yet closed; the stack depth sets the indentation of every line
    /// written.
    /// </summary>
    private readonly Stack<string> tagStack;
    private readonly StringBuilder builder;

    private const char LastNewLineChar = '\n';

    public XMLBuilder()
    {
        tagStack = new Stack<string>();
        builder = new StringBuilder();
    }

    public void Clear()
    {
        builder.Clear();
        tagStack.Clear();
    }

    public override string ToString()
    {
        // Tags still open are closed before the text is returned, so any later writes land after
        // these closing tags.
        while (tagStack.Count > 0)
            WriteCloseTag();
        return builder.ToString();
    }

    public void WriteToFile(string filename) => XMLFile.WriteToFile(filename, ToString());

    public void WriteComment(string comment)
    {
        builder.Append(' ', 4 * tagStack.Count).Append("<!--").Append(comment).Append("-->").AppendLine();
    }

    public void WriteContent(string tagName, string content)
    {
        WriteStartTag(tagName);
        WriteContent(content);
        WriteCloseTag();
    }

    public void WriteContent(string tagName, string attr1, string value1, string content)
    {
        WriteStartTag(tagName, attr1, value1);
        WriteContent(content);
        WriteCloseTag();
    }

    public void WriteContent(string tagName, IndexedList<string, string> attributeList, string content)
    {
        WriteStartTag(tagName, attributeList);
        WriteContent(content);
        WriteCloseTag();
    }

    public void WriteContent(string content)
    {
        // Content is trimmed and split on Environment.NewLine, and each line is indented to the
        // current depth and escaped. Null writes nothing, while empty or blank content still
        // writes one indented empty line.
        if (content == null) return;
        content = content.Trim();
        foreach (var str in content.Split(Environment.NewLine))
        {
            builder.Append(' ', 4 * tagStack.Count);
            WriteDataString(str);
            builder.Append(Environment.NewLine);
        }
    }

    public void WriteEmptyTag(string tagName, params string[] attributes)
    {
        builder.Append(' ', 4 * tagStack.Count).Append('<').Append(tagName);
        if (attributes != null)
            WriteAttributes(attributes);
        builder.AppendLine("/>");
    }

    public void WriteEmptyTag(string tagName, IndexedList<string,string> attributeList)
    {
        builder.Append(' ', 4 * tagStack.Count).Append('<').Append(tagName);
        if (attributeList != null)
            WriteAttributes(attributeList);
        builder.AppendLine("/>");
    }

    public void WriteStartTag(string tagName, params string[] attributes)
    {
        builder.Append(' ', 4 * tagStack.Count).Append('<').Append(tagName);
        if (attributes != null)
            WriteAttributes(attributes);
        builder.AppendLine(">");
        tagStack.Push(tagName);
    }

    public void WriteStartTag(string tagName, IndexedList<string,string> attributeList)
    {
        builder.Append(' ', 4 * tagStack.Count).Append('<').Append(tagName);
        if (attributeList != null)
            WriteAttributes(attributeList);
        builder.AppendLine(">");
        tagStack.Push(tagName);
    }

    public void WriteCloseTag()
    {
        if (tagStack.Count > 0)
        {
            // Indentation is added only when the close tag starts a new line; the depth is read
            // before Pop, hence Count - 1.
            if (builder[builder.Length - 1] == LastNewLineChar)
                builder.Append(' ', 4 * (tagStack.Count - 1)); 
            builder.Append("</").Append(tagStack.Pop()).AppendLine(">");
        }
    }

    private void WriteAttributes(string[] attributes)
    {
        // Attributes come as name, value pairs. A trailing unpaired name is ignored, and a pair
        // whose value is null or blank is left out, so ("id", "5", "name", "") writes only id="5".
        // Names are written without escaping.
        for (int i = 0; i + 1 < attributes.Length; i += 2)
        {
            if (!string.IsNullOrWhiteSpace(attributes[i + 1]))
            {
                builder.Append(' ').Append(attributes[i]).Append("=\"");
                WriteDataString(attributes[i + 1]);
                builder.Append('"');
            }
        }
    }

    private void WriteAttributes(IndexedList<string, string> attributeList)
    {
        foreach (var pair in attributeList)
            if (!string.IsNullOrWhiteSpace(pair.Value))
            {
                builder.Append(' ').Append(pair.Key).Append("=\"");
                WriteDataString(pair.Value);
                builder.Append('"');
            }
    }

    /// <summary>
    /// Escapes double quotes and markup characters in text and attribute values; apostrophes are
    /// left as they are, since values are wrapped in double quotes.
    /// </summary>
    private void WriteDataString(string attrValue)
    {
        for (int i = 0; i < attrValue.Length; i++)
            switch (attrValue[i])
            {
                case '\"': builder.Append("&quot;"); break;
                case '<': builder.Append("&lt;"); break;
                case '>': builder.Append("&gt;"); break;
                case '&': builder.Append("&amp;"); break;
                default: builder.Append(attrValue[i]); break;
            }
    }

}

internal static class XMLFile
{
    public static void WriteToFile(string filename, XMLBuilder builder)
    {
        try
        {
            // FileMode.Create replaces any existing file; any exception is reported with the file
            // name instead of being thrown.
            using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(builder.ToString());
                writer.Close();
            }
        }
        catch (Exception ex)
        {
            PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorXMLWriting, filename), ex);
        }
    }

    public static void WriteToFile(string filename, string Xml)
    {
        try
        {
            using (var stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream))
            {
                writer.Write(Xml);
                writer.Close();
            }
        }
        catch (Exception ex)
        {
            PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorXMLWriting, filename), ex);
        }
    }

    public static XmlElement ParseFile(string filename)
    {
        return ParseFile(filename, null);
    }

    public static XmlElement ParseFile(string filename, string DTD)
    {
        try
        {
            using (var stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var reader = new StreamReader(stream))
            {
                // With a null DTD, Parse only parses and trims. On any read or parse error the
                // message names the file and null is returned.
                var root = Parse(reader.ReadToEnd(), DTD);
                return root;
            }
        }
        catch (Exception ex)
        {
            PRIVARAApplication.Message(string.Format(PRIVARARes.ErrorXMLReading, filename), ex);
        }
        return null;
    }

    public static XmlElement Parse(string Xml)
    {
        if (string.IsNullOrWhiteSpace(Xml)) return null;

        try 
        {
            var root = ParseWithoutTrim(Xml);
            if (root != null)
                TrimContentNodes(root, 1);
            return root;
        }
        catch (XmlException ex)
        {
            PRIVARAApplication.Message(PRIVARARes.ErrorXMLParsing, ex);
            return null;
        }
    }

    public static XmlElement Parse(string Xml, string DTD)
    {
        // The text is first parsed without the DTD to check that it is well formed and to get
        // OuterXml. A failure there has already been reported, so null is returned at once.
        var xml = ParseWithoutTrim(Xml);
        if (xml == null) return null;

        if (string.IsNullOrEmpty(DTD))
        {
            TrimContentNodes(xml, 1);
            return xml;
        }
        else
        {
            try
            {
                var doc = new XmlDocument();
                var settings = new XmlReaderSettings()
                {
                    IgnoreComments = true,
                    DtdProcessing = DtdProcessing.Parse,
                    ValidationType = ValidationType.DTD,
                    XmlResolver = null
                };
                // The DTD text is placed in front of the re-serialized element, and the result is
                // parsed with DTD validation; a null XmlResolver means no external resources are
                // resolved.
                var reader = XmlReader.Create(new StringReader(DTD.Replace("/", "&#0047;") + xml.OuterXml), settings);
                doc.Load(reader);
                XmlElement root = doc.DocumentElement;
                TrimContentNodes(root, 1);
                // After trimming, every element for which the parsed DTD reports IsElementAny must
                // have non-empty text. A violation throws XmlException, which is caught below and
                // reported together with the DTD.
                CheckAnyIsNotEmpty(root, Parser.ParseDTD(DTD));
                return root;
            }
            catch (XmlException ex)
            {
                PRIVARAApplication.Message(PRIVARARes.ErrorXMLParsingWithDTD);
                PRIVARAApplication.Message("DTD : ");
                PRIVARAApplication.Message(DTD);
                PRIVARAApplication.Message(ex);
                return null;
            }
        }
    }

    private static XmlElement ParseWithoutTrim(string Xml)
    {
        try
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Xml);
            return doc.DocumentElement;
        }
        catch (XmlException ex)
        {
            PRIVARAApplication.Message(PRIVARARes.ErrorXMLParsing, ex);
            return null;
        }
    }

    /// <summary>
    /// Undoes XMLBuilder's indentation. Each text node is split on '\n', leading and trailing blank
    /// lines are dropped, exactly 4 * level spaces are cut from lines that start with them, and
    /// trailing whitespace, '\r' included, is trimmed. Level 1 is the root's own text, matching the
    /// builder's four spaces at depth one. For example, "\n        abc\n    " at level 2 becomes
    /// "abc", while a line with fewer spaces keeps them.
    /// </summary>
    private static void TrimContentNodes(XmlElement root, int level)
    {
        foreach (var obj in root.ChildNodes)
            if (obj is XmlElement element)
                TrimContentNodes(element, level + 1);
            else
            if (obj is XmlText xmlText)
            {
                var lines = new List<string>(xmlText.Value.Split('\n'));

                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[0]))
                    lines.RemoveAt(0);

                while (lines.Count > 0 && string.IsNullOrWhiteSpace(lines[lines.Count - 1]))
                    lines.RemoveAt(lines.Count - 1);

                var str = new string(' ', 4 * level);
                for (int i = 0; i < lines.Count; i++)
                {
                    if (lines[i].StartsWith(str))
                        lines[i] = lines[i].Substring(4 * level);
                    lines[i] = lines[i].TrimEnd();
                }
                xmlText.Value = string.Join(Environment.NewLine, lines);
            }
    }

    private static void CheckAnyIsNotEmpty(XmlElement root, DTDInfo dtdRoot)
    {
        // Recursion stops at an IsElementAny element, so its descendants are not checked
        // separately; InnerText already covers all their text.
        if (dtdRoot.IsElementAny(root.Name))
        {
            if (string.IsNullOrEmpty(root.InnerText))
                throw new XmlException(string.Format(PRIVARARes.ErrorXMLAnyIsEmpty, root.Name));
        }
        else foreach (var child in root.ChildNodes)
            if (child is XmlElement childElement)
                CheckAnyIsNotEmpty(childElement, dtdRoot);
    }

    private const char LastNewLineChar = '\n';
}

internal class XMLTreeNode : System.Windows.Forms.TreeNode
{
    public static readonly System.Drawing.Color ColorAllOK = System.Drawing.Color.DarkGreen;
    public static readonly System.Drawing.Color ColorOK    = System.Drawing.Color.Black;
    public static readonly System.Drawing.Color ColorError = System.Drawing.Color.Red;
    public static readonly System.Drawing.Color ColorChildError = System.Drawing.Color.DarkRed;

    internal readonly IndexedList<string, string> AttributeList;
    private bool hasError;
    private bool hasChildError;

    /// <summary>
    /// An error on the node itself paints it red. Clearing it also clears the tooltip and falls
    /// back to dark red if a child has an error, else to black.
    /// </summary>
    public bool HasError
    {
        get => hasError;
        set
        {
            hasError = value;
            if (hasError)
                ForeColor = ColorError;
            else
            {
                ToolTipText = null;
                ForeColor = hasChildError ? ColorChildError : ColorOK;
            }
        }
    }

    /// <summary>
    /// Recolors only when the node has no error of its own, so that error's red takes precedence.
    /// </summary>
    public bool HasChildError
    {
        get => hasChildError;
        set
        {
            hasChildError = value;
            if (!hasError)
                ForeColor = hasChildError ? ColorChildError : ColorOK;
        }
    }

    public string ElementName { get; set; }

    public XMLTreeNode Parent => (XMLTreeNode)base.Parent;

    /// <summary>
    /// The cast requires every child node to be an XMLTreeNode.
    /// </summary>
    public IEnumerable<XMLTreeNode> Children => Nodes.Count <= 0 ? Array.Empty<XMLTreeNode>() : Nodes.Cast<XMLTreeNode>();

    public bool IsFirstChild => Index == 0;

    /// <summary>
    /// A root node counts as a last child.
    /// </summary>
    public bool IsLastChild => Parent == null || this == Parent.LastNode;

    internal string PCData { get; set; }

    internal XMLTreeNode(string elementName)
    {
        AttributeList = new IndexedList<string, string>();
        ElementName = elementName;
        Text = elementName;
        PCData = null;
    }

    public static XMLTreeNode CreateTree(XmlElement root, DTDInfo info)
    {
        // CreateNode already runs PerformCheck on the node before children exist; the check at the
        // end sees the children and the collected text. Text nodes are trimmed and joined with
        // newlines into PCData, so their positions among child elements are lost.
        var node = CreateNode(root, info);
        foreach (XmlNode child in root.ChildNodes)
            if (child is XmlElement childElement)
                node.Nodes.Add(CreateTree(childElement, info));
            else if (child is XmlText xmlText)
            {
                if (node.PCData != null)
                    node.PCData += Environment.NewLine;
                node.PCData += xmlText.Value.Trim();
            }
        info.PerformCheck(node);
        return node;
    }

    public static XMLTreeNode CreateNode(XmlElement root, DTDInfo info)
    {
        var node = CreateNode(root.Name, info);
        foreach (XmlAttribute attr in root.Attributes)
            node.AttributeList.AddOrReplace(attr.Name, attr.Value);
        node.Text = node.ToString();
        info.PerformCheck(node);
        return node;
    }

    public static XMLTreeNode CreateNode(string elementName, DTDInfo info)
    {
        var node = new XMLTreeNode(elementName);
        // Each attribute the DTD info lists for the element is seeded with an empty value, so the
        // node shows all of them. CreateNode(XmlElement) then overwrites those present in the
        // file, and WriteAttributes drops any still empty when saving.
        foreach (var attribute in info.GetAttributeList(elementName).Keys)
            node.AttributeList.AddOrReplace(attribute, "");
        node.Text = node.ToString();
        return node;
    }

    public string ToXML() 
    {
        XMLBuilder xmlBuilder = new XMLBuilder();
        ToXML(xmlBuilder);
        return xmlBuilder.ToString();
    }

    public void ToXML(XMLBuilder xmlBuilder)
    {
        // A childless node with blank PCData becomes a self-closing tag; otherwise PCData is
        // written before all children, since text positions were not kept.
        if (Nodes.Count == 0)
            if (string.IsNullOrWhiteSpace(PCData))
                xmlBuilder.WriteEmptyTag(ElementName, AttributeList);
            else
            {
                xmlBuilder.WriteStartTag(ElementName, AttributeList);
                xmlBuilder.WriteContent(PCData);
                xmlBuilder.WriteCloseTag();
            }
        else
        {
            xmlBuilder.WriteStartTag(ElementName, AttributeList);
            if (!string.IsNullOrWhiteSpace(PCData))
                xmlBuilder.WriteContent(PCData);
            foreach (var child in Children)
                child.ToXML(xmlBuilder);
            xmlBuilder.WriteCloseTag();
        }
    }

    /// <summary>
    /// Recolors the whole subtree without changing the error flags; a later set of HasError or
    /// HasChildError recomputes that node's color.
    /// </summary>
    public void SetTreeForeColor(System.Drawing.Color color)
    {
        ForeColor = color;
        foreach (var node in Children)
            node.SetTreeForeColor(color);
    }

    public override string ToString()
    {
        // The label prefers the "name" attribute, then "comment", then the bare element name; a
        // field element with name="id" shows as "field id".
        string name = AttributeList.GetValueFor("name");

        if (string.IsNullOrEmpty(name))
            name = AttributeList.GetValueFor("comment");
        
        if (string.IsNullOrEmpty(name))
            return ElementName;

        return ElementName + " " + name;
    }
    
}
