/*
 * Builds a consent modal that explains what is sent to the AI provider and offers three buttons:
 * open the provider's privacy policy in the default browser, allow sharing, or decline or
 * withdraw. Allow and decline pass the choice to the caller's choice_record callback and close the
 * modal; the page stores nothing itself. Both are refused with a notice if preview mode was active
 * when the page opened or is active at click time. After every element is added, a loop centres
 * the text and buttons and restyles the policy button as a plain link.
 */
namespace ObbeRex.Frontend.TorrozaAgent;

/// <summary>AI 정보 전송 동의 모달: 방침 보기, 동의, 거절(철회)의 세 가지 행동을 각각 독립 제공한다.</summary>
public sealed class AIDataConsentPage : ProductPage
{
   #nullable enable
   public AIDataConsentPage(AppServices services, bool sharing_allowed, Action<bool> choice_record) : base(services, services.Preferences.Text("AI 정보 전송 동의", "AI data sharing"), "")
   {
      // Captured once, so a page opened during preview keeps refusing changes even if preview ends
      // before a button is clicked.
      bool opened_in_preview = services.AccessPreview.is_active;
      Body.MaxWidth = 1120;
      Body.HorizontalAlignment = HorizontalAlignment.Stretch;
      Body.Children.Add(ProductTheme.Text(T("OpenAI로 전송되는 정보", "Information shared with OpenAI"), 24, true));
      var explanation = ProductTheme.Text(T("Agent에 입력한 요청, 현재 프로젝트의 코드·대화 문맥, 학습 문항과 입력한 답을 회사 서버를 거쳐 OpenAI(미국)에 보내 AI 답변과 코드를 만듭니다.\n\n비밀번호, 결제 정보, 사진 보관함 전체를 AI에 보내지 않습니다. 요청이나 답에 민감한 개인정보를 적지 마세요.\n\n거절해도 학습 자료 열람, 직접 작성, 저장한 결과물 이용은 가능합니다. AI 전송 동의는 이 화면에서 언제든 철회할 수 있습니다.", "Your prompts, the current project's code and conversation context, lesson questions and your answers are sent through our server to OpenAI (United States) to generate AI replies and code.\n\nPasswords, payment details and your entire photo library are not sent to AI. Keep sensitive personal information out of prompts and answers.\n\nYou can decline and still view lessons, write your own work and use saved results. You can withdraw permission here at any time."), 17);
      explanation.TextAlignment = TextAlignment.Center;
      explanation.Margin = new Thickness(0, 12, 0, 20);
      Body.Children.Add(explanation);
      // UseShellExecute is true so the operating system opens the address with its default handler
      // instead of trying to run it as a program.
      Body.Children.Add(Action(T("OpenAI 개인정보처리방침", "OpenAI Privacy Policy"), static () => { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://openai.com/policies/privacy-policy/") { UseShellExecute = true }); return Task.CompletedTask; }, true));
      Body.Children.Add(Action(T("동의하고 AI 사용", "Allow sharing and use AI"), async () => { if (opened_in_preview || services.AccessPreview.is_active) { Notice(T("미리보기에서는 동의를 변경하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not change consent. Return to All access.")); return; } choice_record(true); services.close_modal(this); }));
      // Only the label depends on sharing_allowed; both "withdraw" and "don't allow" report false.
      Body.Children.Add(Action(sharing_allowed ? T("동의 철회", "Withdraw permission") : T("동의하지 않음", "Don't allow"), async () => { if (opened_in_preview || services.AccessPreview.is_active) { Notice(T("미리보기에서는 동의를 변경하지 않아요. 모든 권한으로 돌아가 주세요.", "Preview does not change consent. Return to All access.")); return; } choice_record(false); services.close_modal(this); }, true));
      // This loop must stay after every Add, because it only styles the children that already
      // exist when it runs.
      foreach (var child in Body.Children.OfType<FrameworkElement>())
      {
         if (child is TextBlock caption) caption.TextAlignment = TextAlignment.Center;
         if (child is not Button button) continue;
         button.HorizontalAlignment = HorizontalAlignment.Center; button.MaxWidth = 620; button.Margin = new Thickness(0, 8, 0, 12);
         // The policy button is recognised by the ordinal prefix of its text content, so
         // relabelling it, or giving another button a label with the same start, changes which
         // button gets the plain style.
         if (button.Content is string text && text.StartsWith("OpenAI", StringComparison.Ordinal))
         {
            button.SetResourceReference(StyleProperty, "PlainButtonStyle"); button.Background = Brushes.Transparent; button.BorderThickness = new Thickness(0); button.FontWeight = FontWeights.Normal;
         }
      }
   }
}
