/*
 * Keeps a toolbar button's caption in two parts, the base text set from outside and a suffix
 * listing its hotkeys, and writes the two joined into Text. AddHotKey rebuilds the suffix from the
 * whole key set, and ShowShortcutKeys switches the suffix on or off. Both end in UpdateText, which
 * raises the textChanging flag so that OnTextChanged does not take the joined caption for new base
 * text.
 */
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using PRIVARA.Reporting;

namespace PRIVARA.GUI
{
    using PRIVARA.Properties;

    /// <summary>
    /// A <see cref="ToolStripButton"/> that shows its hotkeys after its text.
    /// </summary>
    [ToolboxBitmap(typeof(ToolStripButton))]
    [System.ComponentModel.DesignerCategory("")]
    public class ToolStripHotKeyButton : ToolStripButton
    {
        /// <summary>
        /// hotkeyString is the suffix, such as " (F5 | Shift+F6)", and text is the caption last set
        /// from outside, without that suffix.
        /// </summary>
        private string hotkeyString = "";
        private string text = "";

        #region Text
        bool textChanging;
        protected bool showShortcutKeys = true;
        protected readonly System.Collections.Generic.HashSet<Keys> hotKeys = [];
        private static readonly System.Collections.Generic.Dictionary<Keys, string> keyNames = new()
        {
            { Keys.Left, PRIVARARes.KeyLeft },{ Keys.Right, PRIVARARes.KeyRight },{ Keys.Up, PRIVARARes.KeyUp },
            { Keys.Down, PRIVARARes.KeyDown },{ Keys.Delete, PRIVARARes.KeyDelete },{ Keys.Insert, PRIVARARes.KeyInsert },
            { Keys.OemPeriod, "." },{ Keys.OemQuestion, "?" }
        };

        public bool ShowShortcutKeys
        {
            get { return showShortcutKeys; }
            set
            {
                if (value == showShortcutKeys)
                    return;
                showShortcutKeys = value;
                UpdateText();
            }
        }

        public void AddHotKey(Keys key)
        {
            // Keys.None is the reset case: it drops every hotkey and the suffix.
            if (key == Keys.None)
            {
                hotKeys.Clear();
                hotkeyString = "";
            }
            else
            {
                hotKeys.Add(key);
                // The suffix is rebuilt from all keys in the set, joined by " | "; the set ignores
                // duplicates, so adding F5 twice still lists it once.
                StringBuilder sb = new(" (");
                bool plus = false;
                foreach (var k in hotKeys)
                {
                    if (plus)
                        sb.Append(" | ");
                    HotKeyText(sb, k);
                    plus = true;
                }
                hotkeyString = sb.Append(')').ToString();
            }
            UpdateText();
        }
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            // Only outside changes update the base text; without this check the joined caption
            // would become the base and the suffix would be appended again on each update.
            if (!textChanging)
                this.text = Text;
        }
        private void UpdateText()
        {
            textChanging = true;
            if (hotKeys.Count == 0)
            {
                hotkeyString = "";
                Text = text;
            }
            else if (!showShortcutKeys)
                Text = text;
            else
                Text = text + hotkeyString;
            textChanging = false;
        }
        private static void HotKeyText(StringBuilder builder, Keys key)
        {
            Keys keyValue = key;
            // Each modifier is taken out of keyValue so the name lookup sees the bare key:
            // Control|Shift|Delete yields "Shift+", the CTRL text and '+', then the KeyDelete
            // text. A key not in keyNames, such as F5, falls back to its enum name.
            if ((key & Keys.Shift) == Keys.Shift) { keyValue -= Keys.Shift; builder.Append("Shift+"); }
            if ((key & Keys.Alt) == Keys.Alt) { keyValue -= Keys.Alt; builder.Append("Alt+"); }
            if ((key & Keys.Control) == Keys.Control) { keyValue -= Keys.Control; builder.Append(PRIVARARes.CTRL).Append('+'); }
            if (keyNames.TryGetValue(keyValue, out string? name))
                builder.Append(name);
            else
                builder.Append(keyValue.ToString());
        }
        #endregion
    }
}
