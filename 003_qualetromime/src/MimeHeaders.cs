using System;
using System.Collections.Generic;
using System.Linq;

namespace qualetro.mime
{
    /// <summary>
    /// A header list in the order read.
    /// </summary>
    public class MimeHeaders : List<MimeHeader>
    {
        public MimeHeaders()
        {
        }

        internal MimeHeaders(IEnumerable<MimeKit.Header> headers) : base(headers.Select(header => new MimeHeader(header)))
        {
        }

        /// <summary>
        /// The first header with this name (any case), or null.
        /// </summary>
        public MimeHeader? GetHeaderByFieldName(string fieldName) =>
            Find(header => header.FieldName.Equals(fieldName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The unfolded, RFC 2047 decoded value of the first header with this name, or "".
        /// </summary>
        public string GetFieldValue(string fieldName) => GetHeaderByFieldName(fieldName)?.Header.Value ?? "";

        /// <summary>
        /// The whole value, parameters after ';' included (GetFieldValue cuts nothing either).
        /// </summary>
        public string GetFieldAndParameters(string fieldName) => GetFieldValue(fieldName);
    }
}
