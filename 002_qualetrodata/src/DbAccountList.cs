/*
 * Stores and resolves mail accounts, domain groups, their domain names, login aliases and DKIM
 * settings in one SQLite database, opening a fresh connection for each public call. An address is
 * resolved in two hops: its domain name maps to a group ID through the domains table, then the
 * login and group map to an account ID through the logins table, and only then is the accounts row
 * read. The logins table mirrors each account's comma-joined Logins column, so every write to an
 * account's logins writes both. Passwords are stored as '#' followed by Security.Encrypt output;
 * reads decrypt them, and single-account reads write back encrypted any value still lacking the
 * prefix. Adding or deleting accounts and groups also calls the options handler, the login log
 * handler and the helpers' directory work, after the database statements.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using qualetro.mime;
using Microsoft.Extensions.Configuration;
using qualetro.utils;

namespace qualetro.data
{
    /// <summary>
    /// This class handles the account list stored in a SQLite database.
    /// </summary>
    public class DbAccountList : IAccountList
    {
        /// <summary>
        /// Used only to log a failed write-back of an encrypted password.
        /// </summary>
        private ILogger<DbAccountList> _logger;
        private IHelpers _helpers;
        /// <summary>
        /// The options and login log handlers are called after the database writes when accounts
        /// are added or deleted, keyed by account ID.
        /// </summary>
        private IAccountOptionsHandler _accountOptionsHandler;
        private ILoginsLogHandler _loginsLogHandler;

        /// <summary>
        /// Read once in the constructor; every method opens its own SqliteConnection from it, so no
        /// connection outlives a method call.
        /// </summary>
        private readonly string connString;
        /// <summary>
        /// Login name looked up in an address's domain by FindCatchAllAccount in place of the
        /// address's own login part.
        /// </summary>
        private readonly string catchAllAccountName;
        
        /// <summary>
        /// Initialize the class
        /// </summary>
        public DbAccountList(IConfiguration config, ILogger<DbAccountList> logger, IHelpers helpers,
            IAccountOptionsHandler accountOptionsHandler, ILoginsLogHandler loginsLogHandler)
        {
            _logger = logger;
            _helpers = helpers;
            _accountOptionsHandler = accountOptionsHandler;
            _loginsLogHandler = loginsLogHandler;
            // Falls back to a SQLite file at a relative data path when no DbConn connection string
            // is configured.
            connString = config.GetConnectionString("DbConn") ?? "Data Source=data/qualetro.dat";
            // Default catch-all login name when the setting is missing.
            catchAllAccountName = config.GetValue<string>("CatchAllAccountName") ?? "_catchall";
        }
        
        // --- private helpers ---

        /// <summary>
        /// Find a domain group by domain name using the domains table.
        /// </summary>
        private static string FindDomainGroupIdByDomainName(SqliteConnection conn, string domainName)
        {
            // A null or empty domain name maps to the fixed '_default' group without any query, so
            // lookups with no domain still resolve to a group.
            if (string.IsNullOrEmpty(domainName))
            {
                return "_default";
            }
            
            using var cmd = new SqliteCommand("SELECT GroupId FROM domains WHERE DomainName=@domainName COLLATE NOCASE", conn);
            cmd.Parameters.AddWithValue("@domainName", domainName);
            // Returns an empty string when no domains row matches, and callers such as FindAccount
            // and IsLocalAddress treat empty as an unknown domain. The match ignores letter case,
            // so 'A.ORG' finds 'a.org'.
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Find an account id by login name and domain group id using the logins table.
        /// </summary>
        private static string FindAccountIdByLoginNameAndDomainGroupId(SqliteConnection conn, string login, string groupId)
        {
            // Both login and group ID compare case-insensitively; if several rows match,
            // ExecuteScalar yields the AccountId of the first row returned.
            using var cmd = new SqliteCommand("SELECT AccountId FROM logins WHERE Login=@login COLLATE NOCASE AND GroupId=@groupId COLLATE NOCASE", conn);
            cmd.Parameters.AddWithValue("@login", login);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            // No match gives an empty string rather than null.
            return cmd.ExecuteScalar()?.ToString() ?? string.Empty;
        }

        #region Handle Query Strings
        /// <summary>
        /// Find a matching account for an incoming login address.
        /// </summary>
        /// <param name="login">Address to search for, in email address format.</param>
        /// <param name="password">Password.</param>
        /// <returns>Account if found, null otherwise.</returns>
        public Account AuthenticateAccount(string login, string password)
        {
            // Splits the address with StringUtils.SplitAddress and delegates to the three-argument
            // overload, so both overloads share the same lookup and password rules.
            var (loginName, domainName) = StringUtils.SplitAddress(login);
            return AuthenticateAccount(loginName, domainName, password);
        }

        /// <summary>
        /// Find a matching account for an incoming login address.
        /// </summary>
        /// <param name="loginName">Login name to search for within the domain.</param>
        /// <param name="domainName">Domain name to search for.</param>
        /// <param name="password">Password.</param>
        /// <returns>Account if found, null otherwise.</returns>
        public Account AuthenticateAccount(string loginName, string domainName, string password)
        {
            // FindAccount has already decrypted the stored password and, if it lacked the '#'
            // prefix, written it back encrypted.
            var account = FindAccount(loginName, domainName);
            
            if (account == null) return null;
            
            // Check if password is hashed (starts with "HASH_")
            if (account.Password.StartsWith("HASH_"))
            {
                // Strips the five-character 'HASH_' prefix and compares the rest with
                // Security.HashPassword of the supplied password. FindAccount writes such a value
                // back encrypted on first read, but it decrypts to the same 'HASH_' text, so this
                // branch keeps applying until a successful login replaces it.
                var hashedPassword = account.Password.Substring(5);
                var passwordHash = Security.HashPassword(password);
                // On a match the stored value is rewritten as '#' plus the encrypted plaintext,
                // and the call blocks on that write before returning the account; a wrong password
                // returns null with nothing written.
                if (passwordHash == hashedPassword)
                {
                    // Convert hashed password to encrypted version
                    UpdateHashedPasswordAsync(account.Id, account.ParentGroupId, password).Wait();
                    return account;
                }
                return null;
            }
            
            // Any other stored value, decrypted or never encrypted, must equal the supplied
            // password exactly under ordinal, case-sensitive comparison. A missing account and a
            // wrong password both yield null, so callers cannot tell the two apart.
            if (account.Password == password)
            {
                return account;
            }
            
            return null;
        }
        
        /// <summary>
        /// Update the account's password to encrypted version
        /// </summary>
        private async Task UpdateHashedPasswordAsync(string accountId, string groupId, string actualPassword)
        {
            // Opens its own connection, because FindAccount's connection has already been disposed
            // by the time AuthenticateAccount calls this.
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Matches on both AccountId and GroupId, using the ParentGroupId that FindAccount set
            // from the domain lookup.
            cmd.CommandText = "UPDATE accounts SET Password=@Password WHERE AccountId=@AccountId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@Password", "#" + Security.Encrypt(actualPassword));
            cmd.Parameters.AddWithValue("@AccountId", accountId);
            cmd.Parameters.AddWithValue("@GroupId", groupId);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Resolves login plus domain with three queries on one connection: domain to group ID,
        /// login and group to account ID, then the accounts row. Returns null when the domain is
        /// unknown or no accounts row matches.
        /// </summary>
        public Account FindAccount(string login, string domainName)
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            string groupId = FindDomainGroupIdByDomainName(conn, domainName);
            
            // An unknown domain stops here. An empty domainName never stops here, because it maps
            // to '_default'.
            if (string.IsNullOrEmpty(groupId)) return null;
            
            var accountId = FindAccountIdByLoginNameAndDomainGroupId(conn, login, groupId);
            
            // The row must carry both the resolved account ID and the resolved group, so equal
            // account IDs in different groups are kept apart.
            using var cmd = new SqliteCommand("SELECT * FROM accounts WHERE AccountId=@accountId AND groupId=@groupId", conn);
            cmd.Parameters.AddWithValue("@accountId", accountId);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            using var reader = cmd.ExecuteReader();
            if (reader.Read())
            {
                // Logins is stored comma-joined, so 'alice,al' becomes ['alice','al'] and an empty
                // column becomes a list holding one empty string. ParentGroupId comes from the
                // domain lookup, not the row. Admin reads NULL as false, while KeepCopies and
                // RecNo are converted without a NULL check.
                var account = new Account
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["AccountId"].ToString(),
                    Logins = reader["Logins"].ToString().Split(',').ToList(),
                    ParentGroupId = groupId,
                    Password = DecryptPassword(reader["Password"].ToString(), out var wasEncrypted),
                    FirstName = reader["FirstName"].ToString(),
                    LastName = reader["LastName"].ToString(),
                    KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                    ForwardTo = reader["ForwardTo"].ToString(),
                    MailFrom = reader["MailFrom"].ToString(),
                    Admin = reader["Admin"] != DBNull.Value && Convert.ToBoolean(reader["Admin"])
                };
                if (string.IsNullOrEmpty(account.MailFrom))
                {
                    account.MailFrom = login + "@" + domainName;
                }
                // A stored password that lacked the '#' prefix is encrypted and written back on
                // this same connection while the reader is still open. If that write fails,
                // EncryptPassword only logs it.
                if (!wasEncrypted)
                {
                    EncryptPassword(conn, account);
                }
                return account;
            }
            return null;
        }

        public Account FindAccountByEmailAddress(string address)
        {
            // Same lookup as FindAccount after splitting the address, so the MailFrom fallback
            // uses the split login and domain.
            var (login, domainName) = StringUtils.SplitAddress(address);
            return FindAccount(login, domainName);
        }

        public Account FindCatchAllAccount(string address)
        {
            // Only the address's domain is used and its login part is replaced by the configured
            // catch-all name, so every address in one domain resolves to the same catch-all
            // account, or to null if the domain or that account is missing.
            var (_, domainName) = StringUtils.SplitAddress(address);
            return FindAccount(catchAllAccountName, domainName);
        }
        
        /// <summary>
        /// Decrypt password if it starts with '#'.
        /// Returns the decrypted password, and sets isEncrypted to true if it was encrypted.
        /// </summary>
        private static string DecryptPassword(string encryptedPassword, out bool isEncrypted)
        {
            // Null, empty and unprefixed values pass through unchanged and are reported as not
            // encrypted; a stored 'pw1' returns 'pw1' with isEncrypted false.
            if (string.IsNullOrEmpty(encryptedPassword) || !encryptedPassword.StartsWith('#'))
            {
                isEncrypted = false;
                return encryptedPassword;
            }
            
            isEncrypted = true;
            // Drops the leading '#' and decrypts the rest, reversing the '#' plus Security.Encrypt
            // format used by every writer in this class.
            return Security.Decrypt(encryptedPassword.Substring(1));
        }

        /// <summary>
        /// Encrypt password and update the database if it's not already encrypted.
        /// </summary>
        private void EncryptPassword(SqliteConnection conn, Account account)
        {
            // Skips empty passwords and values that already start with '#'. Account.Password holds
            // decrypted text here, so a plaintext that itself begins with '#' is also left
            // unwritten.
            if (string.IsNullOrEmpty(account.Password) || account.Password.StartsWith('#'))
            {
                return;
            }
            
            // Same storage format the other writers use, which DecryptPassword reverses.
            var encryptedPassword = "#" + Security.Encrypt(account.Password);
            try
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE accounts SET Password=@Password WHERE AccountId=@AccountId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@Password", encryptedPassword);
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                // A failed write is logged and swallowed, so the lookup that triggered it still
                // returns the account with its plaintext password, and the row keeps its old
                // value.
                _logger.LogError(ex, "Error updating encrypted password for account {AccountId} in group {GroupId}", account.Id, account.ParentGroupId);
            }
        }

        /// <summary>
        /// Find a matching account for a domain group ID and account ID.
        /// </summary>
        public async Task<Account> FindAccountByIdAsync(string groupId, string accountId)
        {
            // Takes the first domain name listed for the group, used only for the MailFrom
            // fallback below. The domains query has no ORDER BY, so which domain comes first is
            // not fixed, and a group with no domains yields an empty name.
            string domainName = await GetDomainNamesForGroupIdAsync(groupId)
                .ContinueWith(t => t.Result.FirstOrDefault() ?? string.Empty);

            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            // Looks up the account by group and account ID directly, without going through the
            // domains or logins tables.
            using var cmd = new SqliteCommand("SELECT * FROM accounts WHERE AccountId=@AccountId AND GroupId = @GroupId", conn);
            cmd.Parameters.AddWithValue("@AccountId", accountId);
            cmd.Parameters.AddWithValue("@GroupId", groupId);
            
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var account = new Account
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["AccountId"].ToString(),
                    Logins = reader["Logins"].ToString().Split(',').ToList(),
                    ParentGroupId = groupId,
                    Password = DecryptPassword(reader["Password"].ToString(), out var wasEncrypted),
                    FirstName = reader["FirstName"].ToString(),
                    LastName = reader["LastName"].ToString(),
                    KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                    ForwardTo = reader["ForwardTo"].ToString(),
                    MailFrom = reader["MailFrom"].ToString(),
                    Admin = reader["Admin"] != DBNull.Value && Convert.ToBoolean(reader["Admin"])
                };
                // Writes back a plaintext password encrypted, as FindAccount does.
                if (!wasEncrypted)
                {
                    EncryptPassword(conn, account);
                }
                if (string.IsNullOrEmpty(account.MailFrom))
                {
                    account.MailFrom = account.Logins.FirstOrDefault() + "@" + domainName;
                }
                return account;
            }
            return null;
        }

        /// <summary>
        /// Find DKIM information for a domain name.
        /// </summary>
        public async Task<DKIM> FindDKIMByDomainNameAsync(string domainName)
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            // Compares the domain name with plain '=', without the COLLATE NOCASE that the domains
            // lookup uses.
            using var cmd = new SqliteCommand("SELECT * FROM dkim WHERE DomainName=@domainName", conn);
            cmd.Parameters.AddWithValue("@domainName", domainName);
            
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                return new DKIM
                {
                    Enable = Convert.ToBoolean(reader["Enable"]),
                    DomainName = reader["DomainName"].ToString(),
                    Selector = reader["Selector"].ToString(),
                    PrivateKey = reader["PrivateKey"].ToString(),
                    Algorithm = reader["Algorithm"].ToString(),
                    Canonicalization = reader["Canonicalization"].ToString()
                };
            }
            // No row yields a default-constructed DKIM rather than null, so callers always receive
            // an object.
            return new DKIM();
        }

        /// <summary>
        /// Tell if a to: or cc: address is for a local account by comparing the domain with our configuration.
        /// </summary>
        /// <param name="address">The address being tested.</param>
        /// <returns>True if the address is for one of our accounts, false otherwise.</returns>
        public bool IsLocalAddress(string address)
        {
            // Any string without '@', including an empty one, counts as local without touching the
            // database.
            if (!address.Contains('@'))
            {
                return true; // Not a fully qualified address, assume it's local
            }
            // The domain part from StringUtils.PickDomain is resolved like any other lookup. An
            // address is local when that lookup gives a non-empty group ID, which includes an
            // empty domain mapping to '_default'.
            var domainName = StringUtils.PickDomain(address);

            using var conn = new SqliteConnection(connString);
            conn.Open();
            return !string.IsNullOrEmpty(FindDomainGroupIdByDomainName(conn, domainName));
        }

        /// <summary>
        /// Check if a DKIM record already exists for the given domain.
        /// </summary>
        private static async Task<bool> DKIMExistsAsync(SqliteConnection conn, string domainName)
        {
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM dkim WHERE DomainName=@domainName", conn);
            cmd.Parameters.AddWithValue("@domainName", domainName);
            // SQLite returns COUNT(*) as a 64-bit integer, so the result is cast to long before
            // the comparison.
            return (long)await cmd.ExecuteScalarAsync() > 0;
        }

        /// <summary>
        /// Creates or updates a DKIM record for a domain.
        /// </summary>
        public async Task UpdateDKIMForDomainAsync(string domainName, DKIM dkim)
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            // Chooses UPDATE or INSERT from a separate existence check on the same connection.
            // Both statements bind the same six values, and the domainName argument is used in
            // either case, never dkim.DomainName.
            if (await DKIMExistsAsync(conn, domainName))
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"UPDATE dkim SET Enable=@Enable, Selector=@Selector, PrivateKey=@PrivateKey, Algorithm=@Algorithm, Canonicalization=@Canonicalization WHERE DomainName=@DomainName";
                cmd.Parameters.AddWithValue("@Enable", dkim.Enable);
                cmd.Parameters.AddWithValue("@Selector", dkim.Selector);
                cmd.Parameters.AddWithValue("@PrivateKey", dkim.PrivateKey);
                cmd.Parameters.AddWithValue("@Algorithm", dkim.Algorithm);
                cmd.Parameters.AddWithValue("@Canonicalization", dkim.Canonicalization);
                cmd.Parameters.AddWithValue("@DomainName", domainName);
                await cmd.ExecuteNonQueryAsync();
            }
            else
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT INTO dkim (DomainName, Enable, Selector, PrivateKey, Algorithm, Canonicalization) VALUES (@DomainName, @Enable, @Selector, @PrivateKey, @Algorithm, @Canonicalization)";
                cmd.Parameters.AddWithValue("@Enable", dkim.Enable);
                cmd.Parameters.AddWithValue("@Selector", dkim.Selector);
                cmd.Parameters.AddWithValue("@PrivateKey", dkim.PrivateKey);
                cmd.Parameters.AddWithValue("@Algorithm", dkim.Algorithm);
                cmd.Parameters.AddWithValue("@Canonicalization", dkim.Canonicalization);
                cmd.Parameters.AddWithValue("@DomainName", domainName);
                await cmd.ExecuteNonQueryAsync();
            }
        }

        #endregion

        #region Query functions
        // ----- query functions

        /// <summary>
        /// Get all accounts from the database.
        /// </summary>
        /// <returns>List of all accounts.</returns>
        public async Task<List<Account>> GetAllAccountsAsync()
        {
            var accounts = new List<Account>();
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = new SqliteCommand("SELECT * FROM accounts", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // ParentGroupId comes from each row's GroupId column here. Passwords are
                // decrypted, but unlike the single-account lookups, unprefixed ones are not
                // written back encrypted.
                accounts.Add(new Account
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["AccountId"].ToString(),
                    Logins = reader["Logins"].ToString().Split(',').ToList(),
                    ParentGroupId = reader["GroupId"].ToString(),
                    Password = DecryptPassword(reader["Password"].ToString(), out _),
                    FirstName = reader["FirstName"].ToString(),
                    LastName = reader["LastName"].ToString(),
                    KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                    ForwardTo = reader["ForwardTo"].ToString(),
                    MailFrom = reader["MailFrom"].ToString(),
                    Admin = reader["Admin"] != DBNull.Value && Convert.ToBoolean(reader["Admin"])
                });
            }
            return accounts;
        }

        /// <summary>
        /// Provide an alphabetical list of all domains for which we accept mail.
        /// </summary>
        public async Task<List<string>> GetAllDomainsAsync()
        {
            var domains = new List<string>();
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            // Sorting is done in SQL by DomainName across every group, so each domains row
            // contributes one entry.
            using var cmd = new SqliteCommand("SELECT DomainName FROM domains ORDER BY DomainName", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                domains.Add(reader["DomainName"].ToString());
            }
            return domains;
        }

        /// <summary>
        /// Gets accounts for a domain group.
        /// </summary>
        public async Task<List<Account>> GetAccountsForDomainGroupAsync(string groupId)
        {
            var accounts = new List<Account>();
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = new SqliteCommand("SELECT * FROM accounts WHERE GroupId=@groupId", conn);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                // Same row mapping as GetAllAccountsAsync, limited to one group, with
                // ParentGroupId taken from the argument. Plaintext passwords are not written back
                // encrypted here either.
                accounts.Add(new Account
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["AccountId"].ToString(),
                    Logins = reader["Logins"].ToString().Split(',').ToList(),
                    ParentGroupId = groupId,
                    Password = DecryptPassword(reader["Password"].ToString(), out _),
                    FirstName = reader["FirstName"].ToString(),
                    LastName = reader["LastName"].ToString(),
                    KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                    ForwardTo = reader["ForwardTo"].ToString(),
                    MailFrom = reader["MailFrom"].ToString(),
                    Admin = reader["Admin"] != DBNull.Value && Convert.ToBoolean(reader["Admin"])
                });
            }
            return accounts;
        }

        /// <summary>
        /// Get list of domain groups.
        /// </summary>
        public async Task<List<string>> GetDistinctDomainGroupsAsync()
        {
            var domainGroups = new List<string>();
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            // DISTINCT folds repeated GroupId rows, so each group appears once.
            using var cmd = new SqliteCommand("SELECT DISTINCT GroupId FROM domaingroups", conn);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                domainGroups.Add(reader["GroupId"].ToString());
            }
            return domainGroups;
        }

        /// <summary>
        /// Get the list of domains for a domain group.
        /// </summary>
        public async Task<List<string>> GetDomainNamesForGroupIdAsync(string groupId)
        {
            var domainNames = new List<string>();
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            // An unknown group gives an empty list. FindAccountByIdAsync and
            // GetDomainsForDomainGroupAsync both build on this list.
            using var cmd = new SqliteCommand("SELECT DomainName FROM domains WHERE GroupId=@groupId", conn);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            using var reader = await cmd.ExecuteReaderAsync();
            while (await reader.ReadAsync())
            {
                domainNames.Add(reader["DomainName"].ToString());
            }
            return domainNames;
        }

        /// <summary>
        /// Add domain name to a domain group using the domains table.
        /// </summary>
        public async Task AddDomainNameAsync(string groupId, string domainName)
        {
            // Both arguments must be non-empty. This method does not check whether the group
            // exists or whether the domain is already listed.
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO domains (GroupId, DomainName) VALUES (@groupId, @domainName)";
            cmd.Parameters.AddWithValue("@groupId", groupId);
            cmd.Parameters.AddWithValue("@domainName", domainName);
            await cmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Delete domain name from a domain group using the domains table.
        /// </summary>
        public async Task DeleteDomainNameAsync(string groupId, string domainName)
        {
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(domainName))
            {
                throw new ArgumentException("Group ID and domain name cannot be null or empty");
            }
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Removes the name only from the given group.
            cmd.CommandText = "DELETE FROM domains WHERE GroupId=@groupId AND DomainName=@domainName";
            cmd.Parameters.AddWithValue("@groupId", groupId);
            cmd.Parameters.AddWithValue("@domainName", domainName);
            await cmd.ExecuteNonQueryAsync();
            // Delete corresponding row in dkim table, if any
            using var deleteCmd = conn.CreateCommand();
            // Any DKIM row for the name is then removed too, matched on the domain name alone.
            deleteCmd.CommandText = "DELETE FROM dkim WHERE DomainName=@domainName";
            deleteCmd.Parameters.AddWithValue("@domainName", domainName);
            await deleteCmd.ExecuteNonQueryAsync();
        }

        /// <summary>
        /// Check if a login already exists in the logins table.
        /// </summary>
        public bool LoginExists(string groupId, string login)
        {
            // Null or empty arguments report false without a query.
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(login))
            {
                return false;
            }

            using var conn = new SqliteConnection(connString);
            conn.Open();
            // Login compares case-insensitively, so 'Alice' and 'alice' count as the same login
            // within one group.
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM logins WHERE GroupId=@groupId AND Login=@login COLLATE NOCASE", conn);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            cmd.Parameters.AddWithValue("@login", login);
            // SQLite's COUNT(*) comes back as a 64-bit integer, hence the cast to long.
            return (long)cmd.ExecuteScalar() > 0;
        }

        /// <summary>
        /// Generate an account ID from group ID and first login following the pattern: groupId_firstLogin
        /// </summary>
        private static string GenerateAccountId(string groupId, List<string> logins)
        {
            if (string.IsNullOrEmpty(groupId) || logins.Count == 0)
            {
                // Falls back to the first eight hex characters of a new GUID when there is no
                // group or no login. AddAccountAsync rejects empty login lists first, so from
                // there only an empty group reaches this branch.
                return Guid.NewGuid().ToString("n")[..8];
            }

            // Remove dashes and underscores from the group id
            string groupPrefix = groupId.Replace("-", "").Replace("_", "");
            string firstLogin = logins.FirstOrDefault();

            // Dashes and underscores are removed from the group but not from the login; group
            // 'my-group_1' with logins ['alice','al'] gives 'mygroup1_alice'.
            return $"{groupPrefix}_{firstLogin}";
        }

       /// <summary>
        /// Get an account by its unique ID.
        /// </summary>
        public async Task<Account> GetAccountAsync(string accountId)
        {
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            // Looks up by AccountId alone across all groups, and ParentGroupId then comes from the
            // row.
            cmd.CommandText = "SELECT * FROM accounts WHERE AccountId=@AccountId";
            cmd.Parameters.AddWithValue("@AccountId", accountId);
            
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                var account = new Account
                {
                    RecNo = Convert.ToInt32(reader["RecNo"]),
                    Id = reader["AccountId"].ToString(),
                    Logins = reader["Logins"].ToString().Split(',').ToList(),
                    ParentGroupId = reader["GroupId"].ToString(),
                    Password = DecryptPassword(reader["Password"].ToString(), out var wasEncrypted),
                    FirstName = reader["FirstName"].ToString(),
                    LastName = reader["LastName"].ToString(),
                    KeepCopies = Convert.ToBoolean(reader["KeepCopies"]),
                    ForwardTo = reader["ForwardTo"].ToString(),
                    MailFrom = reader["MailFrom"].ToString(),
                    Admin = reader["Admin"] != DBNull.Value && Convert.ToBoolean(reader["Admin"])
                };
                
                // Writes back a plaintext password encrypted, as the other single-account lookups
                // do.
                if (!wasEncrypted)
                {
                    EncryptPassword(conn, account);
                }
                return account;
            }
            return null;
        }

        /// <summary>
        /// Add new account using the database.
        /// </summary>
        public async Task AddAccountAsync(Account account)
        {
            ArgumentNullException.ThrowIfNull(account);
            // Requires a non-null account with at least one login before any database work.
            if (account.Logins == null || account.Logins.Count == 0)
            {
                throw new ArgumentException("Account must have at least one login");
            }
            
            // Check for duplicate logins in the group
            var duplicatedLogins = GetDuplicatedLoginsInAccount(account);
            // GetDuplicatedLoginsInAccount checks each login against the logins rows of the
            // account's group. Any hit aborts before anything is written, and the message lists
            // every clashing login.
            if (duplicatedLogins.Count > 0)
            {
                throw new InvalidOperationException($"The following logins already exist in the group: {string.Join(", ", duplicatedLogins)}");
            }
            
            // Generate AccountId if not provided
            if (string.IsNullOrEmpty(account.Id))
            {
                // An Id that is already set is kept as given; only a null or empty one is
                // generated.
                account.Id = GenerateAccountId(account.ParentGroupId, account.Logins);
            }
            
            // Insert account record
            using var conn = new SqliteConnection(connString);
            // The account row and the login rows are written on one connection without a
            // transaction, so if a later insert throws, the rows already written stay.
            await conn.OpenAsync();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "INSERT INTO accounts (AccountId, GroupId, Logins, Password, FirstName, LastName, KeepCopies, ForwardTo, MailFrom, Admin) VALUES (@AccountId, @GroupId, @Logins, @Password, @FirstName, @LastName, @KeepCopies, @ForwardTo, @MailFrom, @Admin)";
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                // Logins are stored comma-joined in the account row and also as one logins row
                // each below. The address lookups read only the logins rows, so both must be
                // written.
                cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                // The password is always stored encrypted with the '#' prefix.
                cmd.Parameters.AddWithValue("@Password", "#" + Security.Encrypt(account.Password));
                cmd.Parameters.AddWithValue("@FirstName", account.FirstName);
                cmd.Parameters.AddWithValue("@LastName", account.LastName);
                cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo);
                cmd.Parameters.AddWithValue("@MailFrom", account.MailFrom);
                cmd.Parameters.AddWithValue("@Admin", account.Admin);
                await cmd.ExecuteNonQueryAsync();
            }
            // Insert login records
            foreach (var login in account.Logins)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "INSERT INTO logins (Login, GroupId, AccountId) VALUES (@Login, @GroupId, @AccountId)";
                cmd.Parameters.AddWithValue("@Login", login);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                await cmd.ExecuteNonQueryAsync();
            }
            // Default options and on-disk directories are created only after all rows are written,
            // and they are keyed by the account.Id, which may have just been generated.
            await _accountOptionsHandler.AddDefaultOptionsAsync(account.Id);
            _helpers.AddDirectoriesForNewAccount(account);
        }

        /// <summary>
        /// Update an account using the database.
        /// If account.Password is empty, the password will NOT be updated.
        /// </summary>
        public async Task UpdateAccountAsync(Account account)
        {
            ArgumentNullException.ThrowIfNull(account);
            // Only a missing Id is rejected. ParentGroupId goes into the WHERE clause as given, so
            // a group that does not match the stored row updates no account row.
            if (string.IsNullOrEmpty(account.Id))
            {
                throw new ArgumentException("Account ID cannot be null or empty");
            }
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();

            // Check for logins that another account in the group already has
            var duplicatedLogins = GetDuplicatedLoginsInAccount(account).Where(login => FindAccountIdByLoginNameAndDomainGroupId(conn, login, account.ParentGroupId) != account.Id).ToList();
            if (duplicatedLogins.Count > 0)
            {
                throw new InvalidOperationException($"The following logins already exist in the group: {string.Join(", ", duplicatedLogins)}");
            }
            
            using var cmd = conn.CreateCommand();
            
            // Update account with or without changing password
            if (string.IsNullOrEmpty(account.Password))
            {
                // An empty Password leaves the stored password untouched. Null text fields are
                // written as empty strings.
                cmd.CommandText = "UPDATE accounts SET Logins=@Logins, FirstName=@FirstName, LastName=@LastName, KeepCopies=@KeepCopies, ForwardTo=@ForwardTo, MailFrom=@MailFrom, Admin=@Admin WHERE AccountId=@AccountId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                cmd.Parameters.AddWithValue("@FirstName", account.FirstName ?? "");
                cmd.Parameters.AddWithValue("@LastName", account.LastName ?? "");
                cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo ?? "");
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@MailFrom", account.MailFrom ?? "");
                cmd.Parameters.AddWithValue("@Admin", account.Admin);
            }
            else
            {
                // A non-empty Password replaces the stored one, encrypted with the '#' prefix.
                cmd.CommandText = "UPDATE accounts SET Logins=@Logins, Password=@Password, FirstName=@FirstName, LastName=@LastName, KeepCopies=@KeepCopies, ForwardTo=@ForwardTo, MailFrom=@MailFrom, Admin=@Admin WHERE AccountId=@AccountId AND GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@Logins", string.Join(",", account.Logins));
                cmd.Parameters.AddWithValue("@Password", "#" + Security.Encrypt(account.Password));
                cmd.Parameters.AddWithValue("@FirstName", account.FirstName ?? "");
                cmd.Parameters.AddWithValue("@LastName", account.LastName ?? "");
                cmd.Parameters.AddWithValue("@KeepCopies", account.KeepCopies);
                cmd.Parameters.AddWithValue("@ForwardTo", account.ForwardTo ?? "");
                cmd.Parameters.AddWithValue("@AccountId", account.Id);
                cmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                cmd.Parameters.AddWithValue("@MailFrom", account.MailFrom ?? "");
                cmd.Parameters.AddWithValue("@Admin", account.Admin);
            }
            await cmd.ExecuteNonQueryAsync();
            
            // Update login records: delete old ones and insert new ones
            using var deleteCmd = conn.CreateCommand();
            // The account's logins rows are replaced wholesale: every row with this AccountId is
            // deleted and one row is inserted per current login, matching the comma-joined column
            // written above.
            deleteCmd.CommandText = "DELETE FROM logins WHERE AccountId=@AccountId";
            deleteCmd.Parameters.AddWithValue("@AccountId", account.Id);
            await deleteCmd.ExecuteNonQueryAsync();
            
            foreach (var login in account.Logins)
            {
                using var insertCmd = conn.CreateCommand();
                insertCmd.CommandText = "INSERT INTO logins (Login, GroupId, AccountId) VALUES (@Login, @GroupId, @AccountId)";
                insertCmd.Parameters.AddWithValue("@Login", login);
                insertCmd.Parameters.AddWithValue("@GroupId", account.ParentGroupId);
                insertCmd.Parameters.AddWithValue("@AccountId", account.Id);
                await insertCmd.ExecuteNonQueryAsync();
            }
        }

        /// <summary>
        /// Delete an account from the database.
        /// </summary>
        public async Task DeleteAccountAsync(string groupId, string userId)
        {
            // Both IDs must be non-empty; userId is used as the account ID throughout.
            if (string.IsNullOrEmpty(groupId) || string.IsNullOrEmpty(userId))
            {
                throw new ArgumentException("Group ID and user ID cannot be null or empty");
            }
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            
            // Delete account record
            using var cmd = conn.CreateCommand();
            // The account row, its logins rows and its messages rows are removed in that order as
            // separate statements. The options, login log and files held by the handlers and
            // helpers are removed afterwards.
            cmd.CommandText = "DELETE FROM accounts WHERE AccountId=@AccountId AND GroupId=@GroupId";
            cmd.Parameters.AddWithValue("@AccountId", userId);
            cmd.Parameters.AddWithValue("@GroupId", groupId);
            await cmd.ExecuteNonQueryAsync();
            
            // Delete login records for this account
            using var deleteCmd = conn.CreateCommand();
            deleteCmd.CommandText = "DELETE FROM logins WHERE AccountId=@AccountId";
            deleteCmd.Parameters.AddWithValue("@AccountId", userId);
            await deleteCmd.ExecuteNonQueryAsync();
            
            // Delete messages for this account
            using var mailboxDeleteCmd = conn.CreateCommand();
            mailboxDeleteCmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId AND UserId=@UserId";
            mailboxDeleteCmd.Parameters.AddWithValue("@GroupId", groupId);
            mailboxDeleteCmd.Parameters.AddWithValue("@UserId", userId);
            await mailboxDeleteCmd.ExecuteNonQueryAsync();
            
            // The handlers and helpers run only after all three database deletes succeed. An
            // exception in any delete stops the cleanup there.
            await _accountOptionsHandler.DeleteAccountInfoAsync(userId);
            await _loginsLogHandler.DeleteLoginLogAsync(userId);
            _helpers.WipeAccount(groupId, userId);
        }

        /// <summary>
        /// Add group to the database.
        /// </summary>
        public async Task AddDomainGroupAsync(string newGroupId)
        {
            if (string.IsNullOrEmpty(newGroupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT INTO domaingroups (GroupId) VALUES (@GroupId)";
            cmd.Parameters.AddWithValue("@GroupId", newGroupId);
            await cmd.ExecuteNonQueryAsync();
            
            // The directory is created only after the insert succeeds; if the insert throws, no
            // directory is made.
            _helpers.AddDirectoryForNewDomainGroup(newGroupId);
        }

        /// <summary>
        /// Delete a domain group from the database.
        /// </summary>
        public async Task DeleteDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            
            // Get all account IDs for this domain group before deletion
            var accounts = await GetAccountsForDomainGroupAsync(groupId);
            // Account IDs are captured before any rows are deleted, because the per-account
            // cleanup at the end can no longer query them from the accounts table.
            var userIds = accounts.Select(a => a.Id).ToList();
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            
            // Delete domain group record
            using (var cmd = conn.CreateCommand())
            {
                // The deletes below run in sequence on one connection without a transaction.
                cmd.CommandText = "DELETE FROM domaingroups WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            
            // Delete the DKIM records of this domain group's domains, then the domains
            using (var cmd = conn.CreateCommand())
            {
                // Must run before the domains delete below, because its subquery finds the group's
                // domain names in the domains table.
                cmd.CommandText = "DELETE FROM dkim WHERE DomainName IN (SELECT DomainName FROM domains WHERE GroupId=@GroupId)";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM domains WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            
            // Delete all accounts for this domain group
            using (var cmd = conn.CreateCommand())
            {
                // Accounts and logins rows are removed by group, which covers every account
                // captured above.
                cmd.CommandText = "DELETE FROM accounts WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            
            // Delete all login records for this domain group
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM logins WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            
            // Delete all messages for this domain group
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DELETE FROM messages WHERE GroupId=@GroupId";
                cmd.Parameters.AddWithValue("@GroupId", groupId);
                await cmd.ExecuteNonQueryAsync();
            }
            
            // Delete all related tables data
            foreach (var userId in userIds)
            {
                // Per-account options, login logs and files are removed for each captured ID, and
                // then the group's own directory is wiped.
                await _accountOptionsHandler.DeleteAccountInfoAsync(userId);
                await _loginsLogHandler.DeleteLoginLogAsync(userId);
                _helpers.WipeAccount(groupId, userId);
            }
            
            _helpers.WipeDomainGroup(groupId);
        }

        /// <summary>
        /// Get domains for a domain group including their DKIM information.
        /// </summary>
        private async Task<List<Domain>> GetDomainsForDomainGroupAsync(string groupId)
        {
            // Names come from GetDomainNamesForGroupIdAsync on its own connection. Each name is
            // then re-read here and paired with its DKIM settings, which FindDKIMByDomainNameAsync
            // loads on another connection for each domain.
            var domainNames = await GetDomainNamesForGroupIdAsync(groupId);
            var domains = new List<Domain>();
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            
            foreach (var domainName in domainNames)
            {
                using var cmd = new SqliteCommand("SELECT * FROM domains WHERE DomainName=@domainName", conn);
                cmd.Parameters.AddWithValue("@domainName", domainName);
                using var reader = await cmd.ExecuteReaderAsync();
                if (await reader.ReadAsync())
                {
                    domains.Add(new Domain
                    {
                        Name = reader["DomainName"].ToString(),
                        DKIM = await FindDKIMByDomainNameAsync(reader["DomainName"].ToString()) ?? new DKIM()
                    });
                }
            }

            return domains;
        }

        /// <summary>
        /// Get a domain group by its unique ID.
        /// </summary>
        public async Task<DomainGroup> GetDomainGroupAsync(string groupId)
        {
            if (string.IsNullOrEmpty(groupId))
            {
                throw new ArgumentException("Group ID cannot be null or empty");
            }
            
            using var conn = new SqliteConnection(connString);
            await conn.OpenAsync();
            using var cmd = new SqliteCommand("SELECT * FROM domaingroups WHERE GroupId=@groupId", conn);
            cmd.Parameters.AddWithValue("@groupId", groupId);
            using var reader = await cmd.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // Returns null for an unknown group. For a known one, the domains and accounts are
                // loaded by separate calls, each opening its own connection while this reader is
                // still open.
                return new DomainGroup
                {
                    Id = reader["GroupId"].ToString(),
                    Domains = await GetDomainsForDomainGroupAsync(groupId),
                    Accounts = await GetAccountsForDomainGroupAsync(groupId)
                };
            }
            return null;
        }

        /// <summary>
        /// Get all login addresses (for list server use) for a given account.
        /// </summary>
        public async Task<List<string>> GetAllEmailsForAccount(Account account)
        {
            var domains = await GetDomainsForDomainGroupAsync(account.ParentGroupId);
            var result = new List<string>();
            foreach (var login in account.Logins)
            {
                foreach (var domain in domains)
                {
                    result.Add(login + "@" + domain.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Get the total number of domain groups.
        /// </summary>
        public int GetTotalDomainGroups()
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM domaingroups", conn);
            // Each counter runs one COUNT(*) on a fresh connection. Convert.ToInt32 throws
            // OverflowException if a count ever exceeds int.MaxValue.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        /// <summary>
        /// Get the total number of domains across all domain groups.
        /// </summary>
        public int GetTotalDomains()
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM domains", conn);
            // Counts domains rows, so a name listed in two groups counts twice.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Get the total number of accounts across all domain groups.
        /// </summary>
        public int GetTotalAccounts()
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM accounts", conn);
            // Counts accounts rows, one per account however many logins it has.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Get the total number of logins across all domain groups.
        /// </summary>
        public int GetTotalLogins()
        {
            using var conn = new SqliteConnection(connString);
            conn.Open();
            using var cmd = new SqliteCommand("SELECT COUNT(*) FROM logins", conn);
            // Counts logins rows, so an account with three logins adds three.
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Get logins that already exist in the account's group (for validation purposes).
        /// </summary>
        private List<string> GetDuplicatedLoginsInAccount(Account account)
        {
            var duplicatedLogins = new List<string>();
            foreach (var login in account.Logins)
            {
                // Each LoginExists call opens its own connection and matches the login
                // case-insensitively within ParentGroupId. An empty group or login returns false,
                // so such a login never counts as a duplicate.
                if (LoginExists(account.ParentGroupId, login))
                {
                    duplicatedLogins.Add(login);
                }
            }
            return duplicatedLogins;
        }

        #endregion
    }
}
