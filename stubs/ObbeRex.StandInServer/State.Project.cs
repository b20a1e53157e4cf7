// Stand-in server state for the project routes: projects, invitations and mentor chats, in memory only.
using System.Text.Json.Nodes;

namespace ObbeRex.StandInServer;

/// <summary>One worksheet answer as stored: content, revision and the mutation that wrote it.</summary>
public sealed record WorksheetAnswer(string Content, int Revision, string MutationId);

/// <summary>One project: its members by account id (owner, editor or viewer) and its answers by question id.</summary>
public sealed class WorkProject
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public Dictionary<string, string> Roles { get; } = [];
    public Dictionary<string, WorksheetAnswer> Answers { get; } = [];
}

/// <summary>One mentor chat of an account on one project step.</summary>
public sealed class MentorChat
{
    public string Id { get; } = Guid.NewGuid().ToString();
    public string AccountId { get; set; } = "";
    public string ProjectId { get; set; } = "";
    public string Step { get; set; } = "";
    public string Title { get; set; } = "";
    public List<JsonObject> Messages { get; } = [];
}

public sealed partial class State
{
    public List<WorkProject> Projects { get; } = [];
    /// <summary>Invitation codes: the project and the role they grant.</summary>
    public Dictionary<string, (string project, string role)> Invitations { get; } = [];
    public List<MentorChat> MentorChats { get; } = [];
    /// <summary>Replies already given per account id + client_request_id (project create, mentor), for retries.</summary>
    public Dictionary<(string account, string request), JsonObject> ClientRequests { get; } = [];

    /// <summary>The project when the member belongs to it, else null; role is the member's role there.</summary>
    public WorkProject? ProjectOf(Member member, string id, out string role)
    {
        var project = Projects.FirstOrDefault(x => x.Id == id);
        role = project is not null && project.Roles.TryGetValue(member.AccountId, out var found) ? found : "";
        return role.Length > 0 ? project : null;
    }
}
