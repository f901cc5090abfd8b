/*
 * Feeds one multipart message (a quoted-printable plain part, an HTML part and a base64
 * attachment) through the mime library and checks what it gives: decoded headers and addresses,
 * the plain text, an exact round trip, and each part's type, encoding, charset and disposition. A
 * header-only load and the spam filters' preprocessing use the same text. A separate test converts
 * dates to and from the IMAP and RFC 822 forms.
 */
using qualetro.mime;

namespace qualetro.Tests;

/// <summary>
/// qualetro.mime: parsing a multipart message, the AI filters' text and the IMAP date forms.
/// </summary>
public class MimeTests
{
    /// <summary>
    /// From and Subject are encoded words, so they test decoding. The second To address has a comma
    /// inside its quoted display name, so To must parse as two addresses, not three. The block ends
    /// without a line break.
    /// </summary>
    private const string Headers =
        "From: =?UTF-8?Q?J=C3=B6rg_M=C3=BCller?= <joerg@example.com>\r\n" +
        "To: anna@example.org, \"Berg, Carl\" <carl@example.net>\r\n" +
        "Subject: =?UTF-8?B?R3LDvMOfZSBhdXMgS8O2bG4=?=\r\n" +
        "Date: Tue, 01 Jul 2025 10:00:00 +0200\r\n" +
        "MIME-Version: 1.0\r\n" +
        "Content-Type: multipart/mixed; boundary=\"b1\"";

    /// <summary>
    /// Because Headers has no final line break, this CRLF pair ends the last header and also gives
    /// the blank line before the body. Every line here uses CRLF so that ToString can be compared
    /// with this exact string.
    /// </summary>
    private const string Message = Headers + "\r\n\r\n" +
        "--b1\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: quoted-printable\r\n\r\n" +
        "Gr=C3=BC=C3=9Fe, 12 Tage bis zum Treffen.\r\nMail: joerg@example.com\r\n" +
        "--b1\r\nContent-Type: text/html; charset=utf-8\r\n\r\n<p>Gr&uuml;&szlig;e</p>\r\n" +
        "--b1\r\nContent-Type: application/pdf; name=\"plan.pdf\"\r\nContent-Disposition: attachment; filename=\"plan.pdf\"\r\n" +
        "Content-Transfer-Encoding: base64\r\n\r\nJVBERi0xLjQK\r\n--b1--\r\n";

    [Fact]
    public void MultipartMessageIsParsedAndDecoded()
    {
        var message = new MimeMessage();
        message.Read(new StringReader(Message));

        Assert.Equal("Grüße aus Köln", message.Subject);
        Assert.Equal(("Jörg Müller", "joerg@example.com"), (message.From.Name, message.From.Email));
        Assert.Equal(new[] { ("", "anna@example.org"), ("Berg, Carl", "carl@example.net") }, message.To.Select(a => (a.Name, a.Email)));
        Assert.Empty(message.CC);
        // The header says +0200, but the expected value keeps the same wall-clock hour. DateTime
        // equality ignores Kind, so the offset must be dropped rather than converted.
        Assert.Equal(new DateTime(2025, 7, 1, 10, 0, 0), message.Date);
        // The plain part is decoded from quoted-printable and UTF-8, and its CRLF becomes a lone
        // LF. The CRLF before the next boundary belongs to the boundary, so no line break ends the
        // text.
        Assert.Equal("Grüße, 12 Tage bis zum Treffen.\nMail: joerg@example.com", message.GetTextPlainPart());
        // Reading and writing back must give the input byte for byte, including the still-encoded
        // parts.
        Assert.Equal(Message, message.ToString());

        Assert.True(message.Content.IsMultipart);
        Assert.Equal(("multipart/mixed", "b1"), (message.Content.ContentType, message.Content.Boundary));
        var parts = message.Content.SubItems;
        Assert.Equal(new[] { "text/plain", "text/html", "application/pdf" }, parts.Select(p => p.ContentType));
        Assert.Equal(new[] { true, true, false }, parts.Select(p => p.IsText));
        // The HTML part names no transfer encoding, so SevenBit is expected as the default.
        Assert.Equal(new[] { MimeEncoding.QuotedPrintable, MimeEncoding.SevenBit, MimeEncoding.Base64 }, parts.Select(p => p.ItemEncoding));
        // A part without a charset parameter gives an empty string, not null.
        Assert.Equal(new[] { "utf-8", "utf-8", "" }, parts.Select(p => p.CharSet));
        // The plain part has no Content-Disposition, so it reads as Unspecified with an empty file
        // name.
        Assert.Equal(new[] { ("", Disposition.Unspecified), ("plan.pdf", Disposition.Attachment) }, new[] { parts[0], parts[2] }.Select(p => (p.FileName, p.ContentDisposition)));
        // BODY[1] and the BODYSTRUCTURE size/lines use the part as stored, still QP-encoded.
        Assert.Equal("Gr=C3=BC=C3=9Fe, 12 Tage bis zum Treffen.\r\nMail: joerg@example.com", parts[0].ContentText);
        Assert.Equal(2, parts[0].ContentLines.Count);
        Assert.Equal("JVBERi0xLjQK", parts[2].ContentText);
        // The header name is looked up without regard to case, and ToString gives "Name: value" as
        // the header was written.
        Assert.Equal("Content-Transfer-Encoding: base64", parts[2].Headers.GetHeaderByFieldName("content-transfer-encoding")!.ToString());
    }

    [Fact]
    public void HeaderOnlyReadKeepsAllHeadersAsWritten()
    {
        var message = MimeMessage.LoadHeaders(Headers);

        Assert.Equal("Grüße aus Köln", message.Subject);
        Assert.Equal("Jörg Müller", message.From.Name);
        Assert.Equal("Content-Type: multipart/mixed; boundary=\"b1\"", message.Headers.GetHeaderByFieldName("Content-Type")!.ToString());
        Assert.Equal("Subject: =?UTF-8?B?R3LDvMOfZSBhdXMgS8O2bG4=?=", message.Headers.GetHeaderByFieldName("SUBJECT")!.ToString());
        // For a missing header, GetFieldValue gives an empty string while GetHeaderByFieldName
        // gives null.
        Assert.Equal("", message.Headers.GetFieldValue("Reply-To"));
        Assert.Null(message.Headers.GetHeaderByFieldName("Reply-To"));

        // Without a From header, From is still an object, with an empty name and email.
        var noFrom = MimeMessage.LoadHeaders("Subject: x\r\n");
        Assert.Equal(("", ""), (noFrom.From.Name, noFrom.From.Email));
    }

    [Fact]
    public void PreProcessGivesDecodedTextForAIFilters()
    {
        // Raw header block without addresses, then the decoded plain text with digits masked
        // and addresses removed.
        string expected = Headers.Replace("joerg@example.com", "").Replace("anna@example.org", "").Replace("carl@example.net", "")
            + "\nGrüße, XX Tage bis zum Treffen.\nMail:";
        // Only the header block keeps CRLF; body lines are joined with LF. The HTML part and the
        // attachment are left out. Each digit becomes X, so 12 becomes XX. Once the address is
        // removed, the trailing space after "Mail:" goes too.
        Assert.Equal(expected, AntiSpam.PreProcess(Message));
    }

    [Fact]
    public void ImapDateForms()
    {
        var local = new DateTime(2025, 7, 1, 10, 0, 5, DateTimeKind.Local);
        // The offset written is the machine's local one, so only the shape is matched, and parsing
        // it back must give the same local time.
        string imap = MimeUtils.DateTimeToImapDateTime(local);
        Assert.Matches(@"^01-Jul-2025 10:00:05 [+-]\d{4}$", imap);
        Assert.Equal(local, MimeUtils.ImapDateTimeToDateTime(imap));
        // A day padded with a space is accepted, and an explicit +0200 is converted to local time.
        Assert.Equal(new DateTimeOffset(2025, 7, 1, 10, 0, 0, TimeSpan.FromHours(2)).LocalDateTime, MimeUtils.ImapDateTimeToDateTime(" 1-Jul-2025 10:00:00 +0200"));
        // A search date has no time or offset, so it parses to midnight.
        Assert.Equal(new DateTime(1994, 2, 1), MimeUtils.ImapSearchDateToDateTime("1-Feb-1994"));
        Assert.Matches(@"^Tue, 01 Jul 2025 10:00:05 [+-]\d{4}$", MimeUtils.DateTimeToRfc822DateTime(local));
    }
}
