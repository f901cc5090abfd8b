/*
 * Groups domains with their accounts under a fresh hex id; FindAccount returns the first account
 * listing the login name, compared case-insensitively, or null if none does.
 */
namespace qualetro.data;

public class DomainGroup
{
    public string Id { get; set; } = Guid.NewGuid().ToString("n");
    public List<Domain> Domains { get; set; } = new List<Domain>();
    public List<Account> Accounts { get; set; } = new List<Account>();

    public Account? FindAccount(string loginName)
    {
        foreach (var act in this.Accounts)
        {
            foreach (var login in act.Logins)
            {
                if (string.Compare(login, loginName, StringComparison.OrdinalIgnoreCase) == 0)
                    return act;
            }
        }

        return null;
    }
}
