/*
 * Holds one message entry's identifiers, received time, headers, size and the six IMAP system
 * flags as settable properties, with Index starting at -1 until assigned.
 */
using System;

namespace qualetro.data;

public class ImapItem : IImapItem
{
    public int Index { get; set; } = -1;

    public int Uid { get; set; }

    public int RecNo { get; set; }

    public string Uidl { get; set; } = null!;

    public DateTime Received { get; set; }

    public string Headers { get; set; } = null!;

    public int Size { get; set; }

    public bool Answered { get; set; }

    public bool Flagged { get; set; }

    public bool Deleted { get; set; }

    public bool Draft { get; set; }

    public bool Recent { get; set; }

    public bool Seen { get; set; }
}
