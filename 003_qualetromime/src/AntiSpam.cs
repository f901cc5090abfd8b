/*
 * Turns a raw MIME e-mail into normalized text for spam screening. Both methods parse the message
 * with MimeMessage, take the plain-text body or else the HTML body with tags removed, replace
 * every digit with X and collapse repeated spaces and line breaks. PreProcess also removes e-mail
 * addresses and puts the raw header block first. CreateEmailDigest instead puts a few selected
 * header lines first and can cut the result to a maximum length.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace qualetro.mime
{
    public static class AntiSpam
    {
        /// <summary>
        /// Any exception during parsing or cleanup is caught, so a message that cannot be read
        /// gives an empty string instead of an error.
        /// </summary>
        public static string PreProcess(string emailContent)
        {
            try
            {
                MimeMessage message = new MimeMessage();
                using (StringReader reader = new StringReader(emailContent))
                {
                    message.Read(reader);
                }

                string finalContent = message.GetTextPlainPart();
                if (string.IsNullOrEmpty(finalContent))
                {
                    // The HTML body is used only when there is no plain-text body. The non-greedy
                    // pattern removes each tag on its own, so the text between tags stays.
                    finalContent = message.GetTextHtmlPart();
                    if (!string.IsNullOrEmpty(finalContent))
                    {
                        // strip html tags
                        finalContent = System.Text.RegularExpressions.Regex.Replace(finalContent, "<.*?>", string.Empty);
                    }
                }

                // A message with neither body returns an empty string, even if it has headers.
                if (string.IsNullOrEmpty(finalContent)) return "";

                // Remove e-mail addresses, mask digits and collapse repeated whitespace.
                finalContent = System.Text.RegularExpressions.Regex.Replace(finalContent, @"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}", string.Empty);
                finalContent = System.Text.RegularExpressions.Regex.Replace(finalContent, @"\d", "X");
                // Each loop repeats until no match is left, so a run of four spaces becomes two
                // spaces and then one.
                while (finalContent.Contains("  "))
                    finalContent = finalContent.Replace("  ", " ");
                while (finalContent.Contains("\n\n"))
                    finalContent = finalContent.Replace("\n\n", "\n");
                while (finalContent.Contains("\n\r\n\r"))
                    finalContent = finalContent.Replace("\n\r\n\r", "\n\r");

                // The header block is taken from the unparsed input as everything before the first
                // blank line, with either CRLF or LF line endings.
                string[] raw = emailContent.Split(new[] { "\r\n\r\n", "\n\n" }, StringSplitOptions.None);
                if (raw.Length == 0) return finalContent;

                // Addresses are removed from the header block as well, but its digits are left as
                // they are.
                finalContent = System.Text.RegularExpressions.Regex.Replace(raw[0], @"[a-zA-Z0-9._%+-]+@[a-zA-Z0-9.-]+\.[a-zA-Z]{2,}", string.Empty)
                    + "\n" + finalContent;

                return finalContent.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Unlike PreProcess, there is no try/catch here, so parse errors reach the caller, and
        /// e-mail addresses are kept.
        /// </summary>
        public static string CreateEmailDigest(string emailContent, int truncateAt = 0)
        {
            MimeMessage message = new MimeMessage();
            using (StringReader reader = new StringReader(emailContent))
            {
                message.Read(reader);
            }

            string subject = message.Subject ?? "";
            string from = message.Headers.GetFieldValue("From") ?? "";
            string to = message.Headers.GetFieldValue("To") ?? "";
            // Received and Authentication-Results are read with their parameters. Each header
            // appears only when its value is not empty.
            string received = message.Headers.GetFieldAndParameters("Received") ?? "";
            string authenticationResults = message.Headers.GetFieldAndParameters("Authentication-Results") ?? "";

            StringBuilder sb = new StringBuilder();
            if (!string.IsNullOrEmpty(subject)) sb.AppendLine($"Subject: {subject}");
            if (!string.IsNullOrEmpty(from)) sb.AppendLine($"From: {from}");
            if (!string.IsNullOrEmpty(to)) sb.AppendLine($"To: {to}");
            if (!string.IsNullOrEmpty(received)) sb.AppendLine($"Received: {received}");
            if (!string.IsNullOrEmpty(authenticationResults)) sb.AppendLine($"Authentication-Results: {authenticationResults}");

            string headers = sb.ToString();

            string finalContent = message.GetTextPlainPart();
            if (string.IsNullOrEmpty(finalContent))
            {
                finalContent = message.GetTextHtmlPart();
                if (!string.IsNullOrEmpty(finalContent))
                {
                    // strip html tags
                    finalContent = System.Text.RegularExpressions.Regex.Replace(finalContent, "<.*?>", string.Empty);
                }
            }

            if (string.IsNullOrEmpty(finalContent)) return "";

            // Mask digits and collapse repeated whitespace.
            finalContent = System.Text.RegularExpressions.Regex.Replace(finalContent, @"\d", "X");
            while (finalContent.Contains("  "))
                finalContent = finalContent.Replace("  ", " ");
            while (finalContent.Contains("\n\n"))
                finalContent = finalContent.Replace("\n\n", "\n");
            while (finalContent.Contains("\n\r\n\r"))
                finalContent = finalContent.Replace("\n\r\n\r", "\n\r");

            finalContent = headers + "\n" + finalContent;

            // A truncateAt of zero or less turns truncation off. The limit includes the header
            // lines. For example, with truncateAt 10 and 25 characters of text, the result is the
            // first 10 characters followed by " [truncated]".
            if (truncateAt > 0 && finalContent.Length > truncateAt)
            {
                finalContent = finalContent.Substring(0, truncateAt) + " [truncated]";
            }

            return finalContent.Trim();
        }
    }
}
