namespace qualetro.data
{
	/// <summary>
	/// Spam settings used for VelbeVio Mail Server.
	/// </summary>
	public interface ISpamAssassinSettings
	{
		/// <summary>
		/// True if spam assassin processing is enabled, else false.
		/// </summary>
		bool Enable { get; set; }

		/// <summary>
		/// Largest message size sent to SpamAssassin for checking.
		/// </summary>
		int MaxSize { get; set; }

		/// <summary>
		/// The port where spam assassin server is listening on
		/// </summary>
		int Port { get; set; }

		/// <summary>
		/// The url of the spam assassin server
		/// </summary>
		string Server { get; set; }

		/// <summary>
		/// What to do if spam is detected.
		/// </summary>
		SpamAction SpamAction { get; set; }

		/// <summary>
		/// Persists the current property values.
		/// </summary>
		Task UpdateAsync();
	}
}
