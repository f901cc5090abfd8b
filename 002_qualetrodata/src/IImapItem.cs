namespace qualetro.data
{
	/// <summary>
	/// Record for IMAP database table.
	/// The '\Recent' IMAP flags are stored separately and handled in the handler.
	/// </summary>
	public interface IImapItem
	{
		/// <summary>
		/// The index of ths item.
		/// </summary>
		int Index { get; set; }

		/// <summary>
		/// The UID of the item.
		/// </summary>
		int Uid { get; set; }

		/// <summary>
		/// Refers to the '\Answered' flag.
		/// </summary>
		bool Answered { get; set; }

		/// <summary>
		/// Refers to the '\Deleted' flag.
		/// </summary>
		bool Deleted { get; set; }

		/// <summary>
		/// Refers to the '\Draft' flag.
		/// </summary>
		bool Draft { get; set; }

		/// <summary>
		/// Refers to the '\Flagged' flag.
		/// </summary>
		bool Flagged { get; set; }

		/// <summary>
		/// Received date and time from email header.
		/// </summary>
		DateTime Received { get; set; }

		/// <summary>
		/// Refers to the '\Recent' flag.
		/// </summary>
		bool Recent { get; set; }

		/// <summary>
		/// The record number.
		/// </summary>
		int RecNo { get; set; }

		/// <summary>
		/// Refers to the '\Seen' flag.
		/// </summary>
		bool Seen { get; set; }

		/// <summary>
		/// Size of the original rfc mime email without line-termination octets.
		/// Octets are, basically, just bytes.
		/// </summary>
		int Size { get; set; }

		/// <summary>
		/// A unique id of the email.
		/// </summary>
		string Uidl { get; set; }

		/// <summary>
		/// Used for search by header.
		/// </summary>
		string Headers { get; set; }
	}
}
