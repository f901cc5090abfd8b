/*
 * Holds one chat message as a role and its text content.
 */
namespace qualetro.aifilters;

public class CompletionMessage
{
    public string role { get; set; }
    public string content { get; set; }
}
