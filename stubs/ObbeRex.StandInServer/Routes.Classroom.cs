// Stand-in for the company's API: the Classroom routes of the server contract.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapClassroom(WebApplication app, State state)
    {
        // C1: the caller's classes, managed or applied to.
        app.MapGet("/v3/classes", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                var classes = new JsonArray();
                foreach (var classroom in state.Classes)
                {
                    var manages = classroom.Manager == caller;
                    var admission = classroom.AdmissionOf(caller);
                    if (!manages && admission is null) continue;
                    var open = classroom.Status == "open";
                    var item = new JsonObject
                    {
                        ["id"] = classroom.Id, ["name"] = classroom.Name, ["institution_name"] = classroom.InstitutionName,
                        ["scheduled_start_at"] = classroom.StartsAt, ["scheduled_end_at"] = classroom.EndsAt, ["class_status"] = classroom.Status,
                        ["admission_state"] = manages ? "manager" : admission!.State, ["can_manage"] = manages,
                        ["can_view_details"] = manages || admission!.State == "approved", ["join_code"] = manages && open ? classroom.JoinCode : "",
                    };
                    if (manages) item["member_count"] = classroom.Admissions.Count(x => x.State == "approved");
                    classes.Add(item);
                }
                return Ok(new JsonObject { ["can_create"] = caller.Role is "admin" or "teacher", ["classes"] = classes });
            }
        });

        // C2: a pending admission to the open class holding the code.
        app.MapPost("/v3/classes/join", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (caller.Role == "tester") return Forbidden();
                var code = Text(body, "code");
                var classroom = state.Classes.FirstOrDefault(x => x.JoinCode == code && x.Status == "open");
                if (classroom is null) return Fail(404, "class_not_found", "수업 코드를 찾을 수 없습니다.");
                if (classroom.Manager == caller) return Fail(400, "own_class", "담당 수업에는 신청할 수 없습니다.");
                if (classroom.AdmissionOf(caller) is null)
                {
                    var removed = classroom.Admissions.FirstOrDefault(x => x.Member == caller);
                    if (removed is null) classroom.Admissions.Add(new Admission { Member = caller });
                    else { removed.State = "pending"; removed.Revision++; }
                }
                return Ok(new JsonObject { ["class_id"] = classroom.Id });
            }
        });

        // C3: teachers and admins create a class; the request_id makes a retry return the same class.
        app.MapPost("/v3/classes", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (caller.Role is not ("admin" or "teacher")) return Forbidden();
                var request_id = Text(body, "request_id");
                var classroom = state.Classes.FirstOrDefault(x => x.Manager == caller && x.RequestId == request_id && request_id != "");
                if (classroom is null)
                {
                    var name = body["name"]?.GetValue<string>()?.Trim() ?? "";
                    var institution = body["institution"]?.GetValue<string>()?.Trim() ?? "";
                    var starts_at = Text(body, "starts_at");
                    var ends_at = Text(body, "ends_at");
                    if (name == "" || institution == "" || !DateTimeOffset.TryParse(starts_at, out var start) || !DateTimeOffset.TryParse(ends_at, out var end) || end <= start)
                        return Fail(400, "invalid_class", "수업명·기관명·시작과 종료 시간을 확인해 주세요.");
                    classroom = new SchoolClass { Manager = caller, RequestId = request_id, Name = name, InstitutionName = institution, StartsAt = starts_at, EndsAt = ends_at, JoinCode = state.NewJoinCode() };
                    state.Classes.Add(classroom);
                }
                return Ok(new JsonObject { ["class_id"] = classroom.Id, ["join_code"] = classroom.JoinCode });
            }
        });

        // C4: admissions, roster and closure, for the class's managers; testers read them from the administration page.
        app.MapGet("/v3/classes/{classId}/{section}", (HttpContext context, string classId, string section) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                if (!State.Manages(caller, classroom) && caller.Role != "tester") return Forbidden();
                var members = new JsonArray();
                switch (section)
                {
                    case "admissions":
                        foreach (var x in classroom.Admissions.Where(x => x.State != "removed"))
                            members.Add(new JsonObject { ["id"] = x.Member.AccountId, ["revision"] = x.Revision, ["real_name"] = x.Member.RealName, ["nickname"] = x.Member.Name, ["email"] = x.Member.Email, ["state"] = x.State });
                        return Ok(new JsonObject { ["members"] = members });
                    case "roster":
                        foreach (var x in classroom.Admissions.Where(x => x.State == "approved"))
                            members.Add(new JsonObject { ["real_name"] = x.Member.RealName, ["email"] = x.Member.Email, ["nickname"] = x.Member.Name, ["is_online"] = state.Presence.Any(p => p.AccountId == x.Member.AccountId && p.At > DateTimeOffset.UtcNow - State.PresenceGap), ["monthly_tokens"] = state.Tokens.Where(t => t.AccountId == x.Member.AccountId && t.Month == DateTimeOffset.UtcNow.ToString("yyyy-MM")).Sum(t => t.Input + t.Output), ["worksheets"] = state.WorksheetsOf(x.Member), ["progress"] = state.LearningOf(x.Member) });
                        return Ok(new JsonObject { ["members"] = members });
                    case "closure":
                        // Closable once the survey runs and every approved member has answered it.
                        return Ok(new JsonObject { ["can_close"] = classroom.Status == "open" && classroom.Survey.State == "active" && classroom.Admissions.Where(x => x.State == "approved").All(x => classroom.Survey.Submissions.ContainsKey(x.Member)) });
                    default:
                        return NotFound();
                }
            }
        });

        // C5 and C6: approve or remove an admission at the revision the manager saw. A decision on a
        // stale revision is refused unless the admission already stands as asked (a retry).
        IResult Decide(HttpContext context, string classId, string memberId, JsonObject body, bool week_pass)
        {
            if (state.Caller(context) is not { } caller) return Unauthorized();
            if (state.FindClass(classId) is not { } classroom) return NotFound();
            if (week_pass ? caller.Role != "admin" : !State.Manages(caller, classroom)) return Forbidden();
            if (classroom.Status != "open") return Fail(400, "class_closed", "마감된 수업입니다.");
            var admission = classroom.Admissions.FirstOrDefault(x => x.Member.AccountId == memberId && x.State != "removed");
            if (admission is null) return NotFound();
            var action = week_pass ? "approve" : body["action"]?.GetValue<string>();
            if (action is not ("approve" or "remove")) return Fail(400, "invalid_action", "처리 종류를 확인해 주세요.");
            var target = action == "approve" ? "approved" : "removed";
            if (body["revision"]?.GetValue<int>() != admission.Revision)
                return admission.State == target ? Ok(new JsonObject { ["class_id"] = classroom.Id })
                    : Fail(409, "revision_conflict", "신청 정보가 바뀌었습니다. 새로고침한 뒤 다시 확인해 주세요.");
            admission.State = target; admission.Revision++;
            if (week_pass)
            {
                // Seven days after the member's existing access, as a grant the admin can revoke.
                var request_id = Text(body, "request_id");
                var start = admission.Member.PaidUntil > DateTimeOffset.UtcNow ? admission.Member.PaidUntil.Value : DateTimeOffset.UtcNow;
                state.Grants.Add(new MembershipGrant { Member = admission.Member, RequestId = request_id, StartsAt = start, EndsAt = start.AddDays(7), Reason = "수업 승인 7일 이용권" });
                state.RecomputeMembership(admission.Member);
            }
            return Ok(new JsonObject { ["class_id"] = classroom.Id });
        }
        app.MapPut("/v3/classes/{classId}/admissions/{memberId}", async (HttpContext context, string classId, string memberId) =>
        {
            var body = await Body(context);
            lock (state.Gate) return Decide(context, classId, memberId, body, false);
        });
        app.MapPost("/v3/admin/operations/classes/{classId}/admissions/{memberId}/approve-with-week-pass", async (HttpContext context, string classId, string memberId) =>
        {
            var body = await Body(context);
            lock (state.Gate) return Decide(context, classId, memberId, body, true);
        });

        // C7: the manager closes the class after confirming.
        app.MapPost("/v3/classes/{classId}/close", async (HttpContext context, string classId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                if (!State.Manages(caller, classroom)) return Forbidden();
                if (body["confirmed"]?.GetValue<bool>() != true) return Fail(400, "confirmation_required", "마감 확인이 필요합니다.");
                classroom.Status = "closed"; classroom.Survey.State = "closed";
                return Ok(new JsonObject { ["class_id"] = classroom.Id, ["class_status"] = classroom.Status });
            }
        });

        JsonObject Presentation(ClassSurvey survey) => new()
        {
            ["questions_en"] = new JsonArray(survey.QuestionsEn.Select(x => (JsonNode?)x).ToArray()), ["comment_prompt_en"] = survey.CommentPromptEn,
            ["sections"] = new JsonArray(new JsonObject { ["title"] = "수업 평가", ["title_en"] = "Class review", ["question_indices"] = new JsonArray(Enumerable.Range(0, survey.Questions.Count).Select(x => (JsonNode?)x).ToArray()), ["comment_prompt"] = survey.SectionPrompt, ["comment_prompt_en"] = survey.SectionPromptEn }),
        };

        // S1: the survey as a member or manager sees it.
        app.MapGet("/v3/classes/{classId}/survey", (HttpContext context, string classId) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                var manages = State.Manages(caller, classroom);
                if (!manages && classroom.AdmissionOf(caller)?.State != "approved") return Forbidden();
                var survey = classroom.Survey;
                return Ok(new JsonObject
                {
                    ["class_name"] = classroom.Name, ["title"] = survey.Title, ["state"] = survey.State, ["submitted"] = survey.Submissions.ContainsKey(caller),
                    ["can_manage"] = manages, ["questions"] = new JsonArray(survey.Questions.Select(x => (JsonNode?)x).ToArray()), ["comment_prompt"] = survey.CommentPrompt,
                    ["presentation"] = Presentation(survey),
                });
            }
        });

        // S2: results computed from the submissions, for managers.
        app.MapGet("/v3/classes/{classId}/survey/results", (HttpContext context, string classId) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                if (!State.Manages(caller, classroom)) return Forbidden();
                var survey = classroom.Survey;
                var submissions = survey.Submissions.Values.ToList();
                var questions = new JsonArray();
                for (var index = 0; index < survey.Questions.Count; index++)
                {
                    var ratings = submissions.Where(x => x.Ratings.Length > index).Select(x => x.Ratings[index]).ToList();
                    var distribution = new JsonArray();
                    for (var rating = 1; rating <= 5; rating++)
                    {
                        var count = ratings.Count(x => x == rating);
                        distribution.Add(new JsonObject { ["rating"] = rating, ["count"] = count, ["percentage"] = ratings.Count == 0 ? 0 : Math.Round(100.0 * count / ratings.Count, 1) });
                    }
                    questions.Add(new JsonObject { ["text"] = survey.Questions[index], ["average"] = ratings.Count == 0 ? 0 : Math.Round(ratings.Average(), 2), ["distribution"] = distribution });
                }
                return Ok(new JsonObject
                {
                    ["class_name"] = classroom.Name, ["completed_count"] = submissions.Count, ["questions"] = questions,
                    ["comments"] = new JsonArray(submissions.Where(x => x.Comment is not null).Select(x => (JsonNode?)x.Comment).ToArray()), ["presentation"] = Presentation(survey),
                });
            }
        });

        // S3: the class's manager starts the survey with its questions.
        app.MapPost("/v3/classes/{classId}/survey/start", async (HttpContext context, string classId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                if (!State.Manages(caller, classroom)) return Forbidden();
                var questions = (body["questions"] as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? "").ToList();
                if (questions.Count == 0 || questions.Any(string.IsNullOrWhiteSpace)) return Fail(400, "invalid_survey", "설문 문항을 확인해 주세요.");
                var survey = classroom.Survey;
                if (survey.State == "not_started")
                {
                    survey.Title = body["title"]?.GetValue<string>() ?? survey.Title; survey.Questions = questions;
                    survey.CommentPrompt = Text(body, "comment_prompt"); survey.State = "active";
                }
                return Ok(new JsonObject { ["state"] = survey.State });
            }
        });

        // S4: an approved member answers the active survey once.
        app.MapPost("/v3/classes/{classId}/survey/submit", async (HttpContext context, string classId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                if (state.FindClass(classId) is not { } classroom) return NotFound();
                if (caller.Role == "tester" || classroom.AdmissionOf(caller)?.State != "approved") return Forbidden();
                var survey = classroom.Survey;
                if (survey.State != "active") return Fail(400, "survey_not_active", "진행 중인 설문이 없습니다.");
                if (survey.Submissions.ContainsKey(caller)) return Fail(400, "already_submitted", "이미 제출한 설문입니다.");
                var ratings = (body["ratings"] as JsonArray ?? []).Select(x => x?.GetValue<int>() ?? 0).ToArray();
                if (ratings.Length != survey.Questions.Count || ratings.Any(x => x is < 1 or > 5)) return Fail(400, "invalid_ratings", "모든 문항에서 1~5 중 하나를 선택해 주세요.");
                survey.Submissions[caller] = (ratings, body["comment"]?.GetValue<string>());
                return Ok(new JsonObject { ["submitted"] = true });
            }
        });

        // S5: active surveys the caller has not answered yet.
        app.MapGet("/v3/classes/surveys/pending", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } caller) return Unauthorized();
                var surveys = new JsonArray();
                foreach (var classroom in state.Classes.Where(x => x.AdmissionOf(caller)?.State == "approved" && x.Survey.State == "active" && !x.Survey.Submissions.ContainsKey(caller)))
                    surveys.Add(new JsonObject { ["class_id"] = classroom.Id, ["class_name"] = classroom.Name, ["title"] = classroom.Survey.Title });
                return Ok(new JsonObject { ["surveys"] = surveys });
            }
        });
    }
}
