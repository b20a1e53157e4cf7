/*
 * Drives ProjectService against the in-process server with the seeded teacher and student
 * accounts. OpenAsync loads a project into the service's Snapshot, SaveDraft stages an answer
 * locally, and UploadAsync sends staged answers and returns the conflicts, which is empty when
 * everything is saved. The worksheet tests depend on that open, draft, upload order. The mentor
 * test uses mentor_answer_request and mentor_history_receive, and the last test reads the shipped
 * questions from LearningCatalog without the server.
 */
using ObbeRex.Backend.Common;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Backend.Tests;

/// <summary>Project jobs: create, list, open, invite, join; worksheet answers with revisions; the mentor; the shipped questions.</summary>
[Collection("stand-in")]
public sealed class ProjectJobTests(StandInFixture server)
{
    private static readonly CancellationToken none = CancellationToken.None;

    private static async Task<string> Create(Installation app, string name)
    {
        // A new request Guid on every call means each call creates a separate project.
        return (await app.Projects.CreateAsync(name, Guid.NewGuid(), none))["project"].RequiredText("id");
    }

    [Fact]
    public async Task ProjectIsCreatedOpenedAndJoinedByInvitation()
    {
        using var owner = await server.SignIn("teacher@stand-in.test", "teacher-pass-1");
        var request = Guid.NewGuid();
        var id = (await owner.Projects.CreateAsync(" 우리 동네 ", request, none))["project"].RequiredText("id");
        // A retried request makes no second project.
        Assert.Equal(id, (await owner.Projects.CreateAsync("우리 동네", request, none))["project"].RequiredText("id"));
        Assert.Single((await owner.Projects.ListAsync(none)).Items("projects"), x => x.Text("id") == id && x.Text("name") == "우리 동네");
        await owner.Projects.OpenAsync(id, none);
        // Snapshot reflects the project most recently opened; the owner may edit it.
        Assert.True(owner.Projects.Snapshot.Flag("can_edit"));
        // InviteAsync returns a join code carrying the given role, which the guest redeems below.
        var code = await owner.Projects.InviteAsync(id, "viewer", none);

        using var guest = await server.SignIn("student@stand-in.test", "student-pass-1");
        await guest.Projects.JoinAsync(code, none);
        Assert.Contains((await guest.Projects.ListAsync(none)).Items("projects"), x => x.Text("id") == id);
        await guest.Projects.OpenAsync(id, none);
        // The guest joined as a viewer, so the opened snapshot does not allow editing.
        Assert.False(guest.Projects.Snapshot.Flag("can_edit"));
        var collaboration = await owner.Projects.ReadCollaborationAsync(id, -1, none);
        // Members come back in the order owner, then viewer.
        Assert.Equal(["owner", "viewer"], collaboration.Items("members").Select(x => x.Text("role")));
        Assert.True(collaboration.Flag("can_invite"));
    }

    [Fact]
    public async Task WorksheetAnswerIsSavedAndAStaleBaseIsAConflict()
    {
        using var owner = await server.SignIn("teacher@stand-in.test", "teacher-pass-1");
        var id = await Create(owner, "활동지");
        using var editor = await server.SignIn("student@stand-in.test", "student-pass-1");
        await editor.Projects.JoinAsync(await owner.Projects.InviteAsync(id, "editor", none), none);
        await owner.Projects.OpenAsync(id, none);
        owner.Projects.SaveDraft("D1", "첫 답");
        // The first upload saves the owner's answer as revision 1 with no conflicts.
        Assert.Empty(await owner.Projects.UploadAsync(none));

        await editor.Projects.OpenAsync(id, none);
        // The editor opens after that upload, sees revision 1, and its own upload makes revision
        // 2.
        Assert.Equal("첫 답", editor.Projects.Answer("D1"));
        editor.Projects.SaveDraft("D1", "편집자 답");
        Assert.Empty(await editor.Projects.UploadAsync(none));
        // The owner still edits from revision 1.
        owner.Projects.SaveDraft("D1", "주인 답");
        // The owner's draft is still based on revision 1. The server returns one conflict holding
        // the editor's content and the current revision 2.
        var conflict = Assert.Single(await owner.Projects.UploadAsync(none));
        Assert.Equal(("D1", "편집자 답", 2), (conflict.Text("question_id"), conflict.Text("content"), conflict.Number("revision")));
        // keepMine keeps the owner's text, so the next upload succeeds and the editor sees the
        // owner's answer after reopening.
        owner.Projects.ResolveConflict(conflict, keepMine: true);
        Assert.Empty(await owner.Projects.UploadAsync(none));
        await editor.Projects.OpenAsync(id, none);
        Assert.Equal("주인 답", editor.Projects.Answer("D1"));
    }

    [Fact]
    public async Task ReceiptArrivingAfterAnotherProjectOpenedIsNotApplied()
    {
        using var owner = await server.SignIn("teacher@stand-in.test", "teacher-pass-1");
        var (first, second) = (await Create(owner, "첫째"), await Create(owner, "둘째"));
        await owner.Projects.OpenAsync(first, none);
        owner.Projects.SaveDraft("D1", "첫째 답");
        // The upload is started but not awaited. Opening the second project while it is in flight
        // makes it end in OperationCanceledException, so its receipt is never applied to the newly
        // opened project.
        var upload = owner.Projects.UploadAsync(none);
        await owner.Projects.OpenAsync(second, none);
        await Assert.ThrowsAsync<OperationCanceledException>(() => upload);
    }

    [Fact]
    public async Task MentorAnswersAndKeepsTheChatPerStep()
    {
        using var owner = await server.SignIn("teacher@stand-in.test", "teacher-pass-1");
        var id = await Create(owner, "멘토");
        await owner.Projects.OpenAsync(id, none);
        // Asks the mentor about step "D" with no existing chat, passing the user's prompt and the
        // question context.
        var answer = await owner.Projects.mentor_answer_request("D", null, "문제를 어떻게 고를까요?", "문항 D1: 문제", Guid.NewGuid(), true, none);
        var chat_id = answer["chat"].RequiredText("id");
        Assert.Equal(["user", "assistant"], answer.Items("messages").Select(x => x.Text("role")));
        // The stored user message is the context, a blank line, "내 요청:" and the prompt: "문항 D1:
        // 문제\n\n내 요청:\n문제를 어떻게 고를까요?".
        Assert.Equal("문항 D1: 문제\n\n내 요청:\n문제를 어떻게 고를까요?", answer.Items("messages").First().Text("content"));
        Assert.Single((await owner.Projects.mentor_history_receive("D", null, none)).Items("chats"), x => x.Text("id") == chat_id);
        // History is kept per step, so step "A" has no chats. Passing the chat id returns that
        // chat's two messages.
        Assert.Empty((await owner.Projects.mentor_history_receive("A", null, none)).Items("chats"));
        Assert.Equal(2, (await owner.Projects.mentor_history_receive("D", chat_id, none)).Items("messages").Count());
    }

    [Fact]
    public void QuestionsShipForEveryStepInBothLanguages()
    {
        // The catalog is read from the test output folder.
        var catalog = new LearningCatalog(AppContext.BaseDirectory);
        var (korean, english) = (catalog.ProjectQuestions("ko").Items("questions").ToArray(), catalog.ProjectQuestions("en").Items("questions").ToArray());
        // The Korean set holds exactly six questions, with groups in the order D, A, B, C, E, F.
        Assert.Equal(["D", "A", "B", "C", "E", "F"], korean.Select(x => x.Text("group")));
        // Both languages share the same ids in the same order. Only titles differ, as the next
        // line checks on the first question.
        Assert.Equal(korean.Select(x => x.RequiredText("id")), english.Select(x => x.RequiredText("id")));
        Assert.NotEqual(korean[0].RequiredText("title"), english[0].RequiredText("title"));
    }
}
