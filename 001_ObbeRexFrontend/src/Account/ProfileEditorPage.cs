/*
 * Shows the signed-in user's profile and lets them change nickname, occupation and institution.
 * The constructor only adds two empty panels, and the profile is fetched on the first Loaded
 * event, when the fields are built from the response inside Run. The session generation is
 * captured at construction and checked again after the fetch and around the save. A response or
 * save that spans a sign-out or account switch then throws instead of touching the new session.
 * Name, birth date, gender and phone are shown read-only, and a successful save navigates to the
 * profile page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Account;

public sealed class ProfileEditorPage : ProductPage
{
    public ProfileEditorPage(AppServices s) : base(s, s.Preferences.Text("프로필 수정", "Edit Profile"), "")
    {
        // Loaded can fire again when the page re-enters the visual tree; this flag limits the
        // fetch and field building to one run.
        var profile_request_started = false;
        // Snapshot that VerifyGeneration compares against after each await.
        var expected_generation = s.Session.Generation;
        var account_editor_panel = new StackPanel();
        Body.Children.Add(account_editor_panel);
        var editor_panel = new StackPanel { Visibility = Visibility.Visible };
        Body.Children.Add(editor_panel);

        Loaded += async (_, _) =>
        {
            // During an access preview, or when viewing own data is not allowed, nothing is
            // fetched and the panels stay empty. The flag is set only after these checks, so a
            // later Loaded event can still fetch if they pass then.
            if (profile_request_started || s.AccessPreview.is_active || !s.AccessPreview.can_view_own_data) return;
            profile_request_started = true;
            await Run(async () =>
            {
                var response = await s.Profile.ReadAsync(Cancellation);
                // This check runs before any control is built, so a response that arrives after
                // the session changed is never rendered.
                s.Session.VerifyGeneration(expected_generation);
                // A missing profile object throws here, before any field is added.
                var p = response["profile"] ?? throw new InvalidDataException(T("프로필 정보를 확인하지 못했어요.", "Profile information was not confirmed."));
                TextBox nickname_input = ProductTheme.Input(T("닉네임", "Nickname"), ServerJson.Text(p, "display_name"), false);
                nickname_input.MaxLength = 100;
                account_editor_panel.Children.Add(AccountFieldLayout.row_create(T("닉네임", "Nickname"), nickname_input));
                account_editor_panel.Children.Add(AccountFieldLayout.row_create(T("인증 이메일", "Verified email"), ProductTheme.Text(ServerJson.Text(p, "email", s.Session.Account.Email ?? "—"), 16, false), false));

                editor_panel.Children.Add(AccountFieldLayout.row_create(T("이름", "Real name"), ProductTheme.Text(ServerJson.Text(p, "real_name", "—"), 16, false)));
                // The birth date row appears only when the server sent a non-empty value; the
                // other rows always appear, with a dash as the fallback.
                if (ServerJson.Text(p, "birth_date").Length > 0) editor_panel.Children.Add(AccountFieldLayout.row_create(T("생년월일", "Birth date"), ProductTheme.Text(ServerJson.Text(p, "birth_date"), 16, false)));
                // Any value other than the three known codes, including an empty one, is shown as
                // not verified.
                var gender = ServerJson.Text(p, "gender") switch { "female" => T("여성", "Female"), "male" => T("남성", "Male"), "other" => T("기타", "Other"), _ => T("미확인", "Not verified") };
                editor_panel.Children.Add(AccountFieldLayout.row_create(T("성별", "Gender"), ProductTheme.Text(gender, 16, false)));
                editor_panel.Children.Add(AccountFieldLayout.row_create(T("연락처", "Phone"), ProductTheme.Text(ServerJson.Text(p, "phone", "—"), 16, false)));
                editor_panel.Children.Add(ProductTheme.Text(T("이름·연락처 편집은 Windows 저장 연결 준비 중이에요. 본인인증 여부를 임의로 바꾸지 않아요.", "Name and phone editing are being prepared for Windows. Identity verification status is preserved."), 14, false));
                TextBox occupation_input = ProductTheme.Input(T("직업", "Occupation"), ServerJson.Text(p, "occupation"), false); TextBox institution_input = ProductTheme.Input(T("소속 기관", "Institution"), ServerJson.Text(p, "institution_name"), false);
                editor_panel.Children.Add(AccountFieldLayout.row_create(T("직업", "Occupation"), occupation_input));
                editor_panel.Children.Add(AccountFieldLayout.row_create(T("소속 기관", "Institution"), institution_input, false));
                editor_panel.Children.Add(ProductTheme.Text(T("직업과 기관을 바꿔도 이용 권한은 그대로예요.", "Changing your institution or occupation does not change your permissions."), 14, false));
                // The generation is checked before the save request and again after it. Navigation
                // to the profile page happens only if the session is still the one the form was
                // loaded for.
                var save = Action(T("저장", "Save"), async () => { if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 프로필을 저장하지 않아요.", "Profile saving is disabled in preview.")); s.Session.VerifyGeneration(expected_generation); await s.Profile.SaveAsync(nickname_input.Text, occupation_input.Text, institution_input.Text, null, Cancellation); s.Session.VerifyGeneration(expected_generation); s.Navigate(new ProfilePage(s)); }, false);
                save.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; Body.Children.Add(save);
            });
        };
    }
}
