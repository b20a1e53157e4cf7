// Stand-in server state for the agent routes: downloads, presence and progress records, in memory only.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

public sealed partial class State
{
    /// <summary>Recorded file saves by event id: {account_id, project_id, html_sha256, downloaded_at}.</summary>
    public Dictionary<string, JsonObject> Downloads { get; } = [];
    /// <summary>When an account's creation (account id + project id) was first recorded.</summary>
    public Dictionary<(string account, string project), DateTimeOffset> Creations { get; } = [];
    /// <summary>The last presence report of each account.</summary>
    public Dictionary<string, JsonObject> Presence { get; } = [];
    /// <summary>Progress records per account id and activity key: {activity_key, revision, mutation_id, payload}.</summary>
    public Dictionary<string, SortedDictionary<string, JsonObject>> Progress { get; } = [];

    public SortedDictionary<string, JsonObject> ProgressOf(Member member)
    {
        if (!Progress.TryGetValue(member.AccountId, out var records)) Progress[member.AccountId] = records = new(StringComparer.Ordinal);
        return records;
    }
}
