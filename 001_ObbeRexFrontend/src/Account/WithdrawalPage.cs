/*
 * Builds the account-deletion screen. When member access preview is active, or the member cannot
 * view their own data, it shows only a notice and a disabled submit button. Otherwise it requires
 * sign-in and records the session generation. It then lays out cards for the account email, the
 * retention terms and identity confirmation. Both action handlers check preview and the recorded
 * generation again before calling the withdrawal service. Every submission from one page instance
 * carries the same request id.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Account;

internal static class AccountFieldLayout
{
    /// <summary>
    /// Row 0 puts the label in column 0 and the value in column 1, and row 1 holds the optional
    /// separator across both columns. Columns split 2:3 with the label capped at 180, so at 500 px
    /// the label's 200 share stops at 180 and the value column takes the rest.
    /// </summary>
    public static Grid row_create(string label,FrameworkElement value_control,bool show_separator=true)
    {
        Grid row=new(){Margin=new Thickness(0,2,0,2),MinHeight=48};
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star),MaxWidth=180});
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(3,GridUnitType.Star)});
        row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        row.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var title=ProductTheme.Text(label,16); title.Margin=new Thickness(0,10,12,10); title.VerticalAlignment=VerticalAlignment.Center;
        row.Children.Add(title);
        // These assignments overwrite any alignment or margin the caller set on value_control.
        value_control.VerticalAlignment=VerticalAlignment.Center; value_control.Margin=new Thickness(4,8,0,8);
        if(value_control is TextBlock text){text.TextAlignment=TextAlignment.Right;text.TextWrapping=TextWrapping.Wrap;}
        // A TextBox loses its border and background so it reads like the right-aligned TextBlock
        // values.
        if(value_control is TextBox box){box.TextAlignment=TextAlignment.Right;box.BorderThickness=new Thickness(0);box.Background=Brushes.Transparent;}
        Grid.SetColumn(value_control,1); row.Children.Add(value_control);
        if(show_separator) {
            var separator=new Border{Height=1,Background=Brushes.Gray,Opacity=0.2};
            Grid.SetRow(separator,1); Grid.SetColumnSpan(separator,2); row.Children.Add(separator);
        }
        return row;
    }
}

public sealed class WithdrawalPage : ProductPage
{
    /// <summary>
    /// Created once per page instance, so repeated submit clicks on this page reuse the id, while
    /// opening a new page produces a new one.
    /// </summary>
    readonly Guid withdrawal_request_id=Guid.NewGuid();
    public WithdrawalPage(AppServices s) : base(s, s.Preferences.Text("회원 탈퇴","Delete account"), "") {
        Body.MaxWidth = 2200;
        Background=(Brush)Application.Current.Resources["GroupedPageBrush"];
        // Either condition leads here, and the early return skips the sign-in requirement and all
        // the inputs below.
        if(s.AccessPreview.is_active || !s.AccessPreview.can_view_own_data)
        {
            Notice(T("회원 권한 미리보기에서는 탈퇴하지 않아요. 모든 권한으로 돌아가 주세요.","Account withdrawal is disabled in member access preview. Return to All access."));
            Body.Children.Add(new Button{Content=T("탈퇴 접수","Submit withdrawal"),IsEnabled=false});
            return;
        }
        // The generation is captured once at construction, and both handlers pass it to
        // VerifyGeneration before sending anything.
        s.Session.RequireSignIn(); long expected_generation=s.Session.Generation;
        var account_panel=new StackPanel();
        account_panel.Children.Add(ProductTheme.Text(s.Session.Account.Email??"",18,true));
        account_panel.Children.Add(ProductTheme.Text(T("현재 계정의 이메일 인증 코드 또는 비밀번호로 다시 확인해 주세요. 다른 계정이나 이메일을 지정할 수 없어요.","Confirm the current account with its email verification code or password. A different account or email cannot be used."),16));
        Body.Children.Add(ProductTheme.Text(T("탈퇴할 계정","Account to withdraw"),15,true)); Body.Children.Add(ProductTheme.grouped_card_create(account_panel));
        var consequence=new StackPanel();
        consequence.Children.Add(ProductTheme.Text(T("접수하면 계정 이용이 중단돼요. 30일 보류 뒤 자료 정리를 시작하며, 금융 거래·공동 소유 관계 확인에 따라 더 걸릴 수 있어요. 법정 보관 거래 자료, 공동 자료와 익명으로 보존하는 원문은 예외예요.","Submitting ends account access. Cleanup starts after a 30-day hold and may take longer for financial or shared-ownership checks. Legally retained transactions, shared materials and anonymized content are exceptions."),16));
        Body.Children.Add(ProductTheme.Text(T("데이터 보관 안내","Data retention"),15,true)); Body.Children.Add(ProductTheme.grouped_card_create(consequence));
        var identity=new StackPanel();
        Body.Children.Add(ProductTheme.Text(T("본인 확인","Confirm your identity"),15,true));Body.Children.Add(ProductTheme.grouped_card_create(identity));
        // The selected key, "password" by default, is passed to DeleteAsync as the method, and the
        // same PasswordBox holds either the password or the emailed code.
        var method_input=ProductTheme.Select([new("password",T("비밀번호 확인","Password")),new("email",T("이메일 인증번호","Email verification code"))],"password");
        identity.Children.Add(method_input);
        var identity_proof_input=new PasswordBox{MinHeight=44,Padding=new Thickness(12),Margin=new Thickness(0,8,0,16),MaxLength=4096};
        identity.Children.Add(identity_proof_input);
        identity.Children.Add(Action(T("이메일 인증번호 받기","Send verification code"),async()=>{
            // Preview is checked again at click time, not only when the page is built.
            if(s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 인증 메일을 보내지 않아요.","Verification email is disabled in preview."));
            s.Session.VerifyGeneration(expected_generation);
            await s.Withdrawal.SendVerificationEmailAsync(Cancellation);Notice(T("인증번호 발송을 요청했어요. 메일함을 확인해 주세요.","The verification email was requested. Check your inbox."));
        },true));
        var final_confirmation=new CheckBox{Content=T("보관 예외와 이용 중단을 확인했으며 탈퇴 접수를 요청합니다.","I understand the retention exceptions and loss of access, and request withdrawal."),Margin=new Thickness(0,12,0,16)};
        identity.Children.Add(final_confirmation);
        Body.Children.Add(Action(T("탈퇴 접수","Submit withdrawal"),async()=>{
            if(s.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 탈퇴하지 않아요.","Withdrawal is disabled in preview."));
            s.Session.VerifyGeneration(expected_generation);
            // IsChecked is a nullable bool, so both null and false count as unchecked here.
            if(!final_confirmation.IsChecked.GetValueOrDefault())throw new InvalidOperationException(T("마지막 확인을 직접 선택해 주세요.","Select the final confirmation yourself."));
            // If the dialog is declined, the handler returns without sending anything.
            if(!Confirm(T("현재 계정의 탈퇴를 접수할까요?","Submit withdrawal for the current account?")))return;
            // If DeleteAsync throws, the Clear and close_modal calls below are skipped, so the
            // typed proof stays in the box.
            await s.Withdrawal.DeleteAsync(ProductTheme.Selected(method_input), identity_proof_input.Password, true, withdrawal_request_id, Cancellation);
            identity_proof_input.Clear(); s.close_modal(this);
        },false));
    }
}
