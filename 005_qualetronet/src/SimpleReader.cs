using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace qualetro.net
{
    /// <summary>
    /// Line reader that takes the stream byte by byte, so nothing after the returned line is read from it.
    /// Callers may read raw bytes (IMAP literals) from BaseStream right after ReadLine.
    /// </summary>
    public class SimpleReader
    {
        /// <summary>
        /// Stream the lines are read from
        /// </summary>
        public Stream BaseStream { get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stream"></param>
        public SimpleReader(Stream stream)
        {
            BaseStream = stream;
        }

        /// <summary>
        /// Reads one UTF-8 line up to LF, without the CR LF
        /// </summary>
        /// <returns>The line, or null at the end of the stream</returns>
        public string ReadLine()
        {
            MemoryStream line = new MemoryStream();
            int b;
            while ((b = BaseStream.ReadByte()) != -1 && b != '\n')
                line.WriteByte((byte)b);
            return b == -1 && line.Length == 0 ? null : GetLine(line);
        }

        /// <summary>
        /// Reads one UTF-8 line up to LF, without the CR LF
        /// </summary>
        /// <returns>The line, or null at the end of the stream</returns>
        public async Task<string> ReadLineAsync()
        {
            MemoryStream line = new MemoryStream();
            byte[] b = new byte[1];
            int n;
            while ((n = await BaseStream.ReadAsync(b, 0, 1)) == 1 && b[0] != '\n')
                line.WriteByte(b[0]);
            return n == 0 && line.Length == 0 ? null : GetLine(line);
        }

        private static string GetLine(MemoryStream line)
        {
            string s = Encoding.UTF8.GetString(line.GetBuffer(), 0, (int)line.Length);
            return s.EndsWith('\r') ? s.Substring(0, s.Length - 1) : s;
        }

        /// <summary>
        /// Closes the underlying stream
        /// </summary>
        public void Close()
        {
            BaseStream.Close();
        }
    }
}
