using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using PRIVARA.Properties;

namespace PRIVARA.Core
{
    /// <summary>
    /// Closing or disposing the archive also closes the file stream because leaveOpen is false. No
    /// other member may be used after Close.
    /// </summary>
    internal sealed class ZipFile : IDisposable
    {
        private const char DirectorySeparator = '/';
        private readonly FileStream zipFileStream;
        private ZipArchive? zipArchive;
        public string RootDirectory { get; set; }
        public ZipFile(string zipFileName, ZipArchiveMode mode)
        {
            RootDirectory = "";
            switch (mode)
            {
                case ZipArchiveMode.Create:
                    zipFileStream = new FileStream(zipFileName, FileMode.Create);
                    break;
                case ZipArchiveMode.Read:
                    // Reading lets other processes keep the file open for writing; Update takes it
                    // exclusively.
                    zipFileStream = new FileStream(zipFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    break;
                case ZipArchiveMode.Update:
                    zipFileStream = new FileStream(zipFileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                default:
                    throw new SwitchException(typeof(ZipArchiveMode), mode.ToString());
            }
            zipArchive = new ZipArchive(zipFileStream, mode, false);
        }
        public void Close()
        {
            if (zipArchive != null)
            {
                try
                {
                    zipArchive.Dispose();
                }
                finally
                {
                    // Nulling the archive even when Dispose throws makes repeated Close and
                    // Dispose calls no-ops.
                    zipArchive = null;
                }
            }
        }
        ///<inheritdoc/>
        public void Dispose()
        {
            Close();
        }
        public void AddFile(string relativePath, object content)
        {
            // Paths in a zip archive shall always use slash "/" as directory separator, independent of the platform
            string relativePathLinux = relativePath.Replace(Path.DirectorySeparatorChar, DirectorySeparator);
            ZipArchiveEntry zipData = zipArchive!.CreateEntry(relativePathLinux, CompressionLevel.Optimal);
            using var stream = zipData.Open();
            // content.ToString() is stored as UTF-8 without a byte order mark.
            stream.Write(Encoding.UTF8.GetBytes(content.ToString()!));
        }
        public void AddFile(string filename)
        {
            // The entry name is the path relative to RootDirectory; e.g. root C:\data and file
            // C:\data\a\b.txt give a/b.txt.
            string relativePath = Path.GetRelativePath(RootDirectory, filename);
            // Paths in a zip archive shall always use slash "/" as directory separator, independent of the platform
            relativePath = relativePath.Replace(Path.DirectorySeparatorChar, DirectorySeparator);
            ZipArchiveEntry zipData = zipArchive!.CreateEntry(relativePath, CompressionLevel.Optimal);
            using var stream = zipData.Open();
            stream.Write(File.ReadAllBytes(filename));
        }
        public List<string> GetFiles()
        {
            try
            {
                List<string> filenames = [];
                foreach (ZipArchiveEntry entry in zipArchive!.Entries)
                    filenames.Add(entry.FullName);
                // Ordinal sorting keeps the order independent of the current culture. On failure
                // the error is reported and an empty list is returned.
                filenames.Sort(StringComparer.Ordinal);
                return filenames;
            }
            catch (Exception e)
            {
                PRIVARAApplication.Message(PRIVARARes.ExceptionError, e);
            }
            return [];
        }
        /// <summary>
        /// Missing and zero-length entries both give null.
        /// </summary>
        public string? GetFileAsString(string filename)
        {
            using Stream? stream = GetFileAsStream(filename);
            if (stream == null)
                return null;
            var reader = new StreamReader(stream);
            using (reader)
                return reader.ReadToEnd();
        }
        public byte[]? GetFileAsBytes(string filename)
        {
            ZipArchiveEntry? zae = GetEntry(filename);
            // A zero-length entry gives null rather than an empty array, and any read failure also
            // ends in null.
            if (zae != null && zae.Length > 0)
            {
                byte[] ret = new byte[zae.Length];
                try
                {
                    using Stream zipEntryStream = zae.Open();
                    zipEntryStream.ReadExactly(ret, 0, ret.Length);
                    return ret;
                }
                catch
                {
                    // Just go on, null gets returned!
                }
            }
            return null;
        }
        /// <summary>
        /// The caller owns the returned stream and must dispose it.
        /// </summary>
        public Stream? GetFileAsStream(string filename)
        {
            ZipArchiveEntry? zae = GetEntry(filename);
            if (zae != null && zae.Length > 0)
                return zae.Open();
            return null;
        }
        private ZipArchiveEntry? GetEntry(string filename)
        {
            // Primarily try to get the file without any modification of the path, this might be faster

            // Try the filename as it came to lower the chance to conflict with settings inside the zip archive!
            ZipArchiveEntry? ret = zipArchive!.GetEntry(filename);
            if (ret != null)
                return ret;

            // Next try directory separators with '/'
            filename = filename.Replace(Path.DirectorySeparatorChar, DirectorySeparator);
            ret = zipArchive!.GetEntry(filename);
            if (ret != null)
                return ret;

            // finally look for all files in the zip archive
            filename = filename.ToUpperInvariant();
            foreach (var entry in zipArchive!.Entries)
                if (entry.FullName.Replace(Path.DirectorySeparatorChar, DirectorySeparator).ToUpperInvariant().Equals(filename))
                    return entry;

            return null;
        }
    }
}
