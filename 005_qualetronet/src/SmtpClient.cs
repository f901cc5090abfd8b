using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.net
{
    /// <summary>
    /// SMTP client used to deliver messages to other servers
    /// </summary>
    public class SmtpClient : ClientBase
    {
        /// <summary>
        /// Host name sent in EHLO/HELO
        /// </summary>
        public string LocalHost { get; set; } = "localhost";

        /// <summary>
        /// Switch to TLS when the server offers STARTTLS
        /// </summary>
        public bool HonorStartTls { get; set; }

        /// <summary>
        /// Nothing is sent; every recipient counts as accepted
        /// </summary>
        public bool DummyDelivery { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="config">Configuration, key DummyDelivery</param>
        public SmtpClient(ILogger<SmtpClient> logger, IConfiguration config) : base(logger)
        {
            DummyDelivery = config.GetValue<bool?>("DummyDelivery") ?? false;
        }

        private async Task HelloAsync()
        {
            await SendLineAsync("EHLO " + LocalHost);
            string reply = await ReceiveLineAsync();
            if (reply == null || GetCode(reply) / 100 != 2)
            {
                await SendLineAsync("HELO " + LocalHost);
                await ReceiveLineAsync(250);
            }
        }

        /// <summary>
        /// Connects, greets the server, starts TLS when offered and logs in when Auth is set
        /// </summary>
        /// <param name="timeout">Connect timeout in milliseconds</param>
        public async Task LoginAsync(int timeout)
        {
            if (DummyDelivery)
                return;

            await ConnectAsync(timeout);
            try
            {
                await ReceiveLineAsync(220);
                await HelloAsync();
                if (HonorStartTls && receivedLines.Any(l => l.Length > 4 && l.Substring(4).Trim().Equals("STARTTLS", StringComparison.OrdinalIgnoreCase)))
                {
                    await SendLineAsync("STARTTLS");
                    await ReceiveLineAsync(220);
                    await StartTlsAsync();
                    await HelloAsync();
                }
                if (Auth != null)
                {
                    // The credentials are not logged
                    await SendLineNoLoggingSimpleAsync("AUTH PLAIN " + MakeAuthPlainString());
                    await ReceiveLineAsync(235);
                }
            }
            catch
            {
                // Callers log out only after a successful login, so a failed one closes the connection here
                Disconnect();
                throw;
            }
        }

        /// <summary>
        /// Sends a message. Recipients refused with 5xx are returned as rejected; any other failing reply throws ServerException.
        /// </summary>
        /// <param name="from">Envelope sender</param>
        /// <param name="to">Envelope recipients</param>
        /// <param name="data">Message text</param>
        /// <returns>Rejected and accepted recipients</returns>
        public async Task<(List<string> rejected, List<string> accepted)> SendAsync(string from, List<string> to, string data)
        {
            List<string> rejected = new List<string>();
            List<string> accepted = new List<string>();
            if (DummyDelivery)
            {
                logger.LogInformation("Dummy delivery, nothing sent to {recipients}", string.Join(", ", to));
                accepted.AddRange(to);
                return (rejected, accepted);
            }

            await SendLineAsync("MAIL FROM:<" + from + ">");
            await ReceiveLineAsync(250);
            foreach (string address in to)
            {
                await SendLineAsync("RCPT TO:<" + address + ">");
                string reply = await ReceiveLineAsync();
                int replyClass = reply == null ? 0 : GetCode(reply) / 100;
                if (replyClass == 2)
                    accepted.Add(address);
                else if (replyClass == 5)
                    rejected.Add(address);
                else
                    throw new ServerException(reply ?? string.Join(' ', receivedLines));
            }
            // With every recipient refused there is nothing to send
            if (accepted.Count == 0)
                return (rejected, accepted);

            await SendLineAsync("DATA");
            await ReceiveLineAsync(354);
            await SendMessageBodyAsync(data, DefaultEncoding);
            await ReceiveLineAsync(250);
            return (rejected, accepted);
        }

        /// <summary>
        /// Sends QUIT and disconnects
        /// </summary>
        public async Task LogoutAsync()
        {
            if (DummyDelivery)
                return;

            try
            {
                await SendLineAsync("QUIT");
                await ReceiveLineAsync();
            }
            catch (Exception e)
            {
                // The server may have closed the connection after its last reply; that reply, not QUIT, decides the outcome
                logger.LogInformation("QUIT failed: {message}", e.Message);
            }
            finally
            {
                Disconnect();
            }
        }
    }
}
