namespace qualetro.models;

/// <summary>
/// A generated DKIM key pair: the private key as PEM for the DKIM record, the public key as base64
/// for the p= tag of the DNS TXT record.
/// </summary>
public class DkimResult
{
    public string Selector { get; set; } = string.Empty;
    public string PrivateKey { get; set; } = string.Empty;
    public string PublicKey { get; set; } = string.Empty;
}
