/*
 * Passes a message through a SpamAssassin daemon using the spamc protocol and reads back the
 * verdict. IsSpam normalizes the text and skips oversized messages. It then sends a PROCESS
 * request over a raw IPv4 TCP socket, replaces the caller's message with the daemon's rewritten
 * copy, and parses the X-Spam-Status header for the yes/no verdict and the score. Each outcome is
 * counted in the SpamAssassin spam-statistics item according to the configured spam action.
 * CheckServerAsync is a separate PING probe that returns the daemon's first reply line.
 */
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using qualetro.data;
using qualetro.utils;

namespace qualetro.services
{
    public class SpamAssassin : ISpamAssassin
    {
        private ILogger<ISpamAssassin> _logger;
        private ISpamAssassinSettings _saSettings;
        /// <summary>
        /// The statistics entry is taken once from the server stats under the SpamAssassin key, and
        /// every count made in IsSpam goes to it.
        /// </summary>
        private readonly SpamStatsItem spamStatsItem;

        public SpamAssassin(ILogger<ISpamAssassin> logger, ISpamAssassinSettings saSettings, IServerStats serverStats)
        {
            _logger = logger;
            _saSettings = saSettings;
            spamStatsItem = serverStats.SpamStats["SpamAssassin"];
        }

        /// <summary>
        /// Checks if a message is spam and returns the score if found
        /// </summary>
        public bool IsSpam(ref string data, out string score)
        {
            score = string.Empty; // it might not return anything to score, so make sure there is a value!

            // When the check is disabled, data is returned untouched and score stays empty.
            if (_saSettings.Enable == false)
            {
                _logger.LogDebug("Spamassassin is not enabled");
                return false;
            }

            string saHost = _saSettings.Server;
            int saPort = _saSettings.Port;

            // The text is normalized before the size check, so the caller's data changes through
            // ref even when the message is then skipped.
            data = StringUtils.NormalizeText(data);

            // Don't bother Spamassassin with anything that exceeds the max size setting (if specified)
            if (_saSettings.MaxSize > 0 && data.Length > _saSettings.MaxSize * 1024)
            {
                // MaxSize is in kilobytes and is compared with the character count. With MaxSize
                // 512 the limit is 524288 characters, so a 600000-character message is skipped,
                // counted as an error and reported as not spam.
                score = $"skipped because > {_saSettings.MaxSize}k";
                _logger.LogInformation("Message is too big for SpamAssassin (>{size}k)", _saSettings.MaxSize);
                // Waits on the asynchronous counter because IsSpam itself is synchronous. The
                // later counter calls do the same.
                spamStatsItem.IncrementErrorAsync().Wait();
                return (false);
            }

            bool isSpam = false;
            // From here on the score is "?" until a parsable X-Spam-Status header replaces it.
            score = "?";

            _logger.LogInformation("Communicating with SpamAssassin at {server}:{port}", saHost, saPort);
            // The socket is a stream socket for IPv4 only. A failed connect throws straight to the
            // caller before the try block is entered.
            Socket saSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            saSocket.Connect(saHost, saPort);

            try
            {
                // The message is encoded up front so the Content-length header carries the UTF-8
                // byte count. With non-ASCII text, the byte count and the character count differ.
                byte[] inputMaterial = Encoding.UTF8.GetBytes(data);
                NetworkStream networkStream = new NetworkStream(saSocket);
                // UTF8Encoding(false) suppresses the byte-order mark, which would otherwise put
                // extra bytes on the wire ahead of the request line.
                using (var writer = new StreamWriter(networkStream, new UTF8Encoding(false)))
                using (var reader = new StreamReader(networkStream, Encoding.UTF8))
                {
                    // The spamc request is a command line, a Content-length header and a blank
                    // line, followed by the body.
                    writer.Write("PROCESS SPAMC/1.2\r\n");
                    writer.Write(string.Format("Content-length: {0}", inputMaterial.Length) + "\r\n\r\n");
                    // The header text must leave the writer's buffer before the body is written
                    // straight to the stream, or the body would reach the daemon first.
                    writer.Flush();
                    networkStream.Write(inputMaterial, 0, inputMaterial.Length);

                    // ReadLine returns null if the daemon closes without replying; that is an
                    // error too.
                    string status = reader.ReadLine(); // check for OK/NO
                    // Any status line without EX_OK is counted as an error and thrown, and the
                    // finally block still closes the socket.
                    if (status == null || status.Contains("EX_OK") == false)
                    {
                        spamStatsItem.IncrementErrorAsync().Wait();
                        throw new Exception("Error talking to SpamAssassin: " + status);
                    }

                    // read one to the emptyness
                    while (!string.IsNullOrEmpty(reader.ReadLine()))
                    {

                    }

                    // The response headers have already been skipped up to the blank line. What
                    // remains is the processed message, read until the daemon closes the
                    // connection.
                    StringBuilder result = new();
                    string? line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        result.AppendLine(line);
                    }

                    // The caller's data is replaced by the daemon's copy, which carries the header
                    // parsed below.
                    data = StringUtils.NormalizeText(result.ToString());
                }
            }
            finally
            {
                saSocket.Close();
            }


            // Upper-casing makes the header search case-insensitive, and the index found is then
            // used on the original text.
            int pos = data.ToUpper().IndexOf("X-SPAM-STATUS");
            if (pos > -1)
            {
                // The header value ends at the next CRLF; if none follows, no verdict or score is
                // taken.
                int end = data.IndexOf("\r\n", pos);
                if (end > pos)
                {
                    // For example, 'X-Spam-Status: Yes, score=7.2 required=5.0' splits into
                    // 'X-Spam-Status:', 'Yes,', 'score=7.2' and 'required=5.0'. Element 1 holds
                    // the verdict and element 2 becomes the score, here 'score=7.2'.
                    string[] ss = data.Substring(pos, end - pos).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    // With fewer than three tokens, isSpam stays false, the score stays "?" and
                    // nothing is counted.
                    if (ss.Length > 2)
                    {
                        isSpam = ss[1].Contains("YES", StringComparison.CurrentCultureIgnoreCase);
                        if (isSpam)
                        {
                            // Spam is counted by the configured action: as rejected, as
                            // quarantined, or as passed for any other action.
                            if (_saSettings.SpamAction == SpamAction.Reject)
                            {
                                spamStatsItem.IncrementRejectedAsync().Wait();
                            }
                            else if (_saSettings.SpamAction == SpamAction.Quarantine)
                            {
                                spamStatsItem.IncrementQuarantinedAsync().Wait();
                            }
                            else
                            {
                                spamStatsItem.IncrementPassedAsync().Wait();
                            }
                        }
                        else
                        {
                            // A message that is not spam is counted as passed.
                            spamStatsItem.IncrementPassedAsync().Wait();
                        }
                        score = ss[2];
                    }
                }
            }


            // False here can mean either a clean message or no parsable header. The score is "?"
            // only in the unparsed case.
            return isSpam;
        }

        /// <summary>
        /// Determines if the specified server is running and setup as a SpamAssassin Daemon.
        /// </summary>
        public async Task<string> CheckServerAsync(string server, int port)
        {
            // Only socket errors are logged as errors and rethrown here. The no-reply exception
            // and other failures pass up without this error log.
            try
            {
                using TcpClient client = new TcpClient(server, port);
                using NetworkStream networkStream = client.GetStream();
                using StreamReader reader = new StreamReader(networkStream);
                using StreamWriter writer = new StreamWriter(networkStream);

                // PING needs only the request line and a blank line, with no body or length
                // header.
                await writer.WriteAsync("PING SPAMC/1.5\r\n\r\n");
                await writer.FlushAsync();

                // The first reply line is returned as it is, and callers interpret it.
                string? resp = await reader.ReadLineAsync();
                // A null line means the stream ended without any reply line.
                if (resp == null)
                {
                    string status = "Connection was made, but the serer did not respond properly on PING command.";
                    _logger.LogInformation("Status {status}", status);
                    throw new Exception(status);
                }

                return resp;
            }
            catch (SocketException ex)
            {
                _logger.LogError("Error: {status}", ex.Message);
                throw;
            }
        }
    }
}
