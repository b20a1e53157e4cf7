// Stand-in for the company's API: the Agent routes of the server contract (agent stream, creations and
// downloads, activity, presence, progress sync). The agent is a language model that is not rebuilt here:
// the stand-in streams a plain reply built from the request's last user message.
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    /// <summary>Progress records per page of v3/account/progress.</summary>
    private const int ProgressPageSize = 50;

    private static void MapAgent(WebApplication app, State state)
    {
        // G1: NDJSON text pieces of {"explanation","html"}, then stop with reason end_turn.
        app.MapPost("v2/agent/stream", async (HttpContext context) =>
        {
            Member? member;
            lock (state.Gate) if ((member = state.Caller(context)) is null) return Unauthorized();
            var body = await Body(context);
            var input = body["input"] is JsonArray items ? items.LastOrDefault(x => x?["role"]?.GetValue<string>() == "user") : null;
            var text = string.Concat((input?["content"] as JsonArray ?? []).Where(x => x?["type"]?.GetValue<string>() == "text").Select(x => x!["text"]?.GetValue<string>()));
            var marker = text.LastIndexOf("User request:\n", StringComparison.Ordinal);
            var message = marker < 0 ? text : text[(marker + "User request:\n".Length)..];
            var english = text.StartsWith("Language: en", StringComparison.Ordinal);
            var reply = new JsonObject
            {
                ["explanation"] = english ? "Here is a page that shows your request." : "요청하신 내용을 담은 페이지를 만들었어요.",
                ["html"] = $"<!doctype html><html lang=\"{(english ? "en" : "ko")}\"><head><meta charset=\"utf-8\"><title>ObbeRex</title></head><body><h1>{(english ? "Your request" : "요청")}</h1><p>{WebUtility.HtmlEncode(message)}</p></body></html>",
            }.ToJsonString();
            lock (state.Gate) state.CountTokens(member, text, reply);
            return Results.Stream(async stream =>
            {
                var lines = new StringBuilder();
                for (var start = 0; start < reply.Length;)
                {
                    var end = Math.Min(reply.Length, start + 64);
                    if (end < reply.Length && char.IsHighSurrogate(reply[end - 1])) end++;
                    lines.Append(new JsonObject { ["type"] = "assistant_text_delta", ["text"] = reply[start..end] }.ToJsonString()).Append('\n');
                    start = end;
                }
                lines.Append("{\"type\":\"stop\",\"reason\":\"end_turn\",\"endTurn\":true}\n");
                await stream.WriteAsync(Encoding.UTF8.GetBytes(lines.ToString()));
            }, "application/x-ndjson");
        });

        // G2: one record per downloaded project of the caller, titled from its progress record.
        app.MapGet("v3/account/creations", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var records = new JsonArray();
                foreach (var ((account, project), uploaded) in state.Creations.Where(x => x.Key.account == member.AccountId).OrderByDescending(x => x.Value))
                {
                    var title = state.ProgressOf(member).TryGetValue("agent_" + project, out var record) ? record["payload"]?["title"]?.GetValue<string>() : null;
                    records.Add(new JsonObject
                    {
                        ["title"] = title ?? "제목 없음",
                        ["download_count"] = state.Downloads.Values.Count(x => x["account_id"]!.GetValue<string>() == account && x["project_id"]!.GetValue<string>() == project),
                        ["uploaded_at"] = When(uploaded),
                    });
                }
                return Ok(new JsonObject { ["records"] = records });
            }
        });

        // G3: idempotent per event_id; a retried event gets the same answer and is not counted again.
        app.MapPost("v3/account/creations/downloads", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var event_id = Text(body, "event_id");
                var project_id = Text(body, "project_id");
                if (!Guid.TryParse(event_id, out _) || !Guid.TryParse(project_id, out _)) return Fail(400, "bad_request", "저장 기록 값이 올바르지 않습니다.");
                if (state.Downloads.TryGetValue(event_id, out var known))
                {
                    if (known["account_id"]!.GetValue<string>() != member.AccountId) return Fail(400, "bad_request", "저장 기록 값이 올바르지 않습니다.");
                    project_id = known["project_id"]!.GetValue<string>();
                }
                else
                {
                    state.Downloads[event_id] = new JsonObject
                    {
                        ["account_id"] = member.AccountId, ["project_id"] = project_id,
                        ["html_sha256"] = body["html_sha256"]?.GetValue<string>(), ["downloaded_at"] = body["downloaded_at"]?.GetValue<string>(),
                    };
                    state.Creations.TryAdd((member.AccountId, project_id), DateTimeOffset.UtcNow);
                }
                var count = state.Downloads.Values.Count(x => x["account_id"]!.GetValue<string>() == member.AccountId && x["project_id"]!.GetValue<string>() == project_id);
                return Ok(new JsonObject { ["status"] = "recorded", ["event_id"] = event_id, ["project_id"] = project_id, ["download_count"] = count });
            }
        });

        // G4: events are kept as sent (plus the account id); an event id already stored is reported as a duplicate.
        app.MapPost("v3/account/activity-events", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                JsonArray accepted = [], duplicates = [];
                foreach (var item in body["events"] as JsonArray ?? [])
                {
                    if (item is not JsonObject sent || !Guid.TryParse(sent["event_id"]?.GetValue<string>(), out _)) return Fail(400, "bad_request", "학습 기록 값이 올바르지 않습니다.");
                    var event_id = sent["event_id"]!.GetValue<string>();
                    if (state.ActivityEvents.Any(x => x["event_id"]?.GetValue<string>() == event_id)) { duplicates.Add(event_id); continue; }
                    var stored = (JsonObject)sent.DeepClone();
                    stored["account_id"] = member.AccountId;
                    state.ActivityEvents.Add(stored);
                    accepted.Add(event_id);
                }
                return Ok(new JsonObject { ["accepted_event_ids"] = accepted, ["duplicate_event_ids"] = duplicates });
            }
        });

        // G5: every presence signal, with the time it was received.
        app.MapPost("v3/account/presence", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                state.Presence.Add(new PresenceSignal(member.AccountId, Text(body, "session_id"), Text(body, "page_id"), DateTimeOffset.UtcNow));
                return Ok(new JsonObject { ["status"] = "recorded" });
            }
        });

        // G6: keys and revisions of the caller's records, a page at a time.
        app.MapGet("v3/account/progress", (HttpContext context, int? page) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var records = state.ProgressOf(member).Values.ToArray();
                var skip = (Math.Max(1, page ?? 1) - 1) * ProgressPageSize;
                return Ok(new JsonObject
                {
                    ["records"] = new JsonArray([.. records.Skip(skip).Take(ProgressPageSize).Select(x => (JsonNode)new JsonObject { ["activity_key"] = x["activity_key"]!.DeepClone(), ["revision"] = x["revision"]!.DeepClone() })]),
                    ["has_more"] = records.Length > skip + ProgressPageSize,
                });
            }
        });

        // G7: one whole record.
        app.MapGet("v3/account/progress/{key}", (HttpContext context, string key) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                return state.ProgressOf(member).TryGetValue(key, out var record) ? Ok(new JsonObject { ["record"] = record.DeepClone() }) : NotFound();
            }
        });

        // G8: saved when expected_revision is the stored one (0 = none) or the mutation was already
        // stored; otherwise a conflict with the stored record, as an HTTP 200 body.
        app.MapPut("v3/account/progress/{key}", async (HttpContext context, string key) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var mutation_id = Text(body, "mutation_id");
                if (body["payload"] is not JsonObject payload || !Guid.TryParse(mutation_id, out _)) return Fail(400, "bad_request", "진행 기록 값이 올바르지 않습니다.");
                var expected = body["expected_revision"]?.GetValue<int>() ?? 0;
                var records = state.ProgressOf(member);
                records.TryGetValue(key, out var stored);
                if (stored is not null && stored["mutation_id"]!.GetValue<string>() == mutation_id) return Ok(new JsonObject { ["status"] = "saved", ["record"] = stored.DeepClone() });
                var revision = stored?["revision"]!.GetValue<int>() ?? 0;
                if (expected != revision)
                    return stored is null ? NotFound() : Ok(new JsonObject { ["status"] = "conflict", ["record"] = stored.DeepClone() });
                records[key] = new JsonObject { ["activity_key"] = key, ["revision"] = revision + 1, ["mutation_id"] = mutation_id, ["payload"] = payload.DeepClone() };
                return Ok(new JsonObject { ["status"] = "saved", ["record"] = records[key].DeepClone() });
            }
        });
    }
}
