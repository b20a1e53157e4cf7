/*
 * Shows the cleanup status of a withdrawal receipt saved on this device, without signing in.
 * Preview mode shows only a notice. Otherwise, Check reads the saved status through the withdrawal
 * service and turns the server's state word into a localized message. A link-styled button
 * navigates back to the login page.
 */
using System;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObbeRex.Backend.Common;
using ObbeRex.Frontend.App;
using ObbeRex.Frontend.Common;

namespace ObbeRex.Frontend.Account;

public sealed class WithdrawalReceiptPage : ProductPage
{
    public WithdrawalReceiptPage(AppServices s) : base(s, s.Preferences.Text("탈퇴 접수 상태","Withdrawal receipt"), "") {
        Body.MaxWidth=640;
        if (s.AccessPreview.is_active) { Notice(T("회원 권한 미리보기에서는 탈퇴 접수증을 읽지 않아요. 모든 권한으로 돌아가 주세요.","Withdrawal receipts are not read in member access preview. Return to All access.")); return; }
        Body.Children.Add(ProductTheme.Text(T("이 기기에 보관된 접수증의 정리 상태만 확인해요. 계정에 로그인하거나 새로운 탈퇴를 접수하지 않아요.","Check only the saved receipt on this device. This does not sign in or submit another withdrawal.")));
        var receipt_status=ProductTheme.Text(T("확인 버튼을 눌러 주세요.","Select Check to view the status.")); Body.Children.Add(receipt_status);
        Body.Children.Add(Action(T("접수 상태 확인","Check receipt status"),async()=>{
            // Preview is checked again at click time, not only when the page is built.
            if (s.AccessPreview.is_active) throw new InvalidOperationException(T("미리보기에서는 탈퇴 접수증을 읽지 않아요.","Withdrawal receipt access is disabled in preview."));
            // The "state" field is used first, and "status" is the fallback. For example,
            // {"status":"completed"} with no "state" yields "completed".
            JsonNode node=await s.Withdrawal.ReadSavedStatusAsync(Cancellation); string value=ServerJson.Text(node,"state",ServerJson.Text(node,"status",""));
            // Matching is exact and case-sensitive, so an empty value or any other word falls to
            // the generic support message.
            receipt_status.Text=value switch { "pending"=>T("접수 대기 중","Pending"),"processing"=>T("자료 정리 진행 중","Processing"),"completed"=>T("자료 정리 완료","Completed"),"failed"=>T("상태를 확인하지 못했어요. 고객지원에 문의해 주세요.","The status needs attention. Contact support."),_=>T("서버에서 접수 상태를 확인했어요. 자세한 내용은 고객지원에서 안내받을 수 있어요.","The receipt was checked. Contact support for details.") };
        },false));
        // The button is restyled to look like a link, and its handler returns a completed task
        // because Navigate is called synchronously.
        var back=Action(T("로그인으로 돌아가기","Back to sign in"),()=>{s.Navigate(new LoginPage(s));return Task.CompletedTask;},true); back.Background=Brushes.Transparent; back.BorderThickness=new Thickness(0); back.Foreground=(Brush)Application.Current.Resources["AccentBrush"]; back.HorizontalAlignment=HorizontalAlignment.Center; Body.Children.Add(back);
    }
}
