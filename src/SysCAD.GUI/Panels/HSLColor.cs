  using System;
using System.Drawing;
using System.ComponentModel;

namespace PRIVARA.GUI
{
  /// <summary>
  /// An immutable class representing a HSL color.
  /// </summary>
  [ImmutableObject(true)]
  [Serializable]
  sealed class HSLColor
  {
    #region Properties
    /// <summary>
    /// Gets the hue component of this color.
    /// </summary>
    public double Hue { get; }
    /// <summary>
    /// Gets the saturation component of this color.
    /// </summary>
    public double Saturation { get; }
    /// <summary>
    /// Gets the brightness component of this color.
    /// </summary>
    public double Brightness { get; }
    /// <summary>
    /// Gets the alpha component (transparency) of this color.
    /// </summary>
    public double Alpha { get; }
    #endregion

    #region Constructors
    /// <summary>
    /// Stores a new HSL color.
    /// </summary>
    /// <param name="hue">The hue: from 0 (incl.) to 360 (excl.).</param>
    /// <param name="saturation">The saturation: from 0 to 1.</param>
    /// <param name="brightness">The brightness: from 0 to 1.</param>
    public HSLColor(double hue, double saturation, double brightness)
    {
      // Truncation keeps the sign of hue, so the remainder lies in (-360, 360), and the next line
      // lifts negatives. For example, 750 becomes 30 and -30 becomes 330.
      Hue = hue - (Math.Truncate(hue / 360) * 360);
      // make sure the hue is positive
      if (Hue < 0) Hue += 360;
      // Out-of-range saturation and brightness are clamped, not rejected, so 1.4 becomes 1.
      Saturation = Math.Min(1, Math.Max(0, saturation));
      Brightness = Math.Min(1, Math.Max(0, brightness));
      Alpha = 1;
    }

    /// <summary>
    /// Stores a new HSL color.
    /// </summary>
    /// <param name="hue">The hue: from 0 (incl.) to 360 (excl.).</param>
    /// <param name="saturation">The saturation: from 0 to 1.</param>
    /// <param name="brightness">The brightness: from 0 to 1.</param>
    /// <param name="alpha">The alpha component (transparency): from 0 to 1.</param>
    public HSLColor(double hue, double saturation, double brightness, double alpha)
    {
      Hue = hue - (Math.Truncate(hue / 360) * 360);
      // make sure the hue is positive
      if (Hue < 0) Hue += 360;
      Saturation = Math.Min(1, Math.Max(0, saturation));
      Brightness = Math.Min(1, Math.Max(0, brightness));
      // Alpha is clamped to 0..1 like saturation and brightness.
      Alpha = Math.Min(1, Math.Max(0, alpha));
    }

    /// <summary>
    /// Stores a new HSL color.
    /// </summary>
    /// <param name="color">The color.</param>
    public HSLColor(Color color)
    {
      // Color's own conversion already gives hue in degrees and the other values in 0..1, so
      // nothing is normalised here.
      Hue = color.GetHue();
      Saturation = color.GetSaturation();
      Brightness = color.GetBrightness();
      // Maps 0..255 onto 0..1, so 51 becomes 0.2.
      Alpha = (double)color.A / 255;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Gets the color described by the HSL values.
    /// </summary>
    public Color ToColor()
    {
      // y and x become the largest and smallest channel values. With brightness 0.75 and
      // saturation 1, q is 0.25, y is 1 and x is 0.5.
      double q = (Brightness > 0.5) ? (1 - Brightness) * Saturation : Brightness * Saturation;
      double y = Brightness + q;
      double x = Brightness - q;

      // blue and red hold the maximum and minimum channels, not the real blue and red. The returns
      // below place them by sector.
      int blue = AsInt(y), green, red = AsInt(x);
      // if there's no hue then the gray level is the blue component
      if (red == blue) return Color.FromArgb(AsInt(Alpha), blue, blue, blue);

      // Each 60° of hue is one sector, so hue 90 gives indicator 1 and sector 0.5.
      SplitDouble(Hue / 60, out int indicator, out double sector);

      // In odd sectors the middle channel falls from the maximum toward the minimum. In even
      // sectors it rises.
      if ((indicator & 1) == 1)
      {
        // indicator is 1, 3 or 5: odd
        green = AsInt(y - ((y - x) * sector));
        // Sector 1 (60° to 120°) has red falling and green full, going from yellow toward green.
        // The arguments are A, R, G, B.
        if (indicator == 1) return Color.FromArgb(AsInt(Alpha), green, blue, red);
        else if (indicator == 3) return Color.FromArgb(AsInt(Alpha), red, green, blue);
        else return Color.FromArgb(AsInt(Alpha), blue, red, green);
      }
      else
      {
        // indicator is 0, 2 or 4: even
        green = AsInt(x + ((y - x) * sector));
        // Sector 0 (0° to 60°) has red full and green rising, going from red toward yellow.
        if (indicator == 0) return Color.FromArgb(AsInt(Alpha), blue, green, red);
        else if (indicator == 2) return Color.FromArgb(AsInt(Alpha), red, blue, green);
        else return Color.FromArgb(AsInt(Alpha), green, red, blue);
      }
    }

    /// <summary>
    /// The intensity of the color as the average of its three RGB components.
    /// </summary>
    /// <returns>A value between 0 and 1</returns>
    public double GetIntensity()
    {
      double q = (Brightness > 0.5) ? (1 - Brightness) * Saturation : Brightness * Saturation;
      double y = Brightness + q;
      double x = Brightness - q;

      int blue = AsInt(y), green, red = AsInt(x);
      // if there's no hue then the gray level is the blue component
      if (red == blue) return (double)red / 255;

      SplitDouble(Hue / 60, out int indicator, out double sector);

      if ((indicator & 1) == 1)
      {
        green = AsInt(y - ((y - x) * sector));
      }
      else
      {
        green = AsInt(x + ((y - x) * sector));
      }
      // This is the mean of the three channels scaled to 0..1, so pure red (255, 0, 0) gives 1/3.
      return (double)(red + blue + green) / (255 * 3);
    }
    #endregion

    #region Static methods
    /// <summary>
    /// Creates a HSL color from the specified System.Drawing.Color.
    /// </summary>
    /// <param name="color">Color to convert</param>
    /// <returns>New instance of HSLColor</returns>
    public static HSLColor FromColor(Color color)
    {
      return new HSLColor(color);
    }

    /// <summary>
    /// Creates a color by mixing two colors.
    /// </summary>
    /// <param name="color1">First color</param>
    /// <param name="color2">Second color</param>
    /// <returns>The color created by mixing the two colors.</returns>
    public static Color MixColor(Color color1, Color color2)
    {
      // Integer division truncates, so mixing 255 and 0 gives 127.
      return Color.FromArgb((color1.A + color2.A) / 2, (color1.R + color2.R) / 2, (color1.G + color2.G) / 2, (color1.B + color2.B) / 2);
    }

    /// <summary>
    /// Creates a color by mixing two colors.
    /// </summary>
    /// <param name="percentage">A value between 0 and 1 indicating the percentage of how much color1 will contribute in the result.</param>
    /// <param name="color1">First color</param>
    /// <param name="color0">Second color</param>
    /// <returns>The color created by mixing the two colors.</returns>
    public static Color MixColor(double percentage, Color color1, Color color0)
    {
      // Percentages outside (0, 1) return one input unchanged instead of extrapolating.
      if (percentage <= 0) return color0;
      else if (percentage >= 1.0) return color1;

      // At 0.25, each channel is 0.25 × color1 + 0.75 × color0.
      return Color.FromArgb(
        Round(percentage * color1.A + (1 - percentage) * color0.A),
        Round(percentage * color1.R + (1 - percentage) * color0.R),
        Round(percentage * color1.G + (1 - percentage) * color0.G),
        Round(percentage * color1.B + (1 - percentage) * color0.B));
    }
    #endregion

    #region Private stuff & String support

    /// <summary>
    /// Returns the ARGB string of this color.
    /// </summary>
    /// <returns>Returns the ARGB string of this color.</returns>
    public override string ToString()
    {
      // This goes through ToColor, so the string reflects the 8-bit rounding of the conversion.
      return ToString(ToColor());
    }

    /// <summary>
    /// Returns the ARGB string of the given color.
    /// </summary>
    /// <returns>Returns the ARGB string of the given color.</returns>
    public static string ToString(Color color)
    {
      // The result is eight hex digits in AARRGGBB order, so opaque red gives "FFFF0000".
      return string.Format("{0:X2}{1:X2}{2:X2}{3:X2}", color.A, color.R, color.G, color.B);
    }

    #region Private members for color conversion
    private static int Round(double x)
    {
      // Math.Round without a mode rounds halves to the even integer, so 127.5 becomes 128 and
      // 128.5 becomes 128.
      return (int)Math.Round(x, 0);
    }

    /// <summary>
    /// Converts IEEE-754 doubles to integers between 0 and 255.
    /// </summary>
    /// <param name="x">The double between 0 and 1.</param>
    /// <returns>The converted integer for use in Color structs.</returns>
    private static int AsInt(double x)
    {
      // Scaling by 256 and capping spreads 0..1 over 256 equal bands. 0.5 becomes 128, and 1.0
      // becomes 256, which is capped to 255.
      return Math.Min(255, (int)(x * 256.0));
    }

    /// <summary>
    /// Separates the integer part and the fractional part of the double.
    /// </summary>
    /// <param name="x">The input double to split.</param>
    /// <param name="integerPart">The integer part of the double.</param>
    /// <param name="fractionalPart">The fractional part of the double.</param>
    private static void SplitDouble(double x, out int integerPart, out double fractionalPart)
    {
      // note: Math.Truncate() returns the integer part as a double.
      // (x % 1) does not work due to minor rounding errors during division.
      var truncatedValue = Math.Truncate(x);
      // The fractional part carries the sign of x. For 2.75 the result is 2 and 0.75.
      fractionalPart = x - truncatedValue;
      integerPart = (int)truncatedValue;
    }
    #endregion
    #endregion
  }
}
