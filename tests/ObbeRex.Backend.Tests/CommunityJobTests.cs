using ObbeRex.Backend.Common;
using ObbeRex.Backend.Community;

namespace ObbeRex.Backend.Tests;

/// <summary>Community posts, photos, reactions, comments, reports, blocks, events and the content filter, through the app's own services.</summary>
[Collection("stand-in")]
public sealed class CommunityJobTests(StandInFixture fixture)
{
    /// <summary>A 1×1 PNG.</summary>
    private const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==";

    /// <summary>Publishes a post of a title no other test uses and returns its id, found by searching that title.</summary>
    public static async Task<string> Publish(Installation author, string board, string title, string body = "본문입니다.", params CommunityAttachment[] photos)
    {
        // The draft carries the author's own account id and a new Guid on every call. The empty
        // collection literal fills the draft's last field, while the photos travel as a separate
        // argument.
        await author.Community.PublishAsync(new CommunityDraft(author.Session.Account!.AccountId, Guid.NewGuid(), board, title, body, []), photos, default);
        // Searches page 1 of the board in "title" mode. Single() fails the test if the search
        // finds no post or more than one, which is why every title must be unique.
        return (await author.Community.ListAsync(board, title, 1, false, default, "title")).Items("posts").Single().Text("id");
    }

    /// <summary>
    /// Registers a brand-new account through AccountJobTests.Register and signs it in on a fresh
    /// installation with the shared test password.
    /// </summary>
    public static async Task<Installation> NewMember(StandInFixture fixture) => await fixture.SignIn(await AccountJobTests.Register(fixture), AccountJobTests.Password);

    /// <summary>
    /// Keeps the first 12 of the 32 hex digits of an "N"-format Guid, giving titles such as "SB
    /// post 3f2a9c1b7d4e".
    /// </summary>
    private static string Title() => "SB post " + Guid.NewGuid().ToString("N")[..12];

    [Fact]
    public async Task PostsAreListedPerBoardSearchedAndBookmarked()
    {
        using var member = await NewMember(fixture);
        using var reader = await NewMember(fixture);
        var title = Title();
        // The body repeats the title so that the body-mode search below can find the post by its
        // body text.
        var id = await Publish(member, "suggestions", title, "검색될 본문 " + title);
        // As called here, ListAsync takes the board, the search text, the page number, a
        // bookmarks-only flag, a token and an optional search mode.
        Assert.Equal(id, (await reader.Community.ListAsync("suggestions", title, 1, false, default, "body")).Items("posts").Single().Text("id"));
        Assert.Empty((await reader.Community.ListAsync("everyday", title, 1, false, default)).Items("posts"));
        // Only one post matches the title, so page 2 comes back empty.
        Assert.Empty((await reader.Community.ListAsync("suggestions", title, 2, false, default)).Items("posts"));
        await reader.Community.ReactAsync(id, "bookmark", true, default);
        // The bookmarks-only listing is asked for on the "everyday" board, yet it still holds a
        // post published on "suggestions", so bookmarks are gathered across boards.
        Assert.Contains((await reader.Community.ListAsync("everyday", "", 1, true, default)).Items("posts"), x => x.Text("id") == id);
        // The author never bookmarked the post, so their bookmark list stays empty: bookmarks
        // belong to each member.
        Assert.Empty((await member.Community.ListAsync("everyday", "", 1, true, default)).Items("posts"));
        // A free member writes only on suggestions; a tester writes nowhere.
        Assert.False((await member.Community.ListAsync("everyday", "", 1, false, default)).Flag("can_write"));
        Assert.Equal(403, (await Assert.ThrowsAsync<ServiceException>(() => Publish(member, "everyday", Title()))).Status);
        // Signs in the seeded tester account, which must be refused even on the suggestions board.
        using var tester = await fixture.SignIn("tester@stand-in.test", "tester-pass-1");
        Assert.Equal(403, (await Assert.ThrowsAsync<ServiceException>(() => Publish(tester, "suggestions", Title()))).Status);
    }

    [Fact]
    public async Task PostPhotoIsStoredAndReadBackFromItsSignedAddress()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        var id = await Publish(admin, "tips", Title(), "사진 글", new CommunityAttachment(Guid.NewGuid(), "dot.png", "image/png", Png));
        // This installation never signs in, so reading the post and its photo works without a
        // session.
        using var reader = fixture.Install();
        var url = (await reader.Community.ReadAsync(id, default)).Items("attachments").Single().Text("url");
        // The bytes fetched from the signed address must equal the decoded attachment exactly.
        Assert.Equal(Convert.FromBase64String(Png), await reader.Api.ReadCommunityPhotoAsync(new Uri(url), default));
        // Split('?')[0] keeps the scheme, host and path and swaps in a bad token. The client then
        // throws InvalidDataException instead of returning bytes.
        await Assert.ThrowsAsync<InvalidDataException>(() => reader.Api.ReadCommunityPhotoAsync(new Uri(url.Split('?')[0] + "?token=wrong"), default));
    }

    [Fact]
    public async Task MembersReactCommentReplyReportAndTheAuthorDeletes()
    {
        using var author = await NewMember(fixture);
        using var reader = await NewMember(fixture);
        var id = await Publish(author, "suggestions", Title());
        await reader.Community.ReactAsync(id, "like", true, default);
        await reader.Community.CommentAsync(id, "좋은 의견이에요", null, Guid.NewGuid(), default);
        // The reader's comment is the only one so far, so Single() picks out its id.
        var comment = (await reader.Community.ReadAsync(id, default)).Items("comments").Single().Text("id");
        await author.Community.CommentAsync(id, "고마워요", comment, Guid.NewGuid(), default);
        await reader.Community.ReportAsync("comment", comment, "spam", "광고 같아요", Guid.NewGuid(), default);
        var post = await reader.Community.ReadAsync(id, default);
        Assert.True(post.Flag("liked_by_me"));
        // The author's reply is expected to be listed last, and its parent_id points back to the
        // reader's comment.
        Assert.Equal(comment, post.Items("comments").Last().Text("parent_id"));
        // A member who is not the author gets a 403 when deleting. The author's own delete on the
        // next line succeeds.
        Assert.Equal(403, (await Assert.ThrowsAsync<ServiceException>(() => reader.Community.DeletePostAsync(id, true, default))).Status);
        await author.Community.DeletePostAsync(id, true, default);
        // Once the post is deleted, reading it gives 404, even for a member who reacted and
        // commented on it.
        Assert.Equal(404, (await Assert.ThrowsAsync<ServiceException>(() => reader.Community.ReadAsync(id, default))).Status);
    }

    [Fact]
    public async Task BlockingAMemberHidesTheirPostsAndCommentsUntilUnblocked()
    {
        using var blocked = await NewMember(fixture);
        using var blocker = await NewMember(fixture);
        var title = Title();
        var id = await Publish(blocked, "suggestions", title);
        await blocked.Community.CommentAsync(id, "작성자 댓글", null, Guid.NewGuid(), default);
        await blocker.Community.BlockAsync(blocked.Session.Account!.AccountId, true, default);
        // After the block, the blocker's search no longer finds the blocked member's post, and
        // their comment is hidden on the next line.
        Assert.Empty((await blocker.Community.ListAsync("suggestions", title, 1, false, default)).Items("posts"));
        Assert.Empty((await blocker.Community.ReadAsync(id, default)).Items("comments"));
        Assert.Equal(blocked.Session.Account.AccountId, (await blocker.Community.ReadBlocksAsync(default)).Items("members").Single().Text("id"));
        // The false flag lifts the block, after which the post and the comment show up again.
        await blocker.Community.BlockAsync(blocked.Session.Account.AccountId, false, default);
        Assert.Single((await blocker.Community.ListAsync("suggestions", title, 1, false, default)).Items("posts"));
        Assert.Single((await blocker.Community.ReadAsync(id, default)).Items("comments"));
    }

    [Fact]
    public async Task JoiningAnEventMarksItJoined()
    {
        using var admin = await fixture.SignIn("admin@stand-in.test", "admin-pass-1");
        using var member = await NewMember(fixture);
        // The admin account publishes on the "events" board. The member has not joined yet, so
        // joined_by_me starts out false.
        var id = await Publish(admin, "events", Title());
        Assert.False((await member.Community.ReadAsync(id, default)).Flag("joined_by_me"));
        await member.Community.JoinEventAsync(id, true, default);
        Assert.True((await member.Community.ReadAsync(id, default)).Flag("joined_by_me"));
    }

    [Fact]
    public async Task ContentFilterRejectsAPostAndNamesTheMatchedTerms()
    {
        using var member = await NewMember(fixture);
        var title = Title();
        // The body holds two filtered terms. The post is refused with a ServiceException carrying
        // the filter code.
        var error = await Assert.ThrowsAsync<ServiceException>(() => Publish(member, "suggestions", title, "이건 완전 바보 같은 scam 이에요"));
        Assert.Equal("content_filter_rejected", error.Code);
        // The matches list each term with its mode, in the order given here: "바보" matched anywhere
        // in "contains" mode, and "scam" matched as a whole word.
        Assert.Equal([new ContentFilterMatch("바보", "contains"), new ContentFilterMatch("scam", "word")], error.content_filter_matches);
        // A rejected post is not stored, so searching for its title finds nothing.
        Assert.Empty((await member.Community.ListAsync("suggestions", title, 1, false, default)).Items("posts"));
        // A word-mode term inside a longer word is no match.
        await Publish(member, "suggestions", title, "scammers는 단어가 달라요");
    }
}
