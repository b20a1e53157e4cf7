/*
 * Builds the Home screen: a centred heading, a login prompt for visitors who are not effectively
 * signed in, and three destination cards that route to different pages when clicked.
 * HomeLayoutPanel positions exactly two children, the heading block first and the card grid
 * second. The page's SizeChanged handler rebuilds the card grid, resizes artwork and fonts, and
 * passes the current height to the panel so both use the same tall-layout rule. On load, the first
 * announcement read from the service opens in a HomeAnnouncementPage modal, whose buttons open the
 * post or hide the announcement. The file also holds a membership-gated preview page and a
 * permissions page that reports the notification choice through a callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.Account;
using ObbeRex.Frontend.TorrozaAgent;
using ObbeRex.Frontend.Community;

namespace ObbeRex.Frontend.App;

public sealed class HomePage : ObbeRex.Frontend.Common.ProductPage
{
    public HomePage(AppServices services) : base(services, "", "")
    {
        // Removes whatever the base page put in Body; what this page shows is home_layout, which
        // is assigned to Content at the end.
        Body.Children.Clear();
        // Child order matters: HomeLayoutPanel reads Children[0] as the heading and Children[1] as
        // the cards, so content must be added before card_grid.
        HomeLayoutPanel home_layout = new();
        StackPanel content = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        TextBlock welcome_title = ProductTheme.Text(T("무엇을 함께 만들어 볼까요?", "What shall we create together?"), 34, bold: true);
        welcome_title.TextAlignment = TextAlignment.Center;
        content.Children.Add(welcome_title);
        AutomationProperties.SetAutomationId(welcome_title, "home_welcome_title");
        // Checked once, during construction, so a later sign-in does not remove the prompt from
        // this instance.
        if (!services.AccessPreview.effective_signed_in)
        {
            WrapPanel access_prompt = new() { HorizontalAlignment = HorizontalAlignment.Center };
            TextBlock prompt = ProductTheme.Text(T("이미 계정이 있으신가요?", "Already have an account?"), 19);
            prompt.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"];
            prompt.VerticalAlignment = VerticalAlignment.Center;
            prompt.Margin = new Thickness(0);
            AutomationProperties.SetAutomationId(prompt, "home_login_prompt");
            access_prompt.Children.Add(prompt);
            Button login = new()
            {
                Content = T("로그인", "Log in"),
                Style = (Style)Application.Current.Resources["PlainButtonStyle"],
                Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentBrush"],
                FontSize = 19,
                FontWeight = FontWeights.Normal,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Padding = new Thickness(0),
                MinHeight = 30
            };
            // Replaces the string Content set just above with a TextBlock carrying the same text,
            // size and accent brush; the accessible name is set separately from the same localized
            // text.
            login.Content = new TextBlock { Text = T("로그인", "Log in"), FontSize = 19, Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentBrush"], Margin = new Thickness(0), VerticalAlignment = VerticalAlignment.Center };
            AutomationProperties.SetName(login, T("로그인", "Log in"));
            AutomationProperties.SetAutomationId(login, "home_login");
            login.Click += (_, _) => services.open_modal(new LoginPage(services));
            access_prompt.Children.Add(login);
            content.Children.Add(access_prompt);
        }
        home_layout.Children.Add(content);
        Grid card_grid = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
        // These three lists keep references to every card's artwork surface, title and
        // description, so the SizeChanged handler can resize them without walking the visual tree.
        List<FrameworkElement> artwork_surfaces = [];
        List<TextBlock> card_titles = [];
        List<TextBlock> card_descriptions = [];
        // Each tuple holds the key, an unlocalized title, and Korean and English descriptions for
        // T. The key drives the artwork, the automation ids, the background tint and the click
        // routing.
        foreach ((string key, string title, string ko, string en) in new[]
        {
            ("agent","TORROZA Agent","Agent로 다양한 체험을 해봐요","Try a variety of activities with Agent"),
            ("project","TORROZA Project","TORROZA Project로 세상의 문제를 해결해요","Solve real-world problems with TORROZA Project"),
            ("community","Community","이야기, 제작 팁, 질문을 나눠요","Share stories, project tips, and questions")
        })
        {
            StackPanel panel = new();
            Border artwork = VectorIconView.create_artwork_viewport(key, double.NaN, true);
            AutomationProperties.SetAutomationId(artwork, "home_" + key + "_artwork");
            // The height of 240 applies only until the first SizeChanged, which replaces it. Any
            // key other than "agent" or "project" gets the third tint.
            Grid surface = new()
            {
                Height = 240,
                Background = new System.Windows.Media.SolidColorBrush(key == "agent"
                    ? System.Windows.Media.Color.FromRgb(0xEF, 0xF4, 0xFC)
                    : key == "project"
                        ? System.Windows.Media.Color.FromRgb(0xF7, 0xF4, 0xEE)
                        : System.Windows.Media.Color.FromRgb(0xEF, 0xF7, 0xF3))
            };
            surface.Children.Add(artwork);
            artwork_surfaces.Add(surface);
            panel.Children.Add(surface);
            StackPanel text = new() { Margin = new Thickness(16, 16, 16, 20) };
            TextBlock title_text = ProductTheme.Text(title, 23, bold: true);
            title_text.TextAlignment = TextAlignment.Center;
            text.Children.Add(title_text);
            card_titles.Add(title_text);
            TextBlock description = ProductTheme.Text(T(ko,en), 16);
            description.TextAlignment = TextAlignment.Center;
            description.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"];
            text.Children.Add(description);
            card_descriptions.Add(description);
            panel.Children.Add(text);
            Border card_border = new()
            {
                Child = panel,
                Background = (System.Windows.Media.Brush)Application.Current.Resources["PageBrush"],
                CornerRadius = new CornerRadius(18),
                BorderThickness = new Thickness(1),
                BorderBrush = (System.Windows.Media.Brush)Application.Current.Resources["OutlineBrush"],
                ClipToBounds = true
            };
            // Rebuilds the clip at every size change, with the same 18 radius as CornerRadius, so
            // the artwork cannot paint past the rounded corners.
            card_border.SizeChanged += (_, _) => card_border.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, card_border.ActualWidth, card_border.ActualHeight), 18, 18);
            Button card_button = new()
            {
                Content = card_border,
                Style = (Style)Application.Current.Resources["PlainButtonStyle"],
                Padding = new Thickness(0),
                Margin = new Thickness(10),
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch
            };
            AutomationProperties.SetName(card_button, title);
            AutomationProperties.SetAutomationId(card_button, "home_" + key);
            // The key is copied into a local that the click handler captures for its routing
            // decision.
            string selected_experience = key;
            card_button.Click += (_, _) =>
            {
                // The card's bounds, converted to window coordinates, are handed to the
                // destination page as entrance_card_bounds. They stay null when the button has no
                // window yet.
                Rect? entrance_card_bounds = null;
                if (Window.GetWindow(card_button) is { } window)
                    entrance_card_bounds = card_button.TransformToAncestor(window).TransformBounds(new Rect(card_button.RenderSize));
                // Routing: "community" opens the notices tab; "agent" opens AcademyPage only when
                // effectively signed in. "project", and "agent" while signed out, open
                // ExperienceIntroductionPage with the key.
                if (selected_experience == "community")
                    services.Navigate(new CommunityPage(services, "notices") { entrance_card_bounds = entrance_card_bounds });
                else if (selected_experience == "agent" && services.AccessPreview.effective_signed_in)
                    services.Navigate(new AcademyPage(services) { entrance_card_bounds = entrance_card_bounds });
                else services.Navigate(new ExperienceIntroductionPage(services, selected_experience, entrance_card_bounds));
            };
            card_grid.Children.Add(card_button);
        }
        // Compute connected columns deterministically from the actual page width.
        SizeChanged += (_, _) =>
        {
            // Subtracts 28 from the page width and floors the result at 1, so later ratios never
            // use zero or a negative width.
            double width = Math.Max(1, ActualWidth - 28);
            // 680 measured DIP is the minimum smallest-window width needed for
            // three complete destinations across the connected reading measure.
            int columns = width >= 680 ? 3 : 1;
            card_grid.ColumnDefinitions.Clear();
            card_grid.RowDefinitions.Clear();
            for (int i = 0; i < columns; i++) card_grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Three columns need one auto row; one column needs three auto rows, one per card.
            for (int i = 0; i < (columns == 3 ? 1 : 3); i++) card_grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // Assumes the grid holds exactly the three cards. Card i goes to column i % columns
            // and row i / columns, giving (0,0),(1,0),(2,0) across or (0,0),(0,1),(0,2) stacked.
            for (int i = 0; i < 3; i++) { Grid.SetColumn(card_grid.Children[i], i % columns); Grid.SetRow(card_grid.Children[i], i / columns); }
            // Tall means three columns on a page more than 1.15 times as high as it is wide. For
            // example, 800 wide by 1000 high is tall because 1000 > 920.
            bool tall = columns == 3 && ActualHeight > ActualWidth * 1.15;
            // Uses the same formula as HomeLayoutPanel's reading_width, so the artwork sizing
            // matches the width the panel actually gives the cards.
            double measure = Math.Min(2200, width * (tall ? 0.98 : 0.88));
            // Tall layouts use 40% of the height, clamped to 280–520. Three columns use (measure/3
            // − 20) × 0.835, at least 180; one column uses 200. For example, ActualWidth 1228
            // gives width 1200 and measure 1056, so (352 − 20) × 0.835 ≈ 277.
            foreach (FrameworkElement surface in artwork_surfaces) surface.Height = tall ? Math.Clamp(ActualHeight * 0.40, 280, 520) : columns == 3 ? Math.Max(180, (measure / 3 - 20) * 0.835) : 200;
            foreach (TextBlock title in card_titles) title.FontSize = tall ? 20 : 23;
            foreach (TextBlock description in card_descriptions) description.FontSize = tall ? 14 : 16;
            // Uses the same 680 threshold as the column switch, so the heading shrinks exactly
            // when the cards stack.
            welcome_title.FontSize = width < 680 ? 28 : 34;
            // The viewport height is updated before InvalidateMeasure, so the next measure pass
            // uses the current height for its tall test and its minimum height.
            home_layout.viewport_height = ActualHeight;
            home_layout.InvalidateMeasure();
        };
        // Reads announcements with the page's Cancellation token. Only the first one is shown, and
        // nothing opens if cancellation was requested while the read was running.
        Loaded += async (_, _) => { await Run(async () => { JsonNode[] announcements = await services.Announcements.ReadAsync(Cancellation); if (!Cancellation.IsCancellationRequested && announcements.FirstOrDefault() is { } announcement) services.open_modal(new HomeAnnouncementPage(services, announcement)); }); };
        home_layout.Children.Add(card_grid);
        Content = home_layout;
    }
}
/// <summary>Centers a stable reading measure without pinning the work card to the top.</summary>
internal sealed class HomeLayoutPanel : System.Windows.Controls.Panel
{
    /// <summary>
    /// Computed in MeasureOverride and reused by ArrangeOverride; WPF measures a panel before it
    /// arranges it.
    /// </summary>
    double reading_width, heading_height, cards_height;
    protected override Size MeasureOverride(Size available_size)
    {
        // Mirrors the page's tall rule: three columns (width − 28 ≥ 680) and a viewport taller
        // than 1.15 times the available width.
        bool tall = available_size.Width - 28 >= 680 && viewport_height > available_size.Width * 1.15;
        reading_width = Math.Min(2200, Math.Max(1, (available_size.Width - 28) * (tall ? 0.98 : 0.88)));
        Children[0].Measure(new Size(reading_width, double.PositiveInfinity));
        heading_height = Children[0].DesiredSize.Height;
        Children[1].Measure(new Size(reading_width, double.PositiveInfinity));
        cards_height = Children[1].DesiredSize.Height;
        // The desired height is at least the viewport height, or the cards plus twice (heading +
        // 42). That reserves heading space above the cards and an equal amount below. For example,
        // heading 100 and cards 400 give max(650, 684) = 684.
        return new Size(available_size.Width, Math.Max(viewport_height, cards_height + 2 * (heading_height + 42)));
    }
    protected override Size ArrangeOverride(Size final_size)
    {
        // Center the whole first-screen work unit when it fits; never crop grown text.
        double cards_top = Math.Max(heading_height + 42, (final_size.Height - cards_height) / 2);
        // Puts the heading 32 above the cards, here at 250 − 100 − 32 = 118, but never above y =
        // 12. Both children share the horizontally centred reading width.
        Children[0].Arrange(new Rect((final_size.Width - reading_width) / 2, Math.Max(12, cards_top - heading_height - 32), reading_width, heading_height));
        Children[1].Arrange(new Rect((final_size.Width - reading_width) / 2, cards_top, reading_width, cards_height));
        return final_size;
    }
    /// <summary>Height of the visible Home region.</summary>
    public double viewport_height { get; set; } = 650;
}
/// <summary>Shows one general in-app announcement without a typed notification channel.</summary>
public sealed class HomeAnnouncementPage : ObbeRex.Frontend.Common.ProductPage
{
    /// <summary>
    /// The "title" field is used both as the page title and as the bold heading in Body, while the
    /// page's own heading is hidden.
    /// </summary>
    public HomeAnnouncementPage(AppServices services, System.Text.Json.Nodes.JsonNode announcement) : base(services, ObbeRex.Backend.Common.ServerJson.Text(announcement, "title"), "")
    {
        set_page_heading_visibility(false);
        Body.MaxWidth = 540;
        Body.Margin = new Thickness(24, 8, 24, 24);
        Body.Children.Add(ProductTheme.Text(ObbeRex.Backend.Common.ServerJson.Text(announcement, "title"), 22, bold: true));
        // The body text reads "body", with the "content" value passed as the fallback argument.
        // Nothing is added when the result is empty.
        string body = ObbeRex.Backend.Common.ServerJson.Text(announcement, "body", ObbeRex.Backend.Common.ServerJson.Text(announcement, "content"));
        if (body.Length > 0) Body.Children.Add(ProductTheme.Text(body, 16));
        // Opens the post using "post_id", with "id" passed as the fallback argument.
        Body.Children.Add(Action(T("내용 보기", "Read announcement"), () => { services.Navigate(new ObbeRex.Frontend.Community.PostPage(services, ObbeRex.Backend.Common.ServerJson.Text(announcement, "post_id", ObbeRex.Backend.Common.ServerJson.Text(announcement, "id")))); return Task.CompletedTask; }, false));
        // The title and body are TextBlocks, so the first Button in Body is the read action; it is
        // left-aligned.
        if (Body.Children.OfType<Button>().FirstOrDefault() is { } body_action) body_action.HorizontalAlignment = HorizontalAlignment.Left;
        // Both hide actions require an "id" and differ only in the "today" or "permanent" scope.
        // The modal closes only after HideAsync completes, so a failed hide leaves it open.
        WrapPanel announcement_actions = ProductTheme.Row(Action(T("오늘은 보지 않기", "Hide for today"), async () => { await services.Announcements.HideAsync(ObbeRex.Backend.Common.ServerJson.RequiredText(announcement, "id"), "today", Cancellation); services.close_modal(this); }, true), Action(T("다시 보지 않기", "Do not show again"), async () => { await services.Announcements.HideAsync(ObbeRex.Backend.Common.ServerJson.RequiredText(announcement, "id"), "permanent", Cancellation); services.close_modal(this); }, true));
        // Restyles both hide buttons after Action has built them, turning them into small,
        // borderless accent-coloured text.
        foreach (Button action in announcement_actions.Children.OfType<Button>()) { action.Style = (Style)Application.Current.Resources["PlainButtonStyle"]; action.Background = System.Windows.Media.Brushes.Transparent; action.Foreground = (System.Windows.Media.Brush)Application.Current.Resources["AccentBrush"]; action.BorderThickness = new Thickness(0); action.FontSize = 13; }
        Body.Children.Add(announcement_actions);
    }
}

/// <summary>Keeps unreleased internal services visibly private and unavailable.</summary>
public sealed class InternalServicesPage : ObbeRex.Frontend.Common.ProductPage
{
    public InternalServicesPage(AppServices services) : base(services, services.Preferences.Text("비공개 서비스", "Internal preview"), "")
    {
        // Throws from the constructor when unreleased previews are not permitted, so callers
        // without that permission never get an instance.
        if (!services.Membership.CanPreviewUnreleased) throw new UnauthorizedAccessException();
        Body.Children.Add(ProductTheme.Text("TORROZA Class · TORROZA Hackathon · Mentoring", 26, bold: true));
        Body.Children.Add(ProductTheme.Text(T("현재 Windows에서는 미출시 서비스의 서버 연결이 준비 중입니다. 기존 자료와 접근 권한을 유지합니다.", "The Windows connection for these unreleased services is being prepared. Existing content and access are preserved."), 16));
    }
}

public sealed class AppPermissionsPage : ObbeRex.Frontend.Common.ProductPage
{
    /// <summary>
    /// Both buttons report the choice to notification_choice (true for enable, false for later) and
    /// then close the modal; with no callback they only close.
    /// </summary>
    public AppPermissionsPage(AppServices services, Action<bool>? notification_choice = null) : base(services, services.Preferences.Text("앱 권한 안내", "App permissions"), "")
    {
        Body.MaxWidth = 720;
        // Each pair is shown as a bold heading followed by its explanation paragraph.
        foreach (var item in new[]{ (T("공지사항·이벤트 알림","Notices and events"), T("앱 실행 중 새 공지사항이나 이벤트가 올라오면 제목을 알려드려요.","Get the title when a new notice or event is published while the app is open.")), (T("사진 첨부","Photo attachments"), T("게시물이나 프로필에 첨부할 사진을 직접 선택해 주세요. 선택한 파일만 업로드돼요.","Choose photos for posts or your profile. Only the files you select are uploaded.")), (T("결과물 파일 저장","Saving result files"), T("저장할 때 Windows 파일 선택 창에서 위치를 정해요. 전체 파일 접근 권한은 필요하지 않아요.","Choose a location in the Windows Save dialog. Full file access is not required.")) }) { string title = item.Item1, body = item.Item2; Body.Children.Add(ProductTheme.Text(title, 17, bold: true)); Body.Children.Add(ProductTheme.Text(body, 16)); }
        TextBlock note=ProductTheme.Text(T("알림은 선택 사항이에요. 사진과 저장 파일은 사용할 때 직접 선택할 수 있어요.","Notifications are optional. Photos and save locations can be chosen when needed."),14);note.Foreground=(System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"];Body.Children.Add(note);
        Button enable=Action(T("알림 사용하기","Enable notifications"),()=>{notification_choice?.Invoke(true);services.close_modal(this);return Task.CompletedTask;},false),later=Action(T("나중에","Not now"),()=>{notification_choice?.Invoke(false);services.close_modal(this);return Task.CompletedTask;},true);enable.HorizontalAlignment=HorizontalAlignment.Center;later.HorizontalAlignment=HorizontalAlignment.Center;Body.Children.Add(enable);Body.Children.Add(later);
    }
}
