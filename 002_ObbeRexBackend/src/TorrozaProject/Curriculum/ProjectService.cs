/*
 * Wraps the project HTTP endpoints for a signed-in user and keeps a per-account local store of
 * unsent worksheet answers. OpenAsync loads one project's server snapshot. It records the session
 * generation and preview revision it was opened under, and lays locally stored pending drafts over
 * the snapshot. SaveDraft, UploadAsync and ResolveConflict then change the draft map and write the
 * whole map back to ScopedStorage. An upload sends pending drafts with their base revisions and
 * mutation ids. The server's receipt either advances a draft's base revision or reports a conflict
 * for ResolveConflict to settle. Most methods refuse when an administrator preview is active or
 * its revision has moved since opening. Results that arrive after another project was opened are
 * discarded.
 */
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeRex.Backend.TorrozaProject.Curriculum;

public sealed class ProjectService
{
    private readonly AppServiceClient api;
    private readonly UserSession session;
    private readonly ScopedStorage storage;
    /// <summary>
    /// Keyed by question id; an entry with Pending true has not yet been acknowledged by the server
    /// and overrides the snapshot's answer.
    /// </summary>
    private readonly Dictionary<string, WorksheetDraft> drafts = new();
    /// <summary>
    /// Captured before each await and compared afterwards, so a response for a project that was
    /// since replaced or cleared is dropped.
    /// </summary>
    private string? activeProject;
    /// <summary>
    /// Both use -1 as "nothing opened"; opened_preview_revision becomes 0 when the service has no
    /// preview object.
    /// </summary>
    private long generation = -1, opened_preview_revision = -1;
    /// <summary>
    /// Stays true after the preview ends, so write methods remain blocked until the project is
    /// reopened outside preview.
    /// </summary>
    private bool opened_in_preview;
    private JsonNode? snapshot;
    private readonly ObbeRex.Common.AdministratorAccessPreview? access_preview;

    /// <summary>
    /// In a non-member preview the getter returns null, and the methods below read through it, so
    /// they also see no project data; the setter bypasses that check.
    /// </summary>
    public JsonNode? Snapshot { get => access_preview is { is_active: true, can_view_own_data: false } ? null : snapshot; private set => snapshot = value; }
    public ProjectService(AppServiceClient api, UserSession session, ScopedStorage storage, ObbeRex.Common.AdministratorAccessPreview? access_preview = null)
    { this.api = api; this.session = session; this.storage = storage; this.access_preview = access_preview; }
    public async Task<JsonNode> ListAsync(CancellationToken ct)
    { if (access_preview is { is_active: true, can_view_own_data: false }) throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 프로젝트를 읽지 않습니다."); session.RequireSignIn(); return await api.SendAsync("v3/project/projects", cancellation: ct); }

    public async Task<JsonNode> CreateAsync(string name, Guid requestId, CancellationToken ct)
    {
        // Unlike the read methods, this rejects any active preview, including ones allowed to view
        // own data.
        if (access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 프로젝트를 만들지 않습니다. 모든 권한으로 돌아가 주세요.");
        session.RequireSignIn();
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("프로젝트 이름을 입력해 주세요.");
        return await api.SendAsync("v3/project/projects", HttpMethod.Post, new { name = name.Trim(), client_request_id = requestId }, ct);
    }
    /// <summary>
    /// State is reset before the request, so Snapshot stays null until every check passes. After
    /// the await, the captured generation, the active project and the preview revision are
    /// rechecked, then the response's project id is compared with the requested one. Only stored
    /// drafts still marked Pending are merged; stored entries marked not pending are ignored, so
    /// server content shows for them.
    /// </summary>
    public async Task OpenAsync(string id, CancellationToken ct)
    { if (access_preview is { is_active: true, can_view_own_data: false }) throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 답안을 읽지 않습니다."); session.RequireSignIn(); activeProject = id; generation = session.Generation; opened_preview_revision = access_preview?.revision ?? 0; opened_in_preview = access_preview?.is_active == true; Snapshot = null; drafts.Clear(); var expected = generation; var response = await api.SendAsync($"v3/project/projects/{AppServiceClient.Segment(id)}", cancellation: ct); session.VerifyGeneration(expected); if (activeProject != id || access_preview is not null && access_preview.revision != opened_preview_revision) throw new OperationCanceledException(); if (ServerJson.Text(response["project"], "id") != id) throw new InvalidDataException("다른 프로젝트 응답입니다."); var local = storage.Read<Dictionary<string, WorksheetDraft>>(session.Account.AccountId, "worksheets", id); if (local is not null) foreach (var pending in local.Where(x => x.Value.Pending)) drafts[pending.Key] = pending.Value; Snapshot = response; }

    /// <summary>
    /// A local draft wins over the server response; otherwise the snapshot's responses entry with
    /// the matching question_id supplies the content. A non-member preview gets an empty string.
    /// </summary>
    public string Answer(string questionId)
    { if (access_preview is not { is_active: true, can_view_own_data: false }) { if (drafts.TryGetValue(questionId, out var draft)) return draft.Content; return ServerJson.Text(ServerJson.Items(Snapshot, "responses").FirstOrDefault(x => ServerJson.Text(x, "question_id") == questionId), "content"); } return ""; }
    /// <summary>
    /// An existing draft keeps its BaseRevision, so repeated edits still target the revision the
    /// user started from. Example: the server response has revision 3; two saves both carry base 3,
    /// each with a fresh mutation id. Content over 10,000 UTF-16 chars is rejected, and the whole
    /// map is persisted on every save.
    /// </summary>
    public void SaveDraft(string questionId, string content)
    { if (opened_in_preview || access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 답안을 저장하지 않습니다. 모든 권한으로 돌아가 다시 열어 주세요."); if (access_preview is not null && access_preview.revision != opened_preview_revision) throw new OperationCanceledException("보기 상태가 변경되었습니다."); session.VerifyGeneration(generation); if (Snapshot is null || !ServerJson.Flag(Snapshot, "can_edit") || activeProject is null) throw new UnauthorizedAccessException("읽기 전용 프로젝트입니다."); if (content.Length > 10000) throw new ArgumentException("답변은 10,000자 이내로 작성해 주세요."); var baseRevision = drafts.TryGetValue(questionId, out var existing) ? existing.BaseRevision : ServerJson.Number(ServerJson.Items(Snapshot, "responses").FirstOrDefault(x => ServerJson.Text(x, "question_id") == questionId), "revision"); drafts[questionId] = new WorksheetDraft(content, baseRevision, Guid.NewGuid(), true); storage.Write(session.Account.AccountId, "worksheets", activeProject, drafts); }

    /// <summary>
    /// The preview's cancellation token is linked in, so leaving the preview aborts the request.
    /// items is a copy of the pending drafts, so edits made during the await do not change what was
    /// sent. The receipt must list each sent question exactly once, with a revision of at least 0
    /// and status applied or conflict; otherwise nothing is updated. For an applied entry the base
    /// revision advances, and Pending stays true only if a newer SaveDraft replaced the sent
    /// mutation id. Example: m1 is sent, m2 is saved meanwhile, and revision 4 is applied, giving
    /// base 4 with m2 still pending. Conflicts are returned with their drafts left unchanged.
    /// </summary>
    public async Task<JsonNode[]> UploadAsync(CancellationToken ct)
    { if (opened_in_preview || access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 답안을 전송하지 않습니다."); if (access_preview is not null && access_preview.revision != opened_preview_revision) throw new OperationCanceledException("보기 상태가 변경되었습니다."); using var preview_cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, access_preview?.cancellation ?? CancellationToken.None); ct = preview_cancellation.Token; session.VerifyGeneration(generation); if (Snapshot is null || !ServerJson.Flag(Snapshot, "can_edit") || activeProject is null) throw new UnauthorizedAccessException("읽기 전용 프로젝트입니다."); var items = drafts.Where(x => x.Value.Pending).ToDictionary(); if (items.Count == 0) return []; var project_id = activeProject; var response = await api.SendAsync($"v3/project/projects/{AppServiceClient.Segment(project_id)}/worksheet", HttpMethod.Post, new { responses = items.Select(x => new { question_id = x.Key, content = x.Value.Content, base_revision = x.Value.BaseRevision, mutation_id = x.Value.MutationId }).ToArray() }, ct); ct.ThrowIfCancellationRequested(); if (activeProject != project_id) throw new OperationCanceledException(); var results = ServerJson.Items(response, "results").ToArray(); if (results.Length != items.Count || results.Select(x => ServerJson.Text(x, "question_id")).Distinct().Count() != items.Count || results.Any(x => !items.ContainsKey(ServerJson.Text(x, "question_id")) || ServerJson.Number(x, "revision") < 0 || ServerJson.Text(x, "status") is not ("applied" or "conflict"))) throw new InvalidDataException("저장 영수증의 문항/버전을 확인하지 못했습니다."); foreach (var applied in results.Where(x => ServerJson.Text(x, "status") == "applied")) { var question = ServerJson.Text(applied, "question_id"); var current = drafts[question]; drafts[question] = current with { BaseRevision = ServerJson.Number(applied, "revision"), Pending = current.MutationId != items[question].MutationId }; } storage.Write(session.Account.AccountId, "worksheets", activeProject, drafts); return results.Where(x => ServerJson.Text(x, "status") == "conflict").ToArray(); }
    /// <summary>
    /// keepMine keeps the local text rebased onto the server's revision with a new mutation id and
    /// leaves it pending, so the next upload overwrites the server. keepMine therefore requires an
    /// existing draft for the question. Otherwise the server content is adopted as a non-pending
    /// draft and replaces the snapshot's responses entry.
    /// </summary>
    public void ResolveConflict(JsonNode result, bool keepMine)
    { if (opened_in_preview || access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 충돌 선택을 저장하지 않습니다."); if (access_preview is not null && access_preview.revision != opened_preview_revision) throw new OperationCanceledException("보기 상태가 변경되었습니다."); session.VerifyGeneration(generation); if (activeProject is null) throw new InvalidOperationException(); var question = ServerJson.RequiredText(result, "question_id"); drafts[question] = new WorksheetDraft(keepMine ? drafts[question].Content : ServerJson.Text(result, "content"), ServerJson.Number(result, "revision"), Guid.NewGuid(), keepMine); storage.Write(session.Account.AccountId, "worksheets", activeProject, drafts); if (!keepMine && Snapshot?["responses"] is JsonArray responses) { var old = responses.FirstOrDefault(x => ServerJson.Text(x, "question_id") == question); if (old is not null) responses.Remove(old); responses.Add(new JsonObject { ["question_id"] = question, ["content"] = ServerJson.Text(result, "content"), ["revision"] = ServerJson.Number(result, "revision") }); } }
    /// <summary>
    /// Only editor or viewer roles are sent; the result is the required code field of the response.
    /// </summary>
    public async Task<string> InviteAsync(string id, string role, CancellationToken ct)
    { if (access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 초대를 만들지 않습니다."); session.RequireSignIn(); if (role is not ("editor" or "viewer")) throw new ArgumentException("초대 권한을 확인해 주세요."); return ServerJson.RequiredText(await api.SendAsync($"v3/project/projects/{AppServiceClient.Segment(id)}/invitation", HttpMethod.Post, new { role }, ct), "code"); }
    /// <summary>
    /// The trimmed code is posted; the response body is not inspected.
    /// </summary>
    public async Task JoinAsync(string code, CancellationToken ct)
    { if (access_preview?.is_active == true) throw new InvalidOperationException("미리보기에서는 프로젝트에 참여하지 않습니다."); session.RequireSignIn(); if (string.IsNullOrWhiteSpace(code)) throw new ArgumentException("초대 코드를 입력해 주세요."); await api.SendAsync("v3/project/projects/join", HttpMethod.Post, new { code = code.Trim() }, ct); }

    /// <summary>
    /// version is passed through unchecked as a query parameter.
    /// </summary>
    public async Task<JsonNode> ReadCollaborationAsync(string id, int version, CancellationToken ct)
    { if (access_preview is { is_active: true, can_view_own_data: false }) throw new UnauthorizedAccessException("비회원 미리보기에서는 공동 작업 정보를 읽지 않습니다."); session.RequireSignIn(); return await api.SendAsync($"v3/project/projects/{AppServiceClient.Segment(id)}/collaboration?version={version}", cancellation: ct); }
    /// <summary>
    /// step is inserted into the query unescaped, which relies on the six-letter whitelist check
    /// above. chat_id is optional and escaped. Unlike the upload methods, the history read is
    /// allowed to use a read-only project.
    /// </summary>
    public async Task<JsonNode> mentor_history_receive(string step, string? chat_id, CancellationToken ct)
    { session.RequireSignIn(); session.VerifyGeneration(generation); if (activeProject is null || Snapshot is null || !new[] { "D", "A", "B", "C", "E", "F" }.Contains(step)) throw new InvalidOperationException("프로젝트 단계를 먼저 열어 주세요."); if (access_preview?.is_active == true || opened_in_preview) throw new UnauthorizedAccessException("미리보기에서는 AI 대화 기록을 읽지 않아요."); var project_id = activeProject; var response = await api.SendAsync($"api/native/project/mentor?project_id={AppServiceClient.Segment(project_id)}&step={step}{(chat_id is null ? "" : "&chat_id=" + AppServiceClient.Segment(chat_id))}", cancellation: ct); if (activeProject != project_id) throw new OperationCanceledException(); return response; }
    /// <summary>
    /// Consent is both required locally and sent in the body. Content must be non-blank and at most
    /// 6,000 chars, and context at most 30,000. request_id is sent as client_request_id.
    /// </summary>
    public async Task<JsonNode> mentor_answer_request(string step, string? chat_id, string content, string context, Guid request_id, bool ai_sharing_allowed, CancellationToken ct)
    { session.RequireSignIn(); session.VerifyGeneration(generation); if (opened_in_preview || access_preview?.is_active == true || access_preview is not null && access_preview.revision != opened_preview_revision) throw new UnauthorizedAccessException("미리보기에서는 AI 요청을 보내지 않아요."); if (activeProject is null || Snapshot is null || !ServerJson.Flag(Snapshot, "can_edit")) throw new UnauthorizedAccessException("편집 가능한 프로젝트를 먼저 열어 주세요."); if (!ai_sharing_allowed) throw new InvalidOperationException("AI 정보 전송 동의를 먼저 확인해 주세요."); if (!new[] { "D", "A", "B", "C", "E", "F" }.Contains(step) || string.IsNullOrWhiteSpace(content) || content.Length > 6000 || context.Length > 30000) throw new ArgumentException("요청은 6,000자, 답변 문맥은 30,000자 이내로 줄여 주세요. 답변 하나씩 점검할 수도 있어요."); var project_id = activeProject; var response = await api.SendAsync("api/native/project/mentor", HttpMethod.Post, new { project_id, step, chat_id, content, context, client_request_id = request_id, ai_sharing_allowed }, ct); if (activeProject != project_id) throw new OperationCanceledException(); return response; }

    /// <summary>
    /// Resets the same sentinels the fields start with; storage is untouched, so pending drafts
    /// reappear on the next OpenAsync of that project.
    /// </summary>
    public void Clear() { Snapshot = null; drafts.Clear(); activeProject = null; generation = -1; opened_preview_revision = -1; opened_in_preview = false; }
}
