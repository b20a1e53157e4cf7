/*
 * Wraps administration endpoints of the app service for reading operational data and performing
 * admin actions on members, reports and the content filter. Reading needs a signed-in account with
 * CanReadAdministration, while every write method calls RequireAdministrator first. Most writes
 * confirm success by checking a flag in the JSON response and throw InvalidDataException when it
 * is absent. Write requests that take a request id pass it in from the caller.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Administration;

public sealed class AdministrationService(AppServiceClient api, UserSession session)
{
    public async Task<JsonNode> ReadAsync(string section, string search, string state, DateOnly start, DateOnly end, CancellationToken ct)
    {
        session.RequireSignIn();
        // A null account counts as no permission, because the comparison is against true.
        if (session.Account?.CanReadAdministration != true) throw new UnauthorizedAccessException("운영 조회 권한이 없습니다.");
        // Maps the section name to an endpoint. Search and state are URI-escaped, statistics dates
        // go out as yyyy-MM-dd, and members always asks for page 1.
        var path = section switch
        {
            "statistics" => $"v3/admin/operations/statistics?start_date={start:yyyy-MM-dd}&end_date={end:yyyy-MM-dd}",
            "members" => "v3/admin/operations/members?search=" + Uri.EscapeDataString(search) + "&page=1",
            "classes" => "v3/admin/operations/classes",
            "filter" => "v3/admin/content-filter",
            "reports" => "v3/admin/community/reports?state=" + Uri.EscapeDataString(state),
            _ => throw new ArgumentException("운영 조회 종류가 올바르지 않습니다.")
        };
        return await api.SendAsync(path, null, null, ct);
    }

    public async Task ApproveOperatorAsync(Guid userId, CancellationToken ct)
    { session.RequireAdministrator(); if (!ServerJson.Flag(await api.SendAsync($"v3/admin/operations/members/{userId}/approve", HttpMethod.Post, new RequestMarker(), ct), "saved")) throw new InvalidDataException("운영자 승인을 확인하지 못했습니다."); }

    public async Task GrantMembershipAsync(Guid userId, DateTimeOffset start, DateTimeOffset end, string reason, Guid requestId, CancellationToken ct)
    {
        session.RequireAdministrator();
        // The end must be strictly after the start; equal instants are rejected.
        if (end <= start || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("지급 기간과 사유를 입력해 주세요.");
        // The reason is trimmed before sending, and the server must answer with the "saved" flag.
        if (!ServerJson.Flag(await api.SendAsync($"v3/admin/operations/members/{userId}/membership-grants", HttpMethod.Post, new { starts_at = start, ends_at = end, reason = reason.Trim(), request_id = requestId }, ct), "saved")) throw new InvalidDataException("기간권 지급을 확인하지 못했습니다.");
    }

    public async Task ResolveReportAsync(Guid reportId, string action, CancellationToken ct)
    {
        session.RequireAdministrator();
        // Only the three listed actions are sent, as "action_taken".
        if (action is not ("reviewed" or "dismissed" or "hidden")) throw new ArgumentException("신고 처리 종류를 확인해 주세요.");
        if (!ServerJson.Flag(await api.SendAsync($"v3/admin/community/reports/{reportId}", HttpMethod.Put, new { action_taken = action }, ct), "resolved")) throw new InvalidDataException("신고 처리 결과를 확인하지 못했습니다.");
    }

    public async Task SaveFilterAsync(JsonNode term, CancellationToken ct)
    {
        session.RequireAdministrator();
        if (string.IsNullOrWhiteSpace(ServerJson.Text(term, "term"))) throw new ArgumentException("금칙어를 입력해 주세요.");
        // Edits a deep copy so the caller's node keeps its "initial" field; AsObject throws if the
        // term is not a JSON object.
        var payload = term.DeepClone().AsObject();
        payload.Remove("initial");
        if (!ServerJson.Flag(await api.SendAsync("v3/admin/content-filter", HttpMethod.Put, payload, ct), "saved")) throw new InvalidDataException("금칙어 저장을 확인하지 못했습니다.");
    }

    public async Task RestrictMemberAsync(Guid userId, string kind, int days, string reason, Guid requestId, CancellationToken ct)
    {
        session.RequireAdministrator();
        // The kind becomes a URL path segment, so only the two listed endpoints can be reached;
        // days must be between 1 and 365.
        if (kind is not ("restrictions" or "access-restrictions") || days is < 1 or > 365 || string.IsNullOrWhiteSpace(reason)) throw new ArgumentException("제한 종류·기간·사유를 확인해 주세요.");
        // Unlike the other writes, this method does not look for a success flag in the response.
        await api.SendAsync($"v3/admin/operations/members/{userId}/{kind}", HttpMethod.Post, new { days, reason, request_id = requestId }, ct);
    }

    /// <summary>
    /// Issues a DELETE with no body, and the response is not read.
    /// </summary>
    public async Task RevokeGrantAsync(Guid userId, Guid grantId, CancellationToken ct) { session.RequireAdministrator(); await api.SendAsync($"v3/admin/operations/members/{userId}/membership-grants/{grantId}", HttpMethod.Delete, null, ct); }
}
