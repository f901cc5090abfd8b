using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace qualetro.utils;

/// <summary>
/// String helpers shared by the data layer and the protocol processors.
/// </summary>
public static class StringUtils
{
    /// <summary>
    /// Turns every line break (CRLF, bare LF or bare CR) into CRLF, as mail and the protocols expect.
    /// </summary>
    public static string NormalizeText(this string text)
    {
        return Regex.Replace(text, "\r\n|\r|\n", "\r\n");
    }

    /// <summary>
    /// Uses the platform's separator throughout and collapses doubled separators; stripLast drops a
    /// trailing one.
    /// </summary>
    public static string NormalizePath(this string path, bool stripLast = false)
    {
        char separator = Path.DirectorySeparatorChar;
        path = Regex.Replace(path.Replace('\\', separator).Replace('/', separator), Regex.Escape(separator.ToString()) + "{2,}", separator.ToString());
        return stripLast ? path.TrimEnd(separator) : path;
    }

    /// <summary>
    /// The part after the '@', or "" when there is none.
    /// </summary>
    public static string PickDomain(this string address)
    {
        return SplitAddress(address).Item2;
    }

    /// <summary>
    /// The part before the '@', or the whole address when there is none.
    /// </summary>
    public static string PickUserName(string address)
    {
        return SplitAddress(address).Item1;
    }

    public static void SplitAddress(this string address, out string user, out string domain)
    {
        (user, domain) = SplitAddress(address);
    }

    /// <summary>
    /// Splits at the last '@' into user and domain; without '@' the domain is "".
    /// </summary>
    public static (string, string) SplitAddress(this string address)
    {
        int at = address.LastIndexOf('@');
        return at < 0 ? (address, "") : (address[..at], address[(at + 1)..]);
    }

    public static string NormalizeDomainGroupName(this string groupId)
    {
        // Same rule as DbAccountList.GenerateAccountId, so both build the same account ids.
        return groupId.Replace("-", "").Replace("_", "");
    }

    public static string GenerateMessageId(string host)
    {
        return $"<{Guid.NewGuid():N}@{host}>";
    }

    /// <summary>
    /// The exception's message followed by the messages of its inner exceptions.
    /// </summary>
    public static string GetExtendedExceptionMessage(this Exception e)
    {
        var message = new StringBuilder(e.Message);
        for (var inner = e.InnerException; inner != null; inner = inner.InnerException)
        {
            message.Append(" -> ").Append(inner.Message);
        }
        return message.ToString();
    }

    public static string GetVersionNumber()
    {
        return typeof(StringUtils).Assembly.GetName().Version?.ToString() ?? "";
    }

    public static string Quote(string text)
    {
        return "\"" + text + "\"";
    }

    public static string Unquote(string text)
    {
        return Unbracket(text, '"', '"');
    }

    /// <summary>
    /// Removes the outer open/close pair when the text starts and ends with it.
    /// </summary>
    public static string Unbracket(string text, char open = '(', char close = ')')
    {
        return text.Length >= 2 && text[0] == open && text[^1] == close ? text[1..^1] : text;
    }

    /// <summary>
    /// Splits at whitespace; a "quoted string" is one word, returned without its quotes.
    /// </summary>
    public static List<string> SplitString(string text)
    {
        return Split(text, false);
    }

    /// <summary>
    /// Like SplitString, but "...", (...) and {...} groups are single words that keep their delimiters.
    /// </summary>
    public static List<string> SplitStringBracketOrQuote(string text)
    {
        return Split(text, true);
    }

    private static List<string> Split(string text, bool keepGroups)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool inWord = false;
        char close = '\0';
        foreach (char c in text ?? "")
        {
            if (close == '\0' && char.IsWhiteSpace(c))
            {
                if (inWord)
                {
                    words.Add(word.ToString());
                }
                word.Clear();
                inWord = false;
                continue;
            }

            inWord = true;
            if (close == '\0' && (c == '"' || keepGroups && (c == '(' || c == '{')))
            {
                close = c == '(' ? ')' : c == '{' ? '}' : '"';
            }
            else if (c == close)
            {
                close = '\0';
            }
            else
            {
                word.Append(c);
                continue;
            }

            if (keepGroups)
            {
                word.Append(c);
            }
        }

        if (inWord)
        {
            words.Add(word.ToString());
        }
        return words;
    }

    public static int ToIntDef(string text, int def)
    {
        return int.TryParse(text, out int value) ? value : def;
    }

    public static string RemoveTrailingBlanks(string text)
    {
        return text.TrimEnd(' ');
    }

    /// <summary>
    /// The Soundex code of each word, joined with spaces.
    /// </summary>
    public static string GetSoundexForSentence(string sentence)
    {
        return string.Join(" ", sentence.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(Soundex).Where(code => code != ""));
    }

    private static string Soundex(string word)
    {
        const string codes = "01230120022455012623010202"; // A to Z
        var letters = word.ToUpperInvariant().Where(c => c >= 'A' && c <= 'Z').ToArray();
        if (letters.Length == 0)
        {
            return "";
        }

        var soundex = new StringBuilder().Append(letters[0]);
        char last = codes[letters[0] - 'A'];
        foreach (char c in letters.Skip(1))
        {
            char code = codes[c - 'A'];
            if (code != '0' && code != last)
            {
                soundex.Append(code);
            }
            // H and W do not separate equal codes; vowels do.
            if (c != 'H' && c != 'W')
            {
                last = code;
            }
        }
        return soundex.ToString().PadRight(4, '0')[..4];
    }
}
