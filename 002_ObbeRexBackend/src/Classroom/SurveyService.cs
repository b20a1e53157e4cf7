/*
 * Reads, starts and submits class surveys through the v3 survey routes. StartAsync first reads the
 * current survey and sends its title, questions and comment prompt back unchanged, so the start
 * request uses the server's own wording. It refuses if that read shows the caller cannot manage
 * the survey. SubmitAsync checks ratings against the expected question count and folds the
 * per-section and final comments into one text field.
 */
namespace ObbeRex.Backend.Classroom;

using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;

/// <summary>수업 설문 시작·응답·결과 조회의 SOLVALIX_v1 v3 경로를 이 서비스에만 위임한다.</summary>
public sealed class SurveyService(
    AppServiceClient api, UserSession session)
{
    public async Task<JsonNode?> ReadAsync(
        Guid classId, bool results, CancellationToken ct)
    {
        session.RequireSignIn();
        // Passing results=true reads the "/results" sub-route instead of the survey itself.
        return await api.SendAsync(
            $"v3/classes/{classId}/survey" + (results ? "/results" : ""),
            cancellation: ct);
    }

    public async Task<JsonNode?> ReadPendingAsync(CancellationToken ct)
    {
        session.RequireSignIn();
        return await api.SendAsync("v3/classes/surveys/pending", cancellation: ct);
    }

    /// <summary>서버의 정본 문항으로 시작해 수업 완료 설문 트리거를 저장한다.</summary>
    public async Task StartAsync(Guid classId, CancellationToken ct)
    {
        session.RequireSignIn();
        JsonNode? current = await ReadAsync(classId, false, ct);
        // Permission comes from the server's can_manage flag, not from the local account role.
        if (!current.Flag("can_manage"))
        {
            throw new UnauthorizedAccessException(
                "담당 교사와 admin만 설문을 시작할 수 있습니다.");
        }
        // Each question item must be a JSON string, because GetValue<string> throws on any other
        // kind.
        await api.SendAsync($"v3/classes/{classId}/survey/start",
            HttpMethod.Post, new
            {
                title = current.Text("title"),
                questions = current.Items("questions")
                    .Select(x => x.GetValue<string>()).ToArray(),
                comment_prompt = current.Text("comment_prompt"),
            }, ct);
    }

    /// <summary>1~5 값은 서버 정본과 같은 수에 있어야 하며 빈 주관식은 보내지 않는다.</summary>
    public async Task SubmitAsync(
        Guid classId, int questionCount, int[] ratings,
        IEnumerable<KeyValuePair<string, string>> sectionComments,
        string finalComment, CancellationToken ct)
    {
        session.RequireSignIn();
        // At least one question is needed, and every question needs a rating from 1 to 5; for
        // example, a count of 3 with ratings [5, 0, 4] throws.
        if (ratings.Length != questionCount || ratings.Length == 0
            || ratings.Any(x => x is < 1 or > 5))
        {
            throw new ArgumentException("모든 문항에서 1~5 중 하나를 선택해 주세요.");
        }
        // Blank section comments are dropped. The rest become "[key]\nvalue" blocks joined by
        // blank lines, with the final comment last. For example, section "A" with "ok" plus the
        // final comment "thanks" gives "[A]\nok\n\nthanks".
        List<string> comments = sectionComments
            .Where(x => !string.IsNullOrWhiteSpace(x.Value))
            .Select(x => "[" + x.Key + "]\n" + x.Value.Trim()).ToList();
        if (!string.IsNullOrWhiteSpace(finalComment)) comments.Add(finalComment.Trim());
        string combined = string.Join("\n\n", comments);
        // When every comment was blank, the comment field is sent as null rather than an empty
        // string.
        JsonNode? node = await api.SendAsync(
            $"v3/classes/{classId}/survey/submit", HttpMethod.Post,
            new { ratings, comment = combined.Length == 0 ? null : combined }, ct);
        if (!node.Flag("submitted"))
        {
            throw new InvalidDataException("설문 제출을 확인하지 못했습니다.");
        }
    }
}
