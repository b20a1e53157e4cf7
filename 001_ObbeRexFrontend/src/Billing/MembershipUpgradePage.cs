/*
 * Shows a centred access-required notice with a lock icon, a heading and a prompt. Its single
 * button sends the user to the plans catalog through the shared navigation event.
 */
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Billing;

/// <summary>
/// Membership gate that offers a single path to the plans catalog.
/// </summary>
public sealed class MembershipUpgradePage : ProductPage
{
    /// <summary>
    /// Preferences.Text picks the Korean or English title, and the subtitle is empty.
    /// </summary>
    public MembershipUpgradePage(AppServices s)
        : base(s, s.Preferences.Text("이용권 안내", "Access required"), "")
    {
        // The base heading is hidden, and the body's own text serves as the heading instead.
        set_page_heading_visibility(false);
        Body.MaxWidth = 680; Body.HorizontalAlignment = HorizontalAlignment.Center;
        var lockMark = VectorIconView.Create("icon_lock", 22);
        lockMark.HorizontalAlignment = HorizontalAlignment.Left;
        lockMark.Margin = new Thickness(0, 0, 0, 26);
        Body.Children.Add(lockMark);
        Body.Children.Add(ProductTheme.Text(T(
            "이 Academy 콘텐츠는 월간 요금제부터 함께할 수 있어요.",
            "This Academy content is available with Monthly plan and above."), 18, true));
        Body.Children.Add(ProductTheme.Text(T(
            "더 다양한 활동을 해볼까요? 요금제를 살펴보고 골라 주세요.",
            "Ready to try more? Explore the plans and choose one."), 16));
        // The Task-returning callback navigates synchronously, so it returns a completed task.
        var browse = Action(T("요금제 살펴보기", "Explore plans"), () =>
        { s.Navigate(new MembershipPage(s)); return System.Threading.Tasks.Task.CompletedTask; });
        browse.HorizontalAlignment = HorizontalAlignment.Center;
        browse.Margin = new Thickness(0, 8, 0, 0);
        Body.Children.Add(browse);
    }
}
