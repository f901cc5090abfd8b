/*
 * Starts the program with default data and checks, end to end, that it creates its database and
 * log files, answers HTTP without a server error, greets and closes an SMTP session, and stops
 * with exit code 0.
 */
using qualetro.data;
using qualetro.services;

namespace qualetro.Tests;

public class StartTests
{
    [Fact]
    public void ProgramCreatesItsDataServesHttpAndGreetsOnSmtpThenStopsCleanly()
    {
        using var host = new ProgramHost();
        using (var http = new HttpClient())
        {
            var answer = http.GetAsync($"http://127.0.0.1:{host.Http}/Index").Result;
            Assert.True((int)answer.StatusCode < 500, answer.StatusCode.ToString());
        }
        using (var smtp = new LineClient(host.Smtp))
        {
            Assert.StartsWith("220 ", smtp.ReadLine());
            Assert.StartsWith("221", smtp.Ask("QUIT"));
        }
        Assert.True(File.Exists(Path.Combine(host.Folder, "data", "qualetro.dat")));
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(host.Folder, "logs"), "qualetro-*.log"));
        Assert.Equal(0, host.Stop());
    }
}
