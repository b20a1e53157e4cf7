using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Account;

public sealed class AccountInformationPage : ProductPage
{
    public AccountInformationPage(AppServices s)
    {
        // Falls back to the user id when no email is on record, so the field is never blank.
        var email = ProductTheme.Field(T("이메일", "Email"), s.Session.Account.Email ?? s.Session.Account.User_Id, false);
        Body.Children.Add(email);
        Body.Children.Add(ProductTheme.Text(T("비밀번호 변경은 준비 중이에요. 가입 이메일의 '비밀번호 재설정'을 이용해 주세요.", "Password changes are not available yet. Please use Password Reset from the login screen."), 15, false));
        Body.Children.Add(ProductTheme.Text(T("계정을 삭제하려면 1:1 질문으로 문의하세요.", "To delete your account, send a 1:1 question."), 15, false));
        // UseShellExecute is required for a mailto URI to open in the default mail handler instead
        // of being treated as an executable.
        Body.Children.Add(Action(T("1:1 질문 보내기", "Send question"), () => { Process.Start(new ProcessStartInfo("mailto:help@learning-desk.example") { UseShellExecute = true }); return Task.CompletedTask; }, false));
    }
}
