using System.Globalization;

namespace qualetro.services
{
    /// <summary>
    /// Splits an SMTP or POP3 command line into the command and its arguments. The two-word verbs
    /// are joined into one command: "MAIL FROM:&lt;a@b&gt; SIZE=10" gives "MAIL_FROM:" with the
    /// arguments "&lt;a@b&gt;" and "SIZE=10", "AUTH PLAIN xyz" gives "AUTH_PLAIN" with "xyz".
    /// </summary>
    public class ServerCommand
    {
        public string Command { get; set; }
        public List<string> Arguments { get; set; }

        public ServerCommand(string line, CultureInfo cultureInfo)
        {
            Arguments = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            Command = Arguments.Count > 0 ? Arguments[0] : "";
            if (Arguments.Count > 0)
                Arguments.RemoveAt(0);

            var verb = Command.ToLower(cultureInfo);
            if ((verb == "mail" || verb == "rcpt" || verb == "auth") && Arguments.Count > 0)
            {
                var second = Arguments[0];
                Arguments.RemoveAt(0);
                // "FROM:<a@b>" carries the address after the colon
                var colon = second.IndexOf(':');
                if (colon > -1 && colon < second.Length - 1)
                {
                    Arguments.Insert(0, second[(colon + 1)..]);
                    second = second[..(colon + 1)];
                }
                Command += "_" + second;
            }
        }
    }
}
