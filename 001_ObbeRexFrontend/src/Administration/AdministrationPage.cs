/*
 * Shows an operations management page with five tabs: statistics, members, classes, filter terms
 * and reports. Every tab switch and every server-side query change goes through
 * operations_receive_from_server. That method reads the selected section from
 * Services.Administration, drops any reply that a newer read has replaced, stores the reply in
 * current_response and calls one render method for the section. Changes to the audience, platform,
 * filter language, initial chip and filter search only re-render from current_response, with no
 * server read. Renders register their grids and chart panels so responsive_columns_update can
 * resize them on SizeChanged. Dispose stops the report refresh timer and cancels any read still in
 * progress.
 */
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Collections.Generic;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.Classroom;
namespace ObbeRex.Frontend.Administration;
/// <summary>
/// Uses Body, Services, Cancellation and the Action, Confirm, Notice and Run helpers from
/// ProductPage. Every section view is written into the single results panel.
/// </summary>
public sealed class AdministrationPage : ProductPage
{
    /// <summary>
    /// Shared output panel for all five sections. operations_receive_from_server clears it before
    /// it dispatches. statistics_render and filter_terms_render also clear it themselves, because
    /// local control changes call them directly.
    /// </summary>
    private readonly StackPanel results = new()
    {
        Margin = new Thickness(0, 0, 0, 12)
    };
    /// <summary>
    /// Starts with one column for each of the five sections. responsive_columns_update lowers this
    /// to 2 or 1 columns on narrow widths, and these buttons' font sizes set that method's scale
    /// factor.
    /// </summary>
    private readonly UniformGrid navigation_tabs = new()
    {
        Columns = 5,
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 960,
        Margin = new Thickness(0, 14, 0, 14)
    };
    /// <summary>
    /// Holds the audience and platform selects side by side. It drops to one column when the scaled
    /// width is under 280.
    /// </summary>
    private readonly UniformGrid audience_segments = new()
    {
        Columns = 2,
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 960,
        Margin = new Thickness(0, 0, 0, 14)
    };
    /// <summary>
    /// Card that wraps the search box, the report state select and the filter controls. It is
    /// collapsed on the statistics tab, where statistics_controls with the date pickers is shown
    /// instead.
    /// </summary>
    private readonly Border query_card = new()
    {
        CornerRadius = new CornerRadius(14),
        Padding = new Thickness(16),
        Margin = new Thickness(0, 0, 0, 12),
        HorizontalAlignment = HorizontalAlignment.Left,
        Width = 960
    };
    /// <summary>
    /// Assigned in the constructor. Only report_state is sent to the server. The audience, platform
    /// and language selects only pick from or filter data that has already been read.
    /// </summary>
    private readonly ComboBox report_state, statistics_audience, usage_platform, filter_language;
    private readonly TextBox search_input;
    /// <summary>
    /// The default range covers seven days including today, from today minus 6 to today. For
    /// example, a page opened on the 10th reads the 4th through the 10th.
    /// </summary>
    private readonly DatePicker start_date = ProductTheme.Date(DateTime.Today.AddDays(-6)), end_date = ProductTheme.Date(DateTime.Today);
    private readonly WrapPanel initial_filters = new();
    private readonly StackPanel statistics_controls = ProductTheme.Section(), filter_controls = ProductTheme.Section();
    /// <summary>
    /// Ticks every 15 seconds once the first read finishes. A tick only reads when the reports tab
    /// is selected and the window is active.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer report_refresh_timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// selected_section decides which controls are visible, which section is requested and which
    /// render runs. An empty selected_initial means no initial filter, shown as the "All" chip.
    /// </summary>
    private string selected_section = "statistics", selected_initial = "";
    /// <summary>
    /// current_response is the last reply that was accepted. latest_request_version goes up with
    /// each read so older replies are dropped. controls_are_updating mutes the platform and
    /// audience handlers during a list rebuild. page_is_disposed makes Dispose run once and stops
    /// the timer from starting late.
    /// </summary>
    private JsonNode? current_response; private CancellationTokenSource? query_cancellation; private int latest_request_version; private bool controls_are_updating, page_is_disposed;
    /// <summary>
    /// Grids and chart panels from the latest render. They are cleared together with results, so
    /// responsive_columns_update only resizes elements still on screen.
    /// </summary>
    private readonly List<UniformGrid> responsive_grids = [];
    private readonly List<WrapPanel> responsive_chart_panels = [];

    public AdministrationPage(AppServices s) : base(s, s.Preferences.Text("운영 관리", "Operations"), "")
    {
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        // The choices use T, so they are built here rather than in field initializers. Reports
        // start on "open" so the first read never sends an empty state.
        report_state = ProductTheme.Select(new[]
        {
            new KeyValuePair<string, string>("open", T("접수됨", "Open")),
            new KeyValuePair<string, string>("reviewed", T("검토 완료", "Reviewed")),
            new KeyValuePair<string, string>("dismissed", T("반려", "Dismissed")),
            new KeyValuePair<string, string>("hidden", T("숨김", "Hidden"))
        }, "open");
        // Defaults to members. statistics_dataset_get reads the administrator subtree only when
        // "administrators" is selected.
        statistics_audience = ProductTheme.Select(new[]
        {
            new KeyValuePair<string, string>("members", T("회원", "Members")),
            new KeyValuePair<string, string>("administrators", T("관리자", "Administrators"))
        }, "members");
        // Starts with a fixed list and no default selection. platform_choices_rebuild replaces
        // both the items and the selection once statistics arrive.
        usage_platform = ProductTheme.Select(new[]
        {
            new KeyValuePair<string, string>("student_app", "Student App"),
            new KeyValuePair<string, string>("admin_app", "Admin App"),
            new KeyValuePair<string, string>("test_harness", "Test Harness")
        });
        // Starts on the user's preferred language, so the first filter term list shows terms in
        // that language.
        filter_language = ProductTheme.Select(new[]
        {
            new KeyValuePair<string, string>("ko", T("한국어", "Korean")),
            new KeyValuePair<string, string>("en", "English")
        }, s.Preferences.Language);
        search_input = ProductTheme.Input(T("검색", "Search"));
        // Without read permission the constructor shows only a notice and returns before any
        // layout or handlers exist. No read, timer or resize handling ever runs on such a page.
        if (!s.AccessPreview.can_read_administration) { Notice(T("현재 권한으로 운영 관리를 볼 수 없어요. 모든 권한으로 돌아가 주세요.", "Operations management is unavailable. Return to All access.")); return; }
        // Builds the layout. The order in which children are added to Body fixes the vertical
        // order: tabs, statistics controls, query card, then results.
        audience_segments.Children.Add(statistics_audience); audience_segments.Children.Add(usage_platform);
        statistics_controls.Children.Add(ProductTheme.Row(start_date, end_date)); statistics_controls.Children.Add(audience_segments);
        filter_controls.Children.Add(filter_language); filter_controls.Children.Add(initial_filters);
        var query_content = new StackPanel(); query_content.Children.Add(search_input); query_content.Children.Add(report_state); query_content.Children.Add(filter_controls);
        query_card.Child = query_content; query_card.SetResourceReference(Border.BackgroundProperty, "GroupedCardBrush");
        Body.Children.Add(navigation_tabs); Body.Children.Add(statistics_controls); Body.Children.Add(query_card); Body.Children.Add(results);
        // Sets the first visibility state for the "statistics" section and builds the initial
        // chips for the starting filter language.
        navigation_rebuild(); initial_filters_rebuild();
        // Report state and both dates trigger a fresh server read. A date change that leaves the
        // end before the start makes that read throw before any request is sent.
        report_state.SelectionChanged += async (_, _) => await Run(operations_receive_from_server);
        start_date.SelectedDateChanged += async (_, _) => await Run(operations_receive_from_server);
        end_date.SelectedDateChanged += async (_, _) => await Run(operations_receive_from_server);
        // Audience and platform only pick from the statistics already read, so they re-render
        // without a server read. Rebuilding the platform list raises controls_are_updating, and
        // the selection changes it causes are ignored here.
        statistics_audience.SelectionChanged += (_, _) => { if (!controls_are_updating) { platform_choices_rebuild(); statistics_render(); } };
        usage_platform.SelectionChanged += (_, _) => { if (!controls_are_updating) statistics_render(); };
        // The selected initial is cleared first because Latin letters and Hangul initials never
        // overlap. A kept initial would otherwise hide every term in the new language.
        filter_language.SelectionChanged += (_, _) => { selected_initial = ""; initial_filters_rebuild(); filter_terms_render(); };
        // Members are searched on the server; filter terms are filtered locally.
        search_input.TextChanged += async (_, _) => { if (selected_section == "filter") filter_terms_render(); else if (selected_section == "members") await Run(operations_receive_from_server); };
        // Open reports are re-read every 15 seconds while the reports tab is shown and the window
        // is active.
        report_refresh_timer.Tick += async (_, _) => { if (selected_section == "reports" && Window.GetWindow(this)?.IsActive == true) await Run(operations_receive_from_server); };
        // Recomputes grid columns and chart card widths whenever the page is resized.
        SizeChanged += (_, _) => responsive_columns_update();
        // A page disposed during the first read never starts the timer.
        Loaded += async (_, _) => { await Run(operations_receive_from_server); if (!page_is_disposed) report_refresh_timer.Start(); };
    }

    /// <summary>
    /// Recreates all five tab buttons so the selected tab's background and bold weight follow
    /// selected_section. It then shows the control groups for that section; for example, "filter"
    /// shows the search box and the filter controls and hides the dates.
    /// </summary>
    private void navigation_rebuild()
    {
        navigation_tabs.Children.Clear();
        var sections = new[] { "statistics", "members", "classes", "filter", "reports" }; var labels = new[] { T("통계", "Statistics"), T("회원·이용 제한", "Members and restrictions"), T("클래스", "Classes"), T("금칙어", "Content filter"), T("신고 관리", "Reports") };
        for (var index = 0; index < sections.Length; index++)
        {
            // Copied per iteration so each tab's lambda keeps its own section rather than the loop
            // variable.
            var requested_section = sections[index];
            // A click sets the section and clears current_response so local handlers cannot render
            // the previous section's data. It then rebuilds the tabs for the new highlight and
            // reads the new section.
            var tab = Action(labels[index], async () => { selected_section = requested_section; current_response = null; navigation_rebuild(); await operations_receive_from_server(); }, true);
            // Replaces the content with a wrapping TextBlock so long labels such as "Members and
            // restrictions" wrap inside a narrow column.
            tab.Content = new TextBlock
            {
                Text = labels[index],
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center
            };
            // Sets the automation name explicitly because the button content is now a TextBlock
            // rather than the label string.
            AutomationProperties.SetName(tab, labels[index]);
            tab.Background = selected_section == requested_section ? (Brush)Application.Current.Resources["GroupedCardBrush"] : Brushes.Transparent;
            tab.BorderThickness = new Thickness(0);
            tab.FontWeight = selected_section == requested_section ? FontWeights.Bold : FontWeights.Normal;
            tab.MinHeight = 46;
            tab.Margin = new Thickness(0);
            // Gives each tab a name built from its section key, for example
            // operations_tab_reports.
            tab.Name = "operations_tab_" + requested_section;
            navigation_tabs.Children.Add(tab);
        }
        statistics_controls.Visibility = selected_section == "statistics" ? Visibility.Visible : Visibility.Collapsed;
        filter_controls.Visibility = selected_section == "filter" ? Visibility.Visible : Visibility.Collapsed;
        report_state.Visibility = selected_section == "reports" ? Visibility.Visible : Visibility.Collapsed;
        search_input.Visibility = selected_section is "members" or "filter" ? Visibility.Visible : Visibility.Collapsed;
        start_date.Visibility = end_date.Visibility = selected_section == "statistics" ? Visibility.Visible : Visibility.Collapsed;
        // The date pickers live in statistics_controls, outside this card. That is why the card
        // can be hidden on statistics while the dates stay visible.
        query_card.Visibility = selected_section == "statistics" ? Visibility.Collapsed : Visibility.Visible;
    }
    /// <summary>
    /// Runs one server read for the current section and renders the reply only if it is still
    /// current. It returns silently without read permission or after the page's Cancellation is
    /// signalled.
    /// </summary>
    private async Task operations_receive_from_server()
    {
        if (!Services.AccessPreview.can_read_administration || Cancellation.IsCancellationRequested) return;
        // Runs for every section because the dates are always sent. A range that starts and ends
        // on the same day is allowed; a missing date or an end before the start throws.
        if (start_date.SelectedDate is not { } selected_start || end_date.SelectedDate is not { } selected_end || selected_end < selected_start) throw new ArgumentException(T("조회 기간을 확인해 주세요.", "Check the date range."));
        // Example: read A gets version 3 and read B gets 4. When A finishes,
        // latest_request_version is 4, so A's reply is dropped.
        var request_version = ++latest_request_version;
        // Cancels and disposes the previous read's source before replacing it. The new source is
        // linked to the page's Cancellation, so cancelling either one stops the request.
        query_cancellation?.Cancel(); query_cancellation?.Dispose();
        query_cancellation = CancellationTokenSource.CreateLinkedTokenSource(Cancellation);
        // Captured so a tab switch during the await can be detected afterwards.
        var requested_section = selected_section;
        // Tester accounts always send an empty search. The report state is sent even when the
        // reports tab is not shown.
        var response = await Services.Administration.ReadAsync(
            requested_section,
            Services.AccessPreview.visible_account?.IsTester == true ? "" : search_input.Text,
            ProductTheme.Selected(report_state),
            DateOnly.FromDateTime(selected_start),
            DateOnly.FromDateTime(selected_end),
            query_cancellation.Token);
        // Drops the reply if a newer read started, the page was cancelled, or the tab changed
        // while the read was pending.
        if (request_version != latest_request_version || Cancellation.IsCancellationRequested || requested_section != selected_section) return;
        current_response = response;
        results.Children.Clear(); responsive_grids.Clear(); responsive_chart_panels.Clear();
        if (selected_section == "statistics")
        {
            // Rebuilds the platform list first so the render finds a platform key that exists in
            // the new dataset.
            platform_choices_rebuild();
            statistics_render();
        }
        else if (selected_section == "members") members_render();
        else if (selected_section == "classes") classes_render();
        else if (selected_section == "filter") filter_terms_render();
        else reports_render();
    }
    /// <summary>
    /// Any audience other than "administrators" reads "members". Returns null when there is no
    /// response or the key is missing.
    /// </summary>
    private JsonNode? statistics_dataset_get()
        => ProductTheme.Selected(statistics_audience) == "administrators"
            ? current_response?["administrator_statistics"]
            : current_response?["members"];
    /// <summary>
    /// Fills the platform select from the current dataset and keeps the previous key when it still
    /// exists, otherwise the first platform. For example, if "admin_app" was selected and the new
    /// data has student_app and test_harness, student_app is chosen. With no platforms it shows a
    /// disabled "unavailable" entry.
    /// </summary>
    private void platform_choices_rebuild()
    {
        // The flag mutes the SelectionChanged events raised by the ItemsSource and SelectedValue
        // changes. finally clears it even when the rebuild throws.
        controls_are_updating = true;
        try
        {
            // Read before ItemsSource is replaced, because replacing the items can change the
            // selection.
            var selected = ProductTheme.Selected(usage_platform);
            var platforms = ServerJson.Items(statistics_dataset_get(), "usage_platforms").ToArray();
            usage_platform.ItemsSource = platforms.Length == 0
                ? new[] { KeyValuePair.Create("unavailable", T("집계 플랫폼 없음", "No platform data")) }
                : platforms.Select(platform => KeyValuePair.Create(ServerJson.Text(platform, "key"), AdministrationDisplay.platform_label_get(ServerJson.Text(platform, "key"), ServerJson.Text(platform, "label"), Services.Preferences.Language))).ToArray();
            usage_platform.SelectedValue = platforms.Length == 0 ? "unavailable"
                : platforms.Any(platform => ServerJson.Text(platform, "key") == selected) ? selected
                : ServerJson.Text(platforms[0], "key");
            usage_platform.IsEnabled = platforms.Length > 0;
        }
        finally { controls_are_updating = false; }
    }
    /// <summary>
    /// Rebuilds the statistics view from current_response: first summary cards, then a methodology
    /// note, then one chart card per metric definition. When the chosen audience has no data it
    /// shows only a message card.
    /// </summary>
    private void statistics_render()
    {
        results.Children.Clear(); responsive_grids.Clear(); responsive_chart_panels.Clear();
        var dataset = statistics_dataset_get();
        if (dataset is null)
        {
            results.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("이 대상의 집계 자료를 아직 확인하지 못했어요.", "No statistics could be verified for this audience."), 16)));
            return;
        }
        // The "unavailable" placeholder matches no item, so platform is null and the
        // platform-level values fall back to the dataset.
        var platform = ServerJson.Items(dataset, "usage_platforms").FirstOrDefault(item => ServerJson.Text(item, "key") == ProductTheme.Selected(usage_platform));
        // Tagged "summary" so responsive_columns_update gives it 4 columns at widths of 980 or
        // more, 2 from 600, and 1 below that.
        var metrics = new UniformGrid { Columns = 4, Tag = "summary" }; responsive_grids.Add(metrics);
        var summary = dataset["summary"];
        foreach (var (key, title) in new[] { ("accounts", T("계정 수", "Accounts")), ("new_accounts", T("기간 신규 가입", "New accounts")), ("active_accounts", T("활동 회원", "Active accounts")) })
        {
            // A missing summary value shows an em dash instead of a number.
            var metric_content = new StackPanel(); var metric_title = ProductTheme.Text(title, 16); metric_title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); metric_content.Children.Add(metric_title); metric_content.Children.Add(ProductTheme.Text(summary?[key]?.ToString() ?? "—", 32, true));
            var card = ProductTheme.grouped_card_create(metric_content); card.CornerRadius = new CornerRadius(14); card.Margin = new Thickness(0, 0, 12, 12); metrics.Children.Add(card);
        }
        // Prefers the selected platform's monthly average and falls back to the dataset-wide value
        // when no platform matched.
        var average_content = new StackPanel(); var average_title = ProductTheme.Text(T("한 달 평균 토큰", "Average tokens per month"), 16); average_title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); average_content.Children.Add(average_title); average_content.Children.Add(ProductTheme.Text(AdministrationDisplay.number_text_get(platform?["monthly_average_tokens"] ?? dataset["monthly_average_tokens"]), 32, true));
        var average_card = ProductTheme.grouped_card_create(average_content); average_card.CornerRadius = new CornerRadius(14); average_card.Margin = new Thickness(0, 0, 12, 12); metrics.Children.Add(average_card);
        results.Children.Add(metrics);
        // Inserted at index 0 so the platform usage line appears above the metric cards that were
        // already added.
        if (platform is not null) results.Children.Insert(0, ProductTheme.Text(T("사용량 원장 ", "Usage records: ") + ServerJson.Number(platform, "event_count") + T("건 · 입력 ", " · input ") + AdministrationDisplay.number_text_get(platform["input_tokens"]) + T(" · 출력 ", " · output ") + AdministrationDisplay.number_text_get(platform["output_tokens"]) + T(" 토큰", " tokens"), 16));
        var methodology = ProductTheme.Text(T("토큰은 서버가 기록한 입력+출력 수이며 청구 금액과 달라요. 기간의 첫 달과 마지막 달은 일부 날짜만 포함할 수 있어요. 학습 완료는 학습자가 확인한 완료와 서버 검증 완료를 구분해요.", "Tokens are recorded input and output counts, not charges. The first and last months may be partial. Learner completion and server verification are shown separately."), 16);
        methodology.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        results.Children.Add(methodology);
        var charts = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Stretch }; responsive_chart_panels.Add(charts);
        // Each tuple holds the dataset key, title, chart kind, unit and explanatory text. The loop
        // below uses these as Item1 to Item5.
        var definitions = new[]
        {
            ("signups_monthly", T("월별 신규 가입", "Monthly signups"), "line", T("명", "people"), T("실제 계정 생성일 기준이에요.", "Based on actual account creation dates.")),
            ("age_groups", T("나이대별 회원", "Age groups"), "bar", T("명", "people"), T("확인하지 못한 생일은 별도로 집계해요.", "Unknown birth dates are recorded separately.")),
            ("token_monthly", T("월별 토큰 사용량", "Monthly token usage"), "line", T("토큰", "tokens"), T("캐시 토큰을 입력 토큰에 다시 더하지 않아요.", "Cache tokens are not added to input tokens again.")),
            ("token_leaders", T("토큰 사용 상위 회원", "Top token users"), "horizontal", T("토큰", "tokens"), T("조회 기간에 기록된 원수치예요.", "Original values recorded during the selected period.")),
            ("access_streaks", T("연속 접속 일수", "Access streaks"), "bar", T("명", "people"), T("미접속 회원도 포함해요.", "Includes members with no recent activity.")),
            ("academy_completion", T("Academy 완료율", "Academy completion"), "percent", "%", T("완료/시작 회원 수예요. 자기 확인과 서버 검증 완료를 구분해요.", "Completed / started members. Self-review and server verification are separate.")),
            ("page_time", T("주로 머무는 화면", "Time by page"), "pie", T("분", "min"), T("앱이 활성 상태일 때 받은 신호로 추정해요.", "Estimated from foreground presence signals.")),
            ("event_participation", T("이벤트 참여율", "Event participation"), "percent", "%", T("글을 열어 본 것만으로 참여 처리하지 않아요.", "Viewing an event does not count as joining.")),
            ("acquisition_sources", T("가입 유입 경로", "Acquisition sources"), "bar", T("명", "people"), T("과거 미수집 값은 추정하지 않아요.", "Missing historical values are not estimated.")),
            ("device_families", T("사용 기기", "Devices"), "bar", T("명", "people"), T("여러 기기를 쓴 회원은 각 종류에 포함돼요.", "A member can appear in more than one device group.")),
            ("hourly_active_accounts", T("시간대별 활동 인원", "Hourly activity"), "line", T("명", "people"), T("한국 시간 0~23시의 고유 회원 수예요.", "Unique members by hour, 00–23 Korean time."))
        };
        foreach (var definition in definitions)
        {
            // Only the two token metrics are read from the selected platform. Every other metric
            // stays dataset-wide whichever platform is chosen.
            var source = definition.Item1 is "token_monthly" or "token_leaders" ? platform ?? dataset : dataset;
            var points = AdministrationDisplay.metric_points_read(ServerJson.Items(source, definition.Item1));
            var content = new StackPanel();
            var header = new DockPanel();
            // The lambda captures this iteration's definition and points, so each expand button
            // opens a full-screen chart of its own metric.
            var expand = Action(T("전체 화면", "Expand"), () =>
            {
                Services.open_modal(new OperationsChartPage(Services, definition.Item2, points, definition.Item3, definition.Item4, definition.Item5));
                return Task.CompletedTask;
            }, true);
            expand.Style = (Style)Application.Current.Resources["PlainButtonStyle"];
            expand.FontSize = 16; expand.Padding = new Thickness(4);
            expand.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            // Docked right and added before the title. The title, as the DockPanel's last child,
            // fills the remaining width to the left of the button.
            DockPanel.SetDock(expand, Dock.Right);
            header.Children.Add(expand);
            header.Children.Add(ProductTheme.Text(definition.Item2, 19, true));
            content.Children.Add(header);
            var chart_description = ProductTheme.Text(definition.Item5, 16);
            chart_description.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            content.Children.Add(chart_description);
            content.Children.Add(new OperationsMetricChart(points, definition.Item3, Services.Preferences.Language == "en"));
            // Pie charts also get a legend below the chart.
            if (definition.Item3 == "pie") content.Children.Add(OperationsMetricChart.legend_build(points, Services.Preferences.Language == "en"));
            var values = new StackPanel();
            foreach (var point in points)
            {
                // Pie values are divided by 60 for display in minutes; for example, 150 becomes
                // 2.5. Percent rows show "value / total" only when Total is above zero, otherwise
                // a not-collected label. Other kinds show one decimal with the unit, such as
                // 1,200.0 tokens in a culture that groups with commas.
                const double seconds_per_minute = 60;
                var value = definition.Item3 == "percent"
                    ? point.Total is > 0 ? point.Value.ToString("N0") + " / " + point.Total!.Value.ToString("N0") : T("미집계", "Not collected")
                    : (definition.Item3 == "pie" ? point.Value / seconds_per_minute : point.Value).ToString("N1") + " " + definition.Item4;
                values.Children.Add(ProductTheme.Text($"{point.Label} · {value}", 16));
                // Adds a smaller line with the server-verified count only for points that carry
                // one.
                if (point.Verified is { } verified) values.Children.Add(ProductTheme.Text(T("서버 검증 완료 ", "Server verified: ") + verified.ToString("N0"), 12));
            }
            var values_expander = new Expander { Header = T("숫자로 보기", "View numbers"), Content = values, FontSize = 16, Margin = new Thickness(0, 12, 0, 0) };
            values_expander.SetResourceReference(Control.ForegroundProperty, "AccentBrush");
            content.Children.Add(values_expander);
            var chart_card = ProductTheme.grouped_card_create(content); chart_card.CornerRadius = new CornerRadius(14); chart_card.Padding = new Thickness(16); chart_card.Margin = new Thickness(0, 6, 12, 6); charts.Children.Add(chart_card);
        }
        results.Children.Add(charts);
        // Called right away so the new chart cards get widths without waiting for a resize.
        responsive_columns_update();
    }
    /// <summary>
    /// Divides the body width by a font scale before picking columns. The scale is the largest tab
    /// font size divided by 16, never below 1. For example, a 1400-wide body with 20-point tabs
    /// gives scale 1.25 and width 1120, so there are 5 tab columns and 3 chart columns.
    /// </summary>
    private void responsive_columns_update()
    {
        var font_scale = Math.Max(1, navigation_tabs.Children.OfType<Button>().Select(button => button.FontSize / 16).DefaultIfEmpty(1).Max());
        var width = Body.ActualWidth / font_scale;
        navigation_tabs.Columns = width < 280 ? 1 : width < 700 ? 2 : 5; audience_segments.Columns = width < 280 ? 1 : 2;
        // Members grids use 2 columns from 1000 up. Summary grids use 4, 2 or 1 columns. Untagged
        // grids use the chart thresholds.
        foreach (var grid in responsive_grids) { var kind = grid.Tag as string ?? "charts"; grid.Columns = kind == "members" ? width < 1000 ? 1 : 2 : kind == "summary" ? width < 600 ? 1 : width < 980 ? 2 : 4 : width < 760 ? 1 : width < 1120 ? 2 : width < 2100 ? 3 : 4; }
        var columns = width < 760 ? 1 : width < 1120 ? 2 : width < 2100 ? 3 : 4;
        // Card widths use the unscaled body width. Example: 1400 across 3 columns gives
        // floor(466.67) = 466, minus 0 left and 12 right margin, which is 454.
        foreach (var panel in responsive_chart_panels) foreach (FrameworkElement chart_card in panel.Children) chart_card.Width = Math.Max(1, Math.Floor(Body.ActualWidth / columns) - chart_card.Margin.Left - chart_card.Margin.Right);
    }

    /// <summary>
    /// Lists the members from the last read, one card each, with membership, restrictions and the
    /// actions the viewer's permission allows. The withdrawal button appears only with manage
    /// permission.
    /// </summary>
    private void members_render()
    {
        if (Services.AccessPreview.can_manage_operations)
            results.Children.Add(Action(T("탈퇴 처리 안내", "Withdrawal processing"), () =>
            {
                Services.open_modal(new WithdrawalOperationsPage(Services));
                return Task.CompletedTask;
            }, true));
        // The first column count comes from the page's ActualWidth at render time. Later resizes
        // apply the scaled thresholds in responsive_columns_update.
        var grid = new UniformGrid { Columns = ActualWidth < 1000 ? 1 : 2, Tag = "members" }; responsive_grids.Add(grid);
        var members = ServerJson.Items(current_response, "members").ToArray();
        // The empty-state card is added, and the empty grid is still added below it.
        if (members.Length == 0) results.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("조회한 회원이 없어요.", "No members found."), 16)));
        foreach (var member in members)
        {
            var content = new StackPanel();
            content.Children.Add(ProductTheme.Text(ServerJson.Text(member, "real_name", ServerJson.Text(member, "name", T("정보 없음", "Not provided"))), 17, true));
            content.Children.Add(ProductTheme.Text(ServerJson.Text(member, "email"), 15)); var nickname = ProductTheme.Text(ServerJson.Text(member, "nickname"), 16); nickname.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); content.Children.Add(nickname);
            content.Children.Add(ProductTheme.Text($"{AdministrationDisplay.role_label_get(ServerJson.Text(member, "role"), Services.Preferences.Language)} · {AdministrationDisplay.status_label_get(ServerJson.Text(member, "status"), Services.Preferences.Language)}", 13));
            // Three columns hold details, membership and actions. The three auto rows are used
            // only in the stacked layout set by the SizeChanged handler.
            var member_layout = new Grid();
            member_layout.ColumnDefinitions.Add(new ColumnDefinition());
            member_layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            member_layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            for (var row = 0; row < 3; row++) member_layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            member_layout.Children.Add(content);
            var membership_content = new StackPanel { MaxWidth = 110, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(12, 0, 12, 0) };
            var membership_label = ProductTheme.Text(T("이용권", "Membership"), 15); membership_label.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); membership_content.Children.Add(membership_label);
            // Shows plan and expiry when a membership object exists, otherwise a not-provided
            // label.
            if (member["membership"] is { } membership)
            {
                var plan = ProductTheme.Text(AdministrationDisplay.plan_label_get(ServerJson.Text(membership, "plan"), Services.Preferences.Language), 16, true); plan.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush"); membership_content.Children.Add(plan);
                var expires = ProductTheme.Text(AdministrationDisplay.date_text_get(ServerJson.Text(membership, "expires_at"), Services.Preferences.Language), 15); expires.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); membership_content.Children.Add(expires);
            }
            else membership_content.Children.Add(ProductTheme.Text(T("정보 없음", "Not provided"), 15));
            Grid.SetColumn(membership_content, 1);
            member_layout.Children.Add(membership_content);
            var member_actions = new WrapPanel { Orientation = Orientation.Vertical, MaxWidth = 180, HorizontalAlignment = HorizontalAlignment.Left };
            // Adds both restriction kinds to the details text, one line per restriction with its
            // reason and end date. An empty ends_at shows "No end date".
            foreach (var restriction_type in new[] { "restrictions", "access_restrictions" })
            {
                var restrictions = ServerJson.Items(member, restriction_type).ToArray();
                content.Children.Add(ProductTheme.Text(T(restriction_type == "restrictions" ? "커뮤니티 작성 제한" : "앱 이용 제한", restriction_type == "restrictions" ? "Community writing restriction" : "App access restriction"), 13, true));
                content.Children.Add(ProductTheme.Text(restrictions.Length == 0 ? T("현재 제한 없음", "No current restriction") : string.Join("\n", restrictions.Select(item => ServerJson.Text(item, "reason") + " · " + (ServerJson.Text(item, "ends_at").Length == 0 ? T("기한 없음", "No end date") : AdministrationDisplay.date_text_get(ServerJson.Text(item, "ends_at"), Services.Preferences.Language)))), 13));
            }
            if (Services.AccessPreview.can_manage_operations)
            {
                // Parsed only when manage permission is present. Guid.Parse throws on text that is
                // not a GUID.
                var member_id = Guid.Parse(ServerJson.RequiredText(member, "id"));
                // Approval is offered only for pending operators and mentors. After confirmation
                // the action checks permission again, approves, then re-reads the list.
                if (ServerJson.Text(member, "role") is "operator" or "mentor" && ServerJson.Text(member, "status") == "pending")
                    member_actions.Children.Add(Action(T("운영자·멘토 승인", "Approve operator / mentor"), async () =>
                {
                    if (!Confirm(T("이 가입 신청을 승인할까요?", "Approve this registration?"))) return;
                    if (!Services.AccessPreview.can_manage_operations) throw new UnauthorizedAccessException();
                    await Services.Administration.ApproveOperatorAsync(member_id, Cancellation); await operations_receive_from_server();
                }, false));
                // Dated access can be granted only to approved students, operators and mentors.
                if (ServerJson.Text(member, "status") == "approved" && ServerJson.Text(member, "role") is "student" or "operator" or "mentor")
                    member_actions.Children.Add(Action(T("기간 지정 이용권 지급", "Grant dated access"), () =>
                {
                    Services.open_modal(new MembershipGrantPage(Services, member_id, ServerJson.Text(member, "email")));
                    return Task.CompletedTask;
                }, true));
                // Restriction buttons are hidden for the viewer's own account and for admin
                // accounts.
                if (member_id.ToString() != Services.AccessPreview.visible_account?.AccountId && ServerJson.Text(member, "role") != "admin")
                {
                    member_actions.Children.Add(Action(T("커뮤니티 이용 제한", "Community restriction"), () =>
                    {
                        Services.open_modal(new MemberRestrictionsPage(Services, member, "restrictions"));
                        return Task.CompletedTask;
                    }, true));
                    member_actions.Children.Add(Action(T("앱 이용 제한", "App restriction"), () =>
                    {
                        Services.open_modal(new MemberRestrictionsPage(Services, member, "access-restrictions"));
                        return Task.CompletedTask;
                    }, true));
                }
                // Applied after all actions are added. Revoke buttons go into content rather than
                // member_actions, so this styling does not reach them.
                foreach (var action_button in member_actions.Children.OfType<Button>())
                {
                    action_button.FontSize = 14;
                    action_button.Padding = new Thickness(12, 10, 12, 10);
                    action_button.HorizontalAlignment = HorizontalAlignment.Left;
                }
                // Adds one revoke button per admin grant, labelled with the grant's end date. Each
                // button re-reads the members after revoking.
                foreach (var grant in ServerJson.Items(member, "admin_grants"))
                {
                    var grant_id = Guid.Parse(ServerJson.RequiredText(grant, "id"));
                    content.Children.Add(Action(T("무상 지급 회수", "Revoke free grant") + " · " + AdministrationDisplay.date_text_get(ServerJson.Text(grant, "ends_at"), Services.Preferences.Language), async () =>
                       {
                           if (!Confirm(T("해당 무상 지급만 회수할까요? 기존 구매 원장은 바꾸지 않아요.", "Revoke only this free grant? Existing purchases are preserved."))) return;
                           if (!Services.AccessPreview.can_manage_operations) throw new UnauthorizedAccessException();
                           await Services.Administration.RevokeGrantAsync(member_id, grant_id, Cancellation); await operations_receive_from_server();
                       }, true));
                }
            }
            Grid.SetColumn(member_actions, 2);
            member_layout.Children.Add(member_actions);
            // Below 490 wide the layout stacks: details span all three columns in row 0,
            // membership moves to row 1 and actions to row 2. Wider cards restore the three
            // side-by-side columns.
            member_layout.SizeChanged += (_, _) =>
            {
                var stacked = member_layout.ActualWidth < 490;
                Grid.SetColumnSpan(content, stacked ? 3 : 1);
                Grid.SetRow(membership_content, stacked ? 1 : 0); Grid.SetColumn(membership_content, stacked ? 0 : 1); Grid.SetColumnSpan(membership_content, stacked ? 3 : 1);
                membership_content.Margin = stacked ? new Thickness(0, 12, 0, 0) : new Thickness(12, 0, 12, 0);
                Grid.SetRow(member_actions, stacked ? 2 : 0); Grid.SetColumn(member_actions, stacked ? 0 : 2); Grid.SetColumnSpan(member_actions, stacked ? 3 : 1);
            };
            var member_card = ProductTheme.grouped_card_create(member_layout); member_card.Margin = new Thickness(6, 6, 6, 12); grid.Children.Add(member_card);
        }
        results.Children.Add(grid);
    }
    /// <summary>
    /// Lists the classes, one card each. A class counts as closed when class_status is "ended" or
    /// "closed", and that flag is passed on to ClassDetailsPage.
    /// </summary>
    private void classes_render()
    {
        var classes = ServerJson.Items(current_response, "classes").ToArray();
        if (classes.Length == 0) results.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("조회한 수업이 없어요.", "No classes found."), 16)));
        foreach (var classroom in classes)
        {
            var content = new StackPanel(); content.Children.Add(ProductTheme.Text(ServerJson.Text(classroom, "name"), 23, true)); content.Children.Add(ProductTheme.Text(ServerJson.Text(classroom, "institution_name"), 14));
            var closed = ServerJson.Text(classroom, "class_status") is "ended" or "closed";
            content.Children.Add(ProductTheme.Text(T(closed ? "마감된 수업" : "진행 중인 수업", closed ? "Closed class" : "Active class"), 13));
            content.Children.Add(Action(T("수업 보기", "View class"), () =>
            {
                // The id is parsed when the button is clicked, so a malformed id only throws at
                // that point.
                Services.open_modal(new ClassDetailsPage(Services, Guid.Parse(ServerJson.RequiredText(classroom, "id")), ServerJson.Text(classroom, "name"), true, closed));
                return Task.CompletedTask;
            }, true));
            results.Children.Add(ProductTheme.grouped_card_create(content));
        }
    }
    /// <summary>
    /// Builds an "All" chip for the empty initial, then one chip per initial: 26 Latin letters for
    /// English, or 19 Hangul initials including the doubled ones. The third Action argument is
    /// false only for the currently selected chip.
    /// </summary>
    private void initial_filters_rebuild()
    {
        initial_filters.Children.Clear();
        var initials = ProductTheme.Selected(filter_language) == "en" ? "abcdefghijklmnopqrstuvwxyz".Select(letter => letter.ToString()).ToArray() : new[] { "ㄱ", "ㄲ", "ㄴ", "ㄷ", "ㄸ", "ㄹ", "ㅁ", "ㅂ", "ㅃ", "ㅅ", "ㅆ", "ㅇ", "ㅈ", "ㅉ", "ㅊ", "ㅋ", "ㅌ", "ㅍ", "ㅎ" };
        foreach (var initial in new[] { "" }.Concat(initials))
        {
            // Each click sets the initial, rebuilds the chips so the selected state moves, and
            // filters locally.
            var chip = Action(initial.Length == 0 ? T("전체", "All") : initial, () => { selected_initial = initial; initial_filters_rebuild(); filter_terms_render(); return Task.CompletedTask; }, selected_initial != initial);
            chip.MinWidth = 40; chip.Padding = new Thickness(9);
            initial_filters.Children.Add(chip);
        }
    }
    /// <summary>
    /// Filters the terms from the last read with no server call. A term must match the selected
    /// language, the selected initial as computed by CommunityService.Initial, and the search text
    /// as a case-insensitive substring.
    /// </summary>
    private void filter_terms_render()
    {
        results.Children.Clear();
        // NFKC folds compatibility forms before matching; for example, full-width "ＡＢ" becomes
        // "AB". Tester accounts always filter with an empty query.
        var query = (Services.AccessPreview.visible_account?.IsTester == true ? "" : search_input.Text).Normalize(NormalizationForm.FormKC).Trim();
        var terms = ServerJson.Items(current_response, "terms").Where(term =>
            ServerJson.Text(term, "language") == ProductTheme.Selected(filter_language)
            && (selected_initial.Length == 0 || Backend.Community.CommunityService.Initial(ServerJson.Text(term, "term")) == selected_initial)
            && (query.Length == 0 || ServerJson.Text(term, "term").Contains(query, StringComparison.OrdinalIgnoreCase)))
            .ToArray();
        if (terms.Length == 0) results.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("조건에 맞는 금칙어가 없어요.", "No filter terms match these settings."), 16)));
        foreach (var term in terms)
        {
            var content = new StackPanel();
            content.Children.Add(ProductTheme.Text(ServerJson.Text(term, "term"), 22, true));
            content.Children.Add(ProductTheme.Text(T(ServerJson.Flag(term, "enabled") ? "차단 중" : "비활성", ServerJson.Flag(term, "enabled") ? "Enabled" : "Disabled") + " · " + T(ServerJson.Text(term, "match_mode") == "word" ? "단어 일치" : "포함 일치", ServerJson.Text(term, "match_mode") == "word" ? "Whole word" : "Contains"), 13));
            // Known scopes get labels; any other scope value is shown as "Other feature".
            content.Children.Add(ProductTheme.Text(string.Join(" · ", ServerJson.Items(term, "scopes").Select(scope => scope.GetValue<string>() switch { "community" => T("커뮤니티", "Community"), "agent" => "Agent", "project" => "Project", _ => T("기타 기능", "Other feature") })), 13));
            if (Services.AccessPreview.can_manage_operations) content.Children.Add(Action(T("수정", "Edit"), () => { Services.open_modal(new FilterEditorPage(Services, term)); return Task.CompletedTask; }, true));
            results.Children.Add(ProductTheme.grouped_card_create(content));
        }
    }
    /// <summary>
    /// Lists the reports for the selected state, one card each. With manage permission each card
    /// gets decision buttons. An empty allowed_actions list offers all three decisions; otherwise
    /// only the listed ones appear, so ["hidden"] shows only Hide.
    /// </summary>
    private void reports_render()
    {
        var reports = ServerJson.Items(current_response, "reports").ToArray();
        if (reports.Length == 0) results.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("이 상태의 신고가 없어요.", "No reports in this state."), 16)));
        foreach (var report in reports)
        {
            var content = new StackPanel();
            content.Children.Add(ProductTheme.Text(AdministrationDisplay.report_reason_get(ServerJson.Text(report, "reason"), Services.Preferences.Language), 21, true));
            content.Children.Add(ProductTheme.Text(ServerJson.Text(report, "detail"), 15)); content.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(ServerJson.Text(report, "content_excerpt"), 14)));
            if (Services.AccessPreview.can_manage_operations)
            {
                var allowed_actions = ServerJson.Items(report, "allowed_actions").Select(item => item.GetValue<string>()).ToArray();
                var actions = new WrapPanel();
                foreach (var decision in new[] { ("reviewed", T("검토 완료", "Reviewed")), ("dismissed", T("반려", "Dismiss")), ("hidden", T("숨김", "Hide")) })
                {
                    if (allowed_actions.Length == 0 || allowed_actions.Contains(decision.Item1)) actions.Children.Add(Action(decision.Item2, async () =>
                    {
                        if (!Confirm(decision.Item2 + "?")) return;
                        if (!Services.AccessPreview.can_manage_operations) throw new UnauthorizedAccessException();
                        // Parses the report id at click time, resolves the report, then re-reads
                        // so the list reflects the server's state for the current filter.
                        await Services.Administration.ResolveReportAsync(Guid.Parse(ServerJson.RequiredText(report, "id")), decision.Item1, Cancellation);
                        await operations_receive_from_server();
                    }, true)); }
                content.Children.Add(actions);
            }
            results.Children.Add(ProductTheme.grouped_card_create(content));
        }
    }
    /// <summary>
    /// Runs once. It stops the timer before cancelling so no tick starts a new read, then cancels
    /// and disposes the pending read's source before base cleanup.
    /// </summary>
    public override void Dispose()
    {
        if (page_is_disposed) return;
        page_is_disposed = true;
        report_refresh_timer.Stop();
        query_cancellation?.Cancel();
        query_cancellation?.Dispose();
        base.Dispose();
    }
}
