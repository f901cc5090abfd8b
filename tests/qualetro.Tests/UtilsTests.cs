/*
 * Pins the string, path and crypto helpers of qualetro.utils to fixed inputs and expected outputs.
 */
using qualetro.utils;

namespace qualetro.Tests;

/// <summary>
/// Rules of qualetro.utils that logins, IMAP parsing, mail storage and password checks rest on.
/// </summary>
public class UtilsTests
{
    [Fact]
    public void SplitStringKeepsQuotedWordsWithoutQuotes()
    {
        // LOGIN user "pass word": the password is one word; an empty "" is still a word (LIST "" *).
        Assert.Equal(["user", "pass word"], StringUtils.SplitString("user  \"pass word\""));
        // An empty quoted pair yields an empty word rather than being dropped.
        Assert.Equal(["", "*"], StringUtils.SplitString("\"\" *"));
        // SplitString does not group parentheses, so "(MESSAGES" and "UNSEEN)" stay separate
        // words.
        Assert.Equal(["INBOX", "(MESSAGES", "UNSEEN)"], StringUtils.SplitString("INBOX (MESSAGES UNSEEN)"));
        // Null input gives an empty list, not an exception.
        Assert.Empty(StringUtils.SplitString(null));
    }

    [Fact]
    public void SplitStringBracketOrQuoteKeepsGroupsWithDelimiters()
    {
        // APPEND mailbox (flags) "date" {size}
        var words = StringUtils.SplitStringBracketOrQuote("\"My Box\" (\\Seen \\Flagged) \"01-Jul-2025 10:00:00 +0200\" {12}");
        // Each group keeps its quotes or brackets; Unquote and Unbracket strip them later.
        Assert.Equal(["\"My Box\"", "(\\Seen \\Flagged)", "\"01-Jul-2025 10:00:00 +0200\"", "{12}"], words);
        Assert.Equal("My Box", StringUtils.Unquote(words[0]));
        Assert.Equal(12, StringUtils.ToIntDef(StringUtils.Unbracket(words[3], '{', '}'), -1));
        // A string that is not wrapped in brackets comes back unchanged.
        Assert.Equal("1:* FLAGS", StringUtils.Unbracket("1:* FLAGS"));
    }

    [Fact]
    public void NormalizeTextMakesEveryLineBreakCrLf()
    {
        // A lone \n and a lone \r each become CRLF, and an existing CRLF is not doubled: the input
        // has five line breaks and the output has five CRLFs.
        Assert.Equal("a\r\nb\r\nc\r\nd\r\n\r\n", "a\nb\r\nc\rd\n\n".NormalizeText());
    }

    [Fact]
    public void AddressesAndPathsSplitAsStorageExpects()
    {
        Assert.Equal(("bob", "example.com"), StringUtils.SplitAddress("bob@example.com"));
        // With no "@", the whole input is the user part and the domain is empty.
        Assert.Equal(("bob", ""), StringUtils.SplitAddress("bob"));
        Assert.Equal("bob", StringUtils.PickUserName("bob"));
        Assert.Equal("", "bob".PickDomain());
        // Must match DbAccountList's account ids: "_default" + "_" + login gives "default_login".
        Assert.Equal("default", "_default".NormalizeDomainGroupName());
        char s = Path.DirectorySeparatorChar;
        // Mixed and doubled separators collapse to the platform's separator; a trailing separator
        // is kept by default and dropped when true is passed.
        Assert.Equal($"data{s}mail{s}g{s}", "data//mail\\g/".NormalizePath());
        Assert.Equal($"data{s}INBOX{s}x.eml", "data/INBOX//x.eml/".NormalizePath(true));
    }

    [Fact]
    public void SecurityRoundTripsDeterministically()
    {
        string encrypted = Security.Encrypt("pässword 1");
        Assert.NotEqual("pässword 1", encrypted);
        // Encrypt is deterministic, so the same plaintext always yields the same output and
        // encrypted values can be compared directly.
        Assert.Equal(encrypted, Security.Encrypt("pässword 1"));
        Assert.NotEqual(encrypted, Security.Encrypt("pässword 2"));
        Assert.Equal("pässword 1", Security.Decrypt(encrypted));
        // The empty string round-trips to the empty string.
        Assert.Equal("", Security.Decrypt(Security.Encrypt("")));
        Assert.Equal(Security.HashPassword("a"), Security.HashPassword("a"));
        Assert.NotEqual(Security.HashPassword("a"), Security.HashPassword("b"));
    }
}
