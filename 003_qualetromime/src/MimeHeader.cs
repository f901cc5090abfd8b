using System.Text;

namespace qualetro.mime
{
    /// <summary>
    /// One header field.
    /// </summary>
    public class MimeHeader
    {
        internal MimeHeader(MimeKit.Header header)
        {
            Header = header;
        }

        internal MimeKit.Header Header { get; }

        public string FieldName => Header.Field;

        /// <summary>
        /// "Name: value" with the value as written (still encoded, folding kept).
        /// </summary>
        public override string ToString() => FieldName + ": " + Encoding.UTF8.GetString(Header.RawValue).Trim();
    }
}
