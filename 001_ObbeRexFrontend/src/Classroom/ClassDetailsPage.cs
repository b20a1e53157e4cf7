/*
 * Builds a class page whose action row and details panel depend on access-preview flags, tester
 * status and whether the viewer may manage the class. For managers outside preview,
 * class_details_receive_from_server reads the admissions and roster views from the server and
 * rebuilds the details panel from scratch on each call. The Loaded handler runs the first fetch
 * and only then starts a 15-second timer, which refetches only while the window is active.
 * refresh_in_progress keeps overlapping fetches from rebuilding the panel at once.
 * page_is_disposed is shared with Dispose so that a first load finishing after disposal never
 * starts the timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Classroom;

/// <summary>Teacher-operated class details and full learning progress.</summary>
public sealed class ClassDetailsPage : ProductPage
{
    private readonly Guid class_id;
    private readonly bool class_can_manage;
    private readonly bool class_is_closed;
    private readonly StackPanel details = new();
    /// <summary>
    /// Keyed by "member id:revision" and kept across rebuilds, so every click on the same request
    /// revision passes the same Guid to DecideAdmissionAsync; a request whose revision changes, say
    /// from 4 to 5, gets a fresh key and therefore a fresh Guid.
    /// </summary>
    private readonly Dictionary<string, Guid> admission_request_ids = new();
    private readonly System.Windows.Threading.DispatcherTimer refresh_timer = new() { Interval = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Set for the whole fetch; a timer tick, Refresh click or post-decision reload arriving
    /// meanwhile returns at once instead of clearing and refilling details concurrently.
    /// </summary>
    private bool refresh_in_progress;
    private bool page_is_disposed;

    public ClassDetailsPage(
        ObbeRex.Frontend.App.AppServices s,
        Guid id,
        string name,
        bool canManage,
        bool closed) : base(s, name, "")
    {
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        Body.MaxWidth = 1560;
        class_id = id;
        // Preview mode removes management even when the caller passed canManage = true, which
        // hides every manager button and makes the fetch show only the student card.
        class_can_manage = canManage && !s.AccessPreview.is_active;
        class_is_closed = closed;
        // Returning here leaves the page with the notice only: no action row, no details panel, no
        // timer handler and no Loaded fetch are attached.
        if (!s.AccessPreview.can_view_own_data)
        {
            Notice(T("로그인한 회원만 수업을 볼 수 있어요.", "Sign in to view this class."));
            return;
        }
        if (s.AccessPreview.is_active)
        {
            Notice(T("회원 권한 미리보기에서는 운영 명단을 읽거나 설문을 제출하지 않아요. 실제 작업은 모든 권한으로 돌아가 진행해 주세요.",
                     "Member access preview does not load management rosters or submit surveys. Return to All access for actual work."));
        }
        var actions = ProductTheme.Row(Action(T("새로고침", "Refresh"), class_details_receive_from_server, true));
        // A null visible_account is treated as a non-tester, so the survey buttons appear in that
        // case.
        if (s.AccessPreview.visible_account?.IsTester != true)
        {
            actions.Children.Add(Action(
            T("설문 참여", "Take survey"), () =>
            {
                // Access is checked again at click time instead of relying only on the check made
                // when the page was built.
                if (!s.AccessPreview.can_view_own_data) throw new System.UnauthorizedAccessException();
                // The two booleans distinguish the three survey buttons: false,false here,
                // true,false for results and false,true for review and start.
                s.open_modal(new SurveyPage(s, id, false, false));
                return Task.CompletedTask;
            }, false));
        }
        if (class_can_manage)
        {
            if (s.AccessPreview.visible_account?.IsTester != true)
            {
                actions.Children.Add(Action(T("설문 결과", "Survey results"), () =>
                {
                    s.open_modal(new SurveyPage(s, id, true, false));
                    return Task.CompletedTask;
                }, true));
                actions.Children.Add(Action(T("설문 확인·시작", "Review and start survey"), () =>
                {
                    s.open_modal(new SurveyPage(s, id, false, true));
                    return Task.CompletedTask;
                }, true));
                // Uses the closed state passed in at construction; the button is not added or
                // removed later by a refresh.
                if (!closed)
                    actions.Children.Add(Action(
                    T("Class 마감", "Close class"), async () =>
                    {
                        if (s.AccessPreview.is_active) throw new InvalidOperationException(T(
                            "미리보기에서는 수업을 마감하지 않아요.", "Class closure is disabled in preview."));
                        if (!Confirm(T("해당 class를 마감하시겠습니까?", "Close this class?"))) return;
                        // Closure eligibility comes from a fresh server read of the "closure"
                        // view; when can_close is false a notice is shown and nothing is closed.
                        var state = await s.Classes.ReadClassDetailsAsync(id, "closure", Cancellation);
                        if (!ServerJson.Flag(state, "can_close"))
                        {
                            Notice(T("설문이 시작되고 승인된 전원이 응답해야 마감할 수 있어요.",
                                     "Start the survey and wait for all approved students to respond before closing."));
                            return;
                        }
                        // Only after a successful close is the modal dismissed and the app sent
                        // back to ClassroomPage; an exception from CloseAsync stops before either
                        // step.
                        await s.Classes.CloseAsync(id, true, Cancellation);
                        s.close_modal(this);
                        s.Navigate(new ClassroomPage(s));
                    }, true));
            }
        }
        Body.Children.Add(actions);
        Body.Children.Add(details);
        refresh_timer.Tick += async (_, _) =>
        {
            // Ticks while the window is inactive, or not found, are skipped entirely rather than
            // queued.
            if (Window.GetWindow(this)?.IsActive == true)
                await Run(class_details_receive_from_server);
        };
        // The timer starts only after the first load finishes, so the first tick comes at least 15
        // seconds after that load. A page closed during that load never starts it.
        Loaded += async (_, _) =>
        {
            await Run(class_details_receive_from_server);
            if (!page_is_disposed) refresh_timer.Start();
        };
    }

    /// <summary>
    /// Non-managers and preview users get a single instruction card with no server call. Otherwise
    /// admissions and roster are awaited one after the other, and details is cleared only after
    /// both arrive, so a failed read leaves the previous content in place. Exceptions are not
    /// caught here and reach the caller.
    /// </summary>
    private async Task class_details_receive_from_server()
    {
        // Returning before the flag is set matters: setting it first and then returning would
        // leave it set, because the try/finally that clears it has not been entered yet.
        if (refresh_in_progress || Cancellation.IsCancellationRequested || !Services.AccessPreview.can_view_own_data) return;
        refresh_in_progress = true;
        try
        {
            if (!class_can_manage || Services.AccessPreview.is_active)
            {
                details.Children.Clear();
                details.Children.Add(ProductTheme.Card(ProductTheme.Text(
                    T("선생님의 안내에 따라 수업에 참여해 주세요.",
                      "Follow your teacher's instructions."), 16, false)));
                return;
            }
            var admissions = await Services.Classes.ReadClassDetailsAsync(class_id, "admissions", Cancellation);
            var roster = await Services.Classes.ReadClassDetailsAsync(class_id, "roster", Cancellation);
            // Checked after both awaits, so a page cancelled mid-fetch keeps its old content
            // instead of being rebuilt.
            if (Cancellation.IsCancellationRequested) return;
            details.Children.Clear();
            details.Children.Add(ProductTheme.Text(T("입장 신청·승인 명단", "Applications and members"), 25, true));
            var roster_note = ProductTheme.Text(T(
                "코드를 입력하면 입장 신청을 보내요. 각 학생을 확인한 뒤 승인해 주세요. 명단에서 제외된 학생도 같은 코드로 다시 신청할 수 있으며 개인 학습 기록은 보존돼요.",
                "Entering a code requests access. Check each identity before approving. Removed students can reapply using the code. Personal records are preserved."),
                16, false);
            roster_note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            details.Children.Add(ProductTheme.grouped_card_create(roster_note));
            // With no pending requests the notice card is added and the loop below runs zero
            // times.
            var admissions_members = ServerJson.Items(admissions, "members").ToArray();
            if (admissions_members.Length == 0)
            {
                details.Children.Add(ProductTheme.Card(ProductTheme.Text(
                    T("대기 중인 입장 신청이 없어요.", "No admission requests waiting."), 16, false)));
            }
            foreach (var request in admissions_members)
            {
                var text = new StackPanel();
                text.Children.Add(ProductTheme.Text(
                    T("실명  ", "Real name  ") + ServerJson.Text(request, "real_name", T("실명 미등록", "Name not provided")), 17, true));
                text.Children.Add(ProductTheme.Text(
                    T("닉네임  ", "Nickname  ") + ServerJson.Text(request, "nickname"), 17, false));
                text.Children.Add(ProductTheme.Text(
                    T("이메일  ", "Email  ") + ServerJson.Text(request, "email"), 17, false));
                // Any state other than the exact string "approved" is shown as pending.
                var state = ProductTheme.Text(T(ServerJson.Text(request, "state") == "approved" ? "승인됨" : "입장 승인 대기", ServerJson.Text(request, "state") == "approved" ? "Approved" : "Pending approval"), 16, false);
                state.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                state.Margin = new Thickness(0, 8, 0, 12);
                text.Children.Add(state);
                var admission_layout = new Grid();
                admission_layout.ColumnDefinitions.Add(new ColumnDefinition());
                admission_layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                admission_layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                admission_layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                admission_layout.Children.Add(text);
                // Decision buttons are built only for open classes and only when the session
                // account is not a tester; this check uses Session.Account, not the preview
                // account used for the action row.
                if (!class_is_closed)
                {
                    if (Services.Session.Account?.IsTester != true)
                    {
                    // A malformed or missing id throws here and ends the rebuild with only the
                    // cards added so far.
                    var member_id = Guid.Parse(ServerJson.RequiredText(request, "id"));
                    var revision = ServerJson.Number(request, "revision");
                    var request_key = member_id + ":" + revision;
                    if (!admission_request_ids.ContainsKey(request_key)) admission_request_ids[request_key] = Guid.NewGuid();
                    var buttons = new WrapPanel();
                    buttons.Children.Add(Action(T("허용", "Approve"), async () =>
                    {
                        if (Services.AccessPreview.is_active) throw new InvalidOperationException(T(
                            "미리보기에서는 입장을 승인하지 않아요.", "Admission approval is disabled in preview."));
                        // After a decision the panel is reloaded directly so the new state and
                        // revision appear without waiting for the timer.
                        await Services.Classes.DecideAdmissionAsync(class_id, member_id, revision, true, false, admission_request_ids[request_key], Cancellation); await class_details_receive_from_server();
                    }, false));
                    // The extend option is added only for users who can manage operations, so each
                    // request has either two or three buttons.
                    if (Services.AccessPreview.can_manage_operations)
                        buttons.Children.Add(Action(T("허용 + 7일 연장", "Approve + extend 7 days"), async () =>
                        {
                            if (Services.AccessPreview.is_active) throw new InvalidOperationException(T(
                                "미리보기에서는 이용권을 지급하지 않아요.", "Access grants are disabled in preview."));
                            if (Confirm(T("입장을 승인하고 기존 이용 기간 뒤에 7일을 지급·연장할까요?",
                                "Approve admission and add 7 days after existing access?")))
                            { await Services.Classes.DecideAdmissionAsync(class_id, member_id, revision, true, true, admission_request_ids[request_key], Cancellation); await class_details_receive_from_server(); }
                        }, false));
                    buttons.Children.Add(Action(T("명단에서 제거", "Remove from list"), async () =>
                    {
                        if (Services.AccessPreview.is_active) throw new InvalidOperationException(T(
                            "미리보기에서는 명단을 변경하지 않아요.", "Roster changes are disabled in preview."));
                        if (Confirm(T("명단에서 제거할까요? 같은 코드로 다시 신청할 수 있으며 원본 자료는 삭제하지 않아요.",
                            "Remove this request? The student can reapply with the same code. Original learning data is preserved.")))
                        { await Services.Classes.DecideAdmissionAsync(class_id, member_id, revision, false, false, admission_request_ids[request_key], Cancellation); await class_details_receive_from_server(); }
                    }, true));
                    // With three buttons, [Approve, Extend, Remove] becomes [Extend, Approve,
                    // Remove]; with two buttons the order stays [Approve, Remove].
                    if (buttons.Children.Count == 3)
                    {
                        var allow = buttons.Children[1];
                        buttons.Children.RemoveAt(1);
                        buttons.Children.Insert(0, allow);
                    }
                    // Every child except the last one, which is Remove, is disabled once the
                    // request is approved; Remove stays enabled so an approved student can still
                    // be taken off the list.
                    foreach (var button in buttons.Children.OfType<Button>().Take(buttons.Children.Count - 1))
                    {
                        button.IsEnabled = ServerJson.Text(request, "state") != "approved";
                    }
                    buttons.VerticalAlignment = VerticalAlignment.Top;
                    buttons.HorizontalAlignment = HorizontalAlignment.Left;
                    Grid.SetColumn(buttons, 1);
                    admission_layout.Children.Add(buttons);
                    // Until the first size change the buttons sit in row 0, column 1. At a width
                    // of 650 they move to row 1, column 0, spanning both columns and stacked
                    // vertically; at 900 they return to row 0, column 1 in a horizontal row.
                    admission_layout.SizeChanged += (_, _) =>
                    {
                        var narrow = admission_layout.ActualWidth < 700;
                        Grid.SetRow(buttons, narrow ? 1 : 0);
                        Grid.SetColumn(buttons, narrow ? 0 : 1);
                        Grid.SetColumnSpan(buttons, narrow ? 2 : 1);
                        buttons.Orientation = narrow ? Orientation.Vertical : Orientation.Horizontal;
                    };
                    }
                }
                details.Children.Add(ProductTheme.grouped_card_create(admission_layout));
            }
            details.Children.Add(ProductTheme.Text(T("학생 활동", "Student activity"), 25, true));
            var monitor = new StackPanel();
            var active_note = ProductTheme.Text(T("15초마다 갱신해요. 기기에 저장한 진도는 동기화한 뒤 보일 수 있어요.",
                                                 "Refreshes every 15 seconds. Offline progress appears after it is synchronized."), 16, false);
            active_note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            monitor.Children.Add(active_note);
            var divider = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 12) };
            divider.SetResourceReference(Border.BackgroundProperty, "OutlineBrush");
            monitor.Children.Add(divider);
            // Any language other than "en" gets the Korean culture and the "tt h:mm:ss" pattern
            // with the meridiem first.
            monitor.Children.Add(ProductTheme.Text(T("마지막 확인: ", "Last checked: ") + DateTime.Now.ToString(Services.Preferences.Language == "en" ? "h:mm:ss tt" : "tt h:mm:ss", System.Globalization.CultureInfo.GetCultureInfo(Services.Preferences.Language == "en" ? "en-US" : "ko-KR")), 16, false));
            details.Children.Add(ProductTheme.grouped_card_create(monitor));
            var members = ServerJson.Items(roster, "members").ToArray();
            if (members.Length == 0)
            {
                details.Children.Add(ProductTheme.Card(ProductTheme.Text(
                    T("아직 참여한 학생이 없어요.", "No students yet."), 16, false)));
            }
            foreach (var m in members)
            {
                var card = new StackPanel();
                var header = new Grid();
                header.ColumnDefinitions.Add(new ColumnDefinition());
                header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var left = new StackPanel();
                foreach (var field in new[]
                {
                    (T("실명", "Real name"), ServerJson.Text(m, "real_name", T("실명 미등록", "Name not provided"))),
                    (T("이메일", "Email"), ServerJson.Text(m, "email", "—")),
                    (T("닉네임", "Nickname"), ServerJson.Text(m, "nickname", "—"))
                })
                {
                    var row = new Grid();
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
                    row.Children.Add(ProductTheme.Text(field.Item1, 16, false));
                    var value = ProductTheme.Text(field.Item2, 16, false);
                    value.TextAlignment = TextAlignment.Center;
                    value.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                    Grid.SetColumn(value, 1);
                    row.Children.Add(value);
                    left.Children.Add(row);
                }
                header.Children.Add(left);
                var seen = ProductTheme.Text(T(ServerJson.Flag(m, "is_online")
                    ? "접속 중"
                    : "최근 접속 없음", ServerJson.Flag(m, "is_online") ? "Online" : "No recent connection"), 15, false);
                seen.Margin = new Thickness(12, 0, 0, 0);
                seen.VerticalAlignment = VerticalAlignment.Top;
                Grid.SetColumn(seen, 1);
                header.Children.Add(seen);
                card.Children.Add(header);
                var divider_two = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 14) };
                divider_two.SetResourceReference(Border.BackgroundProperty, "OutlineBrush");
                card.Children.Add(divider_two);
                // The token line appears only when monthly_tokens is present and non-null; it is
                // printed with thousands separators, so 12345 shows as "12,345".
                if (m["monthly_tokens"] != null)
                {
                    var tokens = ProductTheme.Text(T("이번 달 토큰 ", "Tokens this month: ") + ServerJson.Number(m, "monthly_tokens").ToString("N0"), 16, false);
                    tokens.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                    card.Children.Add(tokens);
                }
                var worksheets = ServerJson.Items(m, "worksheets").ToArray();
                var projects = ServerJson.Items(m, "progress").ToArray();
                foreach (var w in worksheets)
                {
                    var total = ServerJson.Number(w, "total_questions");
                    // The answered count is clamped to the range 0 to max(0, total): with total
                    // 10, answered 12 shows as 10/10, and a negative total clamps answered to 0.
                    // The bar's Maximum of max(1, total) keeps it non-zero, so total 0 gives an
                    // empty bar.
                    var answered = Math.Clamp(ServerJson.Number(w, "answered_questions"), 0, Math.Max(0, total));
                    var title = new DockPanel();
                    var count = ProductTheme.Text(answered + "/" + total + T(" 문항", " questions"), 16, false);
                    count.Margin = new Thickness(12, 0, 0, 8);
                    DockPanel.SetDock(count, Dock.Right);
                    title.Children.Add(count);
                    title.Children.Add(ProductTheme.Text("TORROZA Project · " + ServerJson.Text(w, "name"), 16, false));
                    card.Children.Add(title);
                    var worksheet_bar = new ProgressBar
                    {
                        Value = answered,
                        Maximum = Math.Max(1, total),
                        Height = 5,
                        Margin = new Thickness(0, 4, 0, 12),
                        BorderThickness = new Thickness(0)
                    };
                    worksheet_bar.SetResourceReference(ForegroundProperty, "AccentBrush");
                    worksheet_bar.SetResourceReference(BackgroundProperty, "OutlineBrush");
                    card.Children.Add(worksheet_bar);
                    // The shared-project note is repeated under every worksheet bar, not shown
                    // once per card.
                    var note = ProductTheme.Text(T("함께 쓰는 프로젝트는 팀 전체의 작성 현황이에요.", "Shared project progress describes the whole team."), 15, false);
                    note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                    card.Children.Add(note);
                }
                foreach (var p in projects)
                {
                    var total = ServerJson.Number(p, "total_steps");
                    // Same clamping as for worksheets: total_steps 5 with completed_steps -1 shows
                    // "0 / 5".
                    var done = Math.Clamp(ServerJson.Number(p, "completed_steps"), 0, Math.Max(0, total));
                    card.Children.Add(ProductTheme.Text(ServerJson.Text(p, "title"), 16, true));
                    card.Children.Add(ProductTheme.Text(done + " / " + total, 13, false));
                    card.Children.Add(new ProgressBar
                    {
                        Value = done,
                        Maximum = Math.Max(1, total),
                        Height = 6,
                        Margin = new Thickness(0, 4, 0, 12)
                    });
                    // The next-step line is added only when the text is non-empty.
                    if (ServerJson.Text(p, "next_step").Length > 0)
                        card.Children.Add(ProductTheme.Text(T("다음 단계: ", "Next step: ") + ServerJson.Text(p, "next_step"), 12, false));
                }
                // The placeholder is shown only when a member has neither worksheets nor project
                // progress.
                if (worksheets.Length == 0 && projects.Length == 0)
                    card.Children.Add(ProductTheme.Text(T("아직 동기화한 학습 진행이 없어요.", "No synchronized learning progress yet."), 13, false));
                details.Children.Add(ProductTheme.grouped_card_create(card));
            }
        }
        finally
        {
            // Runs on every exit path, including early returns, cancellation and exceptions, so
            // later refreshes are not blocked.
            refresh_in_progress = false;
        }
    }

    /// <summary>
    /// Repeated calls do nothing after the first, so the timer is stopped and base.Dispose runs
    /// only once.
    /// </summary>
    public override void Dispose()
    {
        if (page_is_disposed) return;
        page_is_disposed = true;
        refresh_timer.Stop();
        base.Dispose();
    }
}
