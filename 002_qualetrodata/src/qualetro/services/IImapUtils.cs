using qualetro.mime;
using qualetro.data;
using System.Net.Sockets;

namespace qualetro.services
{
	/// <summary>
	/// A list of helper functions used for IMAP VelbeVio Mail Server.
	/// </summary>
	public interface IImapUtils
	{
		/// <summary>
		/// Convert a number of imap arguments into a list string.
		/// </summary>
		/// <param name="messageDataNames">The imap message data argument eg. "(FLAGS)", "FLAGS", "(flags internaldate uid)".</param>
		/// <param name="isUid">If true add UID to message data list, false otherwise.</param>
		/// <returns>A list of message data names with UID at index 0 if isUid is true eg. ["UID", "FLAGS, "INTERNALDATE", "UID"].</returns>
		List<string> FillMessageDataItems(string messageDataNames, bool isUid);

		/// <summary>
		/// Make and IMAP envelope based on rfc parameters.
		/// </summary>
		/// <param name="message">The message for which to produce the envelope.</param>
		/// <param name="internalDate">The message internal date.</param>
		/// <param name="defaultCharset">The default charset to use. Can be overriden by hints in the message itself.</param>
		/// <returns>The envelope.</returns>
		string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset);

		/// <summary>
		/// Generate a string representation of the IMAP BodyStructure command in an rfc3501 compliant manner.
		/// </summary>
		/// <param name="mimeItem">The mime section to use for getting the IMAP BodyStructure command.</param>
		/// <param name="addExtra">If true, add extra arguments, otherwise don't.</param>
		/// <returns>The string representation of the IMAP BodyStructure.</returns>
		string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra);

		/// <summary>
		/// Parse the ImapAppendCommand into mailbox name, flags, date, literal size to receive.
		/// The format is: append mailbox (flags) date {literalSize}.
		/// </summary>
		/// <param name="argument">The argument passed on to the APPEND command by the client.</param>
		/// <param name="mailboxName">The mailbox name.</param>
		/// <param name="flags">A list of flags (backslash is included).</param>
		/// <param name="internalDate">The internal date.</param>
		/// <param name="literalSize">The literal size to read from the client.</param>
		void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags, out DateTime internalDate, out int literalSize);

		/// <summary>
		/// Parse a body command and return the request section and parts.
		/// The general format is....
		/// A general format is this:
		///		HEADER
		///		TEXT
		///		1.2.3.4.MIME
		///		1.2.3.4.HEADER.FIELDS (date from)
		///		1.2.3.4.HEADER.FIELDS (date from to).
		/// </summary>
		/// <param name="command">The IMAP command in question.</param>
		/// <param name="sectionCmd">The section command (null, 'MIME', 'TEXT', 'HEADER', 'HEADER.FIELDS', 'HEADER.FIELDS.NOT').</param>
		/// <param name="partNumbers">A list of rfc part numbers (an rfc part number of 1.2.3 becomes [1, 2, 3]).</param>
		/// <param name="parameters">Any parameters such as 'date from'.</param>
		/// <param name="partialStart">The partial start number if any.</param>
		/// <param name="partialLength">The partial length number if any.</param>
		void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength);

		/// <summary>
		/// Parse the COPY command and return the required arguments.
		/// </summary>
		/// <param name="argument">All arguments for this command.</param>
		/// <param name="sequence">The IMAP sequence for which to perform this command.</param>
		/// <param name="destMailboxName">The destination mailbox for copied messages.</param>
		void ParseCopyCommand(string argument, out string sequence, out string destMailboxName);

		/// <summary>
		/// Parse an ExpungeCommand and return the sequence (the command does not require arguments, but the implementation handles it).
		/// </summary>
		/// <param name="argument">The argument for the expunge command.</param>
		/// <param name="sequence">The sequence.</param>
		void ParseExpungeCommandArgument(string argument, ref string sequence);

		/// <summary>
		/// Parse a FLAGS command.
		/// </summary>
		/// <param name="argument">Any arguments for the command.</param>
		/// <param name="sequence">The command sequence numbers to which flags apply.</param>
		/// <param name="cmd">The cmd to apply flags (SET, ADD, REMOVE).</param>
		/// <param name="flags">The flags: For a SET, REMOVE or ADD this could be a single '\Flagged', or a list of flags like '(\Answered \Flagged \Draft)'.</param>
		void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags);

		/// <summary>
		/// Parse a rename command into old and new mailbox names.
		/// </summary>
		/// <param name="argument">The arguments for the command.</param>
		/// <param name="oldMailboxName">The original mailbox name.</param>
		/// <param name="newMailboxName">The new mailbox name.</param>
		void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName);

		/// <summary>
		/// Parse a search commmand argument and return a list of search items.
		/// </summary>
		/// <param name="argument">The arguments for the search command.</param>
		/// <param name="maxPossible">The maximum possible.</param>
		/// <returns>The list of search items (searchCommands).</returns>
		List<string> ParseSearchCommandArgument(string argument, int maxPossible);

		/// <summary>
		/// Parse a status command into a mailbox name and status data items.
		/// </summary>
		/// <param name="argument">Arguments for the mailbox status command.</param>
		/// <param name="mailboxName">A local mailbox name.</param>
		/// <param name="statusDataItems">A list of MESSAGES, RECENT, UIDNEXT, UNSEEN items.</param>
		void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems);

		/// <summary>
		/// Take all of the command arguments and split into sequence and message data names.
		/// This generally is of the form '1 (FLAGS)' or 'FLAGS'.
		/// Not that quite often there is no command, such as SELECT. Just the mailbox name.
		/// </summary>
		void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames);
		
		/// <summary>
		/// Make a sql string used to query the database for matches.
		/// </summary>
		/// <param name="searchCommands">A list of search commands with index 0 of list being the command followed by the command arguments.</param>
		/// <param name="isUid">If true, this is a UID operation else it is a sequence.</param>
		/// <param name="maxPossible">The maximum possible number.</param>
		/// <param name="imapItems">A list of imap headers.</param>
		/// <returns>The sql string.</returns>
		string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems);

		/// <summary>
		/// Confirm that an email message matches all of the items in a search command.
		/// </summary>
		/// <param name="account">The account on which the search is being performed.</param>
		/// <param name="totalItems">The total number of approximate items in the actual database.</param>
		/// <param name="uid">The message uid.</param>
		/// <param name="number">The sequence number of the message within the mailbox.</param>
		/// <param name="userFolder">The mail box folder of the account.</param>
		/// <param name="imapItem">An imap item that represents this email message.</param>
		/// <param name="searchCommands">A list of search commands with first item of list being the search and the rest the arguments to the given search command.</param>
		/// <returns>True if this search command has found a match, otherwise false.</returns>
		bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands);
	}
}
