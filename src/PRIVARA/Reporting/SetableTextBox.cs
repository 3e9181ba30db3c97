/*
 * A TextBox whose SetText replaces the content without raising TextChanged, while typing and plain
 * Text assignments still raise it.
 */
using System;
using System.Windows.Forms;

namespace PRIVARA.GUI
{
    using PRIVARA.Reporting;
    using PRIVARA.PRIVARAForms;

    [System.ComponentModel.DesignerCategory("")]
    class SetableTextBox : TextBox
    {
        bool inSettingMode = false;

        internal void SetText(string newText)
        {
            try
            {
                inSettingMode = true;
                Text = newText;
            }
            finally
            {
                // Resetting in finally means a throwing assignment cannot leave TextChanged
                // silenced.
                inSettingMode = false;
            }
        }
        protected override void OnTextChanged(EventArgs e)
        {
            if (!inSettingMode)
                base.OnTextChanged(e);
        }
    }
}
