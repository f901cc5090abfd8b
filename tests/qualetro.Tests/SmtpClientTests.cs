/*
 * Drives the program's SmtpClient against a one-connection SMTP peer that runs in-process on a
 * loopback port, and checks how SimpleReader reads lines. Start binds a listener to a free port,
 * points the client at that port and starts RunPeerAsync. The peer's task completes with the body
 * it received once the client sends QUIT or closes the connection. Each send test calls
 * LoginAsync, SendAsync and LogoutAsync in that order, then awaits the peer task so the two sides
 * can be compared.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.net;

namespace qualetro.Tests;

public class SmtpClientTests
{
    // A small SMTP peer on 127.0.0.1: refuses RCPT to "nobody@...", answers DATA with dataReply,
    // and returns the message body it received with the dot-stuffing undone.
    private static async Task<string> RunPeerAsync(TcpListener listener, string dataReply)
    {
        using TcpClient peer = await listener.AcceptTcpClientAsync();
        // The listener is stopped right after the single accept, so the peer serves only this one
        // connection.
        listener.Stop();
        var stream = peer.GetStream();
        var reader = new StreamReader(stream);
        // AutoFlush sends each reply at once, so the client is never left waiting on a buffered
        // line; NewLine makes WriteLineAsync end each reply with CRLF, as SMTP requires.
        var writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
        var body = new StringBuilder();
        await writer.WriteLineAsync("220 peer ready");
        string line;
        while ((line = await reader.ReadLineAsync()) != null)
        {
            // The EHLO reply spans two lines: "250-" means more lines follow and "250 " ends the
            // reply, so the client must read both.
            if (line.StartsWith("EHLO"))
                await writer.WriteAsync("250-peer\r\n250 8BITMIME\r\n");
            else if (line.StartsWith("RCPT TO:<nobody@"))
                await writer.WriteLineAsync("550 No such user");
            else if (line == "DATA")
            {
                await writer.WriteLineAsync(dataReply);
                // A reply other than 354, such as 451, means no data phase follows, so the loop
                // goes back to reading commands.
                if (!dataReply.StartsWith("354"))
                    continue;
                // Reads up to the lone "." terminator and removes one leading dot from each line,
                // so a line sent as "...two dots" is stored as "..two dots". This undoes the
                // client's dot-stuffing.
                while ((line = await reader.ReadLineAsync()) != ".")
                    body.Append(line.StartsWith('.') ? line[1..] : line).Append("\r\n");
                await writer.WriteLineAsync("250 Queued");
            }
            else if (line == "QUIT")
            {
                await writer.WriteLineAsync("221 Bye");
                break;
            }
            else
                await writer.WriteLineAsync("250 OK");
        }
        // The result is empty when DATA was never accepted.
        return body.ToString();
    }

    private static (SmtpClient client, Task<string> peer) Start(string dataReply)
    {
        // Port 0 lets the operating system choose a free port, which is then read back from
        // LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new SmtpClient(NullLogger<SmtpClient>.Instance, new ConfigurationBuilder().Build())
        {
            Host = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, LocalHost = "client.test", HonorStartTls = true, Timeout = 10
        };
        // The peer task starts before the client connects, and AcceptTcpClientAsync waits for that
        // connection.
        return (client, RunPeerAsync(listener, dataReply));
    }

    [Fact]
    public async Task SendAsync_DeliversToAcceptedRecipientAndReportsRefusedOne()
    {
        var (client, peer) = Start("354 Go ahead");
        // The lines that begin with "." exercise dot-stuffing, and the last line deliberately has
        // no CRLF.
        string data = "Subject: test\r\n\r\nfirst\r\n.dot line\r\n..two dots\r\nlast";

        await client.LoginAsync(5000);
        var (rejected, accepted) = await client.SendAsync("a@here.test", ["b@there.test", "nobody@there.test"], data);
        await client.LogoutAsync();

        Assert.Equal(["nobody@there.test"], rejected);
        Assert.Equal(["b@there.test"], accepted);
        // The peer ends every line it rebuilds with CRLF, so the unterminated last line of data is
        // expected to arrive terminated.
        Assert.Equal(data + "\r\n", await peer);
    }

    [Fact]
    public async Task SendAsync_TemporaryDataReplyThrowsServerException()
    {
        var (client, peer) = Start("451 Try again later");

        await client.LoginAsync(5000);
        // A 4xx reply to DATA is a temporary failure, and SendAsync is expected to raise it as a
        // ServerException whose message starts with the reply code.
        var e = await Assert.ThrowsAsync<ServerException>(() => client.SendAsync("a@here.test", ["b@there.test"], "x"));
        await client.LogoutAsync();
        // Awaiting the peer lets it finish the QUIT exchange before the test ends.
        await peer;

        Assert.StartsWith("4", e.Message);
    }

    [Fact]
    public void SimpleReader_LeavesBytesAfterTheLineInBaseStream()
    {
        // The {3} says three bytes follow the line. The test checks that ReadLine consumes only up
        // to the CRLF and leaves "abc" unread in BaseStream.
        var reader = new SimpleReader(new MemoryStream(Encoding.UTF8.GetBytes("A1 APPEND INBOX {3}\r\nabc\r\n")));

        Assert.Equal("A1 APPEND INBOX {3}", reader.ReadLine());
        byte[] literal = new byte[3];
        Assert.Equal(3, reader.BaseStream.Read(literal, 0, 3));
        Assert.Equal("abc", Encoding.ASCII.GetString(literal));
    }
}
