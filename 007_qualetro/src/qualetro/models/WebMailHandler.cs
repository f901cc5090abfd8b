/*
 * Adapts the mail handler's store to the web mail pages: listing, reading, flagging, moving and
 * deleting messages, managing folders, and sending. Messages are addressed by folder and UID, and
 * per-message lookups reload the folder's item list through GetImapItems and pick the UID from it.
 * Sending splits recipients into local accounts, whose mail goes straight to their INBOX, and
 * remote ones, which are queued for delivery. Several methods run synchronously and wrap their
 * result in a completed task.
 */
using System.Text;
using MimeKit;
using qualetro.data;
using qualetro.services;
using qualetro.utils;

namespace qualetro.models;

/// <summary>
/// Web mail over the services' mail handler. Flags are the names of the message flag columns
/// (Seen, Answered, Flagged, Deleted, Draft), as SetTheFlags takes them.
/// </summary>
public class WebMailHandler(IMailHandler mailHandler, IAccountList accountList, IHelpers helpers) : IWebMailHandler
{
    /// <summary>
    /// First throws InvalidOperationException when no message in the folder has this UID, so
    /// reading or testing a missing message fails instead of returning null.
    /// </summary>
    private ImapItem FindItem(Account account, string folder, int uid) => mailHandler.GetImapItems(account, folder).First(i => i.Uid == uid);

    /// <summary>
    /// Lists the names of the set flags in a fixed order, so a message that is seen and flagged
    /// gives Seen, Flagged.
    /// </summary>
    private static List<string> GetFlags(ImapItem item) =>
        new[] { (item.Seen, "Seen"), (item.Answered, "Answered"), (item.Flagged, "Flagged"), (item.Deleted, "Deleted"), (item.Draft, "Draft") }
            .Where(f => f.Item1).Select(f => f.Item2).ToList();

    public Task<List<WebMessageInfo>> GetMessagesAsync(Account account, string folder, int pageNumber = 0, int pageSize = 10)
    {
        // pageNumber counts from zero, so page 2 with size 10 skips 20 items. The order is the
        // order GetImapItems returns.
        var messages = mailHandler.GetImapItems(account, folder).Skip(pageNumber * pageSize).Take(pageSize).Select(item =>
        {
            // The stored headers carry no body, so a blank line is appended to end the header
            // block for MimeKit. A header that is absent reads as null.
            var headers = HeaderList.Load(new MemoryStream(Encoding.UTF8.GetBytes(item.Headers + "\r\n\r\n")));
            return new WebMessageInfo
            {
                UID = item.Uid, UIDL = item.Uidl, From = headers[HeaderId.From], To = headers[HeaderId.To], Subject = headers[HeaderId.Subject],
                Size = item.Size.ToString("N0"), Date = item.Received.ToString("g"), Flags = GetFlags(item)
            };
        });
        // ToList runs the query here, so parsing happens before the task is returned.
        return Task.FromResult(messages.ToList());
    }

    public Task<int> GetMessageCountAsync(Account account, string folder) => Task.FromResult(mailHandler.GetCountOfMessages(account, folder));

    public List<string> GetFolders(Account account)
    {
        string root = helpers.GetMailboxRoot(account);
        // Lists every subfolder at any depth, relative to the mailbox root and with forward
        // slashes, so root\Work\Projects becomes Work/Projects. The root itself is not listed.
        return Directory.GetDirectories(root, "*", SearchOption.AllDirectories).Select(d => Path.GetRelativePath(root, d).Replace('\\', '/')).ToList();
    }

    public Task<string> GetMessageBodyAsync(Account account, string folder, int uid) =>
        Task.FromResult(mailHandler.GetMessageBody(account, FindItem(account, folder, uid).Uidl, folder));

    /// <summary>
    /// The flag name matches in any case, so seen finds Seen.
    /// </summary>
    public Task<bool> FlagIsSetAsync(Account account, string folder, int uid, string flag) =>
        Task.FromResult(GetFlags(FindItem(account, folder, uid)).Contains(flag, StringComparer.OrdinalIgnoreCase));

    public Task SetFlagAsync(Account account, string folder, int uid, string flag, bool value)
    {
        // The flag is given as a column name in a one-element list, and the row is chosen by a
        // Uid= condition.
        mailHandler.SetTheFlags(account, folder, [flag], $"Uid={uid}", value);
        return Task.CompletedTask;
    }

    public async Task PurgeDeletedMessagesAsync(Account account, string folder)
    {
        // Deletes each message marked Deleted, one after another.
        foreach (var item in mailHandler.GetImapItems(account, folder).Where(i => i.Deleted))
        {
            await mailHandler.DeleteMessageAsync(account, folder, item.Uid);
        }
    }

    public Task MoveMessageAsync(Account account, string sourceFolder, string destinationFolder, int uid) =>
        mailHandler.MoveMessageAsync(account, sourceFolder, destinationFolder, uid);

    public Task WipeMessageAsync(Account account, string sourceFolder, int uid) => mailHandler.DeleteMessageAsync(account, sourceFolder, uid);

    /// <summary>
    /// rcptTo is a comma-separated list: local recipients get the message in their INBOX, the others
    /// go to the delivery queue, one item per recipient.
    /// </summary>
    public async Task SendMessageAsync(Account account, string ipAddress, string mailFrom, string rcptTo, string msgData, bool recovery = false)
    {
        // Empty entries and surrounding spaces are dropped, so "a@x, , b@y" gives two recipients.
        foreach (var address in rcptTo.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // A recipient with a local account never enters the delivery queue.
            var local = accountList.FindAccountByEmailAddress(address);
            if (local != null)
            {
                await mailHandler.DeliverMailToMailboxAsync(local, "INBOX", msgData, mailFrom);
                continue;
            }
            // Each remote recipient gets its own queue item, with one user name in To and its
            // domain as the target, so two recipients at one domain make two items. A null account
            // leaves AuthUser null.
            await mailHandler.AppendToDeliveryQueueAsync(new RemoteDeliveryItem
            {
                IPAddress = ipAddress, AuthUser = account?.Id, From = mailFrom, To = [StringUtils.PickUserName(address)],
                TargetDomain = StringUtils.PickDomain(address), Data = msgData
            });
        }
    }

    public async Task PurgeMessagesAsync(Account account, string folder)
    {
        foreach (var item in mailHandler.GetImapItems(account, folder))
        {
            await mailHandler.DeleteMessageAsync(account, folder, item.Uid);
        }
    }

    public Task AddFolderAsync(Account account, string folder)
    {
        helpers.GenerateFolderName(account, folder, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Removes the folder with its message files, then its rows, as the IMAP DELETE command does.
    /// </summary>
    public Task DeleteFolderAsync(Account account, string folder)
    {
        // Deletes the folder's directory recursively first, then its rows through the mail
        // handler. If the directory delete throws, the rows remain.
        Directory.Delete(helpers.GenerateFolderName(account, folder, false), true);
        return mailHandler.DeleteFolderAsync(account, folder);
    }

    public Task RenameFolderAsync(Account account, string oldFolder, string newFolder)
    {
        mailHandler.RenameMailbox(account, oldFolder, newFolder);
        return Task.CompletedTask;
    }
}
