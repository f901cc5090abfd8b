namespace qualetro.data;

/// <summary>
/// One outgoing batch for the delivery queue: up to five recipients of one target domain. To holds
/// the local parts only.
/// </summary>
public class RemoteDeliveryItem
{
    public string IPAddress { get; set; } = string.Empty;
    public string? AuthUser { get; set; }
    public string From { get; set; } = string.Empty;
    public List<string> To { get; set; } = new List<string>();
    public string TargetDomain { get; set; } = string.Empty;
    public string Data { get; set; } = string.Empty;
}
