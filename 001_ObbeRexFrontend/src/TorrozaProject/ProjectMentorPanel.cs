/*
 * Runs a sidebar where the user chats with an AI mentor about the current project step, with
 * conversations fetched and saved through services.Projects. The constructor builds a five-row
 * grid (header, chat catalog, conversation, composer, status line), then calls step_change to
 * reset everything for step "D". Every server call goes through operation_execute, which allows
 * one request at a time, disables the controls while it runs, and passes a token linked to
 * step_lifetime. step_lifetime is in turn linked to page, session and access-preview cancellation.
 * Sending requires stored AI-sharing consent, otherwise the consent modal opens instead;
 * step_change and Dispose cancel step_lifetime so in-flight work stops.
 */
using System.IO;
using System.Text.Json.Nodes;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.TorrozaAgent;
using Brushes = System.Windows.Media.Brushes;
using Grid = System.Windows.Controls.Grid;
using StackPanel = System.Windows.Controls.StackPanel;

namespace ObbeRex.Frontend.TorrozaProject;

/// <summary>Project-anchored AI mentor sidebar whose step conversations are kept on the server.</summary>
internal sealed class ProjectMentorPanel : System.Windows.Controls.Border, IDisposable
{
    private readonly AppServices services;
    /// <summary>
    /// Called with a question id, or null for no specific question, and returns the answer text
    /// sent to the mentor as context; a blank result blocks reviews.
    /// </summary>
    private readonly Func<string?, string> answer_context_receive;
    private readonly CancellationToken page_cancellation;
    /// <summary>
    /// Replaced on every step change; cancelling it cancels every request token linked from it.
    /// </summary>
    private CancellationTokenSource step_lifetime;
    /// <summary>
    /// Snapshot of the session generation, compared later so consent callbacks and requests from an
    /// earlier account are refused.
    /// </summary>
    private readonly long account_generation;
    private readonly string account_id;
    private readonly ScopedStorage storage;
    private readonly TextBlock step_label;
    private readonly System.Windows.Controls.TextBlock status_label;
    private readonly System.Windows.Controls.StackPanel conversation = new();
    private readonly System.Windows.Controls.StackPanel suggestions = new();
    private readonly System.Windows.Controls.ScrollViewer conversation_scroll;
    private readonly System.Windows.Controls.TextBox message_input;
    private readonly System.Windows.Controls.ComboBox history_choice;
    private readonly System.Windows.Controls.Button send_button;
    private readonly System.Windows.Controls.Button stop_button;
    private readonly System.Windows.Controls.Button new_chat_button;
    private readonly System.Windows.Controls.Button history_button;
    /// <summary>
    /// Starting step; the constructor forces step_change with this value.
    /// </summary>
    private string step = "D";
    /// <summary>
    /// Linked source of the running operation, kept so Stop, consent withdrawal and Dispose can
    /// cancel it; null when idle.
    /// </summary>
    private CancellationTokenSource? current_request;
    /// <summary>
    /// Null means the next send starts a new server chat; otherwise it holds the id returned by the
    /// server or picked from history.
    /// </summary>
    private string? chat_id;
    /// <summary>
    /// Set only while a review-triggered message is pending; it selects which answer context is
    /// sent and is cleared after success, on new chat or on a suggestion click.
    /// </summary>
    private string? review_question_id;
    private bool ai_sharing_allowed;
    /// <summary>
    /// history_changing suppresses the selection handler while the history list is repopulated.
    /// </summary>
    private bool request_running, history_changing, disposed;

    public bool has_running_request => request_running;
    public event Action? close_requested;

    public ProjectMentorPanel(AppServices services, Func<string?, string> answer_context_receive, CancellationToken page_cancellation)
    {
        this.services = services;
        this.answer_context_receive = answer_context_receive;
        this.page_cancellation = page_cancellation;
        account_generation = services.Session.Generation;
        account_id = services.Session.Account.AccountId;
        storage = new ScopedStorage(services.DataRoot);
        // Only a stored true counts, so a missing or false value leaves sharing disabled.
        ai_sharing_allowed = storage.Read<bool?>(account_id, "ai_consent", "sharing_v1") is true;
        status_label = ProductTheme.Text("", 13);
        // Provisional lifetime; the forced step_change at the end of the constructor cancels,
        // disposes and replaces it.
        step_lifetime = CancellationTokenSource.CreateLinkedTokenSource(page_cancellation, services.Session.Cancellation, services.AccessPreview.cancellation);
        Visibility = System.Windows.Visibility.Collapsed;
        Padding = new System.Windows.Thickness(20);
        BorderThickness = new System.Windows.Thickness(1, 0, 0, 0);
        SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "CardBrush");
        SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "OutlineBrush");
        AutomationProperties.SetAutomationId(this, "project_ai_mentor_panel");
        var root = new Grid();
        // Five rows where only row 2, the conversation, is star-sized and takes the leftover
        // height; the others size to content.
        for (var row = 0; row < 5; row++) root.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = row == 2 ? new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) : System.Windows.GridLength.Auto });
        this.Child = root;
        var header = new System.Windows.Controls.DockPanel();
        var close_button = new System.Windows.Controls.Button { Content = "×", FontSize = 24, Padding = new System.Windows.Thickness(8, 0, 8, 0), MinHeight = 32, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        close_button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "CardBrush");
        close_button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
        AutomationProperties.SetName(close_button, services.Preferences.Text("AI 멘토 닫기", "Close AI mentor"));
        // Only raises close_requested; closing does not dispose the panel.
        close_button.Click += (_, _) => close_requested?.Invoke();
        System.Windows.Controls.DockPanel.SetDock(close_button, System.Windows.Controls.Dock.Right);
        header.Children.Add(close_button);
        var title = new System.Windows.Controls.StackPanel();
        title.Children.Add(ProductTheme.Text("TORROZA AI 멘토", 20, true));
        step_label = ProductTheme.Text("", 14);
        step_label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
        title.Children.Add(step_label);
        header.Children.Add(title);
        root.Children.Add(header);

        var catalog = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 10, 0, 6) };
        System.Windows.Controls.Grid.SetRow(catalog, 1);
        root.Children.Add(catalog);
        new_chat_button = new System.Windows.Controls.Button { Content = services.Preferences.Text("새 대화", "New chat"), Padding = new System.Windows.Thickness(12, 7, 12, 7) };
        history_button = new System.Windows.Controls.Button { Content = services.Preferences.Text("대화 기록", "History"), Padding = new System.Windows.Thickness(12, 7, 12, 7) };
        var consent_button = new System.Windows.Controls.Button { Content = services.Preferences.Text("AI 전송 동의", "AI sharing"), Padding = new System.Windows.Thickness(12, 7, 12, 7) };
        foreach (var button in new[] { new_chat_button, history_button, consent_button }) { button.FontSize = 14; button.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PageBrush"); button.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush"); }
        catalog.Children.Add(ProductTheme.Row(new_chat_button, history_button, consent_button));
        var history_hint = ProductTheme.Text(services.Preferences.Text("단계별 대화는 Portal과 함께 보관해요. 다른 프로젝트의 기록을 열면 해당 대화의 문맥도 참고합니다.", "Step conversations are shared with Portal. Opening an earlier conversation also includes its previous context."), 12);
        catalog.Children.Add(history_hint);
        history_choice = ProductTheme.Select([], null);
        history_choice.Visibility = System.Windows.Visibility.Collapsed;
        catalog.Children.Add(history_choice);
        history_choice.SelectionChanged += async (_, _) =>
        {
            // Ignores changes made while the list is being refilled, while a request runs, or when
            // nothing with a string value is selected, for example after SelectedIndex is reset to
            // -1.
            if (history_changing || request_running || history_choice.SelectedValue is not string selected_chat) return;
            await operation_execute(async token =>
            {
                var selected = await services.Projects.mentor_history_receive(step, selected_chat, token);
                token.ThrowIfCancellationRequested();
                // chat_id changes only after the fetch succeeds and the token is still live, so a
                // cancelled load keeps the current chat.
                chat_id = selected_chat;
                messages_render(selected);
                history_choice.Visibility = System.Windows.Visibility.Collapsed;
                status_label.Text = services.Preferences.Text("저장된 대화를 불러왔어요.", "Saved conversation loaded.");
            });
        };
        history_button.Click += async (_, _) => await history_receive();
        consent_button.Click += (_, _) => consent_open();
        conversation_scroll = new System.Windows.Controls.ScrollViewer { Content = conversation, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto, HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new System.Windows.Thickness(0, 8, 0, 8) };
        System.Windows.Controls.Grid.SetRow(conversation_scroll, 2);
        root.Children.Add(conversation_scroll);

        var composer = new System.Windows.Controls.StackPanel();
        System.Windows.Controls.Grid.SetRow(composer, 3);
        root.Children.Add(composer);
        composer.Children.Add(suggestions);
        message_input = ProductTheme.Input(services.Preferences.Text("멘토에게 궁금한 점을 물어보세요", "Ask your mentor a question"), "", true);
        message_input.MinHeight = 90;
        message_input.MaxHeight = 160;
        message_input.MaxLength = 6000;
        AutomationProperties.SetAutomationId(message_input, "project_ai_mentor_message");
        AutomationProperties.SetName(message_input, services.Preferences.Text("AI 멘토에게 보낼 요청", "Message to AI mentor"));
        composer.Children.Add(message_input);
        send_button = new System.Windows.Controls.Button { Content = services.Preferences.Text("보내기 ↑", "Send ↑"), HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Padding = new System.Windows.Thickness(18, 9, 18, 9) };
        stop_button = new System.Windows.Controls.Button { Content = services.Preferences.Text("중단", "Stop"), Visibility = System.Windows.Visibility.Collapsed, Padding = new System.Windows.Thickness(14, 9, 14, 9) };
        // Cancels the running request; operation_execute then shows the stopped message.
        stop_button.Click += (_, _) => current_request?.Cancel();
        send_button.Click += async (_, _) => await message_send();
        // Send is enabled only when idle and the input holds non-blank text.
        message_input.TextChanged += (_, _) => send_button.IsEnabled = !request_running && !string.IsNullOrWhiteSpace(message_input.Text);
        composer.Children.Add(ProductTheme.Row(stop_button, send_button));

        status_label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "SecondaryTextBrush");
        System.Windows.Controls.Grid.SetRow(status_label, 4);
        root.Children.Add(status_label);
        // Resets local state only; nothing is sent to the server, and the next send creates a new
        // chat because chat_id is null.
        new_chat_button.Click += (_, _) =>
        {
            if (request_running) return;
            chat_id = null;
            review_question_id = null;
            message_input.Clear();
            conversation.Children.Clear();
            status_label.Text = services.Preferences.Text("새 대화를 시작해요. 현재 단계의 질문과 작성한 답변을 참고합니다.", "Start a conversation using this step's questions and your answers.");
        };
        SizeChanged += (_, _) =>
        {
            // Below 560 pixels of height the hint, suggestions and step label are hidden and the
            // input shrinks from 90–160 to 54–80.
            var compact = ActualHeight < 560;
            history_hint.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            suggestions.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            step_label.Visibility = compact ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
            message_input.MinHeight = compact ? 54 : 90;
            message_input.MaxHeight = compact ? 80 : 160;
        };
        // force is needed because step already equals "D", so the early return would otherwise
        // skip building the prompts.
        step_change(step, true);
    }

    public void step_change(string selected_step, bool force = false)
    {
        // Reselecting the same step, compared ordinally, is a no-op unless forced.
        if (!force && string.Equals(step, selected_step, StringComparison.Ordinal)) return;
        // The old lifetime is cancelled before disposal so requests linked to it stop, then a
        // fresh one is linked to the same three sources.
        step_lifetime.Cancel();
        step_lifetime.Dispose();
        current_request?.Cancel();
        step_lifetime = CancellationTokenSource.CreateLinkedTokenSource(page_cancellation, services.Session.Cancellation, services.AccessPreview.cancellation);
        step = selected_step;
        chat_id = null;
        review_question_id = null;
        conversation.Children.Clear();
        message_input.Clear();
        history_choice.Visibility = System.Windows.Visibility.Collapsed;
        status_label.Text = "";
        step_label.Text = services.Preferences.Text($"Step {step} · 현재 단계의 답변 참고", $"Step {step} · Using this step's answers");
        suggestions.Children.Clear();
        // Each known step gets its own prompt set; any other value, including empty, falls through
        // to the reflection prompts.
        string[] prompts = step switch
        {
            "D" => [services.Preferences.Text("관심 분야 찾기", "Find my interests"), services.Preferences.Text("문제 상황 구체화", "Clarify the problem"), services.Preferences.Text("탐구 질문 다듬기", "Refine my research question")],
            "A" => [services.Preferences.Text("AI 해결책 구체화", "Refine an AI solution"), services.Preferences.Text("AI의 한계 점검", "Check AI limitations")],
            "B" => [services.Preferences.Text("필요한 데이터 찾기", "Find useful data"), services.Preferences.Text("분석 방법 점검", "Review my analysis")],
            "C" => [services.Preferences.Text("구현 계획 점검", "Review the implementation plan"), services.Preferences.Text("사용성 개선", "Improve usability")],
            "E" => [services.Preferences.Text("사용자 가치 찾기", "Explore user value"), services.Preferences.Text("사업 아이디어 점검", "Review my business idea")],
            _ => [services.Preferences.Text("결과와 한계 돌아보기", "Reflect on results and limitations"), services.Preferences.Text("다음 개선 계획", "Plan the next improvement")],
        };
        var panel = new System.Windows.Controls.WrapPanel();
        foreach (var prompt in prompts)
        {
            var item = new System.Windows.Controls.Button { Content = prompt, FontSize = 13, Padding = new System.Windows.Thickness(10, 6, 10, 6), Margin = new System.Windows.Thickness(0, 0, 6, 6) };
            item.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "PageBrush");
            item.SetResourceReference(System.Windows.Controls.Control.ForegroundProperty, "TextBrush");
            // Clicks are ignored while a request runs; clearing review_question_id makes the
            // prompt go out with the context for a null question id.
            item.Click += (_, _) => { if (!request_running) { review_question_id = null; message_input.Text = prompt; message_input.Focus(); } };
            panel.Children.Add(item);
        }
        suggestions.Children.Add(panel);
    }

    public async Task review_start(string? question_id)
    {
        if (request_running) return;
        // Checks the context before touching the input, so a blank answer never replaces what the
        // user typed.
        if (string.IsNullOrWhiteSpace(answer_context_receive(question_id)))
        {
            status_label.Text = services.Preferences.Text("점검할 답변을 먼저 작성해 주세요.", "Write an answer to review first.");
            return;
        }
        review_question_id = question_id;
        // Fills the input with a fixed review request and sends it; if consent is missing,
        // message_send opens the modal and the text stays with review_question_id still set.
        message_input.Text = services.Preferences.Text("내 답변이 질문의 의도에 맞는지 점검하고, 부족하거나 모호한 점과 구체적인 개선 방향 1~2가지를 알려줘. 답을 대신 완성하지 말고 내가 생각할 수 있게 도와줘.", "Review whether my answers address the questions. Identify unclear points and suggest one or two concrete improvements. Help me think rather than completing the answers for me.");
        await message_send();
    }

    private void consent_open()
    {
        // No consent modal during access preview or after disposal.
        if (services.AccessPreview.is_active || disposed) return;
        services.open_modal(new AIDataConsentPage(services, ai_sharing_allowed, allowed =>
        {
            // Results arriving after disposal, page cancellation or an account switch are dropped,
            // so consent is never written under a different account.
            if (disposed || page_cancellation.IsCancellationRequested || services.Session.Generation != account_generation) return;
            ai_sharing_allowed = allowed;
            storage.Write(account_id, "ai_consent", "sharing_v1", allowed);
            // Withdrawing consent also cancels any in-flight request.
            if (!allowed) current_request?.Cancel();
            status_label.Text = allowed ? services.Preferences.Text("전송에 동의했어요. 준비한 요청을 보내 주세요.", "Sharing allowed. Send your prepared request.") : services.Preferences.Text("AI 전송 동의를 철회했어요.", "AI sharing permission withdrawn.");
        }));
    }

    private async Task history_receive()
    {
        await operation_execute(async token =>
        {
            var result = await services.Projects.mentor_history_receive(step, null, token);
            token.ThrowIfCancellationRequested();
            // Raised around the ItemsSource swap and the reset to -1 so the selection handler does
            // not load a chat by itself.
            history_changing = true;
            try
            {
                // Each entry pairs the chat id, which must be present, with its title, defaulting
                // to empty.
                history_choice.ItemsSource = ServerJson.Items(result, "chats").Select(chat => new KeyValuePair<string, string>(chat.RequiredText("id"), chat.Text("title", ""))).ToArray();
                history_choice.SelectedIndex = -1;
                history_choice.Visibility = System.Windows.Visibility.Visible;
            }
            finally { history_changing = false; }
            // The chats list is read again only to pick the status message.
            status_label.Text = ServerJson.Items(result, "chats").Any() ? services.Preferences.Text("열어 볼 대화를 선택해 주세요.", "Choose a conversation.") : services.Preferences.Text("이 단계에 저장된 대화가 없어요.", "No saved conversations for this step.");
        });
    }

    private async Task message_send()
    {
        if (request_running || string.IsNullOrWhiteSpace(message_input.Text)) return;
        // Without consent nothing is sent; the modal opens and the prepared text stays in the
        // input for a later send.
        if (!ai_sharing_allowed)
        {
            consent_open();
            status_label.Text = services.Preferences.Text("AI 전송 동의 후 준비한 요청을 다시 보내 주세요.", "Allow AI sharing, then send the prepared request.");
            return;
        }
        // The message and context are captured before any await so the request uses what was shown
        // at the moment of sending.
        var sent_message = message_input.Text;
        var answer_context = answer_context_receive(review_question_id);
        // Only a review needs non-blank context; ordinary messages may go out with empty context.
        if (review_question_id is not null && string.IsNullOrWhiteSpace(answer_context))
        {
            status_label.Text = services.Preferences.Text("답변을 먼저 작성해 주세요.", "Write an answer first.");
            return;
        }
        await operation_execute(async token =>
        {
            status_label.Text = services.Preferences.Text("답변을 생성하고 대화 기록에 저장하고 있어요…", "Generating and saving your mentor's answer…");
            // A new Guid is generated per send; chat_id null asks the server for a new chat.
            var result = await services.Projects.mentor_answer_request(step, chat_id, sent_message, answer_context, Guid.NewGuid(), ai_sharing_allowed, token);
            token.ThrowIfCancellationRequested();
            // The response must carry a chat object with an id; otherwise the exception message is
            // shown by operation_execute.
            chat_id = (result["chat"] ?? throw new InvalidDataException("대화 저장 결과를 확인하지 못했어요.")).RequiredText("id");
            // The whole message list from the response replaces the conversation, not just the new
            // answer.
            messages_render(result);
            message_input.Clear();
            review_question_id = null;
            status_label.Text = services.Preferences.Text("답변과 대화를 저장했어요. AI의 설명은 직접 확인해 주세요.", "Answer and conversation saved. Check the AI's suggestions yourself.");
        });
    }

    /// <summary>
    /// Rebuilds the conversation from the messages array as one card per message, labelled and
    /// tinted by whether role is assistant. User messages are split at the last request marker:
    /// only the text after it is shown, and the earlier part goes into a collapsed expander. For
    /// example, "my answers\n\n내 요청:\nHelp" shows "Help" with "my answers" in the expander.
    /// Assistant content is always shown in full.
    /// </summary>
    private void messages_render(JsonNode result)
    {
        conversation.Children.Clear();
        foreach (var message in ServerJson.Items(result, "messages"))
        {
            var assistant = message.Text("role", "") == "assistant";
            var content = message.Text("content", "");
            var body = new System.Windows.Controls.StackPanel();
            body.Children.Add(ProductTheme.Text(assistant ? "TORROZA AI 멘토" : services.Preferences.Text("나", "You"), 13, true));
            var request_marker = "\n\n내 요청:\n";
            var separator = content.LastIndexOf(request_marker, StringComparison.Ordinal);
            // With no marker, separator is -1 and the full content is shown.
            var shown = !assistant && separator >= 0 ? content[(separator + request_marker.Length)..] : content;
            body.Children.Add(NativeMarkdownView.markdown_render(shown, 16));
            if (!assistant && separator >= 0)
            {
                body.Children.Add(new System.Windows.Controls.Expander { Header = services.Preferences.Text("전송한 답변 문맥 보기", "View shared answer context"), Content = ProductTheme.Text(content[..separator], 13), Margin = new System.Windows.Thickness(0, 8, 0, 0) });
            }
            var card = ProductTheme.Card(body);
            card.Margin = new System.Windows.Thickness(0, 0, 0, 12);
            card.Padding = new System.Windows.Thickness(14);
            // Assistant cards use PageBrush and user cards CardBrush so the two speakers stay
            // distinguishable.
            card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, assistant ? "PageBrush" : "CardBrush");
            conversation.Children.Add(card);
        }
        // Scrolls to the end so the newest message is visible after each render.
        conversation_scroll.ScrollToEnd();
    }

    /// <summary>
    /// Runs one server operation with shared busy handling. It returns silently when busy, disposed
    /// or in access preview. Otherwise it disables input and navigation and shows Stop, runs the
    /// operation with a per-request token, turns failures into status text, and re-enables
    /// everything in finally.
    /// </summary>
    private async Task operation_execute(Func<CancellationToken, Task> operation)
    {
        if (request_running || disposed || services.AccessPreview.is_active) return;
        request_running = true;
        send_button.IsEnabled = false;
        new_chat_button.IsEnabled = false;
        history_button.IsEnabled = false;
        history_choice.IsEnabled = false;
        message_input.IsEnabled = false;
        suggestions.IsEnabled = false;
        stop_button.Visibility = System.Windows.Visibility.Visible;
        // Linked to the current step_lifetime, so a step change, page close, session change or
        // preview end cancels it; the using disposes it when the method ends.
        using var request_lifetime = CancellationTokenSource.CreateLinkedTokenSource(step_lifetime.Token);
        try
        {
            current_request = request_lifetime;
            // Throws if the account changed since construction; that exception reaches the general
            // catch and its message is shown.
            services.Session.VerifyGeneration(account_generation);
            await operation(request_lifetime.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancellation shows the stopped note unless the panel or page is gone, since there is
            // nothing to update then.
            if (!disposed && !page_cancellation.IsCancellationRequested) status_label.Text = services.Preferences.Text("요청을 중단했어요. 접수된 질문은 대화 기록에서 확인할 수 있어요.", "Stopped. Check history for any question already received.");
        }
        catch (Exception exception)
        {
            // Other errors are shown only when this request was not cancelled, so a failure caused
            // by cancelling does not overwrite the status.
            if (!disposed && !request_lifetime.IsCancellationRequested) status_label.Text = exception.Message;
        }
        finally
        {
            // Cleared first so Stop and Dispose never cancel a finished source.
            current_request = null;
            request_running = false;
            // Controls are restored only while the panel is alive and the page not cancelled.
            if (!disposed && !page_cancellation.IsCancellationRequested)
            {
                // Send is re-enabled only when text remains, which matches the TextChanged rule.
                send_button.IsEnabled = !string.IsNullOrWhiteSpace(message_input.Text);
                new_chat_button.IsEnabled = true;
                history_button.IsEnabled = true;
                history_choice.IsEnabled = true;
                message_input.IsEnabled = true;
                suggestions.IsEnabled = true;
                stop_button.Visibility = System.Windows.Visibility.Collapsed;
            }
        }
    }

    public void Dispose()
    {
        // Safe to call more than once; later calls return here.
        if (disposed) return;
        disposed = true;
        // Cancels the running request and the step lifetime so pending operations end and their
        // handlers skip UI updates through the disposed checks.
        current_request?.Cancel();
        step_lifetime.Cancel();
        step_lifetime.Dispose();
    }
}
