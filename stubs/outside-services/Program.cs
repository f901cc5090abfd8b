// Stand-in for outside web services that qualetro talks to and that can't be reached from here; for tests
// and local runs only. Start it with
//   dotnet run --project stubs/outside-services -- --urls http://127.0.0.1:5080
// AbuseIPDB v2 API (point the AbuseIPDB:BaseAddress setting at this address): POST /api/v2/report records a
// report; GET /api/v2/blacklist lists the reported addresses whose confidence score is at least
// confidenceMinimum (default 100); GET /api/v2/check tells about one address. Every call needs a Key header
// (any value). Its own rule for the confidence score: 25 for each report of the address, at most 100.
// OpenAI chat completions API (point the openai EndPoint setting at /v1/chat/completions here): classifies the
// text of the last "user" message by its own rule: "Spam" if it holds one of the words lottery, casino,
// viagra or jackpot (any case), else "Legitimate". It needs an "Authorization: Bearer" header (any key).
// Everything is kept in memory only.
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.Create(args);
var reports = new ConcurrentDictionary<string, List<(DateTime At, string Categories, string Comment)>>();

int Score(string ip) => reports.TryGetValue(ip, out var list) ? Math.Min(100, 25 * list.Count) : 0;
object Errors(string detail, int status) => new { errors = new[] { new { detail, status } } };

app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api/v2") && string.IsNullOrEmpty(context.Request.Headers["Key"]))
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(Errors("Authentication failed. Your API key is missing.", 401));
        return;
    }
    await next();
});

app.MapPost("/api/v2/report", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string ip = form["ip"].ToString();
    if (!IPAddress.TryParse(ip, out _))
        return Results.UnprocessableEntity(Errors("The ip must be a valid IPv4 or IPv6 address.", 422));
    var list = reports.GetOrAdd(ip, _ => []);
    lock (list)
        list.Add((DateTime.UtcNow, form["categories"].ToString(), form["comment"].ToString()));
    return Results.Ok(new { data = new { ipAddress = ip, abuseConfidenceScore = Score(ip) } });
});

app.MapGet("/api/v2/blacklist", (int? confidenceMinimum) => Results.Ok(new
{
    meta = new { generatedAt = DateTime.UtcNow },
    data = reports.Keys.Where(ip => Score(ip) >= (confidenceMinimum ?? 100)).OrderByDescending(Score)
        .Select(ip => new { ipAddress = ip, abuseConfidenceScore = Score(ip), lastReportedAt = reports[ip].Max(r => r.At) })
}));

app.MapGet("/api/v2/check", (string ipAddress) => reports.TryGetValue(ipAddress, out var list)
    ? Results.Ok(new { data = new { ipAddress, abuseConfidenceScore = Score(ipAddress), totalReports = list.Count, lastReportedAt = (DateTime?)list.Max(r => r.At) } })
    : Results.Ok(new { data = new { ipAddress, abuseConfidenceScore = 0, totalReports = 0, lastReportedAt = (DateTime?)null } }));

app.MapPost("/v1/chat/completions", async (HttpRequest request) =>
{
    if (!request.Headers.Authorization.ToString().StartsWith("Bearer "))
        return Results.Json(new { error = new { message = "You didn't provide an API key.", type = "invalid_request_error" } }, statusCode: 401);
    var body = await request.ReadFromJsonAsync<JsonObject>();
    string text = (string?)body?["messages"]?.AsArray().LastOrDefault(m => (string?)m?["role"] == "user")?["content"] ?? "";
    string answer = Regex.IsMatch(text, @"\b(lottery|casino|viagra|jackpot)\b", RegexOptions.IgnoreCase) ? "Spam" : "Legitimate";
    int promptTokens = text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;
    return Results.Ok(new
    {
        id = "chatcmpl-" + Guid.NewGuid().ToString("n"),
        @object = "chat.completion",
        created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
        model = (string?)body?["model"] ?? "",
        choices = new[] { new { index = 0, message = new { role = "assistant", content = answer }, logprobs = (object?)null, finish_reason = "stop" } },
        usage = new { prompt_tokens = promptTokens, completion_tokens = 1, total_tokens = promptTokens + 1 }
    });
});

app.Run();
