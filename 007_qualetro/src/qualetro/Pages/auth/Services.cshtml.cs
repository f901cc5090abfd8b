/*
 * Admin-only Razor page model that shows and edits the mail server's SMTP, IMAP and POP3 service
 * settings, their network bindings and the delivery service, all through QualetroApiInterface.
 * OnGet fills the lists the page renders from. Each post handler builds one DTO from form fields,
 * passes it to the API and answers with JSON holding success plus, on failure, the exception
 * message. Checkbox fields count as set only when their value is "on". The restart handler starts
 * the restart in the background and replies at once.
 */
using System.Net;
using qualetro.data;
using qualetro.models;
using qualetro.net;
using qualetro.services;
using qualetro.utils;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;

namespace qualetro.Pages.auth;

/// <summary>
/// Every handler below, GET or POST, requires the caller to be in the Admin role.
/// </summary>
[Authorize(Roles = "Admin")]
[ValidateAntiForgeryToken]
public class ServicesModel : PageModel
{
    private readonly QualetroApiInterface _apiInterface;
    private readonly ILogger<ServicesModel>  _logger;
    /// <summary>
    /// Used only to report whether a certificate is loaded, through CertificateExists.
    /// </summary>
    private readonly ICertificate _certificate;

    public ServicesModel(QualetroApiInterface qualetroApiInterface, ILogger<ServicesModel> logger, 
                         ICertificate certificate)
    {
        _apiInterface = qualetroApiInterface ;
        _logger = logger;
        _certificate = certificate;
        // Lists start empty so the page can render and binding has targets even when OnGet has not
        // run; the post handlers never fill them.
        ServicesList = new List<Service>();
        BindingsList = new List<List<Binding>>();
        LocalIPAddresses = new List<string>();
        DeliveryIPAddresses = new List<string>();
        Delivery = new DeliveryServiceDto();
    }

    [BindProperty]
    public List<Service> ServicesList { get; set; }
    /// <summary>
    /// One inner list per protocol, in the order OnGet adds them.
    /// </summary>
    [BindProperty]
    public List<List<Binding>> BindingsList { get; set; }
    public List<string> LocalIPAddresses { get; set; }
    public List<string> DeliveryIPAddresses { get; set; }
    [BindProperty]
    public DeliveryServiceDto Delivery { get; set; }
    public bool CertificateExists => _certificate.Cert is not null;

    public void OnGet()
    {
        // Populate the services
        ServicesList.Clear();
        // Services are added in SMTP, IMAP, POP order after the Clear, so each index always maps
        // to the same protocol.
        ServicesList.Add(_apiInterface.GetServiceByProtocol(ServerProtocols.Smtp));
        ServicesList.Add(_apiInterface.GetServiceByProtocol(ServerProtocols.Imap));
        ServicesList.Add(_apiInterface.GetServiceByProtocol(ServerProtocols.Pop));

        //Populate the bindings. Index 0: SMTP bindings; Index 1: IMAP bindings; Index 2: POP3 bindings
        BindingsList.Clear();
        BindingsList.Add(_apiInterface.GetBindingsByProtocol(ServerProtocols.Smtp));
        BindingsList.Add(_apiInterface.GetBindingsByProtocol(ServerProtocols.Imap));
        BindingsList.Add(_apiInterface.GetBindingsByProtocol(ServerProtocols.Pop));

        //Add default IP addresses
        LocalIPAddresses.Add("::");
        LocalIPAddresses.Add("0.0.0.0");
        LocalIPAddresses.Add("::1");
        LocalIPAddresses.Add("127.0.0.1");

        //For binding IP address, delivery service needs the Any option as well.
        DeliveryIPAddresses = IpUtils.GetLocalIPAddresses();
        DeliveryIPAddresses.Insert(0, "Any");
            
        //Add all local IP addresses. This is only used for binding.
        LocalIPAddresses.AddRange(IpUtils.GetLocalIPAddresses());

        //Populate the delivery
        Delivery = _apiInterface.GetDeliveryService();
    }

    public async Task<ActionResult> OnPostUpdateServiceAsync(string serviceType, 
        string enable,  string greeting, int limit)
    {
        try
        {
            _logger.LogInformation("Updating {ServiceType} services.", serviceType);
            // Enable is true only for "on" in any letter case; a missing or empty value, as an
            // unticked checkbox sends, gives false. A null serviceType throws in ToLower, which
            // the catch turns into a failure reply.
            var s = new Service
            {
                ServiceType = serviceType.ToLower(),
                Enable = !string.IsNullOrEmpty(enable) && enable.Equals("on", StringComparison.CurrentCultureIgnoreCase),
                Greeting = greeting,
                Limit = limit
            };

            await _apiInterface.UpdateServiceAsync(s);
            // The reply is JSON rather than a page, so the browser script decides what to show.
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Services settings.");
            // The raw exception message is returned to the client as well as logged.
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<ActionResult> OnPostAddBindingAsync(string serviceType, string ipAddress, int port, string dualMode, string secure, string secondary)
    {
        try
        {
            _logger.LogInformation("Adding a binding for {ServiceType}", serviceType);
            // Unlike Enable above, these flags compare case-sensitively: only exactly "on" sets
            // them, so "On" or a missing field gives false.
            var s = new Binding
            {
                ServiceType = serviceType.ToLower(),
                IPAddress = ipAddress,
                Port = port,
                DualMode = dualMode == "on",
                Secure = secure == "on",
                Secondary = secondary == "on"
            };

            await _apiInterface.AddBindingAsync(s);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Bindings settings.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<ActionResult> OnPostDeleteBindingAsync(int recNo)
    {
        try
        {
            _logger.LogInformation("Deleting a binding {RecNo}", recNo);
            // A missing recNo binds to 0, which is passed to the API unchanged.
            await _apiInterface.DeleteBindingAsync(recNo);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting Bindings settings.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<ActionResult> OnPostUpdateBindingAsync(int recNo, string serviceType, string ipAddress, int port, string dualMode, string secure, string secondary)
    {
        try
        {
            _logger.LogInformation("Updating a binding {RecNo}", recNo);
            // RecNo picks the stored binding to replace; the other fields are read the same way as
            // in OnPostAddBindingAsync.
            var s = new Binding
            {
                RecNo = recNo,
                ServiceType = serviceType.ToLower(),
                IPAddress = ipAddress,
                Port = port,
                DualMode = dualMode == "on",
                Secure = secure == "on",
                Secondary = secondary == "on"
            };

            await _apiInterface.UpdateBindingAsync(s);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Bindings.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }

    public async Task<ActionResult> OnPostUpdateDeliveryAsync(string enable, int nextAttempt, 
        int deliveryQueuePeriod, int maxDeliveryThreads, int maxDeliveryAttempts, int maxMailbagDeliveryAttempts,
        string bindIpAddress)
    {
        try
        {
            _logger.LogInformation("Updating Delivery services.");
            var s = new DeliveryServiceDto
            {
                Enable = !string.IsNullOrEmpty(enable) && enable.Equals("on", StringComparison.CurrentCultureIgnoreCase),
                NextAttempt = nextAttempt,
                DeliveryQueuePeriod = deliveryQueuePeriod,
                MaxDeliveryThreads = maxDeliveryThreads,
                MaxDeliveryAttempts = maxDeliveryAttempts,
                MaxMailbagDeliveryAttempts = maxMailbagDeliveryAttempts,
                BindIpAddress = bindIpAddress == "Any" ? string.Empty : bindIpAddress
            };

            await _apiInterface.UpdateDeliveryServiceAsync(s);
            return new JsonResult(new { success = true });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating Delivery settings.");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
    
    /// <summary>
    /// Razor Pages drops the Async suffix, so this GET handler is reached under the handler name
    /// RestartServer.
    /// </summary>
    public IActionResult OnGetRestartServerAsync()
    {
        _logger.LogInformation("Restarting server");

        try
        {
            // The task is discarded, so the reply goes out before the restart finishes; the catch
            // only covers starting the task, not failures inside RestartServerAsync.
            _ = Task.Run(_apiInterface.RestartServerAsync);

            return new JsonResult(new { success = true, message = "Restart in progress" });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error restarting server");
            return new JsonResult(new { success = false, message = ex.Message });
        }
    }
}
