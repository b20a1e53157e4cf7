/*
 * Builds a community board page with a row of board tabs, a search field and box with a typing
 * delay, a list of post cards, a pager and a write button. Tab clicks, the pager, the refresh
 * button, the search timer and the Loaded event all load the list through
 * posts_receive_from_server. That method bumps a request version and replaces a linked
 * cancellation source, so only the newest response redraws the cards. editor_entry_allowed is
 * cleared when each load starts and set only once the newest response has been applied, and the
 * write handler checks it again after refreshing membership. board_navigation_rebuild must run
 * whenever current_board changes, so that the tab highlight and the page title follow it.
 */
using System.Text.Json;
using System;
using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Automation; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Navigation; using System.Windows.Shapes; using System.Windows.Threading;
using System.IO; using System.Threading; using System.Threading.Tasks;
using System.Text.Json.Nodes;
using ObbeRex.Backend.Account.Login; using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Account; using ObbeRex.Frontend.App; using ObbeRex.Frontend.Common;
using static ObbeRex.Frontend.Common.ProductTheme;
namespace ObbeRex.Frontend.Community;
public sealed class CommunityPage : ProductPage {
    /// <summary>
    /// Array order sets the tab order, and board_navigation_rebuild uses each code's index to find
    /// its label; "bookmarks" is not sent as a board of its own but becomes a bookmarks-only
    /// request.
    /// </summary>
    readonly string[] board_codes = ["notices", "events", "everyday", "tips", "questions", "suggestions", "bookmarks"];
    /// <summary>
    /// Stays "notices" unless the constructor receives an initial_board found in board_codes.
    /// </summary>
    string current_board = "notices";
    readonly StackPanel board_tabs = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left };
    readonly TextBox search_input;
    readonly ComboBox search_field;
    readonly Button write_button;
    readonly StackPanel post_cards = new();
    readonly TextBlock page_indicator = Text("", 16);
    /// <summary>
    /// Every keystroke or field change restarts this timer, so typing "abc" quickly sends one
    /// request 350 ms after the last character instead of three.
    /// </summary>
    readonly DispatcherTimer search_delay = new() { Interval = TimeSpan.FromMilliseconds(350) };
    int page_number = 1;
    /// <summary>
    /// Incremented for each list request; a response whose captured version no longer matches is
    /// dropped without touching the screen.
    /// </summary>
    int latest_request_version;
    /// <summary>
    /// Linked to the page's Cancellation and replaced on every request, so leaving the page or
    /// starting a newer load cancels the older call.
    /// </summary>
    CancellationTokenSource? list_request_cancellation;
    bool page_is_disposed;
    /// <summary>
    /// True only after the newest list response passed the server can_write flag, the membership
    /// check and the editable-board check; the write handler reads it both before and after its
    /// await.
    /// </summary>
    bool editor_entry_allowed;
    public string activity_board_code => current_board;

    public CommunityPage(AppServices s, string initial_board = "notices") : base(s, s.Preferences.Text("공지사항", "Notices"), "") {
        // An unknown initial_board falls back to the default "notices" instead of failing.
        if (board_codes.Contains(initial_board)) current_board = initial_board;
        Body.MaxWidth = 1120;
        Body.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetAutomationId(Body, "community_reading_area");
        if (s.AccessPreview.is_active) Notice(T("회원 권한 미리보기예요. 작성·초안 저장·반응 등 실제 변경은 모든 권한으로 돌아가 진행해 주세요.", "Member access preview is read only. Return to All access to write, save drafts or react."));
        // The handler captures the board and session generation before refreshing membership,
        // checks the generation after the await, then rechecks the flag and board, because a tab
        // switch or reload during the await can change either one.
        write_button = Action(T("글쓰기", "Write"), async () => {
            if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 실제 글쓰기를 시작하지 않아요. 모든 권한으로 돌아가 주세요.", "Writing is disabled in preview. Return to All access."));
            if (!editor_entry_allowed) return;
            string requested_board = current_board;
            long account_generation = s.Session.Generation;
            await s.Membership.RefreshAsync(Cancellation);
            s.Session.VerifyGeneration(account_generation);
            if (!editor_entry_allowed || current_board != requested_board) return;
            if (!CommunityDisplay.post_editor_board_codes_get(s).Contains(requested_board)) throw new UnauthorizedAccessException(T("현재 계정으로 이 게시판에 작성할 수 없어요.", "This account cannot write to this board."));
            s.open_modal(new PostEditorPage(s, requested_board));
        }, false);
        // Stays hidden until a list load decides that the current board may be written to.
        write_button.Visibility = Visibility.Collapsed;
        write_button.Name = "community_write";
        AutomationProperties.SetAutomationId(write_button, "community_write");

        // 좁은 화면에서는 제목과 주요 버튼을 하나의 줄에 강제로 넣지 않고 행을 나눈다.
        var header = new Grid { Margin = new Thickness(0, 0, 0, 16) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        header.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The cast requires the base page to have put a TextBlock title first in Body; the title
        // moves into column 0 of the header grid so the actions can sit beside it.
        var page_title = (TextBlock)Body.Children[0];
        Body.Children.RemoveAt(0);
        page_title.Margin = new Thickness(0);
        page_title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(page_title);
        // Accounts that cannot view their own data get the login page, and the button is also
        // hidden for them.
        var blocked = Action(T("차단한 회원", "Blocked members"), () => { s.open_modal(s.AccessPreview.can_view_own_data ? new BlockedMembersPage(s) : new ObbeRex.Frontend.Account.LoginPage(s)); return Task.CompletedTask; }, true);
        blocked.Visibility = s.AccessPreview.can_view_own_data ? Visibility.Visible : Visibility.Collapsed;
        var heading_actions = Row(blocked, write_button);
        heading_actions.HorizontalAlignment = HorizontalAlignment.Right;
        heading_actions.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(heading_actions, 1);
        header.Children.Add(heading_actions);
        Body.Children.Insert(0, header);
        // The tab strip scrolls horizontally instead of wrapping, so seven tabs at a MinWidth of
        // 88 each fit on narrow windows.
        var board_scroll = new ScrollViewer { Content = board_tabs, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, CanContentScroll = false, HorizontalContentAlignment = HorizontalAlignment.Left };
        AutomationProperties.SetAutomationId(board_scroll, "community_board_scroll");
        AutomationProperties.SetAutomationId(board_tabs, "community_board_tabs");
        var board_navigation = new Border { Child = board_scroll, MaxWidth = 860, HorizontalAlignment = HorizontalAlignment.Stretch, BorderBrush = (Brush)Application.Current.Resources["OutlineBrush"], BorderThickness = new Thickness(0, 0, 0, 1), Margin = new Thickness(0, 0, 0, 12) };
        AutomationProperties.SetAutomationId(board_navigation, "community_board_navigation");
        Body.Children.Add(board_navigation);
        // Builds the tabs for the starting board and sets the page title from that board's label.
        board_navigation_rebuild();
        // The keys "all", "title", "author" and "body" are what Selected(search_field) passes to
        // ListAsync; "all" is selected at first.
        search_field = Select([
            KeyValuePair.Create("all", T("제목+본문", "Title + body")),
            KeyValuePair.Create("title", T("제목", "Title")),
            KeyValuePair.Create("author", T("작성자", "Author")),
            KeyValuePair.Create("body", T("본문", "Body"))
        ], "all");
        search_field.MinWidth = 124;
        search_field.Width = 144;
        search_field.Margin = new Thickness(0, 4, 10, 4);
        AutomationProperties.SetAutomationId(search_field, "community_search_field");
        search_input = Input(T("게시글 검색", "Search posts"));
        search_input.Name = "community_search";
        search_input.Margin = new Thickness(0, 4, 8, 4);
        AutomationProperties.SetAutomationId(search_input, "community_search");
        var search_controls = new Grid { MaxWidth = 760, HorizontalAlignment = HorizontalAlignment.Stretch };
        search_controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search_controls.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        search_controls.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search_controls.Children.Add(search_field);
        Grid.SetColumn(search_input, 1);
        search_controls.Children.Add(search_input);
        // Clearing the text raises TextChanged, which resets to page 1 and restarts the delay, so
        // the full list comes back after 350 ms.
        var clear_button = Action(T("지우기", "Clear"), () => { search_input.Clear(); return Task.CompletedTask; }, true);
        clear_button.Margin = new Thickness(0, 4, 0, 4);
        Grid.SetColumn(clear_button, 2);
        search_controls.Children.Add(clear_button);
        // Refresh loads at once without the delay and keeps the current page_number.
        var refresh_button = Action(T("새로고침", "Refresh"), posts_receive_from_server, true);
        refresh_button.HorizontalAlignment = HorizontalAlignment.Right;
        refresh_button.Margin = new Thickness(16, 4, 0, 4);
        AutomationProperties.SetAutomationId(refresh_button, "community_refresh");
        var search_row = new Grid { Margin = new Thickness(0, 8, 0, 16) };
        search_row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        search_row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        search_row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        search_row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        search_row.Children.Add(search_controls);
        Grid.SetColumn(refresh_button, 1);
        search_row.Children.Add(refresh_button);
        Body.Children.Add(search_row);
        Body.Children.Add(post_cards);
        page_indicator.Margin = new Thickness(14, 8, 14, 8); page_indicator.VerticalAlignment = VerticalAlignment.Center;
        // Previous does nothing on page 1. Next raises page_number with no upper limit, so a page
        // past the end shows the empty-list card.
        var pager = Row(Action(T("이전", "Previous"), async () => { if (page_number > 1) { page_number--; await posts_receive_from_server(); } }, true), page_indicator, Action(T("다음", "Next"), async () => { page_number++; await posts_receive_from_server(); }, true));
        pager.HorizontalAlignment = HorizontalAlignment.Center; pager.Margin = new Thickness(0, 18, 0, 0); Body.Children.Add(pager);
        // The timer is stopped before loading, so it fires once per pause in typing instead of
        // every 350 ms.
        search_delay.Tick += async (_, _) => { search_delay.Stop(); await Run(posts_receive_from_server); };
        // A new search term changes the result set, so paging restarts at 1.
        search_input.TextChanged += (_, _) => { page_number = 1; search_delay.Stop(); search_delay.Start(); };
        search_field.SelectionChanged += (_, _) => { page_number = 1; search_delay.Stop(); search_delay.Start(); };
        // Below 650 px, for example at 600, the heading actions drop to row 1 across both columns,
        // and the refresh button moves under the search controls, which then span both columns.
        SizeChanged += (_, _) => {
            bool vertical = ActualWidth < 650;
            Grid.SetRow(heading_actions, vertical ? 1 : 0);
            Grid.SetColumn(heading_actions, vertical ? 0 : 1);
            Grid.SetColumnSpan(heading_actions, vertical ? 2 : 1);
            Grid.SetColumnSpan(search_controls, vertical ? 2 : 1);
            Grid.SetRow(refresh_button, vertical ? 1 : 0);
            Grid.SetColumn(refresh_button, 1);
        };
        // The first list load waits until the page is loaded into the visual tree.
        Loaded += async (_, _) => await Run(posts_receive_from_server);
    }

    /// <summary>
    /// Recreates every tab from scratch so the underline, weight and colour reflect current_board,
    /// and sets the page title to that board's label.
    /// </summary>
    void board_navigation_rebuild() {
        board_tabs.Children.Clear();
        string[] labels = board_codes.Select(code => PostBoardText(code, Services.Preferences.Language)).ToArray();
        page_title_text = labels[Array.IndexOf(board_codes, current_board)];
        for (int index = 0; index < board_codes.Length; index++) {
            string requested_board = board_codes[index];
            bool is_current = requested_board == current_board;
            string item_name = "community_board_" + requested_board;
            // requested_board is declared inside the loop, so each tab's closure keeps its own
            // board. A click resets to page 1 and rebuilds the tabs before loading.
            var tab_button = Action(labels[index], async () => { current_board = requested_board; page_number = 1; board_navigation_rebuild(); await posts_receive_from_server(); }, true);
            tab_button.Style = (Style)Application.Current.Resources["PlainButtonStyle"];
            tab_button.Name = item_name;
            AutomationProperties.SetAutomationId(tab_button, item_name);
            AutomationProperties.SetName(tab_button, labels[index]);
            // Only the current tab gets the 2 px bottom border, semibold text and the primary text
            // brush; the rest use the secondary brush.
            tab_button.Content = new Border {
                BorderBrush = (Brush)Application.Current.Resources["TextBrush"],
                BorderThickness = new Thickness(0, 0, 0, is_current ? 2 : 0),
                Padding = new Thickness(14, 12, 14, 10),
                Child = new TextBlock {
                    Text = labels[index],
                    TextWrapping = TextWrapping.NoWrap,
                    FontSize = 16,
                    TextAlignment = TextAlignment.Center,
                    FontWeight = is_current ? FontWeights.SemiBold : FontWeights.Normal,
                    Foreground = (Brush)Application.Current.Resources[is_current ? "TextBrush" : "SecondaryTextBrush"]
                }
            };
            tab_button.Background = Brushes.Transparent;
            tab_button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            tab_button.BorderThickness = new Thickness(0);
            tab_button.Margin = new Thickness(0);
            tab_button.Padding = new Thickness(0);
            tab_button.MinWidth = 88;
            tab_button.MinHeight = 48;
            if (tab_button.Content is Border tab_content &&
                tab_content.Child is TextBlock tab_label)
                AutomationProperties.SetAutomationId(tab_label, "community_board_label_" + requested_board);
            // After a rebuild, this scrolls the selected tab into the horizontal strip once it
            // loads; it is skipped after the page has been cancelled.
            if (is_current) tab_button.Loaded += (_, _) => { if (!Cancellation.IsCancellationRequested) tab_button.BringIntoView(); };
            board_tabs.Children.Add(tab_button);
        }
    }

    async Task posts_receive_from_server() {
        // The version is taken before any await, so a later call started during this one always
        // holds a higher number.
        int request_version = ++latest_request_version;
        // The previous source is cancelled and disposed before it is replaced, ending its
        // in-flight ListAsync.
        list_request_cancellation?.Cancel(); list_request_cancellation?.Dispose();
        list_request_cancellation = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        var request_cancellation = list_request_cancellation.Token;
        string requested_board = current_board;
        bool bookmarks_only = requested_board == "bookmarks";
        // The write button is hidden for the length of the load, so it cannot act on the board's
        // previous permissions.
        editor_entry_allowed = false; write_button.Visibility = Visibility.Collapsed;
        // Bookmarks need the member's own data, so without that access a sign-in card replaces the
        // list and no server call is made. The version was still bumped, so any older response is
        // dropped.
        if (bookmarks_only && !Services.AccessPreview.can_view_own_data) {
            post_cards.Children.Clear(); write_button.Visibility = Visibility.Collapsed;
            var sign_in = Action(T("로그인하고 내 북마크 보기", "Sign in to view my bookmarks"), () => { Services.open_modal(new ObbeRex.Frontend.Account.LoginPage(Services)); return Task.CompletedTask; }, false);
            sign_in.HorizontalAlignment = HorizontalAlignment.Left;
            post_cards.Children.Add(Card(sign_in));
            return;
        }
        // Bookmarks are requested with board "everyday" and the bookmarks flag set.
        var response = await Services.Community.ListAsync(bookmarks_only ? "everyday" : requested_board, search_input.Text, page_number, bookmarks_only, request_cancellation, Selected(search_field));
        // Stops here if the page was cancelled or a newer request started while this one awaited.
        if (Cancellation.IsCancellationRequested || request_version != latest_request_version) return;
        var result = response as JsonObject ?? throw new InvalidDataException(T("게시글 목록의 형식을 확인하지 못했어요.", "The post list could not be verified."));
        // A missing can_write counts as allowed; when present, only a JSON boolean true allows it,
        // and null or any other value denies it.
        bool server_allows_editor = !result.TryGetPropertyValue("can_write", out var value) || (value is JsonValue json && json.TryGetValue<bool>(out var allowed) && allowed);
        bool membership_verified = true;
        // Membership is refreshed only outside preview, on non-bookmark boards the server marks
        // writable, and only for "everyday", "tips" and "questions".
        if (!Services.AccessPreview.is_active && !bookmarks_only && server_allows_editor && requested_board is "everyday" or "tips" or "questions") {
            var current_account = Services.AccessPreview.visible_account;
            // Testers and administrators skip the refresh; a cancellation is rethrown so it is not
            // reported as a membership failure.
            if (current_account is not null && !current_account.IsTester && !current_account.IsAdministrator) try { await Services.Membership.RefreshAsync(request_cancellation); }
                catch (OperationCanceledException) { throw; }
                catch (Exception error) {
                    // A failed check keeps the posts visible but withholds the write button; the
                    // notice appears only if this request is still the newest.
                    membership_verified = false;
                    if (!Cancellation.IsCancellationRequested && request_version == latest_request_version)
                        Notice(T("게시글은 볼 수 있지만 글쓰기 이용권을 확인하지 못했어요. ", "Posts remain available, but writing access could not be verified. ") + error.Message);
                }
        }
        // 새로고침 전에 켜 둔 버튼이 방금 받은 목록을 덮어쓰지 않도록 최신 요청만 화면에 반영한다.
        if (Cancellation.IsCancellationRequested || request_version != latest_request_version) return;
        // Cards are cleared only now, so a stale or failed response never blanks the current list.
        post_cards.Children.Clear();
        // In preview the button may be shown but stays disabled; otherwise every condition above
        // must hold for it to appear.
        editor_entry_allowed = !bookmarks_only && server_allows_editor && membership_verified && CommunityDisplay.post_editor_board_codes_get(Services).Contains(requested_board); write_button.IsEnabled = !Services.AccessPreview.is_active; write_button.Visibility = editor_entry_allowed ? Visibility.Visible : Visibility.Collapsed;
        // Board-rule posts sort first. OrderByDescending is a stable sort, so the other posts keep
        // the server's order.
        var posts = ServerJson.Items(response, "posts").OrderByDescending(post => ServerJson.Flag(post, "is_board_rules")).ToArray();
        foreach (var post in posts) {
            var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
            if (ServerJson.Flag(post, "is_board_rules"))
                content.Children.Add(new TextBlock { Text = T("게시판 이용 수칙 · 상단 고정", "Board rules · Pinned"), FontSize = 12, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6), Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"] });
            // MaxHeight 52 over LineHeight 26 limits the title to two lines with an ellipsis; the
            // body below uses 44 over 22 for the same two-line limit.
            var title = new TextBlock { Text = ServerJson.Text(post, "title"), FontSize = 19, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 52, LineHeight = 26, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetAutomationId(title, "community_post_title");
            content.Children.Add(title);
            var body = new TextBlock { Text = ServerJson.Text(post, "body"), FontSize = 15, FontWeight = FontWeights.Normal, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, TextTrimming = TextTrimming.CharacterEllipsis, MaxHeight = 44, LineHeight = 22, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, Margin = new Thickness(0, 0, 0, 8), Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"] };
            AutomationProperties.SetAutomationId(body, "community_post_summary");
            content.Children.Add(body);
            var meta = new Grid(); meta.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); meta.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            meta.Children.Add(new TextBlock { Text = ServerJson.Text(post, "author_name") + " · " + CommunityDisplay.date_text_get(ServerJson.Text(post, "created_at"), Services.Preferences.Language), FontSize = 12, FontWeight = FontWeights.Normal, TextAlignment = TextAlignment.Left, TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"] });
            // Only the counts the server sent are shown: likes 3 and comments 5 give "Likes 3 ·
            // Comments 5", and comments alone give "Comments 5" with no separator.
            string counts = ""; if (post["like_count"] != null) counts = T("좋아요 ", "Likes ") + ServerJson.Number(post, "like_count"); if (post["comment_count"] != null) counts += (counts.Length > 0 ? " · " : "") + T("댓글 ", "Comments ") + ServerJson.Number(post, "comment_count");
            if (counts.Length > 0) { var count_text = new TextBlock { Text = counts, FontSize = 12, FontWeight = FontWeights.Normal, TextAlignment = TextAlignment.Right, Margin = new Thickness(16, 0, 0, 0), Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"] }; Grid.SetColumn(count_text, 1); meta.Children.Add(count_text); }
            content.Children.Add(meta);
            // The post id is read again when the card is clicked and passed to a PostPage opened
            // as a modal.
            Button row = Action(ServerJson.Text(post, "title"), () => { Services.open_modal(new PostPage(Services, ServerJson.RequiredText(post, "id"))); return Task.CompletedTask; }, true);
            row.Style = (Style)Application.Current.Resources["PlainButtonStyle"];
            row.Content = content; row.HorizontalContentAlignment = HorizontalAlignment.Stretch; row.VerticalContentAlignment = VerticalAlignment.Center; row.FontWeight = FontWeights.Normal; row.Background = Brushes.Transparent; row.BorderThickness = new Thickness(0); row.Margin = new Thickness(0); row.Padding = new Thickness(18, 16, 18, 16);
            AutomationProperties.SetName(row, ServerJson.Text(post, "title"));
            AutomationProperties.SetAutomationId(row, "community_post_" + ServerJson.RequiredText(post, "id"));
            post_cards.Children.Add(new Border { Child = row, CornerRadius = new CornerRadius(12), BorderThickness = new Thickness(1), BorderBrush = (Brush)Application.Current.Resources["OutlineBrush"], Background = (Brush)Application.Current.Resources["CardBrush"], Margin = new Thickness(0, 0, 0, 10) });
        }
        // The empty message depends on whether a search term was typed, so an empty board and a
        // search with no hits read differently.
        if (posts.Length == 0) post_cards.Children.Add(Card(Text(T(search_input.Text.Length == 0 ? "아직 게시글이 없어요. 새로운 이야기를 이곳에서 만나 보세요." : "검색 결과가 없어요. 다른 검색어로 찾아보세요.", search_input.Text.Length == 0 ? "No posts yet. New stories will appear here." : "No search results. Try another search term."), 18)));
        page_indicator.Text = T("페이지 ", "Page ") + page_number;
    }
    // 목록 요청이 인증을 갱신할 수 있으므로 그 작업 완료도 보호 창이 기다리게 한다.
    public override async Task<bool> prepare_for_application_update_async() {
        return await wait_for_running_actions_to_finish_async();
    }
    /// <summary>
    /// The flag makes repeated Dispose calls harmless. Stopping the timer keeps a pending search
    /// from firing after disposal, and the in-flight list request is cancelled before the base
    /// cleanup runs.
    /// </summary>
    public override void Dispose() {
        if (page_is_disposed) return;
        page_is_disposed = true;
        search_delay.Stop(); list_request_cancellation?.Cancel(); list_request_cancellation?.Dispose();
        base.Dispose();
    }
}
