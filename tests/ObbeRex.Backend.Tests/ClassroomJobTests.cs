/*
 * Tests the class workflow with the seeded teacher and student: the teacher creates a class, the
 * student joins with its six-digit code, and the teacher decides the admission, runs the survey
 * and closes the class. NewClass and Approve are the shared steps. Approve must run after the
 * student has joined, because it reads the member's current admission revision and passes it back.
 * Since the seeded accounts are reused, each class gets a unique name and is found again by that
 * name among the teacher's earlier classes.
 */
using ObbeRex.Backend.Common;

namespace ObbeRex.Backend.Tests;

/// <summary>Class creation, joining by code, admissions, closing and the class survey, through the app's own services.</summary>
[Collection("stand-in")]
public sealed class ClassroomJobTests(StandInFixture fixture)
{
    /// <summary>The teacher creates a class of its own name; returns its id and join code as the class list shows them.</summary>
    private static async Task<(Guid Id, string Code)> NewClass(Installation teacher)
    {
        var name = "SB class " + Guid.NewGuid().ToString("N")[..8];
        await teacher.Classes.CreateAsync(name, "한빛중학교", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(30), Guid.NewGuid(), default);
        // The id and code come from the class list, matched by name, not from CreateAsync; Single
        // fails if the name matches more than one class.
        var listed = (await teacher.Classes.ReadClassesAsync(default)).Items("classes").Single(x => x.Text("name") == name);
        return (Guid.Parse(listed.Text("id")), listed.Text("join_code"));
    }

    /// <summary>Approves the member's admission at the revision the teacher reads.</summary>
    private static async Task Approve(Installation teacher, Guid classId, string accountId)
    {
        // Finds the member's admission by account id. Its revision must match at decision time, or
        // the decision is refused.
        var request = (await teacher.Classes.ReadClassDetailsAsync(classId, "admissions", default)).Items("members").Single(x => x.Text("id") == accountId);
        // The first flag true approves; the stale-revision test passes false there for a removal.
        await teacher.Classes.DecideAdmissionAsync(classId, Guid.Parse(accountId), request.Number("revision"), true, false, Guid.NewGuid(), default);
    }

    [Fact]
    public async Task TeacherCreatesAClassAndAStudentJoinsItByCode()
    {
        using var teacher = await fixture.SignIn("teacher@stand-in.test", "teacher-pass-1");
        using var student = await fixture.SignIn("student@stand-in.test", "student-pass-1");
        var (id, code) = await NewClass(teacher);
        // Join codes are exactly six digits.
        Assert.Matches("^[0-9]{6}$", code);
        await student.Classes.JoinAsync(code, default);
        var joined = (await student.Classes.ReadClassesAsync(default)).Items("classes").Single(x => x.Text("id") == id.ToString());
        Assert.Equal("pending", joined.Text("admission_state"));
        // Before approval the student sees the class as pending, and the join code as an empty
        // string.
        Assert.Equal("", joined.Text("join_code"));
        // A student may not create a class, and a tester may not join one.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => student.Classes.CreateAsync("SB class", "학교", DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddDays(1), Guid.NewGuid(), default));
        using var tester = await fixture.SignIn("tester@stand-in.test", "tester-pass-1");
        // Refused as a ServiceException with 403, unlike the UnauthorizedAccessException raised
        // for the student's create above.
        Assert.Equal(403, (await Assert.ThrowsAsync<ServiceException>(() => tester.Classes.JoinAsync(code, default))).Status);
        // The tester reads the admissions from the administration page, without deciding them.
        Assert.Equal("pending", (await tester.Classes.ReadClassDetailsAsync(id, "admissions", default)).Items("members").Single().Text("state"));
    }

    [Fact]
    public async Task ApprovingAnAdmissionRaisesItsRevisionAndRefusesAStaleOne()
    {
        using var teacher = await fixture.SignIn("teacher@stand-in.test", "teacher-pass-1");
        using var student = await fixture.SignIn("student@stand-in.test", "student-pass-1");
        var (id, code) = await NewClass(teacher);
        await student.Classes.JoinAsync(code, default);
        var member = student.Session.Account!.AccountId;
        // The revision before approval, kept so a decision made on it can be tried once it is
        // stale.
        var seen = (await teacher.Classes.ReadClassDetailsAsync(id, "admissions", default)).Items("members").Single().Number("revision");
        await Approve(teacher, id, member);
        Assert.Equal("approved", (await teacher.Classes.ReadClassDetailsAsync(id, "admissions", default)).Items("members").Single().Text("state"));
        // Approval puts the student on the roster and lets them view the class details.
        Assert.Equal(student.Session.Account.Email, (await teacher.Classes.ReadClassDetailsAsync(id, "roster", default)).Items("members").Single().Text("email"));
        Assert.True((await student.Classes.ReadClassesAsync(default)).Items("classes").Single(x => x.Text("id") == id.ToString()).Flag("can_view_details"));
        // Removal on the revision read before the approval is refused, and the member stays approved.
        await Assert.ThrowsAsync<ServiceException>(() => teacher.Classes.DecideAdmissionAsync(id, Guid.Parse(member), seen, false, false, Guid.NewGuid(), default));
        Assert.Equal("approved", (await teacher.Classes.ReadClassDetailsAsync(id, "admissions", default)).Items("members").Single().Text("state"));
    }

    [Fact]
    public async Task ClosingAClassStopsItsCode()
    {
        using var teacher = await fixture.SignIn("teacher@stand-in.test", "teacher-pass-1");
        using var student = await fixture.SignIn("student@stand-in.test", "student-pass-1");
        var (id, code) = await NewClass(teacher);
        // Closable only once the survey runs and every approved member has answered.
        Assert.False((await teacher.Classes.ReadClassDetailsAsync(id, "closure", default)).Flag("can_close"));
        await teacher.Surveys.StartAsync(id, default);
        // The class has no approved members, so the all-answered condition holds vacuously and
        // starting the survey alone makes it closable.
        Assert.True((await teacher.Classes.ReadClassDetailsAsync(id, "closure", default)).Flag("can_close"));
        await teacher.Classes.CloseAsync(id, true, default);
        Assert.Equal("closed", (await teacher.Classes.ReadClassesAsync(default)).Items("classes").Single(x => x.Text("id") == id.ToString()).Text("class_status"));
        Assert.False((await teacher.Classes.ReadClassDetailsAsync(id, "closure", default)).Flag("can_close"));
        // After closing, the code no longer finds the class, and joining returns 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ServiceException>(() => student.Classes.JoinAsync(code, default))).Status);
    }

    [Fact]
    public async Task ManagerStartsTheSurveyAndEachMemberAnswersOnce()
    {
        using var teacher = await fixture.SignIn("teacher@stand-in.test", "teacher-pass-1");
        using var student = await fixture.SignIn("student@stand-in.test", "student-pass-1");
        var (id, code) = await NewClass(teacher);
        await student.Classes.JoinAsync(code, default);
        await Approve(teacher, id, student.Session.Account!.AccountId);
        // Only the class's manager may start it.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => student.Surveys.StartAsync(id, default));
        await teacher.Surveys.StartAsync(id, default);
        // false reads the member's view; the teacher later passes true to read the results.
        var survey = await student.Surveys.ReadAsync(id, false, default);
        Assert.Equal("active", survey.Text("state"));
        var count = survey.Items("questions").Count();
        // One rating of 4 per question, so the count always matches whatever the survey defines.
        var ratings = Enumerable.Repeat(4, count).ToArray();
        await student.Surveys.SubmitAsync(id, count, ratings, [new("수업 평가", "좋았어요")], "감사합니다", default);
        Assert.True((await student.Surveys.ReadAsync(id, false, default)).Flag("submitted"));
        // A second submission is refused even with empty extras, so each member answers once.
        await Assert.ThrowsAsync<ServiceException>(() => student.Surveys.SubmitAsync(id, count, ratings, [], "", default));
        var results = await teacher.Surveys.ReadAsync(id, true, default);
        Assert.Equal(1, results.Number("completed_count"));
        // With one respondent the first question's average equals that rating, and it is
        // serialized as "4".
        Assert.Equal("4", results.Items("questions").First()["average"]!.ToString());
        // The results join a comment as its heading in brackets, a line break and its text, then a
        // blank line and the closing note.
        Assert.Equal("[수업 평가]\n좋았어요\n\n감사합니다", results.Items("comments").Single().GetValue<string>());
    }
}
