/*
 * Gives the admin pages one class through which to reach accounts, DKIM, DNS, log files, services,
 * bindings, delivery settings and the server core. Most members pass straight through to an
 * injected service. The ones with logic of their own are the single-use backup codes, DKIM key
 * generation and its DNS check, the log folder lookup from Serilog configuration, and copying
 * delivery settings to and from DeliveryServiceDto.
 */
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using qualetro.data;
using qualetro.net;
using qualetro.services;

namespace qualetro.models;

/// <summary>
/// The admin site's single entry to the server's services.
/// </summary>
public class QualetroApiInterface(IConfiguration config, ITFAOptions tfaOptions, IAccountList accountList, IDnsResolver dnsResolver,
    IServices services, IBindings bindings, IDeliveryService deliveryService, MailServerCore mailServerCore)
{
    /// <summary>
    /// Backup codes are single-use: a found code is removed and the rest saved.
    /// </summary>
    public async Task<bool> BackupCodeFoundAsync(string code)
    {
        // Remove returns false when the code is absent, so an unknown or already used code fails
        // without saving anything.
        if (!tfaOptions.Codes.Remove(code))
        {
            return false;
        }
        // UpdateAsync runs only after a code was actually removed.
        await tfaOptions.UpdateAsync();
        return true;
    }

    public Task<List<string>> GetAllDomainsAsync() => accountList.GetAllDomainsAsync();

    public Task<DKIM> GetDkimRecordAsync(string domain) => accountList.FindDKIMByDomainNameAsync(domain);

    public Task UpdateDkimRecordAsync(string domain, DKIM dkim) => accountList.UpdateDKIMForDomainAsync(domain, dkim);

    /// <summary>
    /// Throws unless the p= key published at selector._domainkey.domain is the public half of the private key.
    /// </summary>
    public void TestDomainKeys(string domain, string selector, string privateKey)
    {
        using var rsa = RSA.Create();
        // Reads a PEM private key. Text that isn't one throws here, before any DNS lookup.
        rsa.ImportFromPem(privateKey);
        // A TXT record may be split into several strings, and joining them with no separator
        // rebuilds the whole value.
        string record = string.Join("", dnsResolver.GetTXTRecords($"{selector}._domainkey.{domain}"));
        // Takes the p= tag found at the start or after a semicolon, up to the next semicolon, and
        // strips spaces. For example, v=DKIM1; k=rsa; p=AB CD gives ABCD. Without a p= tag the
        // value is empty and the comparison below fails.
        string published = Regex.Match(record, @"(?:^|;)\s*p=([^;]*)").Groups[1].Value.Replace(" ", "");
        // Compares against the base64 SubjectPublicKeyInfo, the same form GenerateDkimResult hands
        // out as the public key.
        if (published != Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()))
        {
            throw new Exception($"The public key published at {selector}._domainkey.{domain} does not match the private key");
        }
    }

    public DkimResult GenerateDkimResult(string domain, string selector, int keyLength)
    {
        // keyLength is the RSA modulus size in bits, for example 2048 as the DKIM page posts it in
        // the tests.
        using var rsa = RSA.Create(keyLength);
        // The private key is PKCS#1 PEM, which ImportFromPem in TestDomainKeys reads back.
        return new DkimResult { Selector = selector, PrivateKey = rsa.ExportRSAPrivateKeyPem(), PublicKey = Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()) };
    }

    public async Task<string> GetDnsDkimRecordAsync(string domain, string selector) =>
        string.Join("", await dnsResolver.GetTXTRecordsAsync($"{selector}._domainkey.{domain}"));

    /// <summary>
    /// The files in the folder of the Serilog file sink, newest first.
    /// </summary>
    public List<LogFileInfo> GetLogFileInfoList()
    {
        // Uses Args:path of the first Serilog WriteTo entry named File, or logs/ when there is
        // none.
        string path = config.GetSection("Serilog:WriteTo").GetChildren().FirstOrDefault(s => s["Name"] == "File")?["Args:path"] ?? "logs/";
        // Only the path's folder matters. A rolling path such as logs/qualetro-.log and the
        // fallback logs/ both resolve to the logs folder, relative to the current directory.
        var folder = new DirectoryInfo(Path.GetDirectoryName(Path.GetFullPath(path))!);
        if (!folder.Exists)
        {
            // A missing folder gives an empty list instead of an exception.
            return [];
        }
        return folder.GetFiles().OrderByDescending(f => f.LastWriteTime)
            .Select(f => new LogFileInfo { Name = f.Name, FullName = f.FullName, Size = f.Length, Date = f.LastWriteTime }).ToList();
    }

    public Service GetServiceByProtocol(ServerProtocols protocol) => services.GetServiceByProtocol(protocol);

    public Task UpdateServiceAsync(Service service) => services.UpdateServiceAsync(service);

    public List<Binding> GetBindingsByProtocol(ServerProtocols protocol) => bindings.GetBindingsByProtocol(protocol);

    public Task AddBindingAsync(Binding binding) => bindings.AddBindingAsync(binding);

    public Task UpdateBindingAsync(Binding binding) => bindings.UpdateBindingAsync(binding);

    public Task DeleteBindingAsync(int recNo) => bindings.DeleteBindingAsync(recNo);

    public DeliveryServiceDto GetDeliveryService() => new()
    {
        Enable = deliveryService.Enable,
        NextAttempt = deliveryService.NextAttempt,
        DeliveryQueuePeriod = deliveryService.DeliveryQueuePeriod,
        MaxDeliveryThreads = deliveryService.MaxDeliveryThreads,
        MaxDeliveryAttempts = deliveryService.MaxDeliveryAttempts,
        MaxMailbagDeliveryAttempts = deliveryService.MaxMailbagDeliveryAttempts,
        BindIpAddress = deliveryService.BindIpAddress
    };

    /// <summary>
    /// Copies every field onto the service object, then returns the UpdateAsync task that saves
    /// them, for the caller to await.
    /// </summary>
    public Task UpdateDeliveryServiceAsync(DeliveryServiceDto delivery)
    {
        deliveryService.Enable = delivery.Enable;
        deliveryService.NextAttempt = delivery.NextAttempt;
        deliveryService.DeliveryQueuePeriod = delivery.DeliveryQueuePeriod;
        deliveryService.MaxDeliveryThreads = delivery.MaxDeliveryThreads;
        deliveryService.MaxDeliveryAttempts = delivery.MaxDeliveryAttempts;
        deliveryService.MaxMailbagDeliveryAttempts = delivery.MaxMailbagDeliveryAttempts;
        deliveryService.BindIpAddress = delivery.BindIpAddress;
        return deliveryService.UpdateAsync();
    }

    /// <summary>
    /// Stops the listeners and delivery and starts them again with the saved settings.
    /// </summary>
    public Task RestartServerAsync() => mailServerCore.RestartAsync();
}
