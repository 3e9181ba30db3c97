/*
 * Holds the user's UI font and console font and keeps them in a small XML file under the roaming
 * application-data folder. Construction starts from system defaults and then overlays whatever
 * Load can read. Edit shows a modal dialog whose two buttons each carry a key and Font pair in
 * their Tag, lets the user pick fonts through FontDialog, and on OK copies the picks back and
 * calls Save. Load and Save report failures through PRIVARAApplication.Message instead of
 * throwing, so a broken or unwritable file leaves the current fonts in place.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Xml.Schema;
using System.Windows.Forms;
using System.Xml;
using PRIVARA.Core;
using PRIVARA.PRIVARAForms;

namespace PRIVARA
{
    [SuppressMessage("Interoperability", "CA1416:Validate platform compatibility", Justification = "Windows only.")]
    internal class UserSettings
    {
        private const string UserSettingsFileName = "UserSettings.xml";
        /// <summary>
        /// Computed once by the static constructor from the application-data folder, a
        /// PRIVARA-Software subfolder and the file name.
        /// </summary>
        private static readonly string SettingsFile;

        static UserSettings()
        {
            SettingsFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PRIVARA-Software", UserSettingsFileName);
        }

        internal Font Font { get; private set; }
        internal Font ConsoleFont { get; private set; }

        internal UserSettings()
        {
            this.Font = SystemFonts.MessageBoxFont!;
            // The console font defaults to the generic monospace family at 1.1 times the main font
            // size in the same unit; a 9-point main font gives 9.9 points.
            this.ConsoleFont = new Font(new FontFamily(GenericFontFamilies.Monospace), 1.1f * this.Font.Size, FontStyle.Regular, this.Font.Unit);

            // Without a saved file the defaults above are kept; an existing file overrides them
            // element by element.
            if (File.Exists(SettingsFile))
            {
                this.Load();
            }
        }

        internal void Save()
        {
            try
            {
                // The folder may not exist on first save, so it is created first; CreateDirectory
                // does nothing when it already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile)!);

                XMLBuilder builder = new XMLBuilder();

                builder.WriteStartTag("PRIVARAUserSettings");
                // Sizes are written with the invariant culture so Load parses them the same way
                // under any locale, e.g. 9.75 rather than 9,75.
                builder.WriteEmptyTag("Font", "family", this.Font.FontFamily.Name, "size", this.Font.Size.ToString(CultureInfo.InvariantCulture));
                builder.WriteEmptyTag("ConsoleFont", "family", this.ConsoleFont.FontFamily.Name, "size", this.ConsoleFont.Size.ToString(CultureInfo.InvariantCulture));
                builder.WriteCloseTag();

                XMLFile.WriteToFile(SettingsFile, builder.ToString());
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message("Error saving user settings", ex);
            }
        }

        internal void Load()
        {
            try
            {
                XmlElement root = XMLFile.ParseFile(SettingsFile);

                // Each element is read on its own: a missing element, empty family or unparsable
                // size leaves that font as it was. Only family and size are stored, so style is
                // not restored.
                if (root.SelectSingleNode("Font") is XmlElement font)
                {
                    string fontName = font.GetAttribute("family");

                    if (!string.IsNullOrEmpty(fontName)
                        && float.TryParse(font.GetAttribute("size"), CultureInfo.InvariantCulture, out float fontSize))
                    {
                        this.Font = new Font(fontName, fontSize);
                    }
                }

                if (root.SelectSingleNode("ConsoleFont") is XmlElement consoleFont)
                {
                    string consoleFontName = consoleFont.GetAttribute("family");

                    if (!string.IsNullOrEmpty(consoleFontName)
                        && float.TryParse(consoleFont.GetAttribute("size"), CultureInfo.InvariantCulture, out float consoleFontSize))
                    {
                        this.ConsoleFont = new Font(consoleFontName, consoleFontSize);
                    }
                }
            }
            catch (Exception ex)
            {
                PRIVARAApplication.Message("Error loading user settings", ex);
            }
        }

        /// <summary>
        /// Cancelling the dialog changes and writes nothing; OK replaces both fonts and saves at
        /// once.
        /// </summary>
        internal void Edit()
        { 
            UserSettingsForm form = new UserSettingsForm();

            TRCGUI.Initialize(form);

            if (form.ShowDialog() == DialogResult.OK)
            {
                this.Font = form.GetFont();
                this.ConsoleFont = form.GetConsoleFont();

                this.Save();
            }
        }

        /// <summary>
        /// Two-row dialog, each row a label beside a font button, with OK and Cancel in a centered
        /// BarLayout.
        /// </summary>
        private class UserSettingsForm : Form
        {
            private readonly Button fontButton;
            private readonly Button consoleFontButton;

            internal UserSettingsForm()
            {
                TRCGUI.Initialize(this);

                BorderLayout layout = new BorderLayout();

                // The Tag tuple holds the key that FontButton_Click checks and the currently
                // chosen font; both buttons start from PRIVARAGlobalSettings rather than from this
                // settings instance.
                this.fontButton = new Button
                {
                    Font = PRIVARA.PRIVARAGlobalSettings.Font,
                    Text = "Font",
                    Tag = new Tuple<string, Font>("Font", PRIVARA.PRIVARAGlobalSettings.Font),
                    AutoSize = true
                };

                this.fontButton.Click += this.FontButton_Click;

                this.consoleFontButton = new Button
                {
                    Text = "ConsoleFont",
                    Font = PRIVARA.PRIVARAGlobalSettings.ConsoleFont,
                    Tag = new Tuple<string, Font>("ConsoleFont", PRIVARA.PRIVARAGlobalSettings.ConsoleFont),
                    AutoSize = true
                };

                this.consoleFontButton.Click += this.FontButton_Click;

                BarLayout buttonLayout = new BarLayout(Orientation.Horizontal, ControlAlignment.Center, ControlAlignment.Center);

        
                TableLayoutPanel panel = new TableLayoutPanel()
                {
                    Dock = DockStyle.Fill,
                    ColumnCount = 2,
                };

                PRIVARAForms.Label label = new PRIVARAForms.Label("Font");
                int labelWidth = label.GetPreferredSize(Size.Empty).Width;
                panel.Controls.Add(label, 0, 0);
                panel.Controls.Add(this.fontButton, 1, 0);

                label = new PRIVARAForms.Label("SQL Font");
                labelWidth = Math.Max(labelWidth, label.GetPreferredSize(Size.Empty).Width);
                panel.Controls.Add(label, 0, 1);
                panel.Controls.Add(this.consoleFontButton, 1, 1);

                // The label column is fixed to the widest label plus the form's horizontal margin;
                // the button column takes the rest.
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelWidth + this.Margin.Horizontal));
                panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 1.0f));

                // Only the first row gets a style: a fixed height of twice the form font height.
                panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 2.0f * this.Font.Height ));

                Button okButton = new Button
                {
                    Text = "OK"
                };

                TRCGUI.Initialize(okButton);
                
                okButton.Click += this.Ok_Click;

                Button cancelButton = new Button
                {
                    Text = PRIVARA.Properties.PRIVARARes.Cancel
                };

                TRCGUI.Initialize(cancelButton);
                
                cancelButton.Click += this.Cancel_Click;

                TRCGUI.SetUniquePreferredSize(okButton, cancelButton);

                buttonLayout.Controls.Add(okButton);
                buttonLayout.Controls.Add(cancelButton);

                layout.SetCenter(panel);
                layout.SetSouth(buttonLayout);

                this.Controls.Add(layout);
            }

            /// <summary>
            /// Shared by both font buttons; the key in the Tag decides whether the dialog allows
            /// only fixed-pitch fonts.
            /// </summary>
            private void FontButton_Click(object? sender, EventArgs e)
            {
                if (sender is Button button && button.Tag is Tuple<string, Font> tuple)
                {
                    FontDialog dialog = new FontDialog()
                    {
                        Font = tuple.Item2,
                        FontMustExist = true,
                        FixedPitchOnly = tuple.Item1.Equals("ConsoleFont")
                    };
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // Tuples are immutable, so a new one replaces the Tag; the button font is
                        // updated too so it previews the choice.
                        button.Tag = new Tuple<string, Font>(tuple.Item1, dialog.Font);
                        button.Font = dialog.Font;
                    }
                }
            }
            /// <summary>
            /// Returns the last pick, or the global font if the Tag is not a tuple.
            /// </summary>
            internal Font GetFont()
            {
                if (this.fontButton.Tag is Tuple<string, Font> tuple)
                {
                    return tuple.Item2;
                }

                return PRIVARA.PRIVARAGlobalSettings.Font;
            }

            internal Font GetConsoleFont()
            {
                if (this.consoleFontButton.Tag is Tuple<string, Font> tuple)
                {
                    return tuple.Item2;
                }

                return PRIVARA.PRIVARAGlobalSettings.ConsoleFont;
            }

            private void Cancel_Click(object? sender, EventArgs e)
            {
                this.DialogResult = DialogResult.Cancel;
                this.Hide();
            }

            /// <summary>
            /// Setting DialogResult is what makes ShowDialog in Edit return OK.
            /// </summary>
            private void Ok_Click(object? sender, EventArgs e)
            {
                this.DialogResult = DialogResult.OK;
                this.Hide();
            }
        }
    }
}
