/*
 * Contracts for login checks and for mailbox work on behalf of an Account. Messages are listed by
 * page and counted per folder. A single message is addressed by folder and UID for reading its
 * body, testing or setting flags, moving or wiping it. Other members send mail and add, delete,
 * rename or purge folders.
 */
using qualetro.data;

namespace qualetro.models;

public interface IAuthentication
{
    /// <summary>
    /// Returns the matching Account, or null when the login does not match one.
    /// </summary>
    Account? IsUserAuthenticated(UserLogin userLogin);

    /// <summary>
    /// True when the name and password are the admin's of the login options.
    /// </summary>
    bool IsAdminAuthenticated(UserLogin userLogin);
}

public interface IWebMailHandler
{
    Task<List<WebMessageInfo>> GetMessagesAsync(Account account, string folder, int pageNumber = 0, int pageSize = 10);

    Task<int> GetMessageCountAsync(Account account, string folder);

    List<string> GetFolders(Account account);

    Task<string> GetMessageBodyAsync(Account account, string folder, int uid);

    Task<bool> FlagIsSetAsync(Account account, string folder, int uid, string flag);

    Task SetFlagAsync(Account account, string folder, int uid, string flag, bool value);

    Task PurgeDeletedMessagesAsync(Account account, string folder);

    Task MoveMessageAsync(Account account, string sourceFolder, string destinationFolder, int uid);

    Task WipeMessageAsync(Account account, string sourceFolder, int uid);

    Task SendMessageAsync(Account account, string ipAddress, string mailFrom, string rcptTo, string msgData, bool recovery = false);

    Task PurgeMessagesAsync(Account account, string folder);

    Task AddFolderAsync(Account account, string folder);

    Task DeleteFolderAsync(Account account, string folder);

    Task RenameFolderAsync(Account account, string oldFolder, string newFolder);
}
