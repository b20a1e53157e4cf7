/*
 * Keeps each owner's agent projects in scoped storage and keeps them in step with the account
 * progress service. Save writes the project together with a cloud record that mirrors it as a JSON
 * payload and marks it pending under a new mutation id. SynchronizeAsync first pulls newer remote
 * revisions, parking diverging ones as conflicts, and then pushes pending records with their
 * expected revision. Resolve settles a parked conflict in either direction. The owner is the
 * signed-in account id, or the guest id when there is none, and an active preview blocks or
 * narrows each operation.
 */
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Backend.TorrozaAgent.Downloads;
using ObbeRex.Common;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeRex.Backend.TorrozaAgent.Storage;

public sealed class AgentProjectStore(
    ObbeRex.Backend.Common.ScopedStorage storage, ObbeRex.Backend.Account.Login.UserSession session,
    string guestId, ObbeRex.Backend.Common.AppServiceClient api,
    ObbeRex.Common.AdministratorAccessPreview? access_preview = null)
{
    /// <summary>
    /// Lets only one SynchronizeAsync run at a time; it is a semaphore rather than a lock because
    /// the sync awaits network calls while holding it.
    /// </summary>
    private readonly SemaphoreSlim synchronizing = new(1, 1);
    /// <summary>
    /// Guards every read-modify-write of the project, cloud and conflict entries; sync releases it
    /// across each await, so code under it re-reads state instead of trusting earlier reads.
    /// </summary>
    private readonly object project_storage_lock = new();
    /// <summary>
    /// Evaluated on every access, so signing in or out between calls changes which owner's storage
    /// is used; methods capture it once per operation.
    /// </summary>
    private string Owner => session.Account?.AccountId ?? guestId;

    public AgentProject Create(string title, string? packId = null, string html = "")
    {
        // Only builds the value with a fresh id, no messages and the creation time as its update
        // time; nothing is stored until Save.
        return new AgentProject(Guid.NewGuid(), title, html, [], packId, DateTimeOffset.UtcNow, null, null);
    }

    public void Save(AgentProject project, bool restore_previous_html = false)
    {
        lock (project_storage_lock)
        {
            var owner = Owner;
            // Any active preview blocks writes, even one that may view its own data.
            if (access_preview?.is_active ?? false)
                throw new InvalidOperationException("미리보기에서는 저장하지 않습니다. 모든 권한으로 돌아간 뒤 작업해 주세요.");
            var previous = storage.Read<CloudProjectRecord>(owner, "agent_cloud", project.Id.ToString());
            // Starting from a clone of the stored payload keeps fields this method may leave
            // unset, such as learning answers when the project has none.
            var payload = previous?.Payload.DeepClone().AsObject() ?? new JsonObject();
            payload["id"] = project.Id.ToString();
            payload["title"] = project.Title;
            // Any learning pack id marks the payload as a game.
            payload["kind"] = project.LearningPackId == null ? "project" : "game";
            payload["html"] = project.Html;
            var history = ServerJson.Items(payload, "previous_html_versions").Select(x => x.GetValue<string>()).ToList();
            var old_html = previous == null ? null : ServerJson.Text(previous.Payload, "html");
            // Restoring expects the project's HTML to be the newest history entry and pops it
            // without pushing the replaced HTML; for example, history [a, b] with project HTML b
            // leaves [a] and html b.
            if (restore_previous_html)
            {
                if (history.Count == 0 || history[^1] != project.Html)
                    throw new InvalidDataException("이전 결과 이력이 바뀌었습니다. 결과물을 다시 열어 주세요.");
                history.RemoveAt(history.Count - 1);
            }
            else if (!string.IsNullOrEmpty(old_html) && old_html != project.Html)
            {
                history.Add(old_html);
                history = [.. history.TakeLast(5)];
            }
            payload["previous_html_versions"] = new JsonArray([.. history.Select(x => (JsonNode)JsonValue.Create(x)!)]);
            if (project.LearningAnswers != null)
                payload["learning_answers"] = JsonSerializer.SerializeToNode(project.LearningAnswers);
            if (project.ReviewedMissionIds != null)
                payload["reviewed_mission_ids"] = JsonSerializer.SerializeToNode(project.ReviewedMissionIds);
            payload["learning_pack_id"] = project.LearningPackId;
            // Message ids are regenerated on every save, so two saves of the same messages never
            // give equal payloads.
            payload["messages"] = new JsonArray([.. project.Messages.Select(x => (JsonNode)new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["role"] = x.Role,
                ["text"] = x.Text, ["communication"] = "server"
            })]);
            // Seconds since 2001-01-01 UTC; an update at 2001-01-02T00:00Z gives 86400.
            // ApplyRemote reverses this.
            payload["modified_at"] = (project.UpdatedAt - new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero)).TotalSeconds;
            storage.Write(owner, "agent_projects", project.Id.ToString(), project);
            // Keeps the last known server revision as the expected revision for the next push,
            // takes a new mutation id and stays pending until a push confirms it.
            storage.Write(owner, "agent_cloud", project.Id.ToString(), new CloudProjectRecord(
                "agent_" + project.Id, payload, previous?.Revision ?? 0, Guid.NewGuid(), true));
        }
    }

    public AgentProject? Read(Guid id)
    {
        lock (project_storage_lock)
        {
        // Reads are refused only for a preview without own-data access, while writes are refused
        // by any active preview.
        if (access_preview is { is_active: true, can_view_own_data: false })
            throw new UnauthorizedAccessException("비회원 미리보기에서는 개인 작품을 읽지 않습니다.");
        return storage.Read<AgentProject>(Owner, "agent_projects", id.ToString());
        }
    }

    public IReadOnlyList<AgentProject> List()
    {
        lock (project_storage_lock)
        {
        if (access_preview is { is_active: true, can_view_own_data: false })
            return [];
        var owner = Owner;
        var root = storage.AccountDirectory(owner, "agent_projects");
        if (!Directory.Exists(root)) return [];
        // Files whose names are not GUIDs, or whose records do not read, are skipped; the newest
        // update comes first.
        return Directory.EnumerateFiles(root, "*.json")
            .Select(path => { return Guid.TryParse(Path.GetFileNameWithoutExtension(path), out var id) ? storage.Read<AgentProject>(owner, "agent_projects", id.ToString()) : null; })
            .OfType<AgentProject>().OrderByDescending(project => project.UpdatedAt).ToArray();
        }
    }

    public IReadOnlyList<CloudProjectRecord> Conflicts()
    {
        lock (project_storage_lock)
        {
        if (access_preview is { is_active: true, can_view_own_data: false })
            return [];
        var owner = Owner;
        var root = storage.AccountDirectory(owner, "agent_conflicts");
        return Directory.Exists(root) ? Directory.EnumerateFiles(root, "*.json")
            .Select(path => storage.Read<CloudProjectRecord>(owner, "agent_conflicts", Path.GetFileNameWithoutExtension(path)))
            .OfType<CloudProjectRecord>().ToArray() : [];
        }
    }

    /// <summary>
    /// With keepMine, the local record is rebased on the remote revision under a new mutation id,
    /// so the next push expects that revision; otherwise the remote content replaces the local
    /// project. The conflict file is deleted only if that step succeeds.
    /// </summary>
    public void Resolve(CloudProjectRecord remote, bool keepMine)
    {
        lock (project_storage_lock)
        {
            if (access_preview?.is_active ?? false)
                throw new InvalidOperationException("미리보기에서는 충돌을 저장하지 않습니다. 모든 권한으로 돌아가 주세요.");
            var owner = Owner;
            // The activity key is "agent_" followed by the project GUID, so the first six
            // characters are skipped.
            var id = Guid.Parse(remote.ActivityKey[6..]);
            if (keepMine)
            {
                // Keeping the local side requires a local cloud record; without one this throws.
                var current = storage.Read<CloudProjectRecord>(owner, "agent_cloud", id.ToString()) ?? throw new InvalidDataException();
                storage.Write(owner, "agent_cloud", id.ToString(),
                    current with { Revision = remote.Revision, MutationId = Guid.NewGuid(), Pending = true });
            }
            else
            {
                ApplyRemote(remote, owner);
            }
            File.Delete(Path.Combine(storage.AccountDirectory(owner, "agent_conflicts", true), id + ".json"));
        }
    }

    public async Task SynchronizeAsync(CancellationToken ct)
    {
        if (access_preview?.is_active ?? false) return;
        // The linked token cancels when the caller, the session or the preview cancels.
        using var preview_cancellation = CancellationTokenSource.CreateLinkedTokenSource(ct, session.Cancellation,
            access_preview?.cancellation ?? CancellationToken.None);
        ct = preview_cancellation.Token;
        // Guest owners are not synchronized; only a signed-in account is.
        if (session.Account is null) return;
        await synchronizing.WaitAsync(ct);
        // Captured once so ApplyRemote can stop if the account changes mid-sync.
        var owner = Owner;
        try
        {
            // Pull phase, at most 50 pages; a 50th page that still reports more throws rather than
            // working from a partial list.
            for (var page = 1; page <= 50; page++)
            {
                var metadata = await api.SendAsync($"v3/account/progress?page={page}", null, null, ct);
                ct.ThrowIfCancellationRequested();
                foreach (var record in ServerJson.Items(metadata, "records")
                    .Where(x => ServerJson.Text(x, "activity_key").StartsWith("agent_")))
                {
                    var key = ServerJson.RequiredText(record, "activity_key");
                    if (!Guid.TryParse(key[6..], out var id)) throw new InvalidDataException("잘못된 결과물 ID입니다.");
                    lock (project_storage_lock)
                    {
                        // The revision in the list metadata is a cheap filter: when it is
                        // unchanged, the full fetch is skipped.
                        var known_revision = storage.Read<CloudProjectRecord>(owner, "agent_cloud", id.ToString())?.Revision;
                        if (known_revision == ServerJson.Number(record, "revision")) continue;
                    }
                    // Fetched outside the lock because of the await, so the local state is read
                    // again afterwards in case Save or Resolve ran meanwhile.
                    var loaded = await api.SendAsync("v3/account/progress/" + key, null, null, ct);
                    ct.ThrowIfCancellationRequested();
                    var remote = ReadRecord(loaded["record"], key);
                    lock (project_storage_lock)
                    {
                        ct.ThrowIfCancellationRequested();
                        var local = storage.Read<CloudProjectRecord>(owner, "agent_cloud", id.ToString());
                        if (local is not null && local.Revision >= remote.Revision) continue;
                        // A pending local edit is replaced only when the remote carries that same
                        // mutation id and payload, meaning the server already holds this edit;
                        // anything else is parked as a conflict and stays pending locally.
                        if (local?.Pending == true)
                        {
                            if (local.MutationId != remote.MutationId || !JsonNode.DeepEquals(local.Payload, remote.Payload))
                            {
                                storage.Write(owner, "agent_conflicts", id.ToString(), remote);
                                continue;
                            }
                        }
                        // The stored remote record has Pending false, which clears a matching
                        // pending edit.
                        ApplyRemote(remote, owner);
                    }
                }
                if (!ServerJson.Flag(metadata, "has_more")) break;
                if (page == 50) throw new InvalidDataException("결과물 목록이 너무 큽니다.");
            }
            // Push phase: only projects that List returns are considered, and a record with a
            // parked conflict is held back until Resolve.
            foreach (var project in List())
            {
                var key = project.Id.ToString();
                CloudProjectRecord? sent;
                lock (project_storage_lock)
                {
                    ct.ThrowIfCancellationRequested();
                    sent = storage.Read<CloudProjectRecord>(owner, "agent_cloud", key);
                    if (sent?.Pending != true || storage.Read<CloudProjectRecord>(owner, "agent_conflicts", key) != null) continue;
                }
                // expected_revision lets the server refuse the write if its revision has moved,
                // and mutation_id ties the receipt to this attempt.
                var result = await api.SendAsync("v3/account/progress/" + sent.ActivityKey, HttpMethod.Put, new
                {
                    payload = sent.Payload, expected_revision = sent.Revision, mutation_id = sent.MutationId
                }, ct);
                ct.ThrowIfCancellationRequested();
                var server = ReadRecord(result["record"], sent.ActivityKey);
                var status = ServerJson.Text(result, "status");
                lock (project_storage_lock)
                {
                    ct.ThrowIfCancellationRequested();
                    // A conflict reply stores the server's record for Resolve and leaves the local
                    // record pending.
                    if (status == "conflict") { storage.Write(owner, "agent_conflicts", key, server); continue; }
                    // A saved receipt must echo the sent mutation and payload exactly; otherwise
                    // the sync fails instead of marking the record saved.
                    if (status != "saved" || server.MutationId != sent.MutationId || !JsonNode.DeepEquals(server.Payload, sent.Payload))
                        throw new InvalidDataException("결과물 저장 영수증이 보낸 내용과 다릅니다.");
                    // Read again because a Save during the PUT may have replaced the record. The
                    // server revision is adopted either way, but the record stays pending when its
                    // mutation id is no longer the one sent, so the newer edit is pushed next time
                    // against the right revision.
                    var latest = storage.Read<CloudProjectRecord>(owner, "agent_cloud", key)!;
                    storage.Write(owner, "agent_cloud", key, latest with
                    {
                        Revision = server.Revision,
                        Pending = latest.MutationId != sent.MutationId
                    });
                }
            }
        }
        finally
        {
            synchronizing.Release();
        }
    }

    /// <summary>
    /// Accepts a record only if its key matches the expected key, the revision is at least 1, the
    /// payload id equals the key's GUID and the mutation id parses; the result always has Pending
    /// false.
    /// </summary>
    private static CloudProjectRecord ReadRecord(JsonNode? node, string expected)
    {
        if (node is null || !expected.StartsWith("agent_", StringComparison.Ordinal) ||
            ServerJson.Text(node, "activity_key") != expected || ServerJson.Number(node, "revision") < 1 ||
            node["payload"] is not JsonObject value || !Guid.TryParse(expected[6..], out var id) ||
            !Guid.TryParse(ServerJson.Text(value, "id"), out var payload_id) || payload_id != id ||
            !Guid.TryParse(ServerJson.Text(node, "mutation_id"), out var mutation))
            throw new InvalidDataException("결과물 소유 키·버전을 확인하지 못했습니다.");
        // The clone keeps the stored record from sharing nodes with the response tree.
        return new CloudProjectRecord(expected, value.DeepClone(), ServerJson.Number(node, "revision"), mutation, false);
    }

    private void ApplyRemote(CloudProjectRecord remote, string expected_owner)
    {
        // Checked under the caller's lock, so a preview switch or account change during an await
        // stops writes into the wrong owner's storage.
        if (access_preview?.is_active ?? false)
            throw new OperationCanceledException("미리보기로 전환되어 동기화 반영을 중단합니다.");
        if (Owner != expected_owner)
            throw new OperationCanceledException("계정이 변경되어 동기화 반영을 중단합니다.");
        var payload = remote.Payload;
        var id = Guid.Parse(remote.ActivityKey[6..]);
        var epoch = new DateTimeOffset(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // A missing modified_at gives the 2001 epoch itself; every message gets this same time,
        // and any times on the messages themselves are not read.
        var date = epoch.AddSeconds(payload["modified_at"]?.GetValue<double>() ?? 0);
        var project = new AgentProject(id, ServerJson.RequiredText(payload, "title"), ServerJson.Text(payload, "html"),
            [.. ServerJson.Items(payload, "messages").Select(x => new ChatMessage(ServerJson.Text(x, "role"), ServerJson.Text(x, "text"), date))],
            ServerJson.Text(payload, "learning_pack_id") is { Length: > 0 } pack ? pack : null, date,
            payload["learning_answers"] is JsonNode answers ? JsonSerializer.Deserialize<Dictionary<string, string>>(answers) : null,
            payload["reviewed_mission_ids"] is JsonNode reviewed ? JsonSerializer.Deserialize<List<string>>(reviewed) : null);
        // The project and its cloud record are written together, so the next pull sees this
        // revision as known.
        storage.Write(expected_owner, "agent_projects", id.ToString(), project);
        storage.Write(expected_owner, "agent_cloud", id.ToString(), remote);
    }
}
