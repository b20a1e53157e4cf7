/*
 * Builds a read-only information page whose title and body depend on a kind string. The terms and
 * privacy kinds fill the body with fixed bilingual paragraphs and return early. Any other value
 * falls through to a support view, which shows the signed-in account's email when there is one,
 * two notices about password changes and account deletion, and a button that opens a mail link.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Account;

public sealed class AccountInformationPage : ProductPage
{
    // kind is "terms", "privacy" or "support"; every kind opens signed out as well.
    public AccountInformationPage(AppServices s, string kind) : base(s, kind switch { "terms" => s.Preferences.Text("이용약관", "Terms of Use"), "privacy" => s.Preferences.Text("개인정보처리방침", "Privacy Policy"), _ => s.Preferences.Text("고객 센터", "Support") }, "")
    {
        // Each branch returns right after its paragraphs, so the support content below is never
        // appended to the terms or privacy text.
        if (kind == "terms")
        {
            Body.Children.Add(ProductTheme.Text(T("이 앱은 프로젝트 학습, Academy 미션, 클래스와 커뮤니티를 제공해요. 계정은 가입한 본인만 사용해 주세요.", "This app offers project learning, Academy missions, classes and a community. Use your account yourself only."), 15, false));
            Body.Children.Add(ProductTheme.Text(T("다른 회원을 존중하고, 타인의 자료나 개인정보를 허락 없이 올리지 마세요. 운영 정책을 어긴 글과 계정은 제한될 수 있어요.", "Respect other members and do not post others' material or personal data without permission. Posts and accounts that break the rules may be restricted."), 15, false));
            Body.Children.Add(ProductTheme.Text(T("유료 이용권은 선택한 기간 동안만 이용할 수 있고 자동 갱신되지 않아요. AI 답변은 학습을 돕는 참고 자료예요.", "Paid plans last only for the period you choose and do not renew automatically. AI answers are reference material for learning."), 15, false));
            return;
        }
        if (kind == "privacy")
        {
            Body.Children.Add(ProductTheme.Text(T("가입할 때 이메일, 이름, 생년월일, 휴대전화번호, 직업과 학교 정보를 받아 계정 확인과 학습 서비스 제공에 사용해요.", "At registration we collect your email, name, birth date, phone, occupation and school to verify your account and provide learning services."), 15, false));
            Body.Children.Add(ProductTheme.Text(T("학습 활동과 작업 내용은 서버에 저장되어 기기 사이 동기화에 쓰여요. 로그인 정보는 이 기기의 Windows 자격 증명에 보관해요.", "Learning activity and your work are stored on the server to synchronize between devices. Sign-in data is kept in this device's Windows credentials."), 15, false));
            Body.Children.Add(ProductTheme.Text(T("탈퇴하면 30일 보류 뒤 자료를 정리하며, 법으로 보관해야 하는 거래 자료는 예외예요. 문의는 고객 센터로 보내 주세요.", "After withdrawal your data is removed following a 30-day hold, except transaction records kept by law. Send questions to Support."), 15, false));
            return;
        }
        // The email row is skipped when no account is signed in, and the account id is shown
        // instead when Email is null.
        if (s.Session.Account is not null)
        {
            Body.Children.Add(AccountFieldLayout.row_create(T("이메일", "Email"), ProductTheme.Text(s.Session.Account.Email ?? s.Session.Account.AccountId, 16, false), false));
        }
        Body.Children.Add(ProductTheme.Text(T("비밀번호 변경은 준비 중이에요. 가입 이메일의 '비밀번호 재설정'을 이용해 주세요.", "Password changes are not available yet. Please use Password Reset from the login screen."), 15, false));
        Body.Children.Add(ProductTheme.Text(T("계정을 삭제하려면 1:1 질문으로 문의하세요.", "To delete your account, send a 1:1 question."), 15, false));
        // UseShellExecute hands the mail link to the system's default handler rather than starting
        // it as a program; the launch is synchronous, so the callback returns a completed task.
        Body.Children.Add(Action(T("1:1 질문 보내기", "Send question"), () => { Process.Start(new ProcessStartInfo("mailto:help@learning-desk.example") { UseShellExecute = true }); return Task.CompletedTask; }, false));
    }
}
