using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace qualetro.mime
{
    /// <summary>
    /// One MIME entity (the message body or a part of it), wrapping a MimeKit entity.
    /// </summary>
    public class MimeItem
    {
        private static readonly MimeKit.FormatOptions CrLfOptions = new MimeKit.FormatOptions { NewLineFormat = MimeKit.NewLineFormat.Dos };
        private readonly MimeKit.MimeEntity? entity;
        private string? contentText;

        internal MimeItem(MimeKit.MimeEntity? entity)
        {
            this.entity = entity;
        }

        /// <summary>
        /// When true, MimeMessage.Read parses header text only.
        /// </summary>
        public bool ReadOnlyHeaders { get; set; }

        public bool IsMultipart => entity is MimeKit.Multipart;
        public bool IsText => entity != null && entity.ContentType.IsMimeType("text", "*");
        public List<MimeItem> SubItems => (entity as MimeKit.Multipart)?.Select(part => new MimeItem(part)).ToList() ?? new List<MimeItem>();
        public MimeHeaders Headers => entity == null ? new MimeHeaders() : new MimeHeaders(entity.Headers);

        /// <summary>
        /// "type/subtype", e.g. "text/plain".
        /// </summary>
        public string ContentType => entity?.ContentType.MimeType ?? "";
        public string CharSet => entity?.ContentType.Charset ?? "";
        public string Boundary => entity?.ContentType.Boundary ?? "";

        /// <summary>
        /// The Content-ID header as written, with its angle brackets.
        /// </summary>
        public string ContentId => entity?.Headers[MimeKit.HeaderId.ContentId]?.Trim() ?? "";
        public string FileName => (entity as MimeKit.MimePart)?.FileName ?? "";

        public Disposition ContentDisposition => entity?.ContentDisposition?.Disposition.ToLowerInvariant() switch
        {
            MimeKit.ContentDisposition.Attachment => Disposition.Attachment,
            MimeKit.ContentDisposition.Inline => Disposition.Inline,
            _ => Disposition.Unspecified,
        };

        /// <summary>
        /// The Content-Transfer-Encoding; 7bit when the header is absent.
        /// </summary>
        public MimeEncoding ItemEncoding => entity is MimeKit.MimePart part && part.ContentTransferEncoding != MimeKit.ContentEncoding.Default
            ? System.Enum.Parse<MimeEncoding>(part.ContentTransferEncoding.ToString())
            : MimeEncoding.SevenBit;

        /// <summary>
        /// The body as stored, without headers and still transfer-encoded, with CRLF line breaks.
        /// </summary>
        public string ContentText
        {
            get
            {
                if (contentText == null)
                {
                    using MemoryStream stream = new MemoryStream();
                    entity?.WriteTo(CrLfOptions, stream, true);
                    contentText = Encoding.UTF8.GetString(stream.ToArray());
                }
                return contentText;
            }
        }

        public List<string> ContentLines
        {
            get
            {
                List<string> lines = new List<string>();
                using StringReader reader = new StringReader(ContentText);
                for (string? line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    lines.Add(line);
                }
                return lines;
            }
        }

        /// <summary>
        /// The body for BODY[n.TEXT]: for an attached message its body without its headers,
        /// otherwise ContentText.
        /// </summary>
        public string Text => entity is MimeKit.MessagePart attached ? new MimeItem(attached.Message?.Body).ContentText : ContentText;
    }
}
