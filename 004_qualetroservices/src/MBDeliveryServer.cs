/*
 * Delivers mail that the mailbag SMTP session has queued: rows in the mbdeliveryqueue table, each
 * pointing at an .eml file. StartAsync polls the queue every DeliveryQueuePeriod seconds. When no
 * worker is running, it reads every row, oldest first, and hands the list to a BackgroundWorker.
 * The worker sends each item through an SMTP client to the server and port stored in its row. A
 * successful send deletes the row and the file. A failure either increments Attempts or, once the
 * stored count exceeds MaxDeliveryAttempts, drops the item. The polling loop and the worker share
 * the injected SqliteConnection, the Id log counter and the delivering flag.
 */
using System.Net.Sockets;
using System.ComponentModel;
using Argosoft.Internet;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using qualetro.utils;
using qualetro.data;

namespace qualetro.services
{
    public class MBDeliveryServer : IMBDeliveryServer
    {
        private readonly ILogger<IMBDeliveryServer> logger;
        private readonly IHelpers helpers;
        private readonly ICertificate certificate;
        private readonly ServerSettings serverSettings;
        private readonly SqliteConnection conn;
        /// <summary>
        /// Incremented once per item by the worker and printed as six digits in AddToLog, so every
        /// client log line for one item carries the same prefix, e.g. 42 becomes "000042".
        /// </summary>
        private int Id = 0;
        /// <summary>
        /// Written by the worker's completion handler and by LaunchDelivery, and read by the
        /// polling loop on another thread, hence volatile.
        /// </summary>
        private volatile bool delivering = false;

        public MBDeliveryServer(ILogger<IMBDeliveryServer> logger, IHelpers helpers, ICertificate certificate, ServerSettings serverSettings, SqliteConnection conn)
        {
            this.logger = logger;
            this.helpers = helpers;
            this.certificate = certificate;
            this.serverSettings = serverSettings;
            this.conn = conn;
        }
        public async Task StartAsync(CancellationToken stopToken) 
        {
            logger.LogInformation("Starting the mailbag delivery service");
            // The setting is in seconds; the delay below multiplies it by 1000, so a period of 30
            // waits 30000 ms between passes.
            var deliveryQueuePeriod = serverSettings.Services.MailbagDelivery.DeliveryQueuePeriod;
            // Each pass takes a snapshot of the queue and hands it to a worker without waiting. A
            // pass is skipped while the last worker still runs, so no row is delivered twice and
            // one worker at a time uses the counter and the connection.
            while (!stopToken.IsCancellationRequested)
            {
                if (!delivering)
                {
                    logger.LogDebug("{{mbd}} Checking delivery queue");
                    List<MBOutboxItem> outbox = GetOutboxItems();
                    logger.LogDebug("{{mbd}} Found {count} delivery items", outbox.Count);
                    LaunchDelivery(outbox);
                }
                // Cancelling stopToken during the wait makes Task.Delay throw
                // TaskCanceledException, so StartAsync ends by throwing rather than by the loop
                // condition turning false.
                await Task.Delay(1000 * deliveryQueuePeriod, stopToken);
            }
        }

        private void RemoveFromQueue(MBOutboxItem item)
        {
            // The row is deleted before the file, so the next snapshot no longer contains it;
            // File.Delete does not throw when the file is already gone.
            using var command = conn.CreateCommand();
            command.CommandText = @"DELETE FROM mbdeliveryqueue WHERE RecNo=@RecNo";
            command.Parameters.AddWithValue("@RecNo", item.RecNo);
            command.ExecuteNonQuery();
            File.Delete(item.FileName);
        }

        private void IncrementAttempts(MBOutboxItem item)
        {
            using var command = conn.CreateCommand();
            command.CommandText = @"UPDATE mbdeliveryqueue SET Attempts=@Attempts WHERE RecNo=@RecNo";
            // The new value is the snapshot's count plus one, not an SQL increment, so it is
            // relative to what GetOutboxItems read for this pass.
            command.Parameters.AddWithValue("@Attempts", item.Attempts + 1);
            command.Parameters.AddWithValue("@RecNo", item.RecNo);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Matches the client's AddToLog callback; the sender is ignored and the message is used as
        /// a log template with the current Id prepended.
        /// </summary>
        private void AddToLog(object sender, string message, params object[] args)
        {
            logger.LogDebug($"{Id:d6} {message}", args);
        }

        private void DeliverMail(MBOutboxItem item)
        {
            // A fresh client is built per item, targeting the server and port copied into the
            // queue row from the mailbag's destination; LocalHost uses the same helpers value that
            // PreProcess uses for generated Message-IDs.
            var client = new SmtpClient()
            {
                Host = item.Server,
                Port = item.Port,
                HonorStartTls = true,
                LocalHost = helpers.GetLocalhost(),
                Tls1 = true,
                Tls11 = true,
                Tls12 = true,
                Tls13 = true,
                AddToLog = AddToLog
            };

            // A client certificate is attached only when one is configured.
            if (certificate.Cert != null)
            {
                client.ClientCertificates.Add(certificate.Cert);
            }
            // Login sits outside the try, so a failed login skips Logout and its exception goes
            // straight to DeliverItem's catch, counting as a failed attempt.
            client.Login(5000);
            try
            {
                // The whole .eml file is read and normalized before sending; a missing or
                // unreadable file throws here and is handled like any delivery failure.
                client.Send(item.MailFrom, item.RcptTo, StringUtils.NormalizeText(File.ReadAllText(item.FileName)));
            }
            finally
            {
                // Runs whether or not Send throws, so the session is closed before the exception
                // reaches DeliverItem.
                client.Logout();
            }
        }

        private void DeliverItem(MBOutboxItem item)
        {
            // Read on every item, so a settings change applies to the next delivery.
            var maxAttempts = serverSettings.Services.MailbagDelivery.MaxDeliveryAttempts;
            logger.LogInformation("Delivering outbox item {recNo} to {server}:{port}", item.RecNo, item.Server, item.Port);
            try
            {
                DeliverMail(item);
                logger.LogInformation("Success. The item {recNo} will be removed from the queue", item.RecNo);
                RemoveFromQueue(item);
            }
            catch (Exception ex)
            {
                logger.LogError("Error delivering the item {recNo} - {error}", item.RecNo, ex.Message);
                // Compares the count stored before this try. With a maximum of 3, failures move
                // Attempts 0→1→2→3→4, and the next failure, seeing 4 > 3, removes the row: five
                // tries in total.
                if (item.Attempts > maxAttempts)
                {
                    logger.LogInformation("Maximum number of attempts exceeded. Will be removing from the queue");
                    RemoveFromQueue(item);
                }
                else
                {
                    logger.LogInformation("Will be incrementing number of attempts for {recNo}. New value: {attempts}", item.RecNo, item.Attempts + 1);
                    IncrementAttempts(item);
                }
            }
        }

        private void LaunchDelivery(List<MBOutboxItem> outboxItems)
        {
            // DoWork runs on a thread-pool thread; an exception escaping it stops the rest of the
            // snapshot and arrives in RunWorkerCompleted as e.Error.
            var bw = new BackgroundWorker();
            bw.DoWork += (object? _, DoWorkEventArgs _) =>
            {
                foreach (MBOutboxItem item in outboxItems)
                {
                    // Incremented before delivery so every client log line for this item shows the
                    // new value.
                    Id++;
                    DeliverItem(item);
                    // Logged after DeliverItem whether the item was sent, retried or dropped.
                    logger.LogInformation("Mailbag delivery from {from} to {to} has been completed", item.MailFrom, item.RcptTo);
                }
            };
            bw.RunWorkerCompleted += (object? _, RunWorkerCompletedEventArgs e) =>
            {
                // Cleared whether DoWork finished or threw, so the next poll can start a new
                // worker.
                delivering = false;
                if (e.Error != null)
                {
                    logger.LogError("Error: {error}", e.Error.Message);
                };
                return;
            };
            // Set before RunWorkerAsync so the polling loop, on its next pass, already sees a
            // worker running.
            delivering = true;
            bw.RunWorkerAsync();
        }

        /// <summary>
        /// Returns rows oldest first by Created, with text columns trimmed. Any database error is
        /// logged and yields an empty list, so that pass launches a worker with nothing to do,
        /// which simply clears the flag.
        /// </summary>
        private List<MBOutboxItem> GetOutboxItems()
        {
            try
            {
                var result = new List<MBOutboxItem>();
                using var command = conn.CreateCommand();
                command.CommandText = @"SELECT RecNo,Created,MailFrom,RcptTo,FileName,Server,Port,Attempts FROM mbdeliveryqueue ORDER BY Created";
                using (var dr = command.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        result.Add(new MBOutboxItem
                        {
                            RecNo = Convert.ToInt32(dr["RecNo"]),
                            Created = Convert.ToDateTime(dr["Created"]),
                            MailFrom = dr["MailFrom"].ToString().Trim(),
                            RcptTo = dr["RcptTo"].ToString().Trim(),
                            FileName = dr["FileName"].ToString().Trim(),
                            Server = dr["Server"].ToString().Trim(),
                            Port = Convert.ToInt32(dr["Port"]),
                            Attempts = Convert.ToInt32(dr["Attempts"])
                        });
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.LogError("Error getting MB outbox items: {error}", ex.Message);
                return new List<MBOutboxItem>();
            }
        }
    }

    /// <summary>
    /// One row of mbdeliveryqueue as read by GetOutboxItems; RecNo is the key used by the delete
    /// and update statements.
    /// </summary>
    public class MBOutboxItem
    {
        public int RecNo { get; set; }
        public DateTime Created { get; set; }
        public string MailFrom { get; set; }
        public string RcptTo { get; set; }
        public string FileName { get; set; }
        public string Server { get; set; }
        public int Port { get; set; }
        public int Attempts { get; set; }
    }
}
