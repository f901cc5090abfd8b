using qualetro.mime;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace qualetro.net
{
    /// <summary>
    /// Base client class
    /// </summary>
    public class ClientBase
    {
        /// <summary>
        /// Authentication type to use when connecting to server
        /// </summary>
        public AuthType AuthType { get; set; }

        /// <summary>
        /// Host to connect to. This can be hostname or IP address
        /// </summary>
        public string Host { get; set; } = "localhost";

        /// <summary>
        /// Port to which we connect to
        /// </summary>
        public int Port { get; set; } = 25;

        /// <summary>
        /// Bind to specific ip address
        /// </summary>
        public IPAddress BindAddress { get; set; } = IPAddress.Any;

        /// <summary>
        /// Communication timeout in seconds
        /// </summary>
        public int Timeout { get; set; } = 90;

        /// <summary>
        /// Default encoding to use
        /// </summary>
        public System.Text.Encoding DefaultEncoding { get; set; } = System.Text.Encoding.Default;

        /// <summary>
        /// Authentication info to use when logging in to server
        /// </summary>
        public AuthInfo Auth { get; set; }

        /// <summary>
        /// Use TLS 1.2 when authentication over TLS
        /// </summary>
        public bool Tls12 { get; set; } = true;

        /// <summary>
        /// Use TLS 1.3 when authentication over TLS
        /// </summary>
        public bool Tls13 { get; set; } = true;

        /// <summary>
        /// Client certificates send to server in TLS authentication
        /// </summary>
        public X509Certificate2Collection ClientCertificates { get; set; } = new X509Certificate2Collection();

        /// <summary>
        /// Last received lines
        /// </summary>
        protected List<string> receivedLines = new List<string>();

        /// <summary>
        /// Lines received from sever
        /// </summary>
        public List<string> ReceivedLines { get => receivedLines; set => receivedLines = value; }

        /// <summary>
        /// TcpClient used
        /// </summary>
        protected TcpClient Client { get; set; }

        /// <summary>
        /// Stream, set to encrypted stream when client switches to TLS
        /// </summary>
        protected Stream Stream { get; set; }

        /// <summary>
        /// Simple reader, used to read data in simple mode
        /// </summary>
        public SimpleReader SimpleReader { get; set; }

        /// <summary>
        /// Simple writer, used to write data in simple mode
        /// </summary>
        public SimpleWriter SimpleWriter { get; set; }

        /// <summary>
        /// True if TLS was used at some point
        /// </summary>
        public bool TlsUsed { get; private set; } = false;

        protected ILogger<ClientBase> logger;

        /// <summary>
        /// Constructor 
        /// </summary>
        /// <param name="logger"></param>
        public ClientBase(ILogger<ClientBase> logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Logs in
        /// </summary>
        /// <param name="timeout">Timeout in seconds, if 0 Timeout property is used</param>
        public virtual void Login(int timeout = 0)
        {
        }

        /// <summary>
        /// Logs out
        /// </summary>
        public virtual void Logout()
        {
        }

        /// <summary>
        /// Makes PLAIN auth string
        /// </summary>
        /// <returns></returns>
        protected string MakeAuthPlainString()
        {
            // PLAIN auth payload is an empty authorization identity, NUL, user name, NUL,
            // password, then Base64 of the UTF-8 bytes. For user "a" and password "b" the bytes
            // are 00 61 00 62, which encode to "AGEAYg==".
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("\0" + Auth.UserName + '\0' + Auth.Password));
        }

        private bool CertificateValidationCallback(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            // The certificate is accepted only when the platform reports no chain, name or
            // availability error; any policy error fails the handshake.
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        private async Task AuthenticateAsClientAsync(SslStream stream, string host, SslProtocols protocols)
        {
            // The last argument turns off revocation checking. The certificates in
            // ClientCertificates are offered to the server if it asks for one.
            await stream.AuthenticateAsClientAsync(host, ClientCertificates, protocols, false);
        }

        /// <summary>
        /// Starts TLS
        /// </summary>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public async Task StartTlsAsync()
        {
            // TlsUsed is set before any check, so it stays true even when the method returns early
            // or the handshake throws.
            TlsUsed = true;

            // A trailing dot from a fully qualified name is removed so that the name sent for SNI
            // and checked against the certificate matches, e.g. "mail.example.org." becomes
            // "mail.example.org".
            string host = Host.Trim();
            if (host.EndsWith('.'))
                host = host.Substring(0, host.Length - 1);

            // The async variant returns quietly when there is no socket, while StartTls throws in
            // the same case.
            if (Client == null)
                return;

            Stream = new SslStream(Client.GetStream(), false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
            // If both Tls12 and Tls13 are false, the value stays None, which lets the platform
            // choose the protocol versions.
            SslProtocols protocols = SslProtocols.None;
            if (Tls12)
                protocols |= SslProtocols.Tls12;
            if (Tls13)
                protocols |= SslProtocols.Tls13;
            await AuthenticateAsClientAsync((SslStream)Stream, host, protocols);

            // Reader and writer are rebuilt over the encrypted stream; anything still buffered in
            // the old plain reader is dropped.
            SimpleReader = new SimpleReader(Stream);
            SimpleWriter = new SimpleWriter(Stream) { AutoFlush = true };
            logger.LogInformation("Switched to secure channel");
        }

        /// <summary>
        /// Starts TLS
        /// </summary>
        /// <exception cref="Exception"></exception>
        public void StartTls()
        {
            TlsUsed = true;

            string host = Host.Trim();
            if (host.EndsWith('.'))
                host = host.Substring(0, host.Length - 1);

            if (Client == null)
                throw new Exception("Client socket is null");

            Stream = new SslStream(Client.GetStream(), false, new RemoteCertificateValidationCallback(CertificateValidationCallback));
            SslProtocols protocols = SslProtocols.None;
            if (Tls12)
                protocols |= SslProtocols.Tls12;
            if (Tls13)
                protocols |= SslProtocols.Tls13;
            // The handshake is waited on for a fixed 5000 ms, whatever the Timeout property says.
            // When the wait runs out, the handshake task keeps running in the background.
            bool success = AuthenticateAsClientAsync((SslStream)Stream, host, protocols).Wait(5000);
            if (success)
            {
                SimpleReader = new SimpleReader(Stream);
                SimpleWriter = new SimpleWriter(Stream) { AutoFlush = true };
                logger.LogInformation("Switched to secure channel");
            }
            else
            {
                throw new TimeoutException("Timeout during authentication.");
            }
        }

        /// <summary>
        /// Cancels the currently started connect or communication
        /// </summary>
        public void Cancel()
        {
            // Closing the socket makes any pending blocking read or write on it fail, which is
            // what ends an operation in progress.
            if (Client != null && Client.Connected)
                Disconnect();
        }

        private async Task<string> ReadLineFromStreamAsync()
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            try
            {
                Task<string> task = SimpleReader.ReadLineAsync();
                // Only the first line of a reply is limited by Timeout (seconds converted to
                // milliseconds). On timeout the read task is left pending on the stream.
                if (await Task.WhenAny(task, Task.Delay(1000 * Timeout, cts.Token)) == task)
                {
                    // Cancelling stops the delay task so that its timer does not stay alive for
                    // the rest of the timeout.
                    cts.Cancel();
                    return await task;
                }
                throw new TimeoutException("Timeout when waiting from data");
            }
            finally
            {
                cts.Dispose();
            }
        }

        /// <summary>
        /// Reads one line from stream using SimpleReader
        /// </summary>
        /// <returns></returns>
        protected string ReadLineFromStream()
        {
            // Blocking on .Result wraps a TimeoutException in an AggregateException for callers of
            // the synchronous path.
            return ReadLineFromStreamAsync().Result;
        }

        /// <summary>
        /// Receives one line from server
        /// </summary>
        /// <returns></returns>
        public virtual string ReceiveLine()
        {
            // receivedLines always holds only the current reply, because it is cleared before each
            // read.
            receivedLines.Clear();

            string response = ReadLineFromStream();
            if (response == null)
                throw new Exception("Error receiving data - empty string received");
            else
                receivedLines.Add(response);
            logger.LogInformation(response);

            // Multi-line replies follow the "ddd-text" form and end with a line "ddd text" that
            // has the same code. For example, "250-PIPELINING" continues until "250 OK" arrives,
            // and "250 OK" is returned.
            if (response.Length > 3)
            {
                // read all lines
                if (response.Substring(3, 1) == "-")
                {
                    string line = response.Substring(0, 3) + " ";
                    bool complete = false;
                    do
                    {
                        // Continuation lines are read without the Timeout limit that applied to
                        // the first line.
                        response = SimpleReader?.ReadLine();
                        if (response == null)
                            return null;

                        logger.LogInformation(response);

                        // Lines shorter than four characters never end the reply, and they are
                        // still recorded.
                        if (response != null && response.Length >= 4)
                            complete = response.Substring(0, 4) == line;
                        receivedLines.Add(response);
                    } while (!complete);
                }
            }

            return response;
        }

        /// <summary>
        /// Receives one line from server
        /// </summary>
        /// <returns></returns>
        public virtual async Task<string> ReceiveLineAsync()
        {
            receivedLines.Clear();

            string response = await ReadLineFromStreamAsync();
            if (response == null)
                throw new Exception("Error receiving data - empty string received");
            else
                receivedLines.Add(response);
            logger.LogInformation(response);

            if (response.Length > 3)
            {
                // read all lines
                if (response.Substring(3, 1) == "-")
                {
                    string line = response.Substring(0, 3) + " ";
                    bool complete = false;
                    do
                    {
                        response = SimpleReader.ReadLine();
                        if (response == null)
                            return null;

                        logger.LogInformation(response);

                        if (response != null && response.Length >= 4)
                            complete = response.Substring(0, 4) == line;
                        receivedLines.Add(response);

                    } while (!complete);
                }
            }
            return response;
        }

        /// <summary>
        /// Sends one line to server - adds CRLF at the end
        /// </summary>
        /// <param name="s"></param>
        public virtual void SendLine(string s)
        {
            // Commands are always sent as UTF-8, whatever DefaultEncoding is set to.
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s + "\r\n");
            SimpleWriter.BaseStream.Write(b, 0, b.Length);
            SimpleWriter.Flush();

            logger.LogInformation(s);
        }

        /// <summary>
        /// Sends one line to server - adds CRLF at the end
        /// </summary>
        /// <param name="s"></param>
        public virtual async Task SendLineAsync(string s)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s + "\r\n");
            await WriteBytesAsync(SimpleWriter.BaseStream, b, 0, b.Length);

            logger.LogInformation(s);
        }

        private static async Task WriteBytesAsync(Stream stream, byte[] buffer, int offset, int count)
        {
            await stream.WriteAsync(buffer, offset, count);
            await stream.FlushAsync();
        }

        /// <summary>
        /// Sends message body, doubling dots at line starts and ending it with a single dot line.
        /// This is a convenience function allowing user to just send strings as message.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="defaultEncoding">Default encoding to be used if message is not unicode</param>
        protected void SendMessageBody(string str, System.Text.Encoding defaultEncoding)
        {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            // UTF-8 is used only when the text holds characters that MimeUtils treats as unicode;
            // otherwise the caller's encoding is used.
            if (!MimeUtils.IsUnicode(str))
                enc = defaultEncoding;

            // Dot-stuffing: a line that starts with '.' gets a second dot, so the server does not
            // take it as the end-of-data marker. Only lines after the first are covered, and bare
            // LF lines are not.
            str = str.Replace("\r\n.", "\r\n..");
            // The "\r\n.\r\n" terminator closes the last line and adds the lone-dot line.
            byte[] b = enc.GetBytes(str + "\r\n.\r\n");
            SimpleWriter.BaseStream.Write(b, 0, b.Length);
            SimpleWriter.BaseStream.Flush();
        }

        /// <summary>
        /// Sends message body, converting bare LF line breaks to CRLF, doubling dots at line starts and ending it with a single dot line.
        /// This is a convenience function allowing user to just send strings as message.
        /// </summary>
        /// <param name="str"></param>
        /// <param name="defaultEncoding">Default encoding to be used if message is not unicode</param>
        protected async Task SendMessageBodyAsync(string str, System.Text.Encoding defaultEncoding)
        {
            System.Text.Encoding enc = System.Text.Encoding.UTF8;
            if (!MimeUtils.IsUnicode(str))
                enc = defaultEncoding;

            // CRLF is first swapped for a placeholder so that its LF is not doubled into CRCRLF
            // when bare LF is turned into CRLF. For example, "a\r\nb\nc" becomes "a\r\nb\r\nc".
            // Text that already contains the placeholder would be changed too.
            str = str.Replace("\r\n", "##%%##");
            str = str.Replace("\n", "\r\n");
            str = str.Replace("##%%##", "\r\n");

            str = str.Replace("\r\n.", "\r\n..");
            byte[] b = enc.GetBytes(str);
            await WriteBytesAsync(SimpleWriter.BaseStream, b, 0, b.Length);

            // The terminator is five ASCII bytes, so the message's encoding does not matter here.
            await SimpleWriter.BaseStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes("\r\n.\r\n"), 0, 5);
            await SimpleWriter.BaseStream.FlushAsync();
        }

        /// <summary>
        /// Sends data to server without logging it
        /// </summary>
        /// <param name="s"></param>
        protected void SendLineNoLogging(string s)
        {
            // No CRLF is added here, and DefaultEncoding is used rather than UTF-8.
            byte[] b = DefaultEncoding.GetBytes(s);
            // Timeout is in seconds; a write that times out keeps running after the exception.
            if (!WriteBytesAsync(SimpleWriter.BaseStream, b, 0, b.Length).Wait(1000 * Timeout))
                throw new TimeoutException("Timed out when sending data.");
        }

        private static async Task WriteLineAsync(StreamWriter writer, string str)
        {
            await writer.WriteLineAsync(str);
        }

        /// <summary>
        /// Sends one line to server without logging it - adds CRLF at the end - uses SimpleWriter and not buffered streams
        /// </summary>
        /// <param name="s"></param>
        protected void SendLineNoLoggingSimple(string s)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s + "\r\n");
            SimpleWriter.BaseStream.Write(b, 0, b.Length);
            SimpleWriter.Flush();
        }

        /// <summary>
        /// Sends one line to server without logging it - adds CRLF at the end - uses SimpleWriter and not buffered streams
        /// </summary>
        /// <param name="s"></param>
        protected async Task SendLineNoLoggingSimpleAsync(string s)
        {
            byte[] b = System.Text.Encoding.UTF8.GetBytes(s + "\r\n");
            await SimpleWriter.BaseStream.WriteAsync(b, 0, b.Length);
            await SimpleWriter.FlushAsync();
        }

        /// <summary>
        /// Converts 3 digits of response code to int
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        protected static int GetCode(string s)
        {
            // Throws on replies shorter than three characters or on non-numeric codes.
            return Convert.ToInt32(s.Substring(0, 3));
        }

        /// <summary>
        /// Receives one response line from server and checks response code, throws exception on fail
        /// </summary>
        /// <param name="code"></param>
        public void ReceiveLine(int code)
        {
            string s = ReceiveLine();
            // Only the reply class (first digit) is compared. For example, expecting 250 accepts
            // 220 or 251 but rejects 354.
            if (s == null || GetCode(s) / 100 != code / 100)
            {
                // When a multi-line reply breaks off, the exception carries every line collected
                // so far.
                if (s == null && receivedLines.Count > 0)
                    throw new ServerException(string.Join(' ', receivedLines));
                else
                    throw new ServerException(s);
            }
        }

        /// <summary>
        /// Receives one response line from server and checks response code, throws exception on fail
        /// </summary>
        /// <param name="code"></param>
        public async Task ReceiveLineAsync(int code)
        {
            string s = await ReceiveLineAsync();
            if (s == null || GetCode(s) / 100 != code / 100)
            {
                if (s == null && receivedLines.Count > 0)
                    throw new ServerException(string.Join(' ', receivedLines));
                else
                    throw new ServerException(s);
            }
        }

        /// <summary>
        /// Receives one response line from server and checks if first character of response matches character given
        /// </summary>
        /// <param name="ch"></param>
        protected void ReceiveLine(char ch)
        {
            string s = ReceiveLine();

            // An empty or null reply passes without error.
            if (string.IsNullOrEmpty(s))
                return;

            if (s[0] != ch)
                throw new ServerException(s);
        }

        /// <summary>
        /// Connects to server
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds, 0 means no timeout</param>
        public void Connect(int timeout = 0)
        {
            if (timeout == 0)
                ConnectWithoutTimeout();
            else
                ConnectWithTimeout(timeout);
        }

        /// <summary>
        /// Connects to server
        /// </summary>
        /// <param name="timeout">Timeout in milliseconds, 0 means no timeout</param>
        public async Task ConnectAsync(int timeout = 0)
        {
            if (timeout == 0)
                await ConnectWithoutTimeoutAsync();
            else
                await ConnectWithTimeoutAsync(timeout);
        }

        private static async Task ConnectClientAsync(TcpClient client, IPAddress ipAddress, int port, int timeout)
        {
            CancellationTokenSource cts = new CancellationTokenSource();
            try
            {
                var connectTask = client.ConnectAsync(ipAddress, port);
                if (await Task.WhenAny(connectTask, Task.Delay(timeout, cts.Token)) == connectTask)
                {
                    cts.Cancel();
                    return;
                }
                throw new TimeoutException("Timed out when establishing connection.");
            }
            finally
            {
                cts.Dispose();
            }
        }

        private void ConnectWithoutTimeout()
        {
            (Client, IPAddress ipAddress) = GetClientAndHostAddressAsync().Result;

            Client.Connect(ipAddress, Port);
            Stream = Client.GetStream();
            SimpleWriter = new SimpleWriter(Stream);
            SimpleReader = new SimpleReader(Stream);
        }

        private async Task ConnectWithoutTimeoutAsync()
        {
            (Client, IPAddress ipAddress) = await GetClientAndHostAddressAsync();
            await Client.ConnectAsync(ipAddress, Port);
            Stream = Client.GetStream();
            SimpleWriter = new SimpleWriter(Stream);
            SimpleReader = new SimpleReader(Stream);
        }

        private void ConnectWithTimeout(int timeout)
        {
            (Client, IPAddress ipAddress) = GetClientAndHostAddressAsync().Result;

            // .Wait() wraps a timeout in an AggregateException. After a timeout the connect
            // attempt is not cancelled.
            ConnectClientAsync(Client, ipAddress, Port, timeout).Wait();
            Stream = Client.GetStream();
            SimpleWriter = new SimpleWriter(Stream);
            SimpleReader = new SimpleReader(Stream);
        }

        private async Task<(TcpClient, IPAddress)> GetClientAndHostAddressAsync()
        {
            TcpClient client;
            // The trailing dot of a DNS answer (MX "mail.example.org.") is dropped, as for SNI: the
            // system resolver does not find "localhost." in /etc/hosts.
            var iPAddresses = await Dns.GetHostAddressesAsync(Host.Trim().TrimEnd('.'));
            if (iPAddresses.Length == 0)
                throw new Exception("No addresses found for the host.");

            IPAddress ipAddress;
            // With no bind address the first resolved address is used, whatever its family.
            if (BindAddress == null)
            {
                client = new TcpClient();
                ipAddress = iPAddresses[0];
            }
            else
            {
                // The socket family follows BindAddress. Any other family, including IPv6Any, is
                // taken as IPv6, and the target must have an address of the same family.
                if (BindAddress.AddressFamily == AddressFamily.InterNetwork)
                {
                    client = new TcpClient(AddressFamily.InterNetwork);
                    ipAddress = iPAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
                    if (ipAddress == null)
                        throw new Exception("No IPv4 address found for the host.");
                }
                else
                {
                    client = new TcpClient(AddressFamily.InterNetworkV6);
                    ipAddress = iPAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetworkV6);
                    if (ipAddress == null)
                        throw new Exception("No IPv6 address found for the host.");                }

                // Port 0 lets the system choose the local port. The default IPAddress.Any leaves
                // binding to the connect call.
                if (BindAddress != IPAddress.Any)
                    client.Client.Bind(new IPEndPoint(BindAddress, 0));
            }
            return (client, ipAddress);
        }

        private async Task ConnectWithTimeoutAsync(int timeout)
        {
            (Client, IPAddress ipAddress) = await GetClientAndHostAddressAsync();

            await ConnectClientAsync(Client, ipAddress, Port, timeout);
            Stream = Client.GetStream();
            SimpleWriter = new SimpleWriter(Stream);
            SimpleReader = new SimpleReader(Stream);
        }

        /// <summary>
        /// Disconnects from server
        /// </summary>
        public void Disconnect()
        {
            // Writer and reader are closed before the stream and the socket they sit on; calling
            // Disconnect twice relies on Close tolerating repeats.
            if (SimpleWriter != null)
                SimpleWriter.Close();
            if (SimpleReader != null)
                SimpleReader.Close();
            if (Stream != null)
                Stream.Close();
            if (Client != null)
                Client.Close();
        }
    }
}
