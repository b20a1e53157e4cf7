// Stand-in server state for classes and their surveys (in memory only).
using System.Security.Cryptography;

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
}
