using System;
using System.Globalization;
using System.Linq;

namespace qualetro.mime
{
    public static class MimeUtils
    {
        /// <summary>
        /// "Tue, 01 Jul 2025 10:00:00 +0200"
        /// </summary>
        public static string DateTimeToRfc822DateTime(DateTime dateTime) => FormatWithZone(dateTime, "ddd, dd MMM yyyy HH:mm:ss ");

        /// <summary>
        /// IMAP date-time, "01-Jul-2025 10:00:00 +0200".
        /// </summary>
        public static string DateTimeToImapDateTime(DateTime dateTime) => FormatWithZone(dateTime, "dd-MMM-yyyy HH:mm:ss ");

        /// <summary>
        /// Parses an IMAP date-time (day may be space-padded) to local time; throws if invalid.
        /// </summary>
        public static DateTime ImapDateTimeToDateTime(string text) =>
            DateTimeOffset.ParseExact(text.Trim(), "d-MMM-yyyy HH:mm:ss zzz", CultureInfo.InvariantCulture).LocalDateTime;

        /// <summary>
        /// Parses an IMAP search date such as "1-Feb-1994"; throws if invalid.
        /// </summary>
        public static DateTime ImapSearchDateToDateTime(string text) => DateTime.ParseExact(text, "d-MMM-yyyy", CultureInfo.InvariantCulture);

        public static bool IsValidRfc822DateTime(string text) => MimeKit.Utils.DateUtils.TryParse(text, out DateTimeOffset _);

        /// <summary>
        /// True if any character is outside ASCII.
        /// </summary>
        public static bool IsUnicode(string text) => text.Any(c => c > 127);

        // Local zone as "+hhmm" ("zzz" gives "+hh:mm"). MimeKit's DateUtils.FormatDate is not used:
        // it writes negative half-hour zones as "-02-30".
        private static string FormatWithZone(DateTime dateTime, string format)
        {
            string text = new DateTimeOffset(dateTime).ToString(format + "zzz", CultureInfo.InvariantCulture);
            return text.Remove(text.Length - 3, 1);
        }
    }
}
