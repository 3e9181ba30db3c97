using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.IO;

namespace PRIVARA.Core
{
    /// <summary>
    /// Download file from Internet.
    /// </summary>
	internal static class Downloader
	{
        static HttpClient httpClient;

        /// <summary>
        /// Download file from Internet and stores it in <paramref name="filename"/>, overwrites already existing files.
        /// </summary>
        /// <param name="url">Internet address of file.</param>
        /// <param name="filename">File name of target file to be stored.</param>
        public static void DownloadFile(string url, string filename)
        {
            // One HttpClient is created on first use and reused afterwards.
            if (httpClient == null)
                httpClient = new HttpClient();
            // .Result blocks, and failures arrive as AggregateException before the file opens.
            using (Stream stream = httpClient.GetStreamAsync(url).Result)
            {
                // Create truncates an existing file, and a failed copy leaves it partial.
                using (FileStream outputFileStream = new FileStream(filename, FileMode.Create))
                {
                    stream.CopyTo(outputFileStream);
                }
            }
        }
    }
}
