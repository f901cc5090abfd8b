using System;
using System.IO;
using System.Text;

namespace qualetro.mime
{
    /// <summary>
    /// A parsed e-mail message. Parsing and decoding are done by MimeKit; this class keeps the
    /// names the servers use.
    /// </summary>
    public class MimeMessage
    {
        private MimeKit.MimeMessage? message;
        private string text = "";

        public MimeMessage()
        {
        }

        public MimeMessage(string fileName)
        {
            using StreamReader reader = File.OpenText(fileName);
            Read(reader);
        }

        /// <summary>
        /// The top-level entity. Set Content.ReadOnlyHeaders before Read to parse header text only.
        /// </summary>
        public MimeItem Content { get; private set; } = new MimeItem(null);

        /// <summary>
        /// Message headers. After a full Read the Content-* headers are in Content.Headers; with
        /// ReadOnlyHeaders all headers are here.
        /// </summary>
        public MimeHeaders Headers { get; private set; } = new MimeHeaders();

        public EmailAddress From => new EmailAddress(RawValue("From"));
        public EmailAddresses To => new EmailAddresses(RawValue("To"));
        public EmailAddresses CC => new EmailAddresses(RawValue("Cc"));
        public EmailAddresses BCC => new EmailAddresses(RawValue("Bcc"));

        /// <summary>
        /// The Date header as written (its zone is not applied), or DateTime.MinValue.
        /// </summary>
        public DateTime Date => MimeKit.Utils.DateUtils.TryParse(RawValue("Date"), out DateTimeOffset date) ? date.DateTime : DateTime.MinValue;

        public string Subject => Headers.GetFieldValue("Subject");

        public static MimeMessage LoadHeaders(string headerText)
        {
            MimeMessage message = new MimeMessage { Content = { ReadOnlyHeaders = true } };
            message.Read(new StringReader(headerText));
            return message;
        }

        public void Read(TextReader reader)
        {
            text = reader.ReadToEnd();
            using MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text));
            if (Content.ReadOnlyHeaders)
            {
                Headers = new MimeHeaders(MimeKit.HeaderList.Load(stream));
                return;
            }

            message = MimeKit.MimeMessage.Load(stream);
            Headers = new MimeHeaders(message.Headers);
            Content = new MimeItem(message.Body);
        }

        /// <summary>
        /// Decoded text of the message's text/plain body, or null.
        /// </summary>
        public string GetTextPlainPart() => message?.TextBody;

        /// <summary>
        /// Decoded text of the message's text/html body, or null.
        /// </summary>
        public string GetTextHtmlPart() => message?.HtmlBody;

        /// <summary>
        /// The whole text as read.
        /// </summary>
        public override string ToString() => text;

        // Address headers are parsed from their raw value, so that encoded names with commas or
        // quotes stay one address.
        private string RawValue(string fieldName) =>
            Headers.GetHeaderByFieldName(fieldName) is MimeHeader header ? Encoding.UTF8.GetString(header.Header.RawValue) : "";
    }
}
