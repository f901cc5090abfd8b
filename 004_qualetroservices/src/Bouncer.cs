/*
 * Builds and delivers notices telling a sender that a queued message failed, is still delayed, or
 * was accepted for only some recipients. Each public method first drops items whose sender equals
 * the configured bounce address, so no notice is sent about a notice. It then composes plain text
 * with From, To, Subject, Message-ID and Date headers, a blank line and the body. The notice goes
 * straight into the INBOX of the sender's local account; for a sender with no local account it is
 * only logged and nothing is sent.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using qualetro.data;
using qualetro.mime;
using qualetro.utils;

namespace qualetro.services
{
    public class Bouncer : IBouncer
    {
        private readonly ILogger<IBouncer> _logger;
        private readonly IMailHandler _mailHandler;
        private readonly IHelpers _helpers;
        private readonly IAccountList _accountList;
        private readonly IOptions _options;

        public Bouncer(ILogger<IBouncer> logger, 
            IMailHandler mailHandler, 
            IHelpers helpers,
            IAccountList accountList,
            IOptions options)
        {
            _logger = logger;
            _mailHandler = mailHandler;
            _helpers = helpers;
            _accountList = accountList;
            _options = options;
        }

        /// <summary>
        /// PermError produces "can not be delivered", and any other status produces the attempt
        /// count instead. The delivery history is appended in either case, even when empty.
        /// </summary>
        private string GenerateMessageData(DeliveryStatus deliveryStatus, string fromName, string fromAddress, IDeliveryItem item)
        {
            StringBuilder messageData = new StringBuilder();

            messageData.AppendLine($"From: \"{fromName}\" <{fromAddress}>");
            messageData.AppendLine($"To: {item.From}");
            messageData.AppendLine($"Subject: Mail delivery problems");
            // A fresh Message-ID is generated for each notice from the local host name.
            messageData.AppendLine($"Message-ID: {StringUtils.GenerateMessageId(_helpers.GetLocalhost())}");
            // Date header in RFC 822 form, taken from local time.
            messageData.AppendLine($"Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
            // This blank line ends the header block; everything after it is body text.
            messageData.AppendLine();
            messageData.AppendLine($"The message addressed from {item.From} to {item.GenerateToAddresses()}");
            if (deliveryStatus == DeliveryStatus.PermError)
            {
                messageData.AppendLine("can not be delivered. Permanent error.");
            }
            else
            {
                messageData.AppendLine($"is still undelivered after {item.Attempts} attempts.");
            }
            messageData.AppendLine();
            messageData.AppendLine($"Delivery status: {deliveryStatus.ToString()}");
            messageData.AppendLine();
            messageData.AppendLine("The history follows:");
            messageData.AppendLine();
            messageData.AppendLine(item.History);

            return StringUtils.NormalizeText(messageData.ToString());
        }

        /// <summary>
        /// Lists accepted and rejected addresses under separate headings, each address indented by
        /// three spaces, and leaves out a heading whose list is empty. Example: accepted [a@x] and
        /// rejected [b@y] give two sections of one line each. Unlike GenerateMessageData, the
        /// history is added only when it is non-empty.
        /// </summary>
        private string GeneratePartialBounceMessageData(string fromName, string fromAddress, IDeliveryItem item, List<string> accepted, List<string> rejected)
        {
            StringBuilder messageData = new StringBuilder();

            messageData.AppendLine($"From: \"{fromName}\" <{fromAddress}>");
            messageData.AppendLine($"To: {item.From}");
            messageData.AppendLine($"Subject: Mail delivery problems");
            messageData.AppendLine($"Message-ID: {StringUtils.GenerateMessageId(_helpers.GetLocalhost())}");
            messageData.AppendLine($"Date: " + MimeUtils.DateTimeToRfc822DateTime(DateTime.Now));
            messageData.AppendLine();
            messageData.AppendLine($"The message addressed from {item.From} to {item.GenerateToAddresses()}");
            messageData.AppendLine("has been partially accepted.");
            messageData.AppendLine();

            if (accepted.Count > 0)
            {
                messageData.AppendLine("The following addresses were accepted:");
                foreach (string address in accepted)
                {
                    messageData.AppendLine($"   {address}");
                }
                messageData.AppendLine();
            }
            if (rejected.Count > 0)
            {
                messageData.AppendLine("The following addresses were rejected:");
                foreach (string address in rejected)
                {
                    messageData.AppendLine($"   {address}");
                }
                messageData.AppendLine();
            }

            // This blank line is always written, so it follows the blank line closing any printed
            // address list.
            messageData.AppendLine();

            if (!string.IsNullOrEmpty(item.History))
            {
                messageData.AppendLine($"The history follows:");
                messageData.AppendLine();
                messageData.AppendLine(item.History);
            }

            return StringUtils.NormalizeText(messageData.ToString());
        }

        public async Task BouncePartialAcceptMessageAsync(IDeliveryItem item, List<string> accepted, List<string> rejected)
        {
            string bouncesFromName = _options.BouncesFromName;
            string bouncesFromEmail = _options.BouncesFromEmail;

            // The check is exact, case-sensitive string equality, so a sender that differs from
            // the bounce address only in case or form is not recognized and still gets a notice.
            if (item.From == bouncesFromEmail)
            {
                _logger.LogInformation("Appears to be a bounced message.  Will be ignored");
                return;
            }

            _logger.LogInformation("Sending a bounce from \"{bfName}\" <{bfEmail}> about the partial delivery item from {mailFrom} to {mailTo}", bouncesFromName, bouncesFromEmail, item.From, item.GenerateToAddresses());
            string bounceMessage = GeneratePartialBounceMessageData(bouncesFromName, bouncesFromEmail, item, accepted, rejected);

            // Whether the sender has a local account decides between delivery and only logging.
            Account? fromAccount = _accountList.FindAccountByEmailAddress(item.From);

            if (fromAccount != null)
            {
                _logger.LogInformation("Bounced message will be delivered to a local address {fromAddress}", item.From);
                await _mailHandler.DeliverMailToMailboxAsync(fromAccount, "INBOX", bounceMessage, bouncesFromEmail);
            }
            else
            {
                _logger.LogInformation("This version of server does not send bounced messages to external users ({fromAddress})", item.From);
            }            
        }

        /// <summary>
        /// Same flow as BouncePartialAcceptMessageAsync, but the body comes from
        /// GenerateMessageData and depends on deliveryStatus.
        /// </summary>
        public async Task BounceMessageAsync(IDeliveryItem item, DeliveryStatus deliveryStatus)
        {
            string bouncesFromName = _options.BouncesFromName; 
            string bouncesFromEmail = _options.BouncesFromEmail;

            if (item.From == bouncesFromEmail)
            {
                _logger.LogInformation("Appears to be a bounced message.  Will be ignored");
                return;
            }

            _logger.LogInformation("Sending a bounce from \"{bfName}\" <{bfEmail}> about the delivery item from {mailFrom} to {mailTo}", bouncesFromName, bouncesFromEmail, item.From, item.GenerateToAddresses());
            string bounceMessage = GenerateMessageData(deliveryStatus, bouncesFromName, bouncesFromEmail, item);

            Account? fromAccount = _accountList.FindAccountByEmailAddress(item.From);

            if (fromAccount != null)
            {
                _logger.LogInformation("Bounced message will be delivered to a local address {fromAddress}", item.From);
                await _mailHandler.DeliverMailToMailboxAsync(fromAccount, "INBOX", bounceMessage, bouncesFromEmail);
            }
            else
            {
                _logger.LogInformation("This version of server does not send bounced messages to external users ({fromAddress})", item.From);
            }
        }
    }
}
