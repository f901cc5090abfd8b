/*
 * Parses the arguments of IMAP commands (STATUS, STORE flags, APPEND, SEARCH, RENAME, COPY, FETCH
 * and BODY section specs) into out parameters and lists, and builds BODYSTRUCTURE and ENVELOPE
 * response strings from parsed MIME messages. SEARCH runs in two stages:
 * ParseSearchCommandArgument rewrites the client's keys into lowercase entries such as "from" plus
 * a quoted value, or "sequence" plus a set. MakeSqlString then turns those entries into a WHERE
 * fragment, or SearchKeysMatch checks them one message at a time against an ImapItem and data from
 * the mail handler. The only state is the two collaborators passed to the constructor, and no
 * method changes them afterwards. Malformed input is reported by throwing a plain Exception with a
 * short message.
 */
using Argosoft.Internet;
using qualetro.data;
using qualetro.utils;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace qualetro.services
{
    /// <summary>
    /// Implements IImapUtils. Apart from the parse helpers, the search code expects entries in the
    /// exact lowercase form that ParseSearchCommandArgument produces.
    /// </summary>
    public class ImapUtils : IImapUtils
    {
        /// <summary>
        /// Expands message sequence sets into numbers. ParseSearchCommandArgument uses it for
        /// validation and SearchKeysMatch for matching, and MakeSqlString uses it to turn a set
        /// into SQL.
        /// </summary>
        private ISequenceParser _sequenceParser;
        /// <summary>
        /// Supplies per-message headers, body text, internal date and the next UID. SearchKeysMatch
        /// and ContainsFrom use these when the ImapItem itself does not carry the data.
        /// </summary>
        private IMailHandler _mailHandler;

        /// <summary>
        /// The collaborators are stored without null checks, so a null one only fails with
        /// NullReferenceException at the first search that needs it.
        /// </summary>
        public ImapUtils(ISequenceParser sequenceParser, IMailHandler mailHandler)
        {
            _sequenceParser = sequenceParser;
            _mailHandler = mailHandler;
        }

        /// <summary>
        /// Splits the argument with StringUtils.SplitString. The first token is the mailbox and
        /// every later token is a status item, so at least one item is required. If SplitString
        /// yields "INBOX", "(MESSAGES", "UNSEEN)", the result is mailbox "INBOX" and items
        /// "MESSAGES" and "UNSEEN". statusDataItems is assigned first because an out parameter must
        /// be set before any normal return, while the throw path leaves the method anyway.
        /// </summary>
        public void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems)
        {
            statusDataItems = new List<string>();

            var list = StringUtils.SplitString(argument);
            if (list.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            mailboxName = list[0];
            for (int i = 1; i < list.Count; i++)
            {
                string str = list[i];
                // Only the first item token can carry the opening parenthesis. Replace swaps every
                // '(' in that token for a space, and the Trim below removes it when it sits at the
                // edge.
                if (i == 1)
                {
                    str = str.Replace('(', ' ');
                }
                // With a single item, i is both 1 and Count-1, so one token loses both
                // parentheses; "(MESSAGES)" becomes "MESSAGES".
                if (i == (list.Count - 1))
                {
                    str = str.Replace(')', ' ');
                }
                statusDataItems.Add(str.Trim());
            }
        }

        /// <summary>
        /// Hands the argument back unchanged as the sequence set. Nothing is checked here, so any
        /// validation is left to whoever expands the sequence.
        /// </summary>
        public void ParseExpungeCommandArgument(string argument, ref string sequence)
        {
            sequence = argument;
        }

        /// <summary>
        /// Uppercases only the first character and leaves the rest as given, so "seen" becomes
        /// "Seen" and "SEEN" stays "SEEN". Null or empty input gives an empty string instead of
        /// throwing.
        /// </summary>
        private static string UppercaseFirst(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            char[] array = str.ToCharArray();
            array[0] = char.ToUpper(array[0]);
            return new string(array);
        }

        /// <summary>
        /// Handles STORE arguments such as "1:3 +FLAGS.SILENT (\Seen \Deleted)". Token 0 becomes
        /// the sequence and token 1 the command, which keeps its original case. Every later token
        /// is a flag that is lowercased, stripped of its outer parentheses and backslashes, then
        /// capitalized. Tracing "(\Seen": lowercasing gives "(\seen", dropping the parenthesis
        /// gives "\seen", removing the backslash gives "seen", and UppercaseFirst returns "Seen".
        /// Splitting is on single spaces, and the loop below drops the empty tokens that repeated
        /// spaces leave.
        /// </summary>
        public void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags)
        {
            flags = new List<string>();
            sequence = "";
            cmd = "";

            List<string> unbracketList = new();
            var parts = argument.Split(' ');
            foreach (var p in parts)
            {
                if (p != "")
                {
                    unbracketList.Add(p);
                }
            }

            // At least a sequence and a command are needed, but the flag list may be empty. "1
            // FLAGS ()" passes: its only flag token "()" is stripped at both ends, becomes empty
            // and is skipped.
            if (unbracketList.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            sequence = unbracketList[0].Trim();
            cmd = unbracketList[1].Trim();
            // The true argument makes each comparison case-insensitive, so "+flags.silent" is
            // accepted. Any spelling outside the six forms is rejected before flags are parsed.
            if ((string.Compare(cmd, "FLAGS", true) != 0) &&
                (string.Compare(cmd, "FLAGS.SILENT", true) != 0) &&
                (string.Compare(cmd, "+FLAGS", true) != 0) &&
                (string.Compare(cmd, "+FLAGS.SILENT", true) != 0) &&
                (string.Compare(cmd, "-FLAGS", true) != 0) &&
                (string.Compare(cmd, "-FLAGS.SILENT", true) != 0))
            {
                throw new Exception("Invalid FLAGS command");
            }

            for (int i = 2; i < unbracketList.Count; i++)
            {
                var value = unbracketList[i].ToLower().Trim();
                // Only the first flag token loses a leading '(' and only the last loses a trailing
                // ')'. Parentheses in the middle of the list are kept.
                if ((i == 2) && (value.StartsWith("(")))
                {
                    value = value.Substring(1);
                }
                if ((i == (unbracketList.Count - 1)) && (value.EndsWith(")")))
                {
                    value = value.Substring(0, value.Length - 1);
                }
                // Skips tokens that end up empty, such as a lone "(" separated by a space from the
                // first flag.
                if (!string.IsNullOrEmpty(value))
                {
                    flags.Add(UppercaseFirst(value.Replace("\\", "").Trim()));
                }
            }
        }

        /// <summary>
        /// Reads APPEND arguments in a fixed order: mailbox (unquoted), an optional "(...)" flag
        /// list, an optional quoted date and a "{n}" literal size. Each optional part is recognized
        /// by the first character of the current head token and removed once consumed, so the parts
        /// are found only in that order. Defaults are an empty flag list, DateTime.MinValue for the
        /// date and 0 for the size; these remain whenever the matching token is absent.
        /// </summary>
        public void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags, out DateTime internalDate, out int literalSize)
        {
            mailboxName = "";
            flags = new List<string>();
            internalDate = DateTime.MinValue;
            literalSize = 0;

            var parts = StringUtils.SplitStringBracketOrQuote(argument);
            // The mailbox name must be followed by at least one more token.
            if (parts.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            mailboxName = StringUtils.Unquote(parts[0]);
            parts.RemoveAt(0);
            if (parts[0][0] == '(')
            {
                // Flags are split on spaces inside the brackets and lose their backslashes. Unlike
                // the STORE parser they are not lowercased first, so "\SEEN" becomes "SEEN" while
                // "\seen" becomes "Seen".
                var unbracketList = StringUtils.Unbracket(parts[0]).Split(' ');
                foreach (var p in unbracketList)
                {
                    if (!string.IsNullOrEmpty(p))
                    {
                        flags.Add(UppercaseFirst(p.Replace("\\", "").Trim()));
                    }
                }
                parts.RemoveAt(0);
            }
            if (parts[0][0] == '"')
            {
                var dateStr = StringUtils.Unquote(parts[0]);
                // A date that ImapDateTimeToDateTime cannot parse falls back to the current local
                // time, so a bad date does not fail the command.
                try
                {
                    internalDate = MimeUtils.ImapDateTimeToDateTime(dateStr);
                }
                catch
                {
                    internalDate = DateTime.Now;
                }
                parts.RemoveAt(0);
            }
            // The braces are stripped with Unbracket and the rest is converted with -1 as the
            // fallback. "{2048}" gives 2048, a non-numeric size gives -1, and with no brace token
            // the size stays 0.
            if (parts[0][0] == '{')
            {
                var literalStr = StringUtils.Unbracket(parts[0], "{", "}");
                literalSize = StringUtils.ToIntDef(literalStr, -1);
            }
        }

        /// <summary>
        /// Consumes tokens left to right. Each key is matched in lowercase and takes zero, one or
        /// two following tokens as arguments, and the method returns a list of normalized entries.
        /// Free-text and date arguments are re-wrapped with StringUtils.Quote; charset, keyword,
        /// unkeyword and uid arguments and the size numbers are not. NOT and OR are emitted as bare
        /// markers that act on the entries after them. For "OR FROM foo SUBJECT bar" the result is
        /// "or", then "from" with the quoted foo, then "subject" with the quoted bar. maxPossible
        /// is only used to check tokens that are not keywords.
        /// </summary>
        public List<string> ParseSearchCommandArgument(string argument, int maxPossible)
        {
            var result = new List<string>();

            var parts = StringUtils.SplitString(argument);

            while (parts.Count > 0)
            {
                // Only the key is lowercased. Arguments are read from parts[0] in their original
                // case.
                string key = parts[0].ToLower();

                switch (key)
                {
                    // The charset is recorded as an entry of its own. SearchKeysMatch skips it and
                    // MakeSqlString has no case for it, so it never affects the match.
                    case "charset":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at CHARSET");
                        }
                        var charset = parts[0];
                        result.Add("charset " + charset);
                        parts.RemoveAt(0);
                        break;
                    case "all":
                        parts.RemoveAt(0);
                        result.Add("all");
                        break;
                    case "answered":
                        parts.RemoveAt(0);
                        result.Add("answered");
                        break;
                    case "bcc":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BCC");
                        }
                        var bcc = parts[0];
                        result.Add("bcc " + StringUtils.Quote(bcc));
                        parts.RemoveAt(0);
                        break;
                    case "before":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BEFORE");
                        }
                        var before = parts[0];
                        result.Add("before " + StringUtils.Quote(before));
                        parts.RemoveAt(0);
                        break;
                    case "body":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BODY");
                        }
                        var body = parts[0];
                        result.Add("body " + StringUtils.Quote(body));
                        parts.RemoveAt(0);
                        break;
                    case "cc":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BODY");
                        }
                        var cc = parts[0];
                        result.Add("cc " + StringUtils.Quote(cc));
                        parts.RemoveAt(0);
                        break;
                    case "deleted":
                        parts.RemoveAt(0);
                        result.Add("deleted");
                        break;
                    case "draft":
                        parts.RemoveAt(0);
                        result.Add("draft");
                        break;
                    case "flagged":
                        parts.RemoveAt(0);
                        result.Add("flagged");
                        break;
                    case "from":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at FROM");
                        }
                        var from = parts[0];
                        result.Add("from " + StringUtils.Quote(from));
                        parts.RemoveAt(0);
                        break;
                    case "sxfrom":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SXFROM");
                        }
                        var sxfrom = parts[0];
                        result.Add("sxfrom " + StringUtils.Quote(sxfrom));
                        parts.RemoveAt(0);
                        break;
                    // The field name is required but the value is optional here. When the name is
                    // the last token, the entry holds only "header" and the name.
                    case "header":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at HEADER");
                        }
                        var fieldName = parts[0];
                        var header = "header " + fieldName;
                        parts.RemoveAt(0);
                        if (parts.Count > 0)
                        {
                            var fieldValue = parts[0];
                            header = header + " " + StringUtils.Quote(fieldValue);
                            parts.RemoveAt(0);
                        }
                        result.Add(header);
                        break;
                    case "keyword":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at KEYWORD");
                        }
                        // Keyword flags are passed through unquoted. SearchKeysMatch rejects both
                        // keyword and unkeyword entries.
                        string flag = parts[0];
                        result.Add("keyword " + flag);
                        parts.RemoveAt(0);
                        break;
                    // The size must convert to a whole number. The -1 fallback doubles as the
                    // failure signal, so a literal "-1" is rejected too. The number is re-emitted
                    // in its converted form, so "0100" becomes "100".
                    case "larger":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at LARGER");
                        }
                        int n = StringUtils.ToIntDef(parts[0], -1);
                        if (n == -1)
                        {
                            throw new Exception("Invalid parameter at LARGER");
                        }
                        result.Add("larger " + n.ToString());
                        parts.RemoveAt(0);
                        break;
                    // NEW produces two separate entries, recent and unseen, and both must hold
                    // because later stages AND entries together.
                    case "new":
                        parts.RemoveAt(0);
                        result.Add("recent");
                        result.Add("unseen");
                        break;
                    // NOT takes no argument here. Both later stages apply it to the next entry
                    // that produces a condition.
                    case "not":
                        parts.RemoveAt(0);
                        result.Add("not");
                        break;
                    case "old":
                        parts.RemoveAt(0);
                        result.Add("old");
                        break;
                    case "or":
                        parts.RemoveAt(0);
                        result.Add("or");
                        break;
                    case "on":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at ON");
                        }
                        var on = parts[0];
                        result.Add("on " + StringUtils.Quote(on));
                        parts.RemoveAt(0);
                        break;
                    case "recent":
                        parts.RemoveAt(0);
                        result.Add("recent");
                        break;
                    case "seen":
                        parts.RemoveAt(0);
                        result.Add("seen");
                        break;
                    case "sentbefore":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTBEFORE");
                        }
                        var sentbefore = parts[0];
                        result.Add("sentbefore " + StringUtils.Quote(sentbefore));
                        parts.RemoveAt(0);
                        break;
                    case "senton":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTON");
                        }
                        var senton = parts[0];
                        result.Add("senton " + StringUtils.Quote(senton));
                        parts.RemoveAt(0);
                        break;
                    case "sentsince":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTSINCE");
                        }
                        var sentsince = parts[0];
                        result.Add("sentsince " + StringUtils.Quote(sentsince));
                        parts.RemoveAt(0);
                        break;
                    case "since":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SINCE");
                        }
                        var since = parts[0];
                        result.Add("since " + StringUtils.Quote(since));
                        parts.RemoveAt(0);
                        break;
                    case "savedbefore":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDBEFORE");
                        }
                        var savedbefore = parts[0];
                        result.Add("savedbefore " + StringUtils.Quote(savedbefore));
                        parts.RemoveAt(0);
                        break;
                    case "savedon":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDON");
                        }
                        var savedon = parts[0];
                        result.Add("savedon " + StringUtils.Quote(savedon));
                        parts.RemoveAt(0);
                        break;
                    case "savedsince":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDSINCE");
                        }
                        var savedsince = parts[0];
                        result.Add("savedsince " + StringUtils.Quote(savedsince));
                        parts.RemoveAt(0);
                        break;
                    case "savedatesupported":
                        parts.RemoveAt(0);
                        result.Add("savedatesupported");
                        break;
                    case "smaller":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SMALLER");
                        }
                        int smaller = StringUtils.ToIntDef(parts[0], -1);
                        if (smaller == -1)
                        {
                            throw new Exception("Invalid parameter at SMALLER");
                        }
                        result.Add("smaller " + smaller.ToString());
                        parts.RemoveAt(0);
                        break;
                    case "subject":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SUBJECT");
                        }
                        var subject = parts[0];
                        result.Add("subject " + StringUtils.Quote(subject));
                        parts.RemoveAt(0);
                        break;
                    case "sxsubject":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SXSUBJECT");
                        }
                        var sxsubject = parts[0];
                        result.Add("sxsubject " + StringUtils.Quote(sxsubject));
                        parts.RemoveAt(0);
                        break;
                    case "text":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at TEXT");
                        }
                        var text = parts[0];
                        result.Add("text " + StringUtils.Quote(text));
                        parts.RemoveAt(0);
                        break;
                    case "to":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at TO");
                        }
                        var to = parts[0];
                        result.Add("to " + StringUtils.Quote(to));
                        parts.RemoveAt(0);
                        break;
                    // The UID set is kept raw. SearchKeysMatch expands it later against the
                    // folder's next UID.
                    case "uid":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at UID");
                        }
                        var uid = parts[0];
                        result.Add("uid " + uid);
                        parts.RemoveAt(0);
                        break;
                    // These unary keys are stored as the lowercased key itself, so "UNSEEN"
                    // becomes "unseen".
                    case "undraft":
                    case "unseen":
                    case "unanswered":
                    case "undeleted":
                    case "unflagged":
                        parts.RemoveAt(0);
                        result.Add(key);
                        break;
                    case "unkeyword":
                        parts.RemoveAt(0);
                        if (parts.Count == 0)
                        {
                            throw new Exception("Invalid parameters at UNKEYWORD");
                        }
                        string unkeyword = parts[0];
                        result.Add("unkeyword " + unkeyword);
                        parts.RemoveAt(0);
                        break;
                    // Any other token must be a message sequence set. GetNumbersFromSequence is
                    // called only to prove that it parses within maxPossible, and its result is
                    // discarded. Any exception, whatever its cause, is reported as an undefined
                    // search key that names the original token.
                    default:
                        try
                        {
                            var numbers = _sequenceParser.GetNumbersFromSequence(parts[0], maxPossible);
                            parts.RemoveAt(0);
                            result.Add("sequence " + key);
                        }
                        catch
                        {
                            throw new Exception(string.Format("Search key \"{0}\" is not defined", parts[0]));
                        }
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Needs exactly two tokens from SplitString, the old and the new mailbox name. One token
        /// or three or more is rejected, and each name is trimmed.
        /// </summary>
        public void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName)
        {
            oldMailboxName = "";
            newMailboxName = "";

            var parts = StringUtils.SplitString(argument);

            if (parts.Count != 2)
            {
                throw new Exception("Invalid arguments");
            }

            oldMailboxName = parts[0].Trim();
            newMailboxName = parts[1].Trim();
        }

        /// <summary>
        /// Same two-token rule as rename: the sequence set first, then the destination mailbox.
        /// </summary>
        public void ParseCopyCommand(string argument, out string sequence, out string destMailboxName)
        {
            sequence = "";
            destMailboxName = "";

            var parts = StringUtils.SplitString(argument);

            if (parts.Count != 2)
            {
                throw new Exception("Invalid arguments");
            }

            sequence = parts[0].Trim();
            destMailboxName = parts[1].Trim();
        }

        /// <summary>
        /// Parses a FETCH section spec. Text between the first '[' and the first ']' is the section
        /// and text after ']' is the partial range. Leading numeric dot segments become
        /// partNumbers, the rest is sectionCmd, and any parenthesized list becomes parameters.
        /// Tracing "BODY[1.2.HEADER.FIELDS (From To)]&lt;0.100&gt;": partNumbers is [1,2] and inner
        /// shrinks to "HEADER.FIELDS (From To)". '(' is at 14, so sectionCmd is Substring(0,13),
        /// which is "HEADER.FIELDS", and parameters are "From" and "To". partialStart is 0 and
        /// partialLength is 100. Both partial values stay -1 when no range is given.
        /// </summary>
        public void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers, out List<string> parameters, out int partialStart, out int partialLength)
        {
            partialStart = -1;
            partialLength = -1;
            parameters = new();
            partNumbers = new();

            var pos1 = command.IndexOf('[');
            var pos2 = command.IndexOf(']');
            // Both square brackets must be present and in order. Only the first of each is looked
            // at, so nested brackets are not supported.
            if ((pos1 == -1) || (pos2 == -1) || (pos2 < pos1))
            {
                throw new Exception("Unbalanced square brackets");
            }
            partNumbers.Clear();
            parameters.Clear();
            var inner = command.Substring(pos1 + 1, pos2 - pos1 - 1).Trim();
            var outer = command.Substring(pos2 + 1);
            // Unbracket strips the angle brackets and the text is split on '.'. "<0.100>" gives
            // start 0 and length 100, while "<5>" gives start 5 and leaves the length at -1. Any
            // conversion error becomes the "Invalid <partial>" message.
            if (outer != "")
            {
                outer = StringUtils.Unbracket(outer, "<", ">");
                var innerTparts = outer.Split('.');
                try
                {
                    partialStart = Convert.ToInt32(innerTparts[0].Trim());
                    if (innerTparts.Length > 1)
                    {
                        partialLength = Convert.ToInt32(innerTparts[1].Trim());
                    }
                }
                catch
                {
                    throw new Exception("Invalid <partial> parameter");
                }
            }
            // Collecting stops at the first segment that ToIntDef cannot turn into a number.
            // "HEADER" ends the loop, so "1.2.HEADER" gives [1,2].
            var tparts = inner.Split('.');

            for (pos1 = 0; pos1 < tparts.Length; pos1++)
            {
                pos2 = StringUtils.ToIntDef(tparts[pos1], -1);
                if (pos2 == -1)
                {
                    break;
                }
                partNumbers.Add(pos2);
            }
            // Removes one dot-separated segment from the front of inner for each part number
            // found. If inner runs out of dots first, as with "1.2" where both segments are
            // numbers, it becomes empty and sectionCmd ends up "".
            if (partNumbers.Count > 0)
            {
                for (pos1 = 0; pos1 < partNumbers.Count; pos1++)
                {
                    pos2 = inner.IndexOf('.');
                    if (pos2 > -1)
                    {
                        inner = inner.Substring(pos2 + 1);
                    }
                    else
                    {
                        inner = "";
                        break;
                    }
                }
            }
            pos1 = inner.IndexOf('(');
            pos2 = inner.IndexOf(')');
            // Without parentheses the method returns here. The single-part [1] clearing at the end
            // therefore runs only for specs that carry a parameter list.
            if ((pos1 == -1) && (pos2 == -1))
            {
                sectionCmd = inner.Trim();
                return;
            }
            // One parenthesis without the other, or ')' before '(', is rejected.
            if ((pos1 == -1) || (pos2 == -1) || (pos2 < pos1))
            {
                throw new Exception("Unbalanced brackets");
            }
            // pos1 - 1 also drops the character just before '(', which is the separating space in
            // the usual "FIELDS (…)" form.
            sectionCmd = inner.Substring(0, pos1 - 1).Trim();
            var parms = inner.Substring(pos1 + 1, pos2 - pos1 - 1).Split(' ');
            foreach (var p in parms)
            {
                if (p != "")
                {
                    parameters.Add(p);
                }
            }
            // A lone part number 1 with a parameter list is cleared. "1.HEADER.FIELDS (Subject)"
            // therefore gives the same empty partNumbers as "HEADER.FIELDS (Subject)".
            if ((partNumbers.Count == 1) && (partNumbers[0] == 1))
            {
                partNumbers.Clear();
            }
        }

        /// <summary>
        /// The sequence is the text before the first space, or before the first '(' when there is
        /// no space. The remainder is trimmed, uppercased and passed through Unbracket. "1:4 (FLAGS
        /// UID)" gives sequence "1:4" and an uppercased item string for FillMessageDataItems. The
        /// whole remainder is uppercased, including header field names inside brackets.
        /// </summary>
        public void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames)
        {
            sequence = "";
            messageDataNames = "";

            var ipos = argument.IndexOf(' ');
            if (ipos == -1)
            {
                ipos = argument.IndexOf('(');
            }
            if (ipos == -1)
            {
                throw new Exception("Invalid arguments");
            }
            sequence = argument.Substring(0, ipos).Trim();
            messageDataNames = StringUtils.Unbracket(argument.Substring(ipos).Trim().ToUpper());
        }

        /// <summary>
        /// Turns a FETCH item string into a list of items. The macros ALL, FAST and FULL are
        /// expanded, then the string is split on spaces only at bracket depth zero, so
        /// "BODY[HEADER.FIELDS (FROM TO)]&lt;0.100&gt;" stays one item. For UID FETCH, UID is added
        /// if missing. Finally body-type items move to the end in their original order:
        /// "BODY.PEEK[] FLAGS" yields "FLAGS", then "BODY.PEEK[]".
        /// </summary>
        public List<string> FillMessageDataItems(string messageDataNames, bool isUid)
        {
            List<string> result = new List<string>();

            messageDataNames = messageDataNames.Trim();
            // A macro is expanded only when it is the whole string (case-insensitive), so "ALL
            // UID" is split as two ordinary items.
            if (string.Compare(messageDataNames, "ALL", true) == 0)
            {
                messageDataNames = "FLAGS INTERNALDATE RFC822.SIZE ENVELOPE";
            }
            if (string.Compare(messageDataNames, "FAST", true) == 0)
            {
                messageDataNames = "FLAGS INTERNALDATE RFC822.SIZE";
            }
            if (string.Compare(messageDataNames, "FULL", true) == 0)
            {
                messageDataNames = "FLAGS INTERNALDATE RFC822.SIZE ENVELOPE BODY";
            }

            int startAt = 0;
            int parenthesisCounter = 0;
            string temp = "";
            for (int i = startAt; i < messageDataNames.Length; i++)
            {
                char ch = messageDataNames[i];
                // '(' and '[' share one depth counter, so "[…(…)…]" nests correctly, but a
                // mismatched pair such as "(…]" also balances to zero.
                if ((ch == '(') || (ch == '['))
                {
                    parenthesisCounter++;
                    temp += ch;
                }
                else if ((ch == ')') || (ch == ']'))
                {
                    parenthesisCounter--;
                    if (parenthesisCounter == 0)
                    {
                        temp += ch;
                        // When a closing bracket is followed by '<', the item is kept open so a
                        // partial suffix like "<0.100>" joins it. The next space or the end of the
                        // string then flushes the item.
                        if (i == (messageDataNames.Length - 1))
                        {
                            result.Add(temp);
                        }
                        else if (messageDataNames[i + 1] != '<')
                        {
                            if (temp != "")
                            {
                                result.Add(temp);
                            }
                            temp = "";
                        }
                    }
                    else
                    {
                        temp += ch;
                    }
                }
                else if ((ch == ' ') || (i == (messageDataNames.Length - 1)))
                {
                    if (parenthesisCounter == 0)
                    {
                        if (ch != ' ')
                        {
                            temp += ch;
                        }
                        if (temp != "")
                        {
                            result.Add(temp);
                        }
                        temp = "";
                    }
                    else
                    {
                        temp += ch;
                    }
                }
                else
                {
                    temp += ch;
                }
            }

            // Any opener without a closer, or a closer that drives the counter below zero and
            // never returns to zero, rejects the whole item list.
            if (parenthesisCounter != 0)
            {
                throw new Exception("Unbalanced brackets");
            }

            if (isUid)
            {
                // Contains is an exact, case-sensitive match, so only an existing "UID" item
                // prevents a second one.
                if (!result.Contains("UID"))
                {
                    result.Add("UID");
                }
            }

            //Make sure that body tags are last
            List<int> bodyList = new List<int>();
            // Each item is trimmed in place while the indexes of body-type items are collected.
            // The check uses a lowercased copy.
            for (int i = 0; i < result.Count; i++)
            {
                var s = result[i];
                result[i] = s.Trim();
                s = s.ToLower();
                if (IsBodyItem(s))
                {
                    bodyList.Add(i);
                }
            }
            if (bodyList.Count == 0)
            {
                return result;
            }
            // Rebuilds the list as non-body items in order, then body items in their original
            // relative order.
            List<string> newResult = new List<string>();
            for (int i = 0; i < result.Count; i++)
            {
                if (!bodyList.Contains(i))
                {
                    newResult.Add(result[i]);
                }
            }
            for (int i = 0; i < bodyList.Count; i++)
            {
                int pos = bodyList[i];
                newResult.Add(result[pos]);
            }
            return newResult;
        }

        /// <summary>
        /// Lowercases and checks for BODY, BODY[...], BODY.PEEK[...], RFC822, RFC822.HEADER and
        /// RFC822.TEXT. BODYSTRUCTURE and RFC822.SIZE are excluded and so keep their place in the
        /// list.
        /// </summary>
        private static bool IsBodyItem(string str)
        {
            str = str.ToLower();
            return ((str.StartsWith("body") && (str != "bodystructure")) ||
                    (str.StartsWith("body[")) ||
                    (str == "rfc822") ||
                    (str == "rfc822.header") ||
                    (str == "rfc822.text"));
        }

        /// <summary>
        /// An empty string becomes the bare atom NIL. Anything else is wrapped in double quotes and
        /// uppercased, so "plain" gives "PLAIN" in quotes. No escaping is applied.
        /// </summary>
        private static string FormatForBodyStructure(string str)
        {
            if (str == "")
            {
                return "NIL";
            }
            return string.Format("\"{0}\"", str).ToUpper();
        }

        /// <summary>
        /// Portion 1 is the media type and portion 2 the subtype: "text/plain" gives quoted "TEXT"
        /// for 1 and quoted "PLAIN" for 2. A value without exactly one '/', or any other portion
        /// number, gives NIL.
        /// </summary>
        private static string GetPortion(string str, int portion)
        {
            if ((portion != 1) && (portion != 2))
            {
                return "NIL";
            }
            var parts = str.Split('/');
            if (parts.Length != 2)
            {
                return "NIL";
            }
            return FormatForBodyStructure(parts[portion - 1]);
        }

        /// <summary>
        /// Maps the four known encodings to their quoted names. Any other value is passed through
        /// FormatForBodyStructure as the text "NIL", which comes back quoted rather than as the
        /// bare NIL atom.
        /// </summary>
        private static string GetEncodingString(MimeEncoding encoding)
        {
            switch (encoding)
            {
                case MimeEncoding.Base64:
                    return FormatForBodyStructure("BASE64");
                case MimeEncoding.EightBits:
                    return FormatForBodyStructure("8BIT");
                case MimeEncoding.QuotedPrintable:
                    return FormatForBodyStructure("QUOTED-PRINTABLE");
                case MimeEncoding.SevenBits:
                    return FormatForBodyStructure("7BIT");
            }
            return FormatForBodyStructure("NIL");
        }

        /// <summary>
        /// Counts carriage-return characters only: "a\r\nb\r\n" gives 2, while text with bare '\n'
        /// line ends gives 0.
        /// </summary>
        private static int CountLines(string text)
        {
            int n = 0;
            foreach (var c in text)
                if (c == '\r') n++;
            return n;
        }

        /// <summary>
        /// Only items with a file name get a disposition. Unspecified is written as ATTACHMENT, so
        /// an inline "logo.png" gives ("INLINE" ("FILENAME" "logo.png")) and an unmarked one gives
        /// the ATTACHMENT form.
        /// </summary>
        private static string MakeContentDisposition(MimeItem mimeItem)
        {
            if (mimeItem.FileName == "")
            {
                return "NIL";
            }
            switch (mimeItem.ContentDisposition)
            {
                case Disposition.Unspecified:
                case Disposition.Attachment:
                    return string.Format("(\"ATTACHMENT\" (\"FILENAME\" \"{0}\"))", mimeItem.FileName);
                case Disposition.Inline:
                    return string.Format("(\"INLINE\" (\"FILENAME\" \"{0}\"))", mimeItem.FileName);
            }
            return "NIL";
        }

        /// <summary>
        /// Builds the IMAP body structure recursively. A multipart item concatenates each
        /// sub-item's structure in parentheses with no separator, then adds its subtype and, when
        /// addExtra is set, the boundary parameter. A text part gives type, subtype, charset list,
        /// content id, NIL, encoding, size as the ContentText length in characters, and the
        /// ContentLines count. Other parts give the same fields without the line count. addExtra
        /// then appends NIL, the disposition, NIL and NIL.
        /// </summary>
        public string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra)
        {
            StringBuilder sb = new StringBuilder();
            if (mimeItem.IsMultipart)
            {
                foreach (var innerItem in mimeItem.SubItems)
                    sb.Append($"({MakeImapBodyStructure(innerItem, addExtra)})");

                sb.Append(" " + GetPortion(mimeItem.ContentType, 2));
                if (addExtra)
                    sb.Append(" (\"BOUNDARY\" \"" + mimeItem.Boundary + "\")");
            }
            else if (mimeItem.IsText)
            {
                // The charset goes into a ("CHARSET" "…") list uppercased, and an empty CharSet
                // gives NIL.
                var charSetText = mimeItem.CharSet != "" ? "(\"CHARSET\" \"" + mimeItem.CharSet.ToUpper() + "\")" : "NIL";

                sb.Append(GetPortion(mimeItem.ContentType, 1) + " " + GetPortion(mimeItem.ContentType, 2) + " " + charSetText);
                sb.Append(" " + FormatForBodyStructure(mimeItem.ContentId));
                sb.Append(" NIL");
                sb.Append(" " + GetEncodingString(mimeItem.ItemEncoding));
                sb.Append(" " + mimeItem.ContentText.Length.ToString());
                sb.Append(" " + mimeItem.ContentLines.Count.ToString());
            }
            else
            {
                var charSetText = "NIL";
                sb.Append(GetPortion(mimeItem.ContentType, 1) + " " + GetPortion(mimeItem.ContentType, 2) + " " + charSetText);
                sb.Append(" " + FormatForBodyStructure(mimeItem.ContentId));
                sb.Append(" NIL");
                sb.Append(" " + GetEncodingString(mimeItem.ItemEncoding));
                var s = mimeItem.ContentText;
                sb.Append(" " + s.Length.ToString());
            }
            // The extension fields are added both to leaf parts and after the multipart boundary,
            // so BODYSTRUCTURE-style output needs addExtra set at every level; each recursive call
            // passes it down.
            if (addExtra)
            {
                sb.Append(" NIL");
                sb.Append(" " + MakeContentDisposition(mimeItem));
                sb.Append(" NIL");
                sb.Append(" NIL");
            }
            // The Trim removes the leading space that a multipart with no sub-items would
            // otherwise start with.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Returns true when the string contains a double quote, backslash or parenthesis, or any
        /// character above 0x7F. "a(b" and "Zoë" give true and "abc" gives false. The callers use
        /// this to decide whether a value must be encoded or dropped.
        /// </summary>
        private static bool HasHighCharacters(string str)
        {
            char[] invalidChars = { '\"', '\\', '(', ')' };
            if (str.IndexOfAny(invalidChars) > -1)
            {
                return true;
            }
            bool hasHighChars = false;
            foreach (var c in str)
            {
                hasHighChars = (c > 0x7F);
                if (hasHighChars)
                {
                    break;
                }
            }
            return hasHighChars;
        }

        /// <summary>
        /// A charset name that Encoding.GetEncoding rejects falls back to ASCII, whose GetBytes
        /// turns every non-ASCII character into '?'.
        /// </summary>
        private static Encoding GetEncoding(string charset)
        {
            Encoding result;
            try
            {
                result = System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                result = System.Text.Encoding.ASCII;
            }
            return result;
        }

        /// <summary>
        /// Values that HasHighCharacters flags become a MIME encoded word with Base64 text, and any
        /// other value is returned unchanged. "a(b" with charset "utf-8" gives =?utf-8?B?YShi?=,
        /// since the bytes 61 28 62 encode to "YShi".
        /// </summary>
        private static string MakeImapString(string str, string charset)
        {
            string result;
            if (HasHighCharacters(str))
            {
                result = "=?" + charset + "?B?" + Convert.ToBase64String(GetEncoding(charset).GetBytes(str)) + "?=";
            }
            else
            {
                result = str;
            }
            return result;
        }

        /// <summary>
        /// Null or empty becomes NIL. Anything else is trimmed and wrapped in double quotes without
        /// escaping.
        /// </summary>
        private static string MakeEnvelopeString(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return "NIL";
            }
            return string.Format("\"{0}\"", str.Trim());
        }

        /// <summary>
        /// Walks the MIME tree depth-first and returns the first non-empty leaf charset. A
        /// multipart whose first text part has none but whose second declares one returns the
        /// second's. If no leaf has a charset, the result is null.
        /// </summary>
        private static string GetCharset(MimeItem item)
        {
            if (item.IsMultipart)
            {
                foreach (var subItem in item.SubItems)
                {
                    var str = GetCharset(subItem);
                    if (!string.IsNullOrEmpty(str))
                    {
                        return str;
                    }
                }
                return null;
            }
            else
            {
                if (!string.IsNullOrEmpty(item.CharSet))
                {
                    return item.CharSet;
                }
                return null;
            }
        }

        /// <summary>
        /// Builds one IMAP address as ("name" NIL "mailbox" "host"), with the name encoded by
        /// MakeImapString. An address without '@' gets a fixed dummy domain appended so the helpers
        /// below have a domain to split, and that domain is turned back into an empty host
        /// afterwards. Any exception gives the fixed question-mark fallback instead of failing the
        /// envelope.
        /// </summary>
        private static string MakeAddressStructure(EmailAddress emailAddress, string charset)
        {
            try
            {
                const string invalidEmail = "????@????";
                const string invalidAlias = "???";

                string email = emailAddress.Email;
                if (!email.Contains('@'))
                {
                    email += "@abcdcdaaccc_ss.com";
                }

                string alias = MakeImapString(emailAddress.Name, charset);

                // The mailbox is taken from the email before the validity check below, so it
                // survives even when the email is then replaced by the invalid marker. A mailbox
                // flagged by HasHighCharacters becomes the "???" marker.
                string mailbox = StringUtils.PickUserName(email);
                if (HasHighCharacters(mailbox))
                {
                    mailbox = invalidAlias;
                }
                mailbox = mailbox.Replace('\\', '_');

                // An email that fails IsValidEmail is replaced before the host is picked, so the
                // host comes from the invalid marker's domain part.
                if (!IsValidEmail(email))
                {
                    email = invalidEmail;
                }
                string host = StringUtils.PickDomain(email);
                if (host == "abcdcdaaccc_ss.com")
                {
                    host = "";
                }

                return string.Format("(\"{0}\" NIL \"{1}\" \"{2}\")", alias, mailbox, host);
            }
            catch
            {
                return "\"???\" NIL \"???\" \"???\"";
            }
        }

        /// <summary>
        /// Writes the envelope fields in a fixed order: date, subject, from, sender, reply-to, to,
        /// cc, bcc, in-reply-to and message-id. The charset used to encode the subject and display
        /// names is the first one found in the MIME tree, otherwise defaultCharset. The whole
        /// string is passed through StringUtils.NormalizeText before it is returned.
        /// </summary>
        public string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset)
        {
            string charset = GetCharset(message.Content);
            if (string.IsNullOrEmpty(charset))
            {
                charset = defaultCharset;
            }
            StringBuilder sb = new StringBuilder();
            // The Date header is cut to at most six tokens by AdjustDateHeader, and replaced with
            // the internal date when it still does not validate.
            string dateString = AdjustDateHeader(message.Headers.GetFieldValue("date"), internalDate);
            sb.Append(MakeEnvelopeString(dateString));
            var subjectString = message.Headers.GetFieldValue("Subject");
            // Only a null subject gives NIL; an empty subject is still quoted.
            if (subjectString != null)
            {
                sb.Append(" " + StringUtils.Quote(MakeImapString(subjectString, charset)));
            }
            else
            {
                sb.Append(" NIL");
            }
            string sfrom = MakeAddressStructure(message.From, charset);
            // From is always written as a one-element list, and its structure is reused below.
            sb.Append(" (" + sfrom + ")");
            string sender = message.Headers.GetFieldValue("Sender");
            // Sender and Reply-To repeat the From structure when their header value is empty.
            // Otherwise the header text is parsed into a new EmailAddress.
            if (sender == "")
            {
                sb.Append(" (" + sfrom + ")");
            }
            else
            {
                sb.Append(" (" + MakeAddressStructure(new EmailAddress(sender), charset) + ")");
            }
            string replyTo = message.Headers.GetFieldValue("Reply-To");
            if (replyTo == "")
            {
                sb.Append(" (" + sfrom + ")");
            }
            else
            {
                sb.Append(" (" + MakeAddressStructure(new EmailAddress(replyTo), charset) + ")");
            }
            // Each address list is either NIL when empty or one parenthesized group of address
            // structures separated by single spaces.
            if (message.To.Count == 0)
            {
                sb.Append(" NIL");
            }
            else
            {
                sb.Append(" (");
                for (int i = 0; i < message.To.Count; i++)
                {
                    if (i == 0)
                        sb.Append(MakeAddressStructure(message.To[i], charset));
                    else
                        sb.Append(" " + MakeAddressStructure(message.To[i], charset));
                }
                sb.Append(")");
            }
            if (message.CC.Count == 0)
            {
                sb.Append(" NIL");
            }
            else
            {
                sb.Append(" (");
                for (int i = 0; i < message.CC.Count; i++)
                {
                    if (i == 0)
                        sb.Append(MakeAddressStructure(message.CC[i], charset));
                    else
                        sb.Append(" " + MakeAddressStructure(message.CC[i], charset));
                }
                sb.Append(")");
            }
            if (message.BCC.Count == 0)
            {
                sb.Append(" NIL");
            }
            else
            {
                sb.Append(" (");
                for (int i = 0; i < message.BCC.Count; i++)
                {
                    if (i == 0)
                        sb.Append(MakeAddressStructure(message.BCC[i], charset));
                    else
                        sb.Append(" " + MakeAddressStructure(message.BCC[i], charset));
                }
                sb.Append(")");
            }
            string inReplyTo = message.Headers.GetFieldValue("In-Reply-To");
            // In-Reply-To and Message-Id are dropped to NIL when they are empty or contain quotes,
            // backslashes, parentheses or non-ASCII characters.
            if ((inReplyTo == "") || (HasHighCharacters(inReplyTo)))
            {
                sb.Append(" NIL");
            }
            else
            {
                sb.Append(" " + StringUtils.Quote(inReplyTo));
            }
            string identity = message.Headers.GetFieldValue("Message-Id");
            if ((identity == "") || (HasHighCharacters(identity)))
            {
                sb.Append(" NIL");
            }
            else
            {
                sb.Append(" " + StringUtils.Quote(identity));
            }
            return StringUtils.NormalizeText(sb.ToString());
        }

        /// <summary>
        /// HasHighCharacters runs before the regex. The regex allows word characters, hyphens and
        /// dots before '@'. After it, the domain must be either a bracketed dotted-number address
        /// or one or more "label." groups followed by a 2–6 letter or 1–3 digit ending, so a domain
        /// with no dot fails.
        /// </summary>
        private static bool IsValidEmail(string strIn)
        {
            // Return true if strIn is in valid e-mail format.
            return (!HasHighCharacters(strIn) && Regex.IsMatch(strIn, @"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,6}|[0-9]{1,3})(\]?)$"));
        }

        /// <summary>
        /// Keeps at most the first six space-separated tokens, so a trailing seventh token such as
        /// a parenthesized zone name is dropped. With six or fewer tokens the original string is
        /// tested unchanged, repeated spaces included. If IsValidRfc822DateTime still rejects it,
        /// internalDate is formatted as an RFC 822 date instead.
        /// </summary>
        private static string AdjustDateHeader(string dateString, DateTime internalDate)
        {
            string result = dateString;

            const int maxParts = 6;

            string[] dateParts = dateString.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (dateParts.Length > maxParts)
            {
                result = string.Join(" ", dateParts, 0, maxParts);
            }

            if (MimeUtils.IsValidRfc822DateTime(result))
            {
                return result;
            }

            return MimeUtils.DateTimeToRfc822DateTime(internalDate);
        }

        #region Search Commands

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted SQL literal: "it's"
        /// becomes "it''s". Null passes through as null.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Translates normalized search entries into a WHERE fragment of column tests joined by
        /// AND. A "not" entry sets notSet, and the next case that reads it writes the opposite test
        /// and clears it. Entries with no case here, such as or, all, charset, body, text, to, cc,
        /// bcc, uid and the sent/saved keys, add nothing. For "not", "seen", "larger 100" the loop
        /// writes "Seen=0 AND Size&gt;100 AND " and the trailing AND is then cut.
        /// </summary>
        public string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems)
        {
            StringBuilder strWhere = new StringBuilder();

            const string fmt = "yyyy-MM-dd";
            bool notSet = false;

            for (int i = 0; i < searchCommands.Count; i++)
            {
                // Each entry is split again with SplitString, and keys[0] is compared
                // case-sensitively against the lowercase forms that ParseSearchCommandArgument
                // emits.
                var keys = StringUtils.SplitString(searchCommands[i]);
                if (keys.Count == 0)
                {
                    throw new Exception("Error processing search");
                }
                string key = keys[0];
                switch (key)
                {
                    case "answered":
                        if (notSet)
                        {
                            strWhere.Append("Answered=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Answered=1 AND ");
                        }
                        break;
                    // Dates are converted with ImapSearchDateToDateTime and written as yyyy-MM-dd
                    // literals. BEFORE compares Received with '<' and its negation with '>'.
                    case "before":
                        {
                            var d = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                            var dateString = d.ToString(fmt);

                            if (notSet)
                            {
                                strWhere.Append($"Received>'{dateString}' AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"Received<'{dateString}' AND ");
                            }
                        }
                        break;
                    case "deleted":
                        if (notSet)
                        {
                            strWhere.Append("Deleted=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Deleted=1 AND ");
                        }
                        break;
                    case "draft":
                        if (notSet)
                        {
                            strWhere.Append("Draft=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Draft=1 AND ");
                        }
                        break;
                    case "flagged":
                        if (notSet)
                        {
                            strWhere.Append("Flagged=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Flagged=1 AND ");
                        }
                        break;
                    case "larger":
                        {
                            int size = Convert.ToInt32(keys[1]);
                            if (notSet)
                            {
                                strWhere.Append($"Size<={size} AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"Size>{size} AND ");
                            }
                        }
                        break;
                    case "recent":
                        if (notSet)
                        {
                            strWhere.Append("Recent=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Recent=1 AND ");
                        }
                        break;
                    case "not":
                        notSet = true;
                        break;
                    // OLD is the opposite of RECENT: Recent=0, or Recent=1 when negated.
                    case "old":
                        if (notSet)
                        {
                            strWhere.Append("Recent=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Recent=0 AND ");
                        }
                        break;
                    // ON is written as a BETWEEN range from the given day to the following day,
                    // both formatted yyyy-MM-dd. NOT ON wraps the same range in NOT BETWEEN.
                    case "on":
                        {
                            var d = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                            var lowDate = d.ToString(fmt);
                            var highDate = d.AddDays(1).ToString(fmt);
                            if (notSet)
                            {
                                strWhere.Append($"(Received NOT BETWEEN '{lowDate}' AND '{highDate}') AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"(Received BETWEEN '{lowDate}' AND '{highDate}') AND ");
                            }
                        }
                        break;
                    case "seen":
                        if (notSet)
                        {
                            strWhere.Append("Seen=0 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Seen=1 AND ");
                        }
                        break;
                    // SINCE compares Received with '>', and its negation with '<'.
                    case "since":
                        {
                            var d = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                            var dateString = d.ToString(fmt);
                            if (notSet)
                            {
                                strWhere.Append($"Received<'{dateString}' AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"Received>'{dateString}' AND ");
                            }
                            break;
                        }
                    // SMALLER writes Size<n. Its negation writes Size>=n, so together they cover
                    // every size.
                    case "smaller":
                        {
                            int size = Convert.ToInt32(keys[1]);
                            if (notSet)
                            {
                                strWhere.Append($"Size>={size} AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"Size<{size} AND ");
                            }
                            break;
                        }
                    case "subject":
                        {
                            var subj = EscapeSqlLiteral(keys[1]);
                            if (notSet)
                            {
                                strWhere.Append($"NOT (Subject LIKE '%{subj}%') AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"Subject LIKE '%{subj}%' AND ");
                            }
                        }
                        break;
                    // Both the field name and the value are lowercased and matched as "name:
                    // value" inside LOWER(Headers). A header only matches when it appears with
                    // exactly one space after its colon.
                    case "header":
                        {
                            var fieldName = EscapeSqlLiteral(keys[1].ToLower());
                            var fieldValue = EscapeSqlLiteral(keys[2].ToLower());

                            if (notSet)
                            {
                                strWhere.Append($"NOT (LOWER(Headers) LIKE '%{fieldName.ToLower()}: {fieldValue}%') AND ");
                                notSet = false;
                            }
                            else
                            {
                                strWhere.Append($"LOWER(Headers) LIKE '%{fieldName.ToLower()}: {fieldValue}%' AND ");
                            }
                            break;
                        }
                    // The argument is reduced with StringUtils.GetSoundexForSentence and matched
                    // against the SXSubject column. sxfrom below does the same with SXFromAddr.
                    case "sxsubject":
                        {
                            var subj = EscapeSqlLiteral(StringUtils.GetSoundexForSentence(keys[1]));
                            if (notSet)
                            {
                                strWhere.AppendFormat("NOT (SXSubject LIKE '%{0}%') AND ", subj);
                                notSet = false;
                            }
                            else
                            {
                                strWhere.AppendFormat("SXSubject LIKE '%{0}%' AND ", subj);
                            }
                        }
                        break;
                    case "from":
                        {
                            var fromStr = EscapeSqlLiteral(keys[1]);
                            if (notSet)
                            {
                                strWhere.AppendFormat("NOT (FromAddr LIKE '%{0}%') AND ", fromStr);
                                notSet = false;
                            }
                            else
                            {
                                strWhere.AppendFormat("FromAddr LIKE '%{0}%' AND ", fromStr);
                            }
                        }
                        break;
                    case "sxfrom":
                        {
                            var fromStr = EscapeSqlLiteral(StringUtils.GetSoundexForSentence(keys[1]));
                            if (notSet)
                            {
                                strWhere.AppendFormat("NOT (SXFromAddr LIKE '%{0}%') AND ", fromStr);
                                notSet = false;
                            }
                            else
                            {
                                strWhere.AppendFormat("SXFromAddr LIKE '%{0}%' AND ", fromStr);
                            }
                        }
                        break;
                    case "unanswered":
                        if (notSet)
                        {
                            strWhere.Append("Answered=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Answered=0 AND ");
                        }
                        break;
                    case "undeleted":
                        if (notSet)
                        {
                            strWhere.Append("Deleted=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Deleted=0 AND ");
                        }
                        break;
                    case "undraft":
                        if (notSet)
                        {
                            strWhere.Append("Draft=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Draft=0 AND ");
                        }
                        break;
                    case "unflagged":
                        if (notSet)
                        {
                            strWhere.Append("Flagged=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Flagged=0 AND ");
                        }
                        break;
                    case "unseen":
                        if (notSet)
                        {
                            strWhere.Append("Seen=1 AND ");
                            notSet = false;
                        }
                        else
                        {
                            strWhere.Append("Seen=0 AND ");
                        }
                        break;
                    // The SQL from SequenceToSql is wrapped in parentheses when it contains "OR",
                    // so the surrounding ANDs cannot regroup its alternatives. This case does not
                    // read or clear notSet.
                    case "sequence":
                        {
                            var seq = keys[1];
                            var sqlwhere = _sequenceParser.SequenceToSql(seq, maxPossible, imapItems);
                            if (sqlwhere.IndexOf("OR") > -1)
                            {
                                sqlwhere = "(" + sqlwhere + ")";
                            }
                            strWhere.Append(sqlwhere + " AND ");
                        }
                        break;
                }
            }

            // The trailing " AND " is five characters long. An empty entry list gives an empty
            // string.
            var res = StringUtils.NormalizeText(strWhere.ToString());
            if (res.EndsWith(" AND "))
            {
                res = res.Substring(0, res.Length - 5).Trim();
            }
            return res;
        }

        /// <summary>
        /// Parses the stored header text into a MimeMessage with read-only headers. Returns true
        /// when any Bcc address's email or display name contains bccStr, ignoring case. ContainsCc
        /// and ContainsTo below apply the same test to Cc and To.
        /// </summary>
        private static bool ContainsBcc(string headers, string bccStr)
        {
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            foreach (var emailAddress in mimeMessage.BCC)
            {
                if ((emailAddress.Email.ToLower().IndexOf(bccStr.ToLower()) > -1) ||
                    (emailAddress.Name.ToLower().IndexOf(bccStr.ToLower()) > -1))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsCc(string headers, string ccStr)
        {
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            foreach (var emailAddress in mimeMessage.CC)
            {
                if ((emailAddress.Email.ToLower().IndexOf(ccStr.ToLower()) > -1)||
                    (emailAddress.Name.ToLower().IndexOf(ccStr.ToLower()) > -1))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsTo(string headers, string toStr)
        {
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            foreach (var emailAddress in mimeMessage.To)
            {
                if ((emailAddress.Email.ToLower().IndexOf(toStr.ToLower()) > -1)||
                    (emailAddress.Name.ToLower().IndexOf(toStr.ToLower()) > -1))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the other address checks, this one fetches the headers through the mail handler
        /// by account, uid and folder rather than using ImapItem.Headers. It tests only the single
        /// From address.
        /// </summary>
        private bool ContainsFrom(Account account, int uid, string userFolder, string fromStr)
        {
            var headers = _mailHandler.GetMessageHeaders(account, uid, userFolder);
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            var emailAddress = mimeMessage.From;
            return ((emailAddress.Email.ToLower().IndexOf(fromStr.ToLower()) > -1) ||
                    (emailAddress.Name.ToLower().IndexOf(fromStr.ToLower()) > -1));
        }

        /// <summary>
        /// Returns the Date property of a MimeMessage parsed from the header text. The sent* search
        /// keys use it instead of the internal date.
        /// </summary>
        private static DateTime GetMailDate(string headers)
        {
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            return mimeMessage.Date;
        }

        /// <summary>
        /// The saved* search keys use the local last-write date of the message file, found at
        /// userFolder + "/" + Uidl + ".eml".
        /// </summary>
        private static DateTime GetFileLastWriteDate(string userFolder, ImapItem imapItem)
        {
            string path = userFolder + "/" + imapItem.Uidl + ".eml";
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastWriteTime.Date;
        }

        /// <summary>
        /// Returns false when the field's value is empty, even for an empty search string.
        /// Otherwise it does a case-insensitive substring test on the value.
        /// </summary>
        private static bool HeaderMatch(string headers, string fieldName, string headerStr)
        {
            MimeMessage mimeMessage = new MimeMessage
            {
                Content =
                {
                    ReadOnlyHeaders = true
                }
            };
            mimeMessage.Read(new StringReader(headers));
            string fieldValue = mimeMessage.Headers.GetFieldValue(fieldName);
            if (fieldValue == "")
            {
                return false;
            }
            return fieldValue.ToLower().IndexOf(headerStr.ToLower()) > -1;
        }

        /// <summary>
        /// Checks one message against the normalized search entries and ANDs every test together,
        /// so an empty list matches. A "not" inverts the next test only. An "or" opens a group
        /// whose tests are ORed before joining the AND chain. Charset, not, or and unknown entries
        /// set skipToNext, so they add no test of their own and do not use up a group slot. Tracing
        /// "or", "seen", "flagged": orKeys becomes 2, seen sets orTest and drops orKeys to 1, then
        /// flagged ORs in and drops it to 0, so test becomes orTest and is ANDed into result.
        /// </summary>
        public bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands)
        {
            // Starts true so that each evaluated test can only narrow the match.
            bool result = true;

            bool test = false;
            bool not = false;
            // An "or" takes the next two keys, and an "or" among them adds one more key to the group.
            int orKeys = 0;
            // orTest accumulates the OR of the current group. orNot holds a "not" that came just
            // before the group's first "or", and it is applied to the group's combined result.
            bool orTest = false;
            bool orNot = false;

            var skipToNext = false;
            for (int i = 0; i < searchCommands.Count; i++)
            {
                var parts = StringUtils.SplitString(searchCommands[i]);
                if (parts.Count == 0)
                {
                    throw new Exception("Error processing search");
                }
                skipToNext = false;
                var key = parts[0];
                switch (key)
                {
                    case "charset":
                        skipToNext = true;
                        break;
                    case "all":
                        test = true;
                        break;
                    case "answered":
                        test = imapItem.Answered;
                        break;                    
                    case "bcc":
                        {
                            string bccStr = parts[1];
                            test = ContainsBcc(imapItem.Headers, bccStr);
                        }
                        break;
                    case "before":
                        {
                            var d = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            // BEFORE, ON and SINCE compare the internal date from the mail handler
                            // by calendar day.
                            var mailDate = _mailHandler.GetInternalDate(account, uid, userFolder);
                            test = (mailDate.Date < d.Date);
                        }
                        break;
                    // BODY and TEXT share one test: an ordinal, case-insensitive substring search
                    // over the message body returned by the mail handler.
                    case "body":
                    case "text":
                        {
                            test = _mailHandler.GetMessageBody(account, imapItem.Uidl, userFolder).IndexOf(parts[1], StringComparison.OrdinalIgnoreCase) > -1;
                        }
                        break;
                    case "cc":
                        {
                            string ccStr = parts[1];
                            test = ContainsCc(imapItem.Headers, ccStr);
                        }
                        break;
                    case "deleted":
                        test = imapItem.Deleted;
                        break;
                    case "draft":
                        test = imapItem.Draft;
                        break;
                    case "flagged":
                        test = imapItem.Flagged;
                        break;
                    case "from":
                        {
                            string fromStr = parts[1];
                            test = ContainsFrom(account, uid, userFolder, fromStr);
                        }
                        break;
                    case "header":
                        {
                            var fieldName = parts[1];
                            var fieldValue = parts[2];
                            test = HeaderMatch(imapItem.Headers, fieldName, fieldValue);
                        }
                        break;
                    case "keyword":
                        // KEYWORD and UNKEYWORD stop the search with an exception instead of
                        // evaluating to false.
                        throw new Exception("KEYWORD key is not supported");
                    case "larger":
                        {
                            int size = Convert.ToInt32(parts[1]);
                            test = imapItem.Size > size;
                        }
                        break;
                    case "recent":
                        {
                            test = imapItem.Recent;
                        }
                        break;
                    case "not":
                        skipToNext = true;
                        not = true;
                        break;
                    case "old":
                        {
                            test = !imapItem.Recent;
                        }
                        break;
                    case "on":
                        {
                            var d2 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var mailDate = _mailHandler.GetInternalDate(account, uid, userFolder);
                            test = (mailDate.Date == d2.Date);
                        }
                        break;
                    case "or":
                        {
                            // On the first "or" of a group, any pending "not" moves into orNot so
                            // it negates the whole group rather than the group's first test.
                            if (orKeys == 0)
                            {
                                orTest = false;
                                orNot = not;
                                not = false;
                            }
                            // The first "or" reserves two keys and each nested "or" adds one.
                            // "or", "or", "a", "b", "c" therefore ORs all three tests into one
                            // group.
                            orKeys = orKeys == 0 ? 2 : orKeys + 1;
                            skipToNext = true;
                        }
                        break;
                    case "seen":
                        test = imapItem.Seen;
                        break;
                    case "sentbefore":
                        {
                            var d3 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            // The sent* keys use the date parsed from the stored headers rather
                            // than the internal date.
                            var mailDate = GetMailDate(imapItem.Headers);
                            test = (mailDate.Date < d3.Date);
                        }
                        break;
                    case "senton":
                        {
                            var d4 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var mailDate = GetMailDate(imapItem.Headers);
                            test = (mailDate.Date == d4.Date);
                        }
                        break;
                    case "sentsince":
                        {
                            var d5 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var mailDate = GetMailDate(imapItem.Headers);
                            test = mailDate.Date >= d5.Date;
                        }
                        break;
                    case "since":
                        {
                            var d6 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var mailDate = _mailHandler.GetInternalDate(account, uid, userFolder);
                            test = mailDate.Date >= d6.Date;
                        }
                        break;
                    case "savedbefore":
                        {
                            var d7 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var fileDate = GetFileLastWriteDate(userFolder, imapItem);
                            test = (fileDate.Date < d7.Date);
                        }
                        break;
                    case "savedon":
                        {
                            var d8 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var fileDate = GetFileLastWriteDate(userFolder, imapItem);
                            test = (fileDate.Date == d8.Date);
                        }
                        break;
                    case "savedsince":
                        {
                            var d9 = MimeUtils.ImapSearchDateToDateTime(parts[1]);
                            var fileDate = GetFileLastWriteDate(userFolder, imapItem);
                            test = fileDate.Date >= d9.Date;
                        }
                        break;
                    case "smaller":
                        {
                            int smaller = Convert.ToInt32(parts[1]);
                            test = imapItem.Size < smaller;
                        }
                        break;
                    case "subject":
                        {
                            var st = parts[1];
                            test = HeaderMatch(imapItem.Headers, "Subject", st);
                        }
                        break;
                    case "to":
                        {
                            var toStr = parts[1];
                            test = ContainsTo(imapItem.Headers, toStr);
                        }
                        break;
                    case "uid":
                        {
                            // UID sets are expanded against the folder's next UID and compared
                            // with the message's uid.
                            var maxPossible = _mailHandler.GetUidNext(account, userFolder);
                            var numbers = _sequenceParser.GetNumbersFromSequence(parts[1], maxPossible);
                            test = numbers.Contains(uid);
                        }
                        break;
                    case "unanswered":
                        test = !imapItem.Answered;
                        break;
                    case "undeleted":
                        test = !imapItem.Deleted;
                        break;
                    case "undraft":
                        test = !imapItem.Draft;
                        break;
                    case "unflagged":
                        test = !imapItem.Flagged;
                        break;
                    case "unseen":
                        test = !imapItem.Seen;
                        break;
                    case "unkeyword":
                        throw new Exception("KEYWORD key is not supported");
                    case "sequence":
                        {
                            // Sequence sets are expanded against the total item count and compared
                            // with the message's sequence number, not its uid.
                            var maxPossible = totalItems;
                            var numbers = _sequenceParser.GetNumbersFromSequence(parts[1], maxPossible);
                            test = numbers.Contains(number);
                        }
                        break;
                    case "savedatesupported":
                        break;
                    default:
                        skipToNext = true;
                        break;
                }
                if (!skipToNext)
                {
                    if (not)
                    {
                        // Applies a pending "not" to this single test and clears it.
                        test = test == false;
                        not = false;
                    }
                    if (orKeys > 0)
                    {
                        orTest = orTest || test;
                        // While group slots remain, the loop moves on without touching result;
                        // only the last key of the group folds the combined test into result.
                        if (--orKeys > 0)
                        {
                            continue;
                        }
                        // A "not" that preceded the group inverts the combined OR.
                        test = orNot ? orTest == false : orTest;
                    }
                    result = result && test;
                }
            }

            return result;
        }

        #endregion

    }
}
