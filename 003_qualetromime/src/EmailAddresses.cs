using System.Collections.Generic;
using System.Linq;

namespace qualetro.mime
{
    /// <summary>
    /// The mailboxes of an address list such as a To header (group members included).
    /// </summary>
    public class EmailAddresses : List<EmailAddress>
    {
        public EmailAddresses(string text)
        {
            if (MimeKit.InternetAddressList.TryParse(text ?? "", out MimeKit.InternetAddressList list))
            {
                AddRange(list.Mailboxes.Select(mailbox => new EmailAddress(mailbox)));
            }
        }
    }
}
