namespace qualetro.abuseipdb
{
    /// <summary>
    /// The "data" part of AbuseIPDB's answer to a report.
    /// </summary>
    public class ReportResponse
    {
        public string IpAddress { get; set; } = "";
        public int AbuseConfidenceScore { get; set; }

        public override string ToString() => $"{IpAddress}: abuse confidence score {AbuseConfidenceScore}";
    }
}
