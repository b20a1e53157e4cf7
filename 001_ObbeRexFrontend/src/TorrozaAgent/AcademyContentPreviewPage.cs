/*
 * Shows a learning pack, given as a JSON node, as a preview page before the learner starts it. The
 * title, tagline, "learns" markdown and mission titles are localized into the preferred language.
 * The cover artwork is looked up by the pack id. The Start button checks academy rights for that
 * same id. With rights, Start opens LessonPage for the pack; without them, it shows a notice or
 * opens a login or upgrade modal.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeRex.Backend.TorrozaAgent.Storage;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Account;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.Billing;
using ObbeRex.Product.TorrozaAgent.LearningContent;

namespace ObbeRex.Frontend.TorrozaAgent;

public sealed class AcademyContentPreviewPage : ProductPage
{
    public AcademyContentPreviewPage(AppServices services, System.Text.Json.Nodes.JsonNode learning_pack) : base(services, LearningCatalog.Localized(learning_pack["title"], services.Preferences.Language), LearningCatalog.Localized(learning_pack["tagline"], services.Preferences.Language))
    {
        var back = Action("← Academy", () =>
        {
            services.Navigate(new AcademyPage(services));
            return Task.CompletedTask;
        }, true);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        Body.Children.Add(back);
        var cover_image = VectorIconView.create_artwork_viewport(ServerJson.Text(learning_pack, "id", ""), 420, false);
        cover_image.MaxWidth = 900;
        cover_image.HorizontalAlignment = HorizontalAlignment.Stretch;
        Body.Children.Add(cover_image);
        // Keeps a 16:9 shape with a 180 floor and a cap of 900*9/16 = 506.25. For example, width
        // 600 gives 337.5, width 1600 gives 506.25, and width 200 gives 112.5, which is raised to
        // 180.
        cover_image.SizeChanged += (_, _) => cover_image.Height = Math.Max(180, Math.Min(900 * 9 / 16.0, cover_image.ActualWidth * 9 / 16.0));
        Body.Children.Add(NativeMarkdownView.markdown_render(LearningCatalog.Localized(learning_pack["learns"], services.Preferences.Language), 16));
        var start = Action(T("시작하기", "Start"), async () =>
        {
            // Membership is refreshed only outside preview and when signed in, so the rights check
            // below sees current data. In preview or with no account, it uses whatever state is
            // already held.
            if (!services.AccessPreview.is_active && services.Session.Account is not null)
                await services.Membership.RefreshAsync(Cancellation);
            if (!services.Membership.CanUseAcademy(ServerJson.Text(learning_pack, "id", "")))
            {
                // In preview, locked content only gets a notice; no login or upgrade modal is
                // opened.
                if (services.AccessPreview.is_active)
                {
                    Notice(T("이 미리보기 이용권에서는 잠긴 콘텐츠입니다. 실제 이용은 모든 권한으로 돌아가 주세요.", "This content is locked for the preview plan. Return to All access to use it."));
                    return;
                }
                // No account opens login; an account without rights opens the upgrade gate, which leads to the plans.
                services.open_modal(services.Session.Account is null ? new LoginPage(services) : new MembershipUpgradePage(services));
                return;
            }
            // LessonPage checks the same rights again and throws if they are missing.
            services.Navigate(new LessonPage(services, learning_pack));
        });
        start.HorizontalAlignment = HorizontalAlignment.Left;
        start.MinWidth = 160;
        start.MaxWidth = 320;
        Body.Children.Add(start);
        // The mission list is enumerated once here for the count and again below for the titles.
        Body.Children.Add(ProductTheme.Text(T($"{ServerJson.Items(learning_pack, "missions").Count()}개 미션", $"{ServerJson.Items(learning_pack, "missions").Count()} missions"), 24, true));
        // Each mission adds one localized title line, in the order the pack lists them.
        foreach (var item in ServerJson.Items(learning_pack, "missions")) Body.Children.Add(ProductTheme.Text(LearningCatalog.Localized(item["title"], services.Preferences.Language), 17, false));
    }
}
