/*
 * Builds a form for creating a class from a name, an institution, and a start and end date, each
 * with a 24-hour HH:mm time. On success it submits these to the class service, closes this modal
 * and opens the classroom page. In member access preview the form becomes a notice and a disabled
 * button. Otherwise, an account that cannot create classes, or a tester account, makes the
 * constructor throw. One request id is sent with each submission and is regenerated whenever any
 * field changes, so repeated clicks on an unchanged form send the same id.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Backend.Account.Login;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Classroom;

public sealed class CreateClassPage : ProductPage
{
    public CreateClassPage(AppServices s) : base(s, s.Preferences.Text("새 수업", "New class"), "")
    {
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        Body.MaxWidth = 1560;
        // Returning here leaves the page with no inputs, no handlers and no way to submit.
        if (s.AccessPreview.is_active)
        {
            Notice(T("회원 권한 미리보기에서는 수업을 만들지 않아요. 모든 권한으로 돌아가 주세요.", "Class creation is disabled in member access preview. Return to All access."));
            Body.Children.Add(new Button { Content = T("수업 만들기", "Create class"), IsEnabled = false });
            return;
        }
        ObbeRex.Backend.Account.Login.Account? account = s.AccessPreview.visible_account;
        // A null account and a null CanCreateClasses both fail the `!= true` test. A tester is
        // rejected even when it can create classes.
        if (account?.CanCreateClasses != true || account.IsTester) throw new UnauthorizedAccessException();
        TextBlock section = ProductTheme.Text(T("수업 정보", "Class details"), 17, true);
        section.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        section.Margin = new Thickness(20, 12, 20, 12);
        Body.Children.Add(section);

        StackPanel form = new();
        TextBox name_input = ProductTheme.Input(T("수업 이름", "Class name"), "", false);
        form.Children.Add(name_input);
        TextBox institution_input = ProductTheme.Input(T("기관명", "Institution"), "", false);
        form.Children.Add(institution_input);
        // Only the two text fields get the underline border and card background. The time boxes
        // keep the default input look.
        foreach (TextBox input in new[] { name_input, institution_input })
        {
            input.BorderThickness = new Thickness(0, 0, 0, 1);
            input.SetResourceReference(BackgroundProperty, "GroupedCardBrush");
            input.Margin = new Thickness(0, 0, 0, 12);
            input.MinHeight = 48;
        }
        DatePicker start_date = new() { SelectedDate = DateTime.Today, Width = 150, MinWidth = 140, MinHeight = 44, FontSize = 16, Margin = new Thickness(0, 4, 8, 12) };
        TextBox start_time = ProductTheme.Input("09:00", "09:00", false);
        start_time.Width = 90;
        start_time.MinWidth = 80;
        start_time.Margin = new Thickness(0, 4, 0, 12);
        DatePicker end_date = new() { SelectedDate = DateTime.Today, Width = 150, MinWidth = 140, MinHeight = 44, FontSize = 16, Margin = new Thickness(0, 4, 8, 12) };
        TextBox end_time = ProductTheme.Input("12:00", "12:00", false);
        end_time.Width = 90;
        end_time.MinWidth = 80;
        end_time.Margin = new Thickness(0, 4, 0, 12);
        // Each tuple builds one labelled row, so the start and end rows share the same layout and
        // resize behaviour.
        foreach ((string label, DatePicker date, TextBox time) in new[]
        {
            (T("시작 날짜와 시간", "Start date and time"), start_date, start_time),
            (T("종료 날짜와 시간", "End date and time"), end_date, end_time)
        })
        {
            Grid schedule_row = new() { Margin = new Thickness(0, 8, 0, 4) };
            schedule_row.ColumnDefinitions.Add(new());
            schedule_row.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
            schedule_row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            schedule_row.RowDefinitions.Add(new() { Height = GridLength.Auto });
            TextBlock schedule_label = ProductTheme.Text(label, 16, false);
            schedule_label.VerticalAlignment = VerticalAlignment.Center;
            schedule_row.Children.Add(schedule_label);
            WrapPanel schedule_inputs = ProductTheme.Row(new UIElement[] { date, time });
            Grid.SetColumn(schedule_inputs, 1);
            schedule_row.Children.Add(schedule_inputs);
            form.Children.Add(schedule_row);
            // Under 750 pixels wide, the date and time move to a second row spanning both columns,
            // below the label. For example, at 700 pixels they sit at row 1, column 0, span 2. At
            // 800 pixels they return beside the label at row 0, column 1.
            schedule_row.SizeChanged += (_, _) =>
            {
                bool stacked = schedule_row.ActualWidth < 750;
                Grid.SetRow(schedule_inputs, stacked ? 1 : 0);
                Grid.SetColumn(schedule_inputs, stacked ? 0 : 1);
                Grid.SetColumnSpan(schedule_inputs, stacked ? 2 : 1);
            };
        }
        Body.Children.Add(ProductTheme.grouped_card_create(form));
        TextBlock schedule_note = ProductTheme.Text(T("예정 종료 시간에 자동으로 마감되지 않아요. 승인된 전원이 설문을 마친 뒤 담당자가 마감해 주세요. 수업 코드는 30일 동안 유효해요.", "The scheduled end does not close the class. After every approved student submits the survey, use Close class. The access code is valid for 30 days."), 16, false);
        schedule_note.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush");
        Body.Children.Add(ProductTheme.grouped_card_create(schedule_note));

        // The lambdas below capture this local, so the click handler always reads the id produced
        // by the latest edit.
        Guid request_id = Guid.NewGuid();
        name_input.TextChanged += (_, _) => request_id = Guid.NewGuid();
        institution_input.TextChanged += (_, _) => request_id = Guid.NewGuid();
        start_time.TextChanged += (_, _) => request_id = Guid.NewGuid();
        end_time.TextChanged += (_, _) => request_id = Guid.NewGuid();
        start_date.SelectedDateChanged += (_, _) => request_id = Guid.NewGuid();
        end_date.SelectedDateChanged += (_, _) => request_id = Guid.NewGuid();
        Button create_class_button = Action(T("수업 만들기", "Create class"), async () =>
        {
            // Preview state is read again at click time rather than relying on the constructor's
            // check.
            if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 수업을 만들지 않아요.", "Class creation is disabled in preview."));
            // A cleared date picker or a time not in exact HH:mm form stops the submission before
            // any date arithmetic.
            if (start_date.SelectedDate is not DateTime start_day || end_date.SelectedDate is not DateTime end_day ||
                !TimeOnly.TryParseExact(start_time.Text, "HH:mm", out var parsed_start) || !TimeOnly.TryParseExact(end_time.Text, "HH:mm", out var parsed_end))
                throw new ArgumentException(T("시작과 종료 날짜·시간을 확인해 주세요.", "Check the start and end dates and times."));
            // Each end takes the local UTC offset of its own date and time, so a range that crosses a
            // daylight-saving change keeps the wall-clock times typed, e.g. 09:00 stays 09:00 on
            // either side of the shift.
            DateTime start_local = start_day.Date + parsed_start.ToTimeSpan(), end_local = end_day.Date + parsed_end.ToTimeSpan();
            DateTimeOffset starts_at = new(start_local, TimeZoneInfo.Local.GetUtcOffset(start_local));
            DateTimeOffset ends_at = new(end_local, TimeZoneInfo.Local.GetUtcOffset(end_local));
            // The check compares instants, so an end equal to the start is also rejected. It also
            // catches an end date earlier than the start date when the times look valid.
            if (ends_at <= starts_at) throw new ArgumentException(T("종료는 시작보다 뒤여야 해요.", "The end must be after the start."));
            // If this call throws, the steps below are skipped and the modal stays open with its
            // current request id.
            await s.Classes.CreateAsync(name_input.Text, institution_input.Text, starts_at, ends_at, request_id, Cancellation);
            // The modal is closed before navigating, so the classroom page opens without this form
            // on top.
            s.close_modal(this);
            s.Navigate(new ClassroomPage(s));
        }, false);
        create_class_button.HorizontalAlignment = HorizontalAlignment.Left;
        create_class_button.Margin = new Thickness(20, 24, 0, 0);
        // The button starts disabled because both fields are empty. Only edits to the name or
        // institution re-enable it; the dates and times are checked only when it is clicked.
        create_class_button.IsEnabled = false;
        name_input.TextChanged += (_, _) => create_class_button.IsEnabled = !string.IsNullOrWhiteSpace(name_input.Text) && !string.IsNullOrWhiteSpace(institution_input.Text);
        institution_input.TextChanged += (_, _) => create_class_button.IsEnabled = !string.IsNullOrWhiteSpace(name_input.Text) && !string.IsNullOrWhiteSpace(institution_input.Text);
        Body.Children.Add(create_class_button);
    }
}
