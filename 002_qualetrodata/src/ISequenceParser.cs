namespace qualetro.data
{
	/// <summary>
	/// Sequence parser used by both imap and pop.
	/// </summary>
	public interface ISequenceParser
	{
		/// <summary>
		/// Convert an imap/pop3 sequence into a list of indecies.
		/// </summary>
		/// <param name="sequence">The sequence to convert.</param>
		/// <param name="maxNumber">The maximum acceptable number.</param>
		/// <returns>A list of indexes, starting at 0 for the first index.</returns>
		List<long> GetNumbersFromSequence(string sequence, long maxNumber);

		/// <summary>
		/// Convert a sequence into a sql query.
		/// </summary>
		/// <param name="sequence">The sequence to use.</param>
		/// <param name="maxNumber">The maximum sequence number.</param>
		/// <param name="imapItems">A list of imap items.</param>
		/// <returns>The completed sql query.</returns>
		string SequenceToSql(string sequence, long maxNumber, List<ImapItem> imapItems);
	}
}
