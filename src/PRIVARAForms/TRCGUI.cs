/*
 * Static helpers that give WinForms controls the program's font and DPI-scaled spacing, plus small
 * size, alignment and rectangle calculations. DeviceDpi is read once from the screen, and every
 * scaled value divides by 96, the DPI at which sizes are unscaled. Initialize sets the font and
 * margin on any control and then adds settings by kind: padding for containers, icon, title and
 * owner for forms, and cell style and row height for grids. IconSize is set only while a form is
 * initialized with no main form present.
 */
using System.Runtime.Versioning;

namespace PRIVARA.PRIVARAForms
{
    [SupportedOSPlatform("windows6.1")]
    internal static class TRCGUI
    {
        internal static int IconSize { get; private set; }

        /// <summary>The screen's DPI, for all controls: Control.DeviceDpi is missing from Mono's WinForms.</summary>
        internal static int DeviceDpi { get; } = GetDeviceDpi();

        private static int GetDeviceDpi()
        {
            using Graphics graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)graphics.DpiX;
        }

        internal static void Initialize(params Control[] controls)
        {
            foreach (Control control in controls)
            {
                if (control is not null)
                {
                    Initialize(control);
                }
            }
        }

        internal static void Initialize(Control control)
        {
            control.Font = PRIVARAGlobalSettings.Font;
            // Three pixels at 96 DPI, using integer division, so at 144 DPI 3 * 144 / 96 gives 4.
            control.Margin = new(3 * DeviceDpi / 96);

            if (control is ContainerControl container)
            {
                control.Padding = control.Margin;
                container.AutoScaleMode = AutoScaleMode.Font;
            }
            else if (control is IContainerControl)
            {
                control.Padding = control.Margin;
            }

            if (control is Form form)
            {
                form.Icon = PRIVARAApplication.Icon!;
                form.Text = PRIVARAGlobalSettings.GetMainFormText();
                // When a main form exists, other forms are owned by it, centred on it and kept off
                // the taskbar. Otherwise only the icon size is computed.
                if (PRIVARAApplication.MainForm is not null)
                {
                    form.ShowInTaskbar = false;
                    form.Owner = PRIVARAApplication.MainForm;
                    form.StartPosition = FormStartPosition.CenterParent;
                }
                else
                {
                    IconSize = GetPreferredIconSize(20, DeviceDpi);
                }
            }

            if (control is DataGridView dataGridView)
            {
                dataGridView.DefaultCellStyle.Font = PRIVARAGlobalSettings.Font;
                dataGridView.DefaultCellStyle.Padding = control.Margin;
                // Leaves room for the font height, the cell padding above and below, and 8 more
                // pixels.
                dataGridView.RowTemplate.Height = PRIVARAGlobalSettings.Font.Height + control.Margin.Vertical + 8; // Mono leaves the rows at 22 px and draws no text that does not fit
                dataGridView.ColumnHeadersDefaultCellStyle.Font = PRIVARAGlobalSettings.Font;
                dataGridView.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            }
        }

        /// <summary>
        /// Each mask combines the three ContentAlignment values of one column or row of the grid,
        /// so IsLeft and the other tests check whether any of them is set.
        /// </summary>
        const ContentAlignment LEFT = ContentAlignment.TopLeft | ContentAlignment.MiddleLeft | ContentAlignment.BottomLeft;
        const ContentAlignment CENTER = ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter;
        const ContentAlignment RIGHT = ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight;

        const ContentAlignment TOP = ContentAlignment.TopLeft | ContentAlignment.TopCenter | ContentAlignment.TopRight;
        const ContentAlignment MIDDLE = ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight;
        const ContentAlignment BOTTOM = ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight;

        internal static bool IsLeft(ContentAlignment contentAlignment)
        {
            return (contentAlignment & LEFT) != 0;
        }

        internal static bool IsCenter(ContentAlignment contentAlignment)
        {
            return (contentAlignment & CENTER) != 0;
        }

        internal static bool IsRight(ContentAlignment contentAlignment)
        {
            return (contentAlignment & RIGHT) != 0;
        }

        internal static bool IsTop(ContentAlignment contentAlignment)
        {
            return (contentAlignment & TOP) != 0;
        }

        internal static bool IsMiddle(ContentAlignment contentAlignment)
        {
            return (contentAlignment & MIDDLE) != 0;
        }

        internal static bool IsBottom(ContentAlignment contentAlignment)
        {
            return (contentAlignment & BOTTOM) != 0;
        }

        private static int GetPreferredIconSize(int noScalingSize, int deviceDPI)
        {
            // Rounds the scaled size to the nearest multiple of 8, with halves rounding up and 8
            // as the minimum. At 96 DPI, 20 becomes 28 and then loses 4, giving 24; at 144 DPI, 30
            // becomes 38 and then loses 6, giving 32.
            int scaledSize = noScalingSize * deviceDPI / 96;
            if ((scaledSize & 4) == 4)
            {
                scaledSize += 8;
            }
            scaledSize -= scaledSize & 7;
            if (scaledSize <= 0)
            {
                scaledSize = 8;
            }
            return scaledSize;
        }

        internal static Size MeasureText(string s)
        {
            return TextRenderer.MeasureText(s, PRIVARAGlobalSettings.Font);
        }

        internal static Size SetUniquePreferredSize(params Control[] controlArray)
        {
            // Mono answers a button's GetPreferredSize with its default size, whatever the text:
            // the text is measured in the program's font, which the buttons get from their panel
            static Size GetPreferredSize(Control control) => Max(control.GetPreferredSize(Size.Empty), Add(MeasureText(control.Text), control.Padding));
            // A null or empty array returns Size.Empty and changes nothing.
            if (controlArray is null || controlArray.Length == 0)
            {
                return Size.Empty;
            }
            if (controlArray.Length == 1)
            {
                if (controlArray[0] is not null)
                {
                    controlArray[0].Size = GetPreferredSize(controlArray[0]);
                    return controlArray[0].Size;
                }
                return Size.Empty;
            }
            // Every non-null control gets the same size, using the largest width and largest
            // height among their preferred sizes, so a row of buttons matches its widest and
            // tallest member.
            Size size = Size.Empty;
            for (int i = 0; i < controlArray.Length; i++)
            {
                if (controlArray[i] is not null)
                {
                    Size prefferedSize = GetPreferredSize(controlArray[i]);
                    size = size.IsEmpty ? prefferedSize : new(Math.Max(size.Width, prefferedSize.Width), Math.Max(size.Height, prefferedSize.Height));
                }
            }
            for (int i = 0; i < controlArray.Length; i++)
            {
                if (controlArray[i] is not null)
                {
                    controlArray[i].Size = size;
                }
            }
            return size;
        }

        internal static Size Max(Size size1, Size size2)
        {
            return new Size(Math.Max(size1.Width, size2.Width), Math.Max(size1.Height, size2.Height));
        }

        internal static Size Min(Size size1, Size size2)
        {
            return new Size(Math.Min(size1.Width, size2.Width), Math.Min(size1.Height, size2.Height));
        }

        internal static Size Add(Size size, Padding padding)
        {
            return new Size(size.Width + padding.Horizontal, size.Height + padding.Vertical);
        }


        internal static Rectangle RectangleByPoints(Point A, Point B)
        {
            return RectangleByPoints(A.X, A.Y, B.X, B.Y);
        }

        internal static Rectangle RectangleByPoints(Point A, int x, int y)
        {
            return RectangleByPoints(A.X, A.Y, x, y);
        }

        internal static Rectangle RectangleByPoints(int x, int y, Point B)
        {
            return RectangleByPoints(x, y, B.X, B.Y);
        }

        /// <summary>
        /// Orders each coordinate pair so the width and height are never negative, whichever corner
        /// comes first. For example, (10, 5) and (2, 8) give x 2, y 5, width 8 and height 3.
        /// </summary>
        internal static Rectangle RectangleByPoints(int x1, int y1, int x2, int y2)
        {
            if (x1 <= x2)
            {
                if (y1 <= y2)
                {
                    return RectangleByPoints_(x1, y1, x2, y2);
                }
                return RectangleByPoints_(x1, y2, x2, y1);
            }
            if (y1 <= y2)
            {
                return RectangleByPoints_(x2, y1, x1, y2);
            }
            return RectangleByPoints_(x2, y2, x1, y1);
        }

        private static Rectangle RectangleByPoints_(int x1, int y1, int x2, int y2)
        {
            return new Rectangle(x1, y1, x2 - x1, y2 - y1);
        }
    }
}
