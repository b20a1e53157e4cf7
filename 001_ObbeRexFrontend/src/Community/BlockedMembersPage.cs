/*
 * Loads the account's blocked members from the community service when the page appears. It shows
 * one card per member, each with an Unblock button, or a single empty-state card if the list is
 * empty. Unblocking asks for confirmation, refuses while preview mode is active, then sends the
 * unblock request. It then closes this modal and opens a fresh copy, so the list is read again
 * rather than edited in place.
 */
using ObbeRex.Backend.Common;
using System.Text.Json.Nodes;

namespace ObbeRex.Frontend.Community;

/// <summary>차단한 회원을 한 번에 보여 주며 사용자가 차단 해제할 수 있는 관리 화면.</summary>
public sealed class BlockedMembersPage : ProductPage
{
   public BlockedMembersPage(AppServices services) : base(services, services.Preferences.Text("차단한 회원", "Blocked members"), services.Preferences.Text("차단한 회원의 새 게시글과 댓글은 내 화면에서 보이지 않아요.", "Blocked members' new posts and comments are hidden from your view."))
   {
      Loaded += async (_, _) => await Run(async () =>
      {
         // Returning here, before the read, leaves the body completely empty, without even the
         // empty-state card.
         if (!services.AccessPreview.can_view_own_data) return;
         var members = ServerJson.Items(await services.Community.ReadBlocksAsync(Cancellation), "members").ToArray();
         if (members.Length == 0) Body.Children.Add(ProductTheme.Card(ProductTheme.Text(T("차단한 회원이 없어요.", "No blocked members."), 16, false)));
         foreach (var member in members)
         {
            var panel = new StackPanel();
            panel.Children.Add(ProductTheme.Text(ServerJson.Text(member, "name"), 20, true));
            var un_block = Action(T("차단 해제", "Unblock"), async () =>
            {
               if (!Confirm(T("이 회원의 차단을 해제할까요?", "Unblock this member?"))) return;
               // The button is also disabled in preview (see below); this throw still covers
               // preview being switched on after the page was built.
               if (services.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 실제 변경하지 않아요. 모든 권한으로 돌아가 주세요.", "Changes are disabled in preview. Return to All access."));
               // Passing false to BlockAsync performs the unblock. The replacement page runs its
               // own Loaded handler, so the list is reloaded from the server without the unblocked
               // member.
               await services.Community.BlockAsync(ServerJson.RequiredText(member, "id"), false, Cancellation); services.close_modal(this); services.open_modal(new BlockedMembersPage(services));
            }, true);
            un_block.IsEnabled = !services.AccessPreview.is_active;
            un_block.HorizontalAlignment = HorizontalAlignment.Left; panel.Children.Add(un_block);
            Body.Children.Add(ProductTheme.Card(panel));
         }
      });
   }
}
