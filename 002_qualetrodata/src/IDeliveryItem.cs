namespace qualetro.data
{
	/// <summary>
	/// Object for storing message delivery details.
	/// </summary>
	public interface IDeliveryItem
	{
		/// <summary>
		/// Attempts to deliver the email message.
		/// </summary>
		int Attempts { get; set; }

		/// <summary>
		/// The message filename.
		/// </summary>
		string FileName { get; set; }

		/// <summary>
		/// The message "from" address.
		/// </summary>
		string From { get; set; }

		/// <summary>
		/// The history of this email delivery.
		/// </summary>
		string History { get; set; }

		/// <summary>
		/// The next delivery attempt date and time.
		/// </summary>
		DateTime NextAttemptTime { get; set; }

		/// <summary>
		/// Generate "to" addresses delimited by semi-colons.
		/// </summary>
		/// <returns>The addresses.</returns>
		string GenerateToAddresses();

		/// <summary>
		/// Gets return of semi-colon delimited addresses as a string list.
		/// </summary>
		/// <returns>The list of addresses.</returns>
		List<string> GetToAddresses();

		/// <summary>
		/// True if this is a delivery to a mailbag account.
		/// Else, false.
		/// If false, MailbagServer and MailbagPort are not used.
		/// </summary>
		bool IsMailbagDelivery { get; set; }

		/// <summary>
		/// Returns the mailbag server for this delivery.
		/// </summary>
		string MailbagServer { get; set; }

		/// <summary>
		/// Returns the mailbag port for this delivery.
		/// </summary>
		int MailbagPort { get; set; }

		/// <summary>
		/// Record number.
		/// </summary>
		int RecNo { get; set; }

		/// <summary>
		/// A list of email (destination) addresses.
		/// </summary>
		List<string> To { get; set; }

		/// <summary>
		/// The domain of the destination address.
		/// </summary>
		string TargetDomain { get; set; }
	}
}
