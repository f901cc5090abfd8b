/*
 * Plain record for one mailbag: the domains it covers, where its mail is delivered, a delivery
 * flag and the users it accepts.
 */
namespace qualetro.data
{
    public class Mailbag
    {
        public int RecNo { get; set; }
        public string Id { get; set; } = string.Empty;
        public List<string> Domains { get; set; } = [];
        public string DestinationServer { get; set; } = "mail.xyz.com";
        public int DestinationPort { get; set; } = 25;
        public bool AcceptOnlyIfDown { get; set; }
        public List<string> ValidUsers { get; set; } = [];
    }
}
