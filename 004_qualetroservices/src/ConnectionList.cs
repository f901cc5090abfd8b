/*
 * Holds the live protocol sessions as a plain list and answers queries by protocol and, for IMAP,
 * by logged-in account and selected folder. It adds no synchronization of its own on top of List.
 */
using qualetro.data;
using qualetro.net;
using qualetro.utils;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace qualetro.services
{
    public class ConnectionList : List<IProtocolProcessor>
    {
        /// <summary>
        /// Gets the connection count
        /// </summary>
        public int GetCount(ServerProtocols protocol)
        {
            int count = 0;
            // Linear scan over all sessions; an empty list or a protocol with no sessions gives 0.
            foreach (var o in this)
            {
                if (o.ProtocolType == protocol)
                {
                    count += 1;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns a new list, so later changes to this collection do not affect it.
        /// </summary>
        public List<IProtocolProcessor> GetList(ServerProtocols protocol)
        {
            return this.Where(item => item.ProtocolType == protocol).ToList();
        }

        public IEnumerable<ImapProtocolProcessor> GetMatchingImapProcessors(Account account, string currentFolder)
        {
            // The filter is deferred: it runs each time the result is enumerated, against the
            // list's contents at that moment, and List throws if it is modified during that
            // enumeration. The Cast cannot fail, because the predicate returns true only for
            // ImapProtocolProcessor instances.
            return this.Where(item =>
            {
                // A session that has not logged in yet has no Account and never matches.
                if (item.ProtocolType == ServerProtocols.Imap && item.Account?.Id == account.Id)
                {
                    if (item is ImapProtocolProcessor imapProcessor)
                    {
                        // Folder names are compared ignoring case, so "inbox" matches "INBOX"; a
                        // session with no folder selected never matches.
                        return imapProcessor.CurrentFolder != null && imapProcessor.CurrentFolder.Equals(currentFolder, StringComparison.OrdinalIgnoreCase);
                    }
                }
                return false;
            }).Cast<ImapProtocolProcessor>();
        }

        /// <summary>
        /// Eager counterpart with the same test, returning a snapshot taken at call time.
        /// </summary>
        public List<ImapProtocolProcessor> GetMatchingImapProcessorsAsList(Account account, string currentFolder)
        {
            List<ImapProtocolProcessor> result = new List<ImapProtocolProcessor>();

            foreach (var o in this)
            {
                if (o.ProtocolType == ServerProtocols.Imap 
                    && o.Account?.Id == account.Id 
                    && o is ImapProtocolProcessor imapProcessor
                    && imapProcessor.CurrentFolder != null
                    && imapProcessor.CurrentFolder.Equals(currentFolder, StringComparison.OrdinalIgnoreCase))
                {
                    result.Add(imapProcessor);
                }
            }

            return result;
        }
    }
}
