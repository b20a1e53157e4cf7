/*
 * Wraps the v3 class endpoints for listing, joining by code, creating, reading one class section,
 * deciding admissions and closing. Every call first requires a signed-in session. Creating,
 * admission decisions and closing also check the account's CanCreateClasses flag locally, and
 * week-pass approval additionally requires an administrator. Inputs are checked before any
 * request, so bad codes, blank names or inverted time ranges never reach the server. Join and
 * admission responses must refer to the expected class.
 */
namespace ObbeRex.Backend.Classroom;

using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

/// <summary>SOLVALIX_v1 수업 서비스와 교사 수업 생성 화면의 v3 사용 범위를 따른다.</summary>
public sealed class ClassroomService(
    AppServiceClient api, UserSession session)
{
    public async Task<JsonNode?> ReadClassesAsync(CancellationToken ct)
    {
        session.RequireSignIn();
        return await api.SendAsync("v3/classes", cancellation: ct);
    }

    /// <summary>6자리 수업 코드로 개인 수업 신청을 만든다. 승인은 교사 경로에서 수행한다.</summary>
    public async Task JoinAsync(string code, CancellationToken ct)
    {
        session.RequireSignIn();
        // Compatibility normalisation maps full-width digits to ASCII before the check; for
        // example, "１２３４５６" becomes "123456". Upper-casing leaves digits unchanged.
        code = code.Normalize(NormalizationForm.FormKC).Trim()
            .ToUpperInvariant();
        // After trimming, exactly six ASCII digits are required, so "12345" or "12 345" throws.
        if (code.Length != 6 || !code.All(char.IsAsciiDigit))
        {
            throw new ArgumentException("숫자 6자리 수업 코드를 입력해 주세요.");
        }
        JsonNode? node = await api.SendAsync(
            "v3/classes/join", HttpMethod.Post, new { code }, ct);
        // A response without a parseable class id counts as a failed join, even when the request
        // itself did not throw.
        if (!Guid.TryParse(node.Text("class_id"), out _))
        {
            throw new InvalidDataException("수업 신청을 확인하지 못했습니다.");
        }
    }

    public async Task CreateAsync(
        string name, string institution, DateTimeOffset start,
        DateTimeOffset end, Guid requestId, CancellationToken ct)
    {
        session.RequireSignIn();
        // This is a local gate only. A null account fails it as well as one without
        // CanCreateClasses.
        if (session.Account?.CanCreateClasses != true)
        {
            throw new UnauthorizedAccessException(
                "교사와 admin만 수업을 만들 수 있습니다.");
        }
        // An end equal to the start is rejected as well as one before it. Name and institution are
        // sent trimmed.
        if (string.IsNullOrWhiteSpace(name)
            || string.IsNullOrWhiteSpace(institution) || end <= start)
        {
            throw new ArgumentException("수업명·기관명·시작과 종료 시간을 확인해 주세요.");
        }
        await api.SendAsync("v3/classes", HttpMethod.Post, new
        {
            name = name.Trim(), institution = institution.Trim(),
            starts_at = start, ends_at = end, request_id = requestId,
        }, ct);
    }


    public async Task<JsonNode?> ReadClassDetailsAsync(
        Guid classId, string section, CancellationToken ct)
    {
        session.RequireSignIn();
        // The section is placed directly into the URL path, so only these three names are allowed.
        if (section is not ("roster" or "admissions" or "closure"))
        {
            throw new ArgumentException("수업 조회 종류가 올바르지 않습니다.");
        }
        return await api.SendAsync(
            $"v3/classes/{classId}/{section}", cancellation: ct);
    }

    public async Task DecideAdmissionAsync(
        Guid classId, Guid memberId, int revision, bool approve,
        bool weekPass, Guid requestId, CancellationToken ct)
    {
        session.RequireSignIn();
        if (session.Account?.CanCreateClasses != true)
        {
            throw new UnauthorizedAccessException(
                "담당 교사와 admin만 변경할 수 있습니다.");
        }
        // A negative revision is rejected, and so is a week pass combined with removal, because
        // the week-pass route only approves.
        if (revision < 0 || (!approve && weekPass))
        {
            throw new ArgumentException("신청 버전을 확인해 주세요.");
        }
        if (weekPass)
        {
            session.RequireAdministrator();
        }
        // Week-pass approval uses a separate administrator route with POST and carries the request
        // id. Plain decisions use PUT on the class route and carry an action instead.
        string path = weekPass
            ? $"v3/admin/operations/classes/{classId}/admissions/{memberId}/approve-with-week-pass"
            : $"v3/classes/{classId}/admissions/{memberId}";
        JsonObject body = new() { ["revision"] = revision };
        if (weekPass)
        {
            body["request_id"] = requestId.ToString();
        }
        else
        {
            // For example, approve=false with weekPass=false sends {"revision": n, "action":
            // "remove"}.
            body["action"] = approve ? "approve" : "remove";
        }
        JsonNode? node = await api.SendAsync(path,
            weekPass ? HttpMethod.Post : HttpMethod.Put, body, ct);
        // The server must echo this class id. The comparison is an exact string match against
        // Guid.ToString(), which is the lowercase hyphenated form.
        if (node.Text("class_id") != classId.ToString())
        {
            throw new InvalidDataException("신청 처리 결과가 현재 수업과 다릅니다.");
        }
    }

    /// <summary>서버 라벨이 확인을 요구하므로 마감은 교사의 별도 확인 뒤에만 보낸다.</summary>
    public async Task CloseAsync(
        Guid classId, bool confirmed, CancellationToken ct)
    {
        session.RequireSignIn();
        if (session.Account?.CanCreateClasses != true)
        {
            throw new UnauthorizedAccessException("담당 교사와 admin만 마감할 수 있습니다.");
        }
        // Without explicit confirmation from the caller, nothing is sent.
        if (!confirmed) throw new InvalidOperationException("마감 확인이 필요합니다.");
        await api.SendAsync($"v3/classes/{classId}/close",
            HttpMethod.Post, new { confirmed = true }, ct);
    }
}
