/*
 * Shows a project's worksheet: questions grouped into sections, a course list or compact selector
 * for moving between groups, an answer box per question, and an optional mentor panel.
 * worksheet_open loads the project, takes the override questions or the curriculum's, groups
 * consecutive questions into sections, then renders the navigation and the selected section. Each
 * edit stores a local draft and restarts a two-second timer. The timer, the save button, section
 * moves and update preparation all go through pending_answers_upload, which repeats uploads until
 * no newer edit arrived and stops when the server reports conflicts. The flags upload_running,
 * upload_requested and pending_edits coordinate these paths, and read-only preview skips saving
 * and AI requests throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace ObbeRex.Frontend.TorrozaProject;

public sealed class WorksheetPage : ProductPage
{
    readonly string project_id;
    /// <summary>
    /// Captured once; loading, draft saving, uploading and mentor context building all pass it to
    /// VerifyGeneration, so each checks the session against the generation this page was opened
    /// under.
    /// </summary>
    readonly long account_generation;
    readonly Grid worksheet_layout = new() { ColumnDefinitions = { new ColumnDefinition { Width = new GridLength(250) }, new ColumnDefinition() }, VerticalAlignment = VerticalAlignment.Top };
    readonly StackPanel course_navigation = new() { Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Top };
    readonly StackPanel selected_questions = new() { VerticalAlignment = VerticalAlignment.Top };
    readonly StackPanel conflict_choices = new() { Margin = new Thickness(0, 18, 0, 0) };
    ProjectMentorPanel? mentor_panel;
    readonly TextBlock save_status = ProductTheme.Text("", 14);
    readonly Button save_changes_button;
    readonly ScrollViewer worksheet_document_scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(0, 0, 12, 0) };
    readonly ComboBox compact_course_selector = new() { MinHeight = 40, Visibility = Visibility.Collapsed };
    readonly DispatcherTimer debounce_timer = new();
    /// <summary>
    /// Holds the text boxes of the rendered section only, keyed by question id; section_render
    /// clears it, so resolving a conflict can refresh just the box currently on screen.
    /// </summary>
    readonly Dictionary<string, TextBox> visible_answer_inputs = [];
    /// <summary>
    /// Question ids with an open conflict card. While it is non-empty, uploads are refused and the
    /// save button stays disabled; the set also keeps a repeated conflict from adding a second
    /// card.
    /// </summary>
    readonly HashSet<string> unresolved_conflicts = [];
    /// <summary>
    /// Each entry is a run of consecutive questions that share both a source substep and a group.
    /// </summary>
    readonly List<WorksheetSection> sections = [];
    JsonNode curriculum = new JsonObject();
    JsonNode[] all_questions = [];
    int selected_section_index;
    /// <summary>
    /// upload_running is true while pending_answers_upload is uploading, upload_requested marks
    /// edits made since the last upload began, pending_edits marks unsaved changes,
    /// suppress_answer_change mutes TextChanged while code writes a box, and worksheet_loaded
    /// guards rendering and uploading before the first load.
    /// </summary>
    bool upload_running, upload_requested, pending_edits, suppress_answer_change, worksheet_loaded;
    readonly bool opened_in_preview;
    /// <summary>
    /// The page is read-only if it was opened in preview or if preview is active now, so a preview
    /// that ends later does not make it editable.
    /// </summary>
    bool worksheet_preview_read_only => opened_in_preview || Services.AccessPreview.is_active;

    public WorksheetPage(AppServices services, string project_id, string project_name) : base(services, project_name)
    {
        this.project_id = project_id;
        account_generation = services.Session.Generation;
        opened_in_preview = services.AccessPreview.is_active;
        save_changes_button = new Button { Content = T("변경 사항 저장", "Save changes"), IsEnabled = false };
        save_changes_button.Click += async (_, _) => await Run(pending_answers_upload);
        // Typing restarts the timer, so the upload runs once typing pauses.
        debounce_timer.Interval = TimeSpan.FromSeconds(2);
        debounce_timer.Tick += async (_, _) => await Run(pending_answers_upload);
        compact_course_selector.DisplayMemberPath = "Value";
        compact_course_selector.SelectedValuePath = "Key";
        // Like the group buttons, this jumps to the first section of the chosen group; section_render
        // setting the same group again is ignored.
        compact_course_selector.SelectionChanged += (_, _) =>
        {
            if (compact_course_selector.SelectedValue is not string group_id || sections.Count == 0 || sections[selected_section_index].group_id == group_id) return;
            // The selector only lists groups that have questions, so this search finds a section
            // for any chosen group.
            selected_section_index = sections.FindIndex(section => section.group_id == group_id);
            section_render();
            navigation_render();
        };
        worksheet_document_scroll.Content = selected_questions;
        worksheet_layout.Children.Add(course_navigation);
        Grid.SetColumn(worksheet_document_scroll, 1);
        worksheet_layout.Children.Add(worksheet_document_scroll);
        // The mentor keeps its conversations per account, so it is only built while signed in.
        if (services.Session.Account is not null)
        {
            var panel = new ProjectMentorPanel(services, mentor_answer_context_receive, Cancellation) { Width = 380 };
            // Closing only collapses the panel; mentor_panel_open shows the same instance again.
            panel.close_requested += () => panel.Visibility = Visibility.Collapsed;
            mentor_panel = panel;
            worksheet_layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Grid.SetColumn(panel, 2);
            worksheet_layout.Children.Add(panel);
        }
        page_heading_actions_set(
            Action(T("다시 불러오기", "Refresh"), worksheet_open, true),
            Action(T("공동 작업·초대", "Collaboration and invites"), () => { Services.open_modal(new CollaborationPage(Services, project_id)); return Task.CompletedTask; }, true));
        Body.Children.Add(ProductTheme.Row(save_changes_button, save_status));
        Body.Children.Add(conflict_choices);
        Body.Children.Add(compact_course_selector);
        Body.Children.Add(worksheet_layout);
        SizeChanged += (_, _) =>
        {
            // Below 900 pixels the course list gives way to the selector above the worksheet.
            var compact = ActualWidth < 900;
            course_navigation.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
            compact_course_selector.Visibility = compact ? Visibility.Visible : Visibility.Collapsed;
            worksheet_layout.ColumnDefinitions[0].Width = new GridLength(compact ? 0 : 250);
            // The worksheet fills the window below its top, so the document and the mentor scroll
            // on their own; it never goes below 280.
            var viewport_height = ViewportHeight > 0 ? ViewportHeight : ActualHeight;
            var worksheet_top = worksheet_layout.TranslatePoint(new Point(), this).Y + VerticalOffset;
            // Example: a 900-pixel viewport, a worksheet top at 200 and a bottom margin of 24 give
            // 900 − 200 − 24 − 2 = 674; if the top lies below the viewport the result is negative
            // and 280 is used.
            worksheet_layout.Height = Math.Max(280, viewport_height - worksheet_top - Body.Margin.Bottom - 2);
        };
        Loaded += async (_, _) => await Run(worksheet_open);
    }

    /// <summary>
    /// Reloading is refused while an upload runs, because the method resets sections, flags and
    /// conflict cards. The generation is checked again after the awaited open, before any data is
    /// read.
    /// </summary>
    async Task worksheet_open()
    {
        if (Services.AccessPreview.is_active && !Services.AccessPreview.can_view_own_data) return;
        if (upload_running) { Notice(T("저장이 끝난 뒤 다시 불러와 주세요.", "Wait for saving to finish before reloading.")); return; }
        await Services.Projects.OpenAsync(project_id, Cancellation);
        Services.Session.VerifyGeneration(account_generation);
        curriculum = Services.Learning.ProjectQuestions(Services.Preferences.Language);
        var base_questions = curriculum.Items("questions").ToArray();
        var editable_questions = Services.Projects.Snapshot?["override_questions"] as JsonArray;
        // Override questions are used only when the snapshot holds a non-empty array, and hidden
        // ones are dropped; otherwise the curriculum's own questions are shown.
        all_questions = editable_questions != null && editable_questions.Count > 0
            ? Services.Projects.Snapshot!.Items("override_questions").Where(question => !question.Flag("hidden")).ToArray()
            : base_questions;
        sections.Clear();
        foreach (var question in all_questions)
        {
            var question_id = question.RequiredText("id");
            var group_id = question.Text("group");
            // The first substep whose questionIds lists this question supplies the section; when
            // none is found, the id falls back to the group plus "-additional".
            var section = curriculum.Items("substeps").FirstOrDefault(candidate => candidate.Items("questionIds").Any(value => value!.GetValue<string>() == question_id));
            var source_section_id = section.Text("id", group_id + "-additional");
            // Only the last section is compared. Questions ordered s1/g1, s1/g1, s2/g2, s1/g1
            // therefore give three sections, not two.
            if (sections.Count > 0 && sections[^1].source_section_id == source_section_id && sections[^1].group_id == group_id) sections[^1].questions.Add(question);
            else sections.Add(new WorksheetSection(group_id, source_section_id, section?.DeepClone(), [question]));
        }
        worksheet_loaded = true;
        // On an editable project both flags start true, so the timer started below uploads
        // whatever the project holds on its first tick, even without typing.
        pending_edits = !worksheet_preview_read_only && Services.Projects.Snapshot?.Flag("can_edit") == true;
        upload_requested = pending_edits;
        save_changes_button.IsEnabled = pending_edits;
        unresolved_conflicts.Clear();
        conflict_choices.Children.Clear();
        // Opens the first section with a blank answer. When every answer is written, FindIndex
        // returns −1 and Math.Max turns it into 0.
        selected_section_index = Math.Max(0, sections.FindIndex(section => section.questions.Any(question => string.IsNullOrWhiteSpace(Services.Projects.Answer(question.Text("id"))))));
        // Preset order first, then groups in question order, deduplicated, then preset groups with
        // no questions dropped. With a preset A, B, C and question groups B, D, the result is B,
        // D.
        var course_order = ProjectCurriculumPresentation.course_order.Concat(all_questions.Select(question => question.Text("group"))).Distinct().Where(group => all_questions.Any(question => question.Text("group") == group)).ToArray();
        compact_course_selector.ItemsSource = course_order.Select(group => KeyValuePair.Create(group, group + " · " + ProjectCurriculumPresentation.course_title(group))).ToArray();
        save_status.Text = worksheet_preview_read_only ? T("권한 미리보기에서는 답안을 읽기만 합니다. 저장·자동 전송은 하지 않아요.", "Access preview shows answers read only, without saving or automatic uploads.") : Services.Projects.Snapshot?.Flag("can_edit") == true ? T("저장된 답변을 보고 있어요.", "Showing saved answers.") : T("읽기 전용 프로젝트입니다.", "This project is read-only.");
        navigation_render();
        section_render();
        if (pending_edits) debounce_timer.Start();
    }

    /// <summary>
    /// Rebuilds the whole list on every call, including after each edit, so the written counts stay
    /// current.
    /// </summary>
    void navigation_render()
    {
        course_navigation.Children.Clear();
        var completed = all_questions.Count(question => !string.IsNullOrWhiteSpace(Services.Projects.Answer(question.Text("id"))));
        course_navigation.Children.Add(ProductTheme.Text(T("프로젝트 여정", "Your project journey"), 20, true));
        course_navigation.Children.Add(ProductTheme.Text(T($"{completed}/{all_questions.Length}개 답변 작성", $"{completed}/{all_questions.Length} answers written"), 14));
        // The maximum of at least 1 keeps the bar valid when there are no questions.
        course_navigation.Children.Add(new ProgressBar { Maximum = Math.Max(1, all_questions.Length), Value = completed, Height = 4, Margin = new Thickness(0, 4, 0, 18) });
        foreach (var group_id in ProjectCurriculumPresentation.course_order.Concat(all_questions.Select(question => question.Text("group"))).Distinct())
        {
            var group_questions = all_questions.Where(question => question.Text("group") == group_id).ToArray();
            // The same ordering as course_order but unfiltered, so groups without questions are
            // skipped here.
            if (group_questions.Length == 0) continue;
            var completed_in_group = group_questions.Count(question => !string.IsNullOrWhiteSpace(Services.Projects.Answer(question.Text("id"))));
            var group_button = Action(group_id + "  " + ProjectCurriculumPresentation.course_title(group_id) + $"\n{completed_in_group}/{group_questions.Length}", () =>
            {
                selected_section_index = sections.FindIndex(section => section.group_id == group_id);
                section_render();
                navigation_render();
                return Task.CompletedTask;
            }, true);
            var summary = new Grid { ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition() } };
            var course_label = new Border { Child = ProductTheme.Text(group_id, 21, true), Padding = new Thickness(10, 0, 10, 0), CornerRadius = new CornerRadius(10), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 0, 12, 0) };
            course_label.SetResourceReference(Border.BackgroundProperty, "CardBrush");
            summary.Children.Add(course_label);
            var summary_text = new StackPanel();
            summary_text.Children.Add(ProductTheme.Text(ProjectCurriculumPresentation.course_title(group_id), 17, true));
            var group_status = ProductTheme.Text(T($"{completed_in_group}/{group_questions.Length} 작성", $"{completed_in_group}/{group_questions.Length} written"), 14);
            group_status.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            summary_text.Children.Add(group_status);
            Grid.SetColumn(summary_text, 1); summary.Children.Add(summary_text);
            group_button.Content = summary;
            group_button.HorizontalContentAlignment = HorizontalAlignment.Stretch;
            group_button.Padding = new Thickness(12);
            group_button.Margin = new Thickness(0, 0, 0, 14);
            // Highlights the group of the selected section; the count check covers an empty
            // worksheet.
            var selected = sections.Count > 0 && sections[selected_section_index].group_id == group_id;
            group_button.Background = (Brush)Application.Current.Resources[selected ? "CardBrush" : "PageBrush"];
            group_button.BorderThickness = new Thickness(selected ? 1 : 0);
            course_navigation.Children.Add(group_button);
        }
    }

    /// <summary>
    /// Rebuilds the selected section from scratch. It also moves the mentor to the section's group
    /// and syncs the compact selector, whose handler ignores a group that is already selected.
    /// </summary>
    void section_render()
    {
        selected_questions.Children.Clear();
        visible_answer_inputs.Clear();
        if (!worksheet_loaded || sections.Count == 0 || curriculum == null) return;
        var section = sections[selected_section_index];
        mentor_panel?.step_change(section.group_id);
        compact_course_selector.SelectedValue = section.group_id;
        var context = ProductTheme.Text(T("이번 단계에서는 무엇을 할까요?\n", "What will we do in this step?\n") + (section.source?["title"]?.GetValue<string>() ?? section.questions[0].Text("groupLabel")), 21, true);
        context.SetResourceReference(TextBlock.ForegroundProperty, "AccentBrush");
        var context_card = ProductTheme.Card(context);
        context_card.SetResourceReference(Border.BackgroundProperty, "PageBrush");
        context_card.BorderThickness = new Thickness(0);
        selected_questions.Children.Add(context_card);
        // Unlike the group controls, this lists every section by index, so it can jump within a
        // group; a new box is built on each render.
        var section_options = new ComboBox { MinHeight = 44, ItemsSource = sections.Select((section, index) => KeyValuePair.Create(index, section.group_id + " · " + (section.source?.Text("title") ?? section.questions[0].Text("label")))).ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = selected_section_index, Margin = new Thickness(0, 10, 0, 20) };
        section_options.SelectionChanged += (_, _) => { if (section_options.SelectedValue is int index && index != selected_section_index) { selected_section_index = index; section_render(); navigation_render(); } };
        selected_questions.Children.Add(section_options);
        selected_questions.Children.Add(ProductTheme.Text(section.source?.Text("title") ?? section.questions[0].Text("groupLabel"), 26, true));
        selected_questions.Children.Add(NativeMarkdownView.markdown_render(ProjectCurriculumPresentation.paragraphs_get(section.source?["goals"]), 16));
        // 검토 버튼은 구체적인 질문별 버튼만 두지 않고 소단원 전체에도 둔다.
        var section_review = Action(T("이 단계 답변 AI에게 점검받기", "Review this step with AI"), async () => { if (!worksheet_preview_read_only) { mentor_panel_open(); if (mentor_panel != null) await mentor_panel.review_start(null); } }, true);
        section_review.IsEnabled = !worksheet_preview_read_only && Services.Projects.Snapshot?.Flag("can_edit") == true;
        section_review.HorizontalAlignment = HorizontalAlignment.Right;
        selected_questions.Children.Add(section_review);
        var example = section.source?["workedExample"];
        if (example != null) selected_questions.Children.Add(new Expander { Header = T("이 소단원의 작성 예시", "Example for this section"), Content = ProjectCurriculumPresentation.example_render(example), Margin = new Thickness(0, 8, 0, 18) });
        foreach (var question in section.questions)
        {
            var question_id = question.RequiredText("id");
            var question_panel = new StackPanel();
            question_panel.Children.Add(ProductTheme.Text(question_id, 13));
            question_panel.Children.Add(ProductTheme.Text(question.Text("title", question.Text("label")), 21, true));
            question_panel.Children.Add(NativeMarkdownView.markdown_render(ProjectCurriculumPresentation.paragraphs_get(question["description"]), 16));
            var question_example = curriculum["examples"]?[question_id];
            if (question_example != null) question_panel.Children.Add(new Expander { Header = T("작성 팁과 예시", "Tips and examples"), Content = ProjectCurriculumPresentation.example_render(question_example), Margin = new Thickness(0, 8, 0, 16) });
            var answer_input = ProductTheme.Input(T("내 생각을 적어 주세요.", "Write your thoughts."), Services.Projects.Answer(question_id), true);
            answer_input.MinHeight = 150; answer_input.MaxHeight = 420; answer_input.MaxLength = 10000;
            // Also read-only when the snapshot is missing or lacks can_edit.
            answer_input.IsReadOnly = worksheet_preview_read_only || Services.Projects.Snapshot?.Flag("can_edit") != true;
            AutomationProperties.SetName(answer_input, question.Text("label"));
            visible_answer_inputs[question_id] = answer_input;
            question_panel.Children.Add(answer_input);
            var question_review = Action(T("이 답변 AI에게 점검받기", "Review this answer with AI"), async () => { if (!worksheet_preview_read_only) { mentor_panel_open(); if (mentor_panel != null) await mentor_panel.review_start(question_id); } }, true);
            question_review.IsEnabled = !answer_input.IsReadOnly;
            question_review.FontSize = 14;
            question_review.Padding = new Thickness(14, 8, 14, 8);
            question_review.HorizontalAlignment = HorizontalAlignment.Right;
            // A question id such as "q-1" gives the automation id "project_review_q_1".
            AutomationProperties.SetAutomationId(question_review, "project_review_" + question_id.Replace('-', '_'));
            question_panel.Children.Add(question_review);
            answer_input.TextChanged += (_, _) =>
            {
                // The suppress flag is set while a server answer is written into the box, so that
                // write is not saved as a draft.
                if (suppress_answer_change || answer_input.IsReadOnly || worksheet_preview_read_only) return;
                try
                {
                    Services.Session.VerifyGeneration(account_generation);
                    Services.Projects.SaveDraft(question_id, answer_input.Text);
                    pending_edits = true; upload_requested = true;
                    save_status.Text = T("기기에 보관했어요. 입력을 멈추면 서버에 저장합니다.", "Saved on this device. Pausing typing will save to the server.");
                    // The button is enabled only when no conflict is open and no upload is
                    // running.
                    save_changes_button.IsEnabled = unresolved_conflicts.Count == 0 && !upload_running;
                    // 타이머를 멈춘 뒤 다시 시작해 빠른 입력 중에는 서버 저장을 미룬다.
                    debounce_timer.Stop(); debounce_timer.Start();
                    navigation_render();
                }
                catch (Exception exception) { save_status.Text = T("기기 초안을 저장하지 못했어요. ", "Unable to save the local draft. ") + exception.Message; }
            };
            var question_card = ProductTheme.Card(question_panel);
            question_card.SetResourceReference(Border.BackgroundProperty, "PageBrush");
            question_card.CornerRadius = new CornerRadius(24);
            selected_questions.Children.Add(question_card);
        }
        // Both moves await the upload first; a false result (an open conflict, an upload in
        // progress, a failure or cancellation) keeps the user on this section.
        var previous = Action(T("← 이전 소단원", "← Previous section"), async () => { if (!await pending_answers_upload()) return; selected_section_index--; section_render(); navigation_render(); worksheet_document_scroll.ScrollToTop(); }, true);
        previous.IsEnabled = selected_section_index > 0;
        var next = Action(selected_section_index == sections.Count - 1 ? T("작성 현황으로", "Back to project home") : T("다음 소단원 →", "Next section →"), async () =>
        {
            if (!await pending_answers_upload()) return;
            // From the last section, "next" leaves for the project list instead of advancing.
            if (selected_section_index == sections.Count - 1) Services.Navigate(new ProjectListPage(Services));
            else { selected_section_index++; section_render(); navigation_render(); worksheet_document_scroll.ScrollToTop(); }
        });
        selected_questions.Children.Add(ProductTheme.Row(previous, next));
    }

    /// <summary>
    /// Builds the mentor's context from written answers in the current group, or only from the
    /// chosen question when an id is given. Each answered question contributes a label line, its
    /// description, a "내 답변:" line, the answer and a blank line; blank answers are skipped, and
    /// preview or an empty worksheet gives "".
    /// </summary>
    string mentor_answer_context_receive(string? selected_question_id)
    {
        Services.Session.VerifyGeneration(account_generation);
        if (worksheet_preview_read_only || sections.Count == 0) return "";
        var current_step = sections[selected_section_index].group_id;
        StringBuilder builder = new();
        foreach (var question in all_questions.Where(question => question.Text("group") == current_step && (selected_question_id == null || question.Text("id") == selected_question_id)))
        {
            var id = question.RequiredText("id");
            var answer = Services.Projects.Answer(id);
            if (string.IsNullOrWhiteSpace(answer)) continue;
            builder.AppendLine("문항 " + id + ": " + question.Text("title", question.Text("label")));
            builder.AppendLine(ProjectCurriculumPresentation.paragraphs_get(question["description"]));
            builder.AppendLine("내 답변:"); builder.AppendLine(answer); builder.AppendLine();
        }
        return builder.ToString();
    }

    void mentor_panel_open()
    {
        if (worksheet_preview_read_only) { Notice(T("권한 미리보기에서는 실제 AI를 사용하지 않아요.", "AI requests are disabled in access preview.")); return; }
        // Does nothing until the worksheet has loaded and has sections, or when no mentor was
        // built for a signed-out session.
        if (mentor_panel == null || !worksheet_loaded || sections.Count == 0) return;
        mentor_panel.step_change(sections[selected_section_index].group_id);
        mentor_panel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Returns true when there is nothing to save, when saving does not apply, or after a
    /// successful save. Returns false when another upload is running, a conflict is open, the
    /// server reports conflicts, or the upload is cancelled or fails. Callers use false to stay
    /// where they are.
    /// </summary>
    async Task<bool> pending_answers_upload()
    {
        // The timer is stopped first so it cannot fire again while this call runs.
        debounce_timer.Stop();
        // 직원 권한 미리보기에서는 학생 서버 답안을 저장하지 않는다.
        if (worksheet_preview_read_only || !worksheet_loaded || Services.Projects.Snapshot?.Flag("can_edit") != true) return true;
        // 저장·영수증 확인 중에는 소단원 화면을 바꾸지 않는다.
        if (upload_running) { upload_requested = true; save_status.Text = T("앞선 저장의 영수증을 기다리고 있어요.", "Waiting for the previous save receipt."); return false; }
        if (unresolved_conflicts.Count > 0) { save_status.Text = T("충돌한 답을 먼저 선택해 주세요.", "Resolve conflicting answers first."); return false; }
        if (!pending_edits && !upload_requested) return true;
        upload_running = true;
        save_changes_button.IsEnabled = false;
        try
        {
            JsonNode[] conflicts;
            do
            {
                // Cleared before each upload, so edits made during the await set it again. For
                // example, typing during the first upload causes a second pass, and the loop ends
                // once a pass finishes with no new edit.
                upload_requested = false;
                Services.Session.VerifyGeneration(account_generation);
                save_status.Text = T("변경한 답을 서버에 저장하고 있어요…", "Saving changed answers…");
                conflicts = await Services.Projects.UploadAsync(Cancellation);
                // pending_edits stays true, so the changes are kept and retried after the
                // conflicts are resolved.
                if (conflicts.Length > 0) { conflicts_render(conflicts); save_status.Text = T("같은 문항이 다른 기기에서 바뀌었어요. 어느 답을 유지할지 선택해 주세요.", "These answers changed on another device. Choose which answer to keep."); return false; }
            }
            // 마지막 영수증을 기다리는 동안 다시 바뀐 문항이라면 화면을 이동하기 전에 한 번 더 저장한다.
            while (upload_requested && !Cancellation.IsCancellationRequested);
            // The loop ended on cancellation with an edit still unsent; this is treated as a
            // cancel, so pending_edits stays set.
            if (upload_requested) throw new OperationCanceledException(Cancellation);
            pending_edits = false; save_status.Text = T("변경 사항을 서버에 저장했어요.", "Changes saved to the server."); return true;
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception exception) { save_status.Text = T("서버에 저장하지 못했어요. 기기 초안은 유지합니다. ", "Server save failed. Your local drafts are kept. ") + exception.Message; return false; }
        finally { upload_running = false; save_changes_button.IsEnabled = pending_edits && !worksheet_preview_read_only && unresolved_conflicts.Count == 0; }
    }

    /// <summary>
    /// Adds one card per conflicting question. A question already waiting on a choice is skipped,
    /// so a repeated upload does not duplicate its card.
    /// </summary>
    void conflicts_render(IEnumerable<JsonNode> conflicts)
    {
        if (worksheet_preview_read_only) return;
        foreach (var conflict in conflicts)
        {
            var question_id = conflict.RequiredText("question_id");
            if (!unresolved_conflicts.Add(question_id)) continue;
            var content = new StackPanel();
            content.Children.Add(ProductTheme.Text(question_id + T(" · 답변 충돌", " · Conflicting answers"), 20, true));
            content.Children.Add(ProductTheme.Text(T("이 기기의 답", "This device's answer"), 14, true));
            content.Children.Add(ProductTheme.Text(Services.Projects.Answer(question_id), 16));
            content.Children.Add(ProductTheme.Text(T("서버의 답", "Server answer"), 14, true));
            content.Children.Add(ProductTheme.Text(conflict.Text("content"), 16));
            // The card is created before its buttons so their handlers can remove it from
            // conflict_choices.
            var conflict_card = ProductTheme.Card(content);
            content.Children.Add(ProductTheme.Row(Action(T("내 답 유지", "Keep mine"), async () =>
            {
                // Keeping the local answer marks a new upload. The upload only runs after the last
                // conflict is resolved, because uploads are refused while any remain.
                Services.Projects.ResolveConflict(conflict, true);
                unresolved_conflicts.Remove(question_id); conflict_choices.Children.Remove(conflict_card);
                upload_requested = true;
                // 마지막 충돌을 해결하면 화면을 벗어나기 전에 같은 저장 경로로 확정 반영한다.
                if (unresolved_conflicts.Count == 0) await pending_answers_upload();
            }), Action(T("서버 답 사용", "Use server answer"), () =>
            {
                // Choosing the server answer does not request an upload. Only a box on screen is
                // refreshed; other sections read the answer again when they are rendered.
                Services.Projects.ResolveConflict(conflict, false);
                unresolved_conflicts.Remove(question_id); conflict_choices.Children.Remove(conflict_card);
                // 서버 답을 화면에 채우는 동안 고르기 전 초안이 다시 저장되지 않게 막는다.
                if (visible_answer_inputs.TryGetValue(question_id, out var input)) { suppress_answer_change = true; try { input.Text = Services.Projects.Answer(question_id); } finally { suppress_answer_change = false; } }
                navigation_render(); save_status.Text = T("서버 답을 표시했어요. 다른 기기 초안은 삭제하지 않습니다.", "Showing the server answer. Other local drafts are preserved.");
                return Task.CompletedTask;
            }, true)));
            conflict_choices.Children.Add(conflict_card);
        }
    }

    public override async Task<bool> prepare_for_application_update_async()
    {
        // Returns false while a mentor request or a page action is still running. Otherwise it
        // uploads pending answers and reports whether that succeeded; read-only pages skip the
        // upload.
        if (mentor_panel?.has_running_request == true) return false;
        if (!await wait_for_running_actions_to_finish_async()) return false;
        // 직원용 답안 미리보기는 학생 서버 답안 저장 경로를 쓰지 않는다.
        return worksheet_preview_read_only || await pending_answers_upload();
    }

    /// <summary>
    /// Stopping the timer first keeps a tick from starting an upload on a disposed page.
    /// </summary>
    public override void Dispose() { debounce_timer.Stop(); mentor_panel?.Dispose(); base.Dispose(); }

    /// <summary>
    /// source is a deep copy of the matched substep, or null when no substep lists the section's
    /// questions.
    /// </summary>
    sealed record WorksheetSection(string group_id, string source_section_id, JsonNode? source, List<JsonNode> questions);
}
