namespace qualetro.data
{
	/// <summary>
	/// Options that affect processing of smtp, imap, spam, and pop commands.
	/// </summary>
	public interface IOptions
	{
		/// <summary>
		/// Whether or not relay is allowed in smtp.
		/// </summary>
		bool AllowRelay { get; set; }

		/// <summary>
		/// Disable SMTP-AUTH.
		/// </summary>
		bool DisableSmtpAuth { get; set; }

		/// <summary>
		/// Bounces etc. 'from' email address.
		/// </summary>
		string BouncesFromEmail { get; set; }

		/// <summary>
		/// Bounces etc. 'from' name.
		/// </summary>
		string BouncesFromName { get; set; }

		/// <summary>
		/// True to activate DKIM processing, else false.
		/// The default is true.
		/// </summary>
		bool CheckDKIM { get; set; }

		/// <summary>
		/// True to activate DMARC processing, else false.
		/// The default is true.
		/// </summary>
		bool CheckDMARC { get; set; }

		/// <summary>
		/// True to activate SPF processing, else false.
		/// The default is true.
		/// </summary>
		bool CheckSpf { get; set; }

		/// <summary>
		/// A list of dns servers to use if not on a real server.
		/// </summary>
		List<string> DnsServers { get; set; }

		/// <summary>
		/// The queue page size used for delivery retries queue display.
		/// </summary>
		int DeliveryQueuePageSize { get; set; }

		/// <summary>
		/// The queue page size used for autolockout display.
		/// </summary>
		int AutoLockoutPageSize { get; set; }

		/// <summary>
		/// The amount of seconds of idling before an imap command is abandoned.
		/// </summary>
		int ImapIdleTimeout { get; set; }

		/// <summary>
		/// Gets/sets the name of this server.
		/// Also used for SMTP EHLO command.
		/// </summary>
		string LocalHost { get; set; }

		/// <summary>
		/// Gets/sets the name of this server.
		/// </summary>
		string ServerName { get; set; }

		/// <summary>
		/// Spam folder name.
		/// </summary>
		string SpamFolderName { get; set; }

		/// <summary>
		/// The ssl/tls protocols to use.
		/// </summary>
		List<string> SslProtocols { get; set; }

		/// <summary>
		/// Number of seconds command can idle for before connection is dropped.
		/// </summary>
		int Timeout { get; set; }

		/// <summary>
		/// Persists all current option values to storage; changed properties are not saved until
		/// this is called.
		/// </summary>
		Task UpdateAsync();
	}
}
