/*
 * Lists a project's collaborators with translated role labels and, when the server allows it, lets
 * the user create an invitation code for a chosen role. Everything is built on Loaded inside Run
 * after one collaboration read. The invite controls appear only outside an access preview and only
 * when the response's can_invite flag is set.
 */
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.TorrozaProject;

public sealed class CollaborationPage : ProductPage
{
    public CollaborationPage(AppServices services, string id) : base(services, services.Preferences.Text("공동 작업·초대", "Collaboration and invites"))
    {
        Loaded += async (_, _) => await Run(async () =>
        {
            var response = await services.Projects.ReadCollaborationAsync(id, -1, Cancellation);
            // The display name falls back to the name field, and an unknown or missing role is
            // labelled as a generic member.
            foreach (var member in ServerJson.Items(response, "members"))
                Body.Children.Add(ProductTheme.Card(ProductTheme.Text(ServerJson.Text(member, "display_name", ServerJson.Text(member, "name")) + " · " + ServerJson.Text(member, "role") switch { "owner" => T("소유자", "Owner"), "editor" => T("함께 작성", "Editor"), "viewer" => T("읽기 전용", "Viewer"), _ => T("참여자", "Member") }, 18, false)));
            if (!services.AccessPreview.is_active && ServerJson.Flag(response, "can_invite"))
            {
                var invite_role = ProductTheme.Select(new[] { System.Collections.Generic.KeyValuePair.Create("editor", T("함께 작성", "Editor")), System.Collections.Generic.KeyValuePair.Create("viewer", T("읽기 전용", "Viewer")) });
                // Editor is preselected, so the first invitation is for an editor unless the user
                // changes the role.
                invite_role.SelectedValue = "editor"; Body.Children.Add(invite_role);
                // Each click asks the server for a new code with the role selected at that moment,
                // shows it in a notice and copies it to the clipboard. Each click also appends
                // another hint line, so repeated clicks add repeated hints.
                Body.Children.Add(Action(T("초대 코드 만들기", "Create invitation"), async () => { var code = await services.Projects.InviteAsync(id, ProductTheme.Selected(invite_role), Cancellation); Notice(T("초대 코드: ", "Invitation code: ") + code); Clipboard.SetText(code); Body.Children.Add(ProductTheme.Text(T("클립보드에 복사했어요. 초대받을 사람에게 코드를 보내 주세요.", "Copied to clipboard. Share this code with the person you want to invite."), 16, false)); }, false));
            }
            Body.Children.Add(ProductTheme.Text(T("초대 폐기·역할 변경과 변경 내역 자동 갱신은 현재 Windows 통신 연결을 준비 중입니다.", "Invitation revocation, role changes and automatic collaboration updates are not connected in Windows yet."), 14, false));
        });
    }
}
