/*
 * Runs the mail server as a hosted background service. On start it tidies mailboxes, protocol
 * logs, lockouts and the abuse list. It then starts one listener task per binding of each enabled
 * protocol, plus the delivery server, and waits on them all. Every task gets a token from _cts, a
 * source linked to the host's stopping token, so either host shutdown or CancelRunningTasks stops
 * them. RestartAsync cancels that source, waits for the tasks, clears the list and repeats the
 * tidy-up and startup with a fresh linked source.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using qualetro.data;
using qualetro.abuseipdb;

namespace qualetro.services
{
    public class MailServerCore : BackgroundService, IMailServerCore
    {
        private IServiceProvider _serviceProvider;
        private ILogger<MailServerCore> _logger;
        private IServices _services;
        private IDeliveryService _deliveryService;
        private IDeliveryServer _deliveryServer;
        private IMailHandler _mailHandler;
        private IAutoLockout _autoLockout;
        private IAbuseIPDBHandler _abuseIPDBHandler;
        private IHelpers _helpers;
        private IBindings _bindings;

        /// <summary>
        /// Holds the tasks of the current set of listeners and the delivery server.
        /// InitializeService and InitializeDelivery fill it, ExecuteAsync and RestartAsync await
        /// it, and only RestartAsync clears it.
        /// </summary>
        private readonly List<Task> tasks;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Saved by ExecuteAsync so that RestartAsync can link its new source to the host's
        /// stopping token. It keeps its default value until ExecuteAsync runs.
        /// </summary>
        private CancellationToken _stoppingToken;

        public MailServerCore(
            IServiceProvider serviceProvider,
            ILogger<MailServerCore> logger,
            IServices services,
            IDeliveryService deliveryService,
            IDeliveryServer deliveryServer,
            IMailHandler mailHandler,
            IAutoLockout autoLockout,
            IAbuseIPDBHandler abuseIPDBHandler,
            IHelpers helpers,
            IBindings bindings)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
            _services = services;
            _deliveryService = deliveryService;
            _deliveryServer = deliveryServer;
            _mailHandler = mailHandler;
            _autoLockout = autoLockout;
            _abuseIPDBHandler = abuseIPDBHandler;
            _helpers = helpers;
            _bindings = bindings;
            tasks = new List<Task>();
            // Gives CancelRunningTasks a source to cancel even if it is called before ExecuteAsync
            // replaces this source with a linked one.
            _cts = new CancellationTokenSource(); // Initialize _cts here
        }

        private void InitializeService(ServerProtocols protocolType, CancellationToken token)
        {
            // A protocol whose service entry is disabled starts nothing and logs nothing.
            var service = _services.GetServiceByProtocol(protocolType);
            if (service.Enable)
            {
                var bindings = _bindings.GetBindingsByProtocol(protocolType);
                if (bindings != null && bindings.Count > 0)
                {
                    foreach (var binding in bindings)
                    {
                        // RunAsync is called at once, so the listener is already running when its
                        // task is stored. For example, two bindings for a protocol give two tasks
                        // in the list.
                        tasks.Add(_serviceProvider.GetRequiredService<Server>().RunAsync(token, binding, protocolType));
                    }
                }
                else
                {
                    _logger.LogWarning("No bindings found for {ProtocolType} service", protocolType);
                }
            }
        }

        private void InitializeDelivery(CancellationToken token)
        {
            if (_deliveryService.Enable)
            {
                tasks.Add(_deliveryServer.StartAsync(token));
            }
            else
            {
                _logger.LogInformation("Delivery service is disabled");
            }
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _stoppingToken = stoppingToken;
            // The linked source is cancelled either by the host stopping or by CancelRunningTasks,
            // so both paths reach every listener through one token.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            var token = _cts.Token;

            // The tidy-up finishes before any listener starts. An exception from these awaits is
            // outside the try below, so ExecuteAsync then ends without starting listeners.
            await _mailHandler.AdjustMailboxesAsync();
            _mailHandler.CreateProtocolLogsDirectory();
            _mailHandler.ClearProtocolLogs();
            await _autoLockout.CleanUpAsync();
            await _abuseIPDBHandler.UpdateAbuseDb();
            await _helpers.SetLastServerStartDateTimeAsync(DateTime.Now);
            var displayItems = await _mailHandler.GetDisplayDeliveryItemsAsync();
            _logger.LogInformation("There are {count} delivery items in outbox", displayItems.Count);

            // Initialize services
            foreach (ServerProtocols protocolType in Enum.GetValues(typeof(ServerProtocols)))
            {
                InitializeService(protocolType, token);
            }

            // Initialize delivery service
            InitializeDelivery(token);

            try
            {
                // Task.WhenAll takes the tasks present at this call, so tasks added later by
                // RestartAsync are not part of this wait. A failing listener is logged here rather
                // than faulting the hosted service.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "One or more background tasks failed.");
            }
        }

        public override async Task StopAsync(CancellationToken stoppingToken)
        {
            // base.StopAsync signals the stopping token, which cancels the listeners through the
            // linked source. It then waits for ExecuteAsync to finish or for stoppingToken to
            // fire.
            await base.StopAsync(stoppingToken);
            _logger.LogInformation("Application stopped...");
        }

        public async Task RestartAsync()
        {
            // A cancelled or faulted task does not stop the restart; the housekeeping awaits below
            // may still throw, which this method does not catch.
            _logger.LogInformation("Stopping services...");

            // Cancel the existing tasks
            CancelRunningTasks();

            // Await the completion of all tasks
            await Task.WhenAll(tasks).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

            // Clear the tasks list
            tasks.Clear();

            _logger.LogInformation("Restarting mail server core...");

            // Create a new CancellationTokenSource, linked to the host's stopping token as at
            // startup, so host shutdown and CancelRunningTasks both cancel the new listeners.
            _cts = CancellationTokenSource.CreateLinkedTokenSource(_stoppingToken);
            var token = _cts.Token;

            // Re-initialize necessary components
            await _mailHandler.AdjustMailboxesAsync();
            // The protocol logs directory is not created again here; the restart relies on the one
            // made at startup.
            _mailHandler.ClearProtocolLogs();
            await _autoLockout.CleanUpAsync();
            await _abuseIPDBHandler.UpdateAbuseDb();
            await _helpers.SetLastServerStartDateTimeAsync(DateTime.Now);

            // Initialize services
            foreach (ServerProtocols protocolType in Enum.GetValues(typeof(ServerProtocols)))
            {
                InitializeService(protocolType, token);
            }

            // Initialize delivery service
            InitializeDelivery(token);

            try
            {
                // RestartAsync stays pending until every new listener ends, so a caller that
                // awaits it waits for the whole new run.
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "One or more background tasks failed during restart.");
            }
        }

        public void CancelRunningTasks()
        {
            // Cancels only this class's source. The host's stopping token is untouched, so the
            // hosted service itself is not stopped.
            _cts.Cancel();
        }
    }
}
