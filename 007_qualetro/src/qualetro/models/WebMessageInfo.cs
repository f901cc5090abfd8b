/*
 * Summary of one message for listing. Flags starts as an empty list, and Size and Date are held as
 * strings.
 */
namespace qualetro.models;

public class WebMessageInfo
{
    public int UID { get; set; }
    public string? UIDL { get; set; }
    public string? From { get; set; }
    public string? To { get; set; }
    public string? Subject { get; set; }
    public string? Size { get; set; }
    public string? Date { get; set; }
    public List<string> Flags { get; set; } = new();
}
