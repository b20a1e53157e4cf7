// Stand-in for the company's API: the Account routes of the server contract (sign-in A1-A6 and the
// portal's browser sign-in pages, profile P1-P2, withdrawal W1-W5, registration R1-R3, billing
// B1-B3, banners N1-N2). No mail is sent and no payment can be made here.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public static partial class StandInServer
{
    private static void MapAccount(WebApplication app, State state)
    {
        static bool Yes(JsonObject body, string key) => body[key]?.GetValue<bool>() == true;
        static JsonObject Data(string file) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file)))!.AsObject();
        static bool Loopback(string callback) => Uri.TryCreate(callback, UriKind.Absolute, out var target) && target.Scheme == "http" && target.Host == "127.0.0.1" && target.AbsolutePath == "/callback" && target.Query.Length == 0;
        // The account an email and password sign in with; a withdrawn account no longer signs in.
        Member? Check(string email, string password) => state.FindByEmail(email) is { Status: not "withdrawn" } member && member.Password == password ? member : null;
        static JsonObject Profile(Member member) => new()
        {
            ["account_id"] = member.AccountId, ["display_name"] = member.Name, ["email"] = member.Email, ["real_name"] = member.RealName,
            ["birth_date"] = member.BirthDate, ["gender"] = member.Gender, ["phone"] = member.Phone, ["occupation"] = member.Occupation,
            ["institution_name"] = member.InstitutionName, ["avatar_url"] = member.AvatarUrl,
        };
        // Paid only while an admin grant runs; checkout never sets it.
        static JsonObject Membership(Member member)
        {
            bool paid = member.PaidUntil > DateTimeOffset.UtcNow;
            return new() { ["account_id"] = member.AccountId, ["plan"] = paid ? member.Plan : "free", ["status"] = paid ? "active" : "inactive", ["expires_at"] = When(member.PaidUntil) };
        }

        // ---- A1-A6: Supabase-style sign-in, then the service session ----
        app.MapPost("/auth/v1/token", async (HttpContext context) =>
        {
            var body = await Body(context);
            // Only the password grant is served here. A refresh_token grant, which Supabase also
            // accepts at this path, gets the 400, so a client cannot renew the token this stub
            // hands out.
            if (context.Request.Query["grant_type"] != "password") return Fail(400, "unsupported_grant_type", "지원하지 않는 로그인 방식입니다.");
            lock (state.Gate)
            {
                if (Check(Text(body, "email"), Text(body, "password")) is not { } member) return Fail(400, "invalid_credentials", "이메일 또는 비밀번호가 올바르지 않습니다.");
                var token = Hex();
                state.AuthTokens[token] = member;
                // Supabase answers with a signed JWT, a refresh token and the user object. This
                // stub answers with the token from Hex() and gives neither a refresh token nor the
                // user. The expires_in of 3600 is only echoed: nothing is stored with the token
                // but the member, and the token stays in AuthTokens until a session request
                // removes it.
                return Ok(new JsonObject { ["access_token"] = token, ["token_type"] = "bearer", ["expires_in"] = 3600 });
            }
        });
        app.MapPost("/auth/v1/recover", async (HttpContext context) =>
        {
            // Like Supabase, it answers the same whether or not the address has an account.
            Console.WriteLine($"[stand-in] password recovery asked for {Text(await Body(context), "email")}: no mail is sent");
            return Ok(new JsonObject());
        });
        app.MapPost("/v3/auth/session", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                // An auth token is good for one session request.
                if (Bearer(context) is not { } auth || !state.AuthTokens.Remove(auth, out var member) || member.Status == "withdrawn") return Unauthorized();
                if (Yes(body, "accept_terms") && Yes(body, "accept_privacy") && Yes(body, "confirm_age") && Text(body, "document_version").Length > 0) member.Consented = true;
                if (!member.Consented) return Fail(403, "consent_required", "이용약관과 개인정보 처리방침에 동의하고 만 14세 이상인지 확인해 주세요.");
                return Ok(new JsonObject { ["access_token"] = state.IssueServiceToken(member), ["account"] = member.ToAccount() });
            }
        });
        app.MapPost("/v3/auth/app-session", (HttpContext context) => { lock (state.Gate) return state.Caller(context) is null ? Unauthorized() : Ok(new JsonObject { ["registered"] = true }); });
        app.MapGet("/v2/me", (HttpContext context) => { lock (state.Gate) return state.Caller(context) is { } member ? Ok(member.ToAccount()) : Unauthorized(); });
        app.MapPost("/v3/auth/logout", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is null) return Unauthorized();
                state.ServiceTokens.Remove(Bearer(context)!);
                return Ok(new JsonObject { ["revoked"] = true });
            }
        });

        // ---- The portal's browser sign-in: a bare form, then the app's loopback callback ----
        static IResult SignInPage(HttpContext context, string callback, string returned_state, string message)
        {
            static string E(string value) => WebUtility.HtmlEncode(value);
            if (context.Request.Query["provider"].ToString() is { Length: > 0 } provider) message = $"{provider} 로그인은 시험용 서버에 없어 이메일로 로그인합니다. " + message;
            return Results.Content($"""
                <!doctype html><html lang="ko"><head><meta charset="utf-8"><title>ObbeRex 로그인 (시험용 서버)</title></head><body>
                <h1>ObbeRex 로그인 (시험용 서버)</h1><p>{E(message)}</p>
                <form method="post" action="{E(context.Request.Path + context.Request.QueryString)}">
                <input type="hidden" name="state" value="{E(returned_state)}"><input type="hidden" name="callback" value="{E(callback)}">
                <p><label>이메일 <input name="email" type="email" required></label></p>
                <p><label>비밀번호 <input name="password" type="password" required></label></p>
                <p><label><input name="consent" type="checkbox"> 이용약관과 개인정보 처리방침에 동의하며 만 14세 이상입니다</label></p>
                <p><button type="submit">로그인</button> <button type="submit" name="cancel" value="1" formnovalidate>취소</button></p>
                </form></body></html>
                """, "text/html; charset=utf-8");
        }
        foreach (var path in new[] { "/extension/connect", "/auth/native" })
        {
            app.MapGet(path, (HttpContext context) => Loopback(context.Request.Query["callback"].ToString())
                ? SignInPage(context, context.Request.Query["callback"].ToString(), context.Request.Query["state"].ToString(), "")
                : Fail(400, "bad_request", "앱의 로그인 복귀 주소가 올바르지 않습니다."));
            app.MapPost(path, async (HttpContext context) =>
            {
                var form = await context.Request.ReadFormAsync();
                string callback = form["callback"].ToString(), returned_state = form["state"].ToString();
                if (!Loopback(callback)) return Fail(400, "bad_request", "앱의 로그인 복귀 주소가 올바르지 않습니다.");
                string back = callback + "?state=" + Uri.EscapeDataString(returned_state);
                if (form.ContainsKey("cancel")) return Results.Redirect(back + "&error=access_denied");
                lock (state.Gate)
                {
                    if (Check(form["email"].ToString(), form["password"].ToString()) is not { } member) return SignInPage(context, callback, returned_state, "이메일 또는 비밀번호가 올바르지 않습니다.");
                    if (!member.Consented && form["consent"] != "on") return SignInPage(context, callback, returned_state, "약관 동의와 연령 확인이 필요합니다.");
                    member.Consented = true;
                    return Results.Redirect(back + "&token=" + state.IssueServiceToken(member));
                }
            });
        }

        // ---- P1-P2: profile ----
        app.MapGet("/v3/account/profile", (HttpContext context) => { lock (state.Gate) return state.Caller(context) is { } member ? Ok(new JsonObject { ["profile"] = Profile(member) }) : Unauthorized(); });
        app.MapPut("/v3/account/profile", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                if (body.ContainsKey("display_name") && Text(body, "display_name").Trim() is not { Length: >= 1 and <= 100 }) return Fail(400, "bad_request", "닉네임을 확인해 주세요.");
                if (body.ContainsKey("display_name")) member.Name = Text(body, "display_name").Trim();
                if (body.ContainsKey("occupation")) member.Occupation = Text(body, "occupation");
                if (body.ContainsKey("institution_name")) member.InstitutionName = Text(body, "institution_name");
                return Ok(new JsonObject { ["profile"] = Profile(member) });
            }
        });

        // ---- W1-W5: withdrawal ----
        app.MapGet("/v3/account/withdrawal", (HttpContext context) =>
        {
            lock (state.Gate)
                return state.Caller(context) is { } member
                    ? Ok(new JsonObject { ["account_id"] = member.AccountId, ["email"] = member.Email, ["verification_methods"] = new JsonArray("password", "email"), ["membership"] = Membership(member) })
                    : Unauthorized();
        });
        app.MapPost("/v3/account/withdrawal/email", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);
                state.WithdrawalCodes[member.AccountId] = code;
                Console.WriteLine($"[stand-in] withdrawal code for {member.Email}: {code} (no mail is sent)");
                return Ok(new JsonObject { ["sent"] = true });
            }
        });
        app.MapPost("/v3/account/withdrawal/verify", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                string request_id = Text(body, "request_id");
                // With method "email" the email field carries the code the user typed.
                bool verified = Text(body, "method") switch
                {
                    "password" => Text(body, "password") == member.Password,
                    "email" => state.WithdrawalCodes.TryGetValue(member.AccountId, out var code) && Text(body, "email") == code,
                    _ => false,
                };
                if (!Guid.TryParse(request_id, out _) || state.Withdrawals.TryGetValue(request_id, out var withdrawal) && withdrawal.Member != member) return Fail(400, "bad_request", "요청 번호가 올바르지 않습니다.");
                if (!verified) return Fail(400, "verification_failed", "본인 확인에 실패했어요. 입력한 값을 확인해 주세요.");
                // A retry of the same request gets the same proof and status token.
                withdrawal ??= state.Withdrawals[request_id] = new Withdrawal { Member = member, Proof = Hex(), StatusToken = Hex() };
                return Ok(new JsonObject { ["verified"] = true, ["proof"] = withdrawal.Proof, ["status_token"] = withdrawal.StatusToken });
            }
        });
        app.MapPost("/v3/account/withdrawal", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                string request_id = Text(body, "request_id");
                if (!state.Withdrawals.TryGetValue(request_id, out var withdrawal) || withdrawal.Proof != Text(body, "proof") || withdrawal.StatusToken != Text(body, "status_token"))
                    return Fail(400, "verification_required", "본인 확인을 다시 해 주세요.");
                // The stand-in withdraws at once; a retry after that gets the same answer, though the
                // account's tokens no longer work.
                if (withdrawal.State is null)
                {
                    if (state.Caller(context) != withdrawal.Member) return Unauthorized();
                    if (!Yes(body, "confirmed") || !Yes(body, "current_provider_confirmed")) return Fail(400, "confirmation_required", "탈퇴 최종 확인이 필요합니다.");
                    withdrawal.Member.Status = "withdrawn";
                    withdrawal.State = "completed";
                }
                return Ok(new JsonObject { ["accepted"] = true, ["request_id"] = request_id });
            }
        });
        // Readable with the status token alone: the app has already signed out.
        app.MapPost("/v3/account/withdrawal/status", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
                return state.Withdrawals.TryGetValue(Text(body, "request_id"), out var withdrawal) && withdrawal.StatusToken == Text(body, "status_token") && withdrawal.State is not null
                    ? Ok(new JsonObject { ["request_id"] = Text(body, "request_id"), ["state"] = withdrawal.State })
                    : Fail(404, "not_found", "접수된 탈퇴 요청을 찾지 못했어요.");
        });

        // ---- R1-R3: registration ----
        app.MapGet("/v3/registration/capabilities", () => Ok(new JsonObject { ["manual_registration_enabled"] = true, ["manual_registration_clients"] = new JsonArray("windows") }));
        app.MapPost("/v3/registration/email-check", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate) return Ok(new JsonObject { ["exists"] = state.FindByEmail(Text(body, "email")) is not null });
        });
        app.MapPost("/v3/registration/manual-account", async (HttpContext context) =>
        {
            var body = await Body(context);
            var profile = body["profile"] as JsonObject ?? [];
            lock (state.Gate)
            {
                string key = "registration:" + Text(body, "request_id"), email = Text(body, "email").Trim(), password = Text(body, "password");
                if (state.Replies.TryGetValue(key, out var reply)) return Ok(reply);
                // confirm_age14 is always false from the app, so it is not checked.
                if (!Guid.TryParse(Text(body, "request_id"), out _) || !System.Net.Mail.MailAddress.TryCreate(email, out _) || password.Length < 8 || Text(profile, "real_name").Trim().Length == 0
                    || !DateOnly.TryParseExact(Text(profile, "birth_date"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) || !Yes(body, "accept_terms") || !Yes(body, "accept_privacy"))
                    return Fail(400, "bad_request", "가입 정보를 확인해 주세요.");
                if (state.FindByEmail(email) is not null) return Fail(409, "email_exists", "이미 가입된 이메일입니다.");
                // No mail can be sent, so the address counts as confirmed at once; the app's own terms
                // and age consent (A3) is still asked at the first sign-in.
                state.Members.Add(new Member
                {
                    Email = email, Password = password, Name = Text(profile, "real_name").Trim(), RealName = Text(profile, "real_name").Trim(),
                    BirthDate = Text(profile, "birth_date"), Phone = Text(profile, "phone_number"), Occupation = Text(body, "occupation"), InstitutionName = State.SchoolName(Text(body, "school_level"), Text(body, "school_id")) ?? Text(body, "company_name"),
                    AcquisitionSource = Text(body, "acquisition_source"),
                });
                Console.WriteLine($"[stand-in] registered {email}: the confirmation mail is not sent, the address counts as confirmed");
                state.Replies[key] = reply = new JsonObject { ["account_created"] = true, ["email_confirmation_required"] = true };
                return Ok(reply);
            }
        });

        // ---- B1-B3: billing (catalog from billing_catalog.json; no payment can be made here) ----
        app.MapGet("/v3/billing/membership", (HttpContext context) => { lock (state.Gate) return state.Caller(context) is { } member ? Ok(Membership(member)) : Unauthorized(); });
        app.MapGet("/v3/billing/catalog", () => Ok(Data("billing_catalog.json")));
        app.MapPost("/v3/billing/toss/checkout", async (HttpContext context) =>
        {
            var body = await Body(context);
            lock (state.Gate)
            {
                if (state.Caller(context) is not { } member) return Unauthorized();
                string plan = Text(body, "plan"), key = "checkout:" + member.AccountId + ":" + Text(body, "request_id");
                if (plan is not ("basic" or "annual") || !Guid.TryParse(Text(body, "request_id"), out _)) return Fail(400, "bad_request", "요금제를 확인해 주세요.");
                if (!state.Replies.TryGetValue(key, out var reply))
                {
                    var id = Guid.NewGuid().ToString();
                    state.CheckoutPages[id] = plan;
                    state.Replies[key] = reply = new JsonObject { ["checkout_url"] = Origin(context) + "/v3/billing/toss/checkout-pages/" + id };
                }
                return Ok(reply);
            }
        });
        app.MapGet("/v3/billing/toss/checkout-pages/{id}", (string id) =>
        {
            lock (state.Gate) if (!state.CheckoutPages.ContainsKey(id)) return NotFound();
            return Results.Content("""
                <!doctype html><html lang="ko"><head><meta charset="utf-8"><title>ObbeRex 결제 (시험용 서버)</title></head><body>
                <h1>결제할 수 없습니다</h1><p>이 서버는 시험용이라 결제를 받지 않습니다. 이용권은 바뀌지 않습니다.</p>
                <p lang="en">This is a stand-in server: no payment can be made here, and the membership does not change.</p>
                </body></html>
                """, "text/html; charset=utf-8");
        });

        // ---- N1-N2: banners (the live posts of the notices board, newest first), hidden per account ----
        app.MapGet("/v3/community/banners", (HttpContext context) =>
        {
            lock (state.Gate)
            {
                var hides = state.Caller(context) is { } member && state.BannerHides.TryGetValue(member.AccountId, out var kept) ? kept : [];
                var banners = state.Posts.Where(post => post.Board == "notices" && !post.Removed && !(hides.TryGetValue(post.Id, out var until) && until > DateTimeOffset.Now))
                    .OrderByDescending(post => post.CreatedAt).Select(post => (JsonNode?)new JsonObject { ["id"] = post.Id, ["title"] = post.Title, ["body"] = post.Body });
                return Ok(new JsonObject { ["banners"] = new JsonArray(banners.ToArray()) });
            }
        });
        app.MapPut("/v3/community/banners/{id}/hide", async (HttpContext context, string id) =>
        {
            var body = await Body(context);
            string mode = Text(body, "duration_mode");
            if (mode is not ("today" or "permanent")) return Fail(400, "bad_request", "닫기 범위를 확인해 주세요.");
            lock (state.Gate)
            {
                if (state.Posts.FirstOrDefault(post => post.Id == id && post.Board == "notices" && !post.Removed) is null) return NotFound();
                // Without a sign-in there is no account to keep the hide for.
                if (state.Caller(context) is not { } member) return Ok(new JsonObject { ["hidden"] = false });
                var until = mode == "today" ? new DateTimeOffset(DateTime.Today.AddDays(1)) : DateTimeOffset.MaxValue;
                if (!state.BannerHides.TryGetValue(member.AccountId, out var hides)) state.BannerHides[member.AccountId] = hides = [];
                hides[id] = until;
                return Ok(new JsonObject { ["hidden"] = true, ["duration_mode"] = mode });
            }
        });
    }
}
