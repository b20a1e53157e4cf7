/*
 * Lays out the sign-in page. The constructor adds the character image, heading, welcome text,
 * email and password fields, the consent panel, the sign-in and browser buttons, the social
 * provider options and the account links to Body, in that top-to-bottom order. After every control
 * exists it subscribes the change handlers. It then stores UpdateLoginButtonState and
 * UpdateCompactLoginLayout in the two delegate fields and runs the button-state update once.
 */
using System.Windows; using System.Windows.Controls; using ObbeRex.Frontend.App; using ObbeRex.Frontend.Common;
namespace ObbeRex.Frontend.Account;
public sealed partial class LoginPage
{
 /// <summary>
 /// Readonly with no initializer, so it can only be assigned in the constructor, where Field
 /// creates it.
 /// </summary>
 readonly TextBox email_input;
 /// <summary>
 /// MaxLength caps the typed password at 1024 characters.
 /// </summary>
 readonly PasswordBox password_input=new(){MinHeight=44,Padding=new Thickness(12),Margin=new Thickness(0,4,0,16),MaxLength=1024};
 // Collapsed until the server answers consent_required; SignIn shows it.
 readonly StackPanel consent_panel=new(){Visibility=Visibility.Collapsed};
 /// <summary>
 /// Both boxes raise LoginOptionChanged on Checked and on Unchecked, so clearing a box is noticed
 /// as well as ticking it.
 /// </summary>
 readonly CheckBox accept_documents=new(){Margin=new Thickness(0,8,0,8)},confirm_age=new(){Margin=new Thickness(0,8,0,16)};
 // Holds only Buttons: AccountLinksSizeChanged casts every child to Button.
 readonly WrapPanel account_links=new(){HorizontalAlignment=HorizontalAlignment.Center};
 readonly Button portal_button;
 readonly TextBlock welcome_description;
 readonly Image login_character=VectorIconView.Create("login_character",120);
 public LoginPage(AppServices s) : base(s,s.Preferences.Text("로그인","Sign in"),"")
 {
  // The page shows its own centered heading under the character image instead.
  set_page_heading_visibility(false);
  // Caps the form at 480 wide and centers it both ways in the page.
  Body.MaxWidth=480; Body.HorizontalAlignment=HorizontalAlignment.Center; Body.VerticalAlignment=VerticalAlignment.Center;
  Body.Children.Add(login_character);
  var heading=ProductTheme.Text(T("로그인","Sign in"),23,true); heading.TextAlignment=TextAlignment.Center; Body.Children.Add(heading);
  welcome_description=ProductTheme.Text(T("가입한 이메일과 비밀번호로 로그인하고 학습을 이어가요.","Sign in with your registration email and password to continue learning."),16); welcome_description.TextAlignment=TextAlignment.Center; Body.Children.Add(welcome_description);
  // Must run before the TextChanged subscription below, which would otherwise find the field null.
  email_input=Field(Body,T("이메일","Email"),"email@example.com");
  Body.Children.Add(ProductTheme.Text(T("비밀번호","Password"),16)); Body.Children.Add(password_input);
  accept_documents.Content=T("이용약관과 개인정보처리방침에 동의합니다 (필수)","I accept the Terms and the Privacy Policy (required)");
  confirm_age.Content=T("만 14세 이상입니다 (필수)","I am at least 14 (required)");
  // The two document links sit above the checkboxes inside the panel, so they appear and hide with
  // it.
  consent_panel.Children.Add(ProductTheme.Row(Action(T("이용약관 보기","Terms of Use"),OpenTerms,true),Action(T("개인정보처리방침","Privacy Policy"),OpenPrivacy,true)));
  consent_panel.Children.Add(accept_documents); consent_panel.Children.Add(confirm_age); Body.Children.Add(consent_panel);
  // A plain Button: SignIn runs its own Run and UpdateLoginButtonState alone sets IsEnabled.
  sign_in_button=new Button{Content=T("로그인","Sign in"),Margin=new Thickness(0,4,0,12)}; Body.Children.Add(sign_in_button);
  portal_button=Action(T("브라우저로 로그인","Sign in with browser"),DefaultBrowserSignIn,true); portal_button.HorizontalAlignment=HorizontalAlignment.Center; Body.Children.Add(portal_button);
  Body.Children.Add(new SocialProviderOptions(s,RunBrowserSignIn));
  // Action returns a Button, which keeps this panel to Buttons only.
  account_links.Children.Add(Action(T("아이디(이메일) 찾기","Find your sign-in email"),OpenAccountLookup,true));
  account_links.Children.Add(Action(T("비밀번호 재설정","Reset your password"),OpenPasswordRecovery,true));
  account_links.Children.Add(Action(T("회원가입","Create account"),OpenRegistration,true));
  account_links.Children.Add(Action(T("탈퇴 접수 상태","Withdrawal receipt"),OpenWithdrawalReceipt,true));
  Body.Children.Add(account_links);
  sign_in_button.Click+=SignIn;
  email_input.TextChanged+=LoginInputChanged;
  // Email edits go to LoginInputChanged, while password edits share LoginOptionChanged with the
  // checkboxes.
  password_input.PasswordChanged+=LoginOptionChanged;
  accept_documents.Checked+=LoginOptionChanged; accept_documents.Unchecked+=LoginOptionChanged;
  confirm_age.Checked+=LoginOptionChanged; confirm_age.Unchecked+=LoginOptionChanged;
  account_links.SizeChanged+=AccountLinksSizeChanged;
  SizeChanged+=LayoutSizeChanged; IsVisibleChanged+=LayoutStateChanged;
  // Set before the first UpdateLoginButtonState call below.
  login_button_state_update=UpdateLoginButtonState; compact_login_layout_update=UpdateCompactLoginLayout;
  // The button starts disabled until an email and a password are typed.
  UpdateLoginButtonState();
 }
}
