using qualetro.utils;

namespace qualetro.data
{
	/// <summary>
	/// Methods to manipulate Accounts.
	/// </summary>
	public interface IAccountList
	{
		/// <summary>
		/// Authenticate an account.
		/// </summary>
		/// <param name="login">The login to use.</param>
		/// <param name="password">The password to use.</param>
		/// <returns>The account if the credentials are found else returns null.</returns>
		Account AuthenticateAccount(string login, string password);

		/// <summary>
		/// Authenticate an account.
		/// </summary>
		/// <param name="loginName">The login name of the account.</param>
		/// <param name="domainName">The domain for which the login exists.</param>
		/// <param name="password">The password to use.</param>
		/// <returns>The account if the credentials are found else returns null.</returns>
		Account AuthenticateAccount(string loginName, string domainName, string password);

		/// <summary>
		/// Find an account by email address.
		/// </summary>
		/// <param name="address">The email address to search for.</param>
		/// <returns>The account or null if an account with the address could not be found.</returns>
		Account FindAccountByEmailAddress(string address);

		/// <summary>
		/// Find an account by login and domain (address).
		/// </summary>
		/// <param name="loginName">The login name of the account.</param>
		/// <param name="domainName">The domain for which the login exists.</param>
		/// <returns>The account if found else null.</returns>
		Account FindAccount(string loginName, string domainName);

		/// <summary>
		/// Find an account by id.
		/// </summary>
		/// <param name="groupId">The relevant group id.</param>
		/// <param name="userId">The user id for which to search.</param>
		/// <returns>The account if found else null.</returns>
		Task<Account> FindAccountByIdAsync(string groupId, string userId);

		/// <summary>
		/// Check if a login exists within a domain group.
		/// </summary>
		/// <param name="loginName">The login name to check.</param>
		/// <param name="groupId">The relevant group id.</param>
		/// <returns>True if the login exists, false otherwise.</returns>
		bool LoginExists(string loginName, string groupId);

		/// <summary>
		/// Returns the account that receives mail for unknown addresses in the domain, or null if
		/// the domain has none.
		/// </summary>
		Account FindCatchAllAccount(string address);

		/// <summary>
		/// Find DKIM info for a specific domain.
		/// </summary>
		/// <param name="domainName">The domain for which to return dkim information.</param>
		/// <returns>The dkim information or null if the domain was not found.</returns>
		Task<DKIM> FindDKIMByDomainNameAsync(string domainName);

		/// <summary>
		/// Get all accounts of an account server.
		/// </summary>
		/// <returns>The accounts.</returns>
		Task<List<Account>> GetAllAccountsAsync();

		/// <summary>
		/// Get all of domain names (including aliases) since they must be unique.
		/// </summary>
		/// <returns>The list of all domain names.</returns>
		Task<List<string>> GetAllDomainsAsync();

		/// <summary>
		/// Lists only the accounts that belong to the given domain group id.
		/// </summary>
		Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId);

		/// <summary>
		/// Get distinct domain group ids (does not duplicate).
		/// </summary>
		/// <returns>A list of distinct group ids.</returns>
		Task<List<string>> GetDistinctDomainGroupsAsync();

		/// <summary>
		/// Returns a list of domain names (including aliases) for a given group id.
		/// </summary>
		/// <param name="groupId">The group id to return info for.</param>
		/// <returns>A list of domain names for a given group id.</returns>
		Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId);

		/// <summary>
		/// Add a domain name to an account group.
		/// </summary>
		/// <param name="groupId">The group id for which to add a domain name.</param>
		/// <param name="domainName">The domain name to add.</param>
		Task AddDomainNameAsync(string groupId, string domainName);

		/// <summary>
		/// Delete a domain name from a group.
		/// </summary>
		/// <param name="groupId">The group id for which to delete a domain name.</param>
		/// <param name="domainName">The domain name to delete. You cannot delete the main domain name as this is the group id.</param>
		Task DeleteDomainNameAsync(string groupId, string domainName);

		/// <summary>
		/// Get an account by its account id.
		/// </summary>
		/// <param name="accountId">The account id.</param>
		/// <returns>The account.</returns>
		Task<Account> GetAccountAsync(string accountId);

		/// <summary>
		/// Add account.
		/// </summary>
		/// <param name="account">The account to add.</param>
		Task AddAccountAsync(Account account);

		/// <summary>
		/// Update account.
		/// </summary>
		/// <param name="account">The account to update.</param>
		Task UpdateAccountAsync(Account account);

		/// <summary>
		/// Delete an account.
		/// </summary>
		/// <param name="groupId">The relevant group id.</param>
		/// <param name="userId">The user id of the account to delete.</param>
		Task DeleteAccountAsync(string groupId, string userId);

		/// <summary>
		/// Add a group. A group is associated with a main domain name.
		/// </summary>
		/// <param name="newGroupId">The new group id. This is just the associated domain name associated with the group.</param>
		Task AddDomainGroupAsync(string newGroupId);

		/// <summary>
		/// Delete a domain group.
		/// </summary>
		/// <param name="groupId">The associated domain name of the group.</param>
		Task DeleteDomainGroupAsync(string groupId);

		/// <summary>
		/// Get a domain group.
		/// </summary>
		/// <param name="groupId">The id of the domain group to get.</param>
		/// <returns>The domain group.</returns>
		Task<DomainGroup> GetDomainGroupAsync(string groupId);

		/// <summary>
		/// Check if an address is local.
		/// </summary>
		/// <param name="address">The address to check.</param>
		/// <returns>True if it is local, false otherwise.</returns>
		bool IsLocalAddress(string address);

		/// <summary>
		/// Returns every address that reaches the account, including those under alias domains.
		/// </summary>
		Task<List<string>> GetAllEmailsForAccount(Account account);

		/// <summary>
		/// These counters are read synchronously and supply the totals shown by IServerInfo.
		/// </summary>
		int GetTotalDomainGroups();
		int GetTotalDomains();
		int GetTotalAccounts();
		int GetTotalLogins();

		/// <summary>
		/// Replaces the DKIM information for a domain.
		/// </summary>
		/// <param name="domainName">The domain for which to replace the dkim information.</param>
		/// <param name="dkim">The new dkim information.</param>
		Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim);
	}
}
