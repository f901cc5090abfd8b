namespace qualetro.data
{
	/// <summary>
	/// Choices of spam options when spam is detected by a spam filter.
	/// </summary>
	public enum SpamAction
	{
		/// <summary>
		/// These numbers may be stored in settings, so existing values must not be renumbered.
		/// </summary>
		None = 0, // Do nothing.
		Reject = 1, // Reject the email message (SMTP error).
		Quarantine = 2, // Quarantine the message (copy to the spam folder).
	}
}
