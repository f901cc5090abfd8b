/*
 * Resolves one X509 certificate when the object is constructed and exposes it through Cert, which
 * is null when nothing could be loaded. Each of the seven settings is read from an environment
 * variable first and from the Certificate configuration section second. The constructor first
 * tries the certificate store when a thumbprint, a subject or a "store:" path prefix is present.
 * If that yields nothing, it loads a PKCS#12 file when the path ends in .pfx, and otherwise a PEM
 * certificate plus a separate key file. Exceptions in both the constructor and the store lookup
 * are logged and turned into a null result instead of propagating.
 */
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace qualetro.data;

public class Certificate : ICertificate
{
    public Certificate(ILogger<ICertificate> logger, IConfiguration config)
    {
        // Callers learn about failure only through Cert being null, because every exception below
        // is caught.
        try
        {
            // Check environment variables first, then config files
            var certPathEnv = Environment.GetEnvironmentVariable("CERT_PATH");
            var certKeyPathEnv = Environment.GetEnvironmentVariable("CERT_KEY_PATH");
            var certPasswordEnv = Environment.GetEnvironmentVariable("CERT_PASSWORD");
            var certStoreThumbprintEnv = Environment.GetEnvironmentVariable("CERT_STORE_THUMBPRINT");
            var certStoreSubjectEnv = Environment.GetEnvironmentVariable("CERT_STORE_SUBJECT");
            var certStoreNameEnv = Environment.GetEnvironmentVariable("CERT_STORE_NAME");
            var certStoreLocationEnv = Environment.GetEnvironmentVariable("CERT_STORE_LOCATION");
            
            // Log what we found (without exposing sensitive values)
            logger.LogDebug("CERT_PATH: {CertPath}", certPathEnv);
            logger.LogDebug("CERT_KEY_PATH: {CertKeyPath}", certKeyPathEnv);
            // Password, thumbprint and subject are logged only as "set" or "not set", while both
            // paths are logged in full.
            logger.LogDebug("CERT_PASSWORD: {CertPasswordSet}", !string.IsNullOrEmpty(certPasswordEnv) ? "set" : "not set");
            logger.LogDebug("CERT_STORE_THUMBPRINT: {ThumbprintSet}", !string.IsNullOrEmpty(certStoreThumbprintEnv) ? "set" : "not set");
            logger.LogDebug("CERT_STORE_SUBJECT: {SubjectSet}", !string.IsNullOrEmpty(certStoreSubjectEnv) ? "set" : "not set");
            
            // An empty environment variable counts as unset, so CERT_PATH="" falls through to
            // Certificate:Path. A missing key becomes "" rather than null, which keeps the later
            // StartsWith and EndsWith calls from receiving null.
            var certPath = !string.IsNullOrEmpty(certPathEnv) 
                ? certPathEnv 
                : config.GetValue<string>("Certificate:Path") ?? "";
            var certKeyPath = !string.IsNullOrEmpty(certKeyPathEnv) 
                ? certKeyPathEnv 
                : config.GetValue<string>("Certificate:KeyPath") ?? "";
            var certPassword = !string.IsNullOrEmpty(certPasswordEnv) 
                ? certPasswordEnv 
                : config.GetValue<string>("Certificate:Password") ?? "";
            
            // Certificate store settings
            var certStoreThumbprint = !string.IsNullOrEmpty(certStoreThumbprintEnv)
                ? certStoreThumbprintEnv
                : config.GetValue<string>("Certificate:Thumbprint") ?? "";
            var certStoreSubject = !string.IsNullOrEmpty(certStoreSubjectEnv)
                ? certStoreSubjectEnv
                : config.GetValue<string>("Certificate:Subject") ?? "";
            // "My" and "LocalMachine" apply only when neither source gives a value; text that does
            // not parse is handled inside LoadFromStore.
            var certStoreName = !string.IsNullOrEmpty(certStoreNameEnv)
                ? certStoreNameEnv
                : config.GetValue<string>("Certificate:StoreName") ?? "My";
            var certStoreLocation = !string.IsNullOrEmpty(certStoreLocationEnv)
                ? certStoreLocationEnv
                : config.GetValue<string>("Certificate:StoreLocation") ?? "LocalMachine";
            
            // Try to load from certificate store first if configured
            if (!string.IsNullOrEmpty(certStoreThumbprint) || 
                !string.IsNullOrEmpty(certStoreSubject) ||
                certPath.StartsWith("store:", StringComparison.OrdinalIgnoreCase))
            {
                // The "store:" prefix only opens this branch; the text after it is not read, so
                // with no thumbprint or subject the lookup returns null straight away.
                var storeCert = LoadFromStore(certStoreThumbprint, certStoreSubject, 
                    certStoreName, certStoreLocation, logger);
                
                if (storeCert != null)
                {
                    Cert = storeCert;
                    logger.LogInformation("The following certificate will be used from store: {Subject}, expires {Expires}", 
                        Cert.Subject, Cert.GetExpirationDateString());
                    return;
                }
                else
                {
                    // No return here, so a failed store lookup still lets a configured file supply
                    // the certificate.
                    logger.LogWarning("Certificate not found in store (thumbprint/subject): Thumbprint='{Thumbprint}', Subject='{Subject}'", 
                        certStoreThumbprint, certStoreSubject);
                }
            }
            
            // Fall back to file-based certificate
            if (string.IsNullOrEmpty(certPath))
            {
                // An empty path ends loading without any warning, unlike the missing-key case
                // further down.
                Cert = null;
                return;
            }
            
            // The check ignores case, so "server.PFX" is also loaded as PKCS#12.
            if (certPath.EndsWith(".pfx", StringComparison.OrdinalIgnoreCase))
            {
                // These flags place the private key in the machine key store and persist it rather
                // than treating it as a temporary key. A wrong password or unreadable file throws
                // and ends in the catch block.
                Cert = X509CertificateLoader.LoadPkcs12FromFile(
                    certPath,
                    certPassword,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);
                logger.LogInformation("The following certificate will be used: {Subject}, expires {Expires}", Cert.Subject,
                    Cert.GetExpirationDateString());
                return;
            }

            // certPath is already known to be non-empty here, so in practice only a missing key
            // path reaches this warning.
            if (string.IsNullOrEmpty(certPath) || string.IsNullOrEmpty(certKeyPath))
            {
                logger.LogWarning("No certificate configured");
                Cert = null;
                return;
            }
            logger.LogDebug("Loading PEM certificate from files: Cert='{CertFileName}', Key='{KeyFileName}'", certPath, certKeyPath);
            // The certificate text and the private key text are read from two files and combined
            // into one certificate. A missing file or a key that does not match the certificate
            // throws, which leaves Cert null.
            Cert = X509Certificate2.CreateFromPem(
                System.IO.File.ReadAllText(certPath).AsSpan(),
                System.IO.File.ReadAllText(certKeyPath).AsSpan());
            logger.LogInformation("The following certificate will be used: {Subject}, expires {Expires}", Cert.Subject,
                Cert.GetExpirationDateString());
        }
        catch (Exception exception)
        {
            logger.LogError(exception, "Failed to load certificate");
            Cert = null;
        }
    }

    /// <summary>
    /// The public setter lets other code replace or clear the certificate after construction.
    /// </summary>
    public X509Certificate2 Cert { get; set; }
    
    /// <summary>
    /// Loads a certificate from the Windows certificate store.
    /// </summary>
    /// <param name="thumbprint">Certificate thumbprint (preferred, uniquely identifies certificate)</param>
    /// <param name="subject">Certificate subject name (used if thumbprint not provided)</param>
    /// <param name="storeName">Store name: "My", "Root", "CA", "AuthRoot", etc.</param>
    /// <param name="storeLocation">Store location: "LocalMachine" or "CurrentUser"</param>
    /// <param name="logger">Logger instance</param>
    /// <returns>The certificate with private key, or null if not found</returns>
    private static X509Certificate2 LoadFromStore(string thumbprint, string subject, 
        string storeName, string storeLocation, ILogger logger)
    {
        try
        {
            // The constructor can arrive here with both values empty when only the "store:" prefix
            // triggered the store branch.
            if (string.IsNullOrEmpty(thumbprint) && string.IsNullOrEmpty(subject))
            {
                return null;
            }
            
            // Spaces are stripped so that a value copied as "AB CD EF" is matched as "ABCDEF".
            thumbprint = thumbprint?.Replace(" ", string.Empty) ?? string.Empty;
            subject = subject ?? string.Empty;
            
            // Parse store name and location
            if (!Enum.TryParse<StoreName>(storeName, true, out var store))
            {
                // Parsing ignores case, so "my" works, while an unknown name falls back to My
                // instead of failing.
                store = StoreName.My;
            }
            
            if (!Enum.TryParse<StoreLocation>(storeLocation, true, out var location))
            {
                location = StoreLocation.LocalMachine;
            }
            
            using var certStore = new X509Store(store, location);
            // OpenExistingOnly makes a missing store throw instead of creating it, and the catch
            // below then returns null.
            certStore.Open(OpenFlags.OpenExistingOnly);
            
            X509Certificate2Collection certificates = null;
            
            // Search by thumbprint first (more reliable), then by subject
            if (!string.IsNullOrEmpty(thumbprint))
            {
                // validOnly set to false also returns expired or untrusted certificates, so no
                // chain or date check happens here.
                certificates = certStore.Certificates.Find(
                    X509FindType.FindByThumbprint, 
                    thumbprint, 
                    validOnly: false);
            }
            else if (!string.IsNullOrEmpty(subject))
            {
                // The subject is searched only when no thumbprint was given, so a thumbprint that
                // matches nothing does not fall back to the subject.
                certificates = certStore.Certificates.Find(
                    X509FindType.FindBySubjectName, 
                    subject, 
                    validOnly: false);
            }
            
            // When several certificates match, the first one holding a private key wins; if none
            // has a key, the first match is used anyway.
            if (certificates != null && certificates.Count > 0)
            {
                // Prefer certificate with private key, otherwise take first one
                var cert = certificates.OfType<X509Certificate2>().FirstOrDefault(c => c.HasPrivateKey) 
                          ?? certificates[0];
                
                logger.LogDebug("Certificate found in store: Subject={Subject}, Thumbprint={Thumbprint}", 
                    cert.Subject, cert.Thumbprint);
                
                return cert;
            }
            
            // The constructor logs its own warning for this case and moves on to the file-based
            // options.
            return null;
        }
        catch (Exception exception)
        {
            // Errors such as failing to open the store are reported as null, so the constructor
            // still tries the file path.
            logger.LogError(exception, "Error while searching certificate store");
            return null;
        }
    }
}
