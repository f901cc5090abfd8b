namespace qualetro.models;

/// <summary>
/// The delivery settings of IDeliveryService as the Services page edits them.
/// </summary>
public class DeliveryServiceDto
{
    public bool Enable { get; set; }
    public int NextAttempt { get; set; }
    public int DeliveryQueuePeriod { get; set; }
    public int MaxDeliveryThreads { get; set; }
    public int MaxDeliveryAttempts { get; set; }
    public int MaxMailbagDeliveryAttempts { get; set; }
    public string BindIpAddress { get; set; } = string.Empty;
}
