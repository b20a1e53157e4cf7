/*
 * Builds two WPF account pages. One sends a password reset link to an entered email. The other
 * registers a user, either through a browser provider sign-in or through a manual email form. Each
 * constructor fills Body, which comes from ProductPage, and wires event handlers that capture
 * local controls. Pages switch through Navigate, or through close_modal and open_modal. When
 * AccessPreview.is_active is set, nothing is sent: the recovery button stays disabled and its
 * handler throws, and registration shows only a disabled button. The manual form shows or hides
 * its occupation-dependent fields from one shared update action, and submits all answers as a
 * single RegistrationInput with a request id fixed for the page instance.
 */
using ObbeRex.Backend.Account.Signup;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.TorrozaProject;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Controls;

namespace ObbeRex.Frontend.Account;

/// <summary>
/// Shows one email field, a request button and a link back to LoginPage; the only backend call is
/// SendPasswordRecoveryAsync.
/// </summary>
public sealed class PasswordRecoveryPage : ProductPage
{
    public PasswordRecoveryPage(AppServices s, string email_address = "") : base(s,
            s.Preferences.Text("비밀번호 재설정", "Reset your password"), "")
    {
        set_page_heading_visibility(false);
        Body.MaxWidth = 480;
        Body.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Body.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // The field starts with the email_address argument, so a caller can open the page already
        // filled; with the default empty string the button stays disabled until the user types.
        var email_input = Field(Body, T("가입 이메일", "Your registration email"), "email@example.com", email_address);
        email_input.Background = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["PageBrush"];
        Body.Children.Add(ProductTheme.Text(T("가입 이메일로 재설정 링크를 요청하세요. 메일의 안전한 복구 안내에 따라 새 비밀번호를 설정해 주세요.", "Request a reset link for your registration email, then follow the secure recovery instructions in the email."), 16));
        Button request_button = Action(T("재설정 링크 받기", "Get a reset link"), async () =>
        {
            // The button is already disabled in preview, but the handler checks again so that a
            // preview call throws with this message instead of sending mail.
            if (s.AccessPreview.is_active)
                throw new System.InvalidOperationException(T("미리보기에서는 복구 메일을 보내지 않아요. 모든 권한으로 돌아가 주세요.", "Recovery email is disabled in preview. Return to All access."));
            await s.Authentication.SendPasswordRecoveryAsync(email_input.Text, Cancellation);
            // The notice appears only after the await finishes without throwing, and its wording
            // is the same whether or not the address belongs to an account.
            Notice(T("재설정 요청을 보냈어요. 해당 주소의 메일함과 스팸함을 확인해 주세요.", "The reset request was sent. Check that inbox and its spam folder."));
        });
        // The button is enabled only outside preview and when the field holds non-whitespace text;
        // the TextChanged handler below repeats the same expression on every edit, so the two must
        // stay identical.
        request_button.IsEnabled = !s.AccessPreview.is_active && !string.IsNullOrWhiteSpace(email_input.Text);
        email_input.TextChanged += (_, _) => request_button.IsEnabled = !s.AccessPreview.is_active && !string.IsNullOrWhiteSpace(email_input.Text);
        if (s.AccessPreview.is_active)
            Notice(T("회원 권한 미리보기에서는 비밀번호 재설정 요청을 보내지 않아요.", "Password recovery requests are disabled in member access preview."));
        request_button.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Body.Children.Add(request_button);
        // Action takes a task-returning delegate, so the synchronous navigation returns a
        // completed task.
        var close = Action(T("로그인으로 돌아가기", "Back to sign in"), () =>
        {
            s.Navigate(new LoginPage(s));
            return System.Threading.Tasks.Task.CompletedTask;
        }, secondary: true);
        close.Background = System.Windows.Media.Brushes.Transparent; close.BorderThickness = new System.Windows.Thickness(0);
        close.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"];
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Body.Children.Add(close);
    }
}
/// <summary>
/// Runs in one of two modes picked by show_manual_form: a method chooser (the default) or the
/// manual email form. Moving from the chooser to the form navigates to a new RegistrationPage
/// instead of toggling controls on this one.
/// </summary>
public sealed class RegistrationPage : ProductPage
{
    /// <summary>
    /// Created once per page instance and passed to every RegisterAsync call from this page, so
    /// repeated Create account presses on the same page send the same id, while a new
    /// RegistrationPage gets a new one.
    /// </summary>
    private readonly System.Guid registration_request_id = System.Guid.NewGuid();
    public RegistrationPage(AppServices s, bool show_manual_form = false) : base(s, s.Preferences.Text("함께 시작해요", "Let's get started"), "")
    {
        Body.MaxWidth = 480;
        Body.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        // In preview the constructor returns here, so none of the inputs or handlers below are
        // created.
        if (s.AccessPreview.is_active)
        {
            Notice(T("회원 권한 미리보기에서는 가입하지 않아요. 모든 권한으로 돌아가 실제 가입을 진행해 주세요.", "Registration is disabled in member access preview. Return to All access to register."));
            Body.Children.Add(new Button {Content = T("회원가입", "Create account"), IsEnabled = false});
            return;
        }
        if (!show_manual_form)
        {
            var method_logo = VectorIconView.Create("website_logo", 44);
            method_logo.MaxWidth = 240; method_logo.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Body.Children.Add(method_logo);
            var method_heading = ProductTheme.Text(T("편한 가입 방법을 선택해 주세요.", "Choose how you would like to register."), 18);
            method_heading.TextAlignment = System.Windows.TextAlignment.Center;
            Body.Children.Add(method_heading);
            // For each provider choice, Body is disabled while SignInAsync runs in the browser. If
            // Session.Account is set afterwards, this page is passed to close_modal and
            // ProjectListPage opens; otherwise the user stays here. The finally block re-enables
            // Body only when Cancellation has not been requested.
            Body.Children.Add(new SocialProviderOptions(s, provider_id => Run(async () =>
            {
                Body.IsEnabled = false;
                try
                {
                    Notice(T("브라우저에서 가입·로그인을 완료해 주세요.", "Complete registration or sign-in in your browser."));
                    await s.BrowserSignIn.SignInAsync(Cancellation, provider_id);
                    if (s.Session.Account is not null) { s.close_modal(this); s.Navigate(new ProjectListPage(s)); }
                }
                finally { if (!Cancellation.IsCancellationRequested) Body.IsEnabled = true; }
            })));
            var method_divider = ProductTheme.Text(T("또는", "or"), 16);
            method_divider.TextAlignment = System.Windows.TextAlignment.Center;
            method_divider.Opacity = .55;
            Body.Children.Add(method_divider);
            // Opens a new instance with show_manual_form set, which skips the chooser branch and
            // builds the form below.
            var email_method = Action(T("이메일로 가입하기", "Register with email"), () =>
            {
                s.Navigate(new RegistrationPage(s, show_manual_form: true));
                return System.Threading.Tasks.Task.CompletedTask;
            }, secondary: true);
            email_method.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            Body.Children.Add(email_method);
            Body.Children.Add(ProductTheme.Text(T("이름·생년월일·휴대전화번호는 직접 입력하며 미인증 정보로 저장돼요. 가입 직업은 운영 권한을 부여하지 않아요.", "Name, birth date and phone are self-reported and unverified. Your occupation does not grant administrative permissions."), 16));
            Body.Children.Add(Action(T("이미 계정이 있어요 · 로그인", "Already have an account? Sign in"), () =>
            {
                s.Navigate(new LoginPage(s));
                return System.Threading.Tasks.Task.CompletedTask;
            }, secondary: true));
            return;
        }
        Body.Children.Add(ProductTheme.Text(T("이메일로 가입하기", "Register with email"), 23, true));
        var email_input = Field(Body, T("이메일 (필수)", "Email (required)"), "email@example.com");
        // CheckEmailAsync returning true is read as "already registered" and false as "available";
        // the notice shows whichever applies.
        Body.Children.Add(Action(T("이메일 중복 확인", "Check email"), async () =>
        {
            if (s.AccessPreview.is_active)
                throw new System.InvalidOperationException(T("미리보기에서는 가입 정보를 확인하거나 전송하지 않아요.", "Registration lookups are disabled in preview."));
            Notice(await s.Registration.CheckEmailAsync(email_input.Text, Cancellation)
                ? T("이미 가입한 이메일이에요.", "This email is already registered.")
                : T("사용할 수 있는 이메일이에요.", "This email is available."));
        }, secondary: true));
        Body.Children.Add(ProductTheme.Text(T("비밀번호 (8자 이상)", "Password (at least 8 characters)"), 16));
        // The PasswordBox is read only at submit time through its Password property and is cleared
        // after a successful registration.
        var password_input = new PasswordBox {MinHeight = 44, Padding = new System.Windows.Thickness(12), Margin = new System.Windows.Thickness(0, 4, 0, 16), MaxLength = 1024};
        Body.Children.Add(password_input);
        var name_input = Field(Body, T("이름 (필수)", "Full name (required)"), T("이름을 입력해 주세요", "Your full name"));
        var birth_input = Field(Body, T("생년월일 (필수)", "Birth date (required)"), "2000.01.01");
        var birth_warning = ProductTheme.Text("", 16);
        birth_warning.Foreground = System.Windows.Media.Brushes.Firebrick;
        Body.Children.Add(birth_warning);
        // Writing birth_input.Text inside the handler raises TextChanged again. This flag makes
        // that nested call return at once, so formatting and validation run once per user edit.
        bool birth_formatting_in_progress = false;
        birth_input.TextChanged += (_, _) =>
        {
            if (birth_formatting_in_progress) return;
            birth_formatting_in_progress = true;
            string formatted = RegistrationInput.FormatBirthDate(birth_input.Text);
            // The text is replaced only when formatting changed it, and the caret is moved to the
            // end so typing continues after the inserted characters.
            if (formatted != birth_input.Text)
            {
                birth_input.Text = formatted;
                birth_input.CaretIndex = formatted.Length;
            }
            // The warning shows only for non-empty text that is not an exact yyyy.MM.dd date in
            // the invariant culture. For example, 2000.02.30 fails to parse and shows the warning,
            // 2000.01.01 clears it, and empty text clears it.
            birth_warning.Text = formatted.Length > 0 &&
                !System.DateOnly.TryParseExact(
                    formatted, "yyyy.MM.dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None,
                    out _)
                ? T("잘못된 형식이에요. 2000.01.01의 형식으로 넣어주세요", "Invalid date. Use the format 2000.01.01.")
                : "";
            birth_formatting_in_progress = false;
        };
        var phone_input = Field(Body, T("휴대전화번호 (필수)", "Phone (required)"), "01000000000");
        // This handler has no guard flag. Assigning the normalized text raises TextChanged again,
        // and the chain stops once NormalizePhone returns the text unchanged.
        phone_input.TextChanged += (_, _) =>
        {
            string formatted = RegistrationInput.NormalizePhone(phone_input.Text);
            if (formatted != phone_input.Text)
            {
                phone_input.Text = formatted;
                phone_input.CaretIndex = formatted.Length;
            }
        };
        Body.Children.Add(ProductTheme.Text(T("직업 (필수)", "Occupation (required)"), 16));
        // The three occupation arrays line up by index: code i pairs with Korean label i and
        // English label i. A new entry must go at the same position in all three. The select
        // starts with no choice (null).
        string[] occupation_codes = ["middle_student", "high_student", "university_student", "homemaker", "freelancer", "employee", "teacher", "instructor", "administrator", "other"];
        string[] occupation_korean = ["중학생", "고등학생", "대학생", "주부", "프리랜서", "직장인", "교사", "강사", "관리자", "기타"];
        string[] occupation_english = ["Middle school student", "High school student", "University student", "Homemaker", "Freelancer", "Employee", "Teacher", "Instructor", "Administrator", "Other"];
        var occupation_input = ProductTheme.Select(occupation_codes.Select((code, index) =>
            System.Collections.Generic.KeyValuePair.Create(code, T(occupation_korean[index], occupation_english[index]))), null);
        Body.Children.Add(occupation_input);
        // occupation_details holds the other-occupation field and then the company field. The
        // visibility loop below treats TextBlock children at index 0 or 1 as belonging to the
        // first and later ones to the second, so the order and child count of these Field calls
        // must fit that split.
        var occupation_details = new StackPanel(); Body.Children.Add(occupation_details);
        var other_occupation_input = Field(occupation_details, T("기타 직업", "Other occupation"), T("직업을 입력해 주세요", "Enter your occupation"));
        var company_input = Field(occupation_details, T("회사명", "Company name"), T("소속 회사", "Your company"));
        var workplace_panel = new StackPanel(); Body.Children.Add(workplace_panel);
        workplace_panel.Children.Add(ProductTheme.Text(T("근무 기관", "Educator workplace"), 16));
        var workplace_input = ProductTheme.Select([System.Collections.Generic.KeyValuePair.Create("school", T("학교", "School")), System.Collections.Generic.KeyValuePair.Create("academy", T("학원", "Academy"))], "school");
        workplace_panel.Children.Add(workplace_input);
        var school_panel = new StackPanel(); Body.Children.Add(school_panel);
        school_panel.Children.Add(ProductTheme.Text(T("학교 단계", "School level"), 16));
        var school_level_input = ProductTheme.Select([
            System.Collections.Generic.KeyValuePair.Create("primary", T("초등학교", "Primary school")),
            System.Collections.Generic.KeyValuePair.Create("middle", T("중학교", "Middle school")),
            System.Collections.Generic.KeyValuePair.Create("high", T("고등학교", "High school")),
            System.Collections.Generic.KeyValuePair.Create("university", T("대학교", "University"))], "middle");
        school_panel.Children.Add(school_level_input);
        var school_search_input = Field(school_panel, T("학교명", "School name"), T("학교명 검색 후 선택", "Search and select a school"));
        // The school list starts empty and is filled only by the Search schools action.
        var school_input = ProductTheme.Select([]);
        school_panel.Children.Add(school_input);
        school_panel.Children.Add(Action(T("학교 검색", "Search schools"), () =>
        {
            // The level select starts at "middle", so Selected returns a value here. The level
            // picks the catalog file: for example, "high" reads registration_schools_high.json
            // under the app base directory. Changing the level does not refresh the list until
            // Search is pressed again.
            string selected_level = ProductTheme.Selected(school_level_input)!;
            string school_list_path = System.IO.Path.Combine(System.AppContext.BaseDirectory,
                $"ObbeRex/backend/account/signup/school_catalog/registration_schools_{selected_level}.json");
            JsonArray catalog = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(school_list_path)) as JsonArray;
            // Names are matched case-insensitively against the search text. Empty text matches
            // every entry, so the first 100 are shown. Each option keeps the school id as its key
            // and shows "name · region".
            school_input.ItemsSource = catalog.OfType<JsonNode>()
                .Where(item => ServerJson.Text(item, "name").Contains(school_search_input.Text, System.StringComparison.OrdinalIgnoreCase))
                .Take(100)
                .Select(item => System.Collections.Generic.KeyValuePair.Create(
                    ServerJson.Text(item, "id"),
                    ServerJson.Text(item, "name") + " · " + ServerJson.Text(item, "region")))
                .ToArray();
            return System.Threading.Tasks.Task.CompletedTask;
        }, secondary: true));
        // Recomputes every occupation-dependent panel from the current selections. For example,
        // teacher plus school shows the workplace and school panels; instructor plus academy shows
        // only the workplace panel; high_student shows only the school panel. With no occupation
        // all stay collapsed, because null?.EndsWith yields null, which is not true.
        System.Action conditional_fields_update = () =>
        {
            string? occupation = ProductTheme.Selected(occupation_input);
            occupation_details.Visibility = occupation is "other" or "employee" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            other_occupation_input.Visibility = occupation == "other" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            company_input.Visibility = occupation == "employee" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The label is hidden along with its related text field.
            for (int index = 0; index < occupation_details.Children.Count; index++)
                if (occupation_details.Children[index] is TextBlock)
                    occupation_details.Children[index].Visibility = index < 2
                        ? (occupation == "other" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed)
                        : (occupation == "employee" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed);
            bool educator = occupation is "teacher" or "instructor";
            workplace_panel.Visibility = educator ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            // The submit handler rebuilds this same condition as school_attendance, so what is
            // sent matches what is shown only while the two expressions agree.
            bool show_school_details = occupation?.EndsWith("_student") == true ||
                (educator && ProductTheme.Selected(workplace_input) == "school");
            school_panel.Visibility = show_school_details ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        };
        occupation_input.SelectionChanged += (_, _) => conditional_fields_update();
        workplace_input.SelectionChanged += (_, _) => conditional_fields_update();
        // Called once right away so the panels match the initial null occupation before any
        // selection event fires.
        conditional_fields_update();
        Body.Children.Add(ProductTheme.Text(T("어떻게 알게 되셨나요? (필수)", "How did you hear about us? (required)"), 16));
        string[] acquisition_codes = ["referral", "website", "app_store", "play_store", "microsoft_store", "poster", "school_program", "other"];
        string[] acquisition_korean = ["지인 추천", "웹사이트", "App Store", "Google Play", "Microsoft Store", "포스터", "학교 프로그램", "기타"];
        string[] acquisition_english = ["Referral", "Website", "App Store", "Google Play", "Microsoft Store", "Poster", "School program", "Other"];
        var acquisition_input = ProductTheme.Select(acquisition_codes.Select((code, index) =>
            System.Collections.Generic.KeyValuePair.Create(code, T(acquisition_korean[index], acquisition_english[index]))), null);
        Body.Children.Add(acquisition_input);
        var acquisition_details_panel = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        Body.Children.Add(acquisition_details_panel);
        var acquisition_details_input = Field(acquisition_details_panel, T("기타 경로", "Other source"), T("알게 된 경로", "How you found us"));
        // The details panel starts collapsed, matching the initial null selection, and shows only
        // while "other" is selected.
        acquisition_input.SelectionChanged += (_, _) => acquisition_details_panel.Visibility = ProductTheme.Selected(acquisition_input) == "other" ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        var terms_input = new CheckBox {Content = T("이용약관에 동의합니다 (필수)", "I accept the Terms (required)"), Margin = new System.Windows.Thickness(0, 12, 0, 8)};
        var privacy_input = new CheckBox {Content = T("개인정보처리방침에 동의합니다 (필수)", "I accept the Privacy Policy (required)"), Margin = new System.Windows.Thickness(0, 8, 0, 8)};
        var age_input = new CheckBox {Content = T("만 14세 이상입니다 (필수)", "I am at least 14 (required)"), Margin = new System.Windows.Thickness(0, 8, 0, 8)};
        var marketing_input = new CheckBox {Content = T("이메일 소식·이벤트 수신 (선택)", "Email news and events (optional)"), IsChecked = false, Margin = new System.Windows.Thickness(0, 8, 0, 16)};
        Body.Children.Add(ProductTheme.Row(Action(T("이용약관 보기", "Terms of Use"), () =>
        {
            s.open_modal(new AccountInformationPage(s, "terms"));
            return System.Threading.Tasks.Task.CompletedTask;
        }, secondary: true), Action(T("개인정보처리방침", "Privacy Policy"), () =>
        {
            s.open_modal(new AccountInformationPage(s, "privacy"));
            return System.Threading.Tasks.Task.CompletedTask;
        }, secondary: true)));
        Body.Children.Add(terms_input);
        Body.Children.Add(privacy_input);
        Body.Children.Add(age_input);
        Body.Children.Add(marketing_input);
        // The preview check repeats here because this part of the form exists only outside
        // preview, yet the handler still throws rather than registering if preview is active.
        Body.Children.Add(Action(T("회원가입", "Create account"), async () =>
        {
            if (s.AccessPreview.is_active)
                throw new System.InvalidOperationException(T("미리보기에서는 가입하지 않아요. 모든 권한으로 돌아가 주세요.", "Registration is disabled in preview. Return to All access."));
            string? occupation = ProductTheme.Selected(occupation_input);
            bool educator = occupation is "teacher" or "instructor";
            // School, level, company and workplace values are sent only when their conditions
            // hold; otherwise they are sent as null even if the hidden controls still hold text.
            // Unchecked or indeterminate check boxes (IsChecked null) are sent as false.
            bool school_attendance = occupation?.EndsWith("_student") == true || (educator && ProductTheme.Selected(workplace_input) == "school");
            await s.Registration.RegisterAsync(new RegistrationInput(
                email_input.Text, password_input.Password, name_input.Text,
                birth_input.Text, phone_input.Text, occupation,
                other_occupation_input.Text, ProductTheme.Selected(acquisition_input),
                acquisition_details_input.Text, terms_input.IsChecked ?? false,
                privacy_input.IsChecked ?? false, age_input.IsChecked ?? false,
                marketing_input.IsChecked ?? false,
                school_attendance ? ProductTheme.Selected(school_input) : null,
                school_attendance ? ProductTheme.Selected(school_level_input) : null,
                occupation == "employee" ? company_input.Text : null,
                educator ? ProductTheme.Selected(workplace_input) : null), registration_request_id, Cancellation);
            // The password is cleared only after RegisterAsync returns without throwing. On
            // failure it stays so the user can retry, and the other fields keep their values in
            // both cases.
            password_input.Clear();
            Notice(T("가입 정보를 저장했어요. 인증 메일을 확인한 뒤 로그인해 주세요.", "Your details were saved. Confirm your email, then sign in."));
        }));
        // Same borderless accent-coloured link back to LoginPage as on the recovery page.
        var close = Action(T("로그인으로 돌아가기", "Back to sign in"), () =>
        {
            s.Navigate(new LoginPage(s));
            return System.Threading.Tasks.Task.CompletedTask;
        }, secondary: true);
        close.Background = System.Windows.Media.Brushes.Transparent; close.BorderThickness = new System.Windows.Thickness(0);
        close.Foreground = (System.Windows.Media.Brush)System.Windows.Application.Current.Resources["AccentBrush"];
        close.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        Body.Children.Add(close);
    }
}
