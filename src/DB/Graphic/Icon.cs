/*
 * Loads icons embedded as PNG resources by name, scales each to TRCGUI.IconSize and caches the
 * result, so every later request for the same key returns the same bitmap. Each bitmap's Tag holds
 * its key, and that lets EqualsInTagString compare icons by name even when they are different
 * Bitmap objects, such as rescaled copies. GetScaledIcon does the resizing both here and for
 * images set on the label control.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using PRIVARA.GUI;

namespace PRIVARA.PRIVARAForms;

internal static class Icon
{
	/// <summary>
	/// Cache of scaled bitmaps by key; these entries are shared by all callers and never removed.
	/// </summary>
	private static readonly Dictionary<string, Bitmap> dict = [];
	private static readonly string RESOURCE_NAME_HEADER = "PRIVARA.Icons.";

	public static Bitmap? Get(ToolStripCommandEnum command)
	{
		return Get(command.ToString());
	}

	internal static Bitmap? Get(string key)
	{
		if (dict.TryGetValue(key, out Bitmap? value))
			return value;

		// Key "Save", for example, maps to the resource "PRIVARA.Icons.Save.png".
		string resourceName = RESOURCE_NAME_HEADER + key + ".png";
		using Stream? resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName);
		// A missing resource returns null, and nothing is cached for it.
		if (resourceStream == null)
			return null;

		using Bitmap source = new(resourceStream);
		// The copy has no tie to the stream, so the stream and the source bitmap can be disposed
		// on return.
		Bitmap bitmap = new(source);
		bitmap.SetResolution(source.HorizontalResolution, source.VerticalResolution);
		bitmap.Tag = key;
		value = (Bitmap)GetScaledIcon(bitmap, TRCGUI.IconSize);
		dict.Add(key, value);
		return value;
	}

	/// <summary>
	/// Two nulls, or two bitmaps without tags, count as equal; otherwise tags are compared by their
	/// string form.
	/// </summary>
	internal static bool EqualsInTagString(Bitmap? a, Bitmap? b)
	{
		if (a == b)
			return true;
		if (a == null || b == null)
			return false;
		if (a.Tag == null && b.Tag == null)
			return true;
		if (a.Tag == null || b.Tag == null)
			return false;
		return a.Tag.ToString() == b.Tag.ToString();
	}


	internal static Image GetScaledIcon(Image image, int iconSize)
	{
		// Only the width is checked; an image of matching width is returned unchanged, not copied.
		if (image.Width == iconSize)
			return image;

		Bitmap scaledImage = new(iconSize, iconSize);
		scaledImage.SetResolution(image.HorizontalResolution, image.VerticalResolution);
		using (Graphics graphics = Graphics.FromImage(scaledImage))
		{
			graphics.CompositingMode = CompositingMode.SourceCopy;
			graphics.CompositingQuality = CompositingQuality.HighQuality;
			graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
			graphics.SmoothingMode = SmoothingMode.HighQuality;
			graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;

			using ImageAttributes wrapMode = new();
			// Flipped tiling at the edges keeps bicubic sampling from pulling in transparent
			// border pixels.
			wrapMode.SetWrapMode(WrapMode.TileFlipXY);
			graphics.DrawImage(image, new Rectangle(0, 0, iconSize, iconSize), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel, wrapMode);
			// The tag is carried over so the scaled copy still compares equal by name.
			scaledImage.Tag = image.Tag;
			return scaledImage;
		}
	}
}
