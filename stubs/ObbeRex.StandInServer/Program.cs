// Stand-in for the company's HTTPS API, its Supabase-style sign-in and photo storage, and the portal.
// It keeps its state in memory and serves all three origins on one loopback HTTPS address; it is
// not the real service.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    /// <summary>The self-signed certificate made at start, for 127.0.0.1 and localhost.</summary>
    public static X509Certificate2 Certificate { get; } = MakeCertificate();

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the server; the address is the <c>--urls</c> setting.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("https://127.0.0.1:5443");
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.ConfigureHttpsDefaults(https => https.ServerCertificate = Certificate));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new State(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (BadHttpRequestException) { await Fail(400, "bad_request", "요청 형식이 올바르지 않습니다.").ExecuteAsync(context); }
            catch (System.Text.Json.JsonException) { await Fail(400, "bad_request", "요청 형식이 올바르지 않습니다.").ExecuteAsync(context); }
            catch (InvalidOperationException) { await Fail(400, "bad_request", "요청 값이 올바르지 않습니다.").ExecuteAsync(context); }
        });
        MapAccount(app, state);
        MapClassroom(app, state);
        MapCommunity(app, state);
        MapAdministration(app, state);
        MapAgent(app, state);
        MapProject(app, state);
        return app;
    }

    // ---- shared helpers for the route files ----

    public static IResult Ok(JsonObject body) => Results.Content(body.ToJsonString(), "application/json; charset=utf-8");

    public static IResult Fail(int status, string code, string message, JsonObject? extra = null)
    {
        var body = new JsonObject { ["error"] = code, ["message"] = message };
        if (extra is not null) foreach (var (key, value) in extra.ToArray()) { extra.Remove(key); body[key] = value; }
        return Results.Content(body.ToJsonString(), "application/json; charset=utf-8", statusCode: status);
    }

    public static IResult Unauthorized() => Fail(401, "unauthorized", "로그인해 주세요.");
    public static IResult Forbidden() => Fail(403, "forbidden", "이 작업을 할 권한이 없습니다.");
    public static IResult NotFound() => Fail(404, "not_found", "찾을 수 없습니다.");

    /// <summary>The request's JSON object body, or an empty object when it has none.</summary>
    public static async Task<JsonObject> Body(HttpContext context)
    {
        using var reader = new StreamReader(context.Request.Body);
        var text = await reader.ReadToEndAsync();
        return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
    }

    /// <summary>The bearer token of the request, or null.</summary>
    public static string? Bearer(HttpContext context)
    {
        var header = context.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
    }

    /// <summary>This server's own origin as the client addressed it (all three origins share it).</summary>
    public static string Origin(HttpContext context) => context.Request.Scheme + "://" + context.Request.Host;

    public static string NewToken() => "abcdat_" + Hex();

    /// <summary>64 random lowercase hex digits.</summary>
    public static string Hex() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    /// <summary>A string member of a JSON object, or "" when it or the object is missing.</summary>
    public static string Text(JsonNode? node, string key) => node?[key]?.GetValue<string>() ?? "";

    /// <summary>A time as the client writes and reads it: UTC with milliseconds.</summary>
    public static string? When(DateTimeOffset? time) => time?.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);

    private static X509Certificate2 MakeCertificate()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=ObbeRex stand-in", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback); names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
    }
}
