using qualetro.utils;

namespace qualetro.data
{
	/// <summary>
	/// Stores per-account options, keyed by account id.
	/// </summary>
	public interface IAccountOptionsHandler
	{
		/// <summary>
		/// Get the options for an account.
		/// </summary>
		/// <param name="accountId">The associated account id.</param>
		/// <returns>The handler options.</returns>
		Task<AccountOptions> GetAccountOptionsAsync(string accountId);

		/// <summary>
		/// Save options to the database.
		/// </summary>
		/// <param name="options">The options to update the settings.</param>
		Task SaveAccountOptionsAsync(AccountOptions options);

		/// <summary>
		/// Completely remove a account entry from the database.
		/// </summary>
		/// <param name="accountId">The account id to remove.</param>
		Task DeleteAccountInfoAsync(string accountId);

		/// <summary>
		/// Add default options in case of server upgrade.
		/// </summary>
		/// <param name="accountId">The account id for which to add default options if necessary.</param>
		Task AddDefaultOptionsAsync(string accountId);
	}
}
