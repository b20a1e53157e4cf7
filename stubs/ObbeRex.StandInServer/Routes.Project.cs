// Stand-in for the company's API and portal: the Project routes of the server contract (projects,
// worksheet, invitation, join, collaboration) and the portal's project mentor. The mentor is a language
// model that is not rebuilt here: the stand-in answers with a plain reply built from the message and step.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapProject(WebApplication app, State state)
    {
        // J1: the caller's projects.
        app.MapGet("v3/project/projects", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                return Ok(new JsonObject { ["projects"] = new JsonArray([.. state.Projects.Where(x => x.Roles.ContainsKey(member.AccountId)).Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["name"] = x.Name })]) });
            }
        });

        // J2: a new project owned by the caller; a retried client_request_id gets the same project.
        app.MapPost("v3/project/projects", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
                var request = Text(body, "client_request_id");
                if (name.Length == 0 || name.Length > 100) return Fail(400, "bad_request", "프로젝트 이름을 100자 이내로 입력해 주세요.");
                if (request.Length > 0 && state.ClientRequests.TryGetValue((member.AccountId, request), out var known)) return Ok((JsonObject)known.DeepClone());
                var project = new WorkProject { Name = name };
                project.Roles[member.AccountId] = "owner";
                state.Projects.Add(project);
                var reply = new JsonObject { ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name } };
                if (request.Length > 0) state.ClientRequests[(member.AccountId, request)] = (JsonObject)reply.DeepClone();
                return Ok(reply);
            }
        });

        // J6: joins the project of an invitation code with its role; a member keeps the role already held.
        app.MapPost("v3/project/projects/join", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var code = body["code"]?.GetValue<string>()?.Trim().ToUpperInvariant() ?? "";
                if (!state.Invitations.TryGetValue(code, out var invitation) || state.Projects.FirstOrDefault(x => x.Id == invitation.project) is not { } project)
                    return Fail(404, "invitation_not_found", "초대 코드를 확인해 주세요.");
                project.Roles.TryAdd(member.AccountId, invitation.role);
                return Ok(new JsonObject { ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name }, ["role"] = project.Roles[member.AccountId] });
            }
        });

        // J3: the project, whether the caller may edit, and the stored answers.
        app.MapGet("v3/project/projects/{id}", (HttpContext context, string id) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, id, out var role) is not { } project) return NotFound();
                return Ok(new JsonObject
                {
                    ["project"] = new JsonObject { ["id"] = project.Id, ["name"] = project.Name },
                    ["can_edit"] = role is "owner" or "editor",
                    ["responses"] = new JsonArray([.. project.Answers.Select(x => (JsonNode)new JsonObject { ["question_id"] = x.Key, ["content"] = x.Value.Content, ["revision"] = x.Value.Revision })]),
                });
            }
        });

        // J4: one result per sent answer; applied when base_revision is the stored revision (or the
        // mutation was already applied), otherwise a conflict with the stored answer.
        app.MapPost("v3/project/projects/{id}/worksheet", async (HttpContext context, string id) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, id, out var role) is not { } project) return NotFound();
                if (role is not ("owner" or "editor")) return Forbidden();
                var sent = (body["responses"] as JsonArray ?? []).Select(x => (question: Text(x, "question_id"), content: Text(x, "content"), base_revision: x?["base_revision"]?.GetValue<int>() ?? 0, mutation: Text(x, "mutation_id"))).ToArray();
                if (sent.Any(x => x.question.Length == 0 || x.content.Length > 10000 || x.mutation.Length == 0) || sent.DistinctBy(x => x.question).Count() != sent.Length)
                    return Fail(400, "bad_request", "답변 값이 올바르지 않습니다.");
                var results = new JsonArray();
                foreach (var answer in sent)
                {
                    project.Answers.TryGetValue(answer.question, out var stored);
                    var applied = stored?.MutationId == answer.mutation || answer.base_revision == (stored?.Revision ?? 0);
                    if (applied && stored?.MutationId != answer.mutation) project.Answers[answer.question] = stored = new WorksheetAnswer(answer.content, (stored?.Revision ?? 0) + 1, answer.mutation);
                    results.Add(new JsonObject { ["question_id"] = answer.question, ["status"] = applied ? "applied" : "conflict", ["revision"] = stored?.Revision ?? 0, ["content"] = stored?.Content ?? "" });
                }
                return Ok(new JsonObject { ["results"] = results });
            }
        });

        // J5: the owner makes an invitation code for an editor or a viewer.
        app.MapPost("v3/project/projects/{id}/invitation", async (HttpContext context, string id) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, id, out var role) is not { } project) return NotFound();
                if (role != "owner") return Forbidden();
                var invited = body["role"]?.GetValue<string>();
                if (invited is not ("editor" or "viewer")) return Fail(400, "bad_request", "초대 권한을 확인해 주세요.");
                var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
                state.Invitations[code] = (project.Id, invited);
                return Ok(new JsonObject { ["code"] = code, ["role"] = invited });
            }
        });

        // J7: the members and their roles; only the owner may invite.
        app.MapGet("v3/project/projects/{id}/collaboration", (HttpContext context, string id) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, id, out var role) is not { } project) return NotFound();
                return Ok(new JsonObject
                {
                    ["members"] = new JsonArray([.. project.Roles.Select(x => (JsonNode)new JsonObject { ["display_name"] = state.FindById(x.Key)?.Name ?? "", ["role"] = x.Value })]),
                    ["can_invite"] = role == "owner",
                });
            }
        });

        // M1: the caller's chats on a project step, or the messages of one of them.
        app.MapGet("api/native/project/mentor", (HttpContext context, string? project_id, string? step, string? chat_id) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, project_id ?? "", out _) is not { } project) return NotFound();
                var chats = state.MentorChats.Where(x => x.AccountId == member.AccountId && x.ProjectId == project.Id && x.Step == step);
                if (chat_id is null) return Ok(new JsonObject { ["chats"] = new JsonArray([.. chats.Reverse().Select(x => (JsonNode)new JsonObject { ["id"] = x.Id, ["title"] = x.Title })]) });
                return chats.FirstOrDefault(x => x.Id == chat_id) is { } chat ? Ok(new JsonObject { ["messages"] = new JsonArray([.. chat.Messages.Select(x => x.DeepClone())]) }) : NotFound();
            }
        });

        // M2: the user turn (with its context) and a stand-in mentor reply are added to the chat, which
        // is made when chat_id is null; a retried client_request_id gets the same answer.
        app.MapPost("api/native/project/mentor", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (state.ProjectOf(member, Text(body, "project_id"), out var role) is not { } project) return NotFound();
                if (role is not ("owner" or "editor")) return Forbidden();
                var step = Text(body, "step");
                var chat_id = body["chat_id"]?.GetValue<string>();
                var content = Text(body, "content");
                var mentor_context = Text(body, "context");
                var request = Text(body, "client_request_id");
                if (body["ai_sharing_allowed"]?.GetValue<bool>() != true) return Fail(400, "consent_required", "AI 정보 전송 동의를 먼저 확인해 주세요.");
                if (step is not ("D" or "A" or "B" or "C" or "E" or "F") || content.Trim().Length == 0 || content.Length > 6000 || mentor_context.Length > 30000)
                    return Fail(400, "bad_request", "요청은 6,000자, 답변 문맥은 30,000자 이내로 줄여 주세요.");
                if (request.Length > 0 && state.ClientRequests.TryGetValue((member.AccountId, request), out var known)) return Ok((JsonObject)known.DeepClone());
                MentorChat? chat;
                if (chat_id is null) state.MentorChats.Add(chat = new MentorChat { AccountId = member.AccountId, ProjectId = project.Id, Step = step, Title = content.Trim().Length > 30 ? content.Trim()[..30] + "…" : content.Trim() });
                else if ((chat = state.MentorChats.FirstOrDefault(x => x.Id == chat_id && x.AccountId == member.AccountId && x.ProjectId == project.Id && x.Step == step)) is null) return NotFound();
                chat.Messages.Add(new JsonObject { ["role"] = "user", ["content"] = mentor_context.Length > 0 ? mentor_context + "\n\n내 요청:\n" + content : content });
                chat.Messages.Add(new JsonObject { ["role"] = "assistant", ["content"] = $"{step} 단계 멘토예요. \"{content.Trim()}\"에 대해 함께 생각해 봐요. 이 단계의 질문에 비추어 답을 한 문장씩 다듬고, 근거가 되는 예를 하나 덧붙여 보세요." });
                state.CountTokens(member, Text(chat.Messages[^2], "content"), Text(chat.Messages[^1], "content"));
                var reply = new JsonObject { ["chat"] = new JsonObject { ["id"] = chat.Id, ["title"] = chat.Title }, ["messages"] = new JsonArray([.. chat.Messages.Select(x => x.DeepClone())]) };
                if (request.Length > 0) state.ClientRequests[(member.AccountId, request)] = (JsonObject)reply.DeepClone();
                return Ok(reply);
            }
        });
    }
}
