/*
 * Tests the administration services with the seeded admin and tester accounts, often pairing an
 * admin action with a fresh member from CommunityJobTests.NewMember and reading the result back
 * through Administration.ReadAsync. ReadAsync takes a section ("members", "statistics", "reports",
 * "filter"), a search text, a state filter and a date range; every call here passes Today for both
 * ends of the range. Counts are asserted with >= because other tests in the collection add
 * accounts and events to the same server.
 */
using System.Text.Json.Nodes;
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>Statistics, members, grants, restrictions, reports and the content filter, through the app's own services.</summary>
[Collection("stand-in")]
public sealed class AdministrationJobTests(StandInFixture fixture)
{
    /// <summary>
    /// Worked out once from the UTC clock, so every query in the class asks about the same day.
    /// </summary>
    private static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.UtcNow);

    /// <summary>
    /// Searches the members section by an email fragment and demands exactly one hit; Single throws
    /// on zero or several matches.
    /// </summary>
    private static async Task<JsonNode> Member(Installation admin, string email) =>
        (await admin.Administration.ReadAsync("members", email, "", Today, Today, default)).Items("members").Single();

    [Fact]
    public async Task StatisticsCountTheServersAccountsAndTheirActivity()
    {
        using var member = await CommunityJobTests.NewMember(fixture);
        // Record only queues the event, and FlushAsync sends it, so the statistics below can count
        // this member as active.
        member.Activity.Record("app_open");
        await member.Activity.FlushAsync(null, default);
        // The statistics are read by the tester, not the admin, so this also shows that role may
        // read them.
        using var tester = await fixture.SignIn("tester@stand-in.test", "tester-pass-1");
        var statistics = await tester.Administration.ReadAsync("statistics", "", "", Today, Today, default);
        Assert.True(int.Parse(statistics["members"]!["summary"]!["new_accounts"]!.ToString()) >= 1);
        Assert.True(int.Parse(statistics["members"]!["summary"]!["active_accounts"]!.ToString()) >= 1);
        Assert.True(statistics["members"].Items("usage_platforms").Single(x => x.Text("key") == "windows").Number("event_count") >= 1);
        // Acquisition values are read as numbers through GetValue<double>, while the summary
        // counts are parsed from text as int.
        Assert.True(statistics["members"].Items("acquisition_sources").Single(x => x.Text("key") == "website")["value"]!.GetValue<double>() >= 1);
        Assert.True(int.Parse(statistics["administrator_statistics"]!["summary"]!["accounts"]!.ToString()) >= 3);
    }

    [Fact]
    public async Task MemberSearchFindsThePendingOperatorAndTheAdminApprovesIt()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        // A partial address is enough for the search, as long as it matches only the seeded
        // operator.
        var operator_ = await Member(admin, "operator@stand-in");
        Assert.Equal("operator", operator_.Text("role"));
        // Member ids come back as strings and must be parsed into the Guid that the approval
        // takes.
        await admin.Administration.ApproveOperatorAsync(Guid.Parse(operator_.Text("id")), default);
        Assert.Equal("approved", (await Member(admin, "operator@stand-in")).Text("status"));
    }

    [Fact]
    public async Task MembershipGrantMakesTheMemberPaidUntilItIsRevoked()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        using var member = await CommunityJobTests.NewMember(fixture);
        var id = Guid.Parse(member.Session.Account!.AccountId);
        // The grant starts a day in the past, so it is already in effect on refresh. The note is
        // passed with its surrounding spaces.
        await admin.Administration.GrantMembershipAsync(id, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30), " 이벤트 당첨 ", Guid.NewGuid(), default);
        await member.Membership.RefreshAsync(default);
        Assert.True(member.Membership.HasPaidAccess);
        // Paid access also shows in the community list, as can_write on the everyday board.
        Assert.True((await member.Community.ListAsync("everyday", "", 1, false, default)).Flag("can_write"));
        // The grant id is only available from the admin's member view, which must list exactly
        // this one grant.
        var grant = (await Member(admin, member.Session.Account.Email)).Items("admin_grants").Single();
        await admin.Administration.RevokeGrantAsync(id, Guid.Parse(grant.Text("id")), default);
        await member.Membership.RefreshAsync(default);
        Assert.False(member.Membership.HasPaidAccess);
        Assert.Equal("free", member.Membership.effective_plan);
    }

    [Fact]
    public async Task CommunityRestrictionStopsTheMembersWriting()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        using var member = await CommunityJobTests.NewMember(fixture);
        // Restricts the member under the "restrictions" category with the value 3 and a reason,
        // which the member view below must show.
        await admin.Administration.RestrictMemberAsync(Guid.Parse(member.Session.Account!.AccountId), "restrictions", 3, "욕설", Guid.NewGuid(), default);
        Assert.Equal("욕설", (await Member(admin, member.Session.Account.Email)).Items("restrictions").Single().Text("reason"));
        // The restricted member's next post is refused with status 403.
        Assert.Equal(403, (await Assert.ThrowsAsync<ServiceException>(() => CommunityJobTests.Publish(member, "suggestions", "SB restricted " + Guid.NewGuid()))).Status);
    }

    [Fact]
    public async Task ResolvingAReportAsHiddenRemovesThePost()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        using var author = await CommunityJobTests.NewMember(fixture);
        // The unique title is how this report is later told apart from others through its
        // content_excerpt.
        var title = "SB reported " + Guid.NewGuid().ToString("N")[..12];
        var id = await CommunityJobTests.Publish(author, "suggestions", title);
        await admin.Community.ReportAsync("post", id, "harassment", "불쾌해요", Guid.NewGuid(), default);
        // Filters for today's open reports and picks the one whose excerpt holds the title.
        var report = (await admin.Administration.ReadAsync("reports", "", "open", Today, Today, default)).Items("reports").Single(x => x.Text("content_excerpt").Contains(title));
        await admin.Administration.ResolveReportAsync(Guid.Parse(report.Text("id")), "hidden", default);
        Assert.Contains((await admin.Administration.ReadAsync("reports", "", "hidden", Today, Today, default)).Items("reports"), x => x.Text("id") == report.Text("id"));
        // Once hidden, the post reads as 404 even for its own author.
        Assert.Equal(404, (await Assert.ThrowsAsync<ServiceException>(() => author.Community.ReadAsync(id, default))).Status);
    }

    [Fact]
    public async Task FilterTermEditIsSavedAndAStaleRevisionRefused()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        // Relies on the filter list holding exactly one seeded term with this text.
        var term = (await admin.Administration.ReadAsync("filter", "", "", Today, Today, default)).Items("terms").Single(x => x.Text("term") == "광고");
        // A deep copy, so editing the scopes leaves term and its original revision intact for the
        // comparison below.
        var edit = term.DeepClone();
        edit["scopes"] = new JsonArray("agent", "project");
        await admin.Administration.SaveFilterAsync(edit, default);
        var saved = (await admin.Administration.ReadAsync("filter", "", "", Today, Today, default)).Items("terms").Single(x => x.Text("id") == term.Text("id"));
        // A save raises the revision by exactly one, for example from 4 to 5.
        Assert.Equal(term.Number("revision") + 1, saved.Number("revision"));
        Assert.Equal(["agent", "project"], saved.Items("scopes").Select(x => x.GetValue<string>()));
        // The same edit again carries the revision it was read at, which is now stale.
        await Assert.ThrowsAsync<InvalidDataException>(() => admin.Administration.SaveFilterAsync(edit, default));
        using var tester = await fixture.SignIn("tester@stand-in.test", "tester-pass-1");
        // saved carries the current revision, so this refusal comes from the tester's role and not
        // from staleness.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => tester.Administration.SaveFilterAsync(saved, default));
    }
}
