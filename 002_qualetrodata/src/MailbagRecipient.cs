/*
 * Pairs an email address with the mailbag it belongs to.
 */
namespace qualetro.data
{
    public class MailbagRecipient
    {
        public string? EmailAddress { get; set; }
        public Mailbag? Mailbag { get; set; }
    }
}
