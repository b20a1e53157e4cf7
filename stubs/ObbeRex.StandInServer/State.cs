// Stand-in server state: everything lives in memory and is lost when the process ends.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

/// <summary>One account of the stand-in: seeded from accounts.json or added by registration.</summary>
public sealed class Member
{
    public string AccountId { get; set; } = Guid.NewGuid().ToString();
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string Name { get; set; } = "";
    public string Role { get; set; } = "student";
    /// <summary>pending, approved or withdrawn.</summary>
    public string Status { get; set; } = "approved";
    public bool Consented { get; set; }
    public string RealName { get; set; } = "";
    public string BirthDate { get; set; } = "";
    public string Gender { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Occupation { get; set; } = "";
    public string InstitutionName { get; set; } = "";
    public string AvatarUrl { get; set; } = "";
    /// <summary>The acquisition_source given at registration; empty for seeded accounts.</summary>
    public string AcquisitionSource { get; set; } = "";
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>Paid access: only an admin membership grant (or a test's own call) sets it.</summary>
    public string Plan { get; set; } = "free";
    public DateTimeOffset? PaidUntil { get; set; }

    /// <summary>The account object of v2/me and v3/auth/session (camelCase keys, as the client binds them).</summary>
    public JsonObject ToAccount() => new()
    {
        ["accountId"] = AccountId, ["name"] = Name, ["email"] = Email, ["role"] = Role, ["avatarUrl"] = AvatarUrl,
    };
}

public sealed partial class State
{
    /// <summary>Every handler takes this lock while it reads or writes the state.</summary>
    public object Gate { get; } = new();
    public List<Member> Members { get; } = [];
    /// <summary>Supabase-style auth tokens, each good for one v3/auth/session.</summary>
    public Dictionary<string, Member> AuthTokens { get; } = [];
    /// <summary>Service tokens: the key of every per-account read and write.</summary>
    public Dictionary<string, Member> ServiceTokens { get; } = [];
    /// <summary>Learning activity events as the client sent them (G4), read by the statistics too.</summary>
    public List<JsonObject> ActivityEvents { get; } = [];

    public State(string seed_file)
    {
        var options = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, PropertyNameCaseInsensitive = true };
        Members.AddRange(JsonSerializer.Deserialize<List<Member>>(File.ReadAllText(seed_file), options) ?? []);
    }

    /// <summary>The signed-in caller of a request, by its service token; null when there is none or the account was withdrawn.</summary>
    public Member? Caller(HttpContext context)
    {
        var token = StandInServer.Bearer(context);
        var caller = token is not null && ServiceTokens.TryGetValue(token, out var member) && member.Status != "withdrawn" ? member : null;
        // A grant that starts later takes effect from the caller's first request after its start.
        if (caller is not null) RecomputeMembership(caller);
        return caller;
    }

    public Member? FindByEmail(string email) => Members.FirstOrDefault(x => string.Equals(x.Email, email.Trim(), StringComparison.OrdinalIgnoreCase));
    public Member? FindById(string id) => Members.FirstOrDefault(x => x.AccountId == id);

    /// <summary>Issues a new service token for the member.</summary>
    public string IssueServiceToken(Member member)
    {
        var token = StandInServer.NewToken();
        ServiceTokens[token] = member;
        return token;
    }
}
