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

    /// <summary>A member is paid from now until the end of the grants that cover now without a gap, and free without one; a grant that starts later does not count yet.</summary>
    public void RecomputeMembership(Member member)
    {
        var now = DateTimeOffset.UtcNow;
        var until = now;
        while (LiveGrants(member).Where(x => x.StartsAt <= until && x.EndsAt > until).MaxBy(x => x.EndsAt) is { } grant) until = grant.EndsAt;
        member.PaidUntil = until > now ? until : null;
        member.Plan = until > now ? "basic" : "free";
    }

    public IEnumerable<MemberRestriction> ActiveRestrictions(Member member, string kind) => Restrictions.Where(x => x.Member == member && x.Kind == kind && x.EndsAt > DateTimeOffset.UtcNow);

    public bool IsRestricted(Member member, string kind) => ActiveRestrictions(member, kind).Any();
}
