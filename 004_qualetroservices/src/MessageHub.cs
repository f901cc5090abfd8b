/*
 * Tracks, per user, which mail folder a SignalR client is viewing and on which connection, so a
 * folder change reaches only the client showing that folder. The map is static, so all hub
 * instances share it. Anonymous clients are keyed by their connection id. Each key holds one
 * entry, so a user's latest registration replaces the earlier one.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.SignalR;
using System.Collections.Concurrent;
using qualetro.data;

namespace qualetro.services
{
    public class MessageHub : Hub
    {
        private static ConcurrentDictionary<string, (string Folder, string ConnectionId)> userFolderMap = new ConcurrentDictionary<string, (string Folder, string ConnectionId)>();

        public async Task RegisterFolder(string folder)
        {
            // Extract the user from the ClaimsPrincipal
            var user = Context.User?.Identity?.Name ?? Context.ConnectionId;

            // Overwrites any earlier entry for this user, so a second connection that registers
            // takes over the notifications.
            userFolderMap[user] = (folder, Context.ConnectionId);
            await Task.CompletedTask;
        }

        /// <summary>
        /// Removes the user's mapping only when it belongs to this connection, so closing an older
        /// connection keeps the mapping of a newer one.
        /// </summary>
        public override async Task OnDisconnectedAsync(Exception exception)
        {
            // Extract the user from the ClaimsPrincipal
            var user = Context.User?.Identity?.Name ?? Context.ConnectionId;

            // The KeyValuePair overload of TryRemove removes the entry only if it still equals
            // userInfo, so a registration made between the check and the removal is kept.
            if (userFolderMap.TryGetValue(user, out var userInfo) && userInfo.ConnectionId == Context.ConnectionId)
                userFolderMap.TryRemove(KeyValuePair.Create(user, userInfo));
            await base.OnDisconnectedAsync(exception);
        }

        public async Task NotifyFolderChange(string user, string folder)
        {
            // Sends nothing when the user has no entry or is viewing a different folder.
            if (userFolderMap.TryGetValue(user, out var userInfo) && userInfo.Folder == folder)
            {
                await Clients.Client(userInfo.ConnectionId).SendAsync("RefreshMessages");
            }
        }

        private static string GetConnectionId(string user, string folder)
        {
            if (userFolderMap.TryGetValue(user, out var userInfo) && userInfo.Folder == folder)
            {
                return userInfo.ConnectionId;
            }
            return null;
        }

        public static string GetConnectionIdForAccountAndFolder(Account account, string folder)
        {
            // Returns the connection of the first login that is viewing the folder, or null when
            // none is.
            foreach (var user in account.Logins)
            {
                var connectionId = GetConnectionId(user, folder);
                if (connectionId != null)
                {
                    return connectionId;
                }
            }
            return null;
        }
    }
}
