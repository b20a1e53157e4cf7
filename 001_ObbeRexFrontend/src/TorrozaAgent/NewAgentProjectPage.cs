/*
 * Modal that creates an empty agent project from a single name field. The Create handler checks,
 * in order: preview mode, sign-in, the freshly refreshed membership entitlement for personal
 * projects, then a non-blank name. A failed check either shows a notice, opens the login or
 * membership modal, or throws for a blank name. On success it creates the project with the trimmed
 * name, saves it, closes this modal and navigates to its workspace.
 */
namespace ObbeRex.Frontend.TorrozaAgent;

/// <summary>빈 Agent 프로젝트 생성 모달.</summary>
public sealed class NewAgentProjectPage : ProductPage
{
   public NewAgentProjectPage(AppServices services) : base(services, services.Preferences.Text("나만의 프로젝트", "My own project"), services.Preferences.Text("만들고 싶은 것을 자유롭게 이야기해 보세요.", "Start with something you want to create."))
   {
      var project_name = Field(Body, T("프로젝트 이름", "Project name"), T("새 프로젝트", "New project"));
      Body.Children.Add(Action(T("만들기", "Create"), async () =>
      {
         if (services.AccessPreview.is_active) { Notice(T("미리보기에서는 작품을 만들거나 저장하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not create or save projects. Return to All access.")); return; }
         if (services.Session.Account is null) { services.open_modal(new ObbeRex.Frontend.Account.LoginPage(services)); return; }
         // Refreshing before the entitlement check lets a membership bought moments ago count.
         await services.Membership.RefreshAsync(Cancellation);
         if (!services.Membership.CanUseAcademy("personal-project")) { services.open_modal(new ObbeRex.Frontend.Billing.MembershipPage(services)); return; }
         if (string.IsNullOrWhiteSpace(project_name.Text)) throw new ArgumentException(T("프로젝트 이름을 입력해 주세요.", "Enter a project name."));
         var project = services.AgentProjects.Create(project_name.Text.Trim(), null, "");
         // Saved before the modal closes and the workspace opens, so the new project is persisted
         // even if the workspace is left immediately.
         services.AgentProjects.Save(project);
         services.close_modal(this);
         services.Navigate(new WorkspacePage(services, project, null, null));
      }));
   }
}
