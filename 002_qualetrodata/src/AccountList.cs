using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using qualetro.utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data {

    /// <summary>
    /// Search for the account file and load it.
    /// </summary>

    public class AccountList : IAccountList {
        /// <summary>
        /// Load sets this path and every Save writes to it. Being static, it follows the most
        /// recent Load, not the instance that saves.
        /// </summary>
        [JsonIgnore]
        private static string fileName = string.Empty;


        /// <summary>
        /// Written as "$schema" so the saved file names its JSON schema.
        /// </summary>
        [JsonPropertyName("$schema")]
        public string Schema { get; set; } = "https://mailserver.example/schemas/accounts-schema.json#";

        public List<DomainGroup> DomainGroups { get; set; } = new List<DomainGroup>();

        /// <summary>
        /// Loads the account file.
        /// </summary>
        /// <param name="config">Configuration object</param>
        /// <returns>Returns the account file or an empty account file if not found.</returns>

        public static IAccountList Load(IConfiguration config) {

            // Falls back to "data/" when Storage:Data is not set. The directory is created first
            // so the Save calls below have somewhere to write.
            string storage = config.GetValue<string>("Storage:Data") ?? "data/";

            if (!Directory.Exists(storage))
                Directory.CreateDirectory(storage);
            fileName = Path.Combine(storage, "accounts.json");

            // Order of sources: the stored accounts.json wins, then the sample file, then an empty
            // list. Both fallbacks are saved, so the next start reads accounts.json.
            if (File.Exists(fileName)) {
                using var stream = File.OpenRead(fileName);
                return  JsonSerializer.Deserialize<AccountList>(stream)!;
            }

            // Relative path, so the sample is looked up in the process working directory, not in
            // storage.
            if (File.Exists("accounts.sample.json")) {
                using var stream = File.OpenRead("accounts.sample.json");
                AccountList acctlist = JsonSerializer.Deserialize<AccountList>(stream)!;
                // Writes the sample's contents to fileName as accounts.json. The sample file
                // itself is left untouched.
                acctlist.Save();
                return acctlist;
            }

            AccountList al = new AccountList();
            al.Save();
            return al;
        }

        /// <summary>
        /// Saves the account file.
        /// </summary>

        private void Save() {

            // OpenWrite does not truncate, so without this delete a shorter JSON would leave old
            // bytes at the end. File.Delete does nothing when the file is missing.
            File.Delete(fileName);

            using var stream = File.OpenWrite(fileName);
            JsonSerializer.Serialize<AccountList>(stream, this, new JsonSerializerOptions() { WriteIndented = true });
        }

        /// <summary>
        /// Find the default domain group.
        /// </summary>
        /// <returns>Returns the default domain group.</returns>

        private DomainGroup? FindDefaultDomainGroup() {
            // "_default" is matched case-insensitively and the first match wins. Empty ids on the
            // public lookups resolve here.
            foreach (DomainGroup dg in DomainGroups)
                if (string.Compare(dg.Id, "_default", true) == 0)
                    return dg;
            return null;
        }

        /// <summary>
        /// Find the domain group for the domain passed in.
        /// </summary>
        /// <param name="domainName">Domain name to find</param>
        /// <returns>Returns the domain group or null if not found.</returns>

        private DomainGroup? FindDomainGroupByDomainName(string? domainName) {
            // A null or empty domain resolves to the "_default" group, not to null.
            if (string.IsNullOrEmpty(domainName))
                return FindDefaultDomainGroup();
            // The first group listing the domain wins, compared case-insensitively. An unknown
            // domain gives null, not the default group.
            foreach (DomainGroup dg in DomainGroups) {
                foreach (var domain in dg.Domains)
                    if (string.Compare(domain.Name, domainName, true) == 0)
                        return dg;
            }
            return null;
        }

        /// <summary>
        /// Find the index of the domain group for the group id passed in.
        /// </summary>
        /// <param name="id">The group id to search for.</param>
        /// <returns>Returns the index of the domain group or -1 if not found.</returns> 

        public int FindDomainGroupIndexByDomainGroupId(string id) {
            // Returns a position so DeleteDomainGroupAsync can RemoveAt. Unlike
            // FindDomainGroupById, an empty id gets no default fallback.
            for (int i = 0; i < DomainGroups.Count; i++) {
                if (string.Compare(DomainGroups[i].Id, id, true) == 0)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Find the domain group for the group id passed in.
        /// </summary>
        /// <param name="id">The group id to search for.</param>
        /// <returns>Returns the domain group or null if not found.</returns>

        public DomainGroup? FindDomainGroupById(string id) {
            // An empty id means the "_default" group, so every public method taking a group id
            // acts on "_default" when given one.
            if (string.IsNullOrEmpty(id))
                return FindDefaultDomainGroup();
            foreach (DomainGroup dg in DomainGroups) {
                if (string.Compare(dg.Id, id, true) == 0)
                    return dg;
            }
            return null;

        }

        /// <summary>
        /// Find the account for the group id and account id passed in.
        /// </summary>
        /// <param name="groupId">The group id to search for.</param>
        /// <param name="userId">The user name to search for.</param>
        /// <returns>Returns the account or null if not found.</returns>

        public Account? FindAccountById(string groupId, string userId) {

            DomainGroup? dg = FindDomainGroupById(groupId);
            if (dg is null)
                return null;
            // Matches the account Id, not its login names, ignoring case.
            foreach (Account acct in dg.Accounts)
                if (string.Compare(acct.Id, userId, true) == 0)
                    return acct;
            return null;
        }

        /// <summary>
        /// Find the account for the login name and domain name passed in.
        /// </summary>
        /// <param name="loginName">The login name to search for.</param>
        /// <param name="domainName">The domain name to search for.</param>
        /// <returns>Returns the account or null if not found.</returns>

        public Account? FindAccount(string loginName, string domainName) {

            DomainGroup? dg = FindDomainGroupByDomainName(domainName);
            if (dg == null)
                return null;

            Account? acct = dg.FindAccount(loginName);
            if (acct == null)
                return null;

            // Records the owning group on the returned account. AddAccountAsync and
            // UpdateAccountAsync find the group through this field.
            acct.ParentGroupId = dg.Id;
            return acct;
        }

        /// <summary>
        /// Returns the DKIM for the domain passed in.
        /// </summary>
        /// <param name="domainName">The domain name to search for.</param>
        /// <returns>Returns null if not found.</returns>

        public DKIM? GetDKIMForDomain(string? domainName) {

            DomainGroup? dg = FindDomainGroupByDomainName(domainName);
            if (dg == null)
                return null;

            // Returns the DKIM of the domain entry whose name matches, ignoring case.
            foreach (var domain in dg.Domains) {
                if (string.Compare(domain.Name!, domainName, true) == 0)
                    return domain.DKIM;
            }

            return null!;

        }

        /// <summary>
        /// Find the account by looking up the email address.
        /// </summary>
        /// <param name="address">The address to search for.</param>
        /// <returns>Returns the account or null if not found.</returns>

        public Account? FindAccountByEmailAddress(string address) {
            StringUtils.SplitAddress(address, out string localPart, out string domain);
            return FindAccount(localPart, domain);
        }

        /// <summary>
        /// Check to see if the email address is a local address.
        /// If it is not then we need to queue the message.
        /// </summary>
        /// <param name="address">The address to search for.</param>
        /// <returns>Returns true or false.</returns>

        public bool IsLocalAddress(string address) {

            // An address with no "@" counts as local, so it is never queued.
            if (!address.Contains("@"))
                return true;

            string domainName = StringUtils.PickDomain(address);
            // Local means some group lists the domain. Having a matching account is not required.
            return FindDomainGroupByDomainName(domainName) != null;
        }

        /// <summary>
        /// Authenticate the account by looking up the password.
        /// </summary>
        /// <param name="loginName">The login name to search for.</param>
        /// <param name="domainName">The domain name to search for.</param>
        /// <param name="password">The password to search for.</param>
        /// <returns>Returns the account or null if not found.</returns>

        public Account? AuthenticateAccount(string loginName, string domainName, string password) {
            Account? acct = FindAccount(loginName, domainName);
            if (acct == null)
                return null;

            // Stored passwords are "#" followed by the Security.Encrypt output, compared ordinally
            // and case-sensitively. A match therefore needs Encrypt to give the same text for the
            // same input.
            if (string.Compare(acct.Password, "#" + Security.Encrypt(password), false) == 0)
                return acct;

            return null;
        }

        /// <summary>
        /// Checks to see if the login name exists in the given group.
        /// </summary>
        /// <param name="loginName">The login name to search for.</param>
        /// <param name="groupId">The group to search in.</param>
        /// <returns>Returns true or false.</returns>

        public bool LoginExists(string loginName, string groupId) {
            // A missing group throws instead of returning false. The login is checked against
            // every account's Logins in that group, ignoring case.
            var dg = FindDomainGroupById(groupId);
            if (dg == null)
                throw new Exception("Domain group was not found");

            foreach (Account acct in dg.Accounts)
                foreach (string login in acct.Logins)
                    if (string.Compare(login, loginName, true) == 0)
                        return true;

            return false;
        }

        /// <summary>
        /// Authenticate the account by looking up the password.
        /// </summary>
        /// <param name="login">The address to search for.</param>
        /// <param name="password">The password to search for.</param>
        /// <returns>Returns the account or null if not found.</returns>

        public Account? AuthenticateAccount(string login, string password) {
            // Splits "user@domain" into a local part and a domain, then uses the three-argument
            // overload.
            StringUtils.SplitAddress(login, out string localPart, out string domain);
            return AuthenticateAccount(localPart, domain, password);
        }

        /// <summary>
        /// Find the DKIM for the domain. (Async version)
        /// </summary>
        /// <param name="domainName">The domain name to search for.</param>
        /// <returns>Returns the DKIM object or null if not found.</returns>
        /// /// <exception cref="Exception"></exception>

        public async Task<DKIM?> FindDKIMByDomainNameAsync(string domainName) {

            // The work below is synchronous. Awaiting a completed task returns at once.
            await Task.CompletedTask;

            var dg = FindDomainGroupByDomainName(domainName);

            // Unlike GetDKIMForDomain, an unknown domain throws. A group that matched without a
            // matching entry returns a new DKIM rather than null.
            if (dg is null)
                throw new Exception("Domain group was not found");

            foreach (var domain in dg.Domains) {
                if (string.Compare(domainName, domain.Name, true) == 0)
                    return domain.DKIM;
            }

            return new DKIM();
        }

        /// <summary>
        /// Update the DKIM for the domain passed in. (Async version)
        /// </summary>
        /// <param name="domainName">The domain name to search for.</param>
        /// <param name="dkim">The DKIM object to update.</param>
        /// <exception cref="Exception"></exception>

        public async Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim) {

            var orgdkim = await FindDKIMByDomainNameAsync(domainName);
            if (orgdkim is null)
                throw new Exception("Original DKIM was not found");

            await Task.CompletedTask;
        }

        /// <summary>
        /// Async version to get all accounts from all domain groups.
        /// </summary>
        /// <returns>Returns a list of accounts.</returns>

        public async Task<List<Account>> GetAllAccountsAsync() {
            var accounts = new List<Account>();

            foreach (var dg in DomainGroups) {
                if (dg.Accounts != null) {
                    accounts.AddRange(dg.Accounts);
                }
            }

            await Task.CompletedTask;
            return accounts;
        }

        /// <summary>
        /// Async version to get all domains from all domain groups.
        /// </summary>
        /// <returns>Returns a list of domain names.</returns>

        public async Task<List<string>> GetAllDomainsAsync() {
            var domains = new List<string>();

            foreach (var dg in DomainGroups) {
                if (dg.Domains != null) {
                    // Distinct is ordinal. "a.com" in two groups is listed once, but "A.com" and
                    // "a.com" are both kept.
                    domains.AddRange(dg.Domains.Select(d => d.Name!));
                }
            }

            await Task.CompletedTask;
            return domains.Distinct().ToList();
        }

        /// <summary>
        /// Async version to get accounts for a specific group.
        /// </summary>
        /// <param name="groupId">The group ID to search for.</param>
        /// <returns>Returns a list of accounts.</returns>
        /// <exception cref="Exception"></exception>

        public async Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId) {
            var dg = FindDomainGroupById(groupId);
            
            if (dg is null)
                throw new Exception("Domain group was not found");

            await Task.CompletedTask;
            // Returns the group's own list, so changes made through it affect the loaded data but
            // are not saved.
            return dg.Accounts;
        }

        /// <summary>
        /// Async version to get distinct domain groups.
        /// </summary>
        /// <returns>Returns a list of group IDs.</returns>

        public async Task<List<string>> GetDistinctDomainGroupsAsync() {

            await Task.CompletedTask;
            // Distinct here is case-sensitive, while the id lookups ignore case.
            return DomainGroups.Select(dg => dg.Id).Distinct().ToList();
        }

        /// <summary>
        /// Async version to get domain names for a specific group.
        /// </summary>
        /// <param name="groupId">The group ID to search for.</param>
        /// <returns>Returns a list of domain names.</returns>
        /// <exception cref="Exception"></exception>

        public async Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId) {
            var dg = FindDomainGroupById(groupId);
            
            if (dg is null)
                throw new Exception("Domain group was not found");

            await Task.CompletedTask;
            return dg.Domains.Select(d => d.Name!).ToList();
        }

        /// <summary>
        /// Async version to add a domain name to a group.
        /// </summary>
        /// <param name="groupId">The group ID to search for.</param>
        /// <param name="domainName">The domain name to add.</param>
        /// <exception cref="Exception"></exception>

        public async Task AddDomainNameAsync(string groupId, string domainName) {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName)) {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }

            var dg = FindDomainGroupById(groupId);
            if (dg is null)
                throw new Exception("Domain group was not found");

            // Duplicates are checked only inside this group. If another group lists the same
            // domain, domain lookups return whichever group comes first.
            if (dg.Domains.Any(d => string.Compare(d.Name, domainName, true) == 0)) {
                throw new InvalidOperationException($"Domain '{domainName}' already exists in group '{groupId}'");
            }

            dg.Domains.Add(new Domain { Name = domainName });
            await Task.CompletedTask;
            // The domain is added before the save, so if Save throws the in-memory list still
            // holds it.
            Save();
        }

        /// <summary>
        /// Async version to delete a domain name from a group.
        /// </summary>
        /// <param name="groupId">The group ID to search for.</param>
        /// <param name="domainName">The domain name to delete.</param>
        /// <exception cref="Exception"></exception>

        public async Task DeleteDomainNameAsync(string groupId, string domainName) {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName)) {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }

            var dg = FindDomainGroupById(groupId);
            if (dg is null)
                throw new Exception("Domain group was not found");

            var existingDomain = dg.Domains.FirstOrDefault(d => string.Compare(d.Name, domainName, true) == 0);
            if (existingDomain is null) {
                throw new InvalidOperationException($"Domain '{domainName}' does not exist in group '{groupId}'");
            }

            dg.Domains.Remove(existingDomain);
            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to add a new account.
        /// </summary>
        /// <param name="account">The account to add.</param>
        /// <exception cref="Exception"></exception>

        public async Task AddAccountAsync(Account account) {
            if (account is null) {
                throw new ArgumentNullException(nameof(account), "Account cannot be null");
            }

            if (string.IsNullOrEmpty(account.Id)) {
                // "n" format gives 32 hex digits with no dashes.
                account.Id = Guid.NewGuid().ToString("n");
            }

            // A null or empty ParentGroupId places the account in "_default".
            var dg = FindDomainGroupById(account.ParentGroupId!);
            if (dg is null)
                throw new Exception("Domain group was not found");

            // Ids are unique only within one group; the same Id may exist in another group.
            if (dg.Accounts.Any(a => string.Compare(a.Id, account.Id, true) == 0)) {
                throw new InvalidOperationException($"Account with ID '{account.Id}' already exists in group '{dg.Id}'");
            }

            dg.Accounts.Add(account);
            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to update an existing account.
        /// </summary>
        /// <param name="account">The account to update.</param>
        /// <exception cref="Exception"></exception>

        public async Task UpdateAccountAsync(Account account) {
            if (account is null) {
                throw new ArgumentNullException(nameof(account), "Account cannot be null");
            }

            var dg = FindDomainGroupById(account.ParentGroupId!);
            if (dg is null)
                throw new Exception("Domain group was not found");

            var existingAccount = FindAccountById(account.ParentGroupId!, account.Id!);
            if (existingAccount is null) {
                throw new InvalidOperationException($"Account with ID '{account.Id}' does not exist in group '{dg.Id}'");
            }

            // Update the existing account properties
            existingAccount.Logins = account.Logins;
            existingAccount.Password = account.Password;
            existingAccount.FirstName = account.FirstName;
            existingAccount.LastName = account.LastName;
            existingAccount.KeepCopies = account.KeepCopies;
            existingAccount.ForwardTo = account.ForwardTo;

            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to delete an account.
        /// </summary>
        /// <param name="groupId">The group ID containing the account.</param>
        /// <param name="userId">The user ID to delete.</param>
        /// <exception cref="Exception"></exception>

        public async Task DeleteAccountAsync(string groupId, string userId) {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId)) {
                throw new ArgumentException("Group ID and user ID cannot be null or empty");
            }

            var dg = FindDomainGroupById(groupId);
            if (dg is null)
                throw new Exception("Domain group was not found");

            var account = FindAccountById(groupId, userId);
            if (account is null) {
                throw new InvalidOperationException($"Account with ID '{userId}' does not exist in group '{groupId}'");
            }

            dg.Accounts.Remove(account);
            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to add a new domain group.
        /// </summary>
        /// <param name="newGroupId">The new group ID to add.</param>
        /// <exception cref="Exception"></exception>

        public async Task AddDomainGroupAsync(string newGroupId) {
            if (string.IsNullOrEmpty(newGroupId)) {
                throw new ArgumentException("Group ID cannot be null or empty");
            }

            if (DomainGroups.Any(dg => string.Compare(dg.Id, newGroupId, true) == 0)) {
                throw new InvalidOperationException($"Group ID '{newGroupId}' already exists");
            }

            var newDomainGroup = new DomainGroup { Id = newGroupId };
            DomainGroups.Add(newDomainGroup);

            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to delete a domain group.
        /// </summary>
        /// <param name="groupId">The group ID to delete.</param>
        /// <exception cref="Exception"></exception>

        public async Task DeleteDomainGroupAsync(string groupId) {
            if (string.IsNullOrEmpty(groupId)) {
                throw new ArgumentException("Group ID cannot be null or empty");
            }

            // "_default" is protected, ignoring case, because empty ids and domains resolve to it.
            if (string.Compare(groupId, "_default", true) == 0) {
                throw new InvalidOperationException("Cannot delete the default group");
            }

            // Removes by position, so only the first group with this id, ignoring case, is
            // dropped.
            var index = FindDomainGroupIndexByDomainGroupId(groupId);
            if (index < 0) {
                throw new Exception("Domain group was not found");
            }

            DomainGroups.RemoveAt(index);
            await Task.CompletedTask;
            Save();
        }

        /// <summary>
        /// Async version to get a specific domain group.
        /// </summary>
        /// <param name="groupId">The group ID to retrieve.</param>
        /// <returns>Returns the domain group.</returns>
        /// <exception cref="Exception"></exception>

        public async Task<DomainGroup> GetDomainGroupAsync(string groupId) {
            var dg = FindDomainGroupById(groupId);
            
            if (dg is null)
                throw new Exception("Domain group was not found");

            await Task.CompletedTask;
            return dg;
        }

        /// <summary>
        /// Get total number of domain groups.
        /// </summary>
        /// <returns>Returns the count of domain groups.</returns>

        public int GetTotalDomainGroups() {
            return DomainGroups.Count;
        }

        /// <summary>
        /// Get total number of domains across all groups.
        /// </summary>
        /// <returns>Returns the total count of domains.</returns>

        public int GetTotalDomains() {
            return DomainGroups.Sum(dg => dg.Domains.Count);
        }

        /// <summary>
        /// Get total number of accounts across all groups.
        /// </summary>
        /// <returns>Returns the total count of accounts.</returns>

        public int GetTotalAccounts() {
            return DomainGroups.Sum(dg => dg.Accounts.Count);
        }

        /// <summary>
        /// Get total number of logins across all accounts.
        /// </summary>
        /// <returns>Returns the total count of logins.</returns>

        public int GetTotalLogins() {
            // Counts login names across every account in every group.
            return DomainGroups.Sum(dg => dg.Accounts.Sum(a => a.Logins.Count));
        }

    }
}
