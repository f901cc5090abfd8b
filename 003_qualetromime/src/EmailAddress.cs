using System.Linq;

namespace qualetro.mime
{
    /// <summary>
    /// One mailbox, parsed from "Name &lt;user@domain&gt;", "&lt;user@domain&gt;" or "user@domain".
    /// Email and Name are "" when missing or unparseable.
    /// </summary>
    public class EmailAddress
    {
        public EmailAddress(string text) : this(MimeKit.InternetAddressList.TryParse(text ?? "", out MimeKit.InternetAddressList list) ? list.Mailboxes.FirstOrDefault() : null)
        {
        }

        internal EmailAddress(MimeKit.MailboxAddress? mailbox)
        {
            Email = mailbox?.Address ?? "";
            Name = mailbox?.Name ?? "";
        }

        public string Email { get; }

        /// <summary>
        /// The decoded display name.
        /// </summary>
        public string Name { get; }
    }
}
