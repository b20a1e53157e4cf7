/*
 * Builds a modal classroom survey page that either shows aggregated results or lets a member rate
 * questions and leave written feedback, and it also serves as the manager's review-and-start
 * screen. The constructor picks a title and calls refresh once, and refresh loads the survey from
 * the survey service and branches on the results and manage_preview flags. The results view is
 * drawn by survey_results_render. The answer and review views are built inside refresh with local
 * helpers that share the ratings array, the comment boxes and the submit button. Everything is
 * appended to Body in display order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ObbeRex.Frontend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Backend.Common;

namespace ObbeRex.Frontend.Classroom;

public sealed class SurveyPage : ProductPage
{
    // refresh appends to Body and never clears it, so it runs once here rather than on Loaded.
    public SurveyPage(AppServices s, Guid classId, bool results, bool manage_preview) : base(s, results ? s.Preferences.Text("설문 결과", "Survey results") : manage_preview ? s.Preferences.Text("설문 확인·시작", "Review and start survey") : s.Preferences.Text("설문 참여", "Take survey"), "")
    {
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        refresh(s, results, manage_preview, classId);
    }

    /// <summary>
    /// Draws the results view as a summary card, then one card per question in server order, then
    /// the written comments, all appended to Body.
    /// </summary>
    void survey_results_render(JsonNode data)
    {
        StackPanel hero = new();
        hero.Children.Add(ProductTheme.Text(ServerJson.Text(data, "class_name"), 17, true));
        Border line = new() { Height = 1, Margin = new(0, 12, 0, 12) };
        line.SetResourceReference(Border.BackgroundProperty, "OutlineBrush");
        hero.Children.Add(line);
        Grid summary = new() { Margin = new(0, 4, 0, 14) };
        summary.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        summary.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        summary.Children.Add(ProductTheme.Text(T("설문 완료 인원", "Completed responses"), 17));
        // Later checks reuse this count, and when it is zero every average shows a dash, even if
        // the server sent one.
        int completed = ServerJson.Number(data, "completed_count");
        TextBlock total = ProductTheme.Text(completed.ToString("N0"), 17);
        total.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Grid.SetColumn(total, 1);
        summary.Children.Add(total);
        hero.Children.Add(summary);
        TextBlock notice = ProductTheme.Text(T("개별 회원의 답변은 표시하지 않아요. 가장 높은 응답 비율은 동률도 모두 굵게 표시해요.", "Individual members' answers are not shown. All tied highest percentages are bold."), 16);
        notice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        hero.Children.Add(notice);
        Body.Children.Add(ProductTheme.grouped_card_create(hero));

        JsonNode presentation = data["presentation"]!;
        string[] english_questions = ServerJson.Items(presentation, "questions_en").Select(item => item.GetValue<string>()).ToArray();
        JsonNode[] questions = ServerJson.Items(data, "questions").ToArray();
        // Maps each question index to its section title. If an index is listed under several
        // sections, the last section read overwrites the earlier ones.
        Dictionary<int, string> section_titles = new();
        foreach (JsonNode section in ServerJson.Items(presentation, "sections"))
            foreach (int index in ServerJson.Items(section, "question_indices").Select(item => item.GetValue<int>()))
                section_titles[index] = Services.Preferences.Language == "en" ? ServerJson.Text(section, "title_en", ServerJson.Text(section, "title")) : ServerJson.Text(section, "title");
        // A heading is added only when the title changes from the last heading. A question with no
        // section does not reset it. For example, with indices 0 and 1 in A, 2 unsectioned and 3
        // in A, the only heading is the one before 0.
        string current_section = "";
        for (int index = 0; index < questions.Length; index++)
        {
            JsonNode question = questions[index];
            string section_title = section_titles.GetValueOrDefault(index, "");
            if (section_title.Length > 0 && section_title != current_section)
            {
                TextBlock title = ProductTheme.Text(section_title, 17, true);
                title.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                title.Margin = new(20, 4, 20, 12);
                Body.Children.Add(title);
                current_section = section_title;
            }
            StackPanel item = new();
            // English question texts are used only when their count matches the question count,
            // which keeps indices aligned. Otherwise each question's own text is shown.
            string title_text = Services.Preferences.Language == "en" && english_questions.Length == questions.Length ? english_questions[index] : ServerJson.Text(question, "text");
            item.Children.Add(ProductTheme.Text($"{index + 1}. {title_text}", 17, true));
            // The average is parsed with the invariant culture, so "3.456" renders as "3.46 / 5".
            // An average that is missing or won't parse shows a dash.
            string average = double.TryParse(question["average"]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double raw_average) && completed > 0 ? $"{raw_average:0.00} / 5" : "—";
            Grid average_row = new() { Margin = new(0, 8, 0, 6) };
            average_row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
            average_row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            average_row.Children.Add(ProductTheme.Text(T("평균", "Average"), 17));
            TextBlock average_text = ProductTheme.Text(average, 17);
            average_text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            Grid.SetColumn(average_text, 1);
            average_row.Children.Add(average_text);
            item.Children.Add(average_row);
            JsonNode[] choices = ServerJson.Items(question, "distribution").ToArray();
            // DefaultIfEmpty keeps Max from throwing when a question has no distribution rows.
            int highest = choices.Select(choice => ServerJson.Number(choice, "count")).DefaultIfEmpty(0).Max();
            foreach (JsonNode choice in choices)
            {
                // Percentages that are missing or won't parse become 0, and parsed values are
                // clamped to the range 0 to 100.
                double percentage = double.TryParse(choice["percentage"]?.ToString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed_percentage) ? Math.Clamp(parsed_percentage, 0, 100) : 0;
                // Every row whose count equals the maximum is bold, so counts 4, 4 and 2 bold both
                // 4s. When every count is zero, nothing is bold.
                bool is_highest = highest > 0 && ServerJson.Number(choice, "count") == highest;
                Grid row = new() { Margin = new(0, 3, 0, 3) };
                row.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
                row.Children.Add(ProductTheme.Text(ServerJson.Number(choice, "rating").ToString(), 17));
                TextBlock value = ProductTheme.Text($"{percentage:0.0}% ({ServerJson.Number(choice, "count")})", 17, is_highest);
                Grid.SetColumn(value, 1);
                row.Children.Add(value);
                item.Children.Add(row);
            }
            Body.Children.Add(ProductTheme.grouped_card_create(item));
        }

        Body.Children.Add(ProductTheme.Text(T("주관식 의견", "Written feedback"), 23, true));
        JsonNode[] comments = ServerJson.Items(data, "comments").ToArray();
        if (comments.Length == 0)
            Body.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(T("작성된 의견이 없어요.", "No written feedback."), 16)));
        // Each comment is read as a plain JSON string and shown in its own card, without author
        // details.
        foreach (JsonNode comment in comments)
            Body.Children.Add(ProductTheme.grouped_card_create(ProductTheme.Text(comment.GetValue<string>(), 16)));
    }

    /// <summary>
    /// Runs the whole load-and-build sequence inside Run with the page's Cancellation token, and
    /// branches to the results, answer or review view.
    /// </summary>
    public async void refresh(AppServices s, bool results, bool manage_preview, Guid classId) =>
        await Run(async () =>
        {
            // In an access preview, nothing is drawn if own data can't be viewed. Nothing is drawn
            // for the results or review views while the preview is active either.
            if (!s.AccessPreview.can_view_own_data || (s.AccessPreview.is_active && (results || manage_preview)))
                return;
            JsonNode? data = await s.Surveys.ReadAsync(classId, results, Cancellation);
            if (results)
            {
                survey_results_render(data!);
                return;
            }
            // Testers can see the form but can't rate, submit or start a survey.
            bool is_tester = s.AccessPreview.visible_account?.IsTester == true;
            StackPanel hero = new(); hero.Children.Add(ProductTheme.Text(ServerJson.Text(data!, "class_name", ServerJson.Text(data!, "title")), 17, true)); Border line = new() { Height = 1, Margin = new(0, 12, 0, 14) }; line.SetResourceReference(Border.BackgroundProperty, "OutlineBrush"); hero.Children.Add(line);
            TextBlock notice = ProductTheme.Text(T("익명 설문이에요. 저희 서비스의 발전을 위해서 꼭 참여해 주세요. 이 수업에서는 한 번만 제출할 수 있어요.", "Responses are anonymous and are not linked to your identity. You may submit once for this class."), 16);
            notice.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
            hero.Children.Add(notice); Body.Children.Add(ProductTheme.grouped_card_create(hero));

            // After a submission the answer view stops at the notice, but the manager review view
            // still renders.
            if (ServerJson.Flag(data!, "submitted") && !manage_preview)
            {
                Notice(T("이 수업의 설문을 이미 제출했어요. 감사합니다.", "You have already submitted this class survey. Thank you."));
                return;
            }
            // Outside review mode, the form is shown only when the state is "active" or "open".
            if (!manage_preview && ServerJson.Text(data!, "state") is not ("active" or "open"))
            {
                Notice(T("아직 설문이 시작되지 않았어요.", "No survey is currently open."));
                return;
            }
            JsonNode presentation = data!["presentation"]!;
            // Questions may come as bare strings or as objects with a "text" field. Both forms
            // reduce to plain text here.
            string[] questions = ServerJson.Items(data!, "questions").Select(question => question is JsonValue value ? value.GetValue<string>() : ServerJson.Text(question, "text")).ToArray();
            string[] english_questions = ServerJson.Items(presentation, "questions_en").Select(question => question.GetValue<string>()).ToArray();
            if (questions.Length == 0)
            {
                Notice(T("표시할 설문 문항을 확인하지 못했어요.", "No survey questions could be verified."));
                return;
            }

            // A zero entry means the question is unanswered. Submitting needs every entry to be
            // between 1 and 5.
            int[] selected_ratings = new int[questions.Length];
            // Keeps each section's title and comment box in section order, so the combined text
            // and the submitted pairs follow the page order.
            List<KeyValuePair<string, TextBox>> section_comments = new();
            HashSet<int> rendered_questions = new();
            Button? submit_button = null;
            TextBox? final_comment = null;
            TextBlock written_count = ProductTheme.Text("", 12);

            // Recomputes the combined feedback length and the submit state. Non-empty section
            // comments become "[title]\ntrimmed text", the trimmed final comment is added, and
            // parts are joined with blank lines. For example, "[Pace]\nok" plus "thanks" counts 9
            // + 2 + 6 = 17 characters.
            void update_submit()
            {
                List<string> comments = section_comments.Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Text)).Select(pair => $"[{pair.Key}]\n{pair.Value.Text.Trim()}").ToList();
                if (!string.IsNullOrWhiteSpace(final_comment?.Text))
                    comments.Add(final_comment.Text.Trim());
                int textLength = string.Join("\n\n", comments).Length;
                written_count.Text = $"{T("주관식 의견 전체 ", "Written feedback: ")}{textLength:N0} / 3,000{T("자", " characters")}";
                // Text boxes can call this before the submit button exists, so it checks for null.
                // Until then only the character count updates.
                if (submit_button != null)
                    submit_button.IsEnabled = !s.AccessPreview.is_active && !is_tester && selected_ratings.All(rating => rating is >= 1 and <= 5) && textLength <= 3000;
            }
            // Adds one question card to the destination panel. Review mode shows only the text and
            // the scale legend, with no rating buttons.
            void add_rating_question(Panel destination, int index)
            {
                StackPanel container = new();
                string question = s.Preferences.Language == "en" && english_questions.Length == questions.Length ? english_questions[index] : questions[index];
                container.Children.Add(ProductTheme.Text($"{index + 1}. {question}", 17, true));
                TextBlock scale = ProductTheme.Text(T("1 전혀 그렇지 않다 · 2 그렇지 않다 · 3 보통이다 · 4 그렇다 · 5 매우 그렇다", "1 Strongly disagree · 2 Disagree · 3 Neutral · 4 Agree · 5 Strongly agree"), 16);
                scale.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                scale.Margin = new(0, 8, 0, 12);
                container.Children.Add(scale);
                if (!manage_preview)
                {
                    UniformGrid ratings = new() { Columns = 5 };
                    List<Button> rating_buttons = new();
                    foreach (int mark in Enumerable.Range(1, 5))
                    {
                        Button button = Action(mark.ToString(), () =>
                        {
                            // Records the chosen mark, then recolours all five buttons of this
                            // question by comparing each button's Tag with the mark, so exactly
                            // one appears selected.
                            selected_ratings[index] = mark;
                            foreach (Button candidate in rating_buttons)
                            {
                                bool selected = (string)candidate.Tag == mark.ToString();
                                candidate.Background = selected ? Brushes.Black : (Brush)Application.Current.Resources["SegmentBrush"];
                                candidate.Foreground = selected ? Brushes.White : (Brush)Application.Current.Resources["TextBrush"];
                            }
                            update_submit();
                            return Task.CompletedTask;
                        }, true);
                        button.Style = (Style)Application.Current.Resources["RatingButtonStyle"];
                        button.Tag = mark.ToString();
                        // The name combines the question index and the mark, so each button's name
                        // differs across the form.
                        button.Name = $"survey_rating_{index}_{mark}";
                        // Only the last button drops its right margin, so the five columns end
                        // flush with the card edge.
                        button.Margin = new(0, 4, mark == 5 ? 0 : 8, 4);
                        button.MinHeight = 48;
                        button.FontSize = 20;
                        button.IsEnabled = !is_tester && !s.AccessPreview.is_active;
                        rating_buttons.Add(button);
                        ratings.Children.Add(button);
                    }
                    container.Children.Add(ratings);
                }
                destination.Children.Add(ProductTheme.grouped_card_create(container));
            }

            // The section heading is drawn even when none of the section's indices are valid.
            // Out-of-range indices are skipped.
            foreach (JsonNode section in ServerJson.Items(presentation, "sections"))
            {
                string title = s.Preferences.Language == "en" ? ServerJson.Text(section, "title_en", ServerJson.Text(section, "title")) : ServerJson.Text(section, "title");
                TextBlock title_text = ProductTheme.Text(title, 17, true);
                title_text.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
                title_text.Margin = new(20, 4, 20, 12);
                Body.Children.Add(title_text);
                foreach (int index in ServerJson.Items(section, "question_indices").Select(item => item.GetValue<int>()))
                    if (index >= 0 && index < questions.Length && rendered_questions.Add(index))
                        add_rating_question(Body, index);
                string comment_prompt = s.Preferences.Language == "en" ? ServerJson.Text(section, "comment_prompt_en", ServerJson.Text(section, "comment_prompt")) : ServerJson.Text(section, "comment_prompt");
                // A section gets a comment box only when it has a prompt and the page is not in
                // review mode.
                if (comment_prompt.Length > 0 && !manage_preview)
                {
                    StackPanel section_comment_panel = new();
                    TextBox comment = Field(section_comment_panel, $"{comment_prompt}{T(" · 선택", " · optional")}", "");
                    // MaxLength limits each box alone, but update_submit and the submit action
                    // also enforce 3,000 characters across all boxes combined.
                    comment.MaxLength = 3000;
                    section_comment_panel.Children.Add(ProductTheme.Text(T("비워 두면 수집하지 않아요. 이름·연락처 같은 개인정보는 적지 말아 주세요.", "Empty responses are not collected. Do not include your name or contact information."), 12));
                    section_comments.Add(KeyValuePair.Create(title, comment));
                    comment.TextChanged += (_, _) => update_submit();
                    Body.Children.Add(ProductTheme.grouped_card_create(section_comment_panel));
                }
            }
            // Questions that no section listed are appended after all sections, in index order.
            for (int index = 0; index < questions.Length; index++)
                if (rendered_questions.Add(index))
                    add_rating_question(Body, index);
            if (manage_preview)
            {
                Body.Children.Add(ProductTheme.Text(T("모든 수업에 같은 공통 문항을 사용해요. 시작 후에는 수업별로 문항을 바꾸거나 다시 시작할 수 없어요.", "All classes use the same shared questions. They cannot be changed or restarted after the survey starts."), 14));
                // The start button appears only for a manager outside preview who is not a tester,
                // and only while the state is not active, open or closed.
                if (ServerJson.Flag(data!, "can_manage") && !s.AccessPreview.is_active && !is_tester && ServerJson.Text(data!, "state") is not ("active" or "open" or "closed"))
                {
                    Body.Children.Add(Action(T("공통 문항으로 설문 시작", "Start with shared questions"), async () =>
                    {
                        if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 설문을 시작하지 않아요.", "Survey start is disabled in preview."));
                        // Cancelling the confirmation returns without calling the server.
                        if (!Confirm(T("공통 문항으로 설문을 시작할까요? 시작 후 수정하거나 재시작할 수 없어요.", "Start with the shared questions? They cannot be changed or restarted afterwards."))) return;
                        await s.Surveys.StartAsync(classId, Cancellation);
                        Notice(T("설문이 시작됐어요.", "Survey started."));
                    }));
                }
                else Notice(T("현재 설문 상태를 확인해 주세요. 시작된 설문은 다시 시작할 수 없어요.", "Check the survey state. An existing survey cannot be restarted."));
                // Review mode ends here, so it never gets a final comment box or a submit button.
                return;
            }
            // In English, the final prompt comes from the presentation node and falls back to the
            // survey's own prompt. If the prompt is empty, a generic prompt is shown instead.
            string final_prompt = s.Preferences.Language == "en" ? ServerJson.Text(presentation, "comment_prompt_en", ServerJson.Text(data!, "comment_prompt")) : ServerJson.Text(data!, "comment_prompt");
            final_comment = Field(Body, $"{(final_prompt.Length > 0 ? final_prompt : T("더 나누고 싶은 의견", "Anything else you would like to share"))}{T(" · 선택", " · optional")}", "");
            final_comment.MaxLength = 3000;
            final_comment.TextChanged += (_, _) => update_submit();
            Body.Children.Add(ProductTheme.Text(T("선택 항목이에요. 개인정보는 적지 말아 주세요. 전체 의견은 제목을 포함해 3,000자 이내예요.", "Optional. Do not include personal information. All written feedback, including section titles, must fit within 3,000 characters."), 12));
            Body.Children.Add(written_count);
            submit_button = Action(T("제출", "Submit"), async () =>
            {
                if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 설문을 제출하지 않아요.", "Survey submission is disabled in preview."));
                List<string> comments = section_comments.Where(pair => !string.IsNullOrWhiteSpace(pair.Value.Text)).Select(pair => $"[{pair.Key}]\n{pair.Value.Text.Trim()}").ToList();
                if (!string.IsNullOrWhiteSpace(final_comment!.Text))
                    comments.Add(final_comment.Text.Trim());
                // Rebuilds the same combined text as update_submit and rejects it if it is over
                // 3,000 characters. This check runs even if the button state was stale.
                if (string.Join("\n\n", comments).Length > 3000)
                    throw new ArgumentException(T("주관식 의견 전체를 3,000자 이내로 적어 주세요.", "Keep all written feedback within 3,000 characters."));
                // Sends the raw section texts, including empty ones, and the untrimmed final text.
                // Trimming and titles apply only to the length check. The modal closes only after
                // the call completes.
                await s.Surveys.SubmitAsync(classId, questions.Length, selected_ratings, section_comments.Select(pair => KeyValuePair.Create(pair.Key, pair.Value.Text)), final_comment.Text, Cancellation);
                s.close_modal(this);
            });
            Body.Children.Add(submit_button);
            // The first call sets the initial character count. It also disables submit, because
            // every rating still starts at zero.
            update_submit();
        });
}
