/*
 * Holds one delivery record: sender, recipients that may lack a domain, target domain, message
 * file, history, retry state and an optional mailbag server and port, plus a flat form of such a
 * record for list display. The two recipient methods build full addresses by adding TargetDomain
 * to each To entry, and ToString writes every field as its own key=value line.
 */
using System.Text;

namespace qualetro.data;

public class DeliveryItem : IDeliveryItem
{
    public int RecNo { get; set; }
    public DateTime NextAttemptTime { get; set; }
    public int Attempts { get; set; }
    public bool IsMailbagDelivery { get; set; } = false;
    /// <summary>
    /// Builds one comma-separated string: To = [a, b] with TargetDomain d gives "a@d, b@d", an
    /// empty TargetDomain gives "a, b", and an empty To gives an empty string.
    /// </summary>
    public string GenerateToAddresses()
    {
        var sb = new StringBuilder();
        for (int i = 0; i < To.Count; i++)
        {
            if (i > 0)
                sb.Append(", ");
            sb.Append(string.IsNullOrEmpty(TargetDomain) ? To[i] : $"{To[i]}@{TargetDomain}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Uses the same rule as GenerateToAddresses but returns a list; when TargetDomain is empty the
    /// To list itself is returned, so changing the result changes To, otherwise a new list is
    /// built.
    /// </summary>
    public List<string> GetToAddresses()
    {
        if (string.IsNullOrEmpty(TargetDomain))
            return To;

        return To.Select(addr => addr + "@" + TargetDomain).ToList();
    }

    public string From { get; set; } = string.Empty;
    public List<string> To { get; set; } = new List<string>();
    public string TargetDomain { get; set; } = string.Empty;
    public string FileName { get; set; } = string.Empty;
    public string History { get; set; } = string.Empty;
    public string MailbagServer { get; set; } = string.Empty;
    public int MailbagPort { get; set; } = 25;

    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.AppendLine($"RecNo={RecNo}");
        sb.AppendLine($"NextAttemptTime={NextAttemptTime}");
        sb.AppendLine($"Attempts={Attempts}");
        sb.AppendLine($"To={string.Join(", ", To)}");
        sb.AppendLine($"FromAddress={From}");
        sb.AppendLine($"TargetDomain={TargetDomain}");
        sb.AppendLine($"FileName={FileName}");
        sb.AppendLine($"History={History}");
        sb.AppendLine($"IsMailbagDelivery={IsMailbagDelivery}");
        sb.AppendLine($"MailbagServer={MailbagServer}");
        sb.AppendLine($"MailbagPort={MailbagPort}");
        return sb.ToString();
    }
}

// Small class, for displaying a list of delivery items in a UI, with some extra info like formatted created/attempt times
public class DisplayDeliveryItem
{
    public int RecNo { get; set; }
    public DateTime Created { get; set; } = DateTime.MinValue;
    public string FCreated { get; set; } = "";
    public DateTime NextAttemptTime { get; set; } = DateTime.MinValue;
    public string FNextAttemptTime { get; set; } = "";
    public int Attempts { get; set; }
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string TargetDomain { get; set; } = string.Empty;
    public bool Processing { get; set; }
}
