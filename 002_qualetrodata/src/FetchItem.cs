/*
 * Describes one stored message in a mail folder: its position, UID and UIDL, received time, size,
 * the standard IMAP flags and optional file name and header text.
 */
namespace qualetro.data;

public class FetchItem
{
    public int RecNo { get; set; }
    public int Number { get; set; } // Index in the folder
    public int Uid { get; set; }
    public string? FileName { get; set; }
    public string? Uidl { get; set; }
    public DateTime Received { get; set; }
    public int Size { get; set; }
    public bool Answered { get; set; }
    public bool Flagged { get; set; }
    public bool Deleted { get; set; }
    public bool Draft { get; set; }
    public bool Recent { get; set; }
    public bool Seen { get; set; }
    public string? Headers { get; set; }
}
