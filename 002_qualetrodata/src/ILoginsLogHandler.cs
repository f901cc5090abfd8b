namespace qualetro.data
{
	/// <summary>
	/// Common interface for account logins history.
	/// </summary>
	public interface ILoginsLogHandler
	{
		/// <summary>
		/// Add a login to a history table.
		/// </summary>
		/// <param name="accountId">The account id.</param>
		/// <param name="ipAddress">The IP address.</param>
		/// <param name="protocol">The protocol.</param>
		Task AddLoginLogAsync(string accountId, string ipAddress, string protocol);

		/// <summary>
		/// Retrieve logins for a specific account.
		/// </summary>
		/// <param name="accountId">The associated account id.</param>
		/// <param name="count">The desired maximum number of records.</param>
		/// <returns>A list of logins associated with the account id.</returns>
		Task<List<LoginsLog>> GetLoginLogsAsync(string accountId, int count);

		/// <summary>
		/// Delete all login logs for a specific account.
		/// </summary>
		/// <param name="accountId">The associated account id.</param>
		Task DeleteLoginLogAsync(string accountId);

		/// <summary>
		/// Wipe all data before a specific date.
		/// </summary>
		/// <param name="before">The date on which data is to be wiped.</param>
		Task WipeOldLoginsAsync(DateTime before);
	}
}
