/*
 * Queues learning-activity events per account in local storage and sends them to the server in
 * batches, together with an optional presence heartbeat. Record validates an event type, gives
 * each content ID a stored workspace ID and appends the event to the pending queue. FlushAsync
 * sends the oldest 100 and removes only the IDs the server's receipt lists as accepted or
 * duplicate. Both share sessionId, and PausePresence starts a new session with the sequence back
 * at zero. Nothing is recorded or flushed while an administrator access preview is active.
 */
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Common;
using System.Net.Http;
using System.Text.Json.Nodes;

namespace ObbeRex.Backend.LearningActivity;

public sealed record LearningEvent(Guid EventId, Guid SessionId, Guid InstallationId, string EventType, string ContentId, Guid? ContentVersionId, Guid? AttemptId, Guid? WorkspaceId, string? StepId, DateTimeOffset OccurredAt, string Platform, string AppVersion, Dictionary<string, string> Metadata);

// 활동 큐에서 중단되지 않은 항목은 순서와 내용을 바꾸지 않고 수락 ID가 확인될 때만 제거된다.
public sealed class LearningActivityService(AppServiceClient api, UserSession session, ScopedStorage storage, AppPreferences preferences, AppConfiguration config, AdministratorAccessPreview access_preview = null)
{
    /// <summary>
    /// Admits one flush at a time; a flush that finds it taken returns at once instead of waiting.
    /// </summary>
    private readonly SemaphoreSlim sending = new(1, 1);
    private Guid sessionId = Guid.NewGuid();
    private int sequence;
    public void PausePresence() { sessionId = Guid.NewGuid(); sequence = 0; }

    // 학습 항목의 workspace는 계정별 저장소에 보관해 같은 계정의 활동 보고에 같은 UUID를 보낸다.
    public void Record(string type, string? contentId = null, string? stepId = null, Guid? workspaceId = null)
    {
        // With no account or an active preview, the event is dropped silently rather than queued.
        if (session.Account is null || access_preview?.is_active == true) return;

        if (type is not ("app_open" or "content_view" or "step_view" or "step_answer_saved" or "step_self_reviewed" or "login_gate_view" or "content_finished")) throw new ArgumentException("학습 행동 종류가 올바르지 않습니다.");

        // The first event for a content ID creates and stores a workspace ID, and later events for
        // that content reuse the stored value.
        if (contentId is not null && workspaceId is null) { workspaceId = storage.Read<Guid?>(session.Account.AccountId, "learning_workspaces", contentId) ?? Guid.NewGuid(); storage.Write(session.Account.AccountId, "learning_workspaces", contentId, workspaceId); }

        System.Collections.Generic.List<LearningEvent> queue = storage.Read<List<LearningEvent>>(session.Account.AccountId, "activity", "pending") ?? [];
        // Once 5,000 events are pending, Record throws and adds nothing until a flush shrinks the
        // queue.
        if (queue.Count >= 5000) throw new InvalidOperationException("학습 전송 대기열이 가득 찼습니다.");
        // 활동 수락 영수증으로 제거할 수 있도록 로컬 식별자는 서버 event_id가 만족하는 UUID 표현을 사용한다.
        queue.Add(new LearningEvent(Guid.NewGuid(), sessionId, preferences.InstallationId, type, contentId, null, null, workspaceId, stepId, DateTimeOffset.UtcNow, "windows", config.Version, type == "step_self_reviewed" ? new() { ["completion_kind"] = "self_reviewed" } : new()));
        storage.Write(session.Account.AccountId, "activity", "pending", queue);
    }
    public async Task FlushAsync(string? page_id, CancellationToken ct)
    {
        if (access_preview?.is_active == true) return;
        using CancellationTokenSource preview_cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, access_preview?.cancellation ?? CancellationToken.None);
        // Cancelling either the caller's token or the preview's token cancels the flush.
        ct = preview_cancellation.Token;
        if (session.Account is null || !await sending.WaitAsync(0, ct)) return;
        try
        {
            string accountId = session.Account.AccountId;
            List<LearningEvent> queue = storage.Read<List<LearningEvent>>(accountId, "activity", "pending") ?? [];
            // Events go out oldest first, at most 100 per call, and the rest wait for later
            // flushes.
            LearningEvent[] items = queue.Take(100).ToArray();
            if (items.Length > 0)
            {
                JsonNode response = await api.SendAsync("v3/account/activity-events", HttpMethod.Post, new { events = items }, ct);
                ct.ThrowIfCancellationRequested();

                // 서버 수락 영수증에 보낸 적 없는 학습 행동이 있으면 기기 큐를 제거하지 않고 계약 위반으로 중단한다.
                System.Collections.Generic.HashSet<Guid> accepted = ServerJson.Items(response, "accepted_event_ids").Concat(ServerJson.Items(response, "duplicate_event_ids")).Select(x => x.GetValue<Guid>()).ToHashSet();
                // Every ID in the receipt must be one of the events just sent, or the flush fails
                // and the queue stays as it was.
                if (accepted.Any(id => !items.Any(x => x.EventId == id))) throw new InvalidDataException("활동 수락 영수증에 다른 ID가 있습니다.");

                // The queue is read again because Record may have appended events during the
                // request. Filtering the fresh copy keeps those new events and drops only the
                // accepted IDs.
                queue = storage.Read<List<LearningEvent>>(accountId, "activity", "pending") ?? [];
                storage.Write(accountId, "activity", "pending", queue.Where(x => !accepted.Contains(x.EventId)).ToList());
            }
            // Presence is sent whenever page_id is given, even with an empty queue. The sequence
            // counts 1, 2, 3 after each PausePresence.
            if (page_id is not null) await api.SendAsync("v3/account/presence", HttpMethod.Post, new { session_id = sessionId, sequence = Interlocked.Increment(ref sequence), page_id, platform = "windows" }, ct);
        }
        finally { sending.Release(); }
    }
}
