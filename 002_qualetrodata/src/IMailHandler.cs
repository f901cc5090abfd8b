/*
 * Declares the mail storage and delivery operations the rest of the server calls, grouped by use:
 * fetching and purging POP items for an account, placing mail into a named folder, queueing
 * outgoing messages and moving queued items through start, end or retry, and the IMAP side of
 * per-folder state such as UID counters, flags, fetch, copy, rename and search. Folder-scoped
 * members take an Account plus a folder name.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace qualetro.data
{
    public interface IMailHandler
    {
        List<IPopItem> RetrievePopItems(Account account);
        int PurgePopMessages(Account account, List<IPopItem> popItems);

        Task AdjustMailboxesAsync();
        void ClearProtocolLogs();

        Task<string> DeliverMailToMailboxAsync(Account account, string folderName, string mailData, string fromAddress);

        void AppendToDeliveryQueue(string mailFrom, string rcptTo, string msgData);
        Task<List<IDeliveryItem>> GetDeliveryItemsAsync(int maxDeliveryThreads);
        Task StartDeliveryAsync(IDeliveryItem item);
        Task EndDeliveryAsync(IDeliveryItem item, bool deleting);
        Task RetryDeliveryItemAsync(IDeliveryItem item);
        List<DisplayDeliveryItem> GetDisplayDeliveryItems();

        void WipeOutbox();



        // IMAP Support
        int GetCountOfMessages(Account account, string folderName);
        int GetUidlValidity(Account account, string folderName);
        int GetUidNext(Account account, string folderName);
        void IncrementUidNext(Account account, string folderName);
        void IncrementUidValidity(Account account, string folderName);
        void SetUidNext(Account account, string folderName, int uidNext);

        Task DeleteFolderAsync(Account account, string folderName);
        Task DeleteMailboxAsync(Account account);

        List<ImapItem> GetImapItems(Account account, string folderName);
        /// <summary>
        /// Returns the five mailbox status counters together through out parameters rather than as
        /// one object.
        /// </summary>
        void GetImapMailboxInfo(Account account, string folderName, out int uidlValidity, out int exists, out int recent, out int unseen, out int uidNext);
        void ResetRecent(Account account, string folderName);
        void RetrieveFlags(string uidl, out bool seen, out bool answered, out bool flagged, out bool deleted, out bool draft);
        int SetTheFlags(Account account, string folderName, string[] flags, string sqlCondition, bool onoff);
        void SetSeenFlag(string uidl);

        /// <summary>
        /// Produces two lists through out parameters: the fetch results and the record numbers of
        /// items it reports as orphaned.
        /// </summary>
        void GetSimpleFetchItems(string sqlCondition, Account account, string folderName, List<ImapItem> imapItems, out List<FetchItem> fetchItems, out List<int> orphanedItems);
        /// <summary>
        /// Messages are addressed here by lists of record numbers, whereas the flag and body calls
        /// use uidl strings or integer uids.
        /// </summary>
        int DeleteMessagesFromDatabase(List<int> recNos);
        void RenameMailbox(Account account, string oldFolderName, string newFolderName);
        void CopyMessages(Account account, string srcFolder, string destFolder, List<int> recNos);

        DateTime GetInternalDate(Account account, int uid, string folderName);
        string GetMessageHeaders(Account account, int uid, string folderName);
        string GetMessageBody(Account account, string uidl, string folderName);

        List<int> GetSearchResults(Account account, string folderName, string sqlString);
    }
}// namespace
