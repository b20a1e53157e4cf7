/*
 * Signs a user in by trading email and password at the hosted auth service for a short-lived
 * token, exchanging that at the app API for an account token, and committing it through
 * EstablishAsync, which registers the device session before writing the credential store and the
 * in-memory session. The browser flow opens the portal with a random state and a loopback callback
 * URL, then accepts connections on a loopback TCP listener until one carries the matching state
 * and a well-formed token or error. That token is checked with v2/me and committed through the
 * same EstablishAsync. RestoreAsync reloads a stored token, SignOutAsync clears both stores, and a
 * session generation lets a waiting browser sign-in give up if the session changed meanwhile.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Common;
using ObbeRex.Common;

namespace ObbeRex.Backend.Account.Login;

/// <summary>Supabase 인증과 ObbeRex 계정 연결 및 세션 저장을 담당한다.</summary>
public sealed class AccountAuthentication(
    AppConfiguration config, UserSession session, AppServiceClient api,
    ICredentialStore credentials, HttpMessageHandler? auth_handler = null) : IDisposable
{
    /// <summary>자동 redirect으로 인증 요청이 변조되지 않도록 redirect을 끈다. 응답 무한 대기를 막기 위해 timeout을 짧게 둔다.</summary>
    private readonly HttpClient auth = new(auth_handler ?? new HttpClientHandler
    {
        AllowAutoRedirect = false
    })
    { Timeout = TimeSpan.FromSeconds(35) };

    /// <summary>
    /// The auth-service token from the password grant is used only as the bearer for
    /// v3/auth/session; the account token in that response is the one that gets stored.
    /// </summary>
    public async Task SignInAsync(
        string email, string password, bool consent, bool age, CancellationToken cancellation)
    {
        // Only an '@' and a non-empty password are checked here, so an address like "a@" passes.
        if (!email.Contains('@') || string.IsNullOrEmpty(password))
            throw new ArgumentException("이메일과 비밀번호를 입력해 주세요.");
        // The email is trimmed but the password is sent as given, so spaces around it count.
        var grant = await SendToAuthAsync("token?grant_type=password", HttpMethod.Post,
            new { email = email.Trim(), password }, cancellation);
        var authToken = ServerJson.RequiredText(grant, "access_token");
        // Consent fields are sent only when both flags are true; otherwise the body is an empty
        // object rather than a set of false values.
        var request = consent && age ? new JsonObject
        {
            ["accept_terms"] = true, ["accept_privacy"] = true, ["confirm_age"] = true,
            ["document_version"] = "app-2026-10-08", ["request_id"] = Guid.NewGuid().ToString(), ["source"] = "windows"
        } : new JsonObject();
        // The auth-service token is passed explicitly, so this call does not depend on any token
        // already held by the session.
        var account = await api.SendAsync("v3/auth/session", HttpMethod.Post, request, cancellation, authToken);
        await EstablishAsync(ServerJson.RequiredText(account, "access_token"), account["account"]!, cancellation);
    }

    /// <summary>서버가 확인한 계정과 토큰을 기기 접속 등록 뒤 자격 증명 저장소와 메모리에 함께 적용한다.</summary>
    public async Task EstablishAsync(
        string token, JsonNode account, CancellationToken cancellation)
    {
        // Deserialisation must give a non-null account whose identifier parses as a Guid, and both
        // are checked before any network call, so a malformed account never triggers device
        // registration.
        var verified = account.Deserialize<Account>(JsonOptions.Value) ??
            throw new InvalidDataException("계정을 확인하지 못했습니다.");
        if (!Guid.TryParse(verified.AccountId, out _))
            throw new InvalidDataException("계정 식별자가 올바르지 않습니다.");
        // Registration uses the new token, and nothing is stored unless the response reports
        // registered as true.
        var registration = await api.SendAsync(
            "v3/auth/app-session", HttpMethod.Post, null, cancellation, token);
        if (!ServerJson.Flag(registration, "registered"))
            throw new InvalidDataException("기기 접속을 등록하지 못했습니다.");
        // Storage happens only after registration succeeds; the credential store is written first,
        // then memory is updated.
        credentials.Write(token);
        session.Replace(verified, token);
    }

    /// <summary>저장소에서 세션을 다시 불러오며 권한이 없는 토큰만 폐기한다.</summary>
    public async Task RestoreAsync(CancellationToken cancellation)
    {
        // With no stored token the method returns and leaves the current session untouched.
        var saved = credentials.Read();
        if (string.IsNullOrEmpty(saved)) return;
        try
        {
            var account = await api.SendAsync(
                "v2/me", null, null, cancellation, saved);
            // A null account throws InvalidDataException, which is not caught, so the stored token
            // is kept; the same holds for network failures and statuses other than 401 or 403.
            session.Replace(account.Deserialize<Account>(JsonOptions.Value) ??
                throw new InvalidDataException(), saved);
        }
        catch (ServiceException ex) when (ex.Status is 401 or 403)
        {
            // Only a rejected token is removed, both from the store and from memory.
            credentials.Delete();
            session.Replace(null, null);
        }
    }

    /// <summary>로컬 토큰을 삭제하기 전에 서버 로그아웃을 보고한다.</summary>
    public async Task SignOutAsync(CancellationToken cancellation)
    {
        // The server is contacted only when a token is held in memory; with none, only the local
        // clearing runs.
        if (session.AccessToken is not null)
            try
            {
                var response = await api.SendAsync("v3/auth/logout", HttpMethod.Post, null, cancellation);
                // A response without revoked set to true throws before the local delete, so the
                // token stays stored and in memory.
                if (!ServerJson.Flag(response, "revoked"))
                    throw new InvalidDataException("로그아웃을 확인하지 못했습니다.");
            }
            catch (ServiceException ex) when (ex.Status is 401 or 403)
            {
                // 이미 만료되거나 폐기된 토큰은 계속 삭제를 진행한다.
            }
        // Reached after a confirmed revoke, a 401 or 403, or when no token was held.
        credentials.Delete();
        session.Replace(null, null);
    }

    /// <summary>
    /// The response body is ignored; a non-success status arrives as the ServiceException thrown by
    /// SendToAuthAsync.
    /// </summary>
    public async Task SendPasswordRecoveryAsync(string email, CancellationToken cancellation)
    {
        if (!email.Contains('@')) throw new ArgumentException("이메일 형식을 확인해 주세요.");
        await SendToAuthAsync("recover", HttpMethod.Post, new { email = email.Trim() }, cancellation);
    }

    /// <summary>Supabase Auth 호출에 응답 크기 상한을 적용한다.</summary>
    private async Task<JsonNode> SendToAuthAsync(
        string path, HttpMethod method, object payload, CancellationToken cancellation)
    {
        // The path is appended as is, so it may carry its own query string, as the password grant
        // does.
        using var request = new HttpRequestMessage(method, config.SupabaseOrigin + "/auth/v1/" + path);
        request.Headers.Add("apikey", config.SupabasePublicKey);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        // Every request gets a JSON body serialised with the shared options, even one with few
        // fields.
        request.Content = new StringContent(
            JsonSerializer.Serialize(payload, JsonOptions.Value), Encoding.UTF8, "application/json");
        using var response = await auth.SendAsync(request, cancellation);
        // The body is read with a 100,000 limit before the status is examined, so error bodies are
        // bounded too.
        var body = await AppServiceClient.ReadBoundedAsync(response.Content, 100_000, cancellation);
        // On failure the server text is dropped; only the numeric status is kept, with a fixed
        // message.
        if (!response.IsSuccessStatusCode)
            throw new ServiceException((int)response.StatusCode, "auth_failed",
                "이메일·비밀번호 또는 이메일 인증 상태를 확인해 주세요.");
        // A body holding the JSON literal null becomes an empty object, so callers never receive
        // null.
        return JsonNode.Parse(body) ?? new JsonObject();
    }

    /// <summary>
    /// The client was built over its handler with default ownership, so disposing it also disposes
    /// the handler, including an injected one.
    /// </summary>
    public void Dispose() => auth.Dispose();
}

/// <summary>기본 브라우저 로그인 완료를 제한 시간이 있는 loopback listener로 받는다.</summary>
public sealed class PortalBrowserSignIn(
    AppConfiguration config, AppServiceClient api, AccountAuthentication authentication,
    UserSession session, Action<Uri>? browser_open_url = null)
{
    /// <summary>
    /// Zero means idle and one means running; it is set by the compare-exchange at the start and
    /// reset in the finally block.
    /// </summary>
    private int browser_login_is_running;

    /// <summary>서버가 발급한 계정 토큰은 기존 v2/me 검증을 통과한 뒤에만 저장한다.</summary>
    public async Task SignInAsync(CancellationToken cancellation, string? provider_id = null)
    {
        // Null selects the portal's general chooser; any id other than the two listed is refused
        // before the running flag is touched.
        if (provider_id is not (null or "google" or "kakao"))
            throw new ArgumentException("지원하는 로그인 방법을 선택해 주세요.");
        // A second concurrent call fails here without changing the flag, so the first sign-in
        // keeps running.
        if (Interlocked.CompareExchange(ref browser_login_is_running, 1, 0) != 0)
            throw new InvalidOperationException("브라우저 로그인이 진행 중이에요. 먼저 열린 인증을 완료하거나 취소해 주세요.");
        // 로그인 대기 중 세션이 바뀌면 새 로그인을 적용하지 않도록 현재 세대를 기록한다.
        long original_account_generation = session.Generation;
        // The accept loop and every request inside it end when the caller cancels, the session
        // cancels, or five minutes pass.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation, session.Cancellation);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // 임의 localhost 프로세스의 완료 요청을 막기 위해 예측 불가능한 state를 브라우저 URL에 넣는다.
        string state = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        // Port zero lets the operating system choose a free loopback port, read back once the
        // listener has started.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        try
        {
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            string callback = $"http://127.0.0.1:{port}/callback";
            // The state is 64 hex characters from 32 random bytes, and the callback is escaped so
            // it survives as one query value.
            string query = "state=" + state + "&callback=" +
                Uri.EscapeDataString(callback);
            // 소셜 버튼은 기존 native launcher로 바로 시작하고, 일반 이메일 로그인은 기존 사용자 선택 화면으로 들어간다.
            Uri open_url = new(config.PortalOrigin + (provider_id is null
                ? "/extension/connect?" + query
                : "/auth/native?provider=" + provider_id + "&" + query));
            if (browser_open_url != null) browser_open_url(open_url);
            else Process.Start(new ProcessStartInfo(open_url.AbsoluteUri) { UseShellExecute = true });
            // Connections are served one at a time; a rejected one gets a failure page and the
            // loop keeps waiting, so only an accepted callback, cancellation or an exception ends
            // it.
            while (true)
            {
                // 일반 사용자나 이전 창의 실수 요청으로 전체 로그인을 poison하지 않도록 유효한 복귀만 받을 때까지 기다린다.
                using var connection = await listener.AcceptTcpClientAsync(timeout.Token);
                using var stream = connection.GetStream();
                // leaveOpen keeps the stream usable for writing the response page after headers
                // are read.
                using var reader = new StreamReader(stream, Encoding.ASCII,
                    detectEncodingFromByteOrderMarks: false, bufferSize: 1024, leaveOpen: true);
                string? request = await ReadHeaderLineAsync(reader, timeout.Token);
                // A closed connection with no data is dropped without any response.
                if (request is null || request.Length > 16_000) continue;
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                int header_size = 0;
                while (true)
                {
                    string? header = await ReadHeaderLineAsync(reader, timeout.Token);
                    // An empty line ends the header block, and so does end of stream.
                    if (string.IsNullOrEmpty(header)) break;
                    header_size += header.Length;
                    // Passing the total header limit throws out of the loop and ends the whole
                    // sign-in, not just this connection.
                    if (header_size > 16_000) throw new InvalidDataException("로그인 복귀 헤더가 너무 큽니다.");
                    int separator = header.IndexOf(':');
                    // Lines without a colon, or starting with one, are ignored, and a repeated
                    // header name keeps its last value.
                    if (separator > 0) headers[header[..separator]] = header[(separator + 1)..].Trim();
                }
                // Host 검증으로 네트워크상 인접한 프로세스의 브라우저 기반 DNS rebinding 완료 요청을 거부한다.
                string[] parts = request.Split(' ');
                bool valid_request = parts.Length == 3 && parts[0] == "GET" &&
                    parts[1].StartsWith("/callback?", StringComparison.Ordinal) &&
                    headers.GetValueOrDefault("Host") == $"127.0.0.1:{port}";
                Uri? uri = valid_request ? new(callback + parts[1]["/callback".Length..]) : null;
                // An invalid request or a malformed or duplicated query yields no values, so the
                // state check below fails.
                Dictionary<string, string> query_values = uri is null ? [] : ParseCallback(uri);
                string returned_state = query_values.GetValueOrDefault("state", "");
                string token = query_values.GetValueOrDefault("token", "");
                string error = query_values.GetValueOrDefault("error", "");
                // state는 고정 시간 비교로 확인한다.
                bool callback_parameters_are_valid = valid_request &&
                    returned_state.Length == state.Length &&
                    CryptographicOperations.FixedTimeEquals(
                        Encoding.ASCII.GetBytes(state), Encoding.ASCII.GetBytes(returned_state));
                // Exactly one shape is accepted: a token of "abcdat_" plus 64 hex characters (7 +
                // 64 = 71) with no error, or no token with a non-empty error.
                bool accepted_callback = callback_parameters_are_valid &&
                    ((token.StartsWith("abcdat_", StringComparison.Ordinal) && token.Length == 71 &&
                        token[7..].All(char.IsAsciiHexDigit) && error.Length == 0) ||
                        (token.Length == 0 && error.Length > 0));
                if (!accepted_callback)
                {
                    // 받아들이지 않은 요청에는 개인화되지 않은 안내 화면을 보여 주고 계속 기다린다.
                    await browser_login_result_send_to_browser(stream, false,
                        "로그인 연결을 확인하지 못했어요", "앱에서 로그인을 다시 시작해 주세요.");
                    continue;
                }
                try
                {
                    // The generation is checked before acting on the callback and again after the
                    // v2/me round trip, so a session change in either window stops this sign-in.
                    session.VerifyGeneration(original_account_generation);
                    // Only "provider_unavailable" gets its own message; the error text itself is
                    // never shown.
                    if (error.Length > 0)
                        throw new InvalidOperationException(error == "provider_unavailable"
                            ? "선택한 소셜 로그인을 시작하지 못했어요. 잠시 후 다시 시도해 주세요."
                            : "브라우저에서 로그인이 완료되지 않았어요. 앱에서 다시 시작해 주세요.");
                    // The token is first checked with v2/me; EstablishAsync then registers the
                    // device and stores the token.
                    var account = await api.SendAsync("v2/me", null, null, timeout.Token, token);
                    session.VerifyGeneration(original_account_generation);
                    await authentication.EstablishAsync(token, account, timeout.Token);
                }
                catch
                {
                    // Any failure after acceptance shows a failure page and is rethrown, ending
                    // the sign-in instead of waiting for another callback.
                    await browser_login_result_send_to_browser(stream, false,
                        "로그인을 완료하지 못했어요", "앱에 표시된 안내를 확인한 뒤 다시 시도해 주세요.");
                    throw;
                }
                // The success page is sent only after the session has been stored.
                await browser_login_result_send_to_browser(stream, true,
                    "로그인이 완료됐어요", "ObbeRex 앱에서 계속 이용할 수 있어요.");
                return;
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException &&
            !cancellation.IsCancellationRequested && session.Generation == original_account_generation)
        {
            // The filter turns cancellation into a timeout only when the caller did not cancel and
            // the generation is unchanged, which leaves the five-minute timer; other cancellations
            // propagate as they are.
            throw new TimeoutException("브라우저 로그인 대기 시간이 지났어요. 앱에서 다시 시작해 주세요.");
        }
        finally
        {
            // Runs on every outcome, freeing the port and allowing a new browser sign-in.
            listener.Stop();
            Interlocked.Exchange(ref browser_login_is_running, 0);
        }
    }

    // 로컬 동적 HTML에는 nonce가 없는 inline script/style을 허용하지 않는 엄격한 CSP를 붙인다.
    private static async Task browser_login_result_send_to_browser(
        NetworkStream browser_stream, bool succeeded, string result_title, string result_description)
    {
        // Both texts are HTML-encoded before being placed in the page.
        string title = WebUtility.HtmlEncode(result_title);
        string description = WebUtility.HtmlEncode(result_description);
        // A fresh 18-byte nonce per response appears in both the CSP header and the style and
        // script tags, so only those inline blocks are allowed.
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(18));
        // Only the success page closes itself, after 900 milliseconds.
        string auto_close_script = succeeded
            ? "window.setTimeout(function(){window.close();},900);"
            : "";
        string icon_path_value = succeeded
            ? "M15 24l6 6 12-13"
            : "M24 13v14M24 34h.01";
        string icon_color = succeeded ? "#245dec" : "#b23b3b";
        // The page script replaces the address bar path with "/callback", dropping the query that
        // carried the state and token.
        string response_document =
            $$"""
            <!doctype html><html lang="ko"><head><meta charset="utf-8"><meta name="viewport" content="width=device-width,initial-scale=1">
            <meta name="referrer" content="no-referrer"><title>ObbeRex · {{title}}</title>
            <style nonce="{{nonce}}">
            *{box-sizing:border-box}body{margin:0;min-height:100vh;display:grid;place-items:center;padding:24px;background:#f6f8fc;color:#172033;font:16px/1.6 "Segoe UI","Malgun Gothic",sans-serif}
            main{width:100%;max-width:480px;text-align:center;background:white;border:1px solid #e4e8f0;border-radius:24px;padding:40px 28px;box-shadow:0 16px 48px #20305a0a}
            svg{width:48px;height:48px;color:{{icon_color}}}h1{font-size:24px;line-height:1.4;margin:20px 0 12px}p{margin:0 0 24px;color:#637087}button{font:inherit;font-weight:600;color:white;background:#245dec;border:0;border-radius:12px;min-height:44px;padding:10px 26px;cursor:pointer}button:focus-visible{outline:3px solid #9bbaff;outline-offset:3px}.hint{font-size:13px;margin:20px 0 0}
            </style></head><body><main><svg viewBox="0 0 48 48" fill="none" aria-hidden="true"><circle cx="24" cy="24" r="21" stroke="currentColor" stroke-width="2.5"/><path d="{{icon_path_value}}" stroke="currentColor" stroke-width="3" stroke-linecap="round" stroke-linejoin="round"/></svg>
            <h1>{{title}}</h1><p>{{description}}</p><button type="button" id="close-window">이 창 닫기</button>
            <p class="hint">창이 자동으로 닫히지 않으면 이 탭이나 창을 직접 닫아 주세요.</p></main>
            <script nonce="{{nonce}}">try{window.history.replaceState(null,"","/callback");}catch{}
            document.getElementById("close-window").addEventListener("click",function(){window.close();});{{auto_close_script}}</script></body></html>
            """;
        // Content-Length uses the UTF-8 byte count, not the character count, because the Korean
        // text takes several bytes per character.
        byte[] response_body = Encoding.UTF8.GetBytes(response_document);
        // The status is 200 on success and 400 otherwise, and Connection: close marks this as the
        // only response on the connection.
        byte[] headers = Encoding.ASCII.GetBytes(
            $"HTTP/1.1 {(succeeded ? "200 OK" : "400 Bad Request")}\r\n" +
            "Content-Type: text/html; charset=utf-8\r\n" +
            "Cache-Control: no-store\r\n" +
            "Referrer-Policy: no-referrer\r\n" +
            "X-Content-Type-Options: nosniff\r\n" +
            "Content-Security-Policy: default-src 'none'; script-src 'nonce-" + nonce + "'; style-src 'nonce-" + nonce + "'; base-uri 'none'; frame-ancestors 'none'; form-action 'none'\r\n" +
            $"Content-Length: {response_body.Length}\r\n" +
            "Connection: close\r\n\r\n");
        // 브라우저가 응답을 읽지 않거나 연결을 끊는 것이 검증된 로그인 세션 설정을 되돌리지 않게 짧은 응답 시한을 둔다.
        using var response_deadline = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        // Write errors and the two-second deadline are swallowed, so the caller continues or
        // rethrows as if the page had been delivered.
        try
        {
            await browser_stream.WriteAsync(headers, response_deadline.Token);
            await browser_stream.WriteAsync(response_body, response_deadline.Token);
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException)
        {
            return;
        }
    }

    /// <summary>HTTP request line이나 header가 과도하게 길어도 호스트 메모리를 계속 늘리지 않는다.</summary>
    private static async Task<string?> ReadHeaderLineAsync(StreamReader reader, CancellationToken ct)
    {
        // Reading one character at a time means at most 16,000 characters are ever buffered for a
        // line.
        var line = new StringBuilder();
        var one = new char[1];
        while (await reader.ReadAsync(one.AsMemory(), ct) > 0)
        {
            // A line ends at LF, and a trailing CR is trimmed, so both CRLF and bare LF endings
            // work.
            if (one[0] == '\n') return line.ToString().TrimEnd('\r');
            line.Append(one[0]);
            if (line.Length > 16_000) throw new InvalidDataException("로그인 복귀 헤더가 너무 큽니다.");
        }
        // End of stream with nothing read gives null; a partial last line is returned as it is.
        return line.Length == 0 ? null : line.ToString();
    }

    /// <summary>중복되거나 percent-decoding으로 새로 생긴 구분자로 키를 덮지 않게 파싱한다.</summary>
    private static Dictionary<string, string> ParseCallback(Uri uri)
    {
        // Keys are compared ordinally, so "State" and "state" are different keys.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        // Splitting on raw '&' happens before decoding, so an encoded "%26" stays inside its
        // value.
        foreach (string part in uri.Query.TrimStart('?').Split('&'))
        {
            int separator = part.IndexOf('=');
            // A part with no '=' or an empty key discards the whole query, and so does a trailing
            // '&'.
            if (separator <= 0) return [];
            string key = Uri.UnescapeDataString(part[..separator]);
            string value = Uri.UnescapeDataString(part[(separator + 1)..]);
            // A repeated key, such as "state=a&state=b", also discards everything rather than
            // keeping either value.
            if (!result.TryAdd(key, value)) return [];
        }
        return result;
    }
}
