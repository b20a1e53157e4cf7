/*
 * Builds the administration screens for granting dated access and applying member restrictions, a
 * withdrawal screen that only shows an explanatory card, and display helpers that turn server JSON
 * into localized labels and metric points. Each page first checks the preview permission; if
 * operations are not allowed it shows a notice and a disabled button and stops building. Otherwise
 * it requires an administrator session and builds its form. The form pages keep a request id that
 * is replaced whenever any input changes and is sent with the submit call, so repeated clicks with
 * unchanged input reuse one id. Submit handlers validate, ask for confirmation, recheck the
 * permission and then await the administration service.
 */
using System.Globalization;
using System.IO;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
using static ObbeRex.Frontend.Common.ProductTheme;

namespace ObbeRex.Frontend.Administration;
public sealed class MembershipGrantPage : ProductPage
{
    /// <summary>
    /// The member id identifies who receives the grant and is sent with the request, while the
    /// email is only shown as the card heading.
    /// </summary>
    public MembershipGrantPage(AppServices s, Guid member, string email) : base(s, s.Preferences.Text("기간 지정 이용권 지급", "Grant dated access"), "")
    {
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        Body.MaxWidth = 1560;
        // Returning here skips the administrator requirement and the whole form, leaving only the
        // notice and a disabled button.
        if (!s.AccessPreview.can_manage_operations) { Notice(T("현재 권한으로 운영 변경을 할 수 없어요. 미리보기라면 모든 권한으로 돌아가 주세요.", "Operational changes are unavailable. Return to All access if previewing.")); Body.Children.Add(new Button { Content = T("운영 변경", "Operational change"), IsEnabled = false }); return; }
        s.Session.RequireAdministrator();
        var warning = new StackPanel(); warning.Children.Add(Text(email, 17, true)); warning.Children.Add(Text(T("월간·연간 이용권과 같은 Academy 기능을 정해진 기간 동안 무상으로 제공해요. 결제와 매출은 기록되지 않아요.", "Grant the same Academy features as monthly/annual passes for a fixed period, at no charge. No payment or revenue is recorded."), 16));
        Body.Children.Add(grouped_card_create(warning));
        var period = Text(T("이용 기간", "Access period"), 17, true); period.SetResourceReference(TextBlock.ForegroundProperty, "SecondaryTextBrush"); period.Margin = new Thickness(20, 8, 20, 12); Body.Children.Add(period);
        var form = new StackPanel(); form.Children.Add(Text(T("시작일", "Start date"), 14, true));
        var from = new DatePicker { SelectedDate = DateTime.Today, MinWidth = 200 }; form.Children.Add(from);
        form.Children.Add(Text(T("종료일 · 해당 일 00:00", "End date · 00:00 on that day"), 14, true));
        // The end date defaults to seven days after today, and the label marks it as 00:00 on that
        // day, so the access period stops at the start of that day.
        var to = new DatePicker { SelectedDate = DateTime.Today.AddDays(7), MinWidth = 200 }; form.Children.Add(to);
        var quick = new WrapPanel { Margin = new Thickness(0, 16, 0, 12) };
        // Each quick button sets the end to the start plus that many days: a start of day X with
        // the 30 button gives an end of X plus 30. If no start date is picked, the end date is
        // left unchanged.
        foreach (var day_count in new[] { 7, 30, 365 }) quick.Children.Add(Action(day_count + T("일", " days"), () => { if (from.SelectedDate is { } value) to.SelectedDate = value.AddDays(day_count); return Task.CompletedTask; }, true));
        form.Children.Add(quick);
        var reason = Field(form, T("지급 사유 · 필수", "Reason · required"), T("관리 기록에 남길 사유", "Reason for the audit record"), "", false); var request_id = Guid.NewGuid();
        // A new id on every date or reason change makes an edited request distinct from earlier
        // ones. An unchanged form keeps its id across retries.
        from.SelectedDateChanged += (_, _) => request_id = Guid.NewGuid(); to.SelectedDateChanged += (_, _) => request_id = Guid.NewGuid(); reason.TextChanged += (_, _) => request_id = Guid.NewGuid();
        form.Children.Add(Text(T("기존 구매와 별개의 무상 지급이에요. 날짜와 사유를 확인해 주세요.", "This is a free grant separate from purchases. Check the dates and reason."), 13));
        var grant_access_button = Action(T("이용권 지급", "Grant access"), async () => {
            // The end must be strictly after the start, so equal start and end dates are rejected,
            // as is a blank or whitespace-only reason. Invalid input is reported by throwing
            // rather than by returning.
            if (from.SelectedDate is not { } starts_date || to.SelectedDate is not { } ends_date || ends_date <= starts_date || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException(T("시작·종료일과 필수 사유를 확인해 주세요.", "Check the dates and required reason."));
            if (!Confirm(T("이 기간의 이용권을 지급할까요?", "Grant access for this period?"))) return;
            // The permission is checked again at submit time, so a page built while operations
            // were allowed still refuses if the preview permission has since been turned off.
            if (!s.AccessPreview.can_manage_operations) throw new UnauthorizedAccessException();
            // DatePicker dates carry no time zone, so each date becomes local midnight with the
            // machine's current offset.
            await s.Administration.GrantMembershipAsync(member, new DateTimeOffset(starts_date), new DateTimeOffset(ends_date), reason.Text, request_id, Cancellation); Notice(T("지급했어요. 목록에서 다시 확인할 수 있어요.", "Access granted. Refresh the list to confirm."));
        }, false);
        // The reason starts empty, so the button begins disabled and is enabled only while the
        // reason contains non-whitespace text.
        grant_access_button.HorizontalAlignment = HorizontalAlignment.Left; grant_access_button.IsEnabled = false;
        reason.TextChanged += (_, _) => grant_access_button.IsEnabled = !string.IsNullOrWhiteSpace(reason.Text);
        form.Children.Add(grant_access_button);
        Body.Children.Add(grouped_card_create(form));
    }
}
public sealed class MemberRestrictionsPage : ProductPage
{
    /// <summary>
    /// Any initial kind other than "access-restrictions" preselects the community writing
    /// restriction.
    /// </summary>
    public MemberRestrictionsPage(AppServices s, JsonNode member, string initial_kind = "restrictions") : base(s, s.Preferences.Text("이용 제한 관리", "Manage restrictions"), "")
    {
        if (!s.AccessPreview.can_manage_operations) { Notice(T("현재 권한으로 운영 변경을 할 수 없어요. 미리보기라면 모든 권한으로 돌아가 주세요.", "Operational changes are unavailable. Return to All access if previewing.")); Body.Children.Add(new Button { Content = T("운영 변경", "Operational change"), IsEnabled = false }); return; }
        s.Session.RequireAdministrator();
        // Administrators and the signed-in account are refused by comparing the member's role and
        // id text, and the refusal is thrown from the constructor before any controls are built.
        if (ServerJson.Text(member, "role", "") == "admin" || ServerJson.Text(member, "id", "") == s.Session.Account.AccountId) throw new UnauthorizedAccessException(T("관리자와 본인에게 제한을 적용할 수 없어요.", "Restrictions cannot be applied to administrators or yourself."));
        SetResourceReference(BackgroundProperty, "GroupedPageBrush");
        var form = new StackPanel(); form.Children.Add(Text(ServerJson.Text(member, "email", ""), 19, true));
        var kind = Select(new[] { KeyValuePair.Create("restrictions", T("커뮤니티 작성 제한", "Community writing restriction")), KeyValuePair.Create("access-restrictions", T("앱 이용 제한", "App access restriction")) }, initial_kind == "access-restrictions" ? "access-restrictions" : "restrictions"); form.Children.Add(kind);
        // The duration field is free text with a default of "7", so it is only checked when the
        // form is submitted.
        var days = Field(form, T("기간 · 1~365일", "Duration · 1–365 days"), "7", "7", false); var reason = Field(form, T("사유 · 필수", "Reason · required"), "", "", true);
        // Changing the days, the reason or the restriction kind replaces the request id, just as
        // on the grant page.
        var request_id = Guid.NewGuid(); days.TextChanged += (_, _) => request_id = Guid.NewGuid(); reason.TextChanged += (_, _) => request_id = Guid.NewGuid(); kind.SelectionChanged += (_, _) => request_id = Guid.NewGuid();
        form.Children.Add(Text(T("현재 연결은 기간 제한 적용만 지원해요. 무기한 설정·해제는 연결 준비 중이에요.", "The current connection supports fixed-duration restrictions. Indefinite restrictions and removal are being prepared."), 13));
        form.Children.Add(Action(T("제한 적용", "Apply restriction"), async () => {
            // Only whole numbers from 1 to 365 inclusive pass: "0", "366" and "7.5" are all
            // rejected, and so is a blank reason.
            if (!int.TryParse(days.Text, out var days_value) || days_value is < 1 or > 365 || string.IsNullOrWhiteSpace(reason.Text)) throw new ArgumentException(T("1~365일과 필수 사유를 입력해 주세요.", "Enter 1–365 days and a required reason."));
            if (!Confirm(T("이 제한을 적용할까요?", "Apply this restriction?"))) return;
            if (!s.AccessPreview.can_manage_operations) throw new UnauthorizedAccessException();
            // The member id must parse as a Guid, and the key of the selected restriction kind is
            // sent along with the duration in days.
            await s.Administration.RestrictMemberAsync(Guid.Parse(ServerJson.RequiredText(member, "id")), Selected(kind), days_value, reason.Text, request_id, Cancellation); Notice(T("제한을 적용했어요. 목록에서 확인해 주세요.", "Restriction applied. Refresh the list to confirm."));
        }, false)); Body.Children.Add(grouped_card_create(form));
    }
}
public sealed class WithdrawalOperationsPage : ProductPage
{
    public WithdrawalOperationsPage(AppServices s) : base(s, s.Preferences.Text("탈퇴 처리", "Withdrawal processing"), "")
    {
        if (!s.AccessPreview.can_manage_operations) { Notice(T("현재 권한으로 운영 변경을 할 수 없어요. 미리보기라면 모든 권한으로 돌아가 주세요.", "Operational changes are unavailable. Return to All access if previewing.")); Body.Children.Add(new Button { Content = T("운영 변경", "Operational change"), IsEnabled = false }); return; }
        // Only an informational card is shown here, and no action is offered.
        s.Session.RequireAdministrator(); Body.Children.Add(grouped_card_create(Text(T("탈퇴 처리 조회 연결을 준비하고 있어요. 여기에서는 회원을 삭제하거나 탈퇴를 대신 실행하지 않아요.", "Withdrawal status lookup is being prepared. This screen does not delete members or submit withdrawals for them."), 17)));
    }
}
internal static class AdministrationDisplay
{
    /// <summary>
    /// Parsing uses the invariant culture, but the output uses the current culture's N0 format, so
    /// 1234.6 becomes "1,235" under en-US. Missing, unparsable or infinite values show an em dash.
    /// </summary>
    public static string number_text_get(JsonNode? value) => double.TryParse(value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number) ? number.ToString("N0") : "—";
    public static IReadOnlyList<OperationsMetricPoint> metric_points_read(IEnumerable<JsonNode> records)
    {
        var points = new List<OperationsMetricPoint>();
        foreach (var record in records)
        {
            // A missing, non-finite or negative value rejects the whole list with
            // InvalidDataException. In contrast, total and verified are optional and become null
            // when they are absent or invalid.
            if (!double.TryParse(record["value"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value) || value < 0) throw new InvalidDataException("Invalid statistics value.");
            double? total = double.TryParse(record["total"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var total_value) && double.IsFinite(total_value) && total_value >= 0 ? total_value : null;
            double? verified = double.TryParse(record["verified"]?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var verified_value) && double.IsFinite(verified_value) && verified_value >= 0 ? verified_value : null;
            points.Add(new(ServerJson.Text(record, "key", ""), ServerJson.Text(record, "label", ""), value, total, verified));
        }
        return points;
    }
    /// <summary>
    /// Only "all" differs by language. Other known keys share one label in both languages, and
    /// unknown keys return the caller's fallback.
    /// </summary>
    public static string platform_label_get(string key, string fallback, string language) => key switch { "all" when language == "en" => "All platforms", "all" => "모든 플랫폼", "ios" => "iOS", "windows" => "Windows", "portal" => "Portal", "android" => "Android", _ => fallback };
    /// <summary>
    /// In these helpers any language other than "en" yields Korean. Operators and teachers share a
    /// label, and unknown roles fall back to the generic member label.
    /// </summary>
    public static string role_label_get(string role, string language) => role switch { "admin" when language == "en" => "Administrator", "admin" => "관리자", "tester" when language == "en" => "Review account", "tester" => "심사용 계정", "operator" or "teacher" when language == "en" => "Operator / teacher", "operator" or "teacher" => "운영자·교사", "mentor" when language == "en" => "Mentor", "mentor" => "멘토", "student" when language == "en" => "Member", "student" => "일반 회원", _ when language == "en" => "Member", _ => "회원" };
    /// <summary>
    /// Both "approved" and "active" show as approved. Any other status shows as not provided.
    /// </summary>
    public static string status_label_get(string status, string language) => status switch { "pending" when language == "en" => "Pending approval", "pending" => "승인 대기", "approved" or "active" when language == "en" => "Approved", "approved" or "active" => "승인됨", "withdrawn" when language == "en" => "Withdrawn", "withdrawn" => "탈퇴", _ when language == "en" => "Status not provided", _ => "상태 정보 없음" };
    public static string plan_label_get(string plan, string language) => plan switch { "annual" when language == "en" => "Annual access", "annual" => "연간 이용권", "basic" when language == "en" => "Basic access", "basic" => "Basic 이용권", "plus" when language == "en" => "Existing Plus access", "plus" => "기존 Plus 이용권", "free" when language == "en" => "Free", "free" => "무료", _ when language == "en" => "Plan not provided", _ => "이용권 정보 없음" };
    /// <summary>
    /// The string is parsed with the current culture and shown in local time, as month-name format
    /// for English and dotted year.month.day for Korean. Unparsable input shows as not provided.
    /// </summary>
    public static string date_text_get(string date, string language) => DateTimeOffset.TryParse(date, out var value) ? value.ToLocalTime().ToString(language == "en" ? "MMM d, yyyy HH:mm" : "yyyy.MM.dd HH:mm", CultureInfo.GetCultureInfo(language == "en" ? "en-US" : "ko-KR")) : (language == "en" ? "Not provided" : "정보 없음");
    /// <summary>
    /// Any reason code not listed here is shown as Other.
    /// </summary>
    public static string report_reason_get(string reason, string language) => reason switch { "harassment" when language == "en" => "Harassment", "harassment" => "괴롭힘", "hate" when language == "en" => "Hate", "hate" => "혐오 표현", "sexual" when language == "en" => "Sexual content", "sexual" => "성적 콘텐츠", "violence" when language == "en" => "Violence", "violence" => "폭력", "spam" when language == "en" => "Spam", "spam" => "광고·스팸", "privacy" when language == "en" => "Privacy", "privacy" => "개인정보 침해", _ when language == "en" => "Other", _ => "기타" };
}
/// <summary>
/// Total and Verified are null when the server omitted them or sent an invalid value, while Value
/// is always a finite, non-negative number.
/// </summary>
public sealed record OperationsMetricPoint(string Key, string Label, double Value, double? Total, double? Verified);
