using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using qualetro.data;

namespace qualetro.Tests;

/// <summary>
/// Runs the built program as the README does, in a temp folder: its database is made first by DbManager with the
/// bindings on free ports of 127.0.0.1 and DNS on this machine, then `setup` may change it before the program starts.
/// </summary>
public sealed class ProgramHost : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "qualetro-run-" + Guid.NewGuid().ToString("n"));
    public int Http { get; } = FreePort();
    public int Smtp { get; } = FreePort();
    public int Pop { get; } = FreePort();
    public int Imap { get; } = FreePort();
    public string ConnString => "Data Source=" + Path.Combine(Folder, "data", "qualetro.dat");
    private Process process;
    private readonly ProcessStartInfo start;

    public ProgramHost(Action<SqliteConnection>? setup = null, params string[] settings)
    {
        Directory.CreateDirectory(Folder);
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DbConn"] = ConnString,
            // Absolute, not by changing the working directory, which tests running in parallel share.
            ["Storage:Data"] = Path.Combine(Folder, "data") + "/",
        }).Build();
        var db = new DbManager(NullLogger<DbManager>.Instance, config);
        db.CreateOrUpdateDatabaseAsync().Wait();
        db.InsertDefaultsAsync().Wait();
        Sql($"UPDATE Bindings SET IPAddress='127.0.0.1', Port=CASE ServiceType WHEN 'smtp' THEN {Smtp} WHEN 'pop3' THEN {Pop} ELSE {Imap} END; UPDATE Options SET DnsServers='{TestDns.Address}'");
        if (setup != null)
        {
            using var conn = new SqliteConnection(ConnString);
            conn.Open();
            setup(conn);
        }
        SqliteConnection.ClearAllPools();

        start = new ProcessStartInfo("dotnet", Path.Combine(ProgramFolder, "qualetro.dll"))
        {
            WorkingDirectory = Folder,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.Environment["Kestrel__Endpoints__Http__Url"] = $"http://127.0.0.1:{Http}";
        foreach (var setting in settings)
        {
            var parts = setting.Split('=', 2);
            start.Environment[parts[0].Replace(":", "__")] = parts[1];
        }
        Start();
    }

    /// <summary>Starts the program, again after Stop on the same folder, database and ports.</summary>
    public void Start()
    {
        process = Process.Start(start)!;
        process.OutputDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        process.ErrorDataReceived += (_, e) => { lock (Output) Output.Add(e.Data ?? ""); };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitForPort(Smtp);
        WaitForPort(Http);
    }

    public List<string> Output { get; } = new();

    /// <summary>The web project's build output, beside this test project's in the same configuration.</summary>
    public static string ProgramFolder
    {
        get
        {
            var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/'));
            var root = testBin;
            while (!Directory.Exists(Path.Combine(root.FullName, "007_qualetro"))) root = root.Parent!;
            return Path.Combine(root.FullName, "007_qualetro", "src", "qualetro", "bin", testBin.Parent!.Name, testBin.Name);
        }
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void WaitForPort(int port)
    {
        var until = DateTime.Now.AddSeconds(60);
        while (true)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return;
            }
            catch (SocketException) when (DateTime.Now < until && !process.HasExited)
            {
                Thread.Sleep(200);
            }
            catch (SocketException)
            {
                throw new Exception($"port {port} never opened:\n" + string.Join("\n", Output));
            }
        }
    }

    /// <summary>The program's settings as its own classes read them, over the database that a setup gets.</summary>
    public static IConfiguration Config(SqliteConnection conn) => new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["ConnectionStrings:DbConn"] = "Data Source=" + conn.DataSource,
        ["Storage:Data"] = Path.GetDirectoryName(conn.DataSource) + "/",
    }).Build();

    /// <summary>The program's own account list over that database, with the given domain added to the default group.</summary>
    public static DbAccountList Accounts(IConfiguration config, string domain)
    {
        var accountOptionsHandler = new AccountOptionsHandler(config, NullLogger<AccountOptionsHandler>.Instance);
        var accountList = new DbAccountList(config, NullLogger<DbAccountList>.Instance,
            new Helpers(NullLogger<IHelpers>.Instance, config, new Options(NullLogger<Options>.Instance, config), accountOptionsHandler),
            accountOptionsHandler, new LoginsLogHandler(config, NullLogger<LoginsLogHandler>.Instance));
        accountList.AddDomainNameAsync("_default", domain).Wait();
        return accountList;
    }

    /// <summary>
    /// Sends one message over SMTP, after AUTH PLAIN when a password is given, and returns the reply to its text
    /// (dot-stuffed here); the reply to QUIT comes once the message is stored or queued.
    /// </summary>
    public string SendMail(string from, string to, string message, string? password = null)
    {
        using var smtp = new LineClient(Smtp);
        smtp.ReadLine();
        smtp.Send("EHLO mx.remote.test");
        smtp.ReadUntil("250 ");
        if (password != null)
            Assert.StartsWith("235", smtp.Ask("AUTH PLAIN " + Convert.ToBase64String(Encoding.UTF8.GetBytes($"\0{from}\0{password}"))));
        Assert.StartsWith("250", smtp.Ask($"MAIL FROM:<{from}>"));
        Assert.StartsWith("250", smtp.Ask($"RCPT TO:<{to}>"));
        Assert.StartsWith("354", smtp.Ask("DATA"));
        string reply = smtp.Ask(message.TrimEnd('\r', '\n').Replace("\r\n.", "\r\n..") + "\r\n.");
        Assert.StartsWith("221", smtp.Ask("QUIT"));
        return reply;
    }

    public void Sql(string sql)
    {
        using var conn = new SqliteConnection(ConnString);
        conn.Open();
        using var cmd = new SqliteCommand(sql, conn);
        cmd.ExecuteNonQuery();
    }

    /// <summary>Stops the program as a service manager does (SIGTERM) and gives its exit code.</summary>
    public int Stop()
    {
        if (!process.HasExited)
        {
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            if (!process.WaitForExit(30000)) process.Kill(true);
        }
        process.WaitForExit();
        return process.ExitCode;
    }

    public void Dispose()
    {
        Stop();
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>A mail client's end of one connection: sends a line, reads lines.</summary>
public sealed class LineClient : IDisposable
{
    private readonly TcpClient client;
    public Stream Stream { get; private set; }
    private StreamReader reader;

    public LineClient(int port)
    {
        client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
        Stream = client.GetStream();
        reader = new StreamReader(Stream);
    }

    /// <summary>Continues the session over TLS (after STARTTLS, or at once for implicit TLS), trusting any certificate.</summary>
    public void StartTls()
    {
        var ssl = new System.Net.Security.SslStream(client.GetStream(), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient("localhost");
        Stream = ssl;
        reader = new StreamReader(Stream);
    }

    public string ReadLine() => reader.ReadLine() ?? throw new IOException("connection closed");

    /// <summary>Reads lines up to and including the first one that starts with `last`.</summary>
    public List<string> ReadUntil(string last)
    {
        var lines = new List<string>();
        do lines.Add(ReadLine()); while (!lines[^1].StartsWith(last));
        return lines;
    }

    public void Send(string line)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(line + "\r\n");
        Stream.Write(bytes);
        Stream.Flush();
    }

    public string Ask(string line)
    {
        Send(line);
        return ReadLine();
    }

    public void Dispose() => client.Dispose();
}
