/*
 * Builds the social sign-in button row and the email-lookup page that reuses it. The button row is
 * a vertical panel that lays out one button per hard-coded provider and then a note under them. A
 * button only calls the optional sign-in callback when it is enabled. The lookup page passes no
 * callback, so every provider button on it is inert and only explains itself through its tooltip
 * and automation help text. The page's only working action navigates to a new LoginPage.
 */
using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Media; using ObbeRex.Frontend.App; using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Account;
internal sealed class SocialProviderOptions : StackPanel
{
    public SocialProviderOptions(AppServices services, Func<string,Task>? provider_sign_in = null)
    {
        HorizontalAlignment=HorizontalAlignment.Center; Margin=new Thickness(0,6,0,10);
        var buttons = new StackPanel { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Center };
        // Each tuple is (provider id, Korean label, English label, supported flag); the id builds
        // the icon key, the element name and the argument passed to the callback, and the false
        // flag keeps the third entry disabled everywhere.
        foreach (var provider in new[]{("google", "Google", "Google", true),("kakao", "카카오", "Kakao", true),("naver", "네이버", "NAVER", false)})
        {
            var content = new StackPanel { Width=84, HorizontalAlignment=HorizontalAlignment.Center };
            content.Children.Add(VectorIconView.Create("social_" + provider.Item1, 58));
            string label = services.Preferences.Text(provider.Item2, provider.Item3);
            var caption = ProductTheme.Text(label,14,false); caption.TextAlignment=TextAlignment.Center; content.Children.Add(caption);
            // A button is clickable only when its provider is supported, a callback was supplied
            // and the access preview is not active; any one of these failing disables it.
            bool enabled = provider.Item4 && provider_sign_in is not null && !services.AccessPreview.is_active;
            string provider_help_text = enabled
                ? services.Preferences.Text(label + " 계정으로 브라우저에서 로그인해요.", "Sign in with " + label + " in your browser.")
                : services.Preferences.Text(label + " 로그인은 이 화면에서 사용할 수 없어요.", label + " sign-in is unavailable on this screen.");
            var button = new Button { Name="account_social_" + provider.Item1, Content=content, Opacity=1, IsEnabled=enabled, Focusable=enabled, IsTabStop=enabled, Background=Brushes.Transparent, Foreground=(Brush)Application.Current.Resources["TextBrush"], BorderThickness=new Thickness(0), Padding=new Thickness(0), Margin=new Thickness(4), ToolTip=provider_help_text };
            // Disabled buttons also leave keyboard focus and tab order, so the tooltip shown while
            // disabled is the main way they explain why they are unavailable.
            ToolTipService.SetShowOnDisabled(button, true);
            AutomationProperties.SetAutomationId(button, "account_social_" + provider.Item1);
            AutomationProperties.SetName(button, services.Preferences.Text(label + " 로그인", label + " sign-in"));
            AutomationProperties.SetHelpText(button, provider_help_text);
            // The handler is attached only for enabled buttons, which is why the null-forgiving
            // call cannot meet a null callback; each iteration captures its own provider id.
            if (enabled) button.Click += async (_,_) => await provider_sign_in!(provider.Item1);
            buttons.Children.Add(button);
        }
        Children.Add(buttons);
        // The note depends only on whether a callback exists: without one it says social
        // authentication is unavailable here, otherwise it marks the unsupported provider as
        // coming soon.
        var note = ProductTheme.Text(services.Preferences.Text(provider_sign_in is null ? "이 화면에서는 소셜 인증을 실행하지 않아요." : "네이버 로그인 · 준비 중", provider_sign_in is null ? "Social authentication is unavailable on this screen." : "NAVER sign-in · Coming soon"),13,false); note.Opacity=.55; note.TextAlignment=TextAlignment.Center; Children.Add(note);
    }
}
public sealed class AccountLookupPage : ProductPage
{
    /// <summary>
    /// The heading is hidden, and the body is centred and capped at 480 wide so the text and
    /// provider row sit in a narrow column.
    /// </summary>
    public AccountLookupPage(AppServices s) : base(s,s.Preferences.Text("아이디(이메일) 찾기","Find your sign-in email"),"")
    {
        set_page_heading_visibility(false);
        Body.MaxWidth=480; Body.HorizontalAlignment=HorizontalAlignment.Center; Body.VerticalAlignment=VerticalAlignment.Center;
        Body.Children.Add(ProductTheme.Text(T("이 앱의 로그인 아이디는 가입 이메일이에요.","Your sign-in ID is the email used to register."),19,true));
        Body.Children.Add(ProductTheme.Text(T("가입에 사용한 소셜 계정으로 본인 확인을 마친 뒤 이메일을 확인하는 기능이에요. 여기서는 로그인이나 회원가입을 완료하지 않아요.",
            "This checks your existing email after social verification. It does not sign you in or create an account."),16,false));
        // No callback is passed, so every provider button here is disabled and the row's note
        // reports that social authentication is unavailable.
        Body.Children.Add(new SocialProviderOptions(s));
        Body.Children.Add(ProductTheme.Text(T("휴대폰으로 아이디 찾기 · 준비 중","Find by phone · Coming soon"),16,false));
        Body.Children.Add(ProductTheme.Text(T("Windows의 계정 찾기 연결은 준비 중이에요. 이메일이 기억나지 않으면 고객지원으로 문의해 주세요. 본인 확인 전에는 계정 정보를 알려드리지 않아요.","Email lookup is being prepared for Windows. Contact support if you cannot remember your email. Account details require identity verification."),16,false));
        // Returning builds a fresh LoginPage rather than going back, and completes synchronously.
        var return_button=Action(T("로그인으로 돌아가기","Back to sign in"),()=>{s.Navigate(new LoginPage(s));return Task.CompletedTask;},true);
        return_button.HorizontalAlignment=HorizontalAlignment.Center; return_button.Background=Brushes.Transparent; return_button.BorderThickness=new Thickness(0); return_button.Foreground=(Brush)Application.Current.Resources["AccentBrush"]; Body.Children.Add(return_button);
    }
}
