/*
 * Polls the delivery queue on a fixed period and starts a delivery for each queued item that fits
 * under the concurrency limit. StartAsync loops until the token is cancelled. Each pass counts the
 * free slots against the shared in-flight list that every DeliveryHandler fills and empties, and
 * asks the mail handler for at most that many items. Each item goes to a DeliveryHandler from the
 * service provider and runs on its own thread without being awaited; every handler gets the next
 * value of Id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using qualetro.data;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace qualetro.services
{
    /// <summary>
    /// Delivers messages to remote hosts
    /// </summary>
    public class DeliveryServer : IDeliveryServer
    {
        private readonly IServiceProvider serviceProvider;
        private readonly ILogger<IDeliveryServer> logger;
        private readonly IDeliveryConnections deliveryConnections;
        private readonly IMailHandler mailHandler;
        private readonly IDeliveryService deliveryService;
        /// <summary>
        /// Set while a queue fetch is running, so a second concurrent call to ProcessQueueAsync
        /// returns at once.
        /// </summary>
        private bool queueProcessorBusy;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="serviceProvider">DI service provider</param>
        /// <param name="logger">Logging instance</param>
        /// <param name="deliveryConnections">List of current delivery connections</param>
        /// <param name="mailHandler">The mail handler</param>
        /// <param name="deliveryService">The delivery service</param>
        public DeliveryServer(IServiceProvider serviceProvider, ILogger<IDeliveryServer> logger, IDeliveryConnections deliveryConnections,
            IMailHandler mailHandler, IDeliveryService deliveryService)
        {
            this.serviceProvider = serviceProvider;
            this.logger = logger;
            this.deliveryConnections = deliveryConnections;
            this.mailHandler = mailHandler;
            this.deliveryService = deliveryService;
        }

        /// <summary>
        /// Instance id used for debugging
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Starts the delivery service
        /// </summary>
        /// <param name="stopToken">Cancellation token</param>
        /// <returns>A task that represents the asynchronous operation</returns>
        public async Task StartAsync(CancellationToken stopToken)
        {
            logger.LogInformation("Starting the delivery service");

            // Both settings are read once, so later changes to deliveryService are not seen by
            // this loop.
            var deliveryQueuePeriod = deliveryService.DeliveryQueuePeriod;
            var maxDeliveryThreads = deliveryService.MaxDeliveryThreads;

            while (!stopToken.IsCancellationRequested)
            {
                try
                {
                    // The wait comes first, so the first check happens one full period after
                    // start. The period is in seconds: 30 waits 30000 ms. Cancelling the token
                    // ends the wait with TaskCanceledException, which stops the loop.
                    await Task.Delay(1000 * deliveryQueuePeriod, stopToken);
                    logger.LogDebug("{{del}} Checking delivery queue");
                    // Free slots are the limit minus the items in flight; for example, a limit of
                    // 4 with 1 active fetches at most 3 items.
                    if (maxDeliveryThreads > deliveryConnections.DeliveryItems.Count)
                    {
                        await ProcessQueueAsync(maxDeliveryThreads - deliveryConnections.DeliveryItems.Count);
                    }
                    else
                    {
                        logger.LogDebug("{{del}} Skipping delivery check. Allowed {MaxDeliveryThreads} active {Count}", maxDeliveryThreads, deliveryConnections.DeliveryItems.Count);
                    }
                }
                catch (TaskCanceledException)
                {
                    logger.LogInformation("Delivery service stopped");
                    break;
                }
                catch (Exception e)
                {
                    // Other errors are logged and the loop keeps polling.
                    logger.LogError(e, "Error in delivery service");
                }
            }
        }

        private async Task ProcessQueueAsync(int maxDeliveryThreads)
        {
            if (queueProcessorBusy)
            {
                logger.LogInformation("Queue processor is busy");
                return;
            }

            queueProcessorBusy = true;
            try
            {
                var items = await mailHandler.GetDeliveryItemsAsync(maxDeliveryThreads);
                logger.LogDebug("{{del}} Found {count} delivery items", items.Count);
                foreach (var item in items)
                {
                    DeliverMail(item);
                }
            }
            finally
            {
                // Cleared in finally so a failed fetch does not block later polls.
                queueProcessorBusy = false;
            }
        }

        private void DeliverMail(IDeliveryItem item)
        {
            // Each item gets its own handler, numbered with the current Id before Id is
            // incremented.
            var handler = serviceProvider.GetRequiredService<DeliveryHandler>();
            handler.Id = Id;
            Id++;
            // The new thread only runs the async call up to its first incomplete await.
            // DeliverMail returns without waiting, so all fetched items start together.
            var thread = new Thread(async () =>
            {
                await handler.DeliverItemAsync(item);
            });
            thread.Start();
        }
    }
}
