/*
 * Delivers one queued message and then settles its queue entry according to the result. The
 * message text is a file under the outbox folder, and its state is a deliveryqueue row.
 * DeliverItemAsync registers the item in the shared in-flight list and marks the row as
 * processing. It then sends through an SmtpClient taken from the service provider, to the mailbag
 * server, the smart server or the domain's mail exchangers. Success deletes the row; a permanent
 * error or the last allowed temporary error deletes it and bounces; any other temporary error
 * reschedules it. The lastError field carries failure text from the send to those handlers, so one
 * instance should handle one item at a time.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using System.IO;
using System.Threading.Tasks;
using qualetro.data;
using qualetro.net;
using qualetro.utils;
using DnsClient.Protocol;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.SignalR;

namespace qualetro.services
{
    /// <summary>
    /// Delivers a message to a remote SMTP server
    /// </summary>
    public class DeliveryHandler : IDeliveryHandler
    {
        private readonly ILogger<IDeliveryHandler> logger;
        private readonly IConfiguration config;
        private readonly IServiceProvider serviceProvider;
        private readonly IDeliveryConnections deliveryConnections;
        private readonly IDnsResolver dnsProcessor;
        private readonly ICertificate certificate;
        private readonly IBouncer bouncer;
        private readonly IHelpers helpers;
        private readonly IDeliveryService m_deliveryService;
        private readonly ISmartServer smartServer;
        private readonly IDeliveryStats deliveryStats;
        private readonly IHubContext<MessageHub> hubContext;
        /// <summary>
        /// Minutes to wait before retrying after a temporary error, applied with AddMinutes in
        /// HandleTempError.
        /// </summary>
        private readonly int nextAttempt;
        /// <summary>
        /// Attempt limits for normal and for mailbag items; HandleTempError picks one based on
        /// item.IsMailbagDelivery.
        /// </summary>
        private readonly int maxDeliveryAttempts;
        private readonly int maxMailbagDeliveryAttempts;
        /// <summary>
        /// Failure text of the latest send attempt. Each delivery path clears it at the start, and
        /// the error handlers append it to the item's history.
        /// </summary>
        private string lastError;
        /// <summary>
        /// Short tag that marks this handler's log lines.
        /// </summary>
        private readonly string proto;
        private readonly string outbox;
        private readonly SqliteConnection conn;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger">Logging instance</param>
        /// <param name="config">Configuration instance</param>
        /// <param name="serviceProvider">DI service provider</param>
        /// <param name="deliveryConnections">List of current delivery connections</param>
        /// <param name="dnsProcessor">DNS resolver instance</param>
        /// <param name="certificate">Server certificate</param>
        /// <param name="bouncer">The email bounce provider</param>
        /// <param name="helpers">General helper library</param>
        /// <param name="deliveryService">The delivery service</param>
        /// <param name="smartServer">SMTP smart server</param>
        /// <param name="deliveryStats">Delivery stats</param>
        /// <param name="conn">SQLite connection</param>
        /// <param name="hubContext">SignalR hub, tells the delivery queue page when an item starts and ends</param>
        public DeliveryHandler(ILogger<IDeliveryHandler> logger, IConfiguration config, IServiceProvider serviceProvider, IDeliveryConnections deliveryConnections,
            IDnsResolver dnsProcessor, ICertificate certificate, IBouncer bouncer, IHelpers helpers, IDeliveryService deliveryService, ISmartServer smartServer,
            IDeliveryStats deliveryStats, SqliteConnection conn, IHubContext<MessageHub> hubContext)
        {
            this.logger = logger;
            this.config = config;
            this.serviceProvider = serviceProvider;
            this.deliveryConnections = deliveryConnections;
            this.dnsProcessor = dnsProcessor;
            this.certificate = certificate;
            this.bouncer = bouncer;
            this.helpers = helpers;
            m_deliveryService = deliveryService;
            this.smartServer = smartServer;
            this.deliveryStats = deliveryStats;
            this.conn = conn;
            this.hubContext = hubContext;

            nextAttempt = m_deliveryService.NextAttempt;
            maxDeliveryAttempts = m_deliveryService.MaxDeliveryAttempts;
            maxMailbagDeliveryAttempts = m_deliveryService.MaxMailbagDeliveryAttempts;
            lastError = string.Empty;
            proto = "Dlvr";
            // The outbox folder is resolved once: Storage:Data, or data/ when that setting is
            // absent, with outbox/ appended. Every message file name is combined with this path.
            outbox = Path.Combine((config.GetValue<string>("Storage:Data") ?? "data/").NormalizePath(stripLast: false), "outbox/");
        }

        /// <summary>
        /// Instance id used for debugging
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Returns the exchanger host names in the order the resolver gives them; the preference is
        /// only logged, not used for sorting. Resolver exceptions are not caught here;
        /// DeliverMailAsync turns them into a temporary error.
        /// </summary>
        private async Task<List<string>> GetDestServersAsync(string domain)
        {
            List<string> destServers = [];

            // check dns
            List<MxRecord> mxRecords = await dnsProcessor.GetMXRecordsAsync(domain);
            if (mxRecords.Count > 0)
            {
                logger.LogInformation("{id:d6} {proto} Found {count} exhangers for domain {domain}", Id, proto, mxRecords.Count, domain);
                foreach (MxRecord mxRecord in mxRecords)
                {
                    logger.LogInformation("{id:d6} {proto} Exchanger {exchanger} preference {preference}", Id, proto, mxRecord.Exchange, mxRecord.Preference);
                    destServers.Add(mxRecord.Exchange);
                }
            }
            else
            {
                logger.LogInformation("{id:d6} {proto} Exchanger for the domain {domain} was not found.  The domain name by itself will be used.", Id, proto, domain);
                destServers.Add(domain);
            }

            return destServers;
        }

        /// <summary>
        /// Sends the message to one host and maps the outcome to a status. The result is Success
        /// once the server has taken the data, TempError for 4xx replies and for non-server
        /// failures, and PermError for other server replies. Each call takes its own SmtpClient
        /// from the service provider and sets lastError on failure.
        /// </summary>
        private async Task<DeliveryStatus> DeliverMailToServerAsync(string server, int port, string userName, string password, IDeliveryItem item, string data)
        {
            logger.LogInformation("Trying the server {server}", server);

            var client = serviceProvider.GetRequiredService<SmtpClient>();

            client.Host = server;
            client.Port = port;
            client.LocalHost = helpers.GetLocalhost();
            client.HonorStartTls = true;
            client.Tls12 = true;
            client.Tls13 = true;
            client.DummyDelivery = config.GetValue<bool?>("DummyDelivery") ?? false;
            // An empty BindIpAddress leaves the local address to the client. A non-empty value
            // must parse as an IP address; otherwise IPAddress.Parse throws, and because it runs
            // before the try below, the exception leaves this method.
            if (!string.IsNullOrEmpty(m_deliveryService.BindIpAddress))
            {
                client.BindAddress = System.Net.IPAddress.Parse(m_deliveryService.BindIpAddress);
            }
            // Credentials are only set when a user name is given, which is the smart server case;
            // mailbag and MX delivery pass empty strings.
            if (!string.IsNullOrEmpty(userName))
            {
                client.Auth = new AuthInfo { UserName = userName, Password = password };
            }
            if (certificate.Cert is not null)
            {
                client.ClientCertificates.Add(certificate.Cert);
            }

            bool sent = false;
            try
            {
                await client.LoginAsync(5000);
                try
                {
                    (List<string> rejected, List<string> accepted) = await client.SendAsync(item.From, item.GetToAddresses(), data);
                    // sent is set as soon as SendAsync returns, before rejected recipients are
                    // handled and before logout, so any later exception lands in the first catch.
                    sent = true;

                    // Partial acceptance still counts as Success: the accepted recipients got the
                    // message, and only the rejected ones produce a bounce.
                    if (rejected.Count > 0)
                    {
                        lastError = "The following recipient addresses were rejected by the server " + server + ": " + string.Join(", ", rejected);
                        logger.LogError("Will attempt to generate the bounced message: {message}", lastError);

                        await deliveryStats.IncrementBouncedAsync();
                        await bouncer.BouncePartialAcceptMessageAsync(item, accepted, rejected);
                    }
                }
                finally
                {
                    // Logout runs whether or not SendAsync threw, so the session is closed before
                    // the status is decided.
                    await client.LogoutAsync();
                }

                return DeliveryStatus.Success;
            }
            catch (Exception e) when (sent)
            {
                // The server has taken the message; trying again would deliver it twice
                logger.LogError("Error after the server accepted the message: {message}", e.GetExtendedExceptionMessage());
                return DeliveryStatus.Success;
            }
            catch (ServerException e)
            {
                // A server reply starting with 4 is treated as temporary, following SMTP 4xx reply
                // codes: a 450 reply gives TempError, a 550 reply gives PermError. This catch only
                // runs while sent is false, because the filtered catch above is checked first.
                if (e.Message.StartsWith('4'))
                {
                    lastError = e.GetExtendedExceptionMessage();
                    logger.LogError("Temporary error: {message}", lastError);
                    return DeliveryStatus.TempError;
                }

                lastError = e.GetExtendedExceptionMessage();
                logger.LogError("Permanent error: {message}", lastError);
                return DeliveryStatus.PermError;
            }
            catch (Exception e)
            {
                // Any other failure before the data was accepted, such as a socket error, is
                // retried on a later attempt.
                lastError = e.GetExtendedExceptionMessage();
                logger.LogError("Temporary error: {message}", lastError);
                return DeliveryStatus.TempError;
            }
        }

        /// <summary>
        /// Delivers mail to destination server using the configured smart server
        /// </summary>
        /// <param name="smartServer">The smart server configuration</param>
        /// <param name="item">The delivery item</param>
        /// <returns>Task with the status of the delivery operation</returns>
        private async Task<DeliveryStatus> DeliverMailUsingSmartServerAsync(ISmartServer smartServer, IDeliveryItem item)
        {
            logger.LogInformation("Using smart server {host}:{port}", smartServer.Host, smartServer.Port);
            // Clearing lastError keeps a stale message from an earlier item out of this item's
            // history.
            lastError = string.Empty;

            // The whole message file is read into memory; a missing file throws here, outside any
            // catch in this method.
            var data = File.ReadAllText(Path.Combine(outbox, item.FileName));
            var result = await DeliverMailToServerAsync(smartServer.Host, smartServer.Port, smartServer.UserName, smartServer.Password, item, data);
            // Any status other than Success or PermError is reported as TempError.
            if (result is DeliveryStatus.Success or DeliveryStatus.PermError)
            {
                return result;
            }

            return DeliveryStatus.TempError;
        }

        private async Task<DeliveryStatus> DeliverMailAsync(IDeliveryItem item)
        {
            lastError = string.Empty;
            List<string> destServers;
            try
            {
                // A DNS failure is caught here and becomes a temporary error instead of ending the
                // delivery.
                destServers = await GetDestServersAsync(item.TargetDomain);
            }
            catch (Exception e)
            {
                // No answer from DNS is a temporary error too
                lastError = e.GetExtendedExceptionMessage();
                logger.LogError("Temporary error: {message}", lastError);
                return DeliveryStatus.TempError;
            }

            var data = File.ReadAllText(Path.Combine(outbox, item.FileName));
            // Exchangers are tried in turn on port 25, stopping at the first Success or PermError,
            // so a permanent rejection by one host skips the rest. Only when every host fails
            // temporarily is TempError returned, with lastError from the last host. Example: hosts
            // a and b; a fails temporarily and b accepts, giving Success.
            foreach (var destServer in destServers)
            {
                var result = await DeliverMailToServerAsync(destServer, 25, string.Empty, string.Empty, item, data);
                if (result is DeliveryStatus.Success or DeliveryStatus.PermError)
                {
                    return result;
                }
            }

            return DeliveryStatus.TempError;
        }

        /// <summary>
        /// Deliver mail to the mail bag server
        /// </summary>
        /// <param name="item">The delivery item</param>
        /// <returns>Task with the status of the delivery operation</returns>
        private async Task<DeliveryStatus> DeliverMailToMailbagAsync(IDeliveryItem item)
        {
            lastError = string.Empty;

            var data = File.ReadAllText(Path.Combine(outbox, item.FileName));
            // Mailbag items go to their own server and port without credentials; neither the smart
            // server nor an MX lookup is used.
            var result = await DeliverMailToServerAsync(item.MailbagServer, item.MailbagPort, string.Empty, string.Empty, item, data);
            if (result is DeliveryStatus.Success or DeliveryStatus.PermError)
            {
                return result;
            }

            return DeliveryStatus.TempError;
        }

        private async Task InitializeDelivery(IDeliveryItem item)
        {
            // Mark item processing
            using var cmd = conn.CreateCommand();
            // Marks the row as in progress, with a start time, before any network work begins.
            cmd.CommandText = "UPDATE deliveryqueue SET ProcessingStarted=@ProcessingStarted,Processing=1 WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@ProcessingStarted", DateTime.Now);
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();

            logger.LogInformation("{id:d6} {proto} Initializing delivery of item {recNo}", Id, proto, item.RecNo);
        }

        private async Task HandleSuccessfulDelivery(IDeliveryItem item)
        {
            using var cmd = conn.CreateCommand();
            // The row is deleted before the message file once the message has been delivered.
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
            File.Delete(Path.Combine(outbox, item.FileName));

            logger.LogInformation("{id:d6} {proto} Successfully delivered item {recNo} has been deleted", Id, proto, item.RecNo);
        }

        private async Task HandlePermError(IDeliveryItem item)
        {
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
            cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
            await cmd.ExecuteNonQueryAsync();
            File.Delete(Path.Combine(outbox, item.FileName));

            logger.LogInformation("{id:d6} {proto} Permanent error. Item {recNo} has been deleted. Will bounce.", Id, proto, item.RecNo);
            // History and Attempts change only on the in-memory item because the row is already
            // gone; the bouncer receives the item with the final error attached.
            item.History += "\r\n" + lastError;
            item.Attempts++;

            await deliveryStats.IncrementBouncedAsync();
            await bouncer.BounceMessageAsync(item, DeliveryStatus.PermError);
        }

        private async Task HandleTempError(IDeliveryItem item)
        {
            // The failed attempt is counted before the limit check. Example: with a limit of 3 and
            // 2 earlier attempts, Attempts becomes 3, so the item is deleted and bounced instead
            // of rescheduled.
            item.History += "\r\n" + lastError;
            item.Attempts++;

            var maxAttempts = item.IsMailbagDelivery ? maxMailbagDeliveryAttempts : maxDeliveryAttempts;
            if (item.Attempts >= maxAttempts)
            {
                using var cmd = conn.CreateCommand();
                cmd.CommandText = "DELETE FROM deliveryqueue WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();
                File.Delete(Path.Combine(outbox, item.FileName));

                logger.LogInformation("{id:d6} {proto} Number of delivery attempts ({attempts}) exceeded. Item {recNo} has been deleted. Will bounce.", Id, proto, maxAttempts, item.RecNo);

                await deliveryStats.IncrementBouncedAsync();
                await bouncer.BounceMessageAsync(item, DeliveryStatus.TempError);
            }
            else
            {
                // Otherwise the next try is nextAttempt minutes from now. The update saves the new
                // history and attempt count and clears Processing and Processed so the row is
                // released.
                item.NextAttemptTime = DateTime.Now.AddMinutes(nextAttempt);

                using var cmd = conn.CreateCommand();
                cmd.CommandText = "UPDATE deliveryqueue SET NextAttemptTime=@NextAttemptTime,History=@History,Attempts=@Attempts,Processing=0,Processed=0 WHERE RecNo=@RecNo";
                cmd.Parameters.AddWithValue("@NextAttemptTime", item.NextAttemptTime);
                cmd.Parameters.AddWithValue("@Attempts", item.Attempts);
                cmd.Parameters.AddWithValue("@History", item.History);
                cmd.Parameters.AddWithValue("@RecNo", item.RecNo);
                await cmd.ExecuteNonQueryAsync();

                logger.LogInformation("{id:d6} {proto} Temporary delivery error.  Current attempts {count} Will reschedule after {min} minutes", Id, proto, item.Attempts - 1, nextAttempt);
            }
        }

        private async Task FinalizeDelivery(IDeliveryItem item, DeliveryStatus status)
        {
            // Statuses other than these three leave the row and file as they are, with the row
            // still marked as processing.
            switch (status)
            {
                case DeliveryStatus.Success:
                    await HandleSuccessfulDelivery(item);
                    break;

                case DeliveryStatus.PermError:
                    await HandlePermError(item);
                    break;

                case DeliveryStatus.TempError:
                    await HandleTempError(item);
                    break;
            }
        }

        /// <summary>
        /// Determines based on the configuration whether to use the smart server for the delivery
        /// </summary>
        /// <param name="item">The delivery item</param>
        /// <returns>True to use smart server</returns>
        private bool UseSmartServer(IDeliveryItem item)
        {
            if (!smartServer.Enable)
            {
                return false;
            }

            // An empty domain list sends every non-mailbag item through the smart server.
            if (smartServer.Domains.Count == 0)
            {
                return true;
            }

            var targetDomain = item.TargetDomain.ToLower();
            foreach (var domain in smartServer.Domains)
            {
                // The comparison ignores case, so Example.com in the list matches a target of
                // example.COM.
                if (string.Compare(domain, targetDomain, true) == 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Deliver a single message
        /// </summary>
        /// <param name="item">Message to deliver</param>
        /// <returns>Task that represents the asynchronous operation</returns>
        public async Task DeliverItemAsync(IDeliveryItem item)
        {
            // The item counts as in flight for the whole call. The finally removes it even when a
            // step throws, so the delivery server's free-slot count recovers.
            deliveryConnections.DeliveryItems.Add(item);
            try
            {
                var deliveryStatus = DeliveryStatus.None;

                await InitializeDelivery(item);
                // The start notice goes to every connected client and always carries status None,
                // because no attempt has run yet.
                await hubContext.Clients.All.SendAsync("DeliveryItemStarted", new { recNo = item.RecNo, status = deliveryStatus.ToString() });

                // Mailbag items bypass the smart server check entirely.
                if (item.IsMailbagDelivery)
                {
                    logger.LogInformation("{id:d6} {proto} Mailbag delivery for item {recNo}", Id, proto, item.RecNo);
                    deliveryStatus = await DeliverMailToMailbagAsync(item);
                }
                else
                {
                    if (UseSmartServer(item))
                    {
                        deliveryStatus = await DeliverMailUsingSmartServerAsync(smartServer, item);
                    }
                    else
                    {
                        deliveryStatus = await DeliverMailAsync(item);
                    }

                    logger.LogInformation("{id:d6} {proto} Delivery ended with status {status}", Id, proto, deliveryStatus);
                }

                await FinalizeDelivery(item, deliveryStatus);
                // The completion notice is sent only after the row has been settled; if an earlier
                // step throws, it is not sent.
                await hubContext.Clients.All.SendAsync("DeliveryItemCompleted", new { recNo = item.RecNo, status = deliveryStatus.ToString() });
            }
            finally
            {
                deliveryConnections.DeliveryItems.Remove(item);
            }
        }
    }
}
