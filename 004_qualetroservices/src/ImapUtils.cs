/*
 * Parses IMAP command arguments into typed pieces and builds IMAP response strings from parsed
 * MIME messages. STATUS, FLAGS-changing, APPEND, RENAME, COPY and FETCH arguments are split into
 * mailbox names, sequences, flags and item lists, and ParseBodyCommand breaks one BODY[...] item
 * into part numbers, section name, field list and partial range. SEARCH runs in two stages:
 * ParseSearchCommandArgument turns the raw keys into a list of lowercase entries, one key and its
 * argument per entry. That list is then either turned into a WHERE-clause fragment by
 * MakeSqlString or checked against one message by SearchKeysMatch, and both re-split each entry
 * and switch on its first word. The only state is the two injected services, and parse errors are
 * thrown as plain Exception objects whose message names the problem.
 */
using qualetro.data;
using qualetro.mime;
using System.Text;
using System.Text.RegularExpressions;
using qualetro.utils;

namespace qualetro.services
{
    public class ImapUtils : IImapUtils
    {
        /// <summary>
        /// Used to expand and check message sequence sets: validation while parsing SEARCH, the uid
        /// and sequence keys in SearchKeysMatch, and SQL generation in MakeSqlString.
        /// </summary>
        private ISequenceParser _sequenceParser;
        /// <summary>
        /// Supplies per-message data that SearchKeysMatch cannot read from the ImapItem: raw
        /// headers for FROM, the body text, the internal date and the mailbox's next UID.
        /// </summary>
        private IMailHandler _mailHandler;

        public ImapUtils(ISequenceParser sequenceParser, IMailHandler mailHandler)
        {
            _sequenceParser = sequenceParser;
            _mailHandler = mailHandler;
        }

        /// <summary>
        /// Splits a STATUS argument into the mailbox name and its list of status data items; at
        /// least a mailbox and one item are required, or an exception is thrown. The mailbox token
        /// is stored as returned by StringUtils.SplitString, with no unquoting or trimming.
        /// </summary>
        public void ParseStatusCommandArgument(string argument, out string mailboxName, out List<string> statusDataItems)
        {
            statusDataItems = new List<string>();
            var parts = StringUtils.SplitString(argument);
            if (parts.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            mailboxName = parts[0];
            // Only the first item loses a '(' and only the last loses a ')', each replaced by a
            // space and then trimmed away. If the split gives INBOX, (MESSAGES and UNSEEN), the
            // items are MESSAGES and UNSEEN; a lone (MESSAGES) is both first and last, so it
            // becomes MESSAGES.
            for (int i = 1; i < parts.Count; i++)
            {
                var sdi = parts[i];
                if (i == 1)
                {
                    sdi = sdi.Replace('(', ' ');
                }

                if (i == (parts.Count - 1))
                {
                    sdi = sdi.Replace(')',' ');
                }
                statusDataItems.Add(sdi.Trim());
            }
        }

        /// <summary>
        /// The whole argument is passed through unchanged as the sequence, with no parsing or
        /// checking here.
        /// </summary>
        public void ParseExpungeCommandArgument(string argument, ref string sequence)
        {
            sequence = argument;
        }

        /// <summary>
        /// Upper-cases only the first character and leaves the rest as given, so "seen" becomes
        /// "Seen" and "sEEN" becomes "SEEN"; null and empty both give an empty string.
        /// </summary>
        private static string UppercaseFirst(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return string.Empty;
            }
            var a = str.ToCharArray();
            a[0] = char.ToUpper(a[0]);
            return new string(a);
        }

        /// <summary>
        /// Splits a FLAGS-changing argument into sequence, command word and flag names. The command
        /// must be FLAGS, +FLAGS or -FLAGS, each optionally with .SILENT, compared
        /// case-insensitively; cmd keeps the caller's casing. For "1:3 +FLAGS (\Seen \Deleted)" the
        /// result is sequence "1:3", cmd "+FLAGS" and flags Seen and Deleted.
        /// </summary>
        public void ParseFlagsCommandArgument(string argument, out string sequence, out string cmd, out List<string> flags)
        {
            flags = new List<string>();
            sequence = "";
            cmd = "";

            List<string> parts = new List<string>();
            // Splitting on single spaces yields empty strings for runs of spaces, so those are
            // dropped here; this keeps parts[0] and parts[1] on the real sequence and command.
            var rest = argument.Split(' ');
            foreach (var r in rest)
            {
                if(r != "")
                {
                    parts.Add(r);
                }
            }

            if (parts.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            sequence = parts[0].Trim();
            cmd = parts[1].Trim();
            if (String.Compare(cmd, "FLAGS", true) != 0 &&
                String.Compare(cmd, "FLAGS.SILENT", true) != 0 &&
                String.Compare(cmd, "+FLAGS", true) != 0 &&
                String.Compare(cmd, "+FLAGS.SILENT", true) != 0 &&
                String.Compare(cmd, "-FLAGS", true) != 0 &&
                String.Compare(cmd, "-FLAGS.SILENT", true) != 0)
            {
                throw new Exception("Invalid FLAGS command");
            }

            // Flags are lowercased, stripped of backslashes and given an upper-case first letter.
            // For example, "(\Seen" becomes "Seen". The last word loses a closing ')'.
            for (int i = 2; i < parts.Count; i++)
            {
                var flag = parts[i].ToLower().Trim();
                if (i == 2 && flag.StartsWith("("))
                {
                    flag = flag.Substring(1);
                }

                if (i == parts.Count - 1 && flag.EndsWith(")"))
                {
                    flag = flag.Substring(0, flag.Length - 1);
                }

                // A bracket written as its own word, as in "( \Seen )", shrinks to an empty string
                // once stripped, and is skipped rather than added as an empty flag.
                if (!String.IsNullOrEmpty(flag))
                {
                    flags.Add(UppercaseFirst(flag.Replace("\\", "").Trim()));
                }
            }
        }

        /// <summary>
        /// Parses an APPEND argument in a fixed order: mailbox, then an optional parenthesised flag
        /// list, an optional quoted date and a {size} literal marker. Each optional part is
        /// recognised only by its first character, and the tokens come from
        /// StringUtils.SplitStringBracketOrQuote, so a bracketed or quoted group arrives as one
        /// token.
        /// </summary>
        public void ParseAppendCommandArgument(string argument, out string mailboxName, out List<string> flags,
                                                out DateTime internalDate, out int literalSize)
        {
            mailboxName = "";
            flags = new List<string>();
            internalDate = DateTime.MinValue;
            literalSize = 0;

            var rest = StringUtils.SplitStringBracketOrQuote(argument);
            // At least two tokens are needed so that a token is still left to inspect once the
            // mailbox name is removed.
            if (rest.Count < 2)
            {
                throw new Exception("Invalid arguments");
            }

            mailboxName = StringUtils.Unquote(rest[0]);
            rest.RemoveAt(0);

            if (rest[0][0] == '(')
            {
                var flagstr = StringUtils.Unbracket(rest[0]);
                var boolflags = flagstr.Split(' ');
                foreach (string boolflag in boolflags)
                {
                    if (!string.IsNullOrEmpty(boolflag))
                    {
                        // Unlike the FLAGS parser, these flags are not lower-cased first: "\Seen"
                        // gives "Seen", but "\seen" stays "seen" apart from its first letter being
                        // raised.
                        flags.Add(UppercaseFirst(boolflag.Replace("\\", "").Trim()));
                    }
                }
                rest.RemoveAt(0);
            }

            // With no quoted date, internalDate stays DateTime.MinValue, so callers can tell that
            // no date was supplied.
            if (rest[0][0] == '\"')
            {
                var date = StringUtils.Unquote(rest[0]);
                try
                {
                    internalDate = MimeUtils.ImapDateTimeToDateTime(date);
                }
                catch
                {
                    // A date that MimeUtils cannot parse is replaced by the current local time
                    // rather than failing the APPEND.
                    internalDate = DateTime.Now;
                }
                rest.RemoveAt(0);
            }

            if (rest[0][0] == '{')
            {
                string lit = StringUtils.Unbracket(rest[0],'{','}');
                // A literal that ToIntDef cannot turn into a number gives -1, while a missing {..}
                // token leaves literalSize at 0.
                literalSize = StringUtils.ToIntDef(lit, -1);
            }
        }

        /// <summary>
        /// Turns raw SEARCH keys into normalised entries such as "seen", "from \"bob\"" or
        /// "sequence 1:5". Keys are matched case-insensitively and stored lower-case, while their
        /// arguments keep their case. String arguments go through StringUtils.Quote, and
        /// MakeSqlString and SearchKeysMatch later re-split each entry with StringUtils.SplitString
        /// and read the argument from keys[1]. maxPossible is only used to check bare sequence
        /// sets.
        /// </summary>
        public List<string> ParseSearchCommandArgument(string argument, int maxPossible)
        {
            var langs = new List<string>();
            var keys = StringUtils.SplitString(argument);

            // Each case removes its key and any arguments from the front of keys, so the loop ends
            // only when every token has been used or an exception is thrown.
            while (keys.Count > 0)
            {
                var key = keys[0].ToLower();
                switch (key)
                {
                    // CHARSET is stored as a marker; SearchKeysMatch skips it and MakeSqlString
                    // has no case for it, so it never affects the result.
                    case "charset":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at CHARSET");
                        }
                        var charset = keys[0];
                        langs.Add("charset " + charset);
                        keys.RemoveAt(0);
                        break;

                    case "all":
                        keys.RemoveAt(0);
                        langs.Add("all");
                        break;

                    case "answered":
                        keys.RemoveAt(0);
                        langs.Add("answered");
                        break;

                    case "bcc":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BCC");
                        }
                        // A key that takes a string needs a following token, or an exception
                        // naming the key is thrown; that token is stored quoted after the key
                        // name. The other string keys below follow the same pattern.
                        var bcc = keys[0];
                        langs.Add("bcc " + StringUtils.Quote(bcc));
                        keys.RemoveAt(0);
                        break;

                    case "before":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BEFORE");
                        }
                        var before = keys[0];
                        langs.Add("before " + StringUtils.Quote(before));
                        keys.RemoveAt(0);
                        break;

                    case "body":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at BODY");
                        }
                        var body = keys[0];
                        langs.Add("body " + StringUtils.Quote(body));
                        keys.RemoveAt(0);
                        break;

                    case "cc":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at CC");
                        }
                        var cc = keys[0];
                        langs.Add("cc " + StringUtils.Quote(cc));
                        keys.RemoveAt(0);
                        break;

                    case "deleted":
                        keys.RemoveAt(0);
                        langs.Add("deleted");
                        break;

                    case "draft":
                        keys.RemoveAt(0);
                        langs.Add("draft");
                        break;

                    case "flagged":
                        keys.RemoveAt(0);
                        langs.Add("flagged");
                        break;

                    case "from":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at FROM");
                        }
                        var from = keys[0];
                        langs.Add("from " + StringUtils.Quote(from));
                        keys.RemoveAt(0);
                        break;

                    // The sx keys are carried through like their plain forms; MakeSqlString
                    // compares them by Soundex code against separate SXFromAddr and SXSubject
                    // columns.
                    case "sxfrom":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SXFROM");
                        }
                        var sxfrom = keys[0];
                        langs.Add("sxfrom " + StringUtils.Quote(sxfrom));
                        keys.RemoveAt(0);
                        break;

                    case "header":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at HEADER");
                        }
                        var header = keys[0];
                        // HEADER requires a field name but treats the value as optional, so
                        // "header x-tag" is a valid entry with only two words.
                        string headerStr = "header " + header;
                        keys.RemoveAt(0);
                        if (keys.Count > 0)
                        {
                            string str = keys[0];
                            headerStr += " " + StringUtils.Quote(str);
                            keys.RemoveAt(0);
                        }
                        langs.Add(headerStr);
                        break;

                    case "keyword":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at KEYWORD");
                        }
                        var keyword = keys[0];
                        // KEYWORD and UNKEYWORD arguments are stored unquoted, and SearchKeysMatch
                        // throws on both, so they parse but cannot be evaluated there.
                        langs.Add("keyword " + keyword);
                        keys.RemoveAt(0);
                        break;

                    case "larger":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at LARGER");
                        }
                        // The size must be an integer ToIntDef accepts; it is re-emitted from the
                        // parsed value, so "larger 0100" is stored as "larger 100". A value that
                        // ToIntDef reports as -1 is rejected.
                        var largerInt = StringUtils.ToIntDef(keys[0], -1);
                        if (largerInt == -1)
                        {
                            throw new Exception("Invalid parameter at LARGER");
                        }
                        langs.Add("larger " + largerInt.ToString());
                        keys.RemoveAt(0);
                        break;

                    // NEW is stored as two entries, recent then unseen, and since later stages AND
                    // consecutive keys, a message must be both to match.
                    case "new":
                        keys.RemoveAt(0);
                        langs.Add("recent");
                        langs.Add("unseen");
                        break;

                    // NOT is only a marker entry; later stages apply it to the next key that
                    // produces a result.
                    case "not":
                        keys.RemoveAt(0);
                        langs.Add("not");
                        break;

                    case "old":
                        keys.RemoveAt(0);
                        langs.Add("old");
                        break;

                    case "on":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at ON");
                        }
                        var on = keys[0];
                        langs.Add("on " + StringUtils.Quote(on));
                        keys.RemoveAt(0);
                        break;

                    // OR is added as a marker like NOT. SearchKeysMatch ORs the next two keys.
                    case "or":
                        keys.RemoveAt(0);
                        langs.Add("or");
                        break;

                    case "recent":
                        keys.RemoveAt(0);
                        langs.Add("recent");
                        break;

                    case "seen":
                        keys.RemoveAt(0);
                        langs.Add("seen");
                        break;

                    case "sentbefore":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTBEFORE");
                        }
                        var sentbefore = keys[0];
                        langs.Add("sentbefore " + StringUtils.Quote(sentbefore));
                        keys.RemoveAt(0);
                        break;

                    case "senton":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTON");
                        }
                        var senton = keys[0];
                        langs.Add("senton " + StringUtils.Quote(senton));
                        keys.RemoveAt(0);
                        break;

                    case "sentsince":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SENTSINCE");
                        }
                        var sentsince = keys[0];
                        langs.Add("sentsince " + StringUtils.Quote(sentsince));
                        keys.RemoveAt(0);
                        break;

                    case "since":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SINCE");
                        }
                        var since = keys[0];
                        langs.Add("since " + StringUtils.Quote(since));
                        keys.RemoveAt(0);
                        break;

                    // The saved keys are compared by SearchKeysMatch with the last-write date of
                    // the message file, not with a date taken from the headers.
                    case "savedbefore":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDBEFORE");
                        }
                        var savedbefore = keys[0];
                        langs.Add("savedbefore " + StringUtils.Quote(savedbefore));
                        keys.RemoveAt(0);
                        break;

                    case "savedon":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDON");
                        }
                        var savedon = keys[0];
                        langs.Add("savedon " + StringUtils.Quote(savedon));
                        keys.RemoveAt(0);
                        break;

                    case "savedsince":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SAVEDSINCE");
                        }
                        var savedsince = keys[0];
                        langs.Add("savedsince " + StringUtils.Quote(savedsince));
                        keys.RemoveAt(0);
                        break;

                    // Stored without an argument; SearchKeysMatch has a case for it that does not
                    // set a result of its own.
                    case "savedatesupported":
                        keys.RemoveAt(0);
                        langs.Add("savedatesupported");
                        break;

                    case "smaller":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SMALLER");
                        }
                        var smaller = StringUtils.ToIntDef(keys[0], -1);
                        if (smaller == -1)
                        {
                            throw new Exception("Invalid parameter at SMALLER");
                        }
                        langs.Add("smaller " + smaller.ToString());
                        keys.RemoveAt(0);
                        break;

                    case "subject":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SUBJECT");
                        }
                        var subject = keys[0];
                        langs.Add("subject " + StringUtils.Quote(subject));
                        keys.RemoveAt(0);
                        break;

                    case "sxsubject":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at SXSUBJECT");
                        }
                        var sxsubject = keys[0];
                        langs.Add("sxsubject " + StringUtils.Quote(sxsubject));
                        keys.RemoveAt(0);
                        break;

                    case "text":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at TEXT");
                        }
                        var text = keys[0];
                        langs.Add("text " + StringUtils.Quote(text));
                        keys.RemoveAt(0);
                        break;

                    case "to":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at TO");
                        }
                        var to = keys[0];
                        langs.Add("to " + StringUtils.Quote(to));
                        keys.RemoveAt(0);
                        break;

                    case "uid":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at UID");
                        }
                        var uid = keys[0];
                        // The UID set is stored unchecked here; SearchKeysMatch expands it later
                        // against the mailbox's next UID.
                        langs.Add("uid " + uid);
                        keys.RemoveAt(0);
                        break;

                    // These flag keys take no argument and are stored exactly as lower-cased.
                    case "undraft":
                    case "unseen":
                    case "unanswered":
                    case "undeleted":
                    case "unflagged":
                        keys.RemoveAt(0);
                        langs.Add(key);
                        break;

                    case "unkeyword":
                        keys.RemoveAt(0);
                        if (keys.Count == 0)
                        {
                            throw new Exception("Invalid parameters at UNKEYWORD");
                        }
                        var unkeyword = keys[0];
                        langs.Add("unkeyword " + unkeyword);
                        keys.RemoveAt(0);
                        break;

                    // Any unknown word is tried as a message sequence set, so "1:5" or "2,4"
                    // becomes "sequence 1:5" or "sequence 2,4". If GetNumbersFromSequence throws,
                    // the error names the token in its original case.
                    default:
                        {
                            try
                            {
                                // The expanded numbers are not kept; this call only decides
                                // whether the token is accepted as a sequence.
                                _sequenceParser.GetNumbersFromSequence(keys[0], maxPossible);
                                keys.RemoveAt(0);
                                langs.Add("sequence " + key);
                            }
                            catch
                            {
                                throw new Exception(String.Format("Search key \"{0}\" is not defined", keys[0]));
                            }
                        }
                        break;
                }
            }

            // Empty input gives an empty list.
            return langs;
        }

        /// <summary>
        /// Needs exactly two tokens, old name then new name, each trimmed; any other count throws.
        /// </summary>
        public void ParseRenameCommand(string argument, out string oldMailboxName, out string newMailboxName)
        {
            oldMailboxName = "";
            newMailboxName = "";
            var segments = StringUtils.SplitString(argument);
            if (segments.Count != 2)
            {
                throw new Exception("Invalid arguments");
            }
            oldMailboxName = segments[0].Trim();
            newMailboxName = segments[1].Trim();
        }

        /// <summary>
        /// Needs exactly two tokens, sequence then destination mailbox; any other count throws.
        /// </summary>
        public void ParseCopyCommand(string argument, out string sequence, out string destMailboxName)
        {
            sequence = "";
            destMailboxName = "";
            var segments = StringUtils.SplitString(argument);
            if (segments.Count != 2)
            {
                throw new Exception("Invalid arguments");
            }
            sequence = segments[0].Trim();
            destMailboxName = segments[1].Trim();
        }

        /// <summary>
        /// Splits one BODY item such as "BODY[1.2.HEADER.FIELDS (FROM TO)]&lt;0.100&gt;" into part
        /// numbers 1 and 2, section "HEADER.FIELDS", parameters FROM and TO, partialStart 0 and
        /// partialLength 100. Partial values stay -1 when absent, and a start with no length leaves
        /// partialLength at -1.
        /// </summary>
        public void ParseBodyCommand(string command, out string sectionCmd, out List<int> partNumbers,
                                    out List<string> parameters, out int partialStart, out int partialLength)
        {
            partialStart = -1;
            partialLength = -1;
            parameters = new List<string>();
            partNumbers = new List<int>();

            // The first '[' and first ']' mark the section, so a missing ']' or one before the '['
            // throws.
            int index = command.IndexOf('[');
            int boundary = command.IndexOf(']');
            if ((index == -1) || (boundary == -1) || boundary < index)
            {
                throw new Exception("Unbalanced square brackets");
            }

            partNumbers.Clear();
            parameters.Clear();

            var innerCmd = command.Substring(index + 1, boundary - index - 1).Trim();
            // Anything after ']' is taken as the <start.length> partial range; a start or length
            // that is not an integer throws "Invalid <partial> parameter".
            var afters = command.Substring(boundary + 1);
            if (afters != "")
            {
                afters = StringUtils.Unbracket(afters, '<', '>');
                var sfrags = afters.Split('.');

                try
                {
                    partialStart = Convert.ToInt32(sfrags[0].Trim());
                    if (sfrags.Length > 1)
                    {
                        partialLength = Convert.ToInt32(sfrags[1].Trim());
                    }
                }
                catch
                {
                    throw new Exception("Invalid <partial> parameter");
                }
            }

            // Leading dot-separated fragments are read as part numbers until the first one
            // ToIntDef reports as -1, so "1.2.HEADER" gives 1 and 2 and stops at HEADER.
            var nfrags = innerCmd.Split('.');
            index = 0;
            for (; index < nfrags.Length; index++)
            {
                var nfrag = nfrags[index];
                var num = StringUtils.ToIntDef(nfrag, -1);
                if (num == -1)
                {
                    break;
                }
                partNumbers.Add(num);
            }

            // Cuts one leading segment per part number so innerCmd keeps only the section text:
            // "1.2.HEADER.FIELDS (FROM TO)" becomes "HEADER.FIELDS (FROM TO)". For "1.2" the
            // second cut finds no dot, and innerCmd becomes empty.
            if (partNumbers.Count > 0)
            {
                index = 0;
                for (; index < partNumbers.Count; index++)
                {
                    var l = innerCmd.IndexOf('.');
                    if (l > -1)
                    {
                        innerCmd = innerCmd.Substring(l + 1);
                    }
                    else
                    {
                        innerCmd = "";
                        break;
                    }
                }
            }

            index = innerCmd.IndexOf('(');
            boundary = innerCmd.IndexOf(')');
            // With no field list the rest is the section name, which may be empty, as for
            // BODY[1.2], and the method returns here without reaching the part-number check at the
            // end.
            if ((index == -1) && (boundary == -1))
            {
                sectionCmd = innerCmd.Trim();
                return;
            }

            if ((index == -1) || (boundary == -1) || boundary < index)
            {
                throw new Exception("Unbalanced brackets");
            }

            // Taking up to index - 1 drops the character before '(', normally the separating
            // space: in "HEADER.FIELDS (FROM TO)" the '(' is at 14, so characters 0 to 12 give
            // "HEADER.FIELDS".
            sectionCmd = innerCmd.Substring(0, index - 1).Trim();
            var prms = innerCmd.Substring(index + 1, boundary - index - 1).Split(' ');
            foreach(string prm in prms)
            {
                if (prm != "")
                {
                    parameters.Add(prm);
                }
            }

            // A part list of exactly [1] is emptied here, but only on this path with a
            // parenthesised field list.
            if (partNumbers.Count == 1)
            {
                if (partNumbers[0] == 1)
                {
                    partNumbers.Clear();
                }
            }
        }

        /// <summary>
        /// Splits a FETCH argument at its first space, or at its first '(' if there is no space,
        /// into the sequence and the item text. For "1:4 (flags uid)" the sequence is "1:4" and the
        /// items become "FLAGS UID", after upper-casing and removing the outer brackets with
        /// StringUtils.Unbracket.
        /// </summary>
        public void SplitFetchCommandArguments(string argument, out string sequence, out string messageDataNames)
        {
            sequence = "";
            messageDataNames = "";
            var index = argument.IndexOf(' ');
            if (index == -1)
            {
                index = argument.IndexOf('(');
            }
            if (index == -1)
            {
                throw new Exception("Invalid arguments");
            }

            sequence = argument.Substring(0, index).Trim();
            // Everything after the sequence is upper-cased, including header field names inside
            // BODY[...] sections.
            messageDataNames = StringUtils.Unbracket(argument.Substring(index).Trim().ToUpper());
        }

        /// <summary>
        /// Expands the ALL, FAST and FULL macros, splits the item text into separate items at
        /// top-level spaces and adds UID for UID FETCH. Body-reading items are then moved after the
        /// others, keeping their relative order. "BODY[] FLAGS" with isUid gives FLAGS, UID,
        /// BODY[].
        /// </summary>
        public List<string> FillMessageDataItems(string messageDataNames, bool isUid)
        {
            List<string> mditems = new List<string>();
            messageDataNames = messageDataNames.Trim();
            // A macro is recognised only when it is the whole item text, compared
            // case-insensitively; "ALL UID" is not expanded.
            if (string.Compare(messageDataNames, "ALL",true) == 0)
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

            // bs counts open '(' and '[' brackets, and spaces only split items when bs is 0, so
            // "BODY.PEEK[HEADER.FIELDS (DATE FROM)]" stays one item.
            int index = 0;
            int bs = 0;
            string fragment = "";
            while(index < messageDataNames.Length)
            {
                char value = messageDataNames[index];
                if (value == '(' || value == '[')
                {
                    bs++;
                    fragment += value;
                }
                else if (value == ')' || value == ']')
                {
                    bs--;
                    // When a closing bracket brings the depth back to 0, the item ends unless '<'
                    // follows, so "BODY[1]<0.10>" keeps its partial range attached and ends at the
                    // final '>'.
                    if (bs == 0)
                    {
                        fragment += value;
                        // At the last character the item is added here, since the loop ends before
                        // any later space could add it.
                        if (index == messageDataNames.Length - 1)
                        {
                            mditems.Add(fragment);
                        }
                        else if(messageDataNames[index + 1] != '<')
                        {
                            if (fragment != "")
                            {
                                mditems.Add(fragment);
                            }
                            fragment = "";
                        }
                    }
                    else
                    {
                        fragment += value;
                    }
                }
                else if(value == ' ' || (index == messageDataNames.Length - 1))
                {
                    // The final character also ends an item even when it is not a space; it is
                    // appended first so that "FLAGS UID" yields "UID" and not "UI".
                    if (bs == 0)
                    {
                        if (value != ' ')
                        {
                            fragment += value;
                        }
                        if (fragment != "")
                        {
                            mditems.Add(fragment);
                        }
                        fragment = "";
                    }
                    else
                    {
                        fragment += value;
                    }
                }
                else
                {
                    fragment += value;
                }
                index++;
            }

            // A bracket left open, or a closing bracket with no opener, leaves bs nonzero and
            // throws.
            if (bs != 0)
            {
                throw new Exception("Unbalanced brackets");
            }

            // The check is an exact, case-sensitive list match, so it relies on the item text
            // having been upper-cased by SplitFetchCommandArguments.
            if (isUid && !mditems.Contains("UID"))
            {
                mditems.Add("UID");
            }

            //move all body operations to the end
            List<int> bIndexes = new List<int>();
            // Each item is trimmed in place, and the positions of body items are recorded, tested
            // on a lower-cased copy.
            for(int i = 0; i < mditems.Count; i++)
            {
                var item = mditems[i];
                mditems[i] = item.Trim();
                item = item.ToLower();
                if(IsBodyItem(item))
                {
                    bIndexes.Add(i);
                }
            }

            // With no body items the list is returned in its original order.
            if (bIndexes.Count == 0)
            {
                return mditems;
            }

            // Non-body items are copied first in their original order, then the body items are
            // appended in the order they were found.
            List<string> newResult = new List<string>();
            for (int i= 0; i < mditems.Count; i++)
            {
                if (!bIndexes.Contains(i))
                {
                    newResult.Add(mditems[i]);
                }
            }

            for (int i = 0; i < bIndexes.Count; i++)
            {
                var num = bIndexes[i];
                newResult.Add(mditems[num]);
            }
            return newResult;
        }

        /// <summary>
        /// True for BODY, BODY[...] and BODY.PEEK[...] forms and for RFC822, RFC822.HEADER and
        /// RFC822.TEXT; false for BODYSTRUCTURE, RFC822.SIZE and other items. The check is
        /// case-insensitive.
        /// </summary>
        private static bool IsBodyItem(string str)
        {
            str = str.ToLower();
            return (str.StartsWith("body") && str != "bodystructure") ||
                    (str.StartsWith("body[")) ||
                    str == "rfc822" ||
                    str == "rfc822.header" ||
                    str == "rfc822.text";
        }

        /// <summary>
        /// An empty value becomes the atom NIL; any other value is quoted and upper-cased, so
        /// "plain" becomes "\"PLAIN\"".
        /// </summary>
        private static string FormatForBodyStructure(string str)
        {
            if (str == "")
            {
                return "NIL";
            }

            return String.Format("\"{0}\"", str).ToUpper();
        }

        /// <summary>
        /// Returns the type (portion 1) or subtype (portion 2) of a "type/subtype" string in quoted
        /// upper case; "text/plain" gives "\"TEXT\"" or "\"PLAIN\"". A value without exactly one
        /// '/', or any other portion number, gives NIL.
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
        /// Maps the MIME transfer encoding to its quoted upper-case name, such as "\"BASE64\"";
        /// other values go through FormatForBodyStructure as well and so come out as the quoted
        /// string "\"NIL\"".
        /// </summary>
        private static string GetEncodingString(MimeEncoding encoding)
        {
            return encoding switch
            {
                MimeEncoding.Base64 => FormatForBodyStructure("BASE64"),
                MimeEncoding.EightBit => FormatForBodyStructure("8BIT"),
                MimeEncoding.QuotedPrintable => FormatForBodyStructure("QUOTED-PRINTABLE"),
                MimeEncoding.SevenBit => FormatForBodyStructure("7BIT"),
                _ => FormatForBodyStructure("NIL"),
            };
        }

        /// <summary>
        /// Builds the disposition field only for parts that have a file name; without one the
        /// result is NIL whatever the disposition.
        /// </summary>
        private static string MakeContentDisposition(MimeItem mimeItem)
        {
            if (mimeItem.FileName == "")
            {
                return "NIL";
            }

            // Unspecified is written as ATTACHMENT, so a named part is always reported with some
            // disposition unless the value is outside these three cases.
            switch (mimeItem.ContentDisposition)
            {
                case Disposition.Unspecified:
                case Disposition.Attachment:
                    return $"(\"ATTACHMENT\" (\"FILENAME\" \"{mimeItem.FileName}\"))";
                case Disposition.Inline:
                    return $"(\"INLINE\" (\"FILENAME\" \"{mimeItem.FileName}\"))";
                default:
                    return "NIL";
            }
        }

        /// <summary>
        /// Builds the BODYSTRUCTURE text for a part, calling itself for each child of a multipart.
        /// addExtra adds the extension fields, including the multipart boundary and the
        /// disposition. A plain-text leaf with charset utf-8, no content id, 7-bit encoding, 120
        /// characters and 4 lines gives "\"TEXT\" \"PLAIN\" (\"CHARSET\" \"UTF-8\") NIL NIL
        /// \"7BIT\" 120 4".
        /// </summary>
        public string MakeImapBodyStructure(MimeItem mimeItem, bool addExtra)
        {
            StringBuilder sb = new StringBuilder();
            if (mimeItem.IsMultipart)
            {
                foreach (MimeItem item in mimeItem.SubItems)
                {
                    // Children are written back to back, each in its own parentheses, with no
                    // separator between them, and are followed by the multipart subtype.
                    sb.Append ($"({MakeImapBodyStructure(item, addExtra)})");
                }

                sb.Append(" " + GetPortion(mimeItem.ContentType, 2));

                if (addExtra)
                {
                    sb.Append(" (\"BOUNDARY\" \"" + mimeItem.Boundary + "\")");
                }
            }
            else if (mimeItem.IsText)
            {
                // Text parts carry a CHARSET parameter list when the part has a charset and NIL
                // otherwise; the NIL added two steps later fills the description field.
                string charset = mimeItem.CharSet != "" ? "(\"CHARSET\" \"" + mimeItem.CharSet.ToUpper() + "\")" : "NIL";
                sb.Append(GetPortion(mimeItem.ContentType, 1) + " " + GetPortion(mimeItem.ContentType, 2) + " " + charset);
                sb.Append(" " + FormatForBodyStructure(mimeItem.ContentId));
                sb.Append(" NIL");
                sb.Append(" " + GetEncodingString(mimeItem.ItemEncoding));
                // Size is the character count of ContentText and the line count is the number of
                // ContentLines, both as the part holds them, not a count of the original bytes.
                sb.Append(" " + mimeItem.ContentText.Length.ToString());
                sb.Append(" " + mimeItem.ContentLines.Count.ToString());
            }
            else
            {
                // Non-text leaves have the same fields as text leaves, with the charset always NIL
                // and no line count.
                string charset = "NIL";
                sb.Append(GetPortion(mimeItem.ContentType, 1) + " " + GetPortion(mimeItem.ContentType, 2) + " " + charset);
                sb.Append(" " + FormatForBodyStructure(mimeItem.ContentId));
                sb.Append(" NIL");
                sb.Append(" " + GetEncodingString(mimeItem.ItemEncoding));
                string content = mimeItem.ContentText;
                sb.Append(" " + content.Length.ToString());
            }

            // The extension block adds four fields in order: NIL, the disposition from
            // MakeContentDisposition, NIL and NIL.
            if (addExtra)
            {
                sb.Append(" NIL");
                sb.Append(" " + MakeContentDisposition(mimeItem));
                sb.Append(" NIL");
                sb.Append(" NIL");
            }

            // Trim removes the leading space left when a multipart has no children.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// True when the string contains a double quote, backslash or parenthesis, or any character
        /// above 127; these are the cases callers cannot write as a plain quoted string. An empty
        /// string gives false.
        /// </summary>
        private static bool HasHighCharacters(string str)
        {
            var special = "\"\\()".ToCharArray();
            if (str.IndexOfAny(special) > -1)
            {
                return true;
            }

            bool high = false;
            foreach (var c in str)
            {
                high = c > 127;
                if (high)
                {
                    break;
                }
            }
            return high;
        }

        /// <summary>
        /// Any charset name Encoding.GetEncoding rejects falls back to ASCII, so an unknown name
        /// still yields an encoder.
        /// </summary>
        private static System.Text.Encoding GetEncoding(string charset)
        {
            try
            {
                return System.Text.Encoding.GetEncoding(charset);
            }
            catch
            {
                return System.Text.Encoding.ASCII;
            }
        }

        /// <summary>
        /// Returns the text unchanged unless HasHighCharacters flags it; otherwise it becomes a
        /// Base64 encoded word in the given charset. For "é" with charset utf-8 the bytes C3 A9
        /// give "=?utf-8?B?w6k=?=". The charset label is written as passed even when GetEncoding
        /// fell back to ASCII.
        /// </summary>
        private static string MakeImapString(string str, string charset)
        {
            var enc = GetEncoding(charset);
            if (!HasHighCharacters(str))
            {
                return str;
            }

            var datab = enc.GetBytes(str);
            var res64 = Convert.ToBase64String(datab);
            return "=?" + charset + "?B?" + res64 + "?=";
        }

        /// <summary>
        /// Null or empty becomes NIL; anything else is trimmed and wrapped in double quotes with no
        /// escaping of its content.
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
        /// Searches leaves depth-first and returns the first non-empty CharSet, ignoring any
        /// charset set on the multipart containers; null if no leaf has one.
        /// </summary>
        private static string? GetCharset(MimeItem item)
        {
            if (item.IsMultipart)
            {
                foreach (MimeItem subItem in item.SubItems)
                {
                    string? s = GetCharset(subItem);
                    if (!string.IsNullOrEmpty(s))
                    {
                        return s;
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
            }
            return null;
        }

        /// <summary>
        /// Formats one address as ("name" NIL "user" "domain"), with the name made safe by
        /// MakeImapString. An address without '@' gets a fixed domain appended so the user and
        /// domain pickers and IsValidEmail see an address shape, and that domain is blanked again
        /// below. Any exception yields a fallback of three ??? fields without the outer
        /// parentheses.
        /// </summary>
        private static string MakeAddressStructure(EmailAddress emailAddress, string charset)
        {
            try
            {
                var email = emailAddress.Email;
                if (!email.Contains('@'))
                {
                    email += "@abcdcdaaccc_ss.com";
                }

                string name = MakeImapString(emailAddress.Name, charset);
                string user = StringUtils.PickUserName(email);
                // A user part with quotes, backslashes, parentheses or non-ASCII characters is
                // replaced by ??? rather than encoded.
                if (HasHighCharacters(user))
                {
                    user = "???";
                }
                user = user.Replace('\\', '_');

                // An address that fails IsValidEmail is replaced, so the domain picked from it is
                // derived from the replacement rather than from the original.
                if (!IsValidEmail(email))
                {
                    email = "????@????";
                }
                string domain = StringUtils.PickDomain(email);
                // Only the exact fixed domain appended above is blanked, so an address that had no
                // '@' ends with an empty domain field.
                if (domain == "abcdcdaaccc_ss.com")
                {
                    domain = "";
                }
                return string.Format("(\"{0}\" NIL \"{1}\" \"{2}\")", name, user, domain);
            }
            catch
            {
                return "\"???\" NIL \"???\" \"???\"";
            }
        }

        /// <summary>
        /// Builds the ENVELOPE list in this order: date, subject, from, sender, reply-to, to, cc,
        /// bcc, in-reply-to, message-id. Encoded words use the first leaf charset found in the
        /// message, or defaultCharset when none is set. internalDate is only used when the Date
        /// header is not a valid date.
        /// </summary>
        public string MakeEnvelope(MimeMessage message, DateTime internalDate, string defaultCharset)
        {
            string? actualCharset = GetCharset(message.Content);
            string charset = String.IsNullOrEmpty(actualCharset)?defaultCharset:actualCharset;
            StringBuilder env = new StringBuilder();
            var date = AdjustDateHeader(message.Headers.GetFieldValue("date"), internalDate);
            env.Append(MakeEnvelopeString(date));

            string? subject = message.Headers.GetFieldValue("Subject");
            if (subject != null)
            {
                // The subject is made safe with MakeImapString and quoted by StringUtils.Quote,
                // while a missing Subject header gives NIL.
                env.Append(" " + StringUtils.Quote(MakeImapString(subject, charset)));
            }
            else
            {
                env.Append(" NIL");
            }

            string from = MakeAddressStructure(message.From, charset);
            env.Append(" (" + from + ")");

            string? sender = message.Headers.GetFieldValue("Sender");
            // An empty Sender header reuses the From structure, and the same rule applies to
            // Reply-To below.
            if (sender == "")
            {
                env.Append(" (" + from + ")");
            }
            else
            {
                env.Append(" (" + MakeAddressStructure(new EmailAddress(sender), charset) + ")");
            }

            string? replyTo = message.Headers.GetFieldValue("Reply-To");
            if (replyTo == "")
            {
                env.Append(" (" + from + ")");
            }
            else
            {
                env.Append(" (" + MakeAddressStructure(new EmailAddress(replyTo), charset) + ")");
            }

            // An empty list gives NIL; otherwise each address structure is written in one pair of
            // parentheses, separated by single spaces. Cc and Bcc below follow the same layout.
            if (message.To.Count == 0)
            {
                env.Append(" NIL");
            }
            else
            {
                env.Append(" (");
                for (int i = 0; i < message.To.Count; i++)
                {
                    if (i == 0)
                    {
                        env.Append(MakeAddressStructure(message.To[i], charset));
                    }
                    else
                    {
                        env.Append(" " + MakeAddressStructure(message.To[i], charset));
                    }
                }
                env.Append(")");
            }

            if (message.CC.Count == 0)
            {
                env.Append(" NIL");
            }
            else
            {
                env.Append(" (");
                for (int i = 0; i < message.CC.Count; i++)
                {
                    if (i == 0)
                    {
                        env.Append(MakeAddressStructure(message.CC[i], charset));
                    }
                    else
                    {
                        env.Append(" " + MakeAddressStructure(message.CC[i], charset));
                    }
                }
                env.Append(")");
            }

            if (message.BCC.Count == 0)
            {
                env.Append(" NIL");
            }
            else
            {
                env.Append(" (");
                for (int i = 0; i < message.BCC.Count; i++)
                {
                    if (i == 0)
                    {
                        env.Append(MakeAddressStructure(message.BCC[i], charset));
                    }
                    else
                    {
                        env.Append(" " + MakeAddressStructure(message.BCC[i], charset));
                    }
                }
                env.Append(")");
            }

            string? inReplyTo = message.Headers.GetFieldValue("In-Reply-To");
            // Values containing quotes, backslashes, parentheses or non-ASCII characters are
            // dropped to NIL instead of being escaped; Message-Id below is handled the same way.
            if (inReplyTo == "" || HasHighCharacters(inReplyTo))
            {
                env.Append(" NIL");
            }
            else
            {
                env.Append(" " + StringUtils.Quote(inReplyTo));
            }

            string? messageId = message.Headers.GetFieldValue("Message-Id");
            if (messageId == "" || HasHighCharacters(messageId))
            {
                env.Append(" NIL");
            }
            else
            {
                env.Append(" " + StringUtils.Quote(messageId));
            }

            return StringUtils.NormalizeText(env.ToString());
        }

        private static bool IsValidEmail(string strIn)
        {
            if (HasHighCharacters(strIn))
            {
                return false;
            }

            var rx = new Regex(@"^([\w-\.]+)@((\[[0-9]{1,3}\.[0-9]{1,3}\.[0-9]{1,3}\.)|(([\w-]+\.)+))([a-zA-Z]{2,6}|[0-9]{1,3})(\]?)$");
            return Regex.IsMatch(strIn, rx.ToString());
        }

        /// <summary>
        /// Keeps only the first six space-separated words of the Date header, which drops trailing
        /// text such as a comment after the zone. If the result is not a valid RFC 822 date per
        /// MimeUtils, the internal date is formatted instead.
        /// </summary>
        private static string AdjustDateHeader(string dateString, DateTime internalDate)
        {
            var dt = dateString;
            var segments = dateString.Split(new string[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            if (segments.Length > 6)
            {
                dt = string.Join(" ", segments, 0, 6);
            }

            if (MimeUtils.IsValidRfc822DateTime(dt))
            {
                return dt;
            }

            return MimeUtils.DateTimeToRfc822DateTime(internalDate);
        }

        /// <summary>
        /// Doubles each single quote so the value stays inside its quoted SQL literal, as "it's"
        /// becomes "it''s"; null becomes an empty string.
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        /// <summary>
        /// Translates parsed search entries into a WHERE-clause fragment joined by AND. For not,
        /// seen and larger 100 the result is "Seen=0 AND Size&gt;100". A not entry sets notFlag,
        /// and the next case that reads it inverts its condition and clears it. Entries without a
        /// case here, such as or, all and charset, add no condition.
        /// </summary>
        public string MakeSqlString(List<string> searchCommands, bool isUid, int maxPossible, List<ImapItem> imapItems)
        {
            StringBuilder langSb = new StringBuilder();
            // Date keys compare the Received column with day-precision text such as yyyy-MM-dd, so
            // the time of day is not taken from the search key.
            string fmt = "yyyy-MM-dd";
            bool notFlag = false;
            for (int i = 0; i < searchCommands.Count; i++)
            {
                var keys = StringUtils.SplitString(searchCommands[i]);
                if (keys.Count == 0)
                {
                    throw new Exception("Error processing search");
                }
                int size;
                switch (keys[0])
                {
                    case "answered":
                        if (notFlag)
                        {
                            langSb.Append("Answered=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Answered=1 AND ");
                        }
                        break;

                    // BEFORE maps to Received before that day; with NOT it becomes Received after
                    // that day, and SINCE below mirrors this the other way round.
                    case "before":
                        var before = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        if (notFlag)
                        {
                            langSb.Append($"Received>'{before.ToString(fmt)}' AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"Received<'{before.ToString(fmt)}' AND ");
                        }
                        break;

                    case "deleted":
                        if (notFlag)
                        {
                            langSb.Append("Deleted=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Deleted=1 AND ");
                        }
                        break;

                    case "draft":
                        if (notFlag)
                        {
                            langSb.Append("Draft=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Draft=1 AND ");
                        }
                        break;

                    case "flagged":
                        if (notFlag)
                        {
                            langSb.Append("Flagged=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Flagged=1 AND ");
                        }
                        break;

                    // Size limits are strict: LARGER n gives Size>n and NOT LARGER n gives
                    // Size<=n; SMALLER below works the same way in reverse.
                    case "larger":
                        size = Convert.ToInt32(keys[1]);
                        if (notFlag)
                        {
                            langSb.Append($"Size<={size} AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"Size>{size} AND ");
                        }
                        break;

                    case "recent":
                        if (notFlag)
                        {
                            langSb.Append("Recent=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Recent=1 AND ");
                        }
                        break;

                    case "not":
                        notFlag = true;
                        break;

                    case "old":
                        if (notFlag)
                        {
                            langSb.Append("Recent=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Recent=0 AND ");
                        }
                        break;

                    // ON covers the span from the given day to the next day with BETWEEN, and NOT
                    // ON inverts it with NOT BETWEEN.
                    case "on":
                        var dt = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        string dtStart = dt.ToString(fmt);
                        string dtEnd = dt.AddDays(1).ToString(fmt);
                        if (notFlag)
                        {
                            langSb.Append($"(Received NOT BETWEEN '{dtStart}' AND '{dtEnd}') AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"(Received BETWEEN '{dtStart}' AND '{dtEnd}') AND ");
                        }
                        break;

                    case "seen":
                        if (notFlag)
                        {
                            langSb.Append("Seen=0 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Seen=1 AND ");
                        }
                        break;

                    case "since":
                        var since = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        if (notFlag)
                        {
                            langSb.Append($"Received<'{since.ToString(fmt)}' AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"Received>'{since.ToString(fmt)}' AND ");
                        }
                        break;

                    case "smaller":
                        size = Convert.ToInt32(keys[1]);
                        if (notFlag)
                        {
                            langSb.Append($"Size>={size} AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"Size<{size} AND ");
                        }
                        break;

                    // Subject text is escaped and matched as a substring with LIKE '%...%'; FROM
                    // below works the same way on FromAddr.
                    case "subject":
                        var subject = EscapeSqlLiteral(keys[1]);
                        if (notFlag)
                        {
                            langSb.Append($"NOT (Subject LIKE '%{subject}%') AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"Subject LIKE '%{subject}%' AND ");
                        }
                        break;

                    // Field name and value are both lower-cased and matched as "name: value"
                    // inside the lower-cased Headers column, so "header x-tag blue" becomes
                    // LOWER(Headers) LIKE '%x-tag: blue%'.
                    case "header":
                        var fieldName = EscapeSqlLiteral(keys[1].ToLower());
                        var fieldValue = EscapeSqlLiteral(keys[2].ToLower());
                        if (notFlag)
                        {
                            langSb.Append($"NOT (LOWER(Headers) LIKE '%{fieldName.ToLower()}: {fieldValue}%') AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append($"LOWER(Headers) LIKE '%{fieldName.ToLower()}: {fieldValue}%' AND ");
                        }
                        break;

                    // The search text is turned into Soundex codes by
                    // StringUtils.GetSoundexForSentence and matched against the SXSubject column;
                    // SXFROM below does the same with SXFromAddr.
                    case "sxsubject":
                        var sxsubject = keys[1];
                        if (notFlag)
                        {
                            langSb.AppendFormat("NOT (SXSubject LIKE '%{0}%') AND ", EscapeSqlLiteral(StringUtils.GetSoundexForSentence(sxsubject)));
                            notFlag = false;
                        }
                        else
                        {
                            langSb.AppendFormat("SXSubject LIKE '%{0}%' AND ", EscapeSqlLiteral(StringUtils.GetSoundexForSentence(sxsubject)));
                        }
                        break;

                    case "from":
                        var from = EscapeSqlLiteral(keys[1]);
                        if (notFlag)
                        {
                            langSb.AppendFormat("NOT (FromAddr LIKE '%{0}%') AND ", from);
                            notFlag = false;
                        }
                        else
                        {
                            langSb.AppendFormat("FromAddr LIKE '%{0}%' AND ", from);
                        }
                        break;

                    case "sxfrom":
                        var sxfrom = keys[1];
                        if (notFlag)
                        {
                            langSb.AppendFormat("NOT (SXFromAddr LIKE '%{0}%') AND ", EscapeSqlLiteral(StringUtils.GetSoundexForSentence(sxfrom)));
                            notFlag = false;
                        }
                        else
                        {
                            langSb.AppendFormat("SXFromAddr LIKE '%{0}%' AND ", EscapeSqlLiteral(StringUtils.GetSoundexForSentence(sxfrom)));
                        }
                        break;

                    case "unanswered":
                        if (notFlag)
                        {
                            langSb.Append("Answered=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Answered=0 AND ");
                        }
                        break;

                    case "undeleted":
                        if (notFlag)
                        {
                            langSb.Append("Deleted=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Deleted=0 AND ");
                        }
                        break;

                    case "undraft":
                        if (notFlag)
                        {
                            langSb.Append("Draft=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Draft=0 AND ");
                        }
                        break;

                    case "unflagged":
                        if (notFlag)
                        {
                            langSb.Append("Flagged=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Flagged=0 AND ");
                        }
                        break;

                    case "unseen":
                        if (notFlag)
                        {
                            langSb.Append("Seen=1 AND ");
                            notFlag = false;
                        }
                        else
                        {
                            langSb.Append("Seen=0 AND ");
                        }
                        break;

                    // The sequence set is turned into SQL by the sequence parser against
                    // maxPossible and imapItems.
                    case "sequence":
                        {
                            var seq = keys[1];
                            var sqlwhere = _sequenceParser.SequenceToSql(seq, maxPossible, imapItems);
                            // A condition containing OR is wrapped in parentheses so the
                            // surrounding AND chain cannot split it.
                            if (sqlwhere.IndexOf("OR") > -1)
                            {
                                sqlwhere = "(" + sqlwhere + ")";
                            }
                            langSb.Append(sqlwhere + " AND ");
                        }
                        break;
                }
            }
            // Every condition ends with " AND ", so if the normalised text ends with those five
            // characters they are cut off; no conditions give an empty string.
            var res = StringUtils.NormalizeText(langSb.ToString());
            if (res.EndsWith(" AND "))
            {
                res = res.Substring(0, res.Length - 5).Trim();
            }

            return res;
        }

        /// <summary>
        /// Parses the stored header text into a MimeMessage and checks every Bcc address for a
        /// case-insensitive substring match in either the address or the display name. ContainsCc
        /// and ContainsTo below do the same for Cc and To.
        /// </summary>
        private static bool ContainsBcc(string headers, string bccStr) 
        {
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            foreach (EmailAddress emailAddress in mimeMessage.BCC)
            {
                if (emailAddress.Email.ToLower().IndexOf(bccStr.ToLower()) > -1 || emailAddress.Name.ToLower().IndexOf(bccStr.ToLower()) > -1)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsCc(string headers, string ccStr)
        {
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            foreach (EmailAddress emailAddress in mimeMessage.CC)
            {
                if (emailAddress.Email.ToLower().IndexOf(ccStr.ToLower()) > -1 || emailAddress.Name.ToLower().IndexOf(ccStr.ToLower()) > -1)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool ContainsTo(string headers, string toStr)
        {
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            foreach (EmailAddress emailAddress in mimeMessage.To)
            {
                if (emailAddress.Email.ToLower().IndexOf(toStr.ToLower()) > -1 ||
                    emailAddress.Name.ToLower().IndexOf(toStr.ToLower()) > -1)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Unlike the other address helpers, this one loads the headers through the mail handler by
        /// UID instead of using ImapItem.Headers, and checks only the single From address.
        /// </summary>
        private bool ContainsFrom(Account account, int uid, string userFolder, string fromStr)
        {
            string headers = _mailHandler.GetMessageHeaders(account, uid, userFolder);
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            EmailAddress emailAddress = mimeMessage.From;
            return (emailAddress.Email.ToLower().IndexOf(fromStr.ToLower()) > -1 ||
                  emailAddress.Name.ToLower().IndexOf(fromStr.ToLower()) > -1);
        }

        /// <summary>
        /// Returns the message's Date value as parsed by MimeMessage from the stored headers;
        /// SENTBEFORE, SENTON and SENTSINCE compare only its date part.
        /// </summary>
        private static DateTime GetMailDate(string headers)
        {
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            return mimeMessage.Date;
        }

        /// <summary>
        /// Reads the write time of the message's .eml file in the user folder, named by its Uidl,
        /// and drops the time of day.
        /// </summary>
        private static DateTime GetFileLastWriteDate(string userFolder, ImapItem imapItem)
        {
            string path = userFolder + "/" + imapItem.Uidl + ".eml";
            FileInfo fileInfo = new FileInfo(path);
            return fileInfo.LastWriteTime.Date;
        }

        /// <summary>
        /// An absent or empty field never matches; otherwise the value must contain headerStr as a
        /// case-insensitive substring, so "Re: Hello" matches "hello".
        /// </summary>
        private static bool HeaderMatch(string headers, string fieldName, string headerStr)
        {
            MimeMessage mimeMessage = new MimeMessage();
            mimeMessage.Content.ReadOnlyHeaders = true;
            mimeMessage.Read(new StringReader(headers));
            var str = mimeMessage.Headers.GetFieldValue(fieldName);
            if (str == "")
            {
                return false;
            }
            return str.ToLower().IndexOf(headerStr.ToLower()) > -1;
        }

        /// <summary>
        /// Decides whether one message satisfies the parsed search entries by evaluating each entry
        /// against the message. before, on and since use the internal date from the mail handler;
        /// sentbefore, senton and sentsince use the Date header; the saved keys use the file write
        /// date. uid expands against the next UID, and sequence expands against totalItems and
        /// checks the message number. An empty entry, keyword or unkeyword throws. With "not or
        /// seen flagged", the not is taken by the group and the result is !(seen || flagged).
        /// </summary>
        public bool SearchKeysMatch(Account account, int totalItems, int uid, int number, string userFolder, ImapItem imapItem, List<string> searchCommands)
        {
            // finalMatch starts true and each real key is ANDed in. An "or" takes the next two
            // keys and ANDs in whether either matched, and an "or" among them adds one more key to
            // the same group. For example, "seen or flagged draft" gives seen && (flagged || draft).
            bool finalMatch, match = false, isNot = false, skipToNext = false;
            bool orMatch = false, orNot = false;
            int orKeys = 0;
            finalMatch = true;
            for (int i = 0; i < searchCommands.Count; i++)
            {
                var keys = StringUtils.SplitString(searchCommands[i]);
                if (keys.Count == 0)
                {
                    throw new Exception("Error processing search");
                }
                skipToNext = false;
                switch (keys[0])
                {
                    // CHARSET was only needed while parsing and is skipped here.
                    case "charset":
                        skipToNext = true;
                        break;

                    case "all":
                        match = true;
                        break;

                    case "answered":
                        match = imapItem.Answered;
                        break;

                    case "bcc":
                        match = ContainsBcc(imapItem.Headers, keys[1]);
                        break;

                    case "before":
                        var before = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt = _mailHandler.GetInternalDate(account, uid, userFolder);
                        match = dt.Date < before.Date;
                        break;

                    case "body":
                    case "text":
                        var text = _mailHandler.GetMessageBody(account, imapItem.Uidl, userFolder);
                        // This is an ordinal, case-insensitive substring test on the message text,
                        // and TEXT is handled the same as BODY here.
                        match = text.IndexOf(keys[1], StringComparison.OrdinalIgnoreCase) > -1;
                        break;

                    case "cc":
                        match = ContainsCc(imapItem.Headers, keys[1]);
                        break;

                    case "deleted":
                        match = imapItem.Deleted;
                        break;

                    case "draft":
                        match = imapItem.Draft;
                        break;

                    case "flagged":
                        match = imapItem.Flagged;
                        break;

                    // FROM reloads the headers by UID through the mail handler; the other address
                    // keys parse the headers stored on the ImapItem.
                    case "from":
                        match = ContainsFrom(account, uid, userFolder, keys[1]);
                        break;

                    case "header":
                        match = HeaderMatch(imapItem.Headers, keys[1], keys[2]);
                        break;

                    // KEYWORD and UNKEYWORD abort the whole search with an exception rather than
                    // being treated as non-matching.
                    case "keyword":
                        throw new Exception("KEYWORD key is not supported");

                    case "larger":
                        var size = Convert.ToInt32(keys[1]);
                        match = (imapItem.Size > size);
                        break;

                    case "recent":
                        match = imapItem.Recent;
                        break;

                    case "not":
                        skipToNext = true;
                        isNot = true;
                        break;

                    case "old":
                        match = !imapItem.Recent;
                        break;

                    case "on":
                        var on = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt2 = _mailHandler.GetInternalDate(account, uid, userFolder);
                        match = (dt2.Date == on.Date);
                        break;

                    case "or":
                        // A "not" just before the first "or" applies to the whole group.
                        if (orKeys == 0)
                        {
                            // The first or of a group clears the previous group's result and takes
                            // any pending not for the whole group.
                            orMatch = false;
                            orNot = isNot;
                            isNot = false;
                        }
                        // orKeys counts the real keys still to be folded into the group: the first
                        // or sets 2 and each nested or adds 1. For "or seen or flagged draft" it
                        // goes 2, 1, 2, 1, 0, giving seen || flagged || draft.
                        orKeys = orKeys == 0 ? 2 : orKeys + 1;
                        skipToNext = true;
                        break;

                    case "seen":
                        match = imapItem.Seen;
                        break;

                    // The sent keys compare the Date header's day: before is strict, on needs the
                    // same day and since includes the given day. The saved keys below follow the
                    // same rules with the file date.
                    case "sentbefore":
                        var sentbefore = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt3 = GetMailDate(imapItem.Headers);
                        match = (dt3.Date < sentbefore.Date);
                        break;

                    case "senton":
                        var senton = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt4 = GetMailDate(imapItem.Headers);
                        match = dt4.Date == senton.Date;
                        break;

                    case "sentsince":
                        var sentsince = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt5 = GetMailDate(imapItem.Headers);
                        match = dt5.Date >= sentsince.Date;
                        break;

                    case "since":
                        var since = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt6 = _mailHandler.GetInternalDate(account, uid, userFolder);
                        match = dt6.Date >= since.Date;
                        break;

                    case "savedbefore":
                        var savedbefore = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt7 = GetFileLastWriteDate(userFolder, imapItem);
                        match = (dt7.Date < savedbefore.Date);
                        break;

                    case "savedon":
                        var savedon = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt8 = GetFileLastWriteDate(userFolder, imapItem);
                        match = dt8.Date == savedon.Date;
                        break;

                    case "savedsince":
                        var savedsince = MimeUtils.ImapSearchDateToDateTime(keys[1]);
                        var dt9 = GetFileLastWriteDate(userFolder, imapItem);
                        match = dt9.Date >= savedsince.Date;
                        break;

                    case "smaller":
                        var smaller = Convert.ToInt32(keys[1]);
                        match = (imapItem.Size < smaller);
                        break;

                    case "subject":
                        match = HeaderMatch(imapItem.Headers, "Subject", keys[1]);
                        break;

                    case "to":
                        match = ContainsTo(imapItem.Headers, keys[1]);
                        break;

                    // The UID set is expanded against the mailbox's next UID as the upper bound,
                    // and the message matches if its uid is in that set.
                    case "uid":
                        var uidNext = _mailHandler.GetUidNext(account, userFolder);
                        match = _sequenceParser.GetNumbersFromSequence(keys[1], uidNext).Contains(uid);
                        break;

                    case "unanswered":
                        match = !imapItem.Answered;
                        break;

                    case "undeleted":
                        match = !imapItem.Deleted;
                        break;

                    case "undraft":
                        match = !imapItem.Draft;
                        break;

                    case "unflagged":
                        match = !imapItem.Flagged;
                        break;

                    case "unseen":
                        match = !imapItem.Seen;
                        break;

                    case "unkeyword":
                        throw new Exception("KEYWORD key is not supported");

                    // Sequence sets use message numbers, so they are expanded against totalItems
                    // and checked against number, not uid.
                    case "sequence":
                        match = _sequenceParser.GetNumbersFromSequence(keys[1], totalItems).Contains(number);
                        break;

                    case "savedatesupported":
                        break;

                    // Unknown words add nothing, just like the marker keys.
                    default:
                        skipToNext = true;
                        break;
                }

                // Marker keys (charset, not, or and anything unknown) set skipToNext so that they
                // never fold into finalMatch. They only arm isNot or an OR for the next real keys.
                if (!skipToNext)
                {
                    // A pending not from just before this key negates only this key's result, even
                    // inside an or group.
                    if (isNot)
                    {
                        match = !match;
                        isNot = false;
                    }
                    if (orKeys > 0)
                    {
                        orMatch = orMatch || match;
                        // While group keys remain, the result is only collected into orMatch and
                        // is not yet ANDed into finalMatch.
                        if (--orKeys > 0)
                        {
                            continue;
                        }
                        // Once the group's last key is collected, the group gives one result,
                        // inverted if a not came before its first or, which is then ANDed in
                        // below.
                        match = orNot ? !orMatch : orMatch;
                    }
                    // Any false key makes the whole search false; an empty entry list leaves the
                    // result true.
                    finalMatch = finalMatch && match;
                }
            }

            return finalMatch;
        }
    }
}
