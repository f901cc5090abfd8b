using System.IO;
using System.Text;

namespace qualetro.net
{
    /// <summary>
    /// Protocol writer: UTF-8 without byte-order mark, lines end with CR LF
    /// </summary>
    public class SimpleWriter : StreamWriter
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stream"></param>
        public SimpleWriter(Stream stream) : base(stream, new UTF8Encoding(false))
        {
            NewLine = "\r\n";
        }
    }
}
