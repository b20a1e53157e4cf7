// Stand-in server state for administration: membership grants, restrictions and the content filter (in memory only).
namespace ObbeRex.StandInServer;

/// <summary>A free membership an admin granted; revoked grants are removed from the list.</summary>
public sealed class MembershipGrant
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public required Member Member { get; init; }
    public required string RequestId { get; init; }
    public DateTimeOffset StartsAt { get; init; }
    public DateTimeOffset EndsAt { get; init; }
    public string Reason { get; init; } = "";
}

/// <summary>A community (restrictions) or app (access-restrictions) restriction.</summary>
public sealed class MemberRestriction
{
    public required Member Member { get; init; }
    public required string Kind { get; init; }
    public required string RequestId { get; init; }
    public string Reason { get; init; } = "";
    public DateTimeOffset EndsAt { get; init; }
}

public sealed class FilterTerm
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Term { get; set; } = "";
    public string Language { get; set; } = "ko";
    public string MatchMode { get; set; } = "contains";
    public bool Enabled { get; set; } = true;
    public List<string> Scopes { get; set; } = ["community"];
    public int Revision { get; set; } = 1;
}

public sealed partial class State
{
    public List<MembershipGrant> Grants { get; } = [];
    public List<MemberRestriction> Restrictions { get; } = [];
    /// <summary>Seeded with a few terms; the client can only edit them.</summary>
    public List<FilterTerm> FilterTerms { get; } =
    [
        new() { Term = "바보", Language = "ko", MatchMode = "contains", Scopes = ["community"] },
        new() { Term = "scam", Language = "en", MatchMode = "word", Scopes = ["community", "agent"] },
        new() { Term = "광고", Language = "ko", MatchMode = "contains", Scopes = ["agent"] },
    ];

    public IEnumerable<MembershipGrant> LiveGrants(Member member) => Grants.Where(x => x.Member == member && x.EndsAt > DateTimeOffset.UtcNow);

    /// <summary>A member is paid until the latest end of their live grants, and free without any.</summary>
    public void RecomputeMembership(Member member)
    {
        var live = LiveGrants(member).ToList();
        member.PaidUntil = live.Count == 0 ? null : live.Max(x => x.EndsAt);
        member.Plan = live.Count == 0 ? "free" : "basic";
    }

    public IEnumerable<MemberRestriction> ActiveRestrictions(Member member, string kind) => Restrictions.Where(x => x.Member == member && x.Kind == kind && x.EndsAt > DateTimeOffset.UtcNow);

    public bool IsRestricted(Member member, string kind) => ActiveRestrictions(member, kind).Any();
}
