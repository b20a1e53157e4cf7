// Stand-in for the company's API: the Administration routes of the server contract.
using System.Globalization;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapAdministration(WebApplication app, State state)
    {
        // Reads are open to admins and testers, writes to admins only.
        Member? Reader(HttpContext context) => state.Caller(context) is { Role: "admin" or "tester" } member ? member : null;
        Member? Writer(HttpContext context) => state.Caller(context) is { Role: "admin" } member ? member : null;
        JsonArray ArrayOf(IEnumerable<JsonNode?> items) => new(items.ToArray());
        JsonObject Point(string key, string label, double value, double? total = null)
        {
            var point = new JsonObject { ["key"] = key, ["label"] = label, ["value"] = value };
            if (total is not null) point["total"] = total;
            return point;
        }

        // AD1: statistics from the stand-in's own accounts and the learning activity events they sent.
        JsonObject Dataset(List<Member> accounts, List<JsonObject> events, DateTimeOffset from, DateTimeOffset until)
        {
            var ids = accounts.Select(x => x.AccountId).ToHashSet();
            events = events.Where(x => ids.Contains(Text(x, "account_id"))).ToList();
            var months = new List<DateTime>();
            for (var month = new DateTime(from.Year, from.Month, 1); month < until.UtcDateTime; month = month.AddMonths(1)) months.Add(month);
            string Platform(JsonObject x) => x["platform"]?.GetValue<string>() ?? "other";
            int Age(Member x) => DateTime.TryParse(x.BirthDate, CultureInfo.InvariantCulture, out var birth) ? (int)((DateTime.UtcNow - birth).TotalDays / 365.25) : -1;
            // Tokens of the whole months the period touches.
            var tokens = state.Tokens.Where(x => ids.Contains(x.AccountId) && months.Any(month => month.ToString("yyyy-MM") == x.Month)).ToList();
            JsonObject Usage(string key, int event_count, List<TokenCount> used) => new()
            {
                ["key"] = key, ["label"] = key, ["event_count"] = event_count, ["input_tokens"] = used.Sum(x => x.Input), ["output_tokens"] = used.Sum(x => x.Output),
                ["monthly_average_tokens"] = used.Sum(x => x.Input + x.Output) / Math.Max(1, months.Count),
                ["token_monthly"] = ArrayOf(months.Select(month => Point(month.ToString("yyyy-MM"), month.ToString("yyyy-MM"), used.Where(x => x.Month == month.ToString("yyyy-MM")).Sum(x => x.Input + x.Output)))),
                ["token_leaders"] = ArrayOf(used.GroupBy(x => x.AccountId).OrderByDescending(group => group.Sum(x => x.Input + x.Output)).Take(10)
                    .Select(group => Point(group.Key, state.FindById(group.Key)?.Name ?? "", group.Sum(x => x.Input + x.Output)))),
            };
            var all = Usage("all", events.Count, tokens);
            var platforms = events.Select(Platform).Concat(tokens.Select(x => x.Platform)).Distinct()
                .Select(key => (JsonNode?)Usage(key, events.Count(x => Platform(x) == key), tokens.Where(x => x.Platform == key).ToList()))
                .Prepend(all);
            // Page time: the seconds between consecutive signals of one presence session within the
            // period, given to the page of the earlier one; a longer gap than PresenceGap ends the stretch.
            // The page shows value / 60 as minutes.
            var page_seconds = new Dictionary<string, double>();
            foreach (var session in state.Presence.Where(x => ids.Contains(x.AccountId)).GroupBy(x => (x.AccountId, x.SessionId)).Select(x => x.OrderBy(signal => signal.At).ToList()))
                foreach (var (earlier, later) in session.Zip(session.Skip(1)))
                    if (earlier.At >= from && earlier.At < until && later.At - earlier.At <= State.PresenceGap)
                        page_seconds[earlier.PageId] = page_seconds.GetValueOrDefault(earlier.PageId) + (later.At - earlier.At).TotalSeconds;
            // Access streak: the run of consecutive active days (Korean time) ending today, where a day
            // is active with a learning activity event or a presence signal; 0 for a member without one today.
            DateOnly Day(DateTimeOffset at) => DateOnly.FromDateTime(at.ToOffset(TimeSpan.FromHours(9)).DateTime);
            int Streak(Member member)
            {
                var days = state.ActivityEvents.Where(x => Text(x, "account_id") == member.AccountId).Select(x => DateTimeOffset.TryParse(x["occurred_at"]?.GetValue<string>(), out var at) ? Day(at) : default)
                    .Concat(state.Presence.Where(x => x.AccountId == member.AccountId).Select(x => Day(x.At))).ToHashSet();
                var streak = 0;
                while (days.Contains(Day(DateTimeOffset.UtcNow).AddDays(-streak))) streak++;
                return streak;
            }
            return new JsonObject
            {
                ["summary"] = new JsonObject
                {
                    ["accounts"] = accounts.Count, ["new_accounts"] = accounts.Count(x => x.CreatedAt >= from && x.CreatedAt < until),
                    ["active_accounts"] = events.Select(x => x["account_id"]!.GetValue<string>()).Distinct().Count(),
                },
                ["monthly_average_tokens"] = all["monthly_average_tokens"]!.DeepClone(),
                ["usage_platforms"] = ArrayOf(platforms),
                ["signups_monthly"] = ArrayOf(months.Select(month => Point(month.ToString("yyyy-MM"), month.ToString("yyyy-MM"), accounts.Count(x => x.CreatedAt.UtcDateTime.Year == month.Year && x.CreatedAt.UtcDateTime.Month == month.Month)))),
                ["age_groups"] = ArrayOf(accounts.Where(x => Age(x) >= 0).GroupBy(x => Age(x) / 10 * 10).OrderBy(x => x.Key).Select(group => Point(group.Key + "s", group.Key + "대", group.Count(), accounts.Count))),
                ["academy_completion"] = ArrayOf(events.GroupBy(x => Text(x, "content_id")).Where(x => x.Key != "").Select(group => Point(group.Key, group.Key,
                    group.Where(x => x["event_type"]?.GetValue<string>() == "content_finished").Select(x => x["account_id"]!.GetValue<string>()).Distinct().Count(),
                    group.Select(x => x["account_id"]!.GetValue<string>()).Distinct().Count()))),
                ["event_participation"] = ArrayOf(state.Posts.Where(x => x.Board == "events" && !x.Removed).Select(post => Point(post.Id, post.Title, post.Joined.Count(x => ids.Contains(x.AccountId)), accounts.Count))),
                ["device_families"] = ArrayOf(events.GroupBy(Platform).Select(group => Point(group.Key, group.Key, group.Count()))),
                ["hourly_active_accounts"] = ArrayOf(Enumerable.Range(0, 24).Select(hour => Point(hour.ToString("D2"), hour + "시",
                    events.Where(x => DateTimeOffset.TryParse(x["occurred_at"]?.GetValue<string>(), out var at) && at.ToOffset(TimeSpan.FromHours(9)).Hour == hour).Select(x => x["account_id"]!.GetValue<string>()).Distinct().Count()))),
                ["token_monthly"] = all["token_monthly"]!.DeepClone(), ["token_leaders"] = all["token_leaders"]!.DeepClone(),
                ["access_streaks"] = ArrayOf(accounts.GroupBy(Streak).OrderBy(x => x.Key).Select(group => Point(group.Key.ToString(), group.Key + "일", group.Count()))),
                ["page_time"] = ArrayOf(page_seconds.Select(x => Point(x.Key, x.Key, Math.Round(x.Value)))),
                ["acquisition_sources"] = ArrayOf(accounts.Where(x => x.AcquisitionSource != "").GroupBy(x => x.AcquisitionSource).Select(group => Point(group.Key, group.Key, group.Count()))),
            };
        }
        app.MapGet("/v3/admin/operations/statistics", (HttpContext context) =>
        {
            if (!DateOnly.TryParseExact(context.Request.Query["start_date"], "yyyy-MM-dd", out var start) || !DateOnly.TryParseExact(context.Request.Query["end_date"], "yyyy-MM-dd", out var end) || end < start)
                return Fail(400, "bad_request", "조회 기간을 확인해 주세요.");
            var from = new DateTimeOffset(start.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            var until = new DateTimeOffset(end.AddDays(1).ToDateTime(TimeOnly.MinValue), TimeSpan.Zero);
            lock (state.Gate)
            {
                if (Reader(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                var events = state.ActivityEvents.Where(x => DateTimeOffset.TryParse(x["occurred_at"]?.GetValue<string>(), out var at) && at >= from && at < until).ToList();
                var accounts = state.Members.Where(x => x.Status != "withdrawn").ToList();
                return Ok(new JsonObject
                {
                    ["members"] = Dataset(accounts.Where(x => x.Role is "student" or "teacher").ToList(), events, from, until),
                    ["administrator_statistics"] = Dataset(accounts.Where(x => x.Role is not ("student" or "teacher")).ToList(), events, from, until),
                });
            }
        });

        // AD2: members found by email or name, with membership, restrictions and live grants.
        app.MapGet("/v3/admin/operations/members", (HttpContext context) =>
        {
            var search = context.Request.Query["search"].ToString().Trim();
            lock (state.Gate)
            {
                if (Reader(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                JsonArray Restrictions(Member member, string kind) => ArrayOf(state.ActiveRestrictions(member, kind).Select(x => (JsonNode?)new JsonObject { ["reason"] = x.Reason, ["ends_at"] = When(x.EndsAt) }));
                var members = state.Members.Where(x => search == "" || x.Email.Contains(search, StringComparison.OrdinalIgnoreCase) || x.Name.Contains(search, StringComparison.OrdinalIgnoreCase) || x.RealName.Contains(search, StringComparison.OrdinalIgnoreCase)).ToList();
                foreach (var x in members) state.RecomputeMembership(x);
                return Ok(new JsonObject
                {
                    ["members"] = ArrayOf(members.Select(x => (JsonNode?)new JsonObject
                    {
                        ["id"] = x.AccountId, ["real_name"] = x.RealName, ["name"] = x.Name, ["email"] = x.Email, ["nickname"] = x.Name, ["role"] = x.Role, ["status"] = x.Status,
                        ["membership"] = new JsonObject { ["plan"] = State.IsPaid(x) ? x.Plan : "free", ["expires_at"] = State.IsPaid(x) ? When(x.PaidUntil!.Value) : null },
                        ["restrictions"] = Restrictions(x, "restrictions"), ["access_restrictions"] = Restrictions(x, "access-restrictions"),
                        ["admin_grants"] = ArrayOf(state.LiveGrants(x).Select(grant => (JsonNode?)new JsonObject { ["id"] = grant.Id, ["ends_at"] = When(grant.EndsAt) })),
                    })),
                });
            }
        });

        // AD3: every class.
        app.MapGet("/v3/admin/operations/classes", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reader(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                return Ok(new JsonObject { ["classes"] = ArrayOf(state.Classes.Select(x => (JsonNode?)new JsonObject { ["id"] = x.Id, ["name"] = x.Name, ["institution_name"] = x.InstitutionName, ["class_status"] = x.Status })) });
            }
        });

        // AD4: the content filter terms.
        JsonObject Term(FilterTerm x) => new()
        {
            ["id"] = x.Id, ["term"] = x.Term, ["language"] = x.Language, ["match_mode"] = x.MatchMode, ["enabled"] = x.Enabled,
            ["scopes"] = ArrayOf(x.Scopes.Select(scope => (JsonNode?)scope)), ["revision"] = x.Revision,
        };
        app.MapGet("/v3/admin/content-filter", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (Reader(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                return Ok(new JsonObject { ["terms"] = ArrayOf(state.FilterTerms.Select(x => (JsonNode?)Term(x))) });
            }
        });

        // AD5: community reports in one state, with an excerpt of what they point at.
        app.MapGet("/v3/admin/community/reports", (HttpContext context) =>
        {
            var report_state = context.Request.Query["state"].ToString() is { Length: > 0 } asked ? asked : "open";
            lock (state.Gate)
            {
                if (Reader(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                string Excerpt(CommunityReport report)
                {
                    var text = report.TargetKind == "post"
                        ? state.Posts.FirstOrDefault(x => x.Id == report.TargetId) is { } post ? post.Title + " · " + post.Body : ""
                        : state.Posts.SelectMany(x => x.Comments).FirstOrDefault(x => x.Id == report.TargetId)?.Body ?? "";
                    return text.Length > 120 ? text[..120] : text;
                }
                return Ok(new JsonObject
                {
                    ["reports"] = ArrayOf(state.Reports.Where(x => x.State == report_state).Select(x => (JsonNode?)new JsonObject
                    {
                        ["id"] = x.Id, ["reason"] = x.ReasonCode, ["detail"] = x.Detail, ["content_excerpt"] = Excerpt(x), ["target_kind"] = x.TargetKind, ["state"] = x.State, ["allowed_actions"] = new JsonArray(),
                    })),
                });
            }
        });

        // AD6: approving a pending operator or mentor.
        app.MapPost("/v3/admin/operations/members/{userId}/approve", (HttpContext context, string userId) =>
        {
            lock (state.Gate)
            {
                if (Writer(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (state.FindById(userId) is not { } member) return NotFound();
                if (member.Role is not ("operator" or "mentor") || member.Status is not ("pending" or "approved")) return Fail(400, "not_pending", "승인할 가입 신청이 아닙니다.");
                member.Status = "approved";
                return Ok(new JsonObject { ["saved"] = true });
            }
        });

        // AD7 and AD8: membership grants; the member is paid while their grants cover now (RecomputeMembership).
        app.MapPost("/v3/admin/operations/members/{userId}/membership-grants", async (HttpContext context, string userId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Writer(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (state.FindById(userId) is not { } member) return NotFound();
                var request_id = Text(body, "request_id");
                if (state.Grants.Any(x => x.Member == member && x.RequestId == request_id && request_id != "")) return Ok(new JsonObject { ["saved"] = true });
                var reason = body["reason"]?.GetValue<string>()?.Trim() ?? "";
                if (!DateTimeOffset.TryParse(body["starts_at"]?.GetValue<string>(), CultureInfo.InvariantCulture, out var start) || !DateTimeOffset.TryParse(body["ends_at"]?.GetValue<string>(), CultureInfo.InvariantCulture, out var end) || end <= start || reason == "")
                    return Fail(400, "invalid_grant", "지급 기간과 사유를 입력해 주세요.");
                var grant = new MembershipGrant { Member = member, RequestId = request_id, StartsAt = start, EndsAt = end, Reason = reason };
                state.Grants.Add(grant);
                state.RecomputeMembership(member);
                return Ok(new JsonObject { ["saved"] = true, ["grant_id"] = grant.Id });
            }
        });
        app.MapDelete("/v3/admin/operations/members/{userId}/membership-grants/{grantId}", (HttpContext context, string userId, string grantId) =>
        {
            lock (state.Gate)
            {
                if (Writer(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (state.Grants.FirstOrDefault(x => x.Id == grantId && x.Member.AccountId == userId) is not { } grant) return NotFound();
                state.Grants.Remove(grant);
                state.RecomputeMembership(grant.Member);
                return Ok(new JsonObject { ["revoked"] = true });
            }
        });

        // AD9: a community or app restriction for some days; admins cannot be restricted.
        app.MapPost("/v3/admin/operations/members/{userId}/{kind}", async (HttpContext context, string userId, string kind) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Writer(context) is not { } admin) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (kind is not ("restrictions" or "access-restrictions") || state.FindById(userId) is not { } member) return NotFound();
                if (member.Role == "admin" || member == admin) return Fail(403, "forbidden", "관리자와 본인에게는 제한을 적용할 수 없습니다.");
                var request_id = Text(body, "request_id");
                if (state.Restrictions.FirstOrDefault(x => x.Member == member && x.RequestId == request_id && request_id != "") is { } earlier)
                    return Ok(new JsonObject { ["saved"] = true, ["ends_at"] = When(earlier.EndsAt) });
                var days = body["days"]?.GetValue<int>() ?? 0;
                var reason = body["reason"]?.GetValue<string>()?.Trim() ?? "";
                if (days is < 1 or > 365 || reason == "") return Fail(400, "invalid_restriction", "제한 종류·기간·사유를 확인해 주세요.");
                var restriction = new MemberRestriction { Member = member, Kind = kind, RequestId = request_id, Reason = reason, EndsAt = DateTimeOffset.UtcNow.AddDays(days) };
                state.Restrictions.Add(restriction);
                return Ok(new JsonObject { ["saved"] = true, ["ends_at"] = When(restriction.EndsAt) });
            }
        });

        // AD10: a report decision; "hidden" hides the reported post or comment.
        app.MapPut("/v3/admin/community/reports/{reportId}", async (HttpContext context, string reportId) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Writer(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (state.Reports.FirstOrDefault(x => x.Id == reportId) is not { } report) return NotFound();
                var action = body["action_taken"]?.GetValue<string>();
                if (action is not ("reviewed" or "dismissed" or "hidden")) return Fail(400, "invalid_action", "신고 처리 종류를 확인해 주세요.");
                report.State = action;
                if (action == "hidden")
                {
                    if (state.Posts.FirstOrDefault(x => x.Id == report.TargetId) is { } post) post.Removed = true;
                    if (state.Posts.SelectMany(x => x.Comments).FirstOrDefault(x => x.Id == report.TargetId) is { } comment) comment.Removed = true;
                }
                return Ok(new JsonObject { ["resolved"] = true });
            }
        });

        // AD11: editing a filter term at the revision the admin saw; a stale revision is answered
        // with a 200 conflict and the current term, and nothing is saved.
        app.MapPut("/v3/admin/content-filter", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (Writer(context) is null) return state.Caller(context) is null ? Unauthorized() : Forbidden();
                if (state.FilterTerms.FirstOrDefault(x => x.Id == body["id"]?.GetValue<string>()) is not { } term) return NotFound();
                if (body["revision"]?.GetValue<int>() != term.Revision) return Ok(new JsonObject { ["status"] = "conflict", ["saved"] = false, ["term"] = Term(term) });
                var text = body["term"]?.GetValue<string>()?.Trim() ?? "";
                var language = body["language"]?.GetValue<string>();
                var mode = body["match_mode"]?.GetValue<string>();
                var scopes = (body["scopes"] as JsonArray ?? []).Select(x => x?.GetValue<string>() ?? "").Distinct().ToList();
                if (text.Length is < 1 or > 80 || language is not ("ko" or "en") || mode is not ("word" or "contains") || scopes.Any(x => x is not ("community" or "agent" or "project")))
                    return Fail(400, "invalid_term", "금칙어 항목을 확인해 주세요.");
                term.Term = text; term.Language = language; term.MatchMode = mode; term.Enabled = body["enabled"]?.GetValue<bool>() == true; term.Scopes = scopes; term.Revision++;
                return Ok(new JsonObject { ["status"] = "saved", ["saved"] = true, ["term"] = Term(term) });
            }
        });
    }
}
