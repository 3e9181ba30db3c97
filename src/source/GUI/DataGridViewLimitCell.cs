/*
 * Paints grid cells whose value is a LimitText as an optional icon followed by single-line text,
 * and sizes such cells to fit. Paint lets the base text-box cell draw the background, borders and
 * selection with an empty value, then draws the icon and text itself. GetPreferredSize adds the
 * same icon size, margin and padding to the measured text width.
 */
using System.Drawing;
using System.Windows.Forms;
using PRIVARA.Core;

namespace PRIVARA.GUI;

/// <summary>
/// A <see cref="DataGridViewCell"/> that can paint a <see cref="LimitText"/> with an icon, color, and text.
/// </summary>
/// <remarks>
/// <para>
/// Source: https://stackoverflow.com/questions/2557055/customize-how-a-datagridviewcell-should-be-rendered
/// </para>
/// </remarks>
class DataGridViewLimitCell : DataGridViewTextBoxCell

{
    private const int DEFAULT_ICON_SIZE = 32;

    /// <summary>
    /// Width is the icon size plus twice the grid margin, plus the left padding, plus the measured
    /// text. Height is only the font height plus the margin. Example: margin 3, padding 2 and text
    /// 50 wide give 32 + 6 + 2 + 50 = 90, which is capped to 75 when the grid is 150 wide.
    /// </summary>
    protected override Size GetPreferredSize(Graphics graphics, DataGridViewCellStyle cellStyle, int rowIndex, Size constraintSize)
    {
        int margin = 2 * DataGridView!.Margin.All;
        int padding = cellStyle.Padding.Left;
        int height = cellStyle.Font.Height + margin;

        int width = DEFAULT_ICON_SIZE + margin + padding;
        if (DataGridView[ColumnIndex, rowIndex].Value is LimitText limitText)
        {
            width += graphics.MeasureString(limitText.ToString(), cellStyle.Font).ToSize().Width;
        }

        if (DataGridView.Width > 0)
        {
            width = Math.Min(width, DataGridView.Width / 2);
        }

        return new Size(width, height);
    }

    protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex, DataGridViewElementStates cellState, object value, object formattedValue, string errorText, DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
    {
        // An empty value and formatted value keep the base cell from drawing its own text under
        // the icon.
        base.Paint(graphics, clipBounds, cellBounds, rowIndex, cellState, "", "", errorText, cellStyle, advancedBorderStyle, paintParts);

        // draw image and text from LimitText
        if (DataGridView![ColumnIndex, rowIndex].Value is LimitText limitText)
        {
            // The icon shrinks to fit the cell: a cell height of 24 with margin 3 gives min(32,
            // 18) = 18.
            int iconSize = Math.Min(DEFAULT_ICON_SIZE, cellBounds.Height - (2 * DataGridView.Margin.All));
            int left = cellBounds.Left + DataGridView.Margin.All;
            int top = cellBounds.Top + DataGridView.Margin.All;
            if (limitText.Icon != null)
            {
                graphics.DrawImage(limitText.Icon, left, top, iconSize, iconSize);
            }

            left += iconSize + cellStyle.Padding.Left;
            // top becomes the cell's vertical midline, and the centred LineAlignment in
            // stringFormat places the text on it.
            top = (cellBounds.Top + cellBounds.Bottom) / 2;
            string text = limitText.ToString();
            if (!string.IsNullOrEmpty(text))
            {
                Color color = cellStyle.ForeColor;
                if (!limitText.Color.IsEmpty)
                {
                    color = limitText.Color;
                }

                using SolidBrush brush = new (color);
                graphics.DrawString(text, cellStyle.Font, brush, left, top, stringFormat);
            }
        }
    }

    private static readonly StringFormat stringFormat = new ()
    {
        Alignment = StringAlignment.Near,
        LineAlignment = StringAlignment.Center,
        FormatFlags = StringFormatFlags.NoWrap
    };

}
