namespace qualetro.data
{
	/// <summary>
	/// Pop index item used for manipulation of the POP mailbox.
	/// </summary>
	public interface IPopItem
	{
		/// <summary>
		/// Whether or not this item is marked as deleted.
		/// </summary>
		bool Deleted { get; set; }

		/// <summary>
		/// Size of the original rfc mime email without line-termination octets.
		/// Octets are just bytes, basically.
		/// </summary>
		int Size { get; set; }

		/// <summary>
		/// A unique id of the email.
		/// </summary>
		string UIDL { get; set; }
	}
}
