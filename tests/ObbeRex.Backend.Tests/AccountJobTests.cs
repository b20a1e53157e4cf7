/*
 * Tests the account features end to end: each test takes an Installation from fixture.Install or
 * fixture.SignIn, drives its Registration, Authentication, Profile, Withdrawal and Announcements
 * services, and then checks ServiceException codes or statuses along with the Session and
 * Accounts.Token state left behind. Register makes a throwaway account at a fresh GUID address, so
 * tests that edit or delete an account leave the seeded teacher, student and admin accounts alone.
 * The other test classes call Register and Password for the same reason. The xUnit collection
 * attribute makes these classes share one fixture instance and keeps them from running in parallel
 * with each other.
 */
using ObbeRex.Backend.Account.Login;
using ObbeRex.Backend.Account.Signup;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>Registration, sign-in, session, profile and withdrawal jobs, through the app's own services.</summary>
[Collection("stand-in")]
public sealed class AccountJobTests(StandInFixture fixture)
{
    /// <summary>
    /// Every account built by NewAccount gets this password, so callers in other classes sign in
    /// with this constant rather than a literal.
    /// </summary>
    public const string Password = "fresh-pass-1";

    /// <summary>
    /// Only the email varies between accounts. ProfileEditIsReadBack expects the fixed real name
    /// given here back as real_name, and the "website" value is an acquisition source that the
    /// administration statistics test counts.
    /// </summary>
    public static RegistrationInput NewAccount(string email) => new(email, Password, "새회원", "2000.01.01", "010-1234-5678", "homemaker", "", "website", "", true, true, true, false);

    /// <summary>Registers a fresh account (so no other test's writes reach it) and returns its email.</summary>
    public static async Task<string> Register(StandInFixture fixture)
    {
        // The N format gives 32 hex digits with no hyphens, so each call yields an address that no
        // earlier registration has used.
        var email = $"sa-{Guid.NewGuid():N}@stand-in.test";
        // This installation exists only for the registration and is disposed on return, so callers
        // must sign in on an installation of their own.
        using var installation = fixture.Install();
        // A new request id every call, so the registration is never taken as a retry of an earlier
        // one.
        await installation.Registration.RegisterAsync(NewAccount(email), Guid.NewGuid(), default);
        return email;
    }

    [Fact]
    public async Task RegistrationChecksTheEmailAndCreatesTheAccountOnce()
    {
        using var app = fixture.Install();
        var email = $"sa-{Guid.NewGuid():N}@stand-in.test";
        var request = Guid.NewGuid();
        // The address reads as free before registering; the same check must flip to true once the
        // account exists.
        Assert.False(await app.Registration.CheckEmailAsync(email, default));
        await app.Registration.RegisterAsync(NewAccount(email), request, default);
        // A retry of the same request is the same registration; a new request for the address is refused.
        await app.Registration.RegisterAsync(NewAccount(email), request, default);
        Assert.True(await app.Registration.CheckEmailAsync(email, default));
        // The same address under a new request id counts as a second registration and must throw.
        await Assert.ThrowsAsync<ServiceException>(() => app.Registration.RegisterAsync(NewAccount(email), Guid.NewGuid(), default));
    }

    [Fact]
    public async Task SignInRefusesAWrongPasswordAndAsksForConsentFirst()
    {
        var email = await Register(fixture);
        using var app = fixture.Install();
        // With both consent flags true, a wrong password yields auth_failed; with the right
        // password but both flags false, the code is consent_required.
        Assert.Equal("auth_failed", (await Assert.ThrowsAsync<ServiceException>(() => app.Authentication.SignInAsync(email, "wrong-pass-1", true, true, default))).Code);
        Assert.Equal("consent_required", (await Assert.ThrowsAsync<ServiceException>(() => app.Authentication.SignInAsync(email, Password, false, false, default))).Code);
        // Neither refused attempt may leave a token stored.
        Assert.Null(app.Accounts.Token);
        await app.Authentication.SignInAsync(email, Password, true, true, default);
        // A successful sign-in fills the session and stores the same access token in
        // Accounts.Token, which is what RestoreAsync later reads.
        Assert.Equal(email, app.Session.Account!.Email);
        Assert.Equal(app.Session.AccessToken, app.Accounts.Token);
    }

    [Fact]
    public async Task SavedSessionRestoresElsewhereUntilSignOutRevokesIt()
    {
        using var first = await fixture.SignIn("teacher@stand-in.test", "teacher-pass-1");
        using var second = fixture.Install();
        // Copying the stored token is all a second installation needs before RestoreAsync loads
        // the account, here with the seeded teacher's role.
        second.Accounts.Token = first.Accounts.Token;
        await second.Authentication.RestoreAsync(default);
        Assert.Equal("teacher", second.Session.Account!.Role);
        // Sign-out clears only the first installation's token, but it revokes the token on the
        // server, and second still holds a copy of that token.
        await first.Authentication.SignOutAsync(default);
        Assert.Null(first.Accounts.Token);
        // A revoked token answers 401 on restore, so it is dropped and the app stays signed out.
        using var third = fixture.Install();
        third.Accounts.Token = second.Accounts.Token;
        await third.Authentication.RestoreAsync(default);
        Assert.Null(third.Accounts.Token);
        Assert.Null(third.Session.Account);
    }

    [Fact]
    public async Task BrowserSignInReturnsThroughTheLoopbackCallback()
    {
        using var app = fixture.Install();
        // SetResult serves as the open-URL callback, so the flow hands the portal page to the
        // test, which then acts as the browser.
        var opened = new TaskCompletionSource<Uri>();
        // The test plays the browser: it opens the portal's form, posts it and follows the redirect.
        var signing = new PortalBrowserSignIn(app.Configuration, app.Api, app.Authentication, app.Session, opened.SetResult).SignInAsync(default);
        var page = await opened.Task;
        using var browser = new HttpClient(StandInFixture.Handler());
        Assert.Contains("<form", await browser.GetStringAsync(page));
        // The state and callback values from the page's query are posted back with the
        // credentials.
        var query = System.Web.HttpUtility.ParseQueryString(page.Query);
        using var posted = await browser.PostAsync(page, new FormUrlEncodedContent(new Dictionary<string, string> { ["state"] = query["state"]!, ["callback"] = query["callback"]!, ["email"] = "teacher@stand-in.test", ["password"] = "teacher-pass-1" }));
        // The redirect is followed by hand through the Location header, and reaching the callback
        // is what lets signing finish.
        using var returned = await browser.GetAsync(posted.Headers.Location);
        // Awaited only after the callback is reached; awaiting it earlier would never finish,
        // because the test is the only browser.
        await signing;
        Assert.Equal("teacher@stand-in.test", app.Session.Account!.Email);
        Assert.Equal(app.Session.AccessToken, app.Accounts.Token);
    }

    [Fact]
    public async Task PasswordRecoveryIsAccepted()
    {
        using var app = fixture.Install();
        // Passes as long as no exception is thrown; nothing about the recovery message is checked.
        await app.Authentication.SendPasswordRecoveryAsync("student@stand-in.test", default);
    }

    [Fact]
    public async Task ProfileEditIsReadBack()
    {
        using var app = await fixture.SignIn(await Register(fixture), Password);
        Assert.Equal("새회원", (await app.Profile.ReadAsync(default))["profile"].Text("real_name"));
        // The display name is given with surrounding spaces, and the read-back below expects it
        // trimmed.
        await app.Profile.SaveAsync(" 새 닉네임 ", "employee", "한빛상사", null, default);
        var profile = (await app.Profile.ReadAsync(default))["profile"];
        Assert.Equal(("새 닉네임", "employee", "한빛상사"), (profile.Text("display_name"), profile.Text("occupation"), profile.Text("institution_name")));
    }

    [Fact]
    public async Task WithdrawalEndsTheAccountAndItsStatusStaysReadable()
    {
        var email = await Register(fixture);
        using var app = await fixture.SignIn(email, Password);
        // Kept before withdrawal so the dropped token can still be tried directly afterwards.
        var token = app.Accounts.Token;
        // The quote must belong to the signed-in account.
        Assert.Equal(app.Session.Account!.AccountId, (await app.Withdrawal.ReadQuoteAsync(default)).Text("account_id"));
        await app.Withdrawal.SendVerificationEmailAsync(default);
        // A wrong email code is refused and deletes nothing, so the password route that follows
        // still has an account to delete.
        await Assert.ThrowsAsync<ServiceException>(() => app.Withdrawal.DeleteAsync("email", "not-the-code", true, Guid.NewGuid(), default));
        await app.Withdrawal.DeleteAsync("password", Password, true, Guid.NewGuid(), default);
        Assert.Null(app.Session.Account);
        Assert.Null(app.Accounts.Token);
        // Still readable after the session and token are gone, and it reports state completed.
        Assert.Equal("completed", (await app.Withdrawal.ReadSavedStatusAsync(default)).Text("state"));
        // The old token is refused and the account no longer signs in.
        Assert.Equal(401, (await Assert.ThrowsAsync<ServiceException>(() => app.Api.SendAsync("v2/me", token: token))).Status);
        // Signing in with the same credentials is refused, so the account is gone and not just
        // signed out.
        await Assert.ThrowsAsync<ServiceException>(() => app.Authentication.SignInAsync(email, Password, true, true, default));
    }

    [Fact]
    public async Task AdministratorPreviewReadsButRefusesWrites()
    {
        using var app = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        // Called with "free" before the save; the refusal then comes as
        // UnauthorizedAccessException, not as a ServiceException.
        app.AccessPreview.change_mode("free");
        // The save reads the profile first (allowed), then its PUT is refused before it is sent.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => app.Profile.SaveAsync("미리보기 이름", "other", "", null, default));
    }
}

/// <summary>
/// Hiding an announcement is kept per account: the member's hide removes the banner only from the
/// member's own list.
/// </summary>
[Collection("stand-in")]
public sealed class AnnouncementJobTests(StandInFixture fixture)
{
    [Fact]
    public async Task BannerHiddenByOneAccountStaysForOthers()
    {
        using var app = await fixture.SignIn(await AccountJobTests.Register(fixture), AccountJobTests.Password);
        using var signed_out = fixture.Install();
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        // The admin publishes a notice with a random suffix, and the returned id identifies the
        // banner in every list that follows.
        var id = await CommunityJobTests.Publish(admin, "notices", "공지 " + Guid.NewGuid().ToString("N")[..8]);
        Assert.Contains(await app.Announcements.ReadAsync(default), banner => banner.Text("id") == id);
        // The signed-out installation hides permanently and the member hides for today, yet
        // afterwards only the signed-out reader still sees the banner, so a hide made without an
        // account does not hold.
        await signed_out.Announcements.HideAsync(id, "permanent", default);
        await app.Announcements.HideAsync(id, "today", default);
        Assert.DoesNotContain(await app.Announcements.ReadAsync(default), banner => banner.Text("id") == id);
        Assert.Contains(await signed_out.Announcements.ReadAsync(default), banner => banner.Text("id") == id);
    }
}
