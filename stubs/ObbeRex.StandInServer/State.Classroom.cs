// Stand-in server state for classes and their surveys (in memory only).
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

/// <summary>A class with its join code, admissions and survey.</summary>
public sealed class SchoolClass
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required Member Manager { get; init; }
    public required string RequestId { get; init; }
    public string Name { get; set; } = "";
    public string InstitutionName { get; set; } = "";
    public string StartsAt { get; set; } = "";
    public string EndsAt { get; set; } = "";
    public string JoinCode { get; set; } = "";
    /// <summary>open or closed.</summary>
    public string Status { get; set; } = "open";
    public List<Admission> Admissions { get; } = [];
    public ClassSurvey Survey { get; } = new();

    public Admission? AdmissionOf(Member member) => Admissions.FirstOrDefault(x => x.Member == member && x.State != "removed");
}

/// <summary>A member's request to join a class; every decision raises the revision.</summary>
public sealed class Admission
{
    public required Member Member { get; init; }
    public int Revision { get; set; } = 1;
    /// <summary>pending, approved or removed.</summary>
    public string State { get; set; } = "pending";
}

/// <summary>A class's completion survey: not_started until the manager starts it, then active, and closed with its class.</summary>
public sealed class ClassSurvey
{
    public string State { get; set; } = "not_started";
    public string Title { get; set; } = "수업 만족도 설문";
    public List<string> Questions { get; set; } = ["수업 내용이 이해하기 쉬웠나요?", "수업 진행 속도가 알맞았나요?", "다른 친구에게 이 수업을 추천하고 싶나요?"];
    public string CommentPrompt { get; set; } = "수업에 대해 하고 싶은 말을 자유롭게 적어 주세요.";
    public List<string> QuestionsEn { get; } = ["Was the class easy to understand?", "Was the pace of the class right?", "Would you recommend this class to a friend?"];
    public string CommentPromptEn { get; } = "Feel free to write anything you want to say about the class.";
    public string SectionPrompt { get; } = "수업 평가에 덧붙이고 싶은 의견이 있으면 적어 주세요.";
    public string SectionPromptEn { get; } = "Add any comment on the class review.";
    public Dictionary<Member, (int[] Ratings, string? Comment)> Submissions { get; } = [];
}

public sealed partial class State
{
    public List<SchoolClass> Classes { get; } = [];

    /// <summary>A six-digit code no open class is using.</summary>
    public string NewJoinCode()
    {
        while (true)
        {
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            if (!Classes.Any(x => x.JoinCode == code && x.Status == "open")) return code;
        }
    }

    public SchoolClass? FindClass(string id) => Classes.FirstOrDefault(x => x.Id == id);

    /// <summary>The class's teacher and every admin manage it.</summary>
    public static bool Manages(Member member, SchoolClass classroom) => classroom.Manager == member || member.Role == "admin";

    /// <summary>A data file the app ships, read from the same place under the program's folder as the app reads it.</summary>
    public static JsonNode AppFile(string path) => JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "ObbeRex", path)))!;
    // The curriculum's question ids and the learning packs, read once for every roster.
    private static readonly Lazy<List<string>> curriculum_question_ids = new(() => AppFile("product/torroza_project/curriculum/portal_project_content.json")["questions"]!.AsArray().Select(x => StandInServer.Text(x, "id")).ToList());
    private static readonly Lazy<JsonArray> learning_packs = new(() => AppFile("product/torroza_agent/learning_content/desktop_agent_content.json")["packs"]!.AsArray());

    /// <summary>The roster's worksheets: each project of the member, with its curriculum questions answered.</summary>
    public JsonArray WorksheetsOf(Member member)
    {
        var questions = curriculum_question_ids.Value;
        return new JsonArray([.. Projects.Where(x => x.Roles.ContainsKey(member.AccountId)).Select(x => (JsonNode)new JsonObject
        {
            ["name"] = x.Name, ["total_questions"] = questions.Count,
            ["answered_questions"] = questions.Count(id => x.Answers.TryGetValue(id, out var answer) && answer.Content.Trim().Length > 0),
        })]);
    }

    /// <summary>The roster's progress: each progress record of an Academy pack, with the pack's missions reviewed and the next one.</summary>
    public JsonArray LearningOf(Member member)
    {
        var packs = learning_packs.Value;
        var progress = new JsonArray();
        foreach (var payload in ProgressOf(member).Values.Select(x => x["payload"]))
        {
            if (packs.FirstOrDefault(x => StandInServer.Text(x, "id") == StandInServer.Text(payload, "learning_pack_id")) is not { } pack) continue;
            var reviewed = (payload!["reviewed_mission_ids"] as JsonArray ?? []).Select(x => x?.GetValue<string>()).ToHashSet();
            var missions = pack["missions"]!.AsArray();
            progress.Add(new JsonObject
            {
                ["title"] = StandInServer.Text(payload, "title"), ["total_steps"] = missions.Count,
                ["completed_steps"] = missions.Count(x => reviewed.Contains(StandInServer.Text(x, "id"))),
                ["next_step"] = StandInServer.Text(missions.FirstOrDefault(x => !reviewed.Contains(StandInServer.Text(x, "id")))?["title"], "ko"),
            });
        }
        return progress;
    }
}
