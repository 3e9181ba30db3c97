using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.GUI
{
    /// <summary>
    /// A text box for an expression that offers the given field names for completion.
    /// </summary>
    [System.ComponentModel.DesignerCategory("")]
    class ExpressionTextBox : TextBox
    {
        internal ExpressionTextBox(Expression? expression)
        {
            Text = expression?.ToString() ?? string.Empty;
            AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            AutoCompleteSource = AutoCompleteSource.CustomSource;
        }

        internal void AddFields(IEnumerable<string> fields)
        {
            AutoCompleteCustomSource.AddRange(fields.ToArray());
        }

        internal Expression? GetExpression()
        {
            if (string.IsNullOrWhiteSpace(Text))
                return null;
            var expression = new Expression(Text);
            return expression.IsEmpty ? null : expression;   // a parse error: the parser has said why
        }
    }
}
