using qualetro.mime;
using System.Threading.Tasks;

namespace qualetro.data
{
	/// <summary>
	/// A suite of helper functions to help with VelbeVio Mail Server.
	/// </summary>
	public interface IHelpers
	{
		/// <summary>
		/// Generate email mailbox folder name.
		/// </summary>
		/// <param name="account">The account for which to generate a folder name.</param>
		/// <param name="mailboxName">The name of the mailbox to generate.</param>
		/// <param name="createIfDoesNotExist">If true, create the necessary structure if it doesn't exist.</param>
		/// <returns>The mail folder name.</returns>
		string GenerateFolderName(Account account, string mailboxName = "INBOX", bool createIfDoesNotExist = true);

		/// <summary>
		/// Generate the folder name for a domain group.
		/// </summary>
		/// <param name="groupId">The group domain for which to generate a group folder name.</param>
		/// <returns>The group folder name.</returns>
		string GenerateDomainGroupFolderName(string groupId);

		/// <summary>
		/// Get the base mailbox directory associated with a particular account.
		/// </summary>
		/// <param name="account">The account for which to get the root.</param>
		/// <returns>The mailbox root.</returns>
		string GetMailboxRoot(Account account);

		/// <summary>
		/// Generate an email filename.
		/// </summary>
		/// <param name="account">The account for which to generate the filename.</param>
		/// <param name="uidl">The unique id to use for this email message.</param>
		/// <param name="mailboxName">The name of the relevant mailbox.</param>
		/// <returns>The complete filename (full path).</returns>
		string GenerateEmailFileName(Account account, string uidl, string mailboxName = "INBOX");

		/// <summary>
		/// Wipe an account.
		/// </summary>
		/// <param name="groupId">The group id for the account.</param>
		/// <param name="userId">The user id for the account.</param>
		void WipeAccount(string groupId, string userId);

		/// <summary>
		/// Wipe a complete domain group.
		/// </summary>
		/// <param name="groupId">The group id to wipe.</param>
		void WipeDomainGroup(string groupId);

		/// <summary>
		/// Get the local host name.
		/// </summary>
		/// <returns>The local host name.</returns>
		string GetLocalhost();

		/// <summary>
		/// Add directories for a new account, but only if it doesn't exist.
		/// </summary>
		/// <param name="account">The account for which to add mailbox directories.</param>
		void AddDirectoriesForNewAccount(Account account);

		/// <summary>
		/// Add directory for a new domain group, if it doesn't exist.
		/// </summary>
		/// <param name="groupId">The group id for which to add a "root" folder.</param>
		void AddDirectoryForNewDomainGroup(string groupId);

		/// <summary>
		/// Get the date of the last adjustment of a time of day interval.
		/// </summary>
		/// <returns>The last adjustment date.</returns>
		Task<DateTime> GetLastAdjustmentDateAsync();

		/// <summary>
		/// Save the last adjustment date to server settings.
		/// </summary>
		/// <param name="date">The date to set.</param>
		Task SetLastAdjustmentDateAsync(DateTime date);

		/// <summary>
		/// Get the date of the last abuse db update.
		/// </summary>
		/// <returns>The last update date.</returns>
		Task<DateTime> GetAbuseDbLastUpdateDateAsync();

		/// <summary>
		/// Save the last abuse db update to server settings.
		/// </summary>
		/// <param name="date">The date to set.</param>
		Task SetAbuseDbLastUpdateDateAsync(DateTime date);

		/// <summary>
		/// Gets the date that the server settings autolockout was last cleaned up.
		/// </summary>
		Task<DateTime> GetLastAutolockoutCleanupDateAsync();

		/// <summary>
		/// Returns the date of the last database vacuum, used to schedule the next one.
		/// </summary>
		Task<DateTime> GetLastVacuumDateAsync();
		
		/// <summary>
		/// Save a new last autolockout cleanup date.
		/// </summary>
		/// <param name="date">The new date to set.</param>
		Task SetLastAutolockoutCleanupDateAsync(DateTime date);

		/// <summary>
		/// Gets the server last start date (persisted).
		/// </summary>
		/// <returns>The persisted last start date.</returns>
		Task<DateTime> GetLastServerStartDateTimeAsync();
		
		/// <summary>
		/// Update last server start date only for permanent restarts (we don't care about service restarts or updates).
		/// </summary>
		Task SetLastServerStartDateTimeAsync(DateTime date);
	}
}
