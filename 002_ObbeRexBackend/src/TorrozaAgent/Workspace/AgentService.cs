/*
 * Sends one user request to a streaming agent endpoint and turns the streamed events into a
 * validated reply. The prompt is built from the project's last twelve messages, its current HTML
 * and the new message. The response is read as newline-separated JSON events, and text deltas are
 * appended to one shared buffer. After a "stop" event, that buffer is parsed by ParseOutput. The
 * caller's token, the session's cancellation and a timeout are linked into one token used
 * throughout. The session generation is captured first and verified only after the whole stream is
 * read.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Common;
using ObbeRex.Common;

namespace ObbeRex.Backend.TorrozaAgent.Workspace;

public sealed class AgentService(AppServiceClient api, UserSession session, AppConfiguration config, TimeSpan? request_timeout = null)
{
    /// <summary>
    /// Defaults to four minutes and covers the whole call, including reading the stream, because it
    /// is applied with CancelAfter.
    /// </summary>
    private readonly TimeSpan generation_timeout = request_timeout ?? TimeSpan.FromMinutes(4);

    public static AgentReply ParseOutput(string output)
    {
        var text = output.Trim();
        // A fenced reply loses its first line and everything from the last fence on, so
        // "```json\n{...}\n```" becomes "{...}\n".
        if (text.StartsWith("```"))
        {
            var first = text.IndexOf('\n');
            var last = text.LastIndexOf("```", StringComparison.Ordinal);
            // last <= first means the opening fence is the only one present.
            if (first < 0 || last <= first) throw new InvalidDataException("AI 응답 형식이 올바르지 않습니다.");
            text = text[(first + 1)..last];
        }

        var reply = JsonSerializer.Deserialize<AgentReply>(text, JsonOptions.Value) ?? throw new InvalidDataException("AI 응답이 비어 있습니다.");
        // Html may be null for an explanation-only reply. When present, it must fit 300,000 UTF-8
        // bytes and contain both html tags, compared case-insensitively.
        if (string.IsNullOrWhiteSpace(reply.Explanation) || reply.Html is not null && (Encoding.UTF8.GetByteCount(reply.Html) > 300000 || !reply.Html.Contains("<html", StringComparison.OrdinalIgnoreCase) || !reply.Html.Contains("</html>", StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("AI 결과물이 완성되지 않았습니다. 이전 결과를 유지합니다.");
        return reply;
    }

    public async Task<AgentReply> GenerateAsync(AgentProject project, string message, string language, string lesson, IProgress<string>? progress, CancellationToken ct)
    {
        session.RequireSignIn();
        // The 20,000 limit counts UTF-16 characters, not bytes.
        if (string.IsNullOrWhiteSpace(message) || message.Length > 20000) throw new ArgumentException("요청 내용을 20,000자 이내로 입력해 주세요.");

        // Captured before any await, so the later check compares against the session state at the
        // start of the request.
        var generation = session.Generation;
        var account_cancellation = session.Cancellation;
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, account_cancellation);
        linked.CancelAfter(generation_timeout);
        try
        {
            // Each message becomes "Role: Text" on its own line, taken from at most the last
            // twelve.
            var recent = string.Join("\n", project.Messages.TakeLast(12).Select(x => $"{x.Role}: {x.Text}"));
            var input = $"Language: {language}\nLearning context: {lesson}\nRecent conversation:\n{recent}\nCurrent HTML:\n{project.Html}\nUser request:\n{message}";
            using var response = await api.OpenAgentStreamAsync(JsonSerializer.SerializeToNode(new
            {
                responseId = project.Id,
                responseSeq = Guid.NewGuid(),
                runtime = new { client_id = "torroza-windows-native", version = config.Version },
                model = "gpt-6-luna",
                instructions = "You are TORROZA Agent, an educational assistant. Return ONLY JSON with explanation (string) and html (string or null). Answer in the user language. Build requests must produce a complete offline HTML document with inline CSS/JavaScript. No external resources, frames, requests or navigation. Support keyboard and pointer controls. Never claim files were saved or code was tested. The application validates and saves the output.",
                tools = Array.Empty<object>(),
                input = new[] { new { role = "user", id = "msg_" + Guid.NewGuid(), content = new[] { new { type = "text", text = input } } } },
                maxOutputTokens = 12000
            })!, linked.Token);
            if (!response.IsSuccessStatusCode) throw new ServiceException((int)response.StatusCode, "agent_failed", "AI 요청을 완료하지 못했습니다. 로그인과 이용권 상태를 확인해 주세요.");
            await using var stream = await response.Content.ReadAsStreamAsync(linked.Token);
            using var reader = new StreamReader(stream);
            var output = new StringBuilder();
            var event_line = new StringBuilder();
            var buffer = new char[2048];
            var stream_completed = false;
            // This counter spans the whole stream, including ignored events, and is checked
            // separately from the per-line and output limits.
            var stream_character_count = 0;
            while (!stream_completed)
            {
                var count = await reader.ReadAsync(buffer.AsMemory(), linked.Token);
                if (count == 0) break;
                // Once a stop event is handled, the rest of the current buffer is left unread.
                for (var index = 0; index < count && !stream_completed; index++)
                {
                    stream_character_count++;
                    if (stream_character_count > 3_000_000) throw new InvalidDataException("AI 스트림이 너무 큽니다.");
                    if (buffer[index] != '\n')
                    {
                        event_line.Append(buffer[index]);
                        if (event_line.Length > 650000) throw new InvalidDataException("AI 이벤트가 너무 큽니다.");
                        continue;
                    }
                    ProcessEvent(event_line.ToString());
                    event_line.Clear();
                }
            }
            // A final event with no trailing newline is still processed.
            if (!stream_completed && event_line.Length > 0) ProcessEvent(event_line.ToString());
            // Cancellation is checked first, then the session generation, then completion, so a
            // cancelled or stale request is not reported as incomplete.
            linked.Token.ThrowIfCancellationRequested();
            session.VerifyGeneration(generation);
            if (!stream_completed) throw new InvalidDataException("AI 완료 이벤트가 없어 이전 결과를 유지합니다.");
            return ParseOutput(output.ToString());

            // Local function sharing output, stream_completed and the linked token with the read
            // loop.
            void ProcessEvent(string event_line)
            {
                linked.Token.ThrowIfCancellationRequested();
                // Blank lines between events are skipped.
                if (string.IsNullOrWhiteSpace(event_line)) return;
                JsonObject root;
                try { root = JsonNode.Parse(event_line) as JsonObject ?? throw new InvalidDataException("AI 이벤트가 올바르지 않습니다."); }
                catch (JsonException) { throw new InvalidDataException("AI 이벤트가 올바르지 않습니다."); }
                if (root["type"] is not JsonValue type || !type.TryGetValue(out string? name)) throw new InvalidDataException("AI 이벤트 종류가 올바르지 않습니다.");
                switch (name)
                {
                    case "assistant_text_delta":
                        if (root["text"] is not JsonValue text || !text.TryGetValue(out string? delta) || delta is null) throw new InvalidDataException("AI 출력 조각이 올바른 문자열이 아닙니다.");
                        output.Append(delta);
                        if (output.Length > 600000) throw new InvalidDataException("AI 출력이 너무 큽니다.");
                        // Progress receives the full accumulated text each time, not just the new
                        // delta.
                        progress?.Report(output.ToString());
                        break;
                    case "stop":
                        if (root["reason"] is not JsonValue reason || !reason.TryGetValue(out string? value) || value != "end_turn") throw new InvalidDataException("응답이 중단되어 이전 결과를 유지합니다.");
                        // endTurn is optional, but if present it must be the boolean true.
                        if (root["endTurn"] is { } end_node && (end_node is not JsonValue end_value || !end_value.TryGetValue(out bool end_turn) || !end_turn)) throw new InvalidDataException("응답이 중단되어 이전 결과를 유지합니다.");
                        stream_completed = true;
                        break;
                    // These event types are accepted and ignored, and any other type aborts the
                    // stream.
                    case "heartbeat":
                    case "usage":
                    case "reasoning_delta":
                    case "web_search":
                        break;
                    default:
                        throw new InvalidDataException("지원하지 않는 AI 이벤트입니다.");
                }
            }
        }
        catch (OperationCanceledException ex) when (!ct.IsCancellationRequested && !account_cancellation.IsCancellationRequested && (linked.IsCancellationRequested || ex.InnerException is TimeoutException)) { throw new TimeoutException("AI 응답 시간이 초과됐습니다. 이전 결과와 입력은 보존됩니다. 연결을 확인하고 다시 시도해 주세요."); }
    }
}
