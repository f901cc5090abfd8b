/*
 * Declares the mail store and delivery-queue contract. POP callers retrieve items and purge a
 * chosen subset. Incoming mail is written to a mailbox folder or appended to the remote or mailbag
 * delivery queue. Delivery callers fetch a batch sized by their thread limit, make start and end
 * calls for each item, and retry or reschedule items. IMAP support covers UID counters, flags,
 * fetch, search and folder changes, and several of these calls take raw SQL text.
 */
using qualetro.data;

namespace qualetro.services
{
    public interface IMailHandler
    {

        #region Generic Plugin Interface

        List<IPopItem> RetrievePopItems (Account account);

        /// <summary>
        /// The items to purge are passed in explicitly, so the whole mailbox is not purged; the
        /// result is an int.
        /// </summary>
        int PurgePopMessages (Account account, List<IPopItem> popItems);

        Task AdjustMailboxesAsync ();



        #endregion

        void CreateProtocolLogsDirectory ();

        void ClearProtocolLogs ();

        #region Mail handling

        Task<int> DeliverMailToMailboxAsync (Account account, string folderName, string mailData, string fromAddress);

        Task AppendToDeliveryQueueAsync (RemoteDeliveryItem item);

        Task CopyMessageAsync (Account account, string srcFolder, string destFolder, int uid);

        Task MoveMessageAsync (Account account, string srcFolder, string destFolder, int uid);

        void AppendToMailbagDeliveryQueue (string ipAddress, string mailFrom, MailbagRecipient recipient, string msgData);

        #endregion

        #region Mail delivery

        /// <summary>
        /// The caller's thread limit is passed in so the returned batch can match the number of
        /// workers.
        /// </summary>
        Task<List<IDeliveryItem>> GetDeliveryItemsAsync (int maxDeliveryThreads);

        Task StartDeliveryAsync (IDeliveryItem item);

        /// <summary>
        /// Pairs with StartDeliveryAsync for the same item, and the caller chooses the deleting
        /// flag.
        /// </summary>
        Task EndDeliveryAsync (IDeliveryItem item, bool deleting);

        Task RetryDeliveryItemAsync (IDeliveryItem item);

        Task<List<DisplayDeliveryItem>> GetDisplayDeliveryItemsAsync ();

        Task DeleteDeliveryItemAsync (int recNo);

        /// <summary>
        /// The full path of the queued message file.
        /// </summary>
        Task<string> GetDeliveryItemFileName (int recNo);

        /// <summary>
        /// Takes an absolute time, not an interval, for the record's next attempt.
        /// </summary>
        Task UpdateNextAttemptTimeAsync (int recNo, DateTime nextAttemptTime);

        void WipeOutbox ();
        #endregion

        #region Mailbox management

        int GetCountOfMessages (Account account, string folderName);

        int GetUidlValidity (Account account, string folderName);

        int GetUidNext (Account account, string folderName);

        void IncrementUidNext (Account account, string folderName);

        void IncrementUidValidity (Account account, string folderName);

        void SetUidNext (Account account, string folderName, int uidNext);

        Task DeleteFolderAsync (Account account, string folderName);

        Task DeleteMailboxAsync (Account account);

        #endregion

        #region IMAP Support

        List<ImapItem> GetImapItems (Account account, string folderName);

        /// <summary>
        /// Returns five mailbox counters at once through out parameters instead of separate calls.
        /// </summary>
        void GetImapMailboxInfo (Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, out int uidNext);

        void ResetRecent (Account account, string folderName);

        /// <summary>
        /// Flags are looked up by uidl alone, with no account or folder, and come back as five out
        /// values.
        /// </summary>
        void RetrieveFlags (string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft);

        /// <summary>
        /// sqlCondition is raw SQL text that selects the messages, and onoff chooses whether the
        /// given flags are set or cleared.
        /// </summary>
        int SetTheFlags (Account account, string folderName, string[] flags, string sqlCondition, bool onoff);

        void SetSeenFlag (string uidl);

        /// <summary>
        /// Fills fetchItems for the messages that match the raw SQL condition and reports
        /// orphanedItems separately, both through out parameters.
        /// </summary>
        void GetSimpleFetchItems (string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems);

        int DeleteMessagesFromDatabase (List<int> recNos);

        Task DeleteMessageAsync (Account account, string folderName, int uid);

        Task DeleteExpiredMessagesAsync (Account account);

        void RenameMailbox (Account account, string oldFolderName, string newFolderName);

        void CopyMessages (Account account, string srcFolder, string destFolder, List<int> recNos);

        DateTime GetInternalDate (Account account, int uid, string folderName);

        string GetMessageHeaders (Account account, int uid, string folderName);

        string GetMessageBody (Account account, string uidl, string folderName);

        /// <summary>
        /// sqlString is raw SQL text, and the matches come back as a list of ints.
        /// </summary>
        List<int> GetSearchResults (Account account, string folderName, string sqlString);
        #endregion

        Task<string> GetDeliveryHistoryAsync (int recNo);
    }
}
