// Stand-in server state for the community boards, their photos and reports (in memory only).
using System.Text;
using System.Text.RegularExpressions;

namespace ObbeRex.StandInServer;

public sealed class CommunityPost
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required Member Author { get; init; }
    public required string RequestId { get; init; }
    public string Board { get; set; } = "";
    public string Title { get; set; } = "";
    public string Body { get; set; } = "";
    public DateTimeOffset CreatedAt { get; } = DateTimeOffset.UtcNow;
    public List<CommunityPhoto> Photos { get; } = [];
    public HashSet<Member> Likes { get; } = [];
    public HashSet<Member> Dislikes { get; } = [];
    public HashSet<Member> Bookmarks { get; } = [];
    public HashSet<Member> Joined { get; } = [];
    public HashSet<Member> Visited { get; } = [];
    public List<CommunityComment> Comments { get; } = [];
    /// <summary>Deleted by its author or an admin, or hidden by a report decision.</summary>
    public bool Removed { get; set; }
}

public sealed class CommunityComment
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required Member Author { get; init; }
    public required string RequestId { get; init; }
    public string Body { get; set; } = "";
    public string? ParentId { get; set; }
    public bool Removed { get; set; }
}

/// <summary>A photo kept in the native-community-images bucket, served only with its token.</summary>
public sealed class CommunityPhoto
{
    public required string ObjectName { get; init; }
    public required string Token { get; init; }
    public required string ContentType { get; init; }
    public required byte[] Data { get; init; }
}

public sealed class CommunityReport
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required Member Reporter { get; init; }
    public required string RequestId { get; init; }
    public string TargetKind { get; set; } = "";
    public string TargetId { get; set; } = "";
    public string ReasonCode { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>open, reviewed, dismissed or hidden.</summary>
    public string State { get; set; } = "open";
}

public sealed partial class State
{
    public List<CommunityPost> Posts { get; } = [];
    public List<CommunityReport> Reports { get; } = [];
    /// <summary>Each member's blocked members.</summary>
    public Dictionary<Member, HashSet<Member>> Blocks { get; } = [];

    public static readonly string[] CommunityBoards = ["notices", "events", "everyday", "tips", "questions", "suggestions"];

    public CommunityPost? FindPost(string id) => Posts.FirstOrDefault(x => x.Id == id && !x.Removed);

    public bool HasBlocked(Member? blocker, Member author) => blocker is not null && Blocks.TryGetValue(blocker, out var blocked) && blocked.Contains(author);

    /// <summary>Paid means a live membership grant: PaidUntil in the future.</summary>
    public static bool IsPaid(Member member) => member.PaidUntil > DateTimeOffset.UtcNow;

    /// <summary>The write-board rule: paid members write on the four member boards, free members on suggestions, admins also on notices and events, testers nowhere.</summary>
    public bool CanWrite(Member? member, string board) => member is not null && member.Role != "tester" && !IsRestricted(member, "restrictions") && !IsRestricted(member, "access-restrictions")
        && (member.Role == "admin" || (IsPaid(member) ? board is "everyday" or "tips" or "questions" or "suggestions" : board == "suggestions"));

    /// <summary>May the member comment at all (no tester, no community restriction).</summary>
    public bool CanComment(Member? member) => member is not null && member.Role != "tester" && !IsRestricted(member, "restrictions") && !IsRestricted(member, "access-restrictions");

    /// <summary>The enabled community-scope filter terms found in the text, as the client's word/contains modes match them.</summary>
    public List<FilterTerm> FilterMatches(string text)
    {
        var normalized = text.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
        return FilterTerms.Where(x => x.Enabled && x.Scopes.Contains("community")).Where(x =>
        {
            var term = x.Term.Normalize(NormalizationForm.FormKC).ToLowerInvariant();
            return x.MatchMode == "contains" ? normalized.Contains(term, StringComparison.Ordinal)
                : Regex.IsMatch(normalized, @"(?<![\p{L}\p{N}])" + Regex.Escape(term) + @"(?![\p{L}\p{N}])");
        }).ToList();
    }
}
