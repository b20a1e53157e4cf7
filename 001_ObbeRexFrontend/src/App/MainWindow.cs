using System.ComponentModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using Velopack;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.Account;
using ObbeRex.Frontend.Administration;
using ObbeRex.Frontend.Billing;
using ObbeRex.Frontend.Classroom;
using ObbeRex.Frontend.Community;
using ObbeRex.Frontend.TorrozaAgent;

namespace ObbeRex.Frontend.App;

/// <summary>
/// The app's one window: a bar of destinations and settings above the current page, with modal
/// pages stacked over it. With startup_checks set, it restores the saved session and looks for an
/// update once it is shown. While it is the foreground window it reports the page on screen as
/// presence, and while notifications are on it announces new notices and events.
/// </summary>
public sealed class MainWindow : Window
{
    // The update feed is the folder of the installer that WindowsUpdateInformationPage downloads.
    private const string update_feed = "https://downloads.example/stable/";
    private readonly AppServices services;
    private readonly WrapPanel destinations = new();
    private readonly StackPanel settings = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
    // The current page sits at index 0; each modal is an overlay added above it.
    private readonly Grid layers = new();
    private readonly List<(ProductPage page, Grid overlay)> modals = [];
    private readonly UpdateManager update_manager = new(update_feed);
    private UpdateInfo? available_update;
    private ProductPage? current_page;
    private (Func<bool> gate, Func<ProductPage> build) destination, home;
    private bool rebuild_is_pending;
    private readonly DispatcherTimer presence_timer = new() { Interval = TimeSpan.FromSeconds(60) };
    private readonly DispatcherTimer notice_timer = new() { Interval = TimeSpan.FromSeconds(60) };
    // The notice and event posts seen since checking began; null while notifications are off.
    private HashSet<string>? known_notice_ids;
    private readonly Button notice_banner = new() { Visibility = Visibility.Collapsed, HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 8, 16, 8) };

    public MainWindow(AppServices services, bool startup_checks)
    {
        this.services = services;
        Title = "ObbeRex"; Width = 1200; Height = 820; MinWidth = 420; MinHeight = 480;
        SetResourceReference(BackgroundProperty, "PageBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        Grid bar = new() { Margin = new Thickness(16, 8, 16, 8) };
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(settings, 1);
        bar.Children.Add(destinations); bar.Children.Add(settings);
        Border bar_border = new() { Child = bar, BorderThickness = new Thickness(0, 0, 0, 1) };
        bar_border.SetResourceReference(Border.BorderBrushProperty, "OutlineBrush");
        // The page row is bounded, so a page's own ScrollViewer does the scrolling.
        Grid layout = new();
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        notice_banner.SetResourceReference(StyleProperty, "PlainButtonStyle");
        AutomationProperties.SetAutomationId(notice_banner, "window_notice");
        Grid.SetRow(notice_banner, 1); Grid.SetRow(layers, 2);
        layout.Children.Add(bar_border); layout.Children.Add(notice_banner); layout.Children.Add(layers);
        Content = layout;
        services.NavigationRequested += page_navigate;
        services.modal_requested += modal_open;
        services.modal_close_requested += modal_close;
        services.Session.Changed += page_rebuild_request;
        services.Session.Changed += session_begin;
        services.AccessPreview.Changed += page_rebuild_request;
        presence_timer.Tick += async (_, _) => await presence_send();
        Activated += (_, _) => presence_timer.Start();
        Deactivated += (_, _) => { presence_timer.Stop(); services.Activity.PausePresence(); };
        notice_timer.Tick += async (_, _) => await notices_check();
        notice_timer.Start();
        notice_banner.Click += (_, _) => { notice_banner.Visibility = Visibility.Collapsed; if (notice_banner.Tag is string id) services.Navigate(new PostPage(services, id)); };
        home = destination = (() => true, () => new HomePage(services));
        bar_rebuild();
        page_show(home.build());
        if (startup_checks) Loaded += async (_, _) => await startup_checks_run();
    }

    private string T(string ko, string en) => services.Preferences.Text(ko, en);

    // Errors other than 401/403, which RestoreAsync handles itself, leave the user signed out. Only an
    // app installed by Velopack can look for updates; a failed check leaves the Update button hidden.
    private async Task startup_checks_run()
    {
        try { await services.Authentication.RestoreAsync(services.Session.Cancellation); }
        catch (Exception) { }
        if (update_manager.IsInstalled)
            try { available_update = await update_manager.CheckForUpdatesAsync(); }
            catch (Exception) { }
        bar_rebuild();
    }

    // Navigating closes and disposes every modal and the page it replaces.
    private void page_show(ProductPage page)
    {
        while (modals.Count > 0) modal_close(modals[^1].page);
        if (current_page is not null)
        {
            current_page.PropertyChanged -= window_title_update;
            layers.Children.Remove(current_page);
            current_page.Dispose();
        }
        current_page = page;
        page.PropertyChanged += window_title_update;
        layers.Children.Insert(0, page);
        window_title_update(page, null);
        // A page opened from a Home card grows from the card, as the introduction page does for its
        // own scene.
        if (page.entrance_card_bounds is Rect source && SystemParameters.ClientAreaAnimation) page.Loaded += entrance_play;
        void entrance_play(object sender, RoutedEventArgs arguments) { page.Loaded -= entrance_play; ProductTheme.entrance_play(page, source, this); }
    }

    private void window_title_update(object? sender, PropertyChangedEventArgs? arguments)
        => Title = current_page?.page_title_text is { Length: > 0 } text ? text + " · ObbeRex" : "ObbeRex";

    // Modals stack: each covers the page and the modals below it, and shows its page's title and a
    // close button in its own header.
    private void modal_open(ProductPage page)
    {
        page.prepare_for_modal();
        TextBlock header = ProductTheme.Text("", 20, true);
        header.Margin = new Thickness(0);
        header.VerticalAlignment = VerticalAlignment.Center;
        header.SetBinding(TextBlock.TextProperty, new Binding(nameof(ProductPage.page_title_text)) { Source = page });
        Button close = new() { Content = "✕", MinHeight = 36, Padding = new Thickness(12, 6, 12, 6) };
        close.SetResourceReference(StyleProperty, "PlainButtonStyle");
        AutomationProperties.SetName(close, T("닫기", "Close"));
        AutomationProperties.SetAutomationId(close, "modal_close");
        close.Click += (_, _) => modal_close(page);
        DockPanel chrome_header = new() { Margin = new Thickness(24, 12, 12, 0) };
        DockPanel.SetDock(close, Dock.Right);
        chrome_header.Children.Add(close); chrome_header.Children.Add(header);
        Grid chrome = new();
        chrome.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        chrome.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(page, 1);
        chrome.Children.Add(chrome_header); chrome.Children.Add(page);
        Border dialog = new() { Child = chrome, MaxWidth = 860, Margin = new Thickness(32), CornerRadius = new CornerRadius(18), BorderThickness = new Thickness(1), VerticalAlignment = VerticalAlignment.Center, ClipToBounds = true };
        dialog.SetResourceReference(Border.BackgroundProperty, "PageBrush");
        dialog.SetResourceReference(Border.BorderBrushProperty, "OutlineBrush");
        Grid overlay = new() { Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0)) };
        overlay.Children.Add(dialog);
        modals.Add((page, overlay));
        layers.Children.Add(overlay);
        layers_show_top();
    }

    // A page's HTML preview is a native window drawn over any WPF content, so only the top layer
    // stays visible; the layers below keep their layout.
    private void layers_show_top()
    {
        for (int index = 0; index < layers.Children.Count; index++)
            layers.Children[index].Visibility = index == layers.Children.Count - 1 ? Visibility.Visible : Visibility.Hidden;
    }

    // Closing a page that is not open does nothing: a session change may already have closed it.
    private void modal_close(ProductPage page)
    {
        int index = modals.FindIndex(modal => modal.page == page);
        if (index < 0) return;
        layers.Children.Remove(modals[index].overlay);
        modals.RemoveAt(index);
        layers_show_top();
        page.Dispose();
    }

    // Signing in or out and a preview-mode change cancel every page. A sign-in raises both events, so
    // the page is built again once, after both. A page that navigates on right after the change (the
    // registration page after a browser sign-in) was built for the new state and stays.
    private void page_rebuild_request(object? sender, EventArgs arguments)
    {
        if (rebuild_is_pending) return;
        rebuild_is_pending = true;
        ProductPage? changed_page = current_page;
        Dispatcher.InvokeAsync(() => { rebuild_is_pending = false; if (current_page == changed_page) page_rebuild(); else bar_rebuild(); });
    }

    // A destination whose gate no longer holds falls back to Home.
    private void page_rebuild()
    {
        if (!destination.gate()) destination = home;
        bar_rebuild();
        page_show(destination.build());
    }

    // A top-level page, however it was opened, becomes the destination a rebuild builds again;
    // the pages inside a destination keep it.
    private void page_navigate(ProductPage page)
    {
        if (destination_of(page) is { } found) destination = found;
        page_show(page);
    }

    private ProductPage agent_page() => services.AccessPreview.effective_signed_in ? new AcademyPage(services) : new ExperienceIntroductionPage(services, "agent");

    private (Func<bool> gate, Func<ProductPage> build)? destination_of(ProductPage page) => page switch
    {
        HomePage => home,
        AcademyPage or ExperienceIntroductionPage { experience: not "project" } => (() => true, agent_page),
        ExperienceIntroductionPage => (() => true, () => new ExperienceIntroductionPage(services, "project")),
        AgentResultsPage => (() => true, () => new AgentResultsPage(services)),
        CommunityPage community => (() => true, () => new CommunityPage(services, community.activity_board_code)),
        ClassroomPage => (() => true, () => new ClassroomPage(services)),
        MembershipPage => (() => true, () => new MembershipPage(services)),
        AdministrationPage => (() => services.AccessPreview.can_read_administration, () => new AdministrationPage(services)),
        InternalServicesPage => (() => services.Membership.CanPreviewUnreleased, () => new InternalServicesPage(services)),
        _ => null,
    };

    // Presence names the page on screen, the top modal or else the page under it; a failed send
    // is tried again at the next tick.
    private async Task presence_send()
    {
        ProductPage? page = modals.Count > 0 ? modals[^1].page : current_page;
        try { await services.Activity.FlushAsync(page?.GetType().Name, services.Session.Cancellation); }
        catch (Exception) { }
    }

    // Every sign-in and every restored session begins with one app_open event.
    private void session_begin(object? sender, EventArgs arguments)
    {
        if (services.Session.Account is null) return;
        try { services.Activity.Record("app_open"); }
        catch (Exception) { }
    }

    // The first check after notifications are turned on only learns the posts already there; a
    // later check shows the newest post it has not seen. Turning notifications off forgets them.
    private async Task notices_check()
    {
        if (!services.Preferences.NotificationsEnabled) { known_notice_ids = null; notice_banner.Visibility = Visibility.Collapsed; return; }
        notice_timer.Stop();
        try
        {
            List<(string board, JsonNode post)> posts = [];
            foreach (string board in new[] { "notices", "events" })
                posts.AddRange(ServerJson.Items(await services.Community.ListAsync(board, "", 1, false, services.Session.Cancellation), "posts").Select(post => (board, post)));
            if (known_notice_ids is not null && posts.FirstOrDefault(item => !known_notice_ids.Contains(ServerJson.RequiredText(item.post, "id"))) is { post: not null } fresh)
            {
                string id = ServerJson.RequiredText(fresh.post, "id");
                notice_banner.Content = (fresh.board == "notices" ? T("새 공지사항", "New notice") : T("새 이벤트", "New event")) + " · " + ServerJson.Text(fresh.post, "title");
                notice_banner.Tag = id;
                notice_banner.Visibility = Visibility.Visible;
            }
            known_notice_ids ??= [];
            known_notice_ids.UnionWith(posts.Select(item => ServerJson.RequiredText(item.post, "id")));
        }
        catch (Exception) { }
        finally { notice_timer.Start(); }
    }

    private void preferences_change(Action change)
    {
        change();
        services.Preferences.Save();
        ProductTheme.Apply(Application.Current, services.Preferences.DarkMode);
        page_rebuild();
    }

    // Each entry is shown only while the gate its page uses holds.
    private void bar_rebuild()
    {
        destinations.Children.Clear();
        settings.Children.Clear();
        Func<bool> administration = () => services.AccessPreview.can_read_administration, internal_preview = () => services.Membership.CanPreviewUnreleased;
        destinations.Children.Add(bar_button("window_home", T("홈", "Home"), () => page_navigate(new HomePage(services))));
        destinations.Children.Add(bar_menu("window_agent", "TORROZA Agent",
            menu_item("Academy", false, () => page_navigate(agent_page())),
            menu_item(T("내 결과물 다운받기", "My results"), false, () => page_navigate(new AgentResultsPage(services)))));
        destinations.Children.Add(bar_button("window_project", "TORROZA Project", () => page_navigate(new ExperienceIntroductionPage(services, "project"))));
        destinations.Children.Add(bar_button("window_community", T("커뮤니티", "Community"), () => page_navigate(new CommunityPage(services, "notices"))));
        destinations.Children.Add(bar_button("window_classes", T("내 클래스", "My classes"), () => page_navigate(new ClassroomPage(services))));
        destinations.Children.Add(bar_button("window_plans", T("요금제", "Plans"), () => page_navigate(new MembershipPage(services))));
        if (administration()) destinations.Children.Add(bar_button("window_administration", T("관리", "Administration"), () => page_navigate(new AdministrationPage(services))));
        if (internal_preview()) destinations.Children.Add(bar_button("window_internal_preview", T("비공개 서비스", "Internal preview"), () => page_navigate(new InternalServicesPage(services))));
        // Update appears when an update was found, or always when the app was not installed by
        // Velopack, where it explains how to install.
        if (!update_manager.IsInstalled || available_update is not null)
        {
            Button update = new() { Content = T("업데이트", "Update"), MinHeight = 36, Padding = new Thickness(14, 6, 14, 6) };
            AutomationProperties.SetAutomationId(update, "window_update");
            update.Click += async (_, _) => await update_run();
            settings.Children.Add(update);
        }
        if (services.Session.Account?.IsAdministrator == true)
            settings.Children.Add(bar_menu("window_access_preview", T("권한 미리보기", "Access preview"), new[]
            {
                ("all_access", T("모든 권한", "All access")), ("signed_out", T("로그아웃 상태", "Signed out")), ("free", T("무료", "Free")),
                ("basic", T("월간 이용권", "Monthly plan")), ("annual", T("연간 이용권", "Annual plan")), ("plus", T("기존 Plus 이용권", "Existing Plus access"))
            }.Select(mode => menu_item(mode.Item2, services.AccessPreview.mode == mode.Item1, () => services.AccessPreview.change_mode(mode.Item1))).ToArray()));
        settings.Children.Add(bar_menu("window_settings", T("설정", "Settings"),
            menu_item("한국어", services.Preferences.Language != "en", () => preferences_change(() => services.Preferences.Language = "ko")),
            menu_item("English", services.Preferences.Language == "en", () => preferences_change(() => services.Preferences.Language = "en")),
            menu_item(T("다크 모드", "Dark mode"), services.Preferences.DarkMode, () => preferences_change(() => services.Preferences.DarkMode = !services.Preferences.DarkMode)),
            menu_item(T("앱 권한 안내", "App permissions"), false, () => modal_open(new AppPermissionsPage(services, choice => { services.Preferences.NotificationsEnabled = choice; services.Preferences.Save(); })))));
        settings.Children.Add(services.AccessPreview.effective_signed_in
            ? bar_button("window_profile", T("내 정보", "My Account"), () => modal_open(new ProfilePage(services)))
            : bar_button("window_login", T("로그인", "Log in"), () => modal_open(new LoginPage(services))));
    }

    private Button bar_button(string automation_id, string label, Action click)
    {
        Button button = new() { Content = label, MinHeight = 36, Margin = new Thickness(0, 0, 4, 0) };
        button.SetResourceReference(StyleProperty, "PlainButtonStyle");
        AutomationProperties.SetAutomationId(button, automation_id);
        button.Click += (_, _) => click();
        return button;
    }

    private Button bar_menu(string automation_id, string label, params MenuItem[] items)
    {
        ContextMenu menu = new();
        foreach (MenuItem item in items) menu.Items.Add(item);
        Button button = bar_button(automation_id, label + " ▾", () => { });
        button.Click += (_, _) => { menu.PlacementTarget = button; menu.Placement = PlacementMode.Bottom; menu.IsOpen = true; };
        return button;
    }

    private static MenuItem menu_item(string label, bool is_checked, Action click)
    {
        MenuItem item = new() { Header = label, IsChecked = is_checked };
        item.Click += (_, _) => click();
        return item;
    }

    // While the flag is set, pages start no new action. The page and every modal may then save their
    // work or refuse; one refusal cancels the update.
    private async Task update_run()
    {
        if (!update_manager.IsInstalled) { modal_open(new WindowsUpdateInformationPage(services)); return; }
        if (available_update is not { } update || services.application_update_is_preparing) return;
        services.application_update_is_preparing = true;
        // The layers under the top one are shown while the pages check, so typed text under a
        // modal also stops the update.
        foreach (UIElement layer in layers.Children) layer.Visibility = Visibility.Visible;
        foreach (ProductPage page in modals.Select(modal => modal.page).Prepend(current_page!).ToArray())
            if (!await page.prepare_for_application_update_async())
            {
                layers_show_top();
                services.application_update_is_preparing = false;
                ProductDialog.show(this, T("저장하지 않은 입력이나 진행 중인 작업이 있어 업데이트하지 않았어요. 작업을 마친 뒤 다시 눌러 주세요.", "The update did not start because of unsaved input or work in progress. Finish it, then select Update again."), "ObbeRex", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        layers_show_top();
        try
        {
            await update_manager.DownloadUpdatesAsync(update);
            update_manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        catch (Exception error)
        {
            services.application_update_is_preparing = false;
            ProductDialog.show(this, error.Message, "ObbeRex", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // Whatever is still open is disposed with the window; the services belong to Program.
    protected override void OnClosed(EventArgs arguments)
    {
        services.NavigationRequested -= page_navigate;
        services.modal_requested -= modal_open;
        services.modal_close_requested -= modal_close;
        services.Session.Changed -= page_rebuild_request;
        services.Session.Changed -= session_begin;
        services.AccessPreview.Changed -= page_rebuild_request;
        presence_timer.Stop(); notice_timer.Stop();
        while (modals.Count > 0) modal_close(modals[^1].page);
        current_page?.Dispose();
        base.OnClosed(arguments);
    }
}
