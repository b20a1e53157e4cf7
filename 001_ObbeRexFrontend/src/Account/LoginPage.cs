/*
 * Runs a sign-in page that offers email and password entry, browser-based sign-in and links to
 * related account pages. Both sign-in paths share the login_submission_in_progress flag and
 * disable Body while a request runs, so only one attempt is active at a time. If the server
 * answers the password sign-in with consent_required, the page reveals the consent panel, and from
 * then on the button and the submit guard also require both consent boxes. Button enablement and
 * the compact layout are recomputed through two delegates that are called from the control events.
 */
using System; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using ObbeRex.Backend.Common; using ObbeRex.Frontend.App; using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Account;
public sealed partial class LoginPage : ProductPage
{
 bool login_submission_in_progress;
 Button? sign_in_button;
 /// <summary>
 /// Both delegates start as no-ops, so an event that fires before they are replaced does nothing.
 /// </summary>
 Action login_button_state_update=()=>{};
 Action compact_login_layout_update=()=>{};
 Task OpenTerms(){Services.open_modal(new AccountInformationPage(Services,"terms"));return Task.CompletedTask;}
 Task OpenPrivacy(){Services.open_modal(new AccountInformationPage(Services,"privacy"));return Task.CompletedTask;}
 Task OpenAccountLookup(){Services.Navigate(new AccountLookupPage(Services));return Task.CompletedTask;}
 Task OpenRegistration(){Services.Navigate(new RegistrationPage(Services,false));return Task.CompletedTask;}
 Task OpenWithdrawalReceipt(){Services.Navigate(new WithdrawalReceiptPage(Services));return Task.CompletedTask;}
 void UpdateLoginButtonState()
 {
  // A hidden consent panel never blocks the button; once visible, both boxes must be ticked as
  // well.
  if(sign_in_button is not null)sign_in_button.IsEnabled=!Services.AccessPreview.is_active && !login_submission_in_progress && !string.IsNullOrWhiteSpace(email_input.Text) && password_input.Password.Length>0 && (consent_panel.Visibility!=Visibility.Visible || accept_documents.IsChecked==true && confirm_age.IsChecked==true);
 }
 void LoginInputChanged(object sender,TextChangedEventArgs arguments)=>login_button_state_update();
 void LoginOptionChanged(object sender,RoutedEventArgs arguments)=>login_button_state_update();
 async void SignIn(object sender,RoutedEventArgs arguments)
 {
  if(Services.AccessPreview.is_active){Notice(T("회원 권한 미리보기에서는 실제 로그인하지 않아요. 모든 권한으로 돌아가 주세요.","Sign-in is disabled in member access preview. Return to All access."));return;}
  // Repeats the button's rule as a guard, so a second click or another route into the handler
  // cannot send incomplete input.
  if(login_submission_in_progress || string.IsNullOrWhiteSpace(email_input.Text) || password_input.Password.Length==0 || consent_panel.Visibility==Visibility.Visible && (accept_documents.IsChecked!=true || confirm_age.IsChecked!=true))return;
  login_submission_in_progress=true;Body.IsEnabled=false;login_button_state_update();
  // Consent flags are sent as true only while the panel is shown and ticked; on consent_required
  // the boxes are reset to unticked, which keeps the button disabled until the user confirms
  // again. The password is cleared only after a successful sign-in.
  try{await Run(async()=>{try{await Services.Authentication.SignInAsync(email_input.Text,password_input.Password,consent_panel.Visibility==Visibility.Visible && accept_documents.IsChecked==true,consent_panel.Visibility==Visibility.Visible && confirm_age.IsChecked==true,Cancellation);password_input.Clear();Services.close_modal(this);}catch(ServiceException exception) when(exception.Code=="consent_required"){consent_panel.Visibility=Visibility.Visible;accept_documents.IsChecked=confirm_age.IsChecked=false;Notice(T("필수 동의와 연령 확인 후 다시 로그인해 주세요.","Confirm the required consent and age, then sign in again."));}});}
  finally{login_submission_in_progress=false;if(!Cancellation.IsCancellationRequested){Body.IsEnabled=true;login_button_state_update();}}
 }
 async Task BrowserSignIn(string? provider_id)
 {
  // Unlike the password path, this throws rather than showing a notice, leaving the message to
  // whoever awaits it.
  if(Services.AccessPreview.is_active)throw new InvalidOperationException(T("미리보기에서는 실제 로그인하지 않아요. 모든 권한으로 돌아가 주세요.","Sign-in is disabled in preview. Return to All access."));
  if(login_submission_in_progress)return;
  login_submission_in_progress=true;Body.IsEnabled=false;
  // The modal closes only if a session account exists after the browser flow returns.
  try{Notice(T("브라우저에서 로그인을 완료해 주세요. 이 창을 닫으면 연결을 취소해요.","Complete sign-in in your browser. Close this window to cancel."));await Services.BrowserSignIn.SignInAsync(Cancellation,provider_id);if(Services.Session.Account is not null)Services.close_modal(this);}
  finally{login_submission_in_progress=false;if(!Cancellation.IsCancellationRequested){Body.IsEnabled=true;login_button_state_update();}}
 }
 Task RunBrowserSignIn(string? provider_id)=>Run(()=>BrowserSignIn(provider_id));
 Task DefaultBrowserSignIn()=>BrowserSignIn(null);
 Task OpenPasswordRecovery(){Services.Navigate(new PasswordRecoveryPage(Services,email_input.Text));return Task.CompletedTask;}
 void AccountLinksSizeChanged(object sender,SizeChangedEventArgs arguments)
 {
  // Caps each link at the panel's width, but never below 1.
  foreach(Button link in account_links.Children)link.MaxWidth=Math.Max(1,account_links.ActualWidth);
 }
 void UpdateCompactLoginLayout()
 {
  // For example, a width of 500 with margins of 20 and 20 gives 460, which is capped at 360; a
  // width of 100 gives 60, which is raised to 120.
  portal_button.MaxWidth=Math.Max(120,Math.Min(360,ActualWidth-Body.Margin.Left-Body.Margin.Right));
  // Heights under 560 hide the description and the character to save vertical space.
  var compact=ActualHeight<560;
  welcome_description.Visibility=compact?Visibility.Collapsed:Visibility.Visible;
  login_character.Visibility=compact?Visibility.Collapsed:Visibility.Visible;
 }
 void LayoutSizeChanged(object sender,SizeChangedEventArgs arguments)=>compact_login_layout_update();
 void LayoutStateChanged(object sender,DependencyPropertyChangedEventArgs arguments)=>compact_login_layout_update();
}
