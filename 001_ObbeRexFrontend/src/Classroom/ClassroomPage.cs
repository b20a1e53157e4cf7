/*
 * Builds the learner's class page: a box for entering a class code to request admission, and a
 * list of class cards that is rebuilt from the server. When the visible account may not view its
 * own data, the page shows only a sign-in card and wires no loading or timer. Otherwise the list
 * loads once when the page is loaded, then every 15 seconds while its window is active, and again
 * after each join request or manual refresh. Every load goes through classes_receive_from_server,
 * which uses refresh_in_progress to let only one fetch run at a time.
 */
using ObbeRex.Backend.Common;
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace ObbeRex.Frontend.Classroom;

/// <summary>Join surface for a learner.</summary>
public sealed class ClassroomPage : ObbeRex.Frontend.Common.ProductPage
{
    /// <summary>
    /// Container for the class cards; each refresh clears it and fills it again.
    /// </summary>
    private readonly StackPanel class_cards = new();
    private readonly System.Windows.Threading.DispatcherTimer refresh_timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private readonly Button create_button;
    /// <summary>
    /// Set for the whole of one fetch, so a timer tick or a button press during that fetch returns
    /// at once instead of starting a second one.
    /// </summary>
    private bool refresh_in_progress;
    /// <summary>
    /// Read by the Loaded handler so the timer is not started on a page disposed during the first
    /// fetch.
    /// </summary>
    private bool page_is_disposed;

    /// <summary>Initialize the learner join and refresh surface.</summary>
    public ClassroomPage(ObbeRex.Frontend.App.AppServices s) : base(s, s.Preferences.Text("내 클래스", "My classes"), s.Preferences.Text("수업 코드를 입력하고 선생님과 함께 시작해요.", "Enter your class code to get started with your teacher."))
    {
        // On this path no Loaded or Tick handler is attached, so the list never loads and
        // create_button is never assigned.
        if (!s.AccessPreview.can_view_own_data)
        {
            Body.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Card(Action(T("로그인", "Sign in"), () => { s.open_modal(new ObbeRex.Frontend.Account.LoginPage(s)); return System.Threading.Tasks.Task.CompletedTask; })));
            return;
        }
        if (s.AccessPreview.is_active) Notice(T("회원 권한 미리보기예요. 수업 신청·생성·운영은 모든 권한으로 돌아가 진행해 주세요.", "Member access preview is read only. Return to All access to join, create or manage classes."));
        // The click handler checks preview mode again at click time and throws instead of opening
        // the dialog.
        create_button = Action(T("수업 만들기", "Create class"), () => { if (s.AccessPreview.is_active) throw new System.InvalidOperationException(T("미리보기에서는 수업을 만들지 않아요.", "Class creation is disabled in preview.")); s.open_modal(new CreateClassPage(s)); return System.Threading.Tasks.Task.CompletedTask; });
        create_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
        // Hidden until the first fetch decides whether this account may create classes.
        create_button.Visibility = System.Windows.Visibility.Collapsed;
        Body.Children.Add(create_button);
        var stack = new StackPanel { MaxWidth = 620, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        var heading_text = ObbeRex.Frontend.Common.ProductTheme.Text(T("수업에 입장해 볼까요?", "Ready to join a class?"), 21, true); heading_text.TextAlignment = System.Windows.TextAlignment.Center; heading_text.Margin = new System.Windows.Thickness(0, 4, 0, 24); stack.Children.Add(heading_text);
        var class_code_input = ObbeRex.Frontend.Common.ProductTheme.Input(T("수업 코드 6자리", "6-digit class code"), "", false);
        // Only limits how much can be typed; the text goes to JoinAsync as entered, with no local
        // check of its length or characters.
        class_code_input.MaxLength = 6;
        class_code_input.FontSize = 26;
        class_code_input.FontFamily = new System.Windows.Media.FontFamily("Consolas");
        class_code_input.TextAlignment = System.Windows.TextAlignment.Center;
        class_code_input.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center;
        class_code_input.MaxWidth = 400;
        class_code_input.MinHeight = 56;
        class_code_input.BorderThickness = new System.Windows.Thickness(0);
        class_code_input.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "GroupedCardBrush");
        stack.Children.Add(class_code_input);
        // After the request, the list is reloaded so the new class can appear with its pending
        // state.
        var join_button = Action(T("입장 신청", "Request admission"), async () => { if (s.AccessPreview.is_active) throw new System.InvalidOperationException(T("미리보기에서는 입장 신청하지 않아요.", "Admission requests are disabled in preview.")); await s.Classes.JoinAsync(class_code_input.Text, Cancellation); Notice(T("신청했어요. 선생님의 승인을 기다려 주세요.", "Request sent. Wait for your teacher's approval.")); await classes_receive_from_server(); });
        join_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        join_button.Margin = new System.Windows.Thickness(0, 4, 0, 20);
        // A null visible_account leaves the button enabled, because null?.IsTester is not equal to
        // true; only preview mode or a tester account disables it.
        join_button.IsEnabled = !s.AccessPreview.is_active && s.AccessPreview.visible_account?.IsTester != true;
        stack.Children.Add(join_button);
        var approval_hint = ObbeRex.Frontend.Common.ProductTheme.Text(T("선생님이 신청을 승인하면 수업에 참여할 수 있어요.", "You can join after your teacher approves your request."), 16, false);
        approval_hint.TextAlignment = System.Windows.TextAlignment.Center;
        approval_hint.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
        stack.Children.Add(approval_hint);
        var inner = ObbeRex.Frontend.Common.ProductTheme.Card(stack); inner.Padding = new System.Windows.Thickness(30); inner.CornerRadius = new System.Windows.CornerRadius(24); inner.BorderThickness = new System.Windows.Thickness(0);
        Body.Children.Add(inner);
        Body.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Row(Action(T("새로고침", "Refresh"), classes_receive_from_server, true)));
        Body.Children.Add(class_cards);
        // GetWindow returns null for a page not in a window, which also skips the tick.
        refresh_timer.Tick += async (_, _) => { if (System.Windows.Window.GetWindow(this)?.IsActive == true) await Run(classes_receive_from_server); };
        // The first load runs before the timer starts, so the first tick cannot overlap the
        // initial fetch. A page disposed during that fetch never starts it.
        Loaded += async (_, _) => { await Run(classes_receive_from_server); if (!page_is_disposed) refresh_timer.Start(); };
    }

    /// <summary>
    /// Fetches the classes, sets the create button's visibility and rebuilds the cards; it returns
    /// without work when a fetch is already running, the page is cancelled, or the account may not
    /// view its own data.
    /// </summary>
    private async System.Threading.Tasks.Task classes_receive_from_server()
    {
        if (refresh_in_progress || Cancellation.IsCancellationRequested || !Services.AccessPreview.can_view_own_data) return;
        refresh_in_progress = true;
        try
        {
            var data = await Services.Classes.ReadClassesAsync(Cancellation);
            // A cancellation during the await leaves the cards as they were instead of drawing
            // stale data.
            if (Cancellation.IsCancellationRequested) return;
            // Visible only outside preview, for a present non-tester account, when either the
            // server's can_create flag or the account's CanCreateClasses is set; for example,
            // can_create false with CanCreateClasses true still shows it.
            create_button.Visibility = !Services.AccessPreview.is_active && Services.AccessPreview.visible_account is not null && !Services.AccessPreview.visible_account.IsTester && (ObbeRex.Backend.Common.ServerJson.Flag(data, "can_create") || Services.AccessPreview.visible_account.CanCreateClasses)
                ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            class_cards.Children.Clear();
            var classes = ObbeRex.Backend.Common.ServerJson.Items(data, "classes").ToArray();
            // An empty or absent classes array shows one placeholder card.
            if (classes.Length == 0)
            {
                class_cards.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Card(ObbeRex.Frontend.Common.ProductTheme.Text(T("아직 참여한 수업이 없어요. 코드를 입력하면 이곳에서 승인 상태를 확인할 수 있어요.", "No classes yet. Enter a code to see your admission status here."), 18, false)));
                return;
            }
            foreach (JsonNode classroom in classes)
            {
                var closed = ServerJson.Text(classroom, "class_status") is "ended" or "closed";
                var pending = ServerJson.Text(classroom, "admission_state") == "pending";
                var can_manage = !Services.AccessPreview.is_active && ServerJson.Flag(classroom, "can_manage");
                var content = new StackPanel();
                System.Windows.Controls.DockPanel heading = new();
                // The tag uses the first matching state: closed, then pending, then managed, then
                // joined; a class that is both ended and pending shows "Closed".
                var tag = ObbeRex.Frontend.Common.ProductTheme.Text(T(closed ? "마감된 수업" : pending ? "승인 대기" : can_manage ? "담당 수업" : "참여 중", closed ? "Closed" : pending ? "Awaiting approval" : can_manage ? "Your class" : "Joined"), 13, true);
                tag.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                System.Windows.Controls.DockPanel.SetDock(tag, System.Windows.Controls.Dock.Right);
                heading.Children.Add(tag);
                heading.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Text(ServerJson.Text(classroom, "name"), 24, true));
                content.Children.Add(heading);
                content.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Text(ServerJson.Text(classroom, "institution_name"), 14, false));
                content.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Text(ClassroomDisplay.schedule_text_get(ServerJson.Text(classroom, "scheduled_start_at"), ServerJson.Text(classroom, "scheduled_end_at"), Services.Preferences.Language), 13, false));
                if (pending) content.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Text(T("입장 신청을 보냈어요. 선생님의 승인을 기다려 주세요.", "Your request is pending teacher approval."), 14, false));
                // The member line appears only when the server sends member_count with a non-null
                // value.
                if (classroom["member_count"] is not null) content.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Text(T("연결된 회원 ", "Members: ") + ObbeRex.Backend.Common.ServerJson.Number(classroom, "member_count"), 13, false));
                var join_code = ServerJson.Text(classroom, "join_code");
                // The join code is shown and copyable only to a manager, only when it is not
                // empty, and only while the class is not ended or closed.
                if (can_manage && join_code.Length > 0 && !closed)
                {
                    var code = ObbeRex.Frontend.Common.ProductTheme.Text(join_code, 25, true);
                    code.FontFamily = new System.Windows.Media.FontFamily("Consolas");
                    content.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Row(ObbeRex.Frontend.Common.ProductTheme.Text(T("수업 코드", "Class code"), 13, false), code, Action(T("코드 복사", "Copy code"), () => { System.Windows.Clipboard.SetText(join_code); Notice(T("수업 코드를 복사했어요.", "Class code copied.")); return System.Threading.Tasks.Task.CompletedTask; }, true)));
                }
                if (can_manage || ServerJson.Flag(classroom, "can_view_details"))
                {
                    // An id that is not a GUID throws here, ending the loop with only the cards
                    // already added; the finally block still clears the busy flag.
                    var class_id = Guid.Parse(ServerJson.RequiredText(classroom, "id"));
                    // Access is checked again on click, because it may have changed since the card
                    // was drawn.
                    content.Children.Add(Action(T("수업 열기", "Open class"), () => { if (!Services.AccessPreview.can_view_own_data) throw new UnauthorizedAccessException(); Services.open_modal(new ClassDetailsPage(Services, class_id, ServerJson.Text(classroom, "name"), can_manage, closed)); return System.Threading.Tasks.Task.CompletedTask; }, true));
                }
                class_cards.Children.Add(ObbeRex.Frontend.Common.ProductTheme.Card(content));
            }
        }
        finally
        {
            // Cleared on every exit path, including early returns and exceptions, so a failed
            // fetch does not block every later refresh.
            refresh_in_progress = false;
        }
    }

    /// <summary>Stop scheduled refresh and release shared page state.</summary>
    public override void Dispose()
    {
        // Makes repeated Dispose calls harmless, so the timer is stopped and the base page is
        // released only once.
        if (page_is_disposed) return;
        page_is_disposed = true;
        refresh_timer.Stop();
        base.Dispose();
    }
}
