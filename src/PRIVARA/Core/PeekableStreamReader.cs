/*
 * Wraps a StreamReader with a one-line lookahead: PeekLine buffers the next line in peekedLine,
 * and ReadLine or ReadAndPeekLine use up that buffer before reading from the stream again.
 */
using System.IO;
using System.Text;

namespace PRIVARA.Core
{
    internal class PeekableStreamReader
    {
        private const int BUFFER_SIZE = 65536;

        private StreamReader? reader;
        private string peekedLine;

        /// <summary>
        /// A buffered peeked line keeps this false even when the underlying reader is already at
        /// its end.
        /// </summary>
        internal bool EndOfStream => peekedLine == null && reader!.EndOfStream;

        internal PeekableStreamReader(Stream stream) : this(stream, Encoding.UTF8)
        {
        }

        internal PeekableStreamReader(Stream stream, Encoding encoding)
        {
            // The reader detects the encoding from a byte order mark and otherwise uses the given
            // one.
            reader = new StreamReader(stream, encoding, true, BUFFER_SIZE);
            peekedLine = null;
        }

        internal string ReadLine()
        {
            if (peekedLine == null)
                return reader!.ReadLine();
            string str = peekedLine;
            peekedLine = null;
            return str;
        }

        internal string PeekLine()
        {
            if (peekedLine == null)
                peekedLine = reader!.ReadLine();
            return peekedLine;
        }

        /// <summary>
        /// When a line is already peeked, that buffered line is the one discarded, and no extra
        /// read happens before peeking.
        /// </summary>
        internal string ReadAndPeekLine()    // Read and discard line, peek into next line and return that
        {
            if (peekedLine == null)
                reader!.ReadLine();
            peekedLine = reader!.ReadLine();
            return peekedLine;
        }

        internal void Close()
        {
            if (reader != null)
            {
                reader.Close();
                reader = null;
            }
        }
    }
}
