// Stand-in server state for the agent routes: downloads, presence, token counts and progress records, in memory only.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public sealed record PresenceSignal(string AccountId, string SessionId, string PageId, DateTimeOffset At);

/// <summary>Input and output tokens of one account's answers on one platform in one month (yyyy-MM).</summary>
public sealed class TokenCount
{
    public required string AccountId { get; init; }
    public required string Platform { get; init; }
    public required string Month { get; init; }
    public long Input { get; set; }
    public long Output { get; set; }
}

public sealed partial class State
{
    /// <summary>Recorded file saves by event id: {account_id, project_id, html_sha256, downloaded_at}.</summary>
    public Dictionary<string, JsonObject> Downloads { get; } = [];
    /// <summary>When an account's creation (account id + project id) was first recorded.</summary>
    public Dictionary<(string account, string project), DateTimeOffset> Creations { get; } = [];
    /// <summary>Every presence signal with the time it was received.</summary>
    public List<PresenceSignal> Presence { get; } = [];
    /// <summary>A signal within this long of the one before continues its page stretch; one within this long of now means online.</summary>
    public static readonly TimeSpan PresenceGap = TimeSpan.FromMinutes(5);
    public List<TokenCount> Tokens { get; } = [];
    /// <summary>Progress records per account id and activity key: {activity_key, revision, mutation_id, payload}.</summary>
    public Dictionary<string, SortedDictionary<string, JsonObject>> Progress { get; } = [];

    // Tokens of an answer: one per started 4 characters of the request's text (input) and of the
    // answer's text (output). The agent stream and the mentor are asked only by the Windows app, so
    // both count under "windows"; the month is the UTC month of the answer.
    public void CountTokens(Member member, string input, string output)
    {
        var month = DateTimeOffset.UtcNow.ToString("yyyy-MM");
        var count = Tokens.FirstOrDefault(x => x.AccountId == member.AccountId && x.Platform == "windows" && x.Month == month);
        if (count is null) Tokens.Add(count = new TokenCount { AccountId = member.AccountId, Platform = "windows", Month = month });
        count.Input += (input.Length + 3) / 4;
        count.Output += (output.Length + 3) / 4;
    }

    public SortedDictionary<string, JsonObject> ProgressOf(Member member)
    {
        if (!Progress.TryGetValue(member.AccountId, out var records)) Progress[member.AccountId] = records = new(StringComparer.Ordinal);
        return records;
    }
}
