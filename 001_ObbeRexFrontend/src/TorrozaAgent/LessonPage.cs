/*
 * Opens a workspace for a learning pack. A static helper supplies the project before the base
 * constructor runs. The helper reuses a stored project tied to the pack id, or creates and seeds a
 * new one.
 */
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Frontend.App;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class LessonPage : WorkspacePage
{
    public LessonPage(AppServices services, System.Text.Json.Nodes.JsonNode learning_pack) : base(services, learning_project_open(services, learning_pack), null, learning_pack) { }
    private static AgentProject learning_project_open(AppServices services, System.Text.Json.Nodes.JsonNode learning_pack)
    {
        // Throws when the current membership cannot use this pack, so the page cannot open without
        // rights.
        if (!services.Membership.CanUseAcademy(ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "id", ""))) throw new System.UnauthorizedAccessException("이용권을 확인해 주세요.");
        // In preview without access to the user's own data, stored projects are not searched, so a
        // fresh project is always built.
        var existing = services.AccessPreview.is_active && !services.AccessPreview.can_view_own_data ? null : services.AgentProjects.List().FirstOrDefault(project => project.LearningPackId == ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "id", ""));
        if (existing is not null) return existing;
        // Picks the starter HTML. If starterResource is non-empty, that resource is read.
        // Otherwise the pack id "minecraft-build" gets the guest example, and any other pack
        // starts empty.
        var initial_code = ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "starterResource", "").Length > 0 ? services.Learning.ReadOfflineHtml(ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "starterResource", "")) : ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "id", "") == "minecraft-build" ? services.Learning.ReadOfflineHtml("guest_minecraft_example.html") : "";
        var created = services.AgentProjects.Create(LearningCatalog.Localized(learning_pack["title"], services.Preferences.Language), ObbeRex.Backend.Common.ServerJson.Text(learning_pack, "id", ""), initial_code);
        // Preview projects are created but never saved.
        if (!services.AccessPreview.is_active) services.AgentProjects.Save(created, false);
        return created;
    }
}
