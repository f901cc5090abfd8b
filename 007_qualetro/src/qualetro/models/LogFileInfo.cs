namespace qualetro.models;

/// <summary>
/// A log file of the Serilog file sink; FullName is the path the page opens.
/// </summary>
public class LogFileInfo
{
    public string Name { get; set; } = string.Empty;
    public string FullName { get; set; } = string.Empty;
    public long Size { get; set; }
    public DateTime Date { get; set; }
}
