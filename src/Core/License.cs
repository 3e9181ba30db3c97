/*
 * Reads, checks and writes a license XML file. FromXML reads Name, Version, optional ValidTo, a
 * hex Key and a hex-encoded image, recomputes Hash.GetHash over these, and compares it with Key.
 * It also requires the application's major version to be at most the license's and today to be
 * within ValidTo. ToXML writes the same fields, with a Key computed from the current values.
 */
using PRIVARA.Core;
using System;
using System.IO;
using System.Xml;
using Image = System.Drawing.Image;
using Bitmap = System.Drawing.Bitmap;

namespace PRIVARA.Core;
internal class License : IXML {
    private static string DTD => " <!DOCTYPE License[\r\n"
            + "            <!ELEMENT License (Name, Version, ValidTo?, Key, Image)>\r\n"
            + "            <!ELEMENT Name ANY>\r\n"
            + "            <!ELEMENT Version ANY>\r\n"
            + "            <!ELEMENT ValidTo ANY>\r\n"
            + "            <!ELEMENT Key ANY>\r\n"
            + "            <!ELEMENT Image ANY>\r\n"
            + "        ";

    internal const string Suffix = ".license";

    internal Version Version { get; set; }
    internal string Name { get; set; }
    internal bool IsValid { get; private set; }
    internal Image Image { get; set; }
    internal Date ValidTo { get; set; }

    private License() => Clear();

    /// <summary>
    /// One instance is reused for every file; FromXML clears it first. When no file is valid, the
    /// last file's data comes back with IsValid false. An empty directory gives a cleared license.
    /// </summary>
    internal static License LoadLicense(string directory) {
        var filenames = Directory.GetFiles(directory, "*" + Suffix);
        License license = new();
        foreach (var filename in filenames) {
            var e = XMLFile.ParseFile(filename);
            license.FromXML(e);
            if (license.IsValid) return license;
        }
        return license;
    }

    internal void Save(string licenseDirectory) {
        XMLBuilder builder = new();
        ToXML(builder);
        // Always writes the same file name, replacing any earlier file.
        XMLFile.WriteToFile(Path.Combine(licenseDirectory, "PRIVARA" + Suffix), builder);
    }

    private void Clear() {
        Name = null;
        Version = null;
        IsValid = false;
        Image = null;
        ValidTo = new();
    }

    /// <summary>
    /// For each tag only the first matching element is read. A missing Key leaves hash at 0.
    /// </summary>
    public void FromXML(XmlElement element) {
        long hash = 0;
        Clear();

        foreach (XmlElement e in element.GetElementsByTagName("Name")) {
            Name = e.InnerText;
            break;
        }

        foreach (XmlElement e in element.GetElementsByTagName("Version")) {
            Version = new(e.InnerText);
            break;
        }

        foreach (XmlElement e in element.GetElementsByTagName("ValidTo")) {
            ValidTo = new(e.InnerText);
            break;
        }

        foreach (XmlElement e in element.GetElementsByTagName("Key")) {
            if (string.IsNullOrEmpty(e.InnerText)) break;
            // Base-16 parsing reads 16-digit values as two's complement, so a negative hash
            // written by ToString("X") reads back unchanged, as "FFFFFFFFFFFFFFFF" does for -1.
            hash = Convert.ToInt64(e.InnerText.Trim(), 16);
            break;
        }

        byte[] imageBytes = null;
        foreach (XmlElement e in element.GetElementsByTagName("Image")) {
            if (string.IsNullOrEmpty(e.InnerText)) break;
            // Throws FormatException for odd-length or non-hex text.
            imageBytes = Convert.FromHexString(e.InnerText.Trim());
            MemoryStream stream = new(imageBytes);
            // The stream is left open because a GDI+ Bitmap needs its source stream for the
            // bitmap's lifetime.
            Image = new Bitmap(stream);
            break;
        }
        if (Name == null || Image == null || Version == null) return;
        // The hash covers the exact bytes read from the file, not a re-encoding of Image. A null
        // ValidTo means no expiry, and the expiry day itself still counts as valid.
        IsValid = hash == Hash.GetHash(Name, ValidTo, Version, imageBytes)
                    && PRIVARAApplication.Version != null
                    && PRIVARAApplication.Version.Major <= Version.Major
                    && ((ValidTo.IsNull) || (Date.Today() <= ValidTo));
    }

    public void ToXML(XMLBuilder builder) {
        builder.WriteStartTag("License");
        builder.WriteContent("Name", Name);
        builder.WriteContent("Version", Version.ToString(3));
        // When omitted, loading leaves ValidTo at the value Clear assigned.
        if (!ValidTo.IsNull) builder.WriteContent("ValidTo", ValidTo.ToString());
        using MemoryStream stream = new();
        // The Key is computed over these re-encoded bytes, and the same bytes are written as
        // Image, so a saved file matches its Key when loaded.
        Image.Save(stream, Image.RawFormat);
        byte[] arr = stream.ToArray();
        long hash = Hash.GetHash(Name, ValidTo, Version, arr);
        builder.WriteContent("Key", hash.ToString("X"));
        builder.WriteContent("Image", Convert.ToHexString(arr));
        builder.WriteCloseTag();
    }
}
