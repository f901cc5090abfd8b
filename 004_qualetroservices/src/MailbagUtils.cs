using qualetro.data;
using qualetro.utils;

namespace qualetro.services
{
    public class MailbagUtils : IMailbagUtils
    {
        private readonly ServerSettings serverSettings;

        public MailbagUtils(ServerSettings serverSettings)
        {
            this.serverSettings = serverSettings;
        }
        /// <summary>
        /// Finds a corresponding profile based on the provided email address.
        /// </summary>
        /// <param name="email">The email address for which to find the mailbag.</param>
        /// <returns>The mailbag associated with the provided email address, or null if not found.</returns>
        public Mailbag FindMailbag(string email)
        {
            //1. Extract the domain
            var domain = StringUtils.PickDomain(email);
            // An address with no domain part cannot match any mailbag, so the lookup stops here
            // instead of scanning the settings.
            if (string.IsNullOrEmpty(domain))
            {
                return null;
            }
            //2. Check if the domain is on the server's list
            foreach (var mb in serverSettings.Mailbags)
            {
                // Mailbags are searched in settings order and the first one listing the domain
                // wins, so a domain listed under two mailbags always resolves to the earlier one.
                foreach (var dom in mb.Domains)
                {
                    if (string.Equals(dom, domain, StringComparison.OrdinalIgnoreCase))
                    {
                        return mb;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The domain must belong to this mailbag before the user list is consulted; a matching
        /// user name under a foreign domain is rejected.
        /// </summary>
        public bool UserValid(Mailbag mailbag, string email)
        {
            // Extract both user and domain
            StringUtils.SplitAddress(email, out string user, out string domain);
            // Check if domain is valid
            bool bDomainFound = false;
            foreach (var str in mailbag.Domains)
            {
                if (string.Compare(str, domain, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    bDomainFound = true;
                    break;
                }
            }
            if (!bDomainFound)
            {
                return false;
            }
            // If list of users not defined for the mailbag, then Domain Valid = User Valid.  Else..
            if (mailbag.ValidUsers is null || (mailbag.ValidUsers.Count == 0))
            {
                return true;
            }
            foreach (var str in mailbag.ValidUsers)
            {
                if (string.Compare(str, user, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
