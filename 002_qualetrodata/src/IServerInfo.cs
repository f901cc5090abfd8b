using qualetro.utils;
using System;

namespace qualetro.data
{
	/// <summary>
	/// Server Info
	/// </summary>
	public interface IServerInfo
	{
		/// <summary>
		/// Returns the version of VelbeVio Mail Server.
		/// </summary>
		string Version { get; }

		/// <summary>
		/// Get date and time of server start.
		/// </summary>
		DateTime LastStartDate { get; }

		/// <summary>
		/// Get total number of accounts.
		/// </summary>
		int TotalAccounts { get; }

		/// <summary>
		/// Get the total number of domain groups.
		/// </summary>
		int TotalDomainGroups { get; }

		/// <summary>
		/// Get the total number of domains (including aliases).
		/// </summary>
		int TotalDomains { get; }
		/// <summary>
		/// Total number of logins, taken from IAccountList.GetTotalLogins.
		/// </summary>
		int TotalLogins { get; }

		/// <summary>
		/// Returns an uptime string that looks like this: "17 days, 11:00:59".
		/// </summary>
		/// <returns>The uptime string.</returns>
		string GetUptimeString();

		/// <summary>
		/// Is spam assassin filtering enabled?
		/// </summary>
		bool SpamAssassinEnabled { get; }

		/// <summary>
		/// Is OpenAI filtering enabled?
		/// </summary>
		bool OpenAIEnabled { get; }
		/// <summary>
		/// Flags that report whether each optional filter or protection feature is currently
		/// enabled.
		/// </summary>
		bool GeminiEnabled { get; }
		bool AutoLockoutEnabled { get; }
		bool AbuseIPDbEnabled { get; }
	}
}
