/*
 * Pairs required command text with an optional literal string.
 */
namespace qualetro.data;

public class ImapCmd()
{
    public string CommandData { get; set; } = null!;

    public string? Literal { get; set; }
}
