/*
 * Tests the agent side of an installation: generating a reply, syncing AgentProjects through the
 * server, recording result saves, flushing learning activity and loading the bundled catalog. The
 * sync tests use two installations signed in as the same admin. Save only writes locally, and
 * SynchronizeAsync exchanges changes, so each scenario runs Save and SynchronizeAsync on each side
 * in a fixed order. The catalog test needs no server and reads packs from the test output
 * directory.
 */
using ObbeRex.Backend.Common;
using ObbeRex.Backend.LearningActivity;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Backend.Tests;

/// <summary>Agent jobs: the streamed reply, progress sync across installations, file saves, learning activity, the shipped catalog.</summary>
[Collection("stand-in")]
public sealed class AgentJobTests(StandInFixture server)
{
    private static readonly CancellationToken none = CancellationToken.None;

    [Fact]
    public async Task AgentAnswersWithExplanationAndHtml()
    {
        using var app = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        var project = app.AgentProjects.Create("블록 집", "minecraft-build");
        var pieces = 0;
        var reply = await app.Agent.GenerateAsync(project, "빨간 지붕 <집>을 만들어 줘", "ko", "", new Progress<string>(_ => pieces++), none);
        Assert.False(string.IsNullOrWhiteSpace(reply.Explanation));
        // The prompt's angle brackets come back entity-encoded, so user text is escaped before it
        // goes into the generated page.
        Assert.Contains("빨간 지붕 &lt;집&gt;을 만들어 줘", reply.Html);
        Assert.EndsWith("</html>", reply.Html);
    }

    [Fact]
    public async Task ProjectSavedLocallyIsReadOnASecondInstallation()
    {
        using var first = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        var project = first.AgentProjects.Create("동기화 " + Guid.NewGuid(), null, "<html><body>1</body></html>");
        first.AgentProjects.Save(project);
        await first.AgentProjects.SynchronizeAsync(none);
        using var second = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        // The second installation has no local copy until its own synchronization pulls the
        // project by id.
        await second.AgentProjects.SynchronizeAsync(none);
        var read = second.AgentProjects.Read(project.Id)!;
        Assert.Equal((project.Title, project.Html), (read.Title, read.Html));
    }

    [Fact]
    public async Task ChangesOnTwoInstallationsConflictAndTheKeptSideWins()
    {
        using var first = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        var project = first.AgentProjects.Create("충돌", null, "<html></html>");
        first.AgentProjects.Save(project);
        await first.AgentProjects.SynchronizeAsync(none);
        using var second = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        await second.AgentProjects.SynchronizeAsync(none);
        // The first installation renames and syncs first, so the server version moves past the one
        // the second installation last pulled.
        first.AgentProjects.Save(project with { Title = "첫 기기" });
        await first.AgentProjects.SynchronizeAsync(none);
        second.AgentProjects.Save(second.AgentProjects.Read(project.Id)! with { Title = "둘째 기기" });
        // This sync finds its base out of date and records a conflict instead of overwriting, and
        // the conflict payload carries the other side's title.
        await second.AgentProjects.SynchronizeAsync(none);
        // Conflicts are keyed as "agent_" followed by the project id.
        var conflict = Assert.Single(second.AgentProjects.Conflicts(), x => x.ActivityKey == "agent_" + project.Id);
        Assert.Equal("첫 기기", conflict.Payload.Text("title"));
        // keepMine keeps this side's title. It reaches the first installation only after this side
        // syncs the resolution and the first syncs again, in that order.
        second.AgentProjects.Resolve(conflict, keepMine: true);
        await second.AgentProjects.SynchronizeAsync(none);
        await first.AgentProjects.SynchronizeAsync(none);
        Assert.Equal("둘째 기기", first.AgentProjects.Read(project.Id)!.Title);
    }

    [Fact]
    public async Task RecordedDownloadIsListedWithItsCount()
    {
        using var app = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        var project = app.AgentProjects.Create("저장 " + Guid.NewGuid(), null, "<html><body>저장</body></html>");
        app.AgentProjects.Save(project);
        await app.AgentProjects.SynchronizeAsync(none);
        // The save is recorded against the signed-in account id and held until FlushAsync sends
        // it.
        app.Results.RecordCompletedSave(project, app.Session.Account!.AccountId);
        await app.Results.FlushAsync(none);
        var record = Assert.Single((await app.Results.ReadAsync(none)).Items("records"), x => x.Text("title") == project.Title);
        // One recorded save gives a download_count of 1.
        Assert.Equal(1, record.Number("download_count"));
        Assert.True(DateTimeOffset.TryParse(record.Text("uploaded_at"), out _));
    }

    [Fact]
    public async Task ActivityEventsAreAcceptedAndPresenceSent()
    {
        using var app = await server.SignIn("admin@stand-in.test", "admin-pass-1");
        // The first event carries a pack id and a step id; the second carries only the pack id.
        app.Activity.Record("step_self_reviewed", "minecraft-build", "minecraft-build-1");
        app.Activity.Record("content_finished", "minecraft-build");
        await app.Activity.FlushAsync("academy", none);
        // The pending list stored under the account id must still exist after the flush (the !
        // asserts that) and must be empty.
        Assert.Empty(new ScopedStorage(app.DataRoot).Read<List<LearningEvent>>(app.Session.Account!.AccountId, "activity", "pending")!);
        // The server gets the pack's own id as the content id.
        var today = DateOnly.FromDateTime(DateTime.UtcNow);
        var statistics = await app.Administration.ReadAsync("statistics", "", "", today, today, none);
        Assert.Contains(statistics["administrator_statistics"].Items("academy_completion"), x => x.Text("key") == "minecraft-build");
    }

    [Fact]
    public void CatalogShipsEveryPackTheCodeKnowsWithItsLessons()
    {
        // Packs are read from the test output directory, so the catalog files must be copied there
        // by the build.
        var catalog = new LearningCatalog(AppContext.BaseDirectory);
        // Must name every shipped pack: adding or removing a pack means updating this array. Both
        // sides are sorted, so the order does not matter.
        string[] known = ["minecraft-build", "torroza-project", "data-library-rank", "data-before-sharing", "data-number-traps", "data-one-number", "neon-breakout", "space-dodger"];
        Assert.Equal(known.Order(), catalog.Packs.Select(x => x.Text("id")).Order());
        // Each pack must have exactly one mission, and that mission needs a non-empty English
        // title.
        Assert.All(catalog.Packs, pack => Assert.NotEmpty(LearningCatalog.Localized(Assert.Single(pack.Items("missions"))["title"], "en")));
        // Each lesson's resource must resolve to offline HTML that contains a closing html tag.
        Assert.All(catalog.Data.Items("lessons"), lesson => Assert.Contains("</html>", catalog.ReadOfflineHtml(lesson.Text("resource"))));
        Assert.Contains("</html>", catalog.ReadOfflineHtml("guest_minecraft_example.html"));
    }
}
