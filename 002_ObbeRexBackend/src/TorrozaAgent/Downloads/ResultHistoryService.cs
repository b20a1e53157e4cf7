/*
 * Reads the signed-in account's creation history from the server, and queues completed-save events
 * per account in local storage so they can be posted later. RecordCompletedSave appends an event
 * to the account's "downloads"/"pending" list. FlushAsync posts each queued event, checks the
 * server's echo, and only then removes that event from the list. An active preview blocks
 * recording and flushing, and blocks reading when it cannot view own data.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Common;

namespace ObbeRex.Backend.TorrozaAgent.Downloads;

public sealed class ResultHistoryService
{
    private readonly AppServiceClient api;
    private readonly UserSession session;
    private readonly ScopedStorage storage;
    private readonly AdministratorAccessPreview? access_preview;
    public ResultHistoryService(AppServiceClient api, UserSession session, ScopedStorage storage,
                                AdministratorAccessPreview? access_preview = null)
    {
        this.api = api;
        this.session = session;
        this.storage = storage;
        this.access_preview = access_preview;
    }

    public async Task<JsonNode> ReadAsync(CancellationToken ct)
    {
        // Reading is refused only when the preview is active and lacks own-data permission. An
        // active preview that can view own data goes on to the sign-in check.
        if (access_preview is { is_active: true, can_view_own_data: false })
            throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 저장 기록을 읽지 않습니다.");
        session.RequireSignIn();
        return await api.SendAsync("v3/account/creations", null, null, ct);
    }

    public void RecordCompletedSave(AgentProject project, string expectedAccountId)
    {
        if (access_preview?.is_active == true)
            throw new InvalidOperationException("미리보기에서는 파일 저장 기록을 만들지 않습니다.");
        // The session must still belong to the expected account. A switched or signed-out session
        // (null Account) cancels the save, so the event never lands in another account's queue.
        if (session.Account?.AccountId != expectedAccountId)
            throw new OperationCanceledException("계정이 변경되었습니다.");
        var pending = storage.Read<List<DownloadEvent>>(expectedAccountId, "downloads", "pending") ?? [];
        // Caps the queue at 1000 entries: once 1000 are queued, the next save throws instead of
        // growing storage.
        if (pending.Count >= 1000)
            throw new InvalidOperationException("다운로드 기록의 전송 대기가 너무 많습니다.");
        // The event keeps a lowercase hex SHA-256 of the UTF-8 bytes of the HTML, not the HTML
        // itself.
        pending.Add(new DownloadEvent(Guid.NewGuid(), project.Id,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(project.Html))),
            DateTimeOffset.UtcNow));
        storage.Write(expectedAccountId, "downloads", "pending", pending);
    }

    public async Task FlushAsync(CancellationToken ct)
    {
        // 미리보기는 임의 계정으로 통계를 보내는 경로도 열지 않는다.
        if (access_preview?.is_active == true) return;
        // Linking the caller's token with the preview's cancellation stops the flush if either one
        // cancels.
        using var preview_cancellation = CancellationTokenSource.CreateLinkedTokenSource(
            ct, access_preview?.cancellation ?? CancellationToken.None);
        ct = preview_cancellation.Token;
        session.RequireSignIn();
        var id = session.Account!.AccountId;
        var pending = storage.Read<List<DownloadEvent>>(id, "downloads", "pending") ?? [];
        // Iterates over a snapshot because pending is reassigned inside the loop.
        foreach (var item in pending.ToArray())
        {
            var response = await api.SendAsync("v3/account/creations/downloads",
                                               HttpMethod.Post, item, ct);
            ct.ThrowIfCancellationRequested();
            // The response must echo this event's ids, say "recorded" and give a count of at least
            // 1. Otherwise the flush throws, and this event and all later ones stay queued.
            if (ServerJson.Text(response, "status") != "recorded"
                || ServerJson.Text(response, "event_id") != item.EventId.ToString()
                || ServerJson.Text(response, "project_id") != item.ProjectId.ToString()
                || ServerJson.Number(response, "download_count") < 1)
                throw new InvalidDataException("파일 저장 통계를 확인하지 못했습니다.");
            // Storage is read again before removing by EventId, so events written by
            // RecordCompletedSave during the await are kept.
            pending = storage.Read<List<DownloadEvent>>(id, "downloads", "pending") ?? [];
            pending.RemoveAll(x => x.EventId == item.EventId);
            storage.Write(id, "downloads", "pending", pending);
        }
    }
}
