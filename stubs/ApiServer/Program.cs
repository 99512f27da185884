// Stand-in for the PQCvpn service: a small working replacement that keeps its state in memory.
// Sign-in is plain: the passcode is "mailed" as one console line and a file <outbox>/<email>.txt.
// HTTPS with the stand-in PKI (stubs/pki), a client certificate from the stand-in CA required;
// one plain HTTP port serves only GET /ip.
// Options: --https-port, --http-port, --outbox, --token-lifetime (seconds, may be fractional),
// --bytes-limit and --time-limit (the plan's daily limits), --cert-days (signed VPN certificates'
// lifetime, may be fractional).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Server.Kestrel.Https;

var builder = WebApplication.CreateBuilder(args);
var options = builder.Configuration;
var httpsPort = options.GetValue("https-port", 8443);
var httpPort = options.GetValue("http-port", 8080);
var outbox = options["outbox"] ?? Path.Combine(Path.GetTempPath(), "pqcvpn-outbox");
var tokenLifetime = options.GetValue("token-lifetime", 3600.0);
var bytesLimit = options.GetValue("bytes-limit", 1L << 30);
var timeLimit = options.GetValue("time-limit", 86400L);
var certDays = options.GetValue("cert-days", 365.0);

var pki = Path.Combine(AppContext.BaseDirectory, "pki");
var ca = X509Certificate2.CreateFromPemFile(Path.Combine(pki, "ca.crt"), Path.Combine(pki, "ca.key"));
var serverCert = X509Certificate2.CreateFromPemFile(Path.Combine(pki, "server.crt"), Path.Combine(pki, "server.key"));
var regionsJson = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "regions.json"));

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(new HttpsConnectionAdapterOptions
    {
        ServerCertificate = serverCert,
        ClientCertificateMode = ClientCertificateMode.RequireCertificate,
        ClientCertificateValidation = (cert, _, _) =>
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
            chain.ChainPolicy.CustomTrustStore.Add(ca);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            return chain.Build(cert);
        }
    }));
    kestrel.Listen(IPAddress.Loopback, httpPort);
});

var app = builder.Build();
var state = new object();
var registrations = new Dictionary<string, Registration>();
var sessions = new List<Session>();
var reports = new Dictionary<(string User, string ReportId), Report>();

// The plain HTTP port serves only /ip, and /ip is served only there.
app.Use(async (ctx, next) =>
{
    if (ctx.Request.IsHttps == (ctx.Request.Path == "/ip"))
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    await next(ctx);
});

app.MapGet("/ip", (HttpContext ctx) => ctx.Connection.RemoteIpAddress?.ToString() ?? string.Empty);

app.MapGet("/v1/health", () => Json(new { status = "ok" }));

app.MapPost("/v1/register", (JsonElement body) =>
{
    var email = Str(body, "email");
    var name = Str(body, "name");
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(name))
        return Error(400, "email and name are required");

    var id = Guid.NewGuid().ToString();
    var passcode = RandomNumberGenerator.GetInt32(1000000).ToString("D6");
    lock (state) registrations[id] = new Registration(Str(body, "device_hardware_uuid"), passcode);
    Console.WriteLine($"Mail to {email}: your PQCvpn passcode is {passcode}");
    Directory.CreateDirectory(outbox);
    File.WriteAllText(Path.Combine(outbox, email + ".txt"), $"Your PQCvpn passcode is {passcode}\n");
    return Json(new { status = "SUCCESS", id, email });
});

app.MapPost("/v1/verify-passcode", (JsonElement body) =>
{
    var id = Str(body, "id") ?? string.Empty;
    lock (state)
    {
        if (!registrations.TryGetValue(id, out var registration)
            || registration.DeviceUuid != Str(body, "device_hardware_uuid")
            || registration.Passcode != Str(body, "passcode"))
            return Error(401, "Invalid passcode");

        var session = new Session { UserId = id };
        sessions.Add(session);
        return Json(IssueTokens(session));
    }
});

app.MapPost("/v1/oauth/token", (JsonElement body) =>
{
    var refreshToken = Str(body, "refresh_token");
    lock (state)
    {
        var session = sessions.FirstOrDefault(s => s.RefreshToken == refreshToken);
        return session == null ? Error(401, "Invalid refresh token") : Json(IssueTokens(session));
    }
});

app.MapPost("/v1/sign-vpn-csr", (HttpRequest request, JsonElement body) =>
{
    if (UserOf(request) == null)
        return Error(401, "Unauthorized");

    CertificateRequest csr;
    try
    {
        // Loading checks the request's own signature.
        csr = CertificateRequest.LoadSigningRequestPem(Str(body, "csr") ?? string.Empty, HashAlgorithmName.SHA256);
    }
    catch (Exception ex) when (ex is CryptographicException or ArgumentException)
    {
        return Error(400, "Invalid CSR: " + ex.Message);
    }

    var serial = RandomNumberGenerator.GetBytes(16);
    serial[0] &= 0x7F;
    using var signed = csr.Create(ca, DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(certDays), serial);
    return Json(new { status = "SUCCESS", certificate = signed.ExportCertificatePem(), ca_certificate = ca.ExportCertificatePem() });
});

// The region list is written without a Content-Length, so it goes out chunked.
app.MapGet("/v1/vpn/servers", (HttpResponse response) =>
{
    response.ContentType = "application/json";
    return response.WriteAsync(regionsJson);
});

app.MapGet("/v1/usage/limits", (HttpRequest request) => UserOf(request) == null
    ? Error(401, "Unauthorized")
    : Json(new
    {
        data = new
        {
            plan = new { is_premium = false, name = "Free", product_tier = "free" },
            limits = new { daily_bytes_limit = bytesLimit, daily_time_limit_seconds = timeLimit }
        }
    }));

app.MapPost("/v1/usage/report", (HttpRequest request, JsonElement body) =>
{
    var user = UserOf(request);
    if (user == null)
        return Error(401, "Unauthorized");
    var reportId = Str(body, "report_id");
    if (string.IsNullOrEmpty(reportId) || !body.TryGetProperty("session_bytes", out var sessionBytes))
        return Error(400, "report_id and session_bytes are required");

    // Each report restates its session's totals, so the latest one per report_id counts.
    lock (state) reports[(user, reportId)] = new Report(DateTime.UtcNow.Date, Num(sessionBytes, "total_bytes"), Num(sessionBytes, "time_seconds"));
    return Json(new { status = "SUCCESS" });
});

app.MapGet("/v1/usage/current", (HttpRequest request) =>
{
    var user = UserOf(request);
    if (user == null)
        return Error(401, "Unauthorized");

    var today = DateTime.UtcNow.Date;
    long bytesUsed, timeUsed;
    lock (state)
    {
        var todays = reports.Where(r => r.Key.User == user && r.Value.Day == today).Select(r => r.Value).ToList();
        bytesUsed = todays.Sum(r => r.Bytes);
        timeUsed = todays.Sum(r => r.Seconds);
    }
    var bytesExceeded = bytesUsed >= bytesLimit;
    var timeExceeded = timeUsed >= timeLimit;
    return Json(new
    {
        data = new
        {
            usage = new
            {
                bytes_limit = bytesLimit,
                bytes_used = bytesUsed,
                bytes_remaining = Math.Max(0, bytesLimit - bytesUsed),
                time_limit_seconds = timeLimit,
                time_used_seconds = timeUsed,
                time_remaining_seconds = Math.Max(0, timeLimit - timeUsed)
            },
            limit_exceeded = bytesExceeded || timeExceeded,
            exceeded_type = bytesExceeded && timeExceeded ? "both" : bytesExceeded ? "bytes" : timeExceeded ? "time" : "none",
            period_start = today.ToString("o"),
            period_end = today.AddDays(1).ToString("o")
        }
    });
});

app.Run();

object IssueTokens(Session session)
{
    session.AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    session.RefreshToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    session.ExpiresAt = DateTime.UtcNow.AddSeconds(tokenLifetime);
    return new { status = "SUCCESS", access_token = session.AccessToken, refresh_token = session.RefreshToken, expires_in = tokenLifetime };
}

// The user behind a live access token in "Authorization: Bearer <token>", else null.
string? UserOf(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer "))
        return null;
    var token = header["Bearer ".Length..];
    lock (state)
        return sessions.FirstOrDefault(s => s.AccessToken == token && s.ExpiresAt > DateTime.UtcNow)?.UserId;
}

static string? Str(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

static long Num(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.TryGetInt64(out var number) ? number : 0;

// Answers carry a Content-Length.
static IResult Json(object value, int status = 200) =>
    Results.Text(JsonSerializer.Serialize(value), "application/json", null, status);

static IResult Error(int status, string message) => Json(new { error = message }, status);

record Registration(string? DeviceUuid, string Passcode);

record Report(DateTime Day, long Bytes, long Seconds);

class Session
{
    public string UserId { get; init; } = string.Empty;
    public string AccessToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public DateTime ExpiresAt { get; set; }
}
