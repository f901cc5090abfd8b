/*
 * Pairs a domain name with DKIM signing settings; signing stays off until Enable is set, with
 * rsa-sha256 and relaxed/relaxed as starting values.
 */
namespace qualetro.data;

public class Domain
{
    public string Name { get; set; }
    public DKIM DKIM { get; set; } = new DKIM();
}

public class DKIM
{
    public bool Enable { get; set; } = false;
    public string DomainName { get; set; } = string.Empty;
    public string Algorithm { get; set; } = "rsa-sha256";
    public string Canonicalization { get; set; } = "relaxed/relaxed";
    public string PrivateKey { get; set; } = string.Empty;
    public string Selector { get; set; } = string.Empty;
}
