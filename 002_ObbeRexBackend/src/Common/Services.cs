/*
 * Sends HTTP requests to the app's service and portal APIs and reads community photos from the
 * image store. CreateRequest checks each relative path against an allow-list, chooses the portal
 * or service origin, applies the administrator-preview limits, and adds the headers, bearer token
 * and JSON body. SendAsync and OpenAgentStreamAsync build their requests through it;
 * ReadCommunityPhotoAsync builds its own. All three link the caller's, session's and preview's
 * cancellation and record the preview revision before sending, then check it afterwards.
 * ReadBoundedAsync caps the size of JSON and photo bodies, and failed JSON calls become
 * ServiceException.
 */
namespace ObbeRex.Backend.Common;

using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Common;

public sealed class ServiceException : Exception
{
    /// <summary>
    /// The matches are copied with ToArray, so later changes to the caller's list are not seen;
    /// null becomes an empty list.
    /// </summary>
    public ServiceException(int status, string code, string message, IReadOnlyList<ContentFilterMatch>? rejected_matches = null) : base(message)
    {
        Status = status; Code = code;
        content_filter_matches = rejected_matches?.ToArray() ?? [];
    }
    public int Status { get; }
    public string Code { get; }
    public IReadOnlyList<ContentFilterMatch> content_filter_matches { get; }
}

public sealed class AppServiceClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri origin, portal_origin;
    private readonly string imageOrigin;
    private readonly UserSession session;
    private readonly AdministratorAccessPreview? access_preview;
    public AppServiceClient(AppConfiguration configuration, UserSession session,
        HttpMessageHandler? handler = null, AdministratorAccessPreview? access_preview = null)
    {
        imageOrigin = configuration.SupabaseOrigin;
        origin = new Uri(configuration.ServiceOrigin + "/");
        portal_origin = new Uri(configuration.PortalOrigin + "/");
        this.session = session; this.access_preview = access_preview;
        // Auto-redirect is off only on the default handler, so a 3xx response is returned as it is
        // and does not lead to a host that was not checked; a handler passed in is used unchanged.
        var effective_handler = handler ?? new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = System.Net.DecompressionMethods.GZip | System.Net.DecompressionMethods.Deflate };
        http = new HttpClient(effective_handler) { Timeout = TimeSpan.FromMinutes(4) };
    }
    /// <summary>
    /// Escapes a value so it stays one path segment, e.g. "a/b" becomes "a%2Fb".
    /// </summary>
    public static string Segment(string value) => Uri.EscapeDataString(value);
    public HttpRequestMessage CreateRequest(string path, HttpMethod method, object? body = null, string? token = null)
    {
        // Compares only the part before '?', so the mentor route may carry a query string and
        // still go to the portal origin.
        bool portal_owned = path.Split('?', StringSplitOptions.None)[0] == "api/native/project/mentor";
        // The v2 routes must match exactly, with no query, so "v2/me?x=1" is rejected, while any
        // path under v3/ is allowed through to the next checks.
        if (path.StartsWith('/') || path.Contains("..") || path.Contains('#') || path.Contains('\\') || !(portal_owned || path.StartsWith("v3/") || path is "v2/me" or "v2/usage" or "v2/agent/stream"))
            throw new ArgumentException("허용되지 않은 API 경로입니다.");
        var client_origin = portal_owned ? portal_origin : origin;
        // The route is the unescaped path without its query, so an encoded dot segment such as
        // "%2E%2E" is caught here and in the preview rules.
        var uri = new Uri(client_origin, path); var route = Uri.UnescapeDataString(path.Split('?', StringSplitOptions.None)[0]);
        // The relative path is resolved against the origin, and the result must still use https on
        // the same host and port.
        if (uri.Scheme != "https" || uri.Host != client_origin.Host || uri.Port != client_origin.Port || route.Contains("..") || route.Contains('\\') || route.Contains('%'))
            throw new ArgumentException("허용되지 않은 API 경로입니다.");
        // Signed-out preview sends no token and allows only public routes; any active preview is
        // also read-only.
        bool preview_only = access_preview is { is_active: true, mode: "signed_out" };
        if (access_preview?.is_active == true)
        {
            if (method != HttpMethod.Get)
                throw new UnauthorizedAccessException("관리자 미리보기에서는 실제 자료를 변경할 수 없습니다. 모든 권한으로 돌아가 주세요.");
            // Matches "v3/admin" and "v3/administration" exactly or followed by a slash, so
            // "v3/administrators" is not blocked by this check.
            if (route.StartsWith("v3/admin/", StringComparison.Ordinal) || route is "v3/admin" or "v3/administration" || route.StartsWith("v3/administration/", StringComparison.Ordinal))
                throw new UnauthorizedAccessException("운영 자료는 모든 권한 화면에서 확인해 주세요.");
            if (preview_only)
            {
                // Besides the three list routes, only a single post whose id parses as a Guid is
                // allowed; "v3/community/posts/{id}/comments" fails the parse and throws.
                if (route is not ("v3/community/posts" or "v3/community/banners" or "v3/billing/catalog")
                    && !(route.StartsWith("v3/community/posts/", StringComparison.Ordinal)
                        && Guid.TryParse(route["v3/community/posts/".Length..], out _)))
                    throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 자료를 조회할 수 없습니다.");
                // 개인 북마크는 비회원에게 보여 주지 않습니다.
                foreach (var pair in uri.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var separator = pair.IndexOf('=');
                    // A '+' is read as a space and the name is unescaped, as in form encoding, so
                    // an encoded "bookmarks_only" is still caught.
                    var name = Uri.UnescapeDataString((separator < 0 ? pair : pair[..separator]).Replace('+', ' '));
                    var value = separator < 0 ? "" : Uri.UnescapeDataString(pair[(separator + 1)..].Replace('+', ' '));
                    // Any value other than "false" (in any case) throws: "bookmarks_only" with no
                    // value or "bookmarks_only=1" is rejected, and "bookmarks_only=FALSE" passes.
                    if (name.Equals("bookmarks_only", StringComparison.OrdinalIgnoreCase) && !value.Equals("false", StringComparison.OrdinalIgnoreCase))
                        throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 북마크를 조회할 수 없습니다.");
                }
            }
        }
        var request = new HttpRequestMessage(method, uri);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        request.Headers.Add("Torroza-Client-Platform", "windows");
        // An explicit token takes priority over session.AccessToken; null or empty means no
        // Authorization header.
        string? bearer = preview_only ? null : token ?? session.AccessToken;
        if (!string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null) request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(body, JsonOptions.Value), Encoding.UTF8, "application/json");
        return request;
    }
    public async Task<JsonNode> SendAsync(string path, HttpMethod? method = null, object? body = null, CancellationToken cancellation = default, string? token = null)
    {
        // Recorded before sending so the values can be compared once the response has been read.
        long generation = session.Generation; long? preview_revision = access_preview?.revision;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, session.Cancellation, access_preview?.cancellation ?? CancellationToken.None);
        using var request = CreateRequest(path, method ?? HttpMethod.Get, body, token);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // The 24,000,000-byte cap applies whatever the status code.
        byte[] data = await ReadBoundedAsync(response.Content, 24_000_000, linked.Token);
        JsonNode? parsed = null;
        // For an error status, a body that is not JSON leaves parsed null, and the code and
        // message fall back to their defaults.
        try { parsed = JsonNode.Parse(data); }
        catch (System.Text.Json.JsonException) { if (response.IsSuccessStatusCode) throw new InvalidDataException("서버 응답 형식이 올바르지 않습니다."); }
        // Runs before the status is handled, so a cancelled call or a changed preview throws
        // before an error or result is returned.
        linked.Token.ThrowIfCancellationRequested(); access_preview?.verify_revision(preview_revision!.Value);
        if (!response.IsSuccessStatusCode)
        {
            var matches = new List<ContentFilterMatch>();
            // Filter matches are read only for a content_filter_rejected error, from at most 128
            // items; entries without a 1–80 character term or with a mode other than "word" or
            // "contains" are skipped.
            if (ServerJson.Text(parsed, "error", "") == "content_filter_rejected" && parsed?["content_filter_matches"] is JsonArray array)
                foreach (var item in array.Take(128))
                    if (item is JsonObject data_item && data_item["term"] is JsonValue term && term.TryGetValue<string>(out var value)
                        && value.Length is > 0 and <= 80
                        && data_item["match_mode"] is JsonValue mode && mode.TryGetValue<string>(out var match_mode)
                        && match_mode is "word" or "contains")
                        matches.Add(new(value, match_mode));
            throw new ServiceException((int)response.StatusCode, ServerJson.Text(parsed, "error", ""),
                ServerJson.Text(parsed, "message", "요청을 완료하지 못했습니다. 다시 시도해 주세요."), matches);
        }
        // The session generation is checked only on the success path.
        session.VerifyGeneration(generation);
        // A body of JSON null parses to null and is reported as empty.
        return parsed ?? throw new InvalidDataException("서버 응답이 비어 있습니다.");
    }
    /// <summary>
    /// Returns the response undisposed, so the caller owns it and must dispose it after reading the
    /// stream.
    /// </summary>
    public async Task<HttpResponseMessage> OpenAgentStreamAsync(object body, CancellationToken cancellation)
    {
        long? preview_revision = access_preview?.revision;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, session.Cancellation, access_preview?.cancellation ?? CancellationToken.None);
        using var request = CreateRequest("v2/agent/stream", HttpMethod.Post, body);
        // Replaces the JSON Accept header that CreateRequest added with the NDJSON type.
        request.Headers.Accept.Clear(); request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/x-ndjson"));
        request.Headers.Add("Torroza-Protocol-Version", "2");
        var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // The response is disposed only when the cancellation or revision check throws; otherwise
        // ownership passes to the caller.
        try { linked.Token.ThrowIfCancellationRequested(); access_preview?.verify_revision(preview_revision!.Value); return response; }
        catch { response.Dispose(); throw; }
    }
    /// <summary>
    /// A declared Content-Length above the limit fails before any read; otherwise bytes are counted
    /// as they arrive. For example, with maximum 10, chunks of 8 and 3 throw on the second, while a
    /// total of exactly 10 is allowed.
    /// </summary>
    public static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken cancellation)
    {
        if (content.Headers.ContentLength > maximum) throw new InvalidDataException("응답이 허용 크기를 초과했습니다.");
        using var output = new MemoryStream();
        using Stream source = await content.ReadAsStreamAsync(cancellation);
        byte[] buffer = new byte[8192];
        while (true)
        {
            int count = await source.ReadAsync(buffer, cancellation);
            if (count == 0) break;
            if (output.Length + count > maximum) throw new InvalidDataException("응답이 허용 크기를 초과했습니다.");
            output.Write(buffer, 0, count);
        }
        return output.ToArray();
    }
    public async Task<byte[]> ReadCommunityPhotoAsync(Uri address, CancellationToken ct)
    {
        // GetLeftPart(Authority) gives scheme, host and any non-default port, which must equal
        // imageOrigin exactly; the path must lie under the signed-object prefix for
        // native-community-images.
        if (address.Scheme != "https" || address.GetLeftPart(UriPartial.Authority) != imageOrigin || address.UserInfo.Length > 0 || !address.AbsolutePath.StartsWith("/storage/v1/object/sign/native-community-images/"))
            throw new InvalidDataException("사진 저장소 주소가 올바르지 않습니다.");
        long? preview_revision = access_preview?.revision;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Cancellation, access_preview?.cancellation ?? CancellationToken.None);
        // Built directly rather than through CreateRequest, so no bearer token or client headers
        // are sent to the image store.
        using var request = new HttpRequestMessage(HttpMethod.Get, address);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        // Unlike SendAsync, the status is checked before the body is read, and the body of a
        // failed response is never read.
        if (!response.IsSuccessStatusCode) throw new InvalidDataException("사진을 가져오지 못했습니다.");
        byte[] data = await ReadBoundedAsync(response.Content, 5_000_000, linked.Token);
        linked.Token.ThrowIfCancellationRequested(); access_preview?.verify_revision(preview_revision!.Value);
        return data;
    }
    /// <summary>
    /// HttpClient was built with its handler and disposes it, including a handler passed to the
    /// constructor.
    /// </summary>
    public void Dispose() => http.Dispose();
}
